/*
 * Runs the boss's timed head attacks and the projectiles and poison pools they leave behind. Start
 * picks a skill index and resets the per-skill counters. Apply is then called with the 27-bone
 * neck chain each frame: it bends the chain toward a heading and calls Emit, which spawns shots at
 * fixed times within the skill. Tick ends the skill, moves each shot's orb, lands it, deals damage
 * or raises a poison pool, and removes it when it expires. BreachPoison stores the live poison
 * pools and per-player dose cooldowns in binary form so RestoreBreachPoison can rebuild them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace JormungandrWorldSerpent
{
    internal sealed class JormungandrThreatTest
    {
        /// <summary>
        /// Save form of the live rain poison. Read accepts only what TryCaptureBreachPoison can
        /// produce, and throws InvalidDataException on anything else.
        /// </summary>
        internal sealed class BreachPoison
        {
            /// <summary>
            /// Seconds left on the poison clock; capture caps it at 12, and Read rejects anything
            /// outside 0 to 12.
            /// </summary>
            internal float ClockRemaining;
            internal readonly List<Entry> Shots = new List<Entry>();
            /// <summary>
            /// Keyed by player id; each value is the seconds left before that player can take
            /// another dose, from 0 to 5.
            /// </summary>
            internal readonly Dictionary<long, float> Doses = new Dictionary<long, float>();
            internal sealed class Entry
            {
                /// <summary>
                /// All times are relative to the moment of capture: Age is seconds since firing,
                /// Impact is seconds until landing (negative once landed) and End is seconds until
                /// the pool expires.
                /// </summary>
                internal Vector3 Origin, Point;
                internal float Age, Impact, End;
                internal bool Landed;
            }

            /// <summary>
            /// The field order here must match Read exactly: clock, shot count, then per shot six
            /// vector floats, Age, Impact, End and Landed, then dose count and id/value pairs. Each
            /// entry takes 6×4 + 3×4 + 1 = 37 bytes.
            /// </summary>
            internal void Write(BinaryWriter w)
            {
                w.Write(ClockRemaining);
                w.Write(Shots.Count);
                foreach (Entry e in Shots)
                {
                    Put(w, e.Origin);
                    Put(w, e.Point);
                    w.Write(e.Age);
                    w.Write(e.Impact);
                    w.Write(e.End);
                    w.Write(e.Landed);
                }
                w.Write(Doses.Count);
                foreach (KeyValuePair<long, float> item in Doses)
                {
                    w.Write(item.Key);
                    w.Write(item.Value);
                }
            }

            private static void Put(BinaryWriter w, Vector3 v)
            {
                w.Write(v.x);
                w.Write(v.y);
                w.Write(v.z);
            }

            /// <summary>
            /// Bounds are inclusive. NaN and infinities are rejected before the range test, because
            /// NaN would fail both comparisons and pass silently.
            /// </summary>
            private static float Number(BinaryReader r, float low, float high)
            {
                float v = r.ReadSingle();
                if (float.IsNaN(v) || float.IsInfinity(v) || v < low || v > high)
                {
                    throw new InvalidDataException("breach number");
                }
                return v;
            }

            private static Vector3 PointRead(BinaryReader r)
            {
                // x and z must lie within ±15000, and y within ±2000.
                return new Vector3(Number(r, -15000f, 15000f), Number(r, -2000f, 2000f), Number(r, -15000f, 15000f));
            }

            internal static BreachPoison Read(BinaryReader r)
            {
                BreachPoison s = new BreachPoison
                {
                    ClockRemaining = Number(r, 0f, 12f)
                };
                // The cap of 40 matches the limit TryCaptureBreachPoison enforces when building
                // the list.
                int n = r.ReadInt32();
                if (n < 0 || n > 40)
                {
                    throw new InvalidDataException("breach poison count");
                }
                for (int i = 0; i < n; i++)
                {
                    Entry e = new Entry
                    {
                        Origin = PointRead(r),
                        Point = PointRead(r),
                        Age = Number(r, 0f, 13.6f),
                        Impact = Number(r, -12f, 1.5f),
                        End = Number(r, 0f, 13.5f),
                        Landed = r.ReadBoolean()
                    };
                    // These checks hold for any shot of this id that AddShot creates with travel
                    // 1.5: End − Impact = 12, the pool lifetime, and Age + Impact = 1.5. Example:
                    // captured 4 s after landing gives Age 5.5, Impact −4, End 8, so 8 + 4 − 12 =
                    // 0 and 5.5 − 4 − 1.5 = 0. The 0.05 slack absorbs double-to-float rounding. A
                    // landed entry cannot still be in flight.
                    if (e.End <= 0f
                        || Math.Abs(e.End - e.Impact - 12f) > 0.05f
                        || Math.Abs(e.Age + e.Impact - 1.5f) > 0.05f
                        || e.Landed && e.Impact > 0f)
                    {
                        throw new InvalidDataException("breach poison timing");
                    }
                    s.Shots.Add(e);
                }
                // Dose ids must be nonzero and unique. Each value fits the 5-second cooldown that
                // ApplyPoisonDose sets.
                int count = r.ReadInt32();
                if (count < 0 || count > 256)
                {
                    throw new InvalidDataException("breach dose count");
                }
                for (int i = 0; i < count; i++)
                {
                    long id = r.ReadInt64();
                    float value = Number(r, 0f, 5f);
                    if (id == 0L || s.Doses.ContainsKey(id))
                    {
                        throw new InvalidDataException("breach dose id");
                    }
                    s.Doses.Add(id, value);
                }
                return s;
            }
        }

        /// <summary>
        /// Returns the skill length in seconds. The index must be 0 to 9, or the array access
        /// throws.
        /// </summary>
        internal static double Duration(int index)
        {
            return Durations[index];
        }

        private const string BreachPoisonId = "Fight_Achtzaehne_Giftregen";
        private readonly JormungandrWorldBoss boss;
        private readonly List<Shot> shots = new List<Shot>();
        /// <summary>
        /// Unbent bone positions copied each Apply call. Index 0 is the head, and 26 is the fixed
        /// base the chain bends from.
        /// </summary>
        private readonly Vector3[] original = new Vector3[27];
        /// <summary>
        /// skill −1 means idle, and demo −1 means no demo. prepared counts target selections and
        /// fired counts emissions for the running skill; Emit compares the two.
        /// </summary>
        private int skill = -1, demo = -1, prepared, fired;
        /// <summary>
        /// start is the combat-clock time the skill began. canceled stays −1 until Cancel stores
        /// the cancel time.
        /// </summary>
        private double start, canceled = -1;
        private readonly JormungandrPoisonClock poisonClock = new JormungandrPoisonClock();
        /// <summary>
        /// Maps a player id to the combat-clock time before which further poison hits on that
        /// player are skipped.
        /// </summary>
        private readonly Dictionary<long, double> poisonDoses = new Dictionary<long, double>();
        private JormTarget allowed;
        private Vector3 aim;
        private Vector3 rainCenter;
        private float aimPitch, snapHeight;
        private Vector3 gazePoint;
        private Player target;
        private Player preferredTarget;
        /// <summary>
        /// One property block is shared by every pool. It is set and applied to one renderer at a
        /// time in PosePoisonPool.
        /// </summary>
        private MaterialPropertyBlock poolTint = new MaterialPropertyBlock();
        private JormungandrDiveEffects rainEffects;
        private bool usePreferredTarget;
        private Material material;
        internal bool DamageEnabled, FightEnabled;
        private bool ragePoison;
        private Mesh poisonPoolMesh;
        private double shakeWarningAt;
        private Player shakeTarget;
        private bool fightSnapWarning;
        private float neckYaw;
        internal JormungandrThreatTest(JormungandrWorldBoss boss) { this.boss = boss; rainEffects = new JormungandrDiveEffects("threat"); }
        /// <summary>
        /// Capture only works while no skill or demo is running and DamageEnabled is off. Any live
        /// shot that is not a breach-poison pool with zero fight damage aborts the whole capture,
        /// as does a 41st shot or a 257th dose, and state stays null. Shots past End are skipped.
        /// Absolute times become offsets from now, which keeps them within Read's ranges.
        /// </summary>
        internal bool TryCaptureBreachPoison(double now, out BreachPoison state)
        {
            state = null;
            if (Busy || demo >= 0 || DamageEnabled)
            {
                return false;
            }
            BreachPoison result = new BreachPoison
            {
                ClockRemaining = (float)Math.Min(12d, poisonClock.Remaining(now))
            };
            foreach (Shot shot in shots)
            {
                if (now >= shot.End)
                {
                    continue;
                }
                // Returning here rather than skipping means that one live spit or rain shot
                // prevents any capture.
                if (!shot.Poison || shot.DamageId != BreachPoisonId || shot.FightDamage != 0f || result.Shots.Count >= 40)
                {
                    return false;
                }
                result.Shots.Add(new BreachPoison.Entry
                {
                    Origin = shot.Origin,
                    Point = shot.Point,
                    Age = (float)(now - shot.Fire),
                    Impact = (float)(shot.Impact - now),
                    End = (float)(shot.End - now),
                    Landed = shot.Landed
                });
            }
            foreach (KeyValuePair<long, double> pair in poisonDoses)
            {
                if (pair.Value > now)
                {
                    if (result.Doses.Count >= 256)
                    {
                        return false;
                    }
                    // Only cooldowns still running are saved, each capped at 5 seconds.
                    result.Doses.Add(pair.Key, (float)Math.Min(5d, pair.Value - now));
                }
            }
            state = result;
            return true;
        }

        /// <summary>
        /// Setting ragePoison makes Tick dose every encounter player. Saved cooldowns are merged,
        /// keeping whichever expiry is later. Each saved pool is rebuilt through AddShot with the
        /// same 1.5 travel and id that Read's timing check assumes. Points outside the arena (with
        /// a 5-unit margin) or where no pool can be placed are dropped. Entries not yet landed
        /// restart a full 1.5-second flight from now.
        /// </summary>
        internal void RestoreBreachPoison(BreachPoison state, double now)
        {
            if (state == null)
            {
                return;
            }
            ragePoison = true;
            if (state.ClockRemaining > 0f)
            {
                poisonClock.RestoreRemaining(now, state.ClockRemaining);
            }
            foreach (KeyValuePair<long, float> pair in state.Doses)
            {
                double current;
                poisonDoses[pair.Key] = Math.Max(poisonDoses.TryGetValue(pair.Key, out current) ? current : 0d, now + pair.Value);
            }
            int restored = 0;
            foreach (BreachPoison.Entry entry in state.Shots)
            {
                if (boss.ArenaContains(entry.Point, 5f) && boss.CanPlaceThreatPool(entry.Point))
                {
                    int before = shots.Count;
                    AddShot(entry.Origin, entry.Point, 10f, now, 1.5d, true, 34f, BreachPoisonId);
                    // AddShot adds nothing when no shader is found, so the count comparison tells
                    // whether this entry produced a shot.
                    if (shots.Count != before)
                    {
                        Shot shot = shots[shots.Count - 1];
                        // A landed entry skips the flight: its saved offsets are put back, the orb
                        // is removed, and the ring turns green with the pool posed at its current
                        // age.
                        if (entry.Landed)
                        {
                            shot.Fire = now - entry.Age;
                            shot.Impact = now + entry.Impact;
                            shot.End = now + entry.End;
                            shot.Landed = true;
                            UnityEngine.Object.Destroy(shot.Orb);
                            shot.Orb = null;
                            Paint(shot, new Color(0.43f, 0.83f, 0.19f, 0.82f));
                            shot.Pool = CreatePoisonPool(shot);
                            PosePoisonPool(shot, now);
                        }
                        restored++;
                    }
                }
            }
            JormungandrDiagnostics.Event("NET_BREACH_POISON_RESTORED", "pools_and_projectiles=" + restored + " saved=" + state.Shots.Count + " doseCooldowns=" + state.Doses.Count);
        }

        /// <summary>
        /// Tick then starts skills 0 to 5 in turn, each once the elapsed hold passes its DemoStarts
        /// value.
        /// </summary>
        internal void Demo(JormTarget rule) { demo = 0; allowed = rule; }
        /// <summary>
        /// Start needs a held spiral, a free head, no running skill, and remaining hold time of at
        /// least duration + 1 s; for example, skill 2 (11 s) needs 12 s. Skills 0 to 3 aim at
        /// players, so a Self-only rule is refused. On success the reason carries the skill name,
        /// and all per-skill aim and emit state is reset.
        /// </summary>
        internal bool Start(int index, JormTarget rule, bool holding, double remaining, bool headBusy, out string reason, Player preferred = null)
        {
            if (!holding || remaining < Durations[index] + 1 || Busy || headBusy)
            {
                reason = "Freier Kopf und ausreichend Haltezeit in der Drohspirale erforderlich";
                return false;
            }
            if (index <= 3 && rule == JormTarget.Self)
            {
                reason = "Dieser Test braucht ein Spielerziel";
                return false;
            }
            allowed = rule;
            preferredTarget = preferred;
            usePreferredTarget = preferred != null;
            skill = index;
            start = JormungandrCombatClock.Now;
            canceled = -1;
            prepared = fired = 0;
            fightSnapWarning = false;
            shakeWarningAt = double.NaN;
            shakeTarget = null;
            neckYaw = 0f;
            target = null;
            aim = boss.SavedHeadForward;
            aimPitch = 0f;
            snapHeight = boss.SeaLevel + 2f;
            reason = Names[index];
            JormungandrDiagnostics.Event("THREAT_START", "skill=" + reason + " rule=" + rule);
            return true;
        }
        internal bool Busy { get { return skill >= 0; } }
        /// <summary>
        /// Stays true after the skill ends while shots exist or the poison clock runs, so callers
        /// keep ticking until the pools are gone.
        /// </summary>
        internal bool Active { get { return Busy || demo >= 0 || shots.Count > 0 || poisonClock.Active; } }
        internal string Status { get { return Busy ? Names[skill] : demo < 0 ? "Kopf frei" : "Demo wartet"; } }
        internal double PoisonRemaining { get { return poisonClock.Remaining(JormungandrCombatClock.Now); } }
        /// <summary>
        /// Ends the skill when the hold drops, its duration passes, or 0.8 s after Cancel, which
        /// matches the fade in Apply. It then steps the demo and advances every shot. The demo
        /// index doubles as the skill index. If Start refuses, such as while the previous skill is
        /// still busy, the demo index stays and is retried on the next call.
        /// </summary>
        internal void Tick(bool holding, double remaining, bool headBusy)
        {
            double now = JormungandrCombatClock.Now;
            rainEffects.Tick(now);
            if (Busy && (!holding || now - start >= Durations[skill] || canceled >= 0 && now - canceled >= .8d))
            {
                JormungandrDiagnostics.Event("THREAT_END", "skill=" + Names[skill]);
                if (skill == 4) boss.Combat.ClearCoilShake();
                skill = -1;
            }
            if (demo >= 0 && holding && JormungandrCombatController.Tests[14].Active - remaining >= DemoStarts[demo])
            {
                string ignore;
                if (Start(demo, allowed, holding, remaining, headBusy, out ignore, null)) demo = demo == DemoStarts.Length - 1 ? -1 : demo + 1;
            }
            poisonClock.Advance(now);
            // The full player list is fetched only when fight or rage poison applies. Otherwise
            // only the focus player can be dosed.
            List<Player> fightVictims = shots.Count > 0 && (FightEnabled || ragePoison) ? Player.GetAllPlayers() : null;
            Player singleVictim = JormungandrCoopRuntime.Focus(boss);
            // Iterating backwards keeps RemoveAt from skipping the next shot.
            for (int i = shots.Count - 1; i >= 0; i--)
            {
                Shot shot = shots[i];
                if (now >= shot.End)
                {
                    UnityEngine.Object.Destroy(shot.Ring);
                    UnityEngine.Object.Destroy(shot.Orb);
                    if (shot.Pool != null)
                    {
                        UnityEngine.Object.Destroy(shot.Pool.gameObject);
                    }
                    shots.RemoveAt(i);
                }
                else if (now >= shot.Impact)
                {
                    // Landing runs once per shot. Only non-poison shots in fight mode carry
                    // FightDamage, so poison deals its harm through doses instead.
                    if (!shot.Landed)
                    {
                        shot.Landed = true;
                        UnityEngine.Object.Destroy(shot.Orb);
                        if (shot.FightDamage > 0f)
                        {
                            boss.Combat.DamageAt(shot.Point, shot.Radius, shot.FightDamage, shot.DamageId, shot.Fire, 9f, 0f, shot.EvadeTarget);
                        }
                        Paint(shot, shot.Poison ? new Color(.43f, .83f, .19f, .82f) : Color.red);
                        if (shot.Poison)
                        {
                            // The splash scales with radius: radius 10 gives 2.8, and radius 26
                            // gives 7.28, which is clamped to 5.1.
                            rainEffects.VenomImpact(shot.Point, boss.SeaLevel, Mathf.Clamp(shot.Radius * .28f, 2.4f, 5.1f), now);
                            shot.Pool = CreatePoisonPool(shot);
                        }
                        JormungandrDiagnostics.Event("THREAT_IMPACT", "poison=" + shot.Poison + " radius=" + shot.Radius + " point=" + shot.Point);
                    }
                    if (shot.Pool != null)
                    {
                        PosePoisonPool(shot, now);
                    }
                    // Doses are attempted on every call while the pool lives. The per-player
                    // cooldown in ApplyPoisonDose limits the actual hits.
                    if (shot.Poison)
                    {
                        if (fightVictims != null)
                        {
                            foreach (Player victim in fightVictims)
                            {
                                if (boss.Combat.IsEncounterPlayer(victim))
                                {
                                    ApplyPoisonDose(victim, shot, now);
                                }
                            }
                        }
                        else if (singleVictim != null)
                        {
                            ApplyPoisonDose(singleVictim, shot, now);
                        }
                    }
                }
                else if (shot.Orb != null)
                {
                    // progress runs 0 to 1 over the flight. The orb follows a sine arc, so at
                    // progress 0.5 it is 68 units above the straight line for poison and 7 for
                    // spit.
                    float progress = Mathf.Clamp01((float)((now - shot.Fire) / (shot.Impact - shot.Fire)));
                    shot.Ring.GetComponent<JormZoneVisual>()?.SetProgress(progress);
                    shot.Orb.transform.position = Vector3.Lerp(shot.Origin, shot.Point, progress) + Vector3.up * (Mathf.Sin(progress * 3.1415927f) * (shot.Poison ? 68f : 7f));
                }
            }
        }
        /// <summary>
        /// The hit test is a vertical cylinder: within 5 units of height and at most Radius
        /// horizontally. Touching the clock happens even when no damage mode is on, which keeps the
        /// clock running while someone stands in a pool. Damage then needs one of the three flags
        /// and an expired 5-second per-player cooldown.
        /// </summary>
        private void ApplyPoisonDose(Player victim, Shot shot, double now)
        {
            Vector3 offset = victim.transform.position - shot.Point;
            if (Mathf.Abs(offset.y) >= 5f || offset.x * offset.x + offset.z * offset.z > shot.Radius * shot.Radius)
            {
                return;
            }
            poisonClock.Touch(now);
            if (!DamageEnabled && !FightEnabled && !ragePoison)
            {
                return;
            }
            long id = victim.GetPlayerID();
            if (poisonDoses.TryGetValue(id, out double cooldown) && now < cooldown)
            {
                return;
            }
            poisonDoses[id] = now + 5d;
            JormungandrCombatController combat = boss.Combat;
            combat.FightHit(victim, shot.Point, 48f, shot.DamageId, shot.Fire, true, DamageEnabled && !FightEnabled && !ragePoison, "Giftfeld");
        }
        /// <summary>
        /// Only the first Cancel records a time. Apply fades the pose over the next 0.8 s, and Tick
        /// ends the skill after that.
        /// </summary>
        internal void Cancel() { demo = -1; if (Busy && canceled < 0) { canceled = JormungandrCombatClock.Now; JormungandrDiagnostics.Event("THREAT_CANCEL", "skill=" + Names[skill]); } }
        internal void DisposeEffects() { rainEffects?.DisposeCombatAudio(); }
        /// <summary>
        /// Clears all skill, demo, poison and shot state. It also destroys the shared pool mesh and
        /// material, which AddShot and CreatePoisonPool recreate lazily when next needed.
        /// </summary>
        internal void Shutdown()
        {
            FightEnabled = ragePoison = false;
            boss.Combat?.ClearCoilShake();
            skill = demo = -1;
            poisonClock.Clear();
            poisonDoses.Clear();
            preferredTarget = null;
            usePreferredTarget = false;
            foreach (Shot shot in shots)
            {
                UnityEngine.Object.Destroy(shot.Ring);
                UnityEngine.Object.Destroy(shot.Orb);
                if (shot.Pool != null)
                {
                    UnityEngine.Object.Destroy(shot.Pool.gameObject);
                }
            }
            shots.Clear();
            rainEffects.Clear();
            if (poisonPoolMesh != null)
            {
                UnityEngine.Object.Destroy(poisonPoolMesh);
            }
            poisonPoolMesh = null;
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
            material = null;
        }
        /// <summary>
        /// When a preferred target was given, it is the only candidate: if it is not an encounter
        /// player, is indoors or is teleporting, the result is null with no fallback. Otherwise, in
        /// fight mode the candidates are filtered to encounter players, and the rule loses Self and
        /// gains Random before the first selected player is returned.
        /// </summary>
        private Player Select()
        {
            if (usePreferredTarget)
            {
                return boss.Combat.IsEncounterPlayer(preferredTarget) && !preferredTarget.InInterior() && !preferredTarget.IsTeleporting() ? preferredTarget : null;
            }
            List<Player> candidates = Player.GetAllPlayers();
            if (FightEnabled)
            {
                candidates = candidates.FindAll(boss.Combat.IsEncounterPlayer);
            }
            JormTargetSelection selection = boss.Targeting.SelectTargets(candidates, allowed & ~JormTarget.Self | JormTarget.Random);
            return selection.Players.Count > 0 ? selection.Players[0] : null;
        }
        /// <summary>
        /// Returns travel scaled by weight. Weight ramps in over 1.1 s and out over the last 1.2 s.
        /// For example, skill 4 (6 s) at elapsed 0.55 gives Ease(0.5) × Ease(4.54) = 0.5 × 1 = 0.5.
        /// After Cancel, elapsed is frozen at the cancel time and an extra 0.8 s fade multiplies
        /// in.
        /// </summary>
        internal float Apply(Transform[] bones, double now)
        {
            if (!Busy)
            {
                return 0;
            }
            float elapsed = (float)((canceled >= 0 ? canceled : now) - start);
            float weight = Ease(elapsed / 1.1f) * Ease((float)(Durations[skill] - elapsed) / 1.2f);
            if (canceled >= 0)
            {
                weight *= Ease(1 - (float)(now - canceled) / .8f);
            }
            Vector3 oldHead = bones[0].position;
            // Skill 2 fires three shots in 3.25-second cycles, and itemTime restarts each cycle.
            // For example, elapsed 7 gives floor(7/3.25) = 2, so itemTime is 0.5; the cap of 2
            // keeps the third cycle running to the end.
            int total = skill == 2 ? 3 : 1;
            float itemTime = elapsed - (skill == 2 ? Mathf.Min(2, Mathf.Floor(elapsed / 3.25f)) * 3.25f : 0);
            // Targeting and emission only run outside the fixed step and before any cancel, so
            // they happen once per rendered frame.
            bool aiming = !Time.inFixedTimeStep && canceled < 0;
            // Skills 0 to 3 pick a target on the first call. Skill 2 also picks a new one at the
            // start of each cycle, up to three.
            if (aiming && skill <= 3 && (prepared == 0 || skill == 2 && prepared < total && elapsed >= prepared * 3.25))
            {
                target = Select();
                prepared++;
                JormungandrDiagnostics.Event("THREAT_AIM", "skill=" + Names[skill] + " shot=" + prepared + " targetFound=" + (target != null));
            }
            if (aiming && skill > 3 && prepared == 0)
            {
                target = Select();
                prepared = 1;
            }
            Vector3 flatForward = Vector3.ProjectOnPlane(boss.SavedHeadForward, Vector3.up).normalized;
            if (flatForward.sqrMagnitude < .01f) flatForward = Vector3.forward;
            // The aim follows the target 8% per call, both in horizontal direction and in
            // elevation angle. It stops once the current shot has fired, except skill 0, which
            // keeps watching for its whole duration.
            if (target != null && (skill == 0 || fired < prepared) && canceled < 0)
            {
                if (skill == 0) gazePoint = target.GetEyePoint();
                if (skill == 3) snapHeight = Mathf.Max(boss.SeaLevel + 2f, target.GetEyePoint().y);
                Vector3 to = target.transform.position - oldHead;
                Vector3 flat = Vector3.ProjectOnPlane(to, Vector3.up);
                if (flat.sqrMagnitude > .01f) aim = Vector3.Slerp(aim, flat.normalized, .08f);
                float wanted = Mathf.Atan2(to.y, flat.magnitude) * Mathf.Rad2Deg;
                aimPitch = Mathf.Lerp(aimPitch, wanted, .08f);
            }

            // Each skill sets its own yaw, pitch, forward travel, roll and sweep as eased curves
            // of elapsed time. Pulse gives a single sine hump between two times.
            float yaw = 0, pitch = 25, travel = 0, rollBonus = 0, sweep = 0;
            switch (skill)
            {
                case 0: yaw = 9 * Mathf.Sin(elapsed * .9f); pitch = Mathf.Clamp(aimPitch * .45f, -16f, 12f); break;
                case 1:
                case 2:
                    float wind = Ease((itemTime - .25f) / 1.35f) * (1 - Ease((itemTime - 1.6f) / .3f));
                    pitch = Mathf.Clamp(aimPitch, -8f, 10f) + 24 * wind;
                    travel = 46 * Ease((itemTime - .45f) / 1.05f) * (1 - Ease((itemTime - 1.9f) / .36f));
                    break;
                case 3:
                    // Skill 3 swings the yaw to −58°, then through +116° to +58°, then back to 0
                    // by 5.25 s.
                    yaw = -58 * Ease(elapsed / 2.1f) + 116 * Ease((elapsed - 2.1f) / .65f) - 58 * Ease((elapsed - 3.25f) / 2f);
                    sweep = Ease((elapsed - .45f) / 1.65f) * Ease((4.25f - elapsed) / 1.25f);
                    pitch = 25;
                    travel = 55 * Ease((elapsed - .9f) / 1.05f) * (1 - Ease((elapsed - 2.45f) / .22f));
                    break;
                case 4:
                    float shake = Pulse(elapsed, .35f, 4.7f);
                    yaw = 48 * shake * Mathf.Sin(elapsed * 11 + .4f * Mathf.Sin(elapsed * 17));
                    rollBonus = 27 * shake * Mathf.Sin(elapsed * 13);
                    pitch = 30 + 18 * shake * Mathf.Cos(elapsed * 9);
                    travel = 21 * shake; break;
                case 6: pitch = 21 + 19 * Pulse(elapsed, .2f, 5.8f); travel = 46 * Pulse(elapsed, .3f, 5.2f); break;
                case 8: pitch = 30 + 24 * Pulse(elapsed, .3f, 5.9f); yaw = 16 * Mathf.Sin(elapsed * 1.3f) * Pulse(elapsed, .2f, 7f); travel = 42 * Pulse(elapsed, .3f, 5.6f); break;
                case 9: pitch = 23 - 18 * Pulse(elapsed, .3f, 4.7f); rollBonus = -14 * Pulse(elapsed, .2f, 5f); break;
                case 7: pitch = 18 + 25 * Pulse(elapsed, .2f, 4.1f); rollBonus = 15 * Pulse(elapsed, .3f, 4.6f); break;
                case 5: pitch = Mathf.Lerp(28f, 86f, Ease(elapsed / 3f) * Ease((12f - elapsed) / 4f)); travel = 52 * Pulse(elapsed, 1.5f, 7.5f) * (.74f + .26f * Mathf.Sin(elapsed * 12)); break;
            }
            // The reference direction is the horizontal line from bone 26 to bone 18, falling back
            // to the saved head forward if that line is vertical.
            Vector3 fallback = Vector3.ProjectOnPlane(bones[18].position - bones[26].position, Vector3.up).normalized;
            if (fallback.sqrMagnitude < .01f) fallback = flatForward;
            Vector3 desiredHeading = Quaternion.AngleAxis(yaw, Vector3.up) * (target != null && skill != 5 ? aim : fallback);
            float desiredYaw = Vector3.SignedAngle(fallback, desiredHeading, Vector3.up);
            // Near a full reversal (over 158°), keeping the current neck side stops the head from
            // flipping across when the sign of the angle jitters.
            if (Mathf.Abs(desiredYaw) > 158f && Mathf.Abs(neckYaw) > 12f)
            {
                desiredYaw = Mathf.Abs(desiredYaw) * Mathf.Sign(neckYaw);
            }
            // The neck turns at most 115° per second toward the limited yaw, and only outside the
            // fixed step.
            if (!Time.inFixedTimeStep) neckYaw = Mathf.MoveTowards(neckYaw, JormTargetRules.LimitCoilYaw(desiredYaw), 115f * Time.deltaTime);
            Vector3 heading = Quaternion.AngleAxis(neckYaw, Vector3.up) * fallback;
            for (int i = 0; i <= 26; i++) original[i] = bones[i].position;
            // For the skill 3 sweep, pitch is found by bisection over −80° to 80° so that the bent
            // head height from SweepHeight meets floorY. Fourteen halvings give about 160/16384 ≈
            // 0.01° of resolution. This assumes head height rises with pitch.
            if (skill == 3 && sweep > 0)
            {
                float floorY = Mathf.Lerp(SweepHeight(heading, pitch, weight, sweep), snapHeight, sweep);
                float low = -80, high = 80;
                for (int search = 0; search < 14; search++)
                {
                    float middle = (low + high) * .5f;
                    if (SweepHeight(heading, middle, weight, sweep) < floorY) low = middle; else high = middle;
                }
                pitch = (low + high) * .5f;
            }
            // The chain is bent from the base toward the head. Each bone is placed from its
            // already-moved parent at the original segment length, then rotated by the same bend
            // plus a roll about the new direction.
            for (int i = 25; i >= 0; i--)
            {
                Vector3 segment = original[i] - original[i + 1];
                if (segment.sqrMagnitude < 1e-4f)
                {
                    continue;
                }
                float bendWeight = NeckWeight(i, weight, sweep);
                Vector3 wanted = Bend(segment, heading, pitch, bendWeight);
                bones[i].position = bones[i + 1].position + wanted * segment.magnitude;
                bones[i].rotation = Quaternion.AngleAxis(rollBonus * bendWeight, wanted) * Quaternion.FromToRotation(segment, wanted) * bones[i].rotation;
            }
            // Skill 0 additionally turns the head itself toward the saved gaze point. The turn is
            // capped at 32° and scaled by 0.8 × weight.
            if (skill == 0 && target != null)
            {
                Vector3 defaultUp = bones[0].position - bones[1].position;
                Vector3 toEye = gazePoint - bones[0].position;
                if (defaultUp.sqrMagnitude > .001f && toEye.sqrMagnitude > .001f)
                {
                    bones[0].rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.RotateTowards(Quaternion.identity, Quaternion.FromToRotation(defaultUp, toEye), 32), weight * .8f) * bones[0].rotation;
                }
            }
            if (aiming)
            {
                // The rain center follows the neck base until the first rain shot fires at 3 s,
                // then stays fixed.
                if (skill == 5 && fired == 0) rainCenter = bones[26].position;
                Vector3 newHead = bones[0].position;
                // The muzzle lies 3 units beyond the head along the last segment.
                Vector3 muzzle = newHead + (bones[0].position - bones[1].position).normalized * 3;
                Emit(bones[0].position, muzzle, heading, elapsed, itemTime);
            }
            return travel * weight;
        }
        /// <summary>
        /// Replays the bend loop on the unbent positions without moving any bone, and returns the
        /// height the head would reach.
        /// </summary>
        private float SweepHeight(Vector3 heading, float pitch, float strength, float sweep)
        {
            float y = original[26].y;
            for (int seg = 25; seg >= 0; seg--)
            {
                Vector3 segment = original[seg] - original[seg + 1];
                if (segment.sqrMagnitude > 1e-4f)
                {
                    y += Bend(segment, heading, pitch, NeckWeight(seg, strength, sweep)).y * segment.magnitude;
                }
            }
            return y;
        }
        /// <summary>
        /// nearness is 0 at the base and 1 at the head. For example, i = 13 gives (13/25) = 0.52,
        /// Ease 0.53, and sqrt 0.73. A full sweep therefore spreads more of the bend toward the
        /// base.
        /// </summary>
        private static float NeckWeight(int i, float strength, float sweep)
        {
            float nearness = Ease((26 - i) / 25f);
            return strength * Mathf.Lerp(nearness, Mathf.Sqrt(nearness), sweep);
        }
        /// <summary>
        /// The target direction is the heading tipped up by pitch. This is a unit vector only when
        /// the heading is a horizontal unit vector, which the caller provides.
        /// </summary>
        private static Vector3 Bend(Vector3 segment, Vector3 heading, float pitch, float weight)
        {
            float angle = pitch * Mathf.Deg2Rad;
            Vector3 target = heading * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle);
            return Vector3.Slerp(segment.normalized, target, weight);
        }
        internal static readonly string[] Names = { "Passiver Blick", "Gezielter Spuckangriff", "Dreier-Salve", "Seitlicher Schnappbiss", "Hektischer Abschuettler", "Giftregen", "Doppelgischt", "Nackenpuls", "Gischtgabel", "Dornstoß" };
        /// <summary>
        /// Durations is in seconds and indexed like Names. DemoStarts has six entries, so a demo
        /// covers skills 0 to 5.
        /// </summary>
        private static readonly double[] Durations = { 9, 6, 11, 7, 6, 13, 8, 7, 9, 7 };
        private static readonly double[] DemoStarts = { 1, 12, 20, 33, 42, 50 };
        /// <summary>
        /// Emits the shots for the current skill at fixed times. Here t is the skill's elapsed time
        /// and cycle is the per-shot time used by skill 2. The fired counter ensures each emission
        /// happens once.
        /// </summary>
        private void Emit(Vector3 head, Vector3 muzzle, Vector3 heading, float t, float cycle)
        {
            double now = JormungandrCombatClock.Now;
            // Skills 1 and 2 fire once per prepared target when its cycle reaches 1.9 s. With no
            // target, the shot is consumed without firing.
            if ((skill == 1 || skill == 2) && prepared > fired && cycle >= 1.9f)
            {
                fired = prepared;
                if (target != null)
                {
                    AddShot(muzzle, target.transform.position, 5, now, 1.25, false, 34f, "Fight_Coil_Spit", target);
                }
            }
            // In fight mode, the snap's damage zone is placed at 0.7 s. The visible snap at 2.45 s
            // only logs an event.
            if (skill == 3 && !fightSnapWarning && FightEnabled && t >= .7f)
            {
                fightSnapWarning = true;
                if (target != null) AddShot(muzzle, target.transform.position, 15, now, 1.75, false, 38f, "Fight_Coil_Snap", target);
            }
            if (skill == 3 && fired == 0 && t >= 2.45f)
            {
                fired++;
                JormungandrDiagnostics.Event("THREAT_SNAP", "visualOnly=true head=" + head + " targetY=" + snapHeight + " seaY=" + boss.SeaLevel + " heading=" + heading);
            }
            // For the first 1.9 s in fight mode, the shake is drawn, and on the first call a
            // warning is shown and the player to judge is chosen. At 1.9 s the riders are thrown:
            // outside fight only the local rider; in fight, every encounter player with head
            // support, the local one directly and the others by network message. This happens only
            // when HasLegacyNotice accepts the warning time.
            if (skill == 4 && fired == 0)
            {
                if (FightEnabled && t < 1.9f)
                {
                    boss.Combat.DrawCoilShake(head);
                    if (double.IsNaN(shakeWarningAt))
                    {
                        shakeWarningAt = now;
                        shakeTarget = usePreferredTarget ? Select() : JormungandrCoopRuntime.Focus(boss);
                        boss.Combat.ShowDiveWarning("Kopfschütteln · Hinter den Kopf wechseln", now + 1.9);
                    }
                }
                if (t >= 1.9f)
                {
                    fired++;
                    boss.Combat.ClearCoilShake();
                    // The push is 4 units sideways, to the left of the heading, plus 1.5 units up.
                    Vector3 push = Vector3.Cross(Vector3.up, heading) * 4 + Vector3.up * 1.5f;
                    if (!FightEnabled)
                    {
                        boss.RiderDebug?.ShakeOffHead(push);
                    }
                    else if (JormTargetRules.HasLegacyNotice(now, shakeWarningAt))
                    {
                        // The chosen player counts as having evaded if they no longer have head
                        // support when the shake lands.
                        bool evaded = boss.RiderDebug?.HasHeadSupport(shakeTarget) != true;
                        foreach (Player player in Player.GetAllPlayers())
                        {
                            if (!boss.Combat.IsEncounterPlayer(player) || boss.RiderDebug?.HasHeadSupport(player) != true)
                            {
                                continue;
                            }
                            if (player == Player.m_localPlayer)
                            {
                                boss.RiderDebug?.ShakeOffHead(push);
                            }
                            else
                            {
                                JormungandrCoopRuntime.SendRiderRelease(player, -6f, 24f, push, 1.2f);
                            }
                        }
                        if (evaded)
                        {
                            boss.Combat.RecordCleanEvade(shakeTarget, "Fight_Coil_Kopfschuetteln", now);
                        }
                    }
                }
            }
            // Two shots go out at 1 s and 3.6 s, with radius 9 then 13. fired advances even
            // without a target so the timing never stalls.
            if (skill == 6 && fired < 2 && t >= 1 + fired * 2.6f)
            {
                Player focus = Select();
                if (focus != null) AddShot(muzzle, focus.transform.position, fired == 0 ? 9 : 13, now, 1.85, false, 29f, "Fight_Coil_Doppelgischt", focus);
                fired++;
            }
            if (skill == 7 && fired == 0 && t >= 1.35f)
            {
                Player focus = Select();
                if (focus != null) AddShot(muzzle, focus.transform.position, 12, now, 2.25, false, 28f, "Fight_Coil_Nackenpuls", focus);
                fired++;
            }
            if (skill == 8 && fired == 0 && t >= 1.25f)
            {
                Player focus = Select();
                if (focus != null)
                {
                    Vector3 point = focus.transform.position;
                    Vector3 forward = Vector3.ProjectOnPlane(focus.transform.forward, Vector3.up).normalized;
                    if (forward.sqrMagnitude < .01f) forward = Vector3.forward;
                    // Two zones land 16 units to either side of the focus player's facing
                    // direction. Each is placed only where a pool is allowed, and neither records
                    // an evade target.
                    Vector3 side = Vector3.Cross(Vector3.up, forward) * 16;
                    if (boss.CanPlaceThreatPool(point - side))
                    {
                        AddShot(muzzle, point - side, 12, now, 2.15, false, 30f, "Fight_Coil_Gischtgabel");
                    }
                    if (boss.CanPlaceThreatPool(point + side))
                    {
                        AddShot(muzzle, point + side, 12, now, 2.15, false, 30f, "Fight_Coil_Gischtgabel");
                    }
                }
                fired++;
            }
            if (skill == 9 && fired == 0 && t >= 1.2f)
            {
                Player focus = Select();
                if (focus != null) AddShot(muzzle, focus.transform.position, 10, now, 2, false, 23f, "Fight_Coil_Dornstoss", focus);
                fired++;
            }
            // Thirty-two rain shots start at 3 s, one every 0.105 s. Because 13 and 32 share no
            // factor, fired × 13 mod 32 (0, 13, 26, 7, …) visits every sector exactly once while
            // spreading consecutive drops apart.
            if (skill == 5 && fired < 32 && t >= 3 + fired * .105f)
            {
                EmitRainSector(muzzle, rainCenter, fired++ * 13 % 32, now, 3.1d);
            }
        }
        /// <summary>
        /// Fires 16 drops at once around the muzzle, with flight times staggered from 1.5 to 3.75
        /// s. The same stride gives 16 distinct sectors.
        /// </summary>
        internal void LaunchFallbackRain(Vector3 muzzle, double now)
        {
            for (int i = 0; i < 16; i++)
            {
                EmitRainSector(muzzle, muzzle, i * 13 % 32, now, 1.5d + i * .15d);
            }
        }
        /// <summary>
        /// In fight mode the rain radius is 56% of the arena radius, clamped to 65–132. Sectors
        /// split the circle into 32 directions, and sector mod 4 picks the distance band. For
        /// example, radius 100 with sector 7 gives 100 × 1.3 × 0.92 = 119.6. Up to five tries step
        /// 14% closer; if all fail, the sector is logged as skipped.
        /// </summary>
        private void EmitRainSector(Vector3 muzzle, Vector3 center, int sector, double now, double travel)
        {
            float radius = FightEnabled ? Mathf.Clamp(boss.ThreatArenaRadius * .56f, 65f, 132f) : boss.ThreatArenaRadius;
            float angle = sector * (Mathf.PI / 16);
            float distance = radius * 1.3f * Mathf.Lerp(.26f, .92f, sector % 4 / 3f);
            Vector3 direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            for (int attempt = 0; attempt < 5; attempt++)
            {
                Vector3 point = center + direction * (distance * (1 - .14f * attempt));
                point.y = boss.SeaLevel + .3f;
                if (boss.CanPlaceThreatPool(point))
                {
                    // The pool radius is 7.5% of the rain radius, held between 8 and 26; radius
                    // 100 gives 7.5, which rises to 8.
                    AddShot(muzzle, point, Mathf.Clamp(radius * .075f, 8f, 26f), now, travel, true, 34f, "Fight_Giftregen");
                    return;
                }
            }
            JormungandrDiagnostics.Event("THREAT_RAIN_SKIP", "sector=" + sector + " reason=no_ocean");
        }
        /// <summary>
        /// Setting ragePoison lets every encounter player take doses from this and any other live
        /// pool.
        /// </summary>
        internal void LaunchRagePoison(Vector3 muzzle, Vector3 point, double now, string source = "Fight_Wutgift")
        {
            ragePoison = true;
            AddShot(muzzle, point, 10, now, 1.5, true, 34, source);
        }
        /// <summary>
        /// The material is created on the first call from the first shader found; if none exists,
        /// no shot is added. Only non-poison shots in fight mode carry damage. A poison shot lives
        /// 12 s after impact and others 0.65 s. The ring starts orange, and the orb has no collider
        /// so it cannot block or trigger anything.
        /// </summary>
        private void AddShot(Vector3 head, Vector3 point, float radius, double now, double travel, bool poison, float damage = 34f, string damageId = "Fight_Coil_Spit", Player evadeTarget = null)
        {
            if (material == null)
            {
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
                if (shader == null) return;
                material = new Material(shader);
            }
            Shot shot = new Shot
            {
                Origin = head,
                Point = point,
                Radius = radius,
                Fire = now,
                FightDamage = FightEnabled && !poison ? damage : 0,
                DamageId = damageId,
                EvadeTarget = evadeTarget,
                Impact = now + travel,
                End = now + travel + (poison ? 12d : .65d),
                Poison = poison,
                Ring = new GameObject("Jormungandr threat warning")
            };
            shot.Ring.AddComponent<LineRenderer>();
            Paint(shot, new Color(1f, .64f, .1f, .95f));
            shot.Orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            shot.Orb.name = "Jormungandr spit";
            shot.Orb.GetComponent<Collider>().enabled = false;
            shot.Orb.GetComponent<Renderer>().sharedMaterial = material;
            shot.Orb.transform.localScale = Vector3.one * (poison ? 4f : 2.5f);
            shot.Orb.transform.position = head;
            shots.Add(shot);
            JormungandrDiagnostics.Event("THREAT_WARNING", "poison=" + poison + " point=" + point + " radius=" + radius);
        }
        /// <summary>
        /// The shared mesh is built once with unit radius: a center vertex and three rings of 48 at
        /// 0.45, 0.83 and 1.0, giving 145 vertices. The inner two rings wobble with 7 and 11 bumps,
        /// and the outer ring's alpha of 0 softens the edge. Each pool object only references this
        /// mesh, and PosePoisonPool scales it to the shot radius.
        /// </summary>
        private MeshRenderer CreatePoisonPool(Shot shot)
        {
            if (poisonPoolMesh == null)
            {
                const int Sides = 48;
                int rim = 1, middle = rim + Sides, edge = middle + Sides;
                Vector3[] vertices = new Vector3[edge + Sides];
                Color[] colors = new Color[vertices.Length];
                Vector2[] uv = new Vector2[vertices.Length];
                List<int> triangles = new List<int>();
                colors[0] = new Color(.061f, .16f, .027f, .78f);
                uv[0] = Vector2.one * .5f;
                for (int j = 0; j < Sides; j++)
                {
                    float angle = j * 2 * Mathf.PI / Sides;
                    float wave = 1 + Mathf.Sin(angle * 7) * .08f + Mathf.Sin(angle * 11) * .045f;
                    Vector3 direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                    // next is the neighbouring inner-ring index, wrapping at 48; adding Sides or 2
                    // × Sides gives the matching neighbour on the middle and outer rings.
                    int innerRim = rim + j, middleRim = middle + j, outerRim = edge + j, next = (j + 1) % Sides + rim;
                    vertices[innerRim] = direction * (.45f * wave);
                    vertices[middleRim] = direction * (.83f * wave);
                    vertices[outerRim] = direction;
                    colors[innerRim] = new Color(.08f, .25f, .027f, .73f);
                    colors[middleRim] = new Color(.22f, .49f, .06f, .55f);
                    colors[outerRim] = new Color(.38f, .67f, .08f, 0);
                    uv[innerRim] = uv[middleRim] = uv[outerRim] = uv[0];
                    // Each side adds five triangles: one center fan, two for the inner-to-middle
                    // band and two for the middle-to-outer band, 240 in all.
                    triangles.AddRange(new[] { 0, next, innerRim, innerRim, next + Sides, middleRim, innerRim, next, next + Sides, middleRim, next + 2 * Sides, outerRim, middleRim, next + Sides, next + 2 * Sides });
                }
                poisonPoolMesh = new Mesh
                {
                    name = "Jorm anhaltende Giftlache",
                    vertices = vertices,
                    colors = colors,
                    uv = uv
                };
                poisonPoolMesh.SetTriangles(triangles, 0);
            }
            GameObject p = new GameObject("Jorm Giftlache")
            {
                transform = { position = shot.Point + Vector3.up * .26f }
            };
            p.AddComponent<MeshFilter>().sharedMesh = poisonPoolMesh;
            MeshRenderer r = p.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return r;
        }
        /// <summary>
        /// After impact the pool grows from 0.35 to full radius over 0.4 s, since age × 2.5 reaches
        /// 1 at 0.4 s. It fades over its last 1.1 s, while the ring keeps at least 0.18 alpha until
        /// the shot ends.
        /// </summary>
        private void PosePoisonPool(Shot shot, double now)
        {
            float age = (float)(now - shot.Impact);
            float remaining = (float)(shot.End - now);
            float expand = Mathf.SmoothStep(.35f, 1, age * 2.5f);
            shot.Pool.transform.localScale = Vector3.one * (shot.Radius * expand);
            float opacity = Mathf.Clamp01(remaining / 1.1f);
            poolTint.SetColor("_Color", new Color(1, 1, 1, opacity));
            shot.Pool.SetPropertyBlock(poolTint);
            LineRenderer line = shot.Ring.GetComponent<LineRenderer>();
            line.endColor = line.startColor = new Color(.43f, .83f, .19f, Mathf.Max(.18f, opacity * .82f));
            JormZoneVisual.Set(shot.Ring, shot.Point + Vector3.up * .27f, shot.Radius, line.startColor, true);
        }
        /// <summary>
        /// Lays out a closed 48-point circle at the shot radius around the point. The zone visual
        /// is drawn filled only for a landed poison shot.
        /// </summary>
        private void Paint(Shot shot, Color color)
        {
            LineRenderer line = shot.Ring.GetComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.loop = true;
            line.widthMultiplier = 1.1f;
            line.startColor = line.endColor = color;
            line.positionCount = 48;
            JormZoneVisual.Set(shot.Ring, shot.Point + Vector3.up * .27f, shot.Radius, color, shot.Poison && shot.Landed);
            for (int j = 0; j < 48; j++)
            {
                float angle = j * 2 * Mathf.PI / 48;
                line.SetPosition(j, shot.Point + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * shot.Radius);
            }
        }
        /// <summary>
        /// Clamped smoothstep 3v² − 2v³: 0 at or below 0, 1 at or above 1, and Ease(0.5) = 0.5.
        /// </summary>
        private static float Ease(float value) { value = Mathf.Clamp01(value); return value * value * (3 - 2 * value); }
        /// <summary>
        /// A single sine hump: 0 at start, 1 halfway, and 0 again at end and afterwards. For
        /// example, Pulse(2.525, .35, 4.7) = 1.
        /// </summary>
        private static float Pulse(float time, float start, float end) { return Mathf.Sin(Mathf.PI * Mathf.Clamp01((time - start) / (end - start))); }
        /// <summary>
        /// Fire, Impact and End are combat-clock times. Ring, Orb and Pool are scene objects that
        /// must be destroyed when the shot is removed.
        /// </summary>
        private sealed class Shot { public Vector3 Origin, Point; public GameObject Ring, Orb; public MeshRenderer Pool; public double Fire, Impact, End; public float Radius, FightDamage; public string DamageId; public bool Poison, Landed; public Player EvadeTarget; }
    }
}
