/*
 * Helpers for the cooperative serpent fight, each taking time as a double so the rules run without
 * the engine clock. They cover volley admission per player, a jitter buffer that plays back
 * received pose frames with an adaptive delay, and volley pacing on the caster's side. They also
 * cover heavy-stance cooldowns carried as a tagged text fragment, fixed ranged-blob rules, and a
 * temporary raven hint scene. The salvo guard and the vessel volley use the same shot counts:
 * three under hatred, otherwise one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    // Pure admission state: token plus ordered reserved indices bound each volley to one caster; dead entries expire.
    internal sealed class JormungandrSalvoGuard
    {
        /// <summary>
        /// Per player: the volley token, its hatred flag, the time index 0 was accepted, and a
        /// bitmask of the indices accepted so far.
        /// </summary>
        private readonly Dictionary<long, (string Token, bool Hate, double Started, int Mask)> shots =
            new Dictionary<long, (string, bool, double, int)>();
        /// <summary>
        /// Example, hatred volley: index 0 at t=10 stores mask 1, index 1 at 10.3 gives mask 3 and
        /// index 2 at 10.5 gives mask 7. A new token at 15.0 is refused because 5.0 &lt; 5.5, and
        /// one at 15.6 is accepted.
        /// </summary>
        internal bool Accept(long player, string token, bool hate, int index, double now)
        {
            // The token must parse as a 32-hex-digit GUID in "N" form. The index must be 0 alone,
            // or 0–2 under hatred. A non-finite clock is refused.
            if (player == 0 || !Guid.TryParseExact(token, "N", out _) || index < 0 ||
                index >= (hate ? 3 : 1) ||
                double.IsNaN(now) || double.IsInfinity(now)) return false;
            if (shots.TryGetValue(player, out var current))
            {
                if (current.Token == token)
                {
                    // A continuing volley is refused on a changed hatred flag, after more than 3
                    // seconds, on a bit already set, or on a second index 0.
                    if (current.Hate != hate || now - current.Started > 3.0 || (current.Mask & (1 << index)) != 0 || index == 0) return false;
                    shots[player] = (token, hate, current.Started, current.Mask | (1 << index));
                    return true;
                }
                // A new token waits out 4.5 or 5.5 seconds from the previous start, half a second
                // less than the vessel volley's 5 or 6 second cooldown.
                if (now - current.Started < (current.Hate ? 5.5 : 4.5)) return false;
            }
            // Only index 0 opens a volley; a later index under an unknown or superseded token is
            // refused.
            if (index != 0) return false;
            shots[player] = (token, hate, now, 1);
            return true;
        }
        internal void Clear() => shots.Clear();
    }

    // Keep soft visual dependencies transactional: a failed attempt installs no half harness/sound path.
    internal sealed class JormungandrOptionalVisualRegistration
    {
        internal bool Registered { get; private set; }
        internal bool TryEnsure(Func<bool> core, Action visual, Action<Exception> error)
        {
            // Once core has succeeded, later calls return true at once and neither delegate runs
            // again.
            if (Registered) return true;
            // A core failure or exception leaves Registered false, so a later call retries from
            // scratch.
            try { if (!core()) return false; }
            catch (Exception ex) { error(ex); return false; }
            // Set before visual runs, so a visual exception is only reported and still counts as
            // success.
            Registered = true;
            try { visual(); }
            catch (Exception ex) { error(ex); }
            return true;
        }
    }

    /// <summary>
    /// Jitter buffer for received frames: Add stamps frames with arrival times and adapts the
    /// playback delay, and Sample moves a cursor that far behind the clock to pick two frames and a
    /// blend factor.
    /// </summary>
    internal sealed class JormungandrPoseBuffer
    {
        private const double Nominal = .125, MinDelay = .18, MaxDelay = .36;
        private const int Capacity = 16;
        private readonly List<(double Time, JormungandrCoopProtocol.Frame Frame)> frames =
            new List<(double, JormungandrCoopProtocol.Frame)>(Capacity);
        /// <summary>
        /// cursor is the playback time, lastSample the newest sample clock, lastArrival the
        /// previous arrival, and jitter a smoothed arrival deviation in seconds.
        /// </summary>
        private double cursor, lastSample, lastArrival, jitter, delay;
        internal double Delay { get { return delay; } }
        internal int Count { get { return frames.Count; } }
        internal void Clear()
        {
            frames.Clear();
            cursor = lastSample = lastArrival = jitter = 0;
            delay = MinDelay;
        }
        internal void Add(JormungandrCoopProtocol.Frame frame, double now)
        {
            if (frames.Count == 0)
            {
                // The first frame seeds all clocks at its arrival, so playback starts on it with
                // no history.
                cursor = lastSample = lastArrival = now;
                jitter = 0;
                delay = MinDelay;
                frames.Add((now, frame));
                return;
            }
            // Duplicate or older sequence numbers are dropped, which keeps the list in sequence
            // order.
            if (frame.Sequence <= frames[frames.Count - 1].Frame.Sequence) return;
            var gap = Math.Max(0.0, now - lastArrival);
            // Moving average with weight .15 of the gap's distance from the nominal .125 s, capped
            // at .5. A .325 s gap from zero jitter gives .15 × .2 = .03.
            jitter += .15 * (Math.Min(.5, Math.Abs(gap - Nominal)) - jitter);
            // Example: jitter .04 gives .125 + .1 + .045 = .27. Zero jitter gives .17, which is
            // raised to the .18 floor.
            delay = Math.Max(MinDelay, Math.Min(MaxDelay, Nominal + 2.5 * jitter + .045));
            lastArrival = now;
            // Burst arrivals are spread at least .025 s apart, so stamps rise strictly and the
            // blend denominator in Sample is never zero.
            var pendingTime = Math.Max(now, frames[frames.Count - 1].Time + .025);
            // At the 16-frame capacity the oldest frame is dropped before appending.
            if (frames.Count == Capacity) frames.RemoveAt(0);
            frames.Add((pendingTime, frame));
        }
        internal bool Sample(double now, out JormungandrCoopProtocol.Frame owned, out JormungandrCoopProtocol.Frame next, out float t)
        {
            owned = next = null; t = 0;
            if (frames.Count == 0) return false;
            var elapsed = Math.Max(0.0, now - lastSample);
            // lastSample never moves back, so a clock that jumps backwards yields zero elapsed
            // time.
            lastSample = Math.Max(lastSample, now);
            var newest = frames[frames.Count - 1].Time;
            var target = Math.Min(newest, now - delay);
            // The cursor moves toward now − delay by at most 1.25× the elapsed time. It never
            // moves backwards and is clamped to the buffered range. After a stall it catches up
            // gradually rather than jumping.
            cursor = Math.Max(frames[0].Time,
                Math.Min(newest, cursor + Math.Min(elapsed * 1.25, Math.Max(0.0, target - cursor))));
            while (frames.Count > 2 && frames[1].Time <= cursor) frames.RemoveAt(0);
            owned = frames[0].Frame; next = owned;
            if (frames.Count > 1)
            {
                next = frames[1].Frame;
                t = (float)Math.Max(0.0, Math.Min(1.0,
                    (cursor - frames[0].Time) / (frames[1].Time - frames[0].Time)));
                // Frames from different hidden-pose epochs are never blended: the older one is
                // held until t reaches 1, then the newer one is taken, with t reset to 0.
                if (owned.HiddenPoseEpoch != next.HiddenPoseEpoch)
                {
                    if (t >= 1) owned = next; else next = owned;
                    t = 0;
                }
            }
            return true;
        }
        internal static float OwnerKeepDistanceSquared(bool fighting, bool motion)
        {
            // Squared so callers can compare against squared distances: 1200² = 1,440,000 while
            // fighting or moving, otherwise 900² = 810,000.
            var d = fighting || motion ? 1200f : 900f;
            return d * d;
        }
        internal static float OwnerDwell(bool fighting, bool motion)
        {
            // Moving wins over fighting: 12, then 8, then 4.
            return motion ? 12f : fighting ? 8f : 4f;
        }
        internal static void InstallTest()
        {
            // Registered only with development tools on and outside headless sessions; the handler
            // checks the flag again when run.
            if (!Plugin.DevelopmentToolsEnabled || JormungandrNetworkSession.Headless) return;
            try
            {
                new Terminal.ConsoleCommand("jrm_net_motion_test",
                    "Run isolated synthetic jitter-buffer and ownership-rule checks.",
                    delegate (Terminal.ConsoleEventArgs args)
                    {
                        if (!Plugin.DevelopmentToolsEnabled) { args.Context.AddString("Requires Jormungandr EnableDevelopmentTools=true."); return; }
                        var result = SelfTest();
                        args.Context.AddString(result);
                        Debug.Log("[Jormungandr] NET_MOTION_TEST " + result);
                    }, isCheat: false, isNetwork: false, onlyServer: false, isSecret: false, allowInDevBuild: false);
                Debug.Log("[Jormungandr] NET_MOTION_TEST registered (local simulation, no admin required)");
            }
            catch (Exception ex) { Debug.LogWarning("[Jormungandr] NET_MOTION_TEST registration failed: " + ex.Message); }
        }
        private static string SelfTest()
        {
            // The arrivals include a near-nominal start, a burst at .49/.50, a duplicate .95 and a
            // gap from 1.21 to 1.60.
            var buffer = new JormungandrPoseBuffer(); buffer.Clear();
            double[] arrivals = { 0.0, Nominal, .25, .49, .50, .625, .95, .95, 1.08, 1.21, 1.60, 1.73, 1.85 };
            int cursor = 0, samples = 0; double last = -1;
            // 361 ticks at 120 Hz span 3 seconds, well past the last arrival at 1.85 plus the
            // largest .36 delay, so the cursor must reach the final frame.
            for (int step = 0; step <= 360; step++)
            {
                double now = step / 120.0;
                while (cursor < arrivals.Length && arrivals[cursor] <= now)
                {
                    // Root.x equals the frame's arrival index, so the sampled x maps directly onto
                    // the frames received.
                    var frame = new JormungandrCoopProtocol.Frame { Sequence = cursor + 1, Root = new Vector3(cursor, 0, 0) };
                    buffer.Add(frame, arrivals[cursor]); cursor++;
                }
                JormungandrCoopProtocol.Frame owned, next; float t;
                if (!buffer.Sample(now, out owned, out next, out t)) return "FAIL empty buffer";
                var x = owned.Root.x + (next.Root.x - owned.Root.x) * t;
                // The blended x must never fall back or pass the newest arrived frame, t must stay
                // in [0,1], and the buffer must not exceed capacity.
                if (x + .00001 < last || x > cursor - 1 + .00001 || t < 0 || t > 1 || buffer.Count > 16)
                    return "FAIL monotonicity/bounds at tick=" + step;
                last = x; samples++;
            }
            if (Math.Abs(last - (arrivals.Length - 1)) > .00001) return "FAIL final pose";
            buffer.Clear();
            JormungandrCoopProtocol.Frame expired, nextFrame; float expiredT;
            // After Clear, sampling must report an empty buffer.
            if (buffer.Sample(4.0, out expired, out nextFrame, out expiredT)) return "FAIL reset";
            // Asserts the ordering of the owner rules, not their exact values.
            if (OwnerKeepDistanceSquared(true, false) <= OwnerKeepDistanceSquared(false, false) ||
                OwnerDwell(true, true) <= OwnerDwell(true, false) || OwnerDwell(true, false) <= OwnerDwell(false, false)) return "FAIL owner rules";
            return "PASS samples=" + samples + " jitter/bursts/gaps/hold/reset/owner thresholds; synthetic only";
        }
    }


    /// <summary>
    /// Caster-side pacing. Shot i becomes due at Started + .55 + i × .22, so a hatred volley fires
    /// at .55, .77 and .99 s.
    /// </summary>
    internal sealed class JormungandrVesselVolley
    {
        internal const double Windup = .55, Spacing = .22;
        internal bool Active { get; private set; }
        internal bool Hatred { get; private set; }
        internal int Fired { get; private set; }
        internal int Count { get { return Hatred ? 3 : 1; } }
        internal double Started { get; private set; }
        internal double NextReady { get; private set; }
        internal bool CanStart(double now) { return !Active && now >= NextReady; }
        internal bool TryStart(double now, bool hatred)
        {
            if (!CanStart(now)) return false;
            Hatred = hatred; Started = now;
            // The cooldown runs from the start, not the last shot, so a 1-shot volley started at
            // t=0 allows the next at 5.
            NextReady = now + (hatred ? 6 : 5);
            Fired = 0; Active = true;
            return true;
        }
        internal bool TryTake(double now, bool driving, out int index)
        {
            index = -1; if (!Active) return false;
            // Losing driving cancels the remaining shots but keeps the cooldown already set.
            if (!driving) { Active = false; return false; }
            if (now < Started + Windup + Fired * Spacing) return false;
            // The last index closes the volley, and Fired then equals Count.
            index = Fired++; if (Fired == Count) Active = false;
            return true;
        }
    }

    // Optional equipment integration must never throw out of plugin/terminal initialization.
    internal static class JormungandrEquipmentRegistration
    {
        internal static bool Attempt(Action action, Action<Exception> report)
        {
            try { action(); return true; }
            catch (Exception ex) { report(ex); return false; }
        }
    }

    /// <summary>
    /// Cooldowns for heavy stances: a shared 90 s lock plus per-kind locks, which start only once
    /// the stance has stopped moving.
    /// </summary>
    internal sealed class JormHeavyStanceBudget
    {
        private const string Tag = "~STANCE180=";
        private readonly double[] ready = new double[3];
        private double common;
        private JormHeavyStance? active;
        /// <summary>
        /// The ready array is indexed by the enum value, so the enum order matters.
        /// </summary>
        internal bool CanStart(JormHeavyStance kind, double now) { return !active.HasValue && now >= common && now >= ready[(int)kind]; }
        internal void Begin(JormHeavyStance kind) { active = kind; }
        internal void Observe(bool moving, double now)
        {
            // A still-moving or absent stance changes nothing; the first still observation ends it
            // and starts the locks.
            if (!active.HasValue || moving) return;
            var kind = active.Value; active = null;
            common = now + 90.0;
            // Dive 240 s, Bite 180 s, any other kind 120 s.
            ready[(int)kind] = now + (kind == JormHeavyStance.Dive ? 240 : kind == JormHeavyStance.Bite ? 180 : 120);
        }
        internal string Encode(double now)
        {
            // Format: tag, then five comma-separated fields: the shared remainder, the three
            // per-kind remainders, then the active kind or −1. Remainders are whole seconds
            // rounded up, so 30.2 s encodes as 31.
            var text = Tag + Math.Ceiling(Math.Max(0.0, common - now)).ToString("F0", CultureInfo.InvariantCulture);
            foreach (var time in ready)
                text += "," + Math.Ceiling(Math.Max(0.0, time - now)).ToString("F0", CultureInfo.InvariantCulture);
            return text + "," + (active.HasValue ? (int)active.Value : -1);
        }
        internal void Restore(string text, double now)
        {
            // Any malformed field leaves the current state untouched. Values must be finite and
            // within 0–240, the longest cooldown.
            if (!text.StartsWith(Tag, StringComparison.Ordinal)) return;
            var parts = text.Substring(Tag.Length).Split(',');
            if (parts.Length != 5) return;
            var values = new double[4];
            for (int i = 0; i < 4; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) ||
                    double.IsNaN(values[i]) || double.IsInfinity(values[i]) || values[i] < 0 || values[i] > 240) return;
            int kind;
            if (!int.TryParse(parts[4], out kind) || kind < -1 || kind > 2) return;
            common = now + values[0];
            for (int i = 0; i < 3; i++) ready[i] = now + values[i + 1];
            active = kind >= 0 ? (JormHeavyStance)kind : (JormHeavyStance?)null;
            // A stance restored as active is ended right away, so its cooldowns restart from now.
            Observe(false, now);
        }
        internal static string Extract(ref string text)
        {
            // Ordinal search for the tag; with no tag the text is left unchanged and an empty
            // string is returned.
            int start = text.IndexOf(Tag, StringComparison.Ordinal);
            if (start < 0) return "";
            // The fragment runs to the next '~' after the tag's own leading '~', or to the end of
            // the text.
            int end = text.IndexOf('~', start + 1);
            if (end < 0) end = text.Length;
            var found = text.Substring(start, end - start);
            text = text.Remove(start, end - start);
            return found;
        }
        internal void Reset()
        {
            common = 0;
            Array.Clear(ready, 0, ready.Length);
            active = null;
        }
    }


    internal static class JormRangedBlobRules
    {
        internal const double SpawnSeconds = 150;
        internal const float Diameter = 5f, Radius = 2.5f, SurfaceLift = 0f;
        /// <summary>
        /// Hatred doubles capacity and raises health, damage and stagger.
        /// </summary>
        internal static int Capacity(bool hatred) { return hatred ? 2 : 1; }
        internal static float Health(bool hatred) { return hatred ? 400 : 300; }
        internal static float Damage(bool hatred) { return hatred ? 800 : 600; }
        internal static float Stagger(bool hatred) { return hatred ? .2f : .15f; }
        /// <summary>
        /// Only positive, finite ranged hits up to one million count, and none during a protected
        /// phase.
        /// </summary>
        internal static bool Accept(float amount, bool ranged, bool protectedPhase) { return ranged && !protectedPhase && amount > 0 && amount <= 1000000f && !float.IsNaN(amount) && !float.IsInfinity(amount); }
    }

    /// <summary>
    /// Temporary hint: a perch object with a guide point and static raven text, spoken once to a
    /// nearby local player, then torn down after its lifetime.
    /// </summary>
    internal sealed class JormungandrRavenScene : MonoBehaviour
    {
        /// <summary>
        /// The reflected members are null if lookup fails. Then every raven qualifies in selection,
        /// the raven chat path is never used, and no fly-away is sent.
        /// </summary>
        private static readonly FieldInfo IsMunin = AccessTools.Field(typeof(Raven), "m_isMunin");
        private static readonly FieldInfo CurrentTopic = AccessTools.Field(typeof(Raven), "m_currentText");
        private static readonly MethodInfo FlyAway = AccessTools.Method(typeof(Raven), "FlyAway");
        private Raven raven;
        private Raven.RavenText topic;
        private float expires, bornAt, soundAt, soundPitch, soundVolume;
        private float spokeAt = -1f;
        private AudioClip distantSound;
        private Vector3 soundPoint, localPerch;
        private Transform movingPerch;

        internal static JormungandrRavenScene Create(string label, string words, Vector3 perch, float lifetime)
        {
            var rootObject = new GameObject("Huginn · " + label) { transform = { position = perch } };
            var scene = rootObject.AddComponent<JormungandrRavenScene>();
            scene.bornAt = Time.time; scene.expires = Time.time + lifetime;
            var guide = rootObject.AddComponent<GuidePoint>(); guide.enabled = false;
            // Static, always spawned and at maximum priority, so this text takes precedence over
            // other raven topics.
            scene.topic = new Raven.RavenText {
                m_key = "", m_topic = label, m_label = label, m_text = words, m_guidePoint = guide,
                m_static = true, m_alwaysSpawn = true, m_priority = int.MaxValue
            };
            JormungandrLocalization.RegisterRaven(scene.topic);
            guide.m_text = scene.topic;
            // Takes the first raven whose m_isMunin is not true; if there is none, one is found or
            // spawned.
            scene.raven = Array.Find(FindObjectsByType<Raven>(FindObjectsSortMode.None),
                (Raven candidate) => { var v = IsMunin == null ? null : IsMunin.GetValue(candidate); return !(v is bool && (bool)v); });
            if (scene.raven == null) scene.raven = JormungandrHeadRaven.FindOrSpawnNativeRaven(false);
            Raven.RegisterStaticText(scene.topic);
            return scene;
        }
        internal void Follow(Transform moving)
        {
            movingPerch = moving;
            // The perch is stored in the mover's local space so it keeps its offset as the mover
            // moves.
            localPerch = moving.InverseTransformPoint(transform.position);
        }
        internal void AddDistantSound(AudioClip clip, Vector3 point, float delay, float pitch, float volume)
        { distantSound = clip; soundPoint = point; soundAt = Time.time + delay; soundPitch = pitch; soundVolume = volume; }

        private void Update()
        {
            if (Time.time >= expires) { Destroy(gameObject); return; }
            if (movingPerch != null)
            {
                transform.position = movingPerch.TransformPoint(localPerch);
                // The raven is moved only while it is present and showing this topic.
                if (raven != null && !raven.IsAway() && CurrentTopic != null && CurrentTopic.GetValue(raven) == topic)
                    raven.transform.position = transform.position;
            }
            var player = Player.m_localPlayer; if (player == null) return;
            // Speaks at most once, when the local player comes within 21 m.
            if (spokeAt < 0 && (player.transform.position - transform.position).sqrMagnitude < 21f * 21f)
            {
                if (raven != null && !raven.IsAway() && CurrentTopic != null && CurrentTopic.GetValue(raven) == topic)
                {
                    // The raven speaks its line as chat when it is present and on this topic.
                    Chat.instance?.SetNpcText(raven.gameObject, Vector3.up * 1.5f, 24f, 5f, "Huginn", JormungandrLocalization.L(topic.m_text), false);
                    spokeAt = Time.time;
                }
                else if (Time.time > bornAt + 4.5f)
                {
                    // Fallback after 4.5 s without the raven: a center-screen message.
                    player.Message(MessageHud.MessageType.Center, JormungandrLocalization.L("Huginn: " + topic.m_text), 0, null, false);
                    spokeAt = Time.time;
                }
            }
            // The sound waits for both its delay and .7 s after speaking, and plays only once
            // because the clip is cleared afterwards.
            if (distantSound != null && spokeAt >= 0 && Time.time >= Mathf.Max(soundAt, spokeAt + .7f))
            {
                var source = new GameObject("Ragnarök fernes Knarzen");
                // Parented to the scene, so the sound object is destroyed with it.
                source.transform.SetParent(transform, false); source.transform.position = soundPoint;
                var audio = source.AddComponent<AudioSource>(); audio.spatialBlend = 1f;
                JormungandrAudio.TrackLegacy(audio, 1f, false, false);
                audio.minDistance = 35f; audio.maxDistance = 210f;
                audio.pitch = soundPitch;
                // Uses the named audio event when the audio system is ready, otherwise the stored
                // clip at the given volume.
                if (JormungandrAudio.Ready) JormungandrAudio.Play("raven_echo", audio.transform.position, soundVolume, 1f, null, false, false);
                else audio.PlayOneShot(distantSound, soundVolume);
                distantSound = null;
            }
        }
        private void OnDestroy()
        {
            if (topic == null) return;
            // Dismisses the raven only if it is still showing this topic, so another scene's raven
            // is left alone.
            if (raven != null && !raven.IsAway() && CurrentTopic != null && CurrentTopic.GetValue(raven) == topic && FlyAway != null)
                FlyAway.Invoke(raven, new object[] { true });
            Raven.UnregisterStaticText(topic);
        }
    }

    /// <summary>
    /// Dive = 0, Bite = 1, Rise = 2 index the budget's ready array and the encoded kind field.
    /// </summary>
    internal enum JormHeavyStance { Dive, Bite, Rise }
}
