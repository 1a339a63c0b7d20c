/*
 * Turns the combat controller's state into two tagged text snapshots for network handover and
 * applies them on a remote controller. The regular snapshot writes timers as seconds left relative
 * to the combat clock, then deflates and base64-encodes the bytes. The special snapshot holds one
 * running hatred special and is base64 without compression. Each capture decodes its own output
 * and returns an empty string if that decode fails. Extract methods cut a tagged payload out of a
 * combined state string, and Validate methods check that string. RestoreSpecial only queues the
 * record in pendingSpecial, and CaptureSpecialRecord then hands that record on unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    public sealed partial class JormungandrCombatController : MonoBehaviour
    {
        /// <summary>
        /// Returns an empty string when there is no scheduler, more than 96 cooldowns, more than
        /// 8192 uncompressed bytes, or output that its own decoder rejects. Otherwise it returns
        /// RegularTag followed by the payload. Times are written as seconds left, not as absolute
        /// clock values, so the receiver can rebase them on its own clock.
        /// </summary>
        internal string CaptureRegular()
        {
            if (scheduler == null) return "";
            double now = JormungandrCombatClock.Now;
            var cooldowns = scheduler.CaptureCooldowns(now);
            var hatreds = new List<KeyValuePair<JormHateSkill, double>>();
            // Keeps only hatred entries from Letztatem to Nativbiss whose ready time is still in
            // the future, so each written remainder is positive.
            foreach (KeyValuePair<JormHateSkill, double> kv in hatredReady)
                if (kv.Key >= JormHateSkill.Letztatem && kv.Key <= JormHateSkill.Nativbiss && kv.Value > now) hatreds.Add(kv);
            // 96 is the same cap TryDecodeRegular puts on the scheduler count, so a larger payload
            // would be refused on arrival anyway.
            if (cooldowns.Count > 96) return "";
            using (var uncompressed = new MemoryStream())
            {
                using (var w = new BinaryWriter(uncompressed, Encoding.UTF8, true))
                {
                    // 45701 is the format marker that TryDecodeRegular checks first. A null
                    // lastRiderAttack is written as an empty string, and RestoreRegular turns an
                    // empty string back into null.
                    w.Write(45701); w.Write(Rage); w.Write(Mood); w.Write(lastRiderAttack ?? "");
                    // The order of these 30 values is the wire layout. The decoder reads exactly
                    // 30, and RestoreRegular maps Timers[0..29] back in this order, so add or
                    // move fields in all three places together. An infinite nextStanceSkill is
                    // written as 0, so the receiver restores it as due at its own "now".
                    foreach (double value in new[] { nextPeace, nextStance, double.IsPositiveInfinity(nextStanceSkill) ? 0d : nextStanceSkill, nextPassive, nextDecision, nextOffense, nextRoll,
                        nextHeadHazard, nextBodyAttack, nextNeckFold, nextPassingWave, nextTailBrace, nextScissor, nextFinalPass, nextRush, nextWoundRecoil, nextCrestBreak,
                        nextZoneAttack, nextClimbReaction, nextBoardWindow, nextRiseFollow, nextHatredNativeBite, nextCleanEvade, interruptedStanceUntil, hatredNextDecision, hatredNextStance,
                        hatredRuneReady, parallelDecision, regionalHatredDecision, nextDynamicPick }) w.Write(Remaining(value, now));

                    // Count-prefixed key and seconds pairs. The decoder rejects empty keys, keys
                    // over 128 characters and duplicate keys.
                    w.Write(cooldowns.Count);
                    foreach (KeyValuePair<string, double> kv in cooldowns) { w.Write(kv.Key); w.Write(kv.Value); }
                    w.Write(hatreds.Count);
                    // Skills go out as ints with their seconds left. The decoder takes at most 17
                    // entries.
                    foreach (KeyValuePair<JormHateSkill, double> kv in hatreds) { w.Write((int)kv.Key); w.Write(kv.Value - now); }
                    // The decoder reads exactly three values from each of these two arrays.
                    foreach (double value in parallelReady) w.Write(Remaining(value, now));
                    foreach (double value in regionalHatredReady) w.Write(Remaining(value, now));
                    // The decoder reads fixed lengths back: 4 counters, then
                    // SituationalMoves.Length, 17, and four times 3. These arrays must keep those
                    // sizes for the payload to round-trip.
                    WriteInts(w, new[] { rageStep, zoneUseOrder, hatredChoice, hatredStanceOpportunity });
                    WriteInts(w, zoneLastUsed); WriteInts(w, hatredMainUses);
                    WriteInts(w, parallelPlayerCursor); WriteInts(w, parallelMoveCursor);
                    WriteInts(w, regionalHatredPlayer); WriteInts(w, regionalHatredSkill);
                    // Maps to Flags[0..3] in RestoreRegular, in this order.
                    foreach (bool flag in new[] { lastStanceWasDive, nextPassiveIsFeint, preferCrownSweep, nextWaveReversed }) w.Write(flag);
                    // The limits 120 and 2 must match the ones passed to ReadAttention.
                    WriteAttention(w, attackAttention, now, 120d); WriteAttention(w, decisionAttention, now, 2d);
                }
                // Same 8192-byte ceiling that TryDecodeRegular enforces while inflating.
                if (uncompressed.Length > 8192) return "";
                using (var compressed = new MemoryStream())
                {
                    // GetBuffer avoids a copy, but only its first Length bytes are valid, hence
                    // the explicit count. The DeflateStream is disposed before ToArray so its
                    // final block is flushed into compressed. Reading earlier would give a
                    // truncated stream.
                    using (var deflate = new DeflateStream(compressed, CompressionLevel.Fastest, true)) deflate.Write(uncompressed.GetBuffer(), 0, (int)uncompressed.Length);
                    string payload = Convert.ToBase64String(compressed.ToArray());
                    Regular ignored;
                    // Decoding its own output means any value outside the decoder's limits, such
                    // as Mood outside 1 to 5, gives an empty snapshot rather than one the receiver
                    // refuses.
                    return TryDecodeRegular(payload, out ignored) ? RegularTag + payload : "";
                }
            }
        }
        /// <summary>
        /// Takes the first RegularTag and returns the text after it up to the next '~' or the end
        /// of the string. It removes the tag and payload from state but leaves the '~'. For state
        /// "a~" + RegularTag + "xyz~b" it returns "xyz" and leaves "a~~b".
        /// </summary>
        internal static string ExtractRegular(ref string state)
        {
            if (string.IsNullOrEmpty(state)) return "";
            int start = state.IndexOf(RegularTag, StringComparison.Ordinal);
            if (start < 0) return "";
            int end = state.IndexOf('~', start + RegularTag.Length);
            if (end < 0) end = state.Length;
            string payload = state.Substring(start + RegularTag.Length, end - start - RegularTag.Length);
            state = state.Remove(start, end - start);
            return payload;
        }
        /// <summary>
        /// Reads the fields in CaptureRegular's exact write order. Running out of bytes throws
        /// EndOfStreamException, an IOException, which the filter turns into false, as it does for
        /// bad base64 or corrupt deflate data.
        /// </summary>
        private static bool TryDecodeRegular(string payload, out Regular value)
        {
            value = null;
            if (string.IsNullOrEmpty(payload) || payload.Length > RegularPayloadLimit) return false;
            try
            {
                using (var compressed = new MemoryStream(Convert.FromBase64String(payload), false))
                using (var deflate = new DeflateStream(compressed, CompressionMode.Decompress))
                using (var inflated = new MemoryStream())
                {
                    // Inflates in 512-byte chunks so the size cap can be checked before the data
                    // is stored.
                    byte[] buffer = new byte[512]; int read;
                    while ((read = deflate.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked before each write, so the inflated stream never holds more than
                        // 8192 bytes even if the compressed input expands hugely.
                        if (inflated.Length + read > 8192) return false;
                        inflated.Write(buffer, 0, read);
                    }
                    inflated.Position = 0;
                    using (var r = new BinaryReader(inflated))
                    {
                        if (r.ReadInt32() != 45701) return false;
                        // RegularTimers must equal the 30 timer values CaptureRegular writes, or
                        // the remaining fields are read out of alignment.
                        var decoded = new Regular { Rage = r.ReadBoolean(), Mood = r.ReadInt32(), LastRider = r.ReadString(), Timers = new double[RegularTimers] };
                        if (decoded.Mood < 1 || decoded.Mood > 5 || decoded.LastRider.Length > 128) return false;
                        for (int i = 0; i < decoded.Timers.Length; i++) decoded.Timers[i] = ReadBounded(r, 3600d);
                        int count = r.ReadInt32();
                        if (count < 0 || count > 96) return false;
                        for (int i = 0; i < count; i++)
                        {
                            string key = r.ReadString(); double seconds = ReadBounded(r, 3600d);
                            // A single empty, oversized or repeated key rejects the whole payload
                            // instead of being skipped.
                            if (key.Length < 1 || key.Length > 128 || decoded.Scheduler.ContainsKey(key)) return false;
                            decoded.Scheduler.Add(key, seconds);
                        }
                        count = r.ReadInt32();
                        if (count < 0 || count > 17) return false;
                        for (int i = 0; i < count; i++)
                        {
                            int skill = r.ReadInt32(); double seconds = ReadBounded(r, 3600d);
                            // Accepts any skill from 0 to Nativbiss, a wider range than the
                            // capture filter, but still no duplicates.
                            if (skill < 0 || skill > (int)JormHateSkill.Nativbiss || decoded.Hatred.ContainsKey((JormHateSkill)skill)) return false;
                            decoded.Hatred.Add((JormHateSkill)skill, seconds);
                        }
                        for (int i = 0; i < 3; i++) decoded.Parallel[i] = ReadBounded(r, 3600d);
                        for (int i = 0; i < 3; i++) decoded.Regional[i] = ReadBounded(r, 3600d);
                        decoded.Counters = ReadInts(r, 4);
                        // History entries follow WriteInts order: zone history, main hatred uses,
                        // then the four three-slot cursors.
                        decoded.History = new[] { ReadInts(r, SituationalMoves.Length), ReadInts(r, 17), ReadInts(r, 3), ReadInts(r, 3), ReadInts(r, 3), ReadInts(r, 3) };
                        decoded.Flags = new bool[4]; for (int i = 0; i < decoded.Flags.Length; i++) decoded.Flags[i] = r.ReadBoolean();
                        ReadAttention(r, decoded.Attacks, 120d); ReadAttention(r, decoded.Decisions, 2d);
                        // Leftover bytes reject the payload, so input written with a longer layout
                        // is not partly accepted.
                        if (inflated.Position != inflated.Length) return false;
                        value = decoded;
                        return true;
                    }
                }
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is IOException || exception is FormatException || exception is ArgumentException || exception is OverflowException)
            { return false; }
        }
        /// <summary>
        /// A state with no RegularTag counts as valid. Otherwise, after the first tagged payload is
        /// removed, no second tag may remain and the payload must decode.
        /// </summary>
        internal static bool ValidateRegular(string state)
        {
            if (string.IsNullOrEmpty(state) || !state.Contains(RegularTag)) return true;
            string payload = ExtractRegular(ref state); Regular ignored;
            return !state.Contains(RegularTag) && TryDecodeRegular(payload, out ignored);
        }
        /// <summary>
        /// Only a remote controller applies a snapshot. An invalid payload is logged and leaves all
        /// state unchanged. Every relative time is rebased on the local now.
        /// </summary>
        internal void RestoreRegular(string payload)
        {
            if (string.IsNullOrEmpty(payload) || !JormungandrNetworkSession.RemoteController) return;
            if (scheduler == null || !TryDecodeRegular(payload, out Regular v))
            { JormungandrDiagnostics.Event("NET_REGULAR_RESTORE_REJECT", "reason=invalid_payload"); return; }
            double now = JormungandrCombatClock.Now;
            // A snapshot can switch rage on but never off.
            if (v.Rage) { Rage = true; InitializeRageSkills(); }
            // Mood never drops below what local health implies. With snapshot mood 2 and a local
            // PhaseAt result of 3, Mood becomes 3, and while SeaHatred is set it is always 5.
            Mood = Math.Max(v.Mood, boss.Emotes.SeaHatred ? 5 : PhaseAt(boss.SharedHealth.Current / boss.SharedHealth.Maximum));
            lastRiderAttack = v.LastRider.Length == 0 ? null : v.LastRider;
            // Indices follow the write order in CaptureRegular. A nextStanceSkill that was
            // infinite arrives as 0 and becomes due immediately.
            nextPeace = now + v.Timers[0]; nextStance = now + v.Timers[1]; nextStanceSkill = now + v.Timers[2]; nextPassive = now + v.Timers[3]; nextDecision = now + v.Timers[4];
            nextOffense = now + v.Timers[5]; nextRoll = now + v.Timers[6]; nextHeadHazard = now + v.Timers[7]; nextBodyAttack = now + v.Timers[8]; nextNeckFold = now + v.Timers[9];
            nextPassingWave = now + v.Timers[10]; nextTailBrace = now + v.Timers[11]; nextScissor = now + v.Timers[12]; nextFinalPass = now + v.Timers[13]; nextRush = now + v.Timers[14];
            nextWoundRecoil = now + v.Timers[15]; nextCrestBreak = now + v.Timers[16]; nextZoneAttack = now + v.Timers[17]; nextClimbReaction = now + v.Timers[18]; nextBoardWindow = now + v.Timers[19];
            nextRiseFollow = now + v.Timers[20]; nextHatredNativeBite = now + v.Timers[21]; nextCleanEvade = now + v.Timers[22]; interruptedStanceUntil = now + v.Timers[23]; hatredNextDecision = now + v.Timers[24];
            hatredNextStance = now + v.Timers[25]; hatredRuneReady = now + v.Timers[26]; parallelDecision = now + v.Timers[27]; regionalHatredDecision = now + v.Timers[28]; nextDynamicPick = now + v.Timers[29];
            scheduler.RestoreCooldowns(v.Scheduler, now);
            // Hatred ready times only move later. If a skill is locally ready at now+5 and the
            // snapshot says 2 seconds, it stays at now+5.
            foreach (KeyValuePair<JormHateSkill, double> kv in v.Hatred) { double old; hatredReady[kv.Key] = Math.Max(hatredReady.TryGetValue(kv.Key, out old) ? old : 0d, now + kv.Value); }
            for (int i = 0; i < 3; i++) { parallelReady[i] = now + v.Parallel[i]; regionalHatredReady[i] = now + v.Regional[i]; }
            rageStep = v.Counters[0]; zoneUseOrder = v.Counters[1]; hatredChoice = v.Counters[2]; hatredStanceOpportunity = v.Counters[3];
            // Copies only as many entries as each local array holds, so the local arrays keep
            // their sizes.
            Array.Copy(v.History[0], zoneLastUsed, zoneLastUsed.Length); Array.Copy(v.History[1], hatredMainUses, hatredMainUses.Length);
            Array.Copy(v.History[2], parallelPlayerCursor, parallelPlayerCursor.Length); Array.Copy(v.History[3], parallelMoveCursor, parallelMoveCursor.Length);
            Array.Copy(v.History[4], regionalHatredPlayer, regionalHatredPlayer.Length); Array.Copy(v.History[5], regionalHatredSkill, regionalHatredSkill.Length);
            lastStanceWasDive = v.Flags[0]; nextPassiveIsFeint = v.Flags[1]; preferCrownSweep = v.Flags[2]; nextWaveReversed = v.Flags[3];
            // Attention values are taken as seconds before now, so each restored timestamp lies
            // that far in the past.
            foreach (KeyValuePair<long, double> kv in v.Attacks) attackAttention[kv.Key] = now - kv.Value;
            foreach (KeyValuePair<long, double> kv in v.Decisions) decisionAttention[kv.Key] = now - kv.Value;
            JormungandrDiagnostics.Event("NET_REGULAR_RESTORED", "scheduler=" + v.Scheduler.Count + " hatred=" + v.Hatred.Count + " attention=" + v.Attacks.Count +
                " rage=" + v.Rage + " nextOffense=" + v.Timers[5]);
        }

        /// <summary>
        /// True while any parallel strike slot is occupied or any regional hatred lane is busy.
        /// </summary>
        private bool RegularLanesBusy { get { foreach (JormungandrCombatController.ParallelStrike p in parallelStrikes) if (p != null) return true; return AnyRegionalHatredBusy; } }

        /// <summary>
        /// A special can be captured or restored only during Sea Hatred with ForcedAchtzaehne,
        /// before the breach gate, with no debug action, and while the active hatred is the main
        /// one.
        /// </summary>
        private bool SpecialContext =>
            (boss?.Emotes.SeaHatred ?? false) && ForcedAchtzaehne &&
            !postBreachGate && hatredDebugAction < 0 && ActiveHatred == mainHatred;
        /// <summary>
        /// True only when a scheduler exists and none of the listed actions, poses, windows,
        /// scenarios, hazards or return states are in progress. A special snapshot is never taken
        /// while any of them could be lost.
        /// </summary>
        private bool NoForeignAction() =>
            scheduler != null && !AnyRegionalHatredBusy && rageBreaches?.Active != true &&
            rageBreaches?.HasPendingResume != true && fightAction == null && fightCoil == null &&
            !BoardOrCounterWindow && !ScenarioActive && !ScenarioSettling && !StaggerActive &&
            !RollSettling && peaceful?.Action == null && !testPose.HasResidual(JormungandrCombatClock.Now) &&
            !rearPose.IsSettling(JormungandrCombatClock.Now) && Threat?.Active != true &&
            transitAttack == TransitAttack.None && !HatredReleasing &&
            headPoisonUntil <= JormungandrCombatClock.Now && rushTarget == null && riseAction == null &&
            spitArrives < 0d && !awaitingReturn && returningPlayer == null && diveWarningTarget == null;
        /// <summary>
        /// Returns null when nothing can be handed over. Kind 1 is a Weltengriff grip boundary that
        /// carries only sequence counters. Kind 2 is a single Meeresgift impact, and kind 3 is a
        /// LetzterSchlund maw sweep with its falling orbs. A queued pendingSpecial is returned
        /// before the NoForeignAction check, so it is passed on even while other actions run.
        /// </summary>
        private SpecialRecord CaptureSpecialRecord()
        {
            if (!SpecialContext) return null;
            if (pendingSpecial != null) return pendingSpecial;
            if (!NoForeignAction()) return null;
            var record = new SpecialRecord { Round = hatredSequence.Round, Step = hatredSequence.Step, Breakers = hatredSequence.Breakers };
            if (hatredSequence.Current == JormHateSpecial.Weltengriff && hatredBreakerRunning && fightDive)
            {
                // A grip boundary counts only when no hatred attack is set, the scheduler runs
                // nothing, and Dive.TransferGripBoundary accepts the breaker count.
                if (!hatredAttack.HasValue && scheduler.Running.Count == 0 && Dive.TransferGripBoundary(record.Breakers, hatredDiveLanded))
                { record.Kind = 1; return record; }
                return null;
            }
            if (!hatredSpecialAttack || !hatredSpecial || Dive.Present || fightDive || !hatredAttack.HasValue) return null;
            foreach (JormRunningAction running in scheduler.Running)
                if (running.Definition.Id != "Hass_" + hatredAttack.Value) return null;
            // During a hold (specialHoldEnd > 0) the age is frozen at specialHoldAt. Otherwise it
            // is measured at the current clock. Either way it counts from hatredStarted.
            double age = specialHoldEnd > 0d ? specialHoldAt : JormungandrCombatClock.Now; record.Age = age - hatredStarted;
            record.Side = hatredSide; record.Aim = hatredAim; record.Heading = hatredHeading; record.Sweep = hatredSweepDirection;
            if (hatredAttack == JormHateSkill.Meeresgift && hatredSequence.Current == JormHateSpecial.Meeresgift && hatredBeat == 1 && hatredImpacts.Count == 1)
            {
                JormungandrCombatController.HatredImpact i = hatredImpacts[0]; if (!i.Fired || i.Skill != JormHateSkill.Meeresgift || i.Beat != 0 || i.End <= age) return null;
                // Impact times are stored relative to age, so Warning and Due are in the past
                // (negative) and End in the future. Next is clamped at zero.
                record.Kind = 2; record.Point = i.Point; record.Warning = i.Warning - age; record.Due = i.Due - age; record.End = i.End - age;
                record.Next = Math.Max(0d, i.NextTick - age); return record;
            }
            if (hatredAttack == JormHateSkill.LetzterSchlund && hatredSequence.Current == JormHateSpecial.LetzterSchlund && mawFired &&
                mawDirectionLocked && mawOceanSweep && mawPreviousAge >= 21d &&
                record.Age / JormungandrCombatClock.Rate < mawFinishAge)
            {
                // Age is replaced by mawPreviousAge times Rate. TryReadSpecial divides Age by a
                // fixed 1.75 and requires at least 21 and less than Finish. Because CaptureSpecial
                // decodes its own output, a record outside that gives an empty snapshot.
                record.Kind = 3; record.Age = mawPreviousAge * JormungandrCombatClock.Rate; record.Direction = mawDirection;
                record.Center = mawRainCenter; record.Radius = mawArenaRadius; record.Damage = mawDamage; record.Finish = mawFinishAge;
                foreach (JormMawFallingOrb orb in mawOrbs) record.Orbs.Add(orb);
                return record;
            }
            return null;
        }
        /// <summary>
        /// The special payload is not deflated. It is limited to 6000 base64 characters and must
        /// pass TryReadSpecial before RegularTag's counterpart, SpecialTag, is prefixed.
        /// </summary>
        internal string CaptureSpecial()
        {
            SpecialRecord record = CaptureSpecialRecord(); if (record == null) return "";
            string payload;
            using (var uncompressed = new MemoryStream())
            {
                using (var w = new BinaryWriter(uncompressed, Encoding.UTF8, true))
                {
                    // 45601 is the marker TryReadSpecial checks. Kind 1 stops after these header
                    // fields.
                    w.Write(45601); w.Write(record.Kind); w.Write(record.Round); w.Write(record.Step); w.Write(record.Breakers);
                    if (record.Kind != 1)
                    {
                        w.Write(record.Age); w.Write(record.Side); PutSpecial(w, record.Aim); PutSpecial(w, record.Heading); PutSpecial(w, record.Sweep);
                        if (record.Kind == 2)
                        {
                            PutSpecial(w, record.Point); w.Write(record.Warning); w.Write(record.Due); w.Write(record.End); w.Write(record.Next);
                        }
                        else
                        {
                            PutSpecial(w, record.Direction); PutSpecial(w, record.Center); w.Write(record.Radius); w.Write(record.Damage); w.Write(record.Finish);
                            w.Write(record.Orbs.Count);
                            // The hit total is summed over all orbs, and more than 256 abandons
                            // the whole snapshot, matching the decoder's running cap.
                            int hits = 0;
                            foreach (JormMawFallingOrb orb in record.Orbs)
                            {
                                w.Write(orb.Slot); PutSpecial(w, orb.From); PutSpecial(w, orb.To); w.Write(orb.Radius);
                                w.Write(orb.Born); w.Write(orb.Duration); w.Write(orb.VisualFinished); hits += orb.HandoverHits.Count;
                                if (hits > 256) return "";
                                w.Write(orb.HandoverHits.Count);
                                foreach (long signature in orb.HandoverHits) w.Write(signature);
                            }
                        }
                    }
                }
                payload = Convert.ToBase64String(uncompressed.ToArray());
                return payload.Length <= 6000 && TryReadSpecial(payload, out SpecialRecord ignored) ? SpecialTag + payload : "";
            }
        }
        /// <summary>
        /// Same cut as ExtractRegular, except it takes the last SpecialTag in the string instead of
        /// the first.
        /// </summary>
        internal static string ExtractSpecial(ref string state)
        {
            if (string.IsNullOrEmpty(state)) return "";
            int start = state.LastIndexOf(SpecialTag, StringComparison.Ordinal); if (start < 0) return "";
            int end = state.IndexOf('~', start + SpecialTag.Length); if (end < 0) end = state.Length;
            string payload = state.Substring(start + SpecialTag.Length, end - start - SpecialTag.Length);
            state = state.Remove(start, end - start); return payload;
        }
        private static void PutSpecial(BinaryWriter w, Vector3 p)
        { w.Write(p.x); w.Write(p.y); w.Write(p.z); }
        /// <summary>
        /// Both bounds are inclusive. NaN needs its own test because it fails every comparison and
        /// would otherwise pass.
        /// </summary>
        private static double NumberSpecial(double v, double low, double high)
        {
            // Throws InvalidDataException, which TryReadSpecial catches, so an out-of-range
            // value makes the read return false.
            if (double.IsNaN(v) || double.IsInfinity(v) || v < low || v > high) throw new InvalidDataException("special number");
            return v;
        }
        /// <summary>
        /// Reads x, y, z in PutSpecial's order, limiting horizontal coordinates to ±15000 and
        /// height to ±2000.
        /// </summary>
        private static Vector3 PointSpecial(BinaryReader r) => new Vector3(
            (float)NumberSpecial(r.ReadSingle(), -15000d, 15000d),
            (float)NumberSpecial(r.ReadSingle(), -2000d, 2000d),
            (float)NumberSpecial(r.ReadSingle(), -15000d, 15000d));
        /// <summary>
        /// Accepts near-unit vectors: a squared length strictly between 0.8 and 1.2, which is a
        /// length of about 0.894 to 1.095.
        /// </summary>
        private static bool DirectionSpecial(Vector3 p) => p.sqrMagnitude > 0.8f && p.sqrMagnitude < 1.2f;
        private static bool TryReadSpecial(string payload, out SpecialRecord v)
        {
            v = null;
            if (string.IsNullOrEmpty(payload) || payload.Length > 6000) return false;
            try
            {
                using (var raw = new MemoryStream(Convert.FromBase64String(payload), false))
                using (var r = new BinaryReader(raw))
                {
                    if (r.ReadInt32() != 45601) return false;
                    var special = new SpecialRecord { Kind = r.ReadInt32(), Round = r.ReadInt32(), Step = r.ReadInt32(), Breakers = r.ReadInt32() };
                    // Step must be 0. Round is tied to the kind (1 for kind 1, 2 for kind 2, 4 for
                    // kind 3). Breakers must be 1 to 3 for a grip and 0 otherwise.
                    if (special.Step != 0 ||
                        special.Kind < 1 || special.Kind > 3 ||
                        special.Round != (special.Kind == 1 ? 1 : special.Kind == 2 ? 2 : 4) ||
                        (special.Kind == 1 ? special.Breakers < 1 || special.Breakers > 3 : special.Breakers != 0)) return false;
                    // Scales the time limits. For example, Age may reach 120 × 1.75 = 210, Warning
                    // −42, Due −35, End 35, and Next about 5.26.
                    double phaseFactor = 1.75;
                    if (special.Kind != 1)
                    {
                        special.Age = NumberSpecial(r.ReadDouble(), 0d, 120d * phaseFactor); special.Side = r.ReadInt32(); if (special.Side != 1 && special.Side != -1) return false;
                        special.Aim = PointSpecial(r); special.Heading = PointSpecial(r); special.Sweep = PointSpecial(r); if (!DirectionSpecial(special.Heading) || !DirectionSpecial(special.Sweep)) return false;
                        if (special.Kind == 2)
                        {
                            special.Point = PointSpecial(r); special.Warning = NumberSpecial(r.ReadDouble(), -24d * phaseFactor, 0d);
                            special.Due = NumberSpecial(r.ReadDouble(), -20d * phaseFactor, 0d); special.End = NumberSpecial(r.ReadDouble(), 0d, 20d * phaseFactor);
                            special.Next = NumberSpecial(r.ReadDouble(), 0d, 3d * phaseFactor + 0.01);
                            // End − Due must be 35 within 0.02, and Due − Warning at least 2.78.
                            // Age must be at least 7, and the warning may not lie before the
                            // special started (Age + Warning ≥ −0.02).
                            if (special.Age < 4d * phaseFactor || special.End <= 0d || Math.Abs(special.End - special.Due - 20d * phaseFactor) > 0.02 ||
                                special.Due - special.Warning < 1.6 * phaseFactor - 0.02 || special.Age + special.Warning < -0.02) return false;
                        }
                        else
                        {
                            special.Direction = PointSpecial(r); special.Center = PointSpecial(r);
                            special.Radius = (float)NumberSpecial(r.ReadSingle(), 100d, 1000d); special.Damage = (float)NumberSpecial(r.ReadSingle(), 0d, 1000000000d);
                            special.Finish = NumberSpecial(r.ReadDouble(), 42d, 120d);
                            // Age / 1.75 must lie in [21, Finish).
                            if (!DirectionSpecial(special.Direction) || special.Age / phaseFactor < 21d || special.Age / phaseFactor >= special.Finish) return false;
                            // The lower bound on the orb count is TransitZone, the upper 56.
                            int count = r.ReadInt32(); if (count < TransitZone || count > 56) return false;
                            int hits = 0;
                            for (int i = 0; i < count; i++)
                            {
                                // Slots must arrive as 0, 1, 2 and so on, in order.
                                if (r.ReadInt32() != i) return false;
                                Vector3 from = PointSpecial(r), to = PointSpecial(r); float oRadius = (float)NumberSpecial(r.ReadSingle(), 11d, 16d);
                                double duration = NumberSpecial(r.ReadDouble(), 10d, 100d), impact = NumberSpecial(r.ReadDouble(), 16d, 20d);
                                // An orb must fall straight down, with the same x and z within
                                // 0.01 and a start above its target. Duration plus impact plus 3.5
                                // must fit inside Finish.
                                if (duration + impact + 1.5 + 2d > special.Finish + 0.01 || Math.Abs(from.x - to.x) > 0.01 || Math.Abs(from.z - to.z) > 0.01 || from.y <= to.y) return false;
                                var orb = new JormMawFallingOrb(i, from, to, oRadius, duration, impact) { VisualFinished = r.ReadBoolean() };
                                // A finished visual is accepted only once Age / 1.75 has reached
                                // the orb's End plus 1.5, with a 0.02 tolerance.
                                if (orb.VisualFinished && special.Age / phaseFactor < orb.End + 1.5 - 0.02) return false;
                                int localCount = r.ReadInt32(); if (localCount < 0 || localCount > 256 || hits + localCount > 256) return false;
                                hits += localCount;
                                // A zero signature, or one RestoreHandoverHit refuses, rejects
                                // the whole payload.
                                for (int h = 0; h < localCount; h++) { long signature = r.ReadInt64(); if (signature == 0 || !orb.RestoreHandoverHit(signature)) return false; }
                                special.Orbs.Add(orb);
                            }
                        }
                    }
                    // Unread trailing bytes reject the payload.
                    if (raw.Position != raw.Length) return false;
                    v = special;
                    return true;
                }
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is IOException || exception is FormatException || exception is ArgumentException || exception is OverflowException) { return false; }
        }
        /// <summary>
        /// A state without SpecialTag is valid. Otherwise exactly one tagged payload must decode,
        /// and the sequence text left in state must read "Round,Step,Breakers", for example "2,0,0"
        /// for kind 2.
        /// </summary>
        internal static bool ValidateSpecialSnapshot(string state)
        {
            if (string.IsNullOrEmpty(state) || !state.Contains(SpecialTag)) return true;
            string payload = ExtractSpecial(ref state); if (state.Contains(SpecialTag) || !TryReadSpecial(payload, out SpecialRecord v)) return false;
            return JormHatredSequence.Extract(ref state) == v.Round + "," + v.Step + "," + v.Breakers;
        }
        internal void RestoreSpecial(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return;
            // Rejected unless the payload decodes, this is a remote controller, the special
            // context holds, and the local sequence round, step and breakers match the record.
            if (!TryReadSpecial(payload, out SpecialRecord v) || !JormungandrNetworkSession.RemoteController || !SpecialContext || v.Round != hatredSequence.Round || v.Step != hatredSequence.Step || v.Breakers != hatredSequence.Breakers)
            { JormungandrDiagnostics.Event("NET_SPECIAL_RESTORE_REJECT", "reason=invalid_payload_or_phase"); return; }
            if (v.Kind == 1)
            {
                // A grip boundary is only logged and never queued. With Breakers 2 the event
                // reports remaining=2.
                JormungandrDiagnostics.Event("NET_GRIP_RESUME_QUEUED", "completed=" + v.Breakers + " remaining=" + (4 - v.Breakers));
                return;
            }
            if (v.Kind == 3)
            {
                // The maw arena must match locally: the centre at sea level within 1 unit and the
                // radius within 1.
                Vector3 center = boss.CombatArenaCenter; center.y = boss.SeaLevel;
                if (Vector3.Distance(center, v.Center) > 1f || Mathf.Abs(boss.ArenaRadius - v.Radius) > 1f)
                { JormungandrDiagnostics.Event("NET_SPECIAL_RESTORE_REJECT", "reason=maw_arena_mismatch"); return; }
                // Each orb must land inside the arena with a margin of its radius minus 0.2, rest
                // one radius above sea level within 0.1, and start 234 to 254 above sea level.
                foreach (JormMawFallingOrb orb in v.Orbs)
                    if (!boss.ArenaContains(orb.To, orb.Radius - .2f) || Mathf.Abs(orb.To.y - boss.SeaLevel - orb.Radius) > .1f || orb.From.y < boss.SeaLevel + 234f || orb.From.y > boss.SeaLevel + 254f)
                    { JormungandrDiagnostics.Event("NET_SPECIAL_RESTORE_REJECT", "reason=maw_orb_outside"); return; }
            }
            // The record is only queued here; CaptureSpecialRecord passes it on while it is
            // still pending.
            pendingSpecial = v; JormungandrDiagnostics.Event("NET_SPECIAL_RESTORE_QUEUED", "kind=" + v.Kind + " age=" + v.Age);
        }
    }
}
