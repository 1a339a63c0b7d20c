/*
 * Runs an eight-strike breach attack for the serpent boss. Start plans sea sites around the
 * target. Tick advances a clock-driven timeline of warnings, impacts and the final return, and
 * Apply poses the 82 bones each frame from that same timeline. Before each strike, Tick waits
 * until boss checks report the body hidden, then moves it to a fitted site; the strike rises,
 * deals damage and throws poison away from the chosen player's heading. Tick and Apply share
 * started, the two cursors, sites and siteYaw, and Apply clamps time so it never runs past a
 * warning Tick has not yet fired. Partial progress can be written to a tagged base64 resume
 * string, queued, and consumed by the next Start.
 */
using System;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    // Achtzähne: eight arena breaches at safe sea points, each leaving
    // Giftregen outside the target's escape lane.
    internal sealed class JormungandrRageBreaches
    {
        /// <summary>
        /// Marks the resume payload inside a larger '~'-delimited state string; ExtractResume reads
        /// from the last occurrence up to the next '~'.
        /// </summary>
        internal const string ResumeTag = "~BREACH455=";
        internal const double Cooldown = 112d;
        private const int Count = 8;
        /// <summary>
        /// Seconds of the opening descent, during which the body sinks by Depth.
        /// </summary>
        private const double Dive = 2d;
        private const double Quiet = 4d;
        /// <summary>
        /// Each breach occupies Cycle seconds: Rise up, Fall back down, and the remaining Hidden
        /// seconds submerged. Cycle - Hidden = 2.1, which equals Rise + Fall.
        /// </summary>
        private const double Rise = 0.95;
        private const double Fall = 1.15;
        private const double Hidden = 3d;
        private const double Return = 3d;
        private const double Cycle = 5.1;
        /// <summary>
        /// Start of the first breach on the timeline. Warnings come Warning seconds before each
        /// breach start, so with no resume the first warning is at 3 s and the eighth breach starts
        /// at 6 + 7 × 5.1 = 41.7 s.
        /// </summary>
        private const double First = 6d;
        /// <summary>
        /// The body hides this far below sea level; a breach extension runs from -Depth up to
        /// Height.
        /// </summary>
        private const float Depth = 42f;
        private const float Height = 100f;
        private const double Warning = 3d;
        /// <summary>
        /// Snapshot of a partly finished attack: how many impacts landed, the hatred phase values
        /// it belongs to, the captured poison bank, and the direct target id of each landed impact
        /// (0 when that impact had no direct target).
        /// </summary>
        internal sealed class Resume
        {
            internal int Impacts;
            internal int Round;
            internal int Step;
            internal bool Hatred;
            internal JormungandrThreatTest.BreachPoison Poison;
            internal readonly long[] DirectIds = new long[8];
        }
        private readonly JormungandrWorldBoss boss;
        private readonly JormungandrThreatTest poison;
        /// <summary>
        /// returned is set once the final return teleport is accepted; abortReturned once the abort
        /// retreat has moved the body back.
        /// </summary>
        private bool returned;
        private bool abortReturned;
        /// <summary>
        /// Copy of boss.BreachOnDetour taken at Start; it blocks the finale flank and clears
        /// finalApproach.
        /// </summary>
        private bool frozenRouteStart;
        /// <summary>
        /// Set by Apply when the return fade reaches the surface outside a fixed step; Tick waits
        /// on it before ending.
        /// </summary>
        private bool returnSurfaceRendered;
        private double abortReturnAt;
        private float abortLowering;
        /// <summary>
        /// Cursors into the eight breaches; resumeBase &lt;= nextImpact &lt;= nextWarning &lt;=
        /// Count holds throughout, since impacts only follow fired warnings.
        /// </summary>
        private int nextImpact;
        private int nextWarning;
        private Vector3 finalApproach;
        /// <summary>
        /// Origin of the timeline. Tick moves it to freeze time while waiting or to realign it on a
        /// warning or return.
        /// </summary>
        private double started;
        private double returnStarted;
        private double returnDuration;
        private double returnTravelSeconds;
        private bool havePose;
        private readonly long[] directIds = new long[8];
        /// <summary>
        /// Index of the first breach run in this attempt; all timeline math counts from it.
        /// </summary>
        private int resumeBase;
        private Resume pendingResume;
        internal bool HasPendingResume { get { return pendingResume != null; } }
        // Resume is only offered between impacts, once every warned breach has landed.
        internal bool AtCommittedBoundary { get {
            return Active && !Returning && nextImpact > 0 && nextImpact < Count && nextImpact == nextWarning;
        } }
        /// <summary>
        /// Builds the resume string for the given phase values. A queued record not yet used by
        /// Start is re-emitted unchanged. Otherwise a fresh record needs an active, non-returning
        /// attack with 1 to 7 impacts landed and a poison bank the threat test can capture now.
        /// Returns an empty string on a phase mismatch, a payload over 6000 characters, or a
        /// payload that fails its own decode.
        /// </summary>
        internal string CaptureResume(bool hatred, int round, int step)
        {
            Resume state = pendingResume;
            if (state == null)
            {
                if (!Active || Returning || nextImpact <= 0 || nextImpact >= Count
                    || !poison.TryCaptureBreachPoison(JormungandrCombatClock.Now, out JormungandrThreatTest.BreachPoison bank)) return "";
                state = new Resume
                {
                    Impacts = nextImpact, Hatred = hatred, Round = round, Step = step, Poison = bank
                };
                // Only landed impacts are copied. After 3 impacts, directIds[0..2] are kept and
                // the record encodes exactly three ids.
                Array.Copy(directIds, state.DirectIds, nextImpact);
            }
            // A queued record keeps its own phase values, so a differing caller phase rejects it
            // rather than relabelling it.
            if (state.Hatred != hatred || state.Round != round || state.Step != step) return "";
            byte[] bytes = Encode(state);
            string resume = Convert.ToBase64String(bytes);
            return resume.Length <= 6000 && TryDecode(resume, out _) ? ResumeTag + resume : "";
        }
        /// <summary>
        /// Cuts the last tagged payload, tag included, out of state and returns the payload alone;
        /// the caller's string is rewritten through ref. For "a~BREACH455=XYZ~b" it returns "XYZ"
        /// and leaves "a~b". With no tag it returns an empty string and leaves state unchanged.
        /// </summary>
        internal static string ExtractResume(ref string state)
        {
            if (string.IsNullOrEmpty(state)) return "";
            int start = state.LastIndexOf(ResumeTag, StringComparison.Ordinal);
            if (start < 0) return "";
            // Base64 contains no '~', so the next '~' marks the end of the payload.
            int end = state.IndexOf('~', start + ResumeTag.Length);
            if (end < 0) end = state.Length;
            string resume = state.Substring(start + ResumeTag.Length, end - start - ResumeTag.Length);
            state = state.Remove(start, end - start);
            return resume;
        }
        /// <summary>
        /// Parses and range-checks a payload written by Encode. Malformed base64, truncated data
        /// (EndOfStreamException is an IOException), failed range checks or trailing bytes all give
        /// false with record null.
        /// </summary>
        private static bool TryDecode(string payload, out Resume record)
        {
            record = null;
            if (string.IsNullOrEmpty(payload) || payload.Length > 6000) return false;
            try
            {
                using (var stream = new System.IO.MemoryStream(Convert.FromBase64String(payload), false))
                using (var reader = new System.IO.BinaryReader(stream))
                {
                    // Format marker that Encode writes first.
                    if (reader.ReadInt32() != 45501) return false;
                    var state = new Resume
                    {
                        Hatred = reader.ReadBoolean(), Round = reader.ReadInt32(), Step = reader.ReadInt32(), Impacts = reader.ReadInt32()
                    };
                    // Impacts must be 1 to 7: zero leaves nothing to resume and eight means the
                    // attack already finished. Outside hatred, round and step must both be 0.
                    if (state.Impacts < 1 || state.Impacts >= Count
                        || state.Round < 0 || state.Round > 4 || state.Step < 0 || state.Step > 8
                        || (!state.Hatred && (state.Round != 0 || state.Step != 0))) return false;
                    // Counts each nonzero id. A third occurrence of the same player rejects the
                    // payload, and 0 marks a non-direct impact, which is not counted.
                    var directCounts = new System.Collections.Generic.Dictionary<long, int>();
                    for (int i = 0; i < state.Impacts; i++)
                    {
                        long id = reader.ReadInt64(); state.DirectIds[i] = id;
                        if (id != 0)
                        {
                            directCounts.TryGetValue(id, out int count);
                            if (count >= 2) return false;
                            directCounts[id] = count + 1;
                        }
                    }
                    state.Poison = JormungandrThreatTest.BreachPoison.Read(reader);
                    // Trailing bytes reject the payload, so it decodes only when its layout
                    // matches exactly.
                    if (stream.Position != stream.Length) return false;
                    record = state;
                    return true;
                }
            }
            catch (Exception ex) when (ex is System.IO.InvalidDataException || ex is System.IO.IOException
                || ex is FormatException || ex is ArgumentException || ex is OverflowException) { return false; }
        }
        /// <summary>
        /// Checks a full state string. Without a resume tag it passes. With one, only one tag may
        /// exist, its payload must decode, and the hatred sequence in the same string must agree:
        /// absent for a non-hatred record, otherwise "round,step,0", for example "2,5,0" for round
        /// 2, step 5. state is a by-value parameter, so the caller's string is untouched.
        /// </summary>
        internal static bool ValidateBreachSnapshot(string state)
        {
            if (string.IsNullOrEmpty(state) || !state.Contains(ResumeTag)) return true;
            string resume = ExtractResume(ref state);
            // A tag still present after the last one is removed means the snapshot carries more
            // than one payload.
            if (state.Contains(ResumeTag) || !TryDecode(resume, out Resume record)) return false;
            string sequence = JormHatredSequence.Extract(ref state);
            return !record.Hatred
                ? string.IsNullOrEmpty(sequence)
                : sequence == record.Round + "," + record.Step + ",0";
        }
        /// <summary>
        /// Stores a decoded record for the next Start to consume. The record must match the phase
        /// the caller is in now, and a later call replaces any queued record.
        /// </summary>
        internal bool QueueResume(string payload, bool hatred, int round, int step)
        {
            if (!TryDecode(payload, out Resume state) || state.Hatred != hatred || state.Round != round
                || state.Step != step) return false;
            pendingResume = state;
            JormungandrDiagnostics.Event("NET_BREACH_RESTORE_QUEUED", "completed=" + state.Impacts + " hatred=" +
                hatred + " round=" + round + " step=" + step);
            return true;
        }
        /// <summary>
        /// End of the last breach's fall on this attempt's timeline. With resumeBase 0 it is 6 + 7
        /// × 5.1 + 2.1 = 43.8 s; with resumeBase 3 it is 6 + 4 × 5.1 + 2.1 = 28.5 s.
        /// </summary>
        private double Last { get { return First + (Count - 1 - resumeBase) * Cycle + Rise + Fall; } }
        /// <summary>
        /// Start of breach index on this attempt's timeline; breach resumeBase always begins at
        /// First.
        /// </summary>
        private double FirstFor(int index) { return First + (index - resumeBase) * Cycle; }
        /// <summary>
        /// Gathers encounter players who are not in an interior and stand inside the arena,
        /// deduplicated by id. The rules helper picks a direct target from those ids and the
        /// per-player direct counts, or returns -1. On -1 a random eligible player is returned as
        /// non-direct, or null when nobody is eligible.
        /// </summary>
        private Player SelectBreachTarget(out bool direct)
        {
            eligibleTargets.Clear();
            eligibleIds.Clear();
            seenTargets.Clear();
            foreach (Player player in Player.GetAllPlayers())
            {
                if (!boss.Combat.IsEncounterPlayer(player) || player.InInterior()
                    || !boss.ArenaContains(player.transform.position)) continue;
                long playerId = player.GetPlayerID();
                if (!seenTargets.Add(playerId)) continue;
                eligibleTargets.Add(player);
                eligibleIds.Add(playerId);
            }
            int selected = JormTargetRules.ChooseBreachTarget(
                eligibleIds, directAssignments, count => UnityEngine.Random.Range(0, count));
            direct = selected >= 0;
            if (direct) return eligibleTargets[selected];
            return eligibleTargets.Count > 0 ? eligibleTargets[UnityEngine.Random.Range(0, eligibleTargets.Count)] : null;
        }
        internal bool Returning { get; private set; }
        /// <summary>
        /// Flattened heading of each breach's chosen player, captured at its warning. It stays zero
        /// when no live player was used, so the poison lane test then sees a zero dot product.
        /// </summary>
        private readonly Vector3[] escapeLanes = new Vector3[8];

        /// <summary>
        /// Time each warning fired. An impact waits at least 1.2 s after it, and damage is issued
        /// with it.
        /// </summary>
        private readonly double[] warningsAt = new double[8];
        /// <summary>
        /// How many direct breaches each player id has taken in this attack, including resumed
        /// ones; it feeds the target rules.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, int> directAssignments =
            new System.Collections.Generic.Dictionary<long, int>();
        private readonly System.Collections.Generic.List<Player> eligibleTargets =
            new System.Collections.Generic.List<Player>();
        private readonly System.Collections.Generic.List<long> eligibleIds =
            new System.Collections.Generic.List<long>();
        private readonly System.Collections.Generic.HashSet<long> seenTargets =
            new System.Collections.Generic.HashSet<long>();
        /// <summary>
        /// Bone positions from the last CapturePose. returnSeed freezes a copy when an abort
        /// starts, and the abort lowering works from that copy.
        /// </summary>
        private readonly System.Numerics.Vector3[] lastPose = new System.Numerics.Vector3[82];
        private readonly System.Numerics.Vector3[] returnSeed = new System.Numerics.Vector3[82];
        /// <summary>
        /// Needs at least 82 bones. havePose gates hidden-teleport checks, site fitting and the
        /// abort lowering.
        /// </summary>
        internal void CapturePose(Transform[] bones)
        {
            for (int i = 0; i < 82; i++) lastPose[i] = N(bones[i].position);
            havePose = true;
        }
        /// <summary>
        /// Starts a retreat and returns its length. While already returning, it returns the same 8
        /// s without restarting. The lowering is sized so the highest captured bone ends Depth
        /// below sea level: a top bone 10 above sea gives 10 + 42 = 52. With no captured pose the
        /// attack stops at once but still reports 8 s.
        /// </summary>
        internal double AbortForEscape(double now, string reason = "all_players_escaped")
        {
            if (Returning) return returnDuration;
            Returning = true; returnStarted = now; returnDuration = 8.0; abortReturned = false;
            abortLowering = 0f; SolidSection = -1; effects.Clear();
            if (havePose)
            {
                float highest = float.NegativeInfinity;
                for (int i = 0; i < 82; i++)
                {
                    returnSeed[i] = lastPose[i];
                    highest = Math.Max(highest, lastPose[i].Y);
                }
                abortLowering = Math.Max(0f, highest - boss.SeaLevel + Depth);
            }
            JormungandrDiagnostics.Event("ACHTZAEHNE_RETRY_ARMED", "reason=" + reason + " returnSeconds=" + returnDuration);
            if (!havePose) Stop();
            return returnDuration;
        }

        internal bool Active { get; private set; }
        internal string LastStartFailure { get; private set; } = "";
        internal string Status { get { return "Achtzähne " + nextImpact + "/" + Count; } }
        /// <summary>
        /// Recomputes the phase Apply would show, using the same clamped time, for logging. With
        /// resumeBase 0, nextWarning 2 and 12 s elapsed: index is (12 - 6) / 5.1 → 1 and step is 12
        /// - 11.1 = 0.9, so the phase is rise.
        /// </summary>
        internal string MotionDiagnostic { get {
            if (!Active) return "breach=none";
            double elapsed = JormungandrCombatClock.Now - started;
            if (nextWarning < Count) elapsed = Math.Min(elapsed,
                FirstFor(nextWarning) - Warning - 0.001);
            int index = elapsed < First ? resumeBase : Math.Min(Count - 1,
                resumeBase + (int)((elapsed - First) / Cycle));
            double step = elapsed - FirstFor(index);
            string phase = Returning ? "abort_return" : elapsed < First ? "submerge" :
                elapsed >= Last ? "return" : step < Rise ? "rise" :
                step < Cycle - Hidden ? "fall" : "hidden";
            return "breach=" + phase + " breachIndex=" + (index + 1) + " breachElapsed=" +
                elapsed.ToString("F3") + " breachStep=" + step.ToString("F3") + " breachWarnings=" +
                nextWarning + " breachImpacts=" + nextImpact;
        } }
        private readonly JormungandrDiveEffects effects = new JormungandrDiveEffects("rage");
        private readonly JormungandrDiveMotion motion = new JormungandrDiveMotion();
        /// <summary>
        /// basis holds the current bone positions and lengths their spine arcs, both reread every
        /// Apply. The other arrays are scratch poses.
        /// </summary>
        private readonly System.Numerics.Vector3[] basis = new System.Numerics.Vector3[82];
        private readonly System.Numerics.Vector3[] goals = new System.Numerics.Vector3[82];
        private readonly float[] lengths = new float[82];
        private readonly Vector3[] sites = new Vector3[Count];
        private readonly float[] siteYaw = new float[Count];
        private readonly System.Numerics.Vector3[] oriented = new System.Numerics.Vector3[82];
        private readonly System.Numerics.Vector3[] previewPose = new System.Numerics.Vector3[82];
        /// <summary>
        /// Separate solver for site fitting, so previewing breaches never disturbs the live motion
        /// solver.
        /// </summary>
        private readonly JormungandrDiveMotion sitePreview = new JormungandrDiveMotion();
        /// <summary>
        /// Time a hidden-teleport wait began, or -1 when none; the warning wait and the return wait
        /// share it.
        /// </summary>
        private double hiddenWaitAt = -1.0;
        /// <summary>
        /// Reset to -1 at the top of every Apply and by Stop or abort. Apply sets 3 while submerged
        /// or hidden, and 2 once the breach extension reaches -16.
        /// </summary>
        internal int SolidSection { get; private set; } = -1;
        internal JormungandrRageBreaches(JormungandrWorldBoss boss, JormungandrThreatTest poison)
        { this.boss = boss; this.poison = poison; }

        /// <summary>
        /// Plans every remaining site around the target and arms the timeline at now. A queued
        /// resume skips its landed impacts, restores their direct counts and poison, and is
        /// consumed only when the start succeeds. It fails with LastStartFailure set when already
        /// active, when the target is outside the arena, when the phase forbids a queued resume, or
        /// when no site can be found for the first breach it plans.
        /// </summary>
        internal bool Start(double now, Vector3 player)
        {
            LastStartFailure = ""; if (Active) { LastStartFailure = "already_active"; return false; }
            if (!boss.ArenaContains(player))
            {
                LastStartFailure = "target_outside";
                JormungandrDiagnostics.Event("ARENA_SEAL_DEFER", "attack=Achtzaehne reason=target_outside");
                return false;
            }
            bool detour = boss.BreachOnDetour; float seaLevel = boss.SeaLevel;
            // Ring radius around the target: 20% of the arena radius, held to 38–75. An arena
            // radius of 250 gives 50.
            float radius = Mathf.Clamp(boss.ThreatArenaRadius * 0.2f, 38f, 75f);
            float seed = UnityEngine.Random.Range(0f, 360f);
            if (pendingResume != null && !boss.Combat.BreachResumeAllowed)
            {
                LastStartFailure = "resume_phase_mismatch";
                return false;
            }
            int first = pendingResume?.Impacts ?? 0;
            for (int index = first; index < Count; index++)
            {
                bool placed = false;
                for (int attempt = 0; attempt < 32; attempt++)
                {
                    // Each breach starts 135° further round than the previous one, and each
                    // attempt steps a further 29°. Integer division shrinks the radius every 8
                    // attempts: attempts 0–7 use 100%, 8–15 use 85%, 16–23 use 70% and 24–31 use
                    // 55%.
                    float angle = seed + ((index * 135 + attempt * 29) % 360);
                    float currentRadius = radius * (1f - 0.15f * (attempt / 8));
                    Vector3 direction = Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward;
                    Vector3 candidate = new Vector3(player.x, seaLevel, player.z) + direction * currentRadius;
                    if (!boss.ArenaContains(candidate) || !boss.CanPlaceThreatPool(candidate)) continue;
                    bool spaced = true;
                    for (int previous = first; previous < index; previous++)
                    {
                        Vector3 offset = sites[previous] - candidate;
                        // 324 is 18 squared, and all planned sites sit at sea level, so a
                        // candidate within 18 m of a site already planned in this attempt is
                        // skipped.
                        if (offset.sqrMagnitude < 324f) { spaced = false; break; }
                    }
                    if (!spaced) continue;
                    sites[index] = candidate; placed = true; break;
                }
                // If the ring fails, patrol points are tried in 35-unit steps from an
                // index-specific start.
                if (!placed)
                {
                    Vector3 patrol = boss.AchtzaehnePatrolPoint(index * 65);
                    bool patrolFound = false;
                    for (int attempt = 0; attempt < 48; attempt++)
                    {
                        Vector3 candidate = boss.AchtzaehnePatrolPoint(index * 65 + attempt * 35);
                        if (boss.ArenaContains(candidate, 25f) && boss.CanPlaceThreatPool(candidate))
                        { patrol = candidate; patrolFound = true; break; }
                    }
                    if (!patrolFound)
                    {
                        // Only the first planned site has nothing to fall back on; later sites
                        // reuse the previous one.
                        if (index == first)
                        {
                            LastStartFailure = "no_safe_ocean_site";
                            JormungandrDiagnostics.Event("ACHTZAEHNE_START_REJECT", "reason=" +
                                LastStartFailure + " detour=" + detour);
                            return false;
                        }
                        patrol = sites[index - 1];
                    }
                    patrol.y = seaLevel; sites[index] = patrol;
                    JormungandrDiagnostics.Event("ACHTZAEHNE_PATROL_SITE", "index=" + (index + 1));
                }
            }
            // Direct counts start empty and are rebuilt only from resumed impacts, so per-player
            // counts carry across a retry.
            directAssignments.Clear();
            Array.Clear(directIds, 0, Count);
            resumeBase = first;
            if (pendingResume != null)
            {
                for (int ordinal = 0; ordinal < first; ordinal++)
                {
                    long directId = pendingResume.DirectIds[ordinal];
                    directIds[ordinal] = directId;
                    if (directId != 0)
                    {
                        directAssignments.TryGetValue(directId, out int count);
                        directAssignments[directId] = count + 1;
                    }
                }
                poison.RestoreBreachPoison(pendingResume.Poison, now);
                JormungandrDiagnostics.Event("NET_BREACH_RESUMED", "completed=" + first + " remaining=" +
                    (Count - first) + " mode=fresh_safe_dive");
                pendingResume = null;
            }
            Array.Clear(escapeLanes, 0, Count);
            finalApproach = Vector3.zero; returnTravelSeconds = 1.5; returned = false; abortReturned = false; returnSurfaceRendered = false; hiddenWaitAt = -1;
            Array.Clear(siteYaw, 0, Count);
            // Both cursors start at resumeBase, so a resumed attack replays the submerge and then
            // breaches only its remaining sites.
            started = now; nextWarning = nextImpact = resumeBase; SolidSection = -1; frozenRouteStart = detour; Active = true; Returning = false; havePose = false;
            JormungandrDiagnostics.Event("ACHTZAEHNE_ROUTE_HOLD", "detour=" + frozenRouteStart + " route_preserved=true");
            boss.Combat.ShowDiveWarning("Achtzähne · Jörmungandr taucht ab", now + Dive);
            JormungandrDiagnostics.Event("FIGHT_RAGE_BREACH_START", "count=8 quiet=4 gap=3 cooldown=112 pattern=dynamic_max2 completedBeforeStart=" + resumeBase);
            return true;
        }

        /// <summary>
        /// Advances the logic side of the timeline: the abort retreat, at most one warning and one
        /// impact per call, the final return teleport and the end. It must run every frame while
        /// the attack is active, because Apply reads the cursors and started it leaves behind.
        /// </summary>
        internal void Tick(double now)
        {
            effects.Tick(now);
            if (!Active) return;
            if (Returning)
            {
                // After Return seconds of lowering, the hidden body moves back under its unshifted
                // basis once both poses count as hidden and the body may move; if these checks
                // keep failing, the retreat simply waits.
                if (!abortReturned && now - returnStarted >= Return)
                {
                    BuildReturnHiddenPose(Vector3.zero, previewPose);
                    if (boss.HiddenDivePose(lastPose, true) && boss.HiddenDivePose(previewPose, false) && boss.ArenaFitsDivePose(previewPose) && boss.CanMoveHiddenDiveBody())
                    {
                        abortReturned = true; abortReturnAt = now;
                        boss.RecordHiddenDiveTeleport("achtzaehne_abort_return",
                            System.Numerics.Vector3.Distance(lastPose[0], previewPose[0]), 0f, lastPose[0], previewPose[0]);
                    }
                }
                // After a further Return seconds of resurfacing, the attack stops.
                if (abortReturned && now - abortReturnAt >= Return)
                {
                    Stop();
                    JormungandrDiagnostics.Event("ACHTZAEHNE_RETURN_END", "retry=true");
                }
                return;
            }
            double elapsed = now - started;
            if (nextWarning < Count && elapsed >= FirstFor(nextWarning) - Warning)
            {
                double expected = FirstFor(nextWarning) - Warning;
                // Wait until the body is hidden before it is moved to the next site.
                if (!havePose || !boss.HiddenDivePose(lastPose, true) || !boss.CanMoveHiddenDiveBody())
                {
                    if (hiddenWaitAt < 0.0)
                    {
                        hiddenWaitAt = now;
                        JormungandrDiagnostics.Event("DIVE_HIDDEN_TELEPORT_DEFER",
                            "kind=achtzaehne index=" + (nextWarning + 1) + " reason=source_not_hidden");
                    }
                    // After 8 s of waiting, the whole attack aborts, and the combat layer is told
                    // to retry after the retreat length.
                    if (now - hiddenWaitAt > 8.0)
                    {
                        boss.Combat.RetryArenaBreaches(now, AbortForEscape(now, "body_not_hidden"));
                        return;
                    }
                    // Holding elapsed 0.001 s short of the warning freezes both Tick and Apply on
                    // this warning until the body is hidden.
                    started = now - expected - 0.001;
                    return;
                }
                hiddenWaitAt = -1.0;
                // Realigns started so the warning lands exactly on schedule, absorbing any wait.
                int index = nextWarning++; started = now - expected; elapsed = expected; warningsAt[index] = now;
                Player candidate = SelectBreachTarget(out bool direct);
                Vector3 plannedSite = sites[index];
                Vector3 site = plannedSite;
                if (boss.Combat.IsEncounterPlayer(candidate)
                    && boss.ArenaContains(candidate.transform.position))
                {
                    Vector3 live = candidate.transform.position;
                    live.y = boss.SeaLevel; site = live;
                    Vector3 incoming = Vector3.ProjectOnPlane(candidate.transform.forward, Vector3.up).normalized;
                    if (incoming.sqrMagnitude < 0.01f) incoming = Vector3.forward;
                    escapeLanes[index] = incoming;
                    // Non-direct breaches land beside the player's heading rather than on them.
                    // index % 3 == 1 turns 90° and the others turn -90°, at 49, 57 or 65 m for
                    // index % 3 of 0, 1 and 2.
                    float side = (index % 3 == 1) ? 90f : -90f;
                    Vector3 selected = direct ? live : live + Quaternion.AngleAxis(side, Vector3.up) * incoming * (49f + (index % 3) * 8f);
                    // The eighth breach, when not direct, tries the left and then the right flank
                    // 40 m off the heading. A flank the boss accepts near the basis also sets
                    // finalApproach for the return.
                    if (!direct && index == Count - 1
                        && havePose && !frozenRouteStart && !boss.Combat.ForcedAchtzaehne
                        && !boss.Combat.StandaloneBreachDebug
                        && !boss.Emotes.SeaHatred)
                    {
                        Vector3 sideOffset = Vector3.Cross(Vector3.up, incoming) * 40f;
                        for (int r = 1; r >= -1; r -= 2)
                        {
                            Vector3 flank = live + sideOffset * r;
                            if (boss.ArenaContains(flank) && boss.TryFinaleNearBasis(flank,
                                basis, out Vector3 adjusted))
                            { selected = flank; finalApproach = adjusted; break; }
                        }
                    }
                    sites[index] = selected;
                }
                // Without a captured pose the site stays unfitted and no teleport is recorded.
                if (havePose)
                {
                    Vector3 requested2 = sites[index];
                    // Direct targets fit at the requested point; flank sites go through a longer
                    // fallback chain. If both fail, the attack aborts.
                    bool fitted = direct ? TryFitSite(requested2, true, out Vector3 adjusted, out float yaw)
                        : TryFitFlankSite(requested2, site, plannedSite, index, out adjusted, out yaw);
                    if (fitted) { sites[index] = adjusted; siteYaw[index] = yaw; }
                    else
                    {
                        JormungandrDiagnostics.Event("ARENA_BREACH_SITE_UNRESOLVED", "index=" + (index + 1) +
                            " site=" + requested2 + " direct=" + direct + " retry=true");
                        boss.Combat.RetryArenaBreaches(now, AbortForEscape(now, "no_safe_body_placement")); return;
                    }
                    // Shifts of more than 1 m horizontally from the requested site are logged.
                    if (Vector3.ProjectOnPlane(sites[index] - requested2, Vector3.up).sqrMagnitude > 1f)
                        JormungandrDiagnostics.Event("ARENA_BREACH_SITE_ADJUST", "index=" + (index + 1) +
                            " requested=" + requested2 + " actual=" + sites[index]);
                    BuildHiddenPose(sites[index], siteYaw[index], previewPose);
                    boss.RecordHiddenDiveTeleport("achtzaehne_" + (index + 1), System.Numerics.Vector3.Distance(lastPose[0],
                        previewPose[0]), siteYaw[index], lastPose[0], previewPose[0]);
                    if (index == Count - 1)
                    {
                        // Any condition that forbids the flank finale, or a fitted shift of more
                        // than 1 m, cancels the return shift.
                        if (direct || frozenRouteStart || boss.Combat.ForcedAchtzaehne
                        || boss.Combat.StandaloneBreachDebug || boss.Emotes.SeaHatred
                        || Vector3.ProjectOnPlane(sites[index] - requested2, Vector3.up).sqrMagnitude > 1f)
                            finalApproach = Vector3.zero;
                        returnTravelSeconds = 1.5;
                        JormungandrDiagnostics.Event("ARENA_BREACH_RETURN_PLAN", "hiddenSeconds=" +
                            returnTravelSeconds + " shift=" + finalApproach);
                    }
                }
                int directCount = 0;
                if (direct && candidate != null)
                {
                    long playerID = candidate.GetPlayerID();
                    directAssignments.TryGetValue(playerID, out directCount);
                    directAssignments[playerID] = directCount = directCount + 1;
                    directIds[index] = playerID;
                }
                JormungandrDiagnostics.Event("ACHTZAEHNE_TARGET", "index=" + (index + 1) + " direct=" + direct +
                    " player=" + (candidate != null ? candidate.GetPlayerID().ToString() : "none") +
                    " eligible=" + eligibleTargets.Count + " directAssignments=" + directCount);
                // The warning stays up until now + 3 + 0.95, the scheduled impact time.
                effects.ShowSkill(0, sites[index], boss.SeaLevel, 24f);
                boss.Combat.ShowBreachWarning(index + 1, Count,
                    now + Warning + Rise);
                JormungandrDiagnostics.Event("ACHTZAEHNE_WARNING", "index=" + (index + 1) +
                    " seconds=3 direct=" + direct + " point=" + sites[index]);
            }
            // An impact lands at breach start plus Rise, and never sooner than 1.2 s after its
            // warning. Breach 0 warns at 3 s and hits at 6.95 s.
            if (nextImpact < nextWarning && elapsed >= FirstFor(nextImpact) + Rise
                && now >= warningsAt[nextImpact] + 1.2) EmitImpact(nextImpact++, now);
            // After the last fall, the body is moved to its return pose under the sea, shifted by
            // finalApproach when the arena can hold it.
            if (elapsed >= Last && nextImpact == Count && !returned)
            {
                BuildReturnHiddenPose(finalApproach, previewPose);
                if (!boss.ArenaFitsDivePose(previewPose))
                {
                    finalApproach = Vector3.zero; BuildReturnHiddenPose(finalApproach, previewPose);
                }
                if (boss.HiddenDivePose(lastPose, true) && boss.HiddenDivePose(previewPose, false) && boss.ArenaFitsDivePose(previewPose)
                    && boss.CanMoveHiddenDiveBody())
                {
                    // Rebasing started to exactly Last starts the resurfacing fade from this
                    // moment.
                    returned = true; started = now - Last; elapsed = Last;
                    boss.RecordHiddenDiveTeleport("achtzaehne_return",
                        System.Numerics.Vector3.Distance(lastPose[0], previewPose[0]), 0f, lastPose[0], previewPose[0]);
                }
                else
                {
                    if (hiddenWaitAt < 0.0)
                    {
                        hiddenWaitAt = now;
                        JormungandrDiagnostics.Event("DIVE_HIDDEN_TELEPORT_DEFER",
                            "kind=achtzaehne_return reason=source_or_destination_not_safe");
                    }
                    if (now - hiddenWaitAt > 8.0)
                    {
                        boss.Combat.RetryArenaBreaches(now, AbortForEscape(now, "return_not_hidden"));
                        return;
                    }
                    // Holds the timeline 0.001 s before Last while waiting, as with the warning
                    // wait.
                    started = now - Last - 0.001; return;
                }
            }
            // Ends once Apply has rendered the fully surfaced return and the travel time plus
            // Return seconds have passed. The combat layer recovers using finalApproach.
            if (returned && returnSurfaceRendered && elapsed >= Last + returnTravelSeconds + Return
                && nextImpact == Count)
            {
                Stop(); boss.Combat.RecoverAfterBreaches(now, finalApproach);
                JormungandrDiagnostics.Event("FIGHT_RAGE_BREACH_END", "return=boarding_recovery");
            }
        }

        /// <summary>
        /// Current basis shifted by approach and lowered by Depth, with no rotation.
        /// </summary>
        private void BuildReturnHiddenPose(Vector3 approach, System.Numerics.Vector3[] output)
        {
            System.Numerics.Vector3 shift = N(approach);
            for (int i = 0; i < 82; i++)
                output[i] = basis[i] + shift - System.Numerics.Vector3.UnitY * Depth;
        }

        /// <summary>
        /// Rotates the current pose by yaw about its first bone and moves that bone to the site,
        /// Depth below sea level, so the body keeps its shape while hidden.
        /// </summary>
        private void BuildHiddenPose(Vector3 site, float yaw, System.Numerics.Vector3[] output)
        {
            Quaternion rotation = Quaternion.AngleAxis(yaw, Vector3.up);
            Vector3 root = U(basis[0]);
            Vector3 destination = new Vector3(site.x, boss.SeaLevel - Depth, site.z);
            for (int i = 0; i < 82; i++)
                output[i] = N(destination + rotation * (U(basis[i]) - root));
        }

        /// <summary>
        /// Fits the solver to a breach at extension 0..1, which maps to a height from -42 to 100
        /// held in modelYaw. Bones with along ≥ 0 stand on a vertical column above the site at
        /// modelYaw minus their arc. The next 12π of arc follow a quarter circle of radius 24,
        /// curving back against the heading to 48 below the site. The remaining arc trails the
        /// original body shape, flattened, 48 below. Goals blend in from the hidden pose over the
        /// first 29 units of extension, which is fully reached at extension ≈ 0.204.
        /// </summary>
        private void BuildBreachPose(Vector3 site, float yaw, float extension, JormungandrDiveMotion solver)
        {
            Quaternion rotation = Quaternion.AngleAxis(yaw, Vector3.up);
            Vector3 root = U(basis[0]);
            // Heading from the second bone to the first, flattened; a vertical pair falls back to
            // forward.
            Vector3 incoming = Vector3.ProjectOnPlane(U(basis[0] - basis[1]), Vector3.up).normalized;
            if (incoming.sqrMagnitude < 0.01f) incoming = Vector3.forward;
            incoming = rotation * incoming;
            BuildHiddenPose(site, yaw, oriented);
            float modelYaw = Mathf.Lerp(-Depth, Height, extension);
            for (int i = 0; i < 82; i++)
            {
                float along = modelYaw + 24f - lengths[i];
                Vector3 target;
                if (along >= 0f) target = site + Vector3.up * (along - 24f);
                else if (along > -12f * Mathf.PI)
                {
                    float angle = -along / 24f;
                    target = site - incoming * (24f * (1f - Mathf.Cos(angle)))
                        - Vector3.up * (24f + 24f * Mathf.Sin(angle));
                }
                else
                {
                    Vector3 swim = SampleSwim(-along - 12f * Mathf.PI) - root;
                    swim.y = 0f;
                    target = site - incoming * 24f + rotation * swim - Vector3.up * 48f;
                }
                goals[i] = N(Vector3.Lerp(U(oriented[i]), target,
                    Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((modelYaw + Depth) / 29f))));
            }
            solver.Fit(oriented, goals);
        }

        /// <summary>
        /// Fallback order for a flank site: the requested point; the offset from center turned
        /// ±60°, ±120° and 180°; the planned site; points 25–100% of the way to the arena centre;
        /// then 12 patrol points. The first fit wins.
        /// </summary>
        private bool TryFitFlankSite(Vector3 requested, Vector3 center, Vector3 planned, int index,
            out Vector3 result, out float yaw)
        {
            if (TryFitSite(requested, false, out result, out yaw)) return true;
            Vector3 offset = Vector3.ProjectOnPlane(requested - center, Vector3.up);
            if (offset.sqrMagnitude < 1f) offset = Vector3.forward * 49f;
            foreach (float angle in new[] { 60f, -60f, 120f, -120f, 180f })
            {
                Vector3 candidate = center + Quaternion.AngleAxis(angle, Vector3.up) * offset;
                if (TryFitSite(candidate, false, out result, out yaw)) return true;
            }
            if (TryFitSite(planned, false, out result, out yaw)) return true;
            foreach (float amount in new[] { 0.25f, 0.5f, 0.75f, 1f })
            {
                Vector3 candidate = Vector3.Lerp(requested, boss.CombatArenaCenter, amount);
                if (TryFitSite(candidate, false, out result, out yaw)) return true;
            }
            for (int tries = 0; tries < 12; tries++)
            {
                Vector3 patrol = boss.AchtzaehnePatrolPoint(index * 65 + tries * 65);
                if (TryFitSite(patrol, false, out result, out yaw)) return true;
            }
            return false;
        }

        /// <summary>
        /// Searches shifts toward the arena centre of 0, 8, 16 and 22 m. If requested is already at
        /// the centre, the direction normalizes to zero and every shift tests the same point.
        /// Direct targets get a second pass per shift that passes true to ArenaFitsDivePose and
        /// logs an excursion on success.
        /// </summary>
        private bool TryFitSite(Vector3 requested, bool directTarget, out Vector3 result, out float yaw)
        {
            result = requested; yaw = 0f; int shiftTries = directTarget ? 2 : 1;
            Vector3 centreward = Vector3.ProjectOnPlane(boss.CombatArenaCenter - requested, Vector3.up).normalized;
            foreach (float shiftRadius in new[] { 0f, 8f, 16f, 22f })
            for (int attempt = 0; attempt < shiftTries; attempt++)
            {
                Vector3 site = requested + centreward * shiftRadius; site.y = boss.SeaLevel;
                if (!boss.ArenaContains(site) || !boss.CanPlaceThreatPool(site)) continue;
                // Tries 24 yaws 15° apart. A yaw passes only if its hidden pose is hidden and
                // fits, and all 21 breach samples from extension 0 to 1 fit. In each sample, every
                // third bone higher than 20 below sea level must stand where a threat pool can be
                // placed.
                for (int turn = 0; turn < 360; turn += 15)
                {
                    BuildHiddenPose(site, turn, previewPose);
                    if (boss.HiddenDivePose(previewPose, false) && boss.ArenaFitsDivePose(previewPose, attempt == 1))
                    {
                        bool safe = true;
                        float maxOutside = boss.AttackPoseOutside(previewPose);
                        for (int step = 0; step <= 20; step++)
                        {
                            BuildBreachPose(site, turn, step / 20f, sitePreview);
                            if (!boss.ArenaFitsDivePose(sitePreview.Points, attempt == 1)) { safe = false; break; }
                            maxOutside = Mathf.Max(maxOutside, boss.AttackPoseOutside(sitePreview.Points));
                            for (int bone = 0; bone < 82; bone += 3)
                                if (sitePreview.Points[bone].Y > boss.SeaLevel - 20f
                                    && !boss.CanPlaceThreatPool(U(sitePreview.Points[bone])))
                                { safe = false; break; }
                            if (!safe) break;
                        }
                        if (safe) { result = site; yaw = turn;
                            if (attempt == 1) JormungandrDiagnostics.Event("ARENA_ATTACK_EXCURSION", "kind=achtzaehne direct=true site=" + site + " maxBoneOutside=" + maxOutside + " return=strict");
                            return true; }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces the warning with the impact effect, deals damage at the site with the warning
        /// time, and throws poison from a point Height above the site.
        /// </summary>
        private void EmitImpact(int index, double now)
        {
            Vector3 site = sites[index];
            Vector3 head = site + Vector3.up * Height;
            effects.HideSkill(0);
            effects.Impact(N(site), boss.SeaLevel, 24f);
            boss.Combat.DamageAt(site, 24f, 58f, "Fight_Achtzaehne", warningsAt[index], 10f, 0f, null);
            SpreadPoison(head, site, index, now);
            JormungandrDiagnostics.Event("FIGHT_RAGE_BREACH", "index=" + (index + 1) + " site=" + site + " headY=" + head.y);
        }

        /// <summary>
        /// Tries five directions 72° apart, rotated by index × 41° so breaches differ; index 2
        /// starts at 82°. Directions the lane rule rejects against the recorded heading are
        /// dropped. The rest alternate 36 m and 64 m out, just above sea level, and launch only
        /// where the arena and pool checks pass.
        /// </summary>
        private void SpreadPoison(Vector3 head, Vector3 site, int index, double now)
        {
            for (int i = 0; i < 5; i++)
            {
                Vector3 direction = Quaternion.AngleAxis(index * 41 + i * 72, Vector3.up) * Vector3.forward;
                if (!JormTargetRules.LeavesEscapeLane(Vector3.Dot(direction, escapeLanes[index]))) continue;
                Vector3 target = site + direction * (i % 2 == 0
                    ? 36f : 64f);
                target.y = boss.SeaLevel + 0.3f;
                if (boss.ArenaContains(target, 5f)
                    && boss.CanPlaceThreatPool(target))
                    poison.LaunchRagePoison(head, target, now, "Fight_Achtzaehne_Giftregen");
            }
        }

        /// <summary>
        /// Interpolates a point at an arc distance along the current pose; lengths must be
        /// ascending for the binary search. A miss returns the complement of the insertion index.
        /// Clamping that index to 1..81, together with InverseLerp's 0–1 clamp, pins out-of-range
        /// distances to the end bones. If bones 3 and 4 have arcs 10 and 20, a distance of 15 gives
        /// their midpoint.
        /// </summary>
        private Vector3 SampleSwim(float distance)
        {
            int exact = Array.BinarySearch(lengths, distance);
            if (exact >= 0) return U(basis[exact]);
            int upper = Mathf.Clamp(~exact, 1, lengths.Length - 1);
            return Vector3.Lerp(U(basis[upper - 1]), U(basis[upper]),
                Mathf.InverseLerp(lengths[upper - 1], lengths[upper], distance));
        }

        internal void DisposeEffects() { effects?.DisposeCombatAudio(); }
        /// <summary>
        /// Clears flags only; Start resets the cursors and timeline.
        /// </summary>
        internal void Stop() { Active = false; Returning = false; havePose = false; SolidSection = -1; effects.Clear(); }

        /// <summary>
        /// Poses the bones for this frame from the timeline Tick maintains, and expects exactly 82
        /// bones. Time is clamped before the next unfired warning. Every branch ends by committing
        /// any recorded hidden teleport.
        /// </summary>
        internal void Apply(Transform[] bones, double now)
        {
            double local = now - started;
            // Keep Achtzähne phase-bound even when a stalled client catches up.
            if (nextWarning < Count) local = Math.Min(local,
                FirstFor(nextWarning) - Warning - 0.001);
            // basis is rebuilt from the bones every frame, so hidden and breach poses are laid out
            // relative to the body's current shape.
            for (int i = 0; i < bones.Length; i++) { basis[i] = N(bones[i].position); lengths[i] = boss.SourceSpineArc(i); }
            JormUnderwaterFreedom.RestoreLengths(basis, lengths);
            SolidSection = -1;
            if (Returning)
            {
                if (abortReturned)
                {
                    // Once moved back, the body rises from Depth below to its basis over Return
                    // seconds.
                    float hidden = (float)(1.0 - Smooth((now - abortReturnAt) / Return));
                    for (int i = 0; i < 82; i++) goals[i] = basis[i] - System.Numerics.Vector3.UnitY * Depth * hidden;
                }
                else
                {
                    // Before the move, the body sinks from the frozen seed by up to abortLowering.
                    float lowering = abortLowering * (float)Smooth((now - returnStarted) / Return);
                    for (int i = 0; i < 82; i++) goals[i] = returnSeed[i] - System.Numerics.Vector3.UnitY * lowering;
                }
                motion.Fit(basis, goals); ApplyMotion(bones, motion, 0f);
                if (!Time.inFixedTimeStep && !abortReturned) boss.RiderDebug?.ReleaseBodyRider(-6f, 81f, Vector3.zero, "rage breach abort", 1.2f);
                boss.CommitHiddenDiveTeleport(); return;
            }
            // Only the opening dive animates the sink, reaching Depth after Dive seconds. If the
            // first warning has already fired, the body is held hidden at the first site.
            if (local < First)
            {
                if (nextWarning == resumeBase)
                {
                    Translate(bones, Vector3.down * (float)(Depth * Smooth(local / Dive)));
                    if (local >= Dive) SolidSection = 3;
                }
                else ApplyHidden(bones, sites[resumeBase], siteYaw[resumeBase]);
                if (local >= Dive && !Time.inFixedTimeStep) boss.RiderDebug?.ReleaseBodyRider(-6f, 81f, Vector3.zero, "rage breach submerge", 1.2f);
                boss.CommitHiddenDiveTeleport(); return;
            }
            if (local >= Last)
            {
                if (!returned) ApplyHidden(bones, sites[Count - 1], siteYaw[Count - 1]);
                else
                {
                    // fade places the body Depth × fade below the shifted basis. It reaches the
                    // surface at fade 0, the point at which returnSurfaceRendered may be set.
                    double fade = 1.0 - Smooth((local - Last - returnTravelSeconds) / Return);
                    if (fade > 0.65) SolidSection = 3;
                    // The return teleport already landed; the body resurfaces at that destination.
                    for (int i = 0; i < 82; i++)
                        bones[i].position = U(basis[i]) + finalApproach - Vector3.up * (float)(Depth * fade);
                    if (fade <= 0.0 && !Time.inFixedTimeStep) returnSurfaceRendered = true;
                }
                if (!Time.inFixedTimeStep) boss.RiderDebug?.ReleaseBodyRider(-6f, 81f, Vector3.zero, "rage breach return", 1.2f);
                boss.CommitHiddenDiveTeleport(); return;
            }
            // completed is the breach being shown. With resumeBase 0 and local 20: (20 - 6) / 5.1
            // → 2, and step is 20 - 16.2 = 3.8, which is past 2.1, so the hidden branch runs.
            int completed = Math.Min(Count - 1, resumeBase +
                (int)((local - First) / Cycle));
            double step = local - FirstFor(completed);
            if (step >= Cycle - Hidden)
            {
                // During the hidden span, the body waits at the next site only after that site's
                // warning has fired; otherwise it stays under the current site.
                int hildur = completed + 1 < Count && nextWarning > completed + 1
                    ? completed + 1 : completed;
                ApplyHidden(bones, sites[hildur], siteYaw[hildur]);
                if (!Time.inFixedTimeStep) boss.RiderDebug?.ReleaseBodyRider(-6f, 81f, Vector3.zero, "rage breach relocate", 1.2f);
                boss.CommitHiddenDiveTeleport(); return;
            }
            // time climbs from 0 to 1 over Rise and back to 0 over Fall.
            float time = (float)(step < Rise ? Smooth(step / Rise)
                : 1.0 - Smooth((step - Rise) / Fall));
            BuildBreachPose(sites[completed], siteYaw[completed], time, motion);
            ApplyMotion(bones, motion, siteYaw[completed]);
            // Solidity switches once the head extension passes -16.
            float extension = Mathf.Lerp(-Depth,
                Height, time);
            // With Depth 42 and Height 100, that threshold is time ≈ 0.183 ((42 - 16) / 142), on
            // the rise and on the fall.
            SolidSection = extension >= -16f ? 2 : 3;
            boss.CommitHiddenDiveTeleport();
        }

        /// <summary>
        /// Places the hidden pose and adds the yaw on top of each bone's current rotation.
        /// </summary>
        private void ApplyHidden(Transform[] bones, Vector3 site, float yaw)
        {
            SolidSection = 3; BuildHiddenPose(site, yaw, oriented);
            Quaternion rotation = Quaternion.AngleAxis(yaw, Vector3.up);
            for (int i = 0; i < 82; i++)
            { bones[i].position = U(oriented[i]); bones[i].rotation = rotation * bones[i].rotation; }
        }

        /// <summary>
        /// Copies solver points and prepends each solver rotation to the yaw and the bone's
        /// existing rotation.
        /// </summary>
        private static void ApplyMotion(Transform[] bones, JormungandrDiveMotion solver, float yaw)
        {
            Quaternion rotation = Quaternion.AngleAxis(yaw, Vector3.up);
            for (int i = 0; i < 82; i++)
            {
                System.Numerics.Quaternion q = solver.Rotations[i];
                bones[i].position = U(solver.Points[i]);
                bones[i].rotation = new Quaternion(q.X, q.Y, q.Z, q.W) * rotation * bones[i].rotation;
            }
        }

        private static byte[] Encode(Resume record)
        {
            using (var stream = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(stream))
            {
                // Field order must mirror TryDecode: marker, hatred, round, step, impacts, one
                // id per completed impact, then the poison block.
                writer.Write(45501); writer.Write(record.Hatred); writer.Write(record.Round);
                writer.Write(record.Step); writer.Write(record.Impacts);
                for (int index = 0; index < record.Impacts; index++) writer.Write(record.DirectIds[index]);
                record.Poison.Write(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }
        private static void Translate(Transform[] bones, Vector3 delta) { foreach (Transform bone in bones) bone.position += delta; }
        private static double Smooth(double value) { return JormungandrTestMotion.Smooth(value); }
        /// <summary>
        /// Convert between Unity and System.Numerics vectors; stored poses use the latter.
        /// </summary>
        private static System.Numerics.Vector3 N(Vector3 v) { return new System.Numerics.Vector3(v.x, v.y, v.z); }
        private static Vector3 U(System.Numerics.Vector3 v) { return new Vector3(v.X, v.Y, v.Z); }
    }
}
