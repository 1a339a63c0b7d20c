/*
 * Schedules timed combat actions that each occupy body-part flags, moving them through windup,
 * active and recovery on a caller-supplied clock. Each step is reported through an event callback.
 * TryStart ticks, rejects actions on cooldown, already running or conflicting over resources, then
 * adds a JormRunningAction. Tick advances phases and retires finished actions, setting per-key
 * cooldowns. The clock must be finite and must never go backwards. Copies made by Faster keep a
 * link to their source, so motion timing can be mapped back and their cooldown is kept separate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace JormungandrWorldSerpent
{
    internal sealed class JormActionDefinition
    {
        internal readonly string Id;
        internal readonly JormBodyResource Resources;
        internal JormActionDefinition MotionSource { get; private set; }
        /// <summary>
        /// Divides windup, active and recovery by rate, keeping windup at least minimumWindup, and
        /// multiplies cooldown by cooldownFactor. A rate of zero or below yields infinite,
        /// undefined or negative times, and the constructor rejects them.
        /// </summary>
        internal JormActionDefinition Faster(double rate,double cooldownFactor,double minimumWindup=0)
        {
            return new JormActionDefinition(Id,Resources,Math.Max(minimumWindup,Windup/rate),Active/rate,Recovery/rate,Cooldown*cooldownFactor)
            {MotionSource=this,MotionRate=rate};
        }
        /// <summary>
        /// Maps time spent in this action onto the source's timeline. Windup is stretched
        /// proportionally, since the minimum may have lengthened it, and after windup time runs at
        /// MotionRate. Source windup 1, rate 2 and minimum 0.8 give a windup of 0.8: elapsed 0.4
        /// maps to 0.5, and elapsed 1.3 maps to 1 + 0.5·2 = 2.
        /// </summary>
        internal double MotionElapsed(double elapsed)
        {
            if(MotionSource==null)return elapsed;
            if(elapsed<Windup&&Windup>0)return elapsed*MotionSource.Windup/Windup;
            return MotionSource.Windup+(elapsed-Windup)*MotionRate;
        }
        internal readonly double Windup;
        internal readonly double Active;
        internal readonly double Recovery;
        internal readonly double Cooldown;
        internal double Duration { get { return Windup + Active + Recovery; } }
        internal double MotionRate{get;private set;}=1;
        internal JormActionDefinition(string id,JormBodyResource resources,double windup,double active,double recovery,double cooldown)
        {
            // Resources must be non-empty and lie inside the four defined bits. Every time must be
            // finite and non-negative, and the total must be positive.
            if (string.IsNullOrWhiteSpace(id) || resources == JormBodyResource.None || (resources & ~JormBodyResource.All) != 0
                || !Valid(windup) || !Valid(active) || !Valid(recovery) || !Valid(cooldown) || !Valid(windup + active + recovery)
                || windup + active + recovery <= 0)
                throw new ArgumentException("Invalid action definition");
            Id = id; Resources = resources; Windup = windup; Active = active; Recovery = recovery; Cooldown = cooldown;
        }
        private static bool Valid(double value) { return value >= 0 && !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    internal sealed class JormRunningAction
    {
        internal readonly double StartedAt;
        internal JormActionDefinition Definition { get; private set; }
        internal bool WithoutFinale { get; private set; }
        /// <summary>
        /// Cuts a held action short. The active time kept is what has elapsed past windup, clamped
        /// to between 0 and the original active time, and recovery is replaced. Started at 10 with
        /// windup 0.5 and active 3, a call at 11.2 keeps 0.7. The replacement definition has no
        /// motion source.
        /// </summary>
        internal void FinishHold(double now,double recovery,bool withoutFinale)
        {
            var old=Definition;double active=Math.Min(old.Active,Math.Max(0,now-StartedAt-old.Windup));
            Definition=new JormActionDefinition(old.Id,old.Resources,old.Windup,active,recovery,old.Cooldown);
            WithoutFinale=withoutFinale;
        }
        internal JormActionPhase Phase { get; private set; }
        /// <summary>
        /// Only ever extends the end and ignores NaN or infinite values, so EndAt can outlast the
        /// phases.
        /// </summary>
        internal void ReserveUntil(double until)
        {
            if(!double.IsNaN(until)&&!double.IsInfinity(until))reservedUntil=Math.Max(reservedUntil,until);
        }
        internal double EndAt { get { return Math.Max(StartedAt+Definition.Duration,reservedUntil); } }
        internal int Side=1,RollDirection=1;
        internal bool ReverseWave,LocalizedMotion;
        private double reservedUntil=double.NegativeInfinity;
        internal JormRunningAction(JormActionDefinition definition, double now)
        {
            Definition = definition; StartedAt = now; Phase = JormActionPhase.Windup;
        }
        internal void SetPhase(JormActionPhase value) { Phase = value; }
        internal double Remaining(double now) { return Math.Max(0, EndAt - now); }
    }

    internal sealed class JormungandrActionScheduler
    {
        private readonly Action<string,string> emit;
        private double lastTime;
        private bool hasTime;
        private readonly List<JormRunningAction> running=new List<JormRunningAction>();
        private readonly Dictionary<string,double> readyAt=new Dictionary<string,double>(StringComparer.Ordinal);
        private readonly Dictionary<string,JormActionDefinition> definitions=new Dictionary<string,JormActionDefinition>(StringComparer.Ordinal);
        private readonly IReadOnlyList<JormRunningAction> view;
        internal IReadOnlyList<JormRunningAction> Running { get { return view; } }
        internal JormBodyResource Reserved { get { JormBodyResource r = JormBodyResource.None; foreach (var a in running) r |= a.Definition.Resources; return r; } }
        internal JormungandrActionScheduler(Action<string,string> events)
        {
            emit = events; view = running.AsReadOnly();
        }
        private static string Stamp(double value) { return value.ToString("F2", CultureInfo.InvariantCulture); }
        private void Event(string name, string message) { if(emit!=null)emit(name,message); }
        private void CheckClock(double now)
        {
            if (double.IsNaN(now) || double.IsInfinity(now) || (hasTime && now < lastTime)) throw new ArgumentException("Scheduler clock must be finite and monotonic");
            hasTime = true; lastTime = now;
        }
        internal void Tick(double now)
        {
            CheckClock(now);
            // Walks backwards so RemoveAt skips no entries. Both phase checks can pass in one
            // tick, so a late tick emits Active and Recovery together.
            for (int i = running.Count - 1; i >= 0; i--)
            {
                var action = running[i]; var spec = action.Definition;
                if (action.Phase == JormActionPhase.Windup && now >= action.StartedAt + spec.Windup)
                { action.SetPhase(JormActionPhase.Active); Event("COMBAT_ACTION_PHASE", "id=" + spec.Id + " phase=Active"); }
                if (action.Phase == JormActionPhase.Active && now >= action.StartedAt + spec.Windup + spec.Active)
                { action.SetPhase(JormActionPhase.Recovery); Event("COMBAT_ACTION_PHASE", "id=" + spec.Id + " phase=Recovery"); }
                if (now >= action.EndAt)
                {
                    // The cooldown counts from EndAt, including any reservation, not from the tick
                    // that noticed the end.
                    running.RemoveAt(i); readyAt[CooldownKey(spec)] = action.EndAt + spec.Cooldown;
                    Event("COMBAT_ACTION_END", "id=" + spec.Id + " reason=completed cooldown=" + Stamp(spec.Cooldown));
                }
            }
        }
        private static string CooldownKey(JormActionDefinition spec)
        {
            // Faster copies use a separate "Rage:" key, so they cool down independently of the
            // plain action with the same id.
            return spec.MotionSource==null?spec.Id:"Rage:"+spec.Id;
        }
        internal bool TryStart(JormActionDefinition spec, double now, out string reason, bool combatVariant = false)
        {
            // Ticking first retires finished actions, so their resources and cooldowns are
            // current.
            Tick(now);
            if (spec == null) { reason = "Aktion fehlt"; return false; }
            JormActionDefinition same;
            // An id may be bound to only one definition instance. Combat variants skip this check
            // and are never registered, so several instances can share an id.
            if(!combatVariant&&definitions.TryGetValue(spec.Id,out same)&&!ReferenceEquals(same,spec)){reason="Aktions-ID bereits anders registriert";return Reject(spec,reason);}
            double remaining = CooldownRemaining(CooldownKey(spec), now);
            if (remaining > 0) { reason = "Abklingzeit: " + Stamp(remaining) + " s"; return Reject(spec, reason); }
            foreach (JormRunningAction active in running) if (active.Definition.Id == spec.Id) { reason = "Aktion laeuft bereits"; return Reject(spec, reason); }
            JormBodyResource conflict = Reserved & spec.Resources;
            if (conflict != JormBodyResource.None) { reason = "Koerperteil belegt: " + conflict.ToString(); return Reject(spec, reason); }
            if(!combatVariant)definitions[spec.Id]=spec;
            running.Add(new JormRunningAction(spec, now)); reason = "Gestartet: " + spec.Id;
            Event("COMBAT_ACTION_START", "id=" + spec.Id + " resources=" + spec.Resources.ToString() + " phase=Windup placeholder=true");
            // Ticking again lets an action with zero windup enter its next phase at once.
            Tick(now); return true;
        }
        private bool Reject(JormActionDefinition spec, string reason)
        {
            Event("COMBAT_ACTION_REJECT", "id=" + spec.Id + " reason=" + reason); return false;
        }
        internal Dictionary<string,double> CaptureCooldowns(double now)
        {
            var result=new Dictionary<string,double>(StringComparer.Ordinal);
            // Stores the seconds remaining relative to now, and RestoreCooldowns adds them to its
            // own now. The three named keys are neither captured nor restored.
            foreach(var pair in readyAt)if(pair.Value>now&&!SpecialCooldown(pair.Key))result.Add(pair.Key,pair.Value-now);
            return result;
        }
        private static bool SpecialCooldown(string key)
        {
            return key=="Hass_Meeresgift"||key=="Hass_Haeutung"||key=="Hass_LetzterSchlund";
        }
        internal void RestoreCooldowns(Dictionary<string,double> values,double now)
        {
            // Never shortens an existing cooldown: the later of the stored ready time and now plus
            // the saved remainder wins.
            foreach(var pair in values)if(!SpecialCooldown(pair.Key)){double old;readyAt[pair.Key]=Math.Max(readyAt.TryGetValue(pair.Key,out old)?old:0,now+pair.Value);}
        }
        internal void DebugClearCooldown(string id){readyAt.Remove(id);readyAt.Remove("Rage:"+id);}
        internal double CooldownRemaining(string id, double now) { double ready; if (!readyAt.TryGetValue(id, out ready)) return 0; return Math.Max(0, ready - now); }
        internal bool Cancel(string id, double now, string reason)
        {
            Tick(now);
            // Only the first action matching the id is removed, whatever its variant. Its cooldown
            // runs from now rather than from its planned end.
            for (int i = 0; i < running.Count; i++) if (running[i].Definition.Id == id)
                { var action = running[i]; running.RemoveAt(i); readyAt[CooldownKey(action.Definition)] = now + action.Definition.Cooldown; Event("COMBAT_ACTION_END", "id=" + id + " reason=" + reason + " interrupted=true"); return true; }
            return false;
        }
        internal void CancelAll(double now, string reason)
        {
            // Unlike Tick, this replaces a bad or backwards time with the last seen time, or 0,
            // instead of throwing, so cancellation still happens. Actions already due are then
            // reported as completed.
            if (double.IsNaN(now) || double.IsInfinity(now) || (hasTime && now < lastTime)) now = hasTime ? lastTime : 0;
            Tick(now);
            for (int i = running.Count - 1; i >= 0; i--)
                { var action = running[i]; running.RemoveAt(i); readyAt[CooldownKey(action.Definition)] = now + action.Definition.Cooldown; Event("COMBAT_ACTION_END", "id=" + action.Definition.Id + " reason=" + reason + " interrupted=true"); }
        }

    }

    /// <summary>
    /// All is 15, covering all four parts, while WholeBody leaves out Ship.
    /// </summary>
    [Flags]
    internal enum JormBodyResource { None = 0, Head = 1, Body = 2, Tail = 4, Ship = 8, WholeBody = Head | Body | Tail, All = 15 }

    /// <summary>
    /// Telegraph and Prepare share Windup's value, so they compare equal to it.
    /// </summary>
    internal enum JormActionPhase { Windup, Active, Recovery, Telegraph = Windup, Prepare = Windup }
}
