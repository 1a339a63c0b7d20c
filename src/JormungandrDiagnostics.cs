/*
 * Records an opt-in diagnostic trace of the serpent boss encounter into size-capped, rotating log
 * files under the BepInEx config folder, and echoes events to the BepInEx logger. Configure binds
 * every setting; Tick is then called once per frame and samples player, boss, bone, target, rider
 * and collider state on separate schedules. Every entry goes through Write, which formats a single
 * line under one lock, opens parts through NewPart, and turns file output off for good once the
 * part budget runs out or an IO error occurs. Harmony hooks tie player health loss and death to a
 * thread-static damage-source label. Full-test mode adds once-per-second state lines, five-second
 * performance windows, event and network counters and a ZIP export. The live setters change config
 * entries and zero the schedule timestamps so that the next Tick samples at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using HarmonyLib;

namespace JormungandrWorldSerpent
{
    /// <summary>Observational diagnostics. Off does nothing and allocates no per-frame strings.</summary>
    internal static class JormungandrDiagnostics
    {
        /// <summary>
        /// The first seven values map to named config fields in Option. The nine listed in
        /// AdvancedOptions get entries from ConfigureAdvanced. Option throws
        /// ArgumentOutOfRangeException for any value that has no bound entry.
        /// </summary>
        internal enum CaptureOption
        { FullTest, EveryFrame, AllBones, ColliderDetails, HitDecisions, ResourceCensus, Mirror,
          OwnerHandover, MotionJumps, BodyGeometry, AttackChoices, PlayerTargets, ControllerWatchdog,
          VesselTransactions, ForgeTransactions, BuffRecipients, CombatDecisions, ServerLifecycle }

        /// <summary>
        /// Invariant culture gives every number in the log a '.' decimal separator, whatever the
        /// machine locale, so columns parse the same everywhere.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Serializes the writer, part, bytesWritten, lineSequence and flush timing across Write,
        /// NewPart, markers, live flushes, export and Shutdown.
        /// </summary>
        private static readonly object Sync = new object();
        private static ManualLogSource? logger;
        /// <summary>
        /// Master opt-in. Enabled needs both this and enable to be true, so clearing either one
        /// silences Event, Tick and Trace.
        /// </summary>
        private static ConfigEntry<bool>? allowCapture;
        private static ConfigEntry<bool>? enable;
        private static ConfigEntry<bool>? mirrorSamples;
        private static ConfigEntry<bool>? everyFrame;
        private static ConfigEntry<bool>? fullBones;
        private static ConfigEntry<bool>? colliderDetails;
        private static ConfigEntry<bool>? hitDecisions;
        private static ConfigEntry<float>? interval;
        private static ConfigEntry<float>? colliderInterval;
        private static ConfigEntry<int>? maxPartMegabytes;
        private static ConfigEntry<int>? maxParts;
        /// <summary>
        /// Stays null until the first Write opens a part. Shutdown, rotation and IO errors close it
        /// and set it back to null.
        /// </summary>
        private static StreamWriter? writer;
        private static string? directory;
        private static string? stem;
        private static int part;
        private static long bytesWritten;
        /// <summary>
        /// Set once the part budget is used up or an IO error occurs. Nothing in this class sets it
        /// back to false, so after that, lines only reach the BepInEx logger.
        /// </summary>
        private static bool fileDisabled;
        /// <summary>
        /// Makes sure the IO-failure warning is logged at most once per process, even if later
        /// writes also fail.
        /// </summary>
        private static bool fileErrorReported;
        /// <summary>
        /// Set by Shutdown and cleared by Configure. While set, Event, LogException, Tick, Detail
        /// and Trace return early.
        /// </summary>
        private static bool shuttingDown;
        /// <summary>
        /// Schedule times on realtimeSinceStartup. A value of zero means the sample is due on the
        /// next Tick, which is why the live setters reset these to 0f.
        /// </summary>
        private static float nextSample;
        private static float nextCollider;
        private static float nextFlush;
        private static float nextAbsentSample;
        /// <summary>
        /// Baselines from the last snapshot. Change events are raised only when a new reading
        /// differs from these. They are reset whenever the sampled boss object changes.
        /// </summary>
        private static GameObject? previousObject;
        private static JormTarget previousTags;
        private static bool hadTags;
        private static float previousHealth = float.NaN;
        private static bool previousReady, previousAggro, previousEmerging, previousDead;
        private static string? previousRider;
        /// <summary>
        /// The timed extreme trace counts as active only while this flag is set and realtime is
        /// before extremeUntil. Tick clears the flag once the deadline passes.
        /// </summary>
        private static bool extremeTimed;
        private static float extremeUntil;
        private static int markerNumber;
        /// <summary>
        /// Filled by ConfigureAdvanced. Option and Advanced read it, so both find nothing for
        /// advanced options until Configure has run.
        /// </summary>
        private static readonly Dictionary<CaptureOption, ConfigEntry<bool>> advanced = new Dictionary<CaptureOption, ConfigEntry<bool>>();
        internal static readonly CaptureOption[] AdvancedOptions =
        { CaptureOption.OwnerHandover, CaptureOption.MotionJumps, CaptureOption.BodyGeometry, CaptureOption.AttackChoices,
          CaptureOption.PlayerTargets, CaptureOption.ControllerWatchdog, CaptureOption.VesselTransactions,
          CaptureOption.ForgeTransactions, CaptureOption.BuffRecipients };
        /// <summary>
        /// A per-thread label naming what is causing the current damage. Hook prefixes and
        /// DispatchLocalCombatDamage set it around native calls, then restore the previous value.
        /// Because it is per thread, a label set on one thread never tags damage handled on
        /// another.
        /// </summary>
        [ThreadStatic] private static string? damageSource;
        [ThreadStatic] private static string? combatSource;
        /// <summary>
        /// Holds the zone and warning-age suffix for a combat hit while it is being dispatched. It
        /// is only used when damageSource equals combatSource.
        /// </summary>
        [ThreadStatic] private static string? combatHitContext;
        /// <summary>
        /// The attribution of the most recent recorded health loss. LogDeath reuses it if the same
        /// player dies within 3 seconds.
        /// </summary>
        private static string? lastDamageContext;
        private static Player? lastDamagePlayer;
        private static string? lastDamageSource;
        private static float lastDamageAt;

        /// <summary>
        /// Looks up the config entry behind a capture option. Named fields cover the basic options
        /// and the advanced dictionary covers the rest. Any other value throws.
        /// </summary>
        private static ConfigEntry<bool>? Option(CaptureOption option) => option switch
        { CaptureOption.FullTest => fullTest, CaptureOption.EveryFrame => everyFrame, CaptureOption.AllBones => fullBones,
          CaptureOption.ColliderDetails => colliderDetails, CaptureOption.HitDecisions => hitDecisions,
          CaptureOption.ResourceCensus => resourceCensus, CaptureOption.Mirror => mirrorSamples,
          _ => advanced.TryGetValue(option, out var value) ? value : throw new ArgumentOutOfRangeException(nameof(option)) };
        /// <summary>
        /// Returns false while the entry is still null, before Configure. It still throws for
        /// options that have no entry at all.
        /// </summary>
        internal static bool CaptureSetting(CaptureOption option) => Option(option)?.Value ?? false;
        internal static bool FileUnavailable => fileDisabled;
        /// <summary>
        /// Uses the same part budget as NewPart. For example, during a full test with
        /// MaxPartsPerSession 8, FullTestMaxParts 96 and 32 MiB parts, it reads "Parts: 3 / 96 · 32
        /// MiB each". Outside full test the budget would be 8.
        /// </summary>
        internal static string CaptureFileStatus => "Parts: " + part + " / " +
            Mathf.Clamp(FullTestActive ? Math.Max(maxParts!.Value, fullTestPartLimit!.Value) : maxParts!.Value, 1, 128) +
            " · " + Mathf.Clamp(maxPartMegabytes!.Value, 4, 256) + " MiB each";
        /// <summary>
        /// These two return the raw config values. Tick and the collider schedule apply their own
        /// clamps.
        /// </summary>
        internal static float ColliderSeconds => colliderInterval!.Value;
        internal static float SampleSeconds => interval!.Value;
        /// <summary>
        /// Flushes under Sync so the flush never interleaves with a Write. A failure only produces
        /// a warning.
        /// </summary>
        private static void FlushLiveCapture()
        {
            lock (Sync)
            { try { writer?.Flush(); } catch (Exception e) { logger?.LogWarning("[JORMDIAG] Live flush failed: " + e.Message); } }
        }

        /// <summary>
        /// Does nothing if capture is already in the requested state.
        /// </summary>
        internal static void SetCapture(bool active)
        {
            if (Enabled == active) return;
            // On disable, the final full-test summary, the extreme-trace end and the stop event
            // are written first, while Enabled is still true. Only then are the buffer flushed and
            // both config flags cleared. Reversing this order would drop those closing lines.
            if (!active)
            { try { FinishFullTest(); } catch (Exception e) { LogException("LIVE_STOP", e); } StopExtreme("live_disable"); Event("LIVE_CAPTURE_STOP", "local=true"); FlushLiveCapture(); allowCapture!.Value = false; enable!.Value = false; ResetFullTestSampling(); return; }
            // On enable, counters, schedules and change baselines are cleared. The first Tick then
            // emits a fresh BOSS_REFERENCE and state baselines instead of comparing against values
            // from an earlier capture.
            ResetFullTestSampling(); nextAbsentSample = nextCollider = nextSample = 0f; previousObject = null; hadTags = false; previousHealth = float.NaN; previousRider = null;
            allowCapture!.Value = true; enable!.Value = true;
            Event("LIVE_CAPTURE_START", "local=true fullTest=" + FullTestActive + " fileUnavailable=" + fileDisabled + " run=" + runId);
        }
        /// <summary>
        /// Ignores options without an entry and values that are already set. Turning FullTest off
        /// writes its closing performance summary before the flag clears, because FinishFullTest
        /// only reports while FullTestActive is still true. After any change, the schedules are
        /// zeroed so the new setting shows up on the next Tick.
        /// </summary>
        internal static void SetCaptureOption(CaptureOption option, bool active)
        {
            var entry = Option(option); if (entry == null || entry.Value == active) return;
            if (option == CaptureOption.FullTest)
            {
                if (FullTestActive && !active) { try { FinishFullTest(); } catch (Exception e) { LogException("LIVE_FULLTEST_STOP", e); } }
                entry.Value = active; ResetFullTestSampling();
            }
            else entry.Value = active;
            nextCensus = nextFullBones = nextCollider = nextSample = 0f;
            Event("LIVE_CAPTURE_OPTION", "option=" + option + " active=" + active);
        }
        /// <summary>
        /// Collider dumps are clamped to 1..60 s and samples to 0.05..10 s. The event logs the
        /// requested value, not the stored one. For example, asking for 0.01 stores 0.05 but logs
        /// "seconds=0.01".
        /// </summary>
        internal static void SetCaptureInterval(bool collider, float seconds)
        {
            if (collider) colliderInterval!.Value = Mathf.Clamp(seconds, 1f, 60f); else interval!.Value = Mathf.Clamp(seconds, .05f, 10f);
            nextSample = nextCollider = 0f; Event("LIVE_CAPTURE_INTERVAL", "collider=" + collider + " seconds=" + seconds.ToString(Inv));
        }
        /// <summary>
        /// The maximum preset turns every capture option on and uses 1 s collider and 0.05 s sample
        /// intervals. The other preset turns them off and uses 5 s and 0.5 s. Both presets end a
        /// running extreme trace and then switch capture on, so option events appear only if
        /// capture was already on.
        /// </summary>
        internal static void ApplyCapturePreset(bool maximum)
        {
            SetCaptureOption(CaptureOption.FullTest, maximum);
            // Only ever raises the full-test part limit to 96. A larger configured limit is left
            // as it is.
            if (maximum && fullTestPartLimit!.Value < 96) fullTestPartLimit.Value = 96;
            SetCaptureOption(CaptureOption.EveryFrame, maximum); SetCaptureOption(CaptureOption.AllBones, maximum);
            SetCaptureOption(CaptureOption.ColliderDetails, maximum); SetCaptureOption(CaptureOption.HitDecisions, maximum);
            SetCaptureOption(CaptureOption.ResourceCensus, maximum);
            foreach (var option in AdvancedOptions) SetCaptureOption(option, maximum);
            SetCaptureInterval(true, maximum ? 1 : 5); SetCaptureInterval(false, maximum ? .05f : .5f);
            StopExtreme("preset"); SetCapture(true); Event("LIVE_CAPTURE_PRESET", "maximum=" + maximum);
            FlushLiveCapture();
        }
        /// <summary>
        /// The three conditions together mean a deadline left over from an earlier capture cannot
        /// make this true after capture has been turned off.
        /// </summary>
        internal static bool ExtremeActive => Enabled && extremeTimed && Time.realtimeSinceStartup < extremeUntil;
        internal static string ExtremeStatus => ExtremeActive
            ? "Extremaufnahme · noch " + Mathf.CeilToInt(extremeUntil - Time.realtimeSinceStartup) + " s"
            : "Extremaufnahme aus";
        /// <summary>
        /// Refuses to start while capture is off or file output is disabled, because the extra
        /// detail is written only to the file. The trace runs for 90 seconds, and zeroing the
        /// timers makes the first sample immediate.
        /// </summary>
        internal static bool StartExtreme()
        {
            if (!Enabled || fileDisabled) return false;
            extremeTimed = true; extremeUntil = Time.realtimeSinceStartup + 90f; nextSample = nextCollider = 0f;
            Event("EXTREME_TRACE_START", "seconds=90 allBones=true frames=true colliderSeconds=1");
            return true;
        }
        /// <summary>
        /// Only writes the end event when a trace was actually running, so repeated or defensive
        /// calls add nothing to the log.
        /// </summary>
        internal static void StopExtreme(string reason)
        { if (!extremeTimed) return; extremeTimed = false; Event("EXTREME_TRACE_END", "reason=" + reason); }
        /// <summary>
        /// Numbers markers with three digits; the third marker is "003". The counter only advances
        /// while capture is enabled. The returned text is for display.
        /// </summary>
        internal static string PlaceMarker()
        {
            if (!Enabled) return "Diagnoselog deaktiviert";
            string number = (++markerNumber).ToString("D3", Inv);
            Event("USER_MARKER", "number=" + number + " combatSeconds=" + Time.timeAsDouble.ToString("F3", Inv));
            // Flushes right away so the marker is on disk before the user acts on it. Only
            // IOException is caught here.
            lock (Sync) { try { writer?.Flush(); } catch (IOException e) { logger?.LogWarning("[JORMDIAG] Marker flush failed: " + e.Message); } }
            return "Logmarke #" + number;
        }

        /// <summary>
        /// False before Configure because both entries are still null.
        /// </summary>
        internal static bool Enabled => allowCapture?.Value == true && enable != null && enable.Value;
        /// <summary>
        /// Hit decisions are reported during an extreme trace or when the config option is on, but
        /// only while capture is enabled.
        /// </summary>
        internal static bool HitDecisionsEnabled => Enabled && (ExtremeActive || (hitDecisions?.Value ?? false));

        /// <summary>
        /// Clears shuttingDown first so that configuring again after Shutdown resumes logging. The
        /// full-test and advanced entries are bound before the early return, so option lookups and
        /// live toggles work even when capture starts disabled.
        /// </summary>
        internal static void Configure(ConfigFile config, ManualLogSource source)
        {
            shuttingDown = false; logger = source;
            allowCapture = config.Bind("Diagnostics", "AllowDiagnosticCapture", false, "Master opt-in for diagnostic files, chat capture and detailed profiling. Off also blocks old saved logging settings. Can be changed in the local F4 diagnostic menu. Independent of development cheats.");
            enable = config.Bind("Diagnostics", "EnableDeepLogging", false, "Enable JORMDIAG events + sampled state in a separate bounded diagnostic log. Does not affect combat or physics.");
            interval = config.Bind("Diagnostics", "SampleIntervalSeconds", 0.5f, "Sampling interval 0.05..10 s. LogEveryFrame overrides this when explicitly enabled.");
            mirrorSamples = config.Bind("Diagnostics", "MirrorSamplesToBepInExLogOutput", false, "Copy ALL snapshots into Thunderstore/BepInEx LogOutput (very noisy). Events are always mirrored when diagnostics are enabled.");
            everyFrame = config.Bind("Diagnostics", "LogEveryFrame", false, "Extreme tracing: one snapshot every rendered frame. Can cause FPS loss; bounded file rotation applies.");
            fullBones = config.Bind("Diagnostics", "LogAll82Bones", false, "Include every individual bone's world coordinates with each snapshot. Use only for short debug sessions.");
            colliderDetails = config.Bind("Diagnostics", "LogColliderDetails", false, "Periodically dump collider names, enabled/trigger state and bounds; large output.");
            colliderInterval = config.Bind("Diagnostics", "ColliderIntervalSeconds", 5f, "Time between collider dumps, clamped to >= 1 second.");
            hitDecisions = config.Bind("Diagnostics", "LogAllHitDecisions", false, "Log accepted and rejected damage attempts, including overlap/duplicate guards.");
            maxPartMegabytes = config.Bind("Diagnostics", "MaxMegabytesPerPart", 32, "Maximum diagnostic file size per part (4..256 MiB).");
            maxParts = config.Bind("Diagnostics", "MaxPartsPerSession", 8, "Maximum file parts retained for one session (1..128); after the cap only event entries in BepInEx continue.");
            ConfigureFullTest(config);
            ConfigureAdvanced(config);
            // When capture is enabled at boot, the directory and the session stem are fixed here.
            // The BOOT event then opens part 01 under that name. The stem combines client or
            // headless mode, a UTC timestamp down to milliseconds and the first 8 hex characters
            // of a GUID, so concurrent sessions do not collide.
            if (!Enabled) return;
            directory = Path.Combine(Paths.ConfigPath, "JormungandrWorldSerpent", "Diagnostics");
            stem = "Jormungandr_0.13.513_" + (Application.isBatchMode ? "headless" : "client") + "_" +
                   DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff", Inv) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Event("BOOT", "diagnostics=enabled version=0.13.513 game=" + Application.version + " unity=" +
                  Application.unityVersion + " root=" + directory + " frameInterval=" + interval.Value.ToString("F3", Inv) +
                  " allBones=" + fullBones.Value + " everyFrame=" + everyFrame.Value + " fullTest=" + FullTestActive + " run=" + runId);
        }

        /// <summary>
        /// Events are counted for the full-test summary and always echoed to the BepInEx logger,
        /// even after file output has been disabled.
        /// </summary>
        internal static void Event(string category, string value)
        {
            if (!Enabled || shuttingDown) return;
            CountDiagnosticEvent(category);
            Write(category, value, true);
        }
        /// <summary>
        /// Per-physics-step rider trace, written only during an extreme trace or a full test. Both
        /// of those require Enabled, so no separate capture check is needed. It is not echoed as an
        /// event, and it is skipped once file output is off.
        /// </summary>
        internal static void TraceRiderStep(string status, Vector3 position, Vector3 velocity)
        {
            if ((!ExtremeActive && !FullTestActive) || fileDisabled) return;
            Write("RIDER_FIXED", "sim=" + Time.fixedTimeAsDouble.ToString("F3", Inv) + " position=" + Vector(position) + " velocity=" + Vector(velocity) + " " + status, false);
        }

        /// <summary>
        /// Writes the full exception text, including the stack. Clean turns its line breaks into
        /// spaces, so the whole exception stays a single log line.
        /// </summary>
        internal static void LogException(string category, Exception exception)
        {
            if (!Enabled || shuttingDown || exception == null) return;
            Write("EXCEPTION_" + category, exception.ToString(), true);
        }

        /// <summary>
        /// The local Patch helper throws MissingMethodException when a target method cannot be
        /// found, so a missing core hook aborts the install. The armor and durability installs are
        /// wrapped so their failure only logs a warning. The chat hook is optional and is skipped
        /// quietly when that overload is absent.
        /// </summary>
        internal static void InstallCombatDamageHooks(Harmony harmony)
        {
            // The fourth Harmony argument is the transpiler slot, and it is always passed as null.
            void Patch(Type type, string method, string? prefix, string? postfix, string? finalizer)
            {
                var original = AccessTools.Method(type, method) ?? throw new MissingMethodException(type.FullName, method);
                harmony.Patch(original, prefix == null ? null : new HarmonyMethod(typeof(JormungandrDiagnostics), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(JormungandrDiagnostics), postfix), null,
                    finalizer == null ? null : new HarmonyMethod(typeof(JormungandrDiagnostics), finalizer));
            }
            Patch(typeof(Character), "ApplyDamage", nameof(BeforeDamage), nameof(AfterDamage), null);
            try { JormungandrAttackDamage.Install(harmony); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Jormungandr] DAMAGE_ARMOR_HOOK failed: " + e); }
            try { JormungandrDamageRun.InstallDurabilityGuard(harmony); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Jormungandr] F6_DMG_DURABILITY_GUARD failed: " + e); }
            // Each prefix saves the previous damage label in __state. The finalizer restores it
            // even if the original method throws, and it hands back __exception so the exception
            // is not swallowed.
            Patch(typeof(SE_Poison), "UpdateStatusEffect", nameof(BeginPoison), null, nameof(EndDamageContext));
            Patch(typeof(Character), "UpdateGroundContact", nameof(BeginGroundContact), null, nameof(EndDamageContext));
            Patch(typeof(Player), "OnDeath", nameof(LogDeath), null, null);
            Patch(typeof(Humanoid), "BlockAttack", nameof(BeforeBlock), nameof(AfterBlock), null);
            var chat = AccessTools.Method(typeof(Chat), "SendText", new[]{typeof(Talker.Type),typeof(string)});
            if (chat != null) harmony.Patch(chat, prefix:new HarmonyMethod(typeof(JormungandrDiagnostics), nameof(TraceChat)));
        }
        /// <summary>
        /// Records the blockable damage before the block is resolved, only for the local player
        /// during a full test. A value of -1 tells AfterBlock to skip.
        /// </summary>
        private static void BeforeBlock(Humanoid __instance, HitData __0, out float __state)
        { __state = FullTestActive && __instance == Player.m_localPlayer && __0 != null ? __0.GetTotalBlockableDamage() : -1f; }
        /// <summary>
        /// Comparing the stored incoming amount with what remains afterwards shows how much the
        /// block absorbed.
        /// </summary>
        private static void AfterBlock(Humanoid __instance, HitData __0, bool __result, float __state)
        {
            if (__state < 0f || __0 == null) return;
            var player = __instance as Player;
            Detail("PLAYER_BLOCK", "success=" + __result + " incoming=" + __state +
                   " remaining=" + __0.GetTotalBlockableDamage() + " direction=" + __0.m_dir +
                   " stamina=" + (player != null ? player.GetStamina() : 0f) + " source=" + (combatSource ?? "native"));
        }

        /// <summary>
        /// The warning age is measured on the combat clock and clamped at zero. For example, a
        /// warning at 10.25 read at time 12.5 gives "2.25". A NaN or infinite value gives
        /// "untracked". The result starts with a space so callers can append it directly.
        /// </summary>
        internal static string HitContext(string? zone, double warningAt)
        {
            var age = double.IsNaN(warningAt) || double.IsInfinity(warningAt) ? "untracked" : Math.Max(0d, JormungandrCombatClock.Now - warningAt).ToString("F2", Inv);
            return " zone=" + (zone ?? "untracked") + " warningAgeSeconds=" + age;
        }
        /// <summary>
        /// If the co-op runtime accepts the impact, this method applies no damage locally.
        /// Otherwise the hit is dispatched on this peer.
        /// </summary>
        internal static void DispatchCombatDamage(Player player, HitData hit, string source, string? zone, double warningAt)
        {
            var context = HitContext(zone, warningAt);
            if (JormungandrCoopRuntime.SendCombatImpact(player, hit, source, context)) return;
            DispatchLocalCombatDamage(player, hit, source, context);
        }

        /// <summary>
        /// Saves and restores all three thread-static values, so a nested dispatch hands back the
        /// outer context. damageSource and combatSource are set to the same string, and that match
        /// is how AfterDamage and LogDeath recognize a hit from this path and attach
        /// combatHitContext.
        /// </summary>
        internal static void DispatchLocalCombatDamage(Player player, HitData hit, string source, string context)
        {
            var oldDamageSource = damageSource;
            var oldCombatSource = combatSource;
            var oldCombatHitContext = combatHitContext;
            damageSource = combatSource = source;
            combatHitContext = context;
            try { JormungandrAttackDamage.Dispatch(player, hit, source); }
            finally
            {
                damageSource = oldDamageSource;
                combatSource = oldCombatSource;
                combatHitContext = oldCombatHitContext;
            }
        }

        /// <summary>
        /// The previous label travels in __state to EndDamageContext, which puts it back.
        /// </summary>
        private static void BeginPoison(out string? __state)
        {
            __state = damageSource;
            damageSource = "Valheim_Giftstatus";
        }

        /// <summary>
        /// Labels damage applied during ground contact as fall damage. While the local player holds
        /// boss landing protection, the stored maximum air altitude is lowered to at most 8 above
        /// the current height. For example, with 60 stored and y=20, it becomes 28.
        /// </summary>
        private static void BeginGroundContact(Character __instance, ref float ___m_maxAirAltitude, out string? __state)
        {
            __state = damageSource;
            damageSource = "Bodenkontakt_Fallschaden";
            if (Player.m_localPlayer != null && __instance == Player.m_localPlayer &&
                (Plugin.Instance?.ActiveBoss?.RiderDebug?.HasBossLandingProtection(Player.m_localPlayer) ?? false))
                ___m_maxAirAltitude = Mathf.Min(___m_maxAirAltitude, __instance.transform.position.y + 8f);
        }

        /// <summary>
        /// Runs after the original whether it returns or throws, so the label never outlives the
        /// call.
        /// </summary>
        private static Exception? EndDamageContext(Exception? __exception, string? __state)
        {
            damageSource = __state;
            return __exception;
        }

        /// <summary>
        /// The fall-damage cap applies only when ApplyDamage is reached inside UpdateGroundContact,
        /// which is when the label matches, and only while protection can be consumed. It caps
        /// damage at 8 whether or not capture is enabled. Health is recorded only with capture
        /// enabled, for the local player, during boss aggro, Ragnarok or a tracked damage run.
        /// Otherwise -1 makes AfterDamage do nothing, including the damage-run recording.
        /// </summary>
        private static void BeforeDamage(Character __instance, HitData hit, out float __state)
        {
            if (__instance == Player.m_localPlayer && hit != null && damageSource == "Bodenkontakt_Fallschaden" &&
                (Plugin.Instance?.ActiveBoss?.RiderDebug?.ConsumeBossLandingProtection(Player.m_localPlayer) ?? false))
            { hit.m_damage.m_damage = Mathf.Min(8f, hit.m_damage.m_damage); Event("FIGHT_LANDING_PROTECTION", "fallDamageCap=8"); }
            if (Enabled && Player.m_localPlayer != null && __instance == Player.m_localPlayer &&
                ((Plugin.Instance?.ActiveBoss?.Aggro == true) || JormungandrRagnarok.Active != null || JormungandrDamageRun.IsTracking(__instance)))
                __state = __instance.GetHealth();
            else __state = -1f;
        }

        /// <summary>
        /// Acts only on a real drop in health. The source is chosen in order: thread-static label,
        /// then the attacker's name, then "unknown". Zone context is attached only when the label
        /// came from DispatchLocalCombatDamage; otherwise the suffix reads untracked.
        /// </summary>
        private static void AfterDamage(Character __instance, HitData hit, float __state)
        {
            if (__state < 0f || __state <= __instance.GetHealth()) return;
            JormungandrDamageRun.RecordLoss(__instance, __state - __instance.GetHealth());
            lastDamagePlayer = Player.m_localPlayer; lastDamageAt = Time.time;
            lastDamageSource = damageSource ?? (hit.GetAttacker() != null ? hit.GetAttacker().name : "unknown");
            lastDamageContext = damageSource != null && damageSource == combatSource ? combatHitContext : HitContext(null, double.NaN);
            Event("PLAYER_HP_LOSS", "source=" + lastDamageSource + " before=" + Float(__state) + " after=" + Float(__instance.GetHealth()) + " point=" + Vector(hit.m_point) + lastDamageContext);
        }

        /// <summary>
        /// Only the local player's death during boss aggro is recorded. A loss recorded for that
        /// same player within the last 3 seconds counts as the cause.
        /// </summary>
        private static void LogDeath(Player __instance)
        {
            var boss = Plugin.Instance?.ActiveBoss;
            if (__instance != Player.m_localPlayer || boss?.Aggro != true) return;
            boss.Combat?.RecordPlayerDeath();
            bool recentDamageAttribution = lastDamagePlayer == __instance && Time.time - lastDamageAt <= 3f;
            string source = recentDamageAttribution ? lastDamageSource! : "unknown";
            // Do not attach an unrelated earlier hit's zone. If damageSource is null while handling OnDeath,
            // an exhausted recent-loss attribution is authoritative rather than stale source correlation.
            string context = damageSource != null && damageSource == combatSource ? combatHitContext!
                : (damageSource == null && recentDamageAttribution ? lastDamageContext! : HitContext(null, double.NaN));
            Event("PLAYER_DEATH", "source=" + (damageSource ?? source) + " point=" + Vector(__instance.transform.position) + context);
        }
        /// <summary>
        /// Three fixed decimals in invariant culture; (1,2.5,-3) becomes "(1.000,2.500,-3.000)".
        /// </summary>
        private static string Vector(Vector3 v) { return "(" + v.x.ToString("F3", Inv) + "," + v.y.ToString("F3", Inv) + "," + v.z.ToString("F3", Inv) + ")"; }
        private static string Float(float v) { return v.ToString("F3", Inv); }
        /// <summary>
        /// Turns CR, LF and tab into spaces so every entry stays on one line. Null becomes
        /// "&lt;null&gt;".
        /// </summary>
        private static string Clean(string? text) { return (text ?? "<null>").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' '); }

        /// <summary>
        /// The budget is the clamp of 1..128 over MaxPartsPerSession, or over the larger of that
        /// and FullTestMaxParts during a full test. With the defaults 8 and 96, that is 96 parts in
        /// a full test and 8 otherwise. Once the budget is used up, the writer is closed and file
        /// output is disabled. Echoed events keep reaching BepInEx.
        /// </summary>
        private static void NewPart()
        {
            if (part >= Mathf.Clamp(FullTestActive ? Math.Max(maxParts!.Value, fullTestPartLimit!.Value) : maxParts!.Value, 1, 128))
            { if (writer != null) { writer.Flush(); writer.Dispose(); writer = null; } fileDisabled = true; logger?.LogWarning("[JORMDIAG] Diagnostic session reached MaxPartsPerSession. BepInEx events continue; increase limit for longer captures."); return; }
            if (writer != null) { writer.Flush(); writer.Dispose(); writer = null; }
            Directory.CreateDirectory(directory!);
            part++;
            // Parts are numbered with two digits, such as "_part01.log". FileMode.CreateNew throws
            // if the name already exists, and Write's catch then disables file output.
            string path = Path.Combine(directory!, stem + "_part" + part.ToString("D2", Inv) + ".log");
            // FileShare.Read allows readers such as the export to open the file while it is still
            // being written. Both the file and the writer use 64 KiB buffers and UTF-8 without a
            // BOM.
            writer = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 65536),
                new UTF8Encoding(false), 65536);
            // The header lines are not counted in bytesWritten, so a part can exceed the cap by
            // their length.
            bytesWritten = 0L;
            writer.WriteLine("# JORMDIAG | 0.13.513 | UTC timestamp | Unity frame | category | values");
            writer.WriteLine("# session=" + stem + " part=" + part + " openedUTC=" + DateTime.UtcNow.ToString("O", Inv));
            // Flush the diagnostic header before LATEST points at it. Exporting immediately after opening
            // its first part otherwise can copy a 0-byte writer buffer while still exporting the session.
            writer.Flush();
            // The session pointer is written only once per session, naming the stem whose parts
            // belong together. Failing to write it does not stop logging.
            if (part == 1)
            {
                try
                {
                    string latest = Path.Combine(directory!, "LATEST_SESSION.txt");
                    File.WriteAllText(latest, "Version: 0.13.513\nSession: " + stem + "\nCollect every file matching: " + stem + "_part*.log\nUTC: " + DateTime.UtcNow.ToString("O", Inv));
                }
                catch (Exception e) { logger?.LogWarning("[JORMDIAG] Session pointer: " + e.Message); }
            }
            logger?.LogInfo("[JORMDIAG] File opened: " + path);
        }

        /// <summary>
        /// Each line has the form "UTC ISO time | frame=N [full-test prefix] | encounter=… |
        /// category | value". The write time is charged to the LogWrite stage, which is measured
        /// only during a full test.
        /// </summary>
        private static void Write(string category, string value, bool eventEcho)
        {
            using (Measure(JormPerformanceStage.LogWrite))
            lock (Sync)
            {
                string line = DateTime.UtcNow.ToString("O", Inv) + " | frame=" + Time.frameCount.ToString(Inv) + FullTestPrefix() +
                              " | encounter=" + JormungandrNetworkSession.EncounterId + " | " + category + " | " + Clean(value);
                // The echo comes before the file check, so events and mirrored samples still reach
                // BepInEx after file output stops.
                if (eventEcho || (mirrorSamples != null && mirrorSamples.Value)) logger?.LogInfo("[JORMDIAG] " + line);
                if (fileDisabled) return;
                try
                {
                    if (writer == null)
                    {
                        // Creates the directory and stem on first use when Configure returned
                        // early. This is the case where capture was switched on live rather than
                        // at boot.
                        if (string.IsNullOrEmpty(directory)) { directory = Path.Combine(Paths.ConfigPath, "JormungandrWorldSerpent", "Diagnostics"); stem = "Jormungandr_0.13.513_" + (Application.isBatchMode ? "headless" : "client") + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff", Inv) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8); }
                        NewPart();
                    }
                    if (fileDisabled || writer == null) return;
                    // Counts the UTF-8 bytes plus 2 for the line terminator. If the line would
                    // push the part past the cap, a new part is opened first. The default 32 MiB
                    // cap is 33,554,432 bytes.
                    int length = Encoding.UTF8.GetByteCount(line) + 2;
                    if (bytesWritten + length > Mathf.Clamp(maxPartMegabytes!.Value, 4, 256) * 1024L * 1024L) NewPart();
                    if (fileDisabled || writer == null) return;
                    writer.WriteLine(line); bytesWritten += length;
                    // Flushes at most every 2 seconds of real time, so up to about 2 seconds of
                    // lines can sit in the buffer. Markers, exports and Shutdown flush explicitly.
                    if (Time.realtimeSinceStartup >= nextFlush) { writer.Flush(); nextFlush = Time.realtimeSinceStartup + 2f; }
                }
                catch (Exception e)
                {
                    // Any failure disables file output for the rest of the process and drops the
                    // writer, so a broken disk cannot cause repeated exceptions every frame.
                    fileDisabled = true;
                    try { writer?.Dispose(); } catch { }
                    writer = null;
                    if (!fileErrorReported) { fileErrorReported = true; logger?.LogWarning("[JORMDIAG] File logging disabled after IO error: " + e); }
                }
            }
        }

        /// <summary>
        /// Called once per frame. Full-test observation runs on every call, before any interval
        /// check. Extreme traces end when their deadline passes or when file output has stopped,
        /// because they have nowhere left to write.
        /// </summary>
        internal static void Tick(GameObject? currentObject)
        {
            if (!Enabled || shuttingDown) return;
            float now = Time.realtimeSinceStartup;
            ObserveFullTest(currentObject, now);
            if (extremeTimed && now >= extremeUntil) StopExtreme("elapsed");
            if (fileDisabled && extremeTimed) StopExtreme("file_limit_or_error");
            bool highResolution = everyFrame!.Value || ExtremeActive;
            // Every-frame logging and extreme traces bypass the sample interval. Otherwise a
            // snapshot is taken only once the interval has elapsed.
            if (!highResolution && now < nextSample) return;
            // An absent boss is reported at a 5-s cadence so the common no-boss state is neither
            // scanned every render frame nor buffered noisily.
            if (currentObject == null && !highResolution && now < nextAbsentSample) return;
            // A full test caps the interval at 0.25 s. For example, a configured 0.5 becomes 0.25,
            // and 0.1 stays 0.1. Outside a full test, the clamped 0.05..10 s value is used.
            nextSample = now + (FullTestActive ? Math.Min(.25f, Mathf.Clamp(interval!.Value, .05f, 10f)) : Mathf.Clamp(interval!.Value, .05f, 10f));
            if (currentObject == null) nextAbsentSample = now + 5f;
            // Exceptions from a snapshot are logged at most once every 5 seconds, so a failure
            // that repeats every frame cannot flood the log.
            try { Snapshot(currentObject, now); }
            catch (Exception e) { if (now >= nextErrorTime) { nextErrorTime = now + 5f; LogException("SNAPSHOT", e); } }
        }

        private static float nextErrorTime;
        /// <summary>
        /// When the boss object changes, all baselines reset, so the next readings raise fresh
        /// change events for the new object. PLAYER and BOSS lines are written on every sample.
        /// Bones, targets, rider and colliders are skipped until the boss is Ready.
        /// </summary>
        private static void Snapshot(GameObject? currentObject, float now)
        {
            if (currentObject != previousObject)
            {
                Event("BOSS_REFERENCE", "previous=" + (previousObject != null ? previousObject.name : "none") +
                      " current=" + (currentObject != null ? currentObject.name : "none"));
                previousObject = currentObject; hadTags = false; previousReady = previousAggro = previousEmerging = previousDead = false; previousHealth = float.NaN; previousRider = null; nextCollider = 0f;
            }
            Player player = Player.m_localPlayer;
            var boss = currentObject != null ? currentObject.GetComponent<JormungandrWorldBoss>() : null;
            string playerPos = player != null ? Vector(player.transform.position) : "none";
            string playerVel = "none";
            if (player != null) { var rb = player.GetComponent<Rigidbody>(); if (rb != null) playerVel = Vector(rb.velocity); }
            Write("PLAYER", "pos=" + playerPos + " velocity=" + playerVel + " hp=" + (player != null ? Float(player.GetHealth()) : "none") + " stamina=" + (player != null ? Float(player.GetStamina()) : "none") + " dt=" + Float(Time.deltaTime) + " fixedDt=" + Float(Time.fixedDeltaTime), false);
            if (boss == null) { Write("BOSS", "absent", false); return; }
            bool dead = boss.SharedHealth?.Dead == true;
            // After a reset the baselines are all false, so a boss that is already ready or aggro
            // produces one STATE_CHANGE on its first sample.
            if (boss.Ready != previousReady || boss.Aggro != previousAggro || boss.SpawnEmergenceActive != previousEmerging || dead != previousDead)
                Event("STATE_CHANGE", "ready=" + boss.Ready + " aggro=" + boss.Aggro + " emerging=" + boss.SpawnEmergenceActive + " dead=" + dead);
            previousReady = boss.Ready; previousAggro = boss.Aggro; previousEmerging = boss.SpawnEmergenceActive; previousDead = dead;
            float hp = boss.SharedHealth != null ? boss.SharedHealth.Current : float.NaN;
            // A NaN baseline never equals a reading, so the first valid health after a reset is
            // always reported. A NaN reading is never reported.
            if (hp != previousHealth && !float.IsNaN(hp)) Event("HEALTH_CHANGE", "hp=" + Float(hp) + " max=" + Float(boss.SharedHealth!.Maximum));
            previousHealth = hp;
            Write("BOSS", "ready=" + boss.Ready + " emerging=" + boss.SpawnEmergenceActive + " aggro=" + boss.Aggro + " dead=" + dead + " hp=" + Float(hp) + " max=" + (boss.SharedHealth != null ? Float(boss.SharedHealth.Maximum) : "none") + " swimDistance=" + Float(boss.SwimDistance) + " patrol=" + boss.DiagnosticPatrol + " shellColliderCount=" + boss.PhysicalColliderCount + " head=" + Vector(boss.SavedHeadPosition) + " forward=" + Vector(boss.SavedHeadForward), false);
            if (!boss.Ready) return;
            // Samples points 0, 40 and 81 along the spine, plus -6 for the head lead.
            Write("BONES_KEY", "spine000=" + Vector(boss.Point(0f)) + " spine040=" + Vector(boss.Point(40f)) + " spine081=" + Vector(boss.Point(81f)) + " headLead=" + Vector(boss.Point(-6f)), false);
            // All 82 points are written on every sample when LogAll82Bones is on or an extreme
            // trace is running. A full test alone writes them at most once per second through
            // nextFullBones.
            if (fullBones!.Value || ExtremeActive || (FullTestActive && now >= nextFullBones))
            {
                var bones = new StringBuilder(2800);
                for (int i = 0; i < 82; i++)
                {
                    if (i > 0) bones.Append(' ');
                    bones.Append(i.ToString("D2", Inv)).Append('=').Append(Vector(boss.Point(i)));
                    // Rotations from CoopBones are added only in full-test or extreme mode, with
                    // five decimals per quaternion component.
                    if (FullTestActive || ExtremeActive)
                    {
                        var q = boss.CoopBones[i].rotation;
                        bones.Append("/q=(").Append(q.x.ToString("F5", Inv)).Append(',').Append(q.y.ToString("F5", Inv))
                            .Append(',').Append(q.z.ToString("F5", Inv)).Append(',').Append(q.w.ToString("F5", Inv)).Append(')');
                    }
                }
                Write("BONES_ALL_82", bones.ToString(), false);
                nextFullBones = now + 1f;
            }
            if (player != null && boss.Targeting != null)
            {
                JormTarget active = boss.Targeting.Classify(player);
                // The first classification after a reset is always logged, with old=not-sampled.
                if (!hadTags || active != previousTags) Event("TARGET_CHANGE", "old=" + (hadTags ? previousTags.ToString() : "not-sampled") + " new=" + active + " player=" + playerPos);
                previousTags = active; hadTags = true;
                boss.Targeting.GetDebugDistances(player.transform.position, out float head, out float body, out float tail);
                Write("TARGET", "tags=" + active + " headGap=" + Float(head) + " bodyGap=" + Float(body) + " tailGap=" + Float(tail) +
                      " nearHeadRange=" + Float(boss.Targeting.Ranges.Head) + " nearBodyRange=" + Float(boss.Targeting.Ranges.Body) +
                      " tailNearRange=" + Float(boss.Targeting.Ranges.TailNear) + " tailFarRange=" + Float(boss.Targeting.Ranges.TailFar), false);
            }
            string rider = boss.RiderDebug != null ? boss.RiderDebug.DiagnosticState : "none";
            if (rider != previousRider) { Event("RIDER_CHANGE", "state=" + rider); previousRider = rider; }
            Write("RIDER", boss.RiderDebug != null ? boss.RiderDebug.DiagnosticStatus : "none", false);
            if ((ExtremeActive || FullTestActive) && boss.Combat != null) Write("TRACE_FRAME", boss.Combat.ExtremeFrameStatus, false);
            // The collider dump cadence is 1 s during an extreme trace, otherwise
            // ColliderIntervalSeconds (at least 1 s) when collider details are on, otherwise 30 s
            // for a full test alone.
            if ((colliderDetails!.Value || ExtremeActive || FullTestActive) && now >= nextCollider)
            {
                nextCollider = now + (ExtremeActive ? 1f : colliderDetails.Value ? Mathf.Max(1f, colliderInterval!.Value) : 30f);
                DumpColliders(boss);
            }
        }

        /// <summary>
        /// Includes colliders on inactive children. The summary count includes entries that are
        /// then skipped as null.
        /// </summary>
        private static void DumpColliders(JormungandrWorldBoss boss)
        {
            var colliders = boss.GetComponentsInChildren<Collider>(true);
            Write("COLLIDER_SUMMARY", "found=" + colliders.Length, false);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider c = colliders[i]; if (c == null) continue;
                Write("COLLIDER", "name=" + c.name + " kind=" + c.GetType().Name + " enabled=" + c.enabled + " trigger=" + c.isTrigger +
                      " layer=" + c.gameObject.layer + " center=" + Vector(c.bounds.center) + " extents=" + Vector(c.bounds.extents) +
                      " id=" + c.GetInstanceID() + " active=" + c.gameObject.activeInHierarchy + " position=" + Vector(c.transform.position) + " rotation=" + c.transform.rotation + " scale=" + Vector(c.transform.lossyScale) + " parent=" + (c.transform.parent != null ? c.transform.parent.name : "none"), false);
            }
        }

        /// <summary>
        /// Writes the final performance summary and the extreme-trace end first, then the SHUTDOWN
        /// event, which appears only on the first call. Setting shuttingDown blocks further events
        /// before the writer is flushed and closed under the lock.
        /// </summary>
        internal static void Shutdown()
        {
            try { FinishFullTest(); } catch (Exception e) { logger?.LogWarning("[JORMDIAG] Final performance summary failed: " + e.Message); }
            StopExtreme("shutdown");
            if (Enabled && !shuttingDown) Event("SHUTDOWN", "diagnostics closed after encounter save");
            shuttingDown = true;
            lock (Sync)
            { try { if (writer != null) { writer.Flush(); writer.Dispose(); } } catch (Exception e) { logger?.LogWarning("[JORMDIAG] Flush failure: " + e.Message); } writer = null; }
        }

        /// <summary>
        /// Binds one switch per advanced option under the key "Log" plus the option name, such as
        /// "LogOwnerHandover".
        /// </summary>
        private static void ConfigureAdvanced(ConfigFile config)
        {
            foreach (var option in AdvancedOptions)
                advanced[option] = config.Bind("Diagnostics", "Log" + option, false, "Extended observational trace: " + option + ". Requires master capture. No gameplay changes.");
        }
        internal static bool Advanced(CaptureOption option) => Enabled && !shuttingDown && advanced.TryGetValue(option, out var value) && value.Value;
        /// <summary>
        /// Important traces are echoed to BepInEx even after file output stops. Other traces are
        /// dropped at that point. A failure while writing is reported as ADVANCED, and a failure of
        /// that report is swallowed, so tracing never throws into gameplay callers.
        /// </summary>
        internal static void Trace(CaptureOption option, string category, string value, bool important = false)
        { if (!Advanced(option) || (!important && fileDisabled)) return; try { CountDiagnosticEvent(category); Write(category, value, important); } catch (Exception e) { try { LogException("ADVANCED", e); } catch { } } }
        /// <summary>
        /// Summarizes a saved checkpoint string. If it fails to decode or anything throws, the
        /// result is "checkpoint=none_or_invalid". brainChars is the length of the brain-state
        /// text, or 0 when that text is absent.
        /// </summary>
        internal static string CheckpointSummary(string? raw)
        {
            try { if (EncounterPersistence.TryDecode(raw, out var snapshot)) return "savedPos=" + Vector(snapshot.Position) + " savedForward=" + Vector(snapshot.Forward) + " hp=" + snapshot.Health + " max=" + snapshot.Maximum + " aggro=" + snapshot.Aggro + " brainChars=" + (snapshot.BrainState?.Length ?? 0); } catch { }
            return "checkpoint=none_or_invalid";
        }
        /// <summary>
        /// Null members print as empty values through the null-conditional accesses. Any exception
        /// gives a fixed fallback string instead.
        /// </summary>
        internal static string BossSummary(JormungandrWorldBoss? boss)
        {
            if (boss == null) return "boss=absent";
            try { return "boss=" + boss.GetInstanceID() + " ready=" + boss.Ready + " root=" + Vector(boss.transform.position) + " head=" + Vector(boss.SavedHeadPosition) + " hp=" + boss.SharedHealth?.Current + " phase=" + boss.Combat?.Dive?.Phase + " route=" + boss.DiagnosticPatrol; } catch { return "boss=summary_unavailable"; }
        }

        // ---------------------------------------------------------------
        // Opt-in whole-run logging: state changes, low-rate numeric samples,
        // gameplay-driven frame observations, memory/GC/network aggregates
        // and a controlled log export. Disabled paths are one comparison.
        private static ConfigEntry<bool>? fullTest;
        /// <summary>
        /// Enables the whole-game resource census during a full test; the census runs at most once
        /// every 60 seconds.
        /// </summary>
        private static ConfigEntry<bool>? resourceCensus;
        private static ConfigEntry<int>? fullTestPartLimit;
        /// <summary>
        /// Increases for every full-test line, inside Write's lock, so sequence numbers follow file
        /// order. Resets never clear it.
        /// </summary>
        private static long lineSequence;
        /// <summary>
        /// Network traffic for the current performance window, cleared after each report.
        /// </summary>
        private static long txPackets, txChars, rxPackets, rxChars;
        private static float nextPerformance, nextFullState, nextFullBones, nextCensus, nextHitch, fullTestErrorAt;
        /// <summary>
        /// GC collection counts from the last report or reset, so each report gives the collections
        /// in its own window.
        /// </summary>
        private static int lastGc0, lastGc1, lastGc2;
        /// <summary>
        /// The last seen ZNet instance. A change in reference is treated as entering or leaving a
        /// world.
        /// </summary>
        private static ZNet? sampledWorld;
        internal static bool FullTestActive => Enabled && fullTest != null && fullTest.Value;
        internal static string FullTestStatus => "Volltest-Logging: " + (FullTestActive ? "AN · Zustände 0,25 s / Knochen 1 s / Performance 5 s" : "aus") + " · Sitzung " + runId;
        /// <summary>
        /// Its 4096 capacity matches the export note: percentiles cover at most the last 4096
        /// frames of each window.
        /// </summary>
        private static readonly JormungandrPerformanceWindow frameWindow = new JormungandrPerformanceWindow(4096);
        /// <summary>
        /// Indexed by JormPerformanceStage cast to int. The 20 slots cover the 15 declared stages.
        /// </summary>
        private static readonly long[] stageCalls = new long[20];
        private static readonly double[] stageTotal = new double[stageCalls.Length];
        private static readonly double[] stageMax = new double[stageCalls.Length];
        /// <summary>
        /// Holds at most 512 distinct categories per window. Any further new category is counted
        /// under OTHER.
        /// </summary>
        private static readonly Dictionary<string, long> eventCounts = new Dictionary<string, long>();
        /// <summary>
        /// A reused list that takes a snapshot of the eventCounts keys before reading them, so the
        /// report allocates no new key list.
        /// </summary>
        private static readonly List<string> changedKeys = new List<string>();
        /// <summary>
        /// The last value written for each kind, used by Changed to drop repeats.
        /// </summary>
        private static readonly Dictionary<string, string> states = new Dictionary<string, string>();
        /// <summary>
        /// Twelve hex characters, fixed for the process, that tie every line and export of one run
        /// together.
        /// </summary>
        private static readonly string runId = Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// The world id and role appended to every full-test line. It is refreshed on world change
        /// and once per second.
        /// </summary>
        private static string context = "world=none role=menu";

        /// <summary>
        /// A struct, so an inactive measurement allocates nothing. A start value of 0 marks it
        /// inactive, and Dispose then does nothing. Elapsed ms = ticks × 1000 / Frequency; for
        /// example, 25,000 ticks at 10,000,000 per second give 2.5 ms.
        /// </summary>
        internal readonly struct TimingScope : IDisposable
        {
            private readonly int stage; private readonly long start;
            internal TimingScope(JormPerformanceStage value, bool active) { stage = (int)value; start = active ? Stopwatch.GetTimestamp() : 0L; }
            public void Dispose()
            {
                if (start == 0L) return;
                double ms = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
                stageCalls[stage]++; stageTotal[stage] += ms; stageMax[stage] = Math.Max(stageMax[stage], ms);
            }
        }

        /// <summary>
        /// Binds the full-test switch, the census switch and the minimum part budget that NewPart
        /// and CaptureFileStatus combine with MaxPartsPerSession.
        /// </summary>
        private static void ConfigureFullTest(ConfigFile config)
        {
            fullTest = config.Bind("Diagnostics", "FullTestLogging", false, "Comprehensive observational run capture. States 0.25 s, all bones 1 s, frame/memory/GC/stage timings 5 s; local outgoing game chat is recorded. F4 live menu / F6 developer menu toggle and export. Does not enable per-frame 82-bone dumps.");
            resourceCensus = config.Bind("Diagnostics", "FullTestResourceCensus", false, "Once per 60 s count loaded Unity meshes/materials/textures/audio across the whole game, including other mods. Census cost is measured separately; disable to compare profiling overhead.");
            fullTestPartLimit = config.Bind("Diagnostics", "FullTestMaxParts", 96, "Full-test minimum part budget, combined with MaxPartsPerSession (1..128). Default 96 x 32 MiB = 3 GiB. Rotation never silently deletes the beginning of a run.");
        }

        /// <summary>
        /// Requires the master opt-in. Turning the test on also enables deep logging, since
        /// FullTestActive depends on Enabled. The toggle event is written before the flag flips.
        /// Unlike SetCaptureOption, this toggle writes no closing summary.
        /// </summary>
        internal static void ToggleFullTest()
        {
            if (fullTest == null || allowCapture?.Value != true) return;
            bool next = !FullTestActive;
            if (next && enable != null) enable.Value = true;
            Event("FULLTEST_TOGGLE", "requested=" + next);
            fullTest.Value = next; ResetFullTestSampling();
        }

        /// <summary>
        /// Clearing sampledWorld makes ObserveFullTestCore treat the current ZNet as a newly
        /// entered world. It then re-emits FULLTEST_WORLD and skips any world_exit report.
        /// </summary>
        private static void ResetFullTestSampling()
        {
            sampledWorld = null; states.Clear(); eventCounts.Clear(); txPackets = txChars = rxPackets = rxChars = 0;
            frameWindow.Reset();
            nextCensus = nextFullBones = nextFullState = nextPerformance = 0f;
            lastGc0 = GC.CollectionCount(0); lastGc1 = GC.CollectionCount(1); lastGc2 = GC.CollectionCount(2);
            Array.Clear(stageCalls, 0, stageCalls.Length); Array.Clear(stageTotal, 0, stageTotal.Length); Array.Clear(stageMax, 0, stageMax.Length);
        }
        /// <summary>
        /// Returns an inactive scope outside a full test, so the using blocks around measured
        /// stages cost almost nothing.
        /// </summary>
        internal static TimingScope Measure(JormPerformanceStage stage) => new TimingScope(stage, FullTestActive);
        /// <summary>
        /// Full-test detail lines are counted but not echoed, unless sample mirroring is on.
        /// </summary>
        internal static void Detail(string category, string value)
        { if (FullTestActive && !shuttingDown) { CountDiagnosticEvent(category); Write(category, value, false); } }

        private static void CountDiagnosticEvent(string category)
        {
            if (!FullTestActive) return;
            // For example, with 512 categories already present, a new category is counted under
            // OTHER, while existing ones keep counting.
            if (eventCounts.Count >= 512 && !eventCounts.ContainsKey(category)) category = "OTHER";
            eventCounts.TryGetValue(category, out var value); eventCounts[category] = value + 1L;
        }
        /// <summary>
        /// Any kind other than "tx" is counted as received traffic.
        /// </summary>
        internal static void CountNetwork(string kind, int characters)
        { if (!FullTestActive) return; if (kind == "tx") { txPackets++; txChars += characters; } else { rxPackets++; rxChars += characters; } }

        /// <summary>
        /// Returns an empty string outside a full test, so ordinary lines carry no run prefix. It
        /// must be called inside Write's lock because it increments lineSequence.
        /// </summary>
        private static string FullTestPrefix()
        {
            if (!FullTestActive) return "";
            return " | run=" + runId + " seq=" + (++lineSequence).ToString(Inv) + " realtime=" +
                Time.realtimeSinceStartup.ToString("F3", Inv) + " sim=" + Time.timeAsDouble.ToString("F3", Inv) + " " + context;
        }

        /// <summary>
        /// A void prefix, so the chat message is still sent. Text longer than 4096 characters is
        /// cut to its first 4096.
        /// </summary>
        private static void TraceChat(Talker.Type __0, string __1)
        { if (FullTestActive) Detail("USER_CHAT", "type=" + __0 + " text=" + (__1 != null && __1.Length > 4096 ? __1.Substring(0, 4096) : __1)); }

        /// <summary>
        /// Failures in full-test observation are logged at most once every 5 seconds and never
        /// reach Tick.
        /// </summary>
        private static void ObserveFullTest(GameObject? obj, float now)
        {
            if (!FullTestActive) return;
            using (Measure(JormPerformanceStage.Diagnostics))
            {
                try { ObserveFullTestCore(obj, now); }
            catch (Exception e) { if (now >= fullTestErrorAt) { fullTestErrorAt = now + 5f; LogException("FULLTEST", e); } }
            }
        }

        /// <summary>
        /// A NullReferenceException from GetWorldUID skips the whole frame. On a world change, the
        /// previous world's window is reported as world_exit, and the baselines and states are
        /// cleared so every Changed kind is written again. The next periodic report is scheduled 5
        /// seconds later.
        /// </summary>
        private static void ObserveFullTestCore(GameObject? obj, float now)
        {
            ZNet znet = ZNet.instance; long world = 0;
            if (znet != null) { try { world = znet.GetWorldUID(); } catch (NullReferenceException) { return; } }
            if (!ReferenceEquals(sampledWorld, znet))
            {
                if (sampledWorld != null) ReportPerformance(now, "world_exit");
                sampledWorld = znet; states.Clear(); frameWindow.Reset();
                lastGc0 = GC.CollectionCount(0); lastGc1 = GC.CollectionCount(1); lastGc2 = GC.CollectionCount(2);
                nextPerformance = now + 5f; nextFullState = nextCensus = 0f;
                // Roles are checked in order: dedicated server, remote controller, replica, then
                // solo.
                context = sampledWorld == null ? "world=none role=menu" : "world=" + world + " role=" + (sampledWorld.IsDedicated() ? "dedicated" : JormungandrNetworkSession.RemoteController ? "controller" : JormungandrNetworkSession.IsReplica ? "replica" : "solo");
                Event("FULLTEST_WORLD", "context=" + context + " cpu=" + SystemInfo.processorType + " cores=" + SystemInfo.processorCount + " gpu=" + SystemInfo.graphicsDeviceName + " ramMiB=" + SystemInfo.systemMemorySize + " targetFPS=" + Application.targetFrameRate + " vsync=" + QualitySettings.vSyncCount);
            }
            if (sampledWorld == null) return;
            frameWindow.Add(Time.unscaledDeltaTime * 1000d);
            // Frames of 100 ms or longer are reported as hitches, at most once per second. Every
            // frame still enters the window.
            if (Time.unscaledDeltaTime >= .1f && now >= nextHitch)
            { nextHitch = now + 1f; Detail("FRAME_HITCH", "ms=" + (Time.unscaledDeltaTime * 1000f).ToString("F2", Inv) + " boss=" + (obj != null) + " storm=" + (JormungandrRagnarok.Active != null)); }
            if (now >= nextPerformance) { ReportPerformance(now, "periodic"); nextPerformance = now + 5f; }
            // The state block runs once per second. The network lines, PLAYER_CONTEXT and the
            // combat status are written on every pass. Loadout, effects, mod inventory, boss
            // presence and armor, rune and emote states are written only when they change.
            if (now >= nextFullState)
            {
                nextFullState = now + 1f;
                context = "world=" + world + " role=" + (sampledWorld.IsDedicated() ? "dedicated" : JormungandrNetworkSession.RemoteController ? "controller" : JormungandrNetworkSession.IsReplica ? "replica" : "solo");
                Detail("NETWORK_STATE", JormungandrNetworkSession.FullTestState);
                Detail("NETWORK_RIDERS", JormungandrCoopRuntime.FullTestRiders);
                var player = Player.m_localPlayer;
                if (player != null)
                {
                    var weapon = player.GetCurrentWeapon(); var inventory = player.GetInventory();
                    Changed("LOADOUT_WEAPON", weapon?.m_shared == null ? "none" : "prefab=" + (weapon.m_dropPrefab ? weapon.m_dropPrefab.name : weapon.m_shared.m_name) + " quality=" + weapon.m_quality + " stack=" + weapon.m_stack + " rawBaseDamage=" + weapon.m_shared.m_damages.GetTotalDamage().ToString("F2", Inv));
                    var effects = new StringBuilder();
                    var active = player.GetSEMan()?.GetStatusEffects();
                    if (active != null) foreach (var status in active) if (status != null) effects.Append(status.GetType().Name).Append(':').Append(status.m_name).Append("/ttl=").Append(status.m_ttl).Append(';');
                    Changed("PLAYER_EFFECTS", effects.ToString());
                    var owned = new StringBuilder();
                    // Lists only the inventory items that OwnItem accepts by their drop prefab
                    // name.
                    if (inventory != null)
                        foreach (var item in inventory.GetAllItems()) if (item != null && item.m_dropPrefab && JormungandrPolishRules.OwnItem(item.m_dropPrefab.name)) owned.Append(item.m_dropPrefab.name).Append(" q=").Append(item.m_quality).Append(" n=").Append(item.m_stack).Append(';');
                    Changed("MOD_INVENTORY", owned.ToString());
                    Detail("PLAYER_CONTEXT", "dead=" + player.IsDead() + " swimming=" + player.IsSwimming() + " fly=" + player.IsDebugFlying() + " god=" + player.InGodMode() + " ghost=" + player.InGhostMode() + " eitr=" + player.GetEitr().ToString("F2", Inv) + " maxEitr=" + player.GetMaxEitr().ToString("F2", Inv) + " inventoryWeight=" + (inventory?.GetTotalWeight() ?? 0f).ToString("F2", Inv) + " console=" + Console.IsVisible() + " chatFocus=" + (Chat.instance != null && Chat.instance.HasFocus()) + " menu=" + Menu.IsVisible() + " inventoryUI=" + InventoryGui.IsVisible());
                }
                var ragnarok = JormungandrRagnarok.Active;
                Detail("RAGNAROK_STATE", ragnarok != null ? ragnarok.FullTestState : "absent");
                var boss = obj != null ? obj.GetComponent<JormungandrWorldBoss>() : null;
                Changed("BOSS_PRESENCE", boss != null ? "id=" + boss.GetInstanceID() + " ready=" + boss.Ready : "absent");
                if (boss != null && boss.Ready)
                {
                    Changed("ARMOR_STATE", boss.ArmorState);
                    Changed("RUNES_STATE", boss.ScaleVeinState);
                    Changed("EMOTES_STATE", boss.Emotes?.Encode() ?? "unavailable");
                    if (boss.Combat != null) Detail("COMBAT_STATE_FULL", boss.Combat.ExtremeFrameStatus);
                }
                if (resourceCensus!.Value && now >= nextCensus) { nextCensus = now + 60f; ResourceCensus("periodic_whole_game"); }
            }
        }

        /// <summary>
        /// Skips a value equal to the last one written for its kind. After a clear, the first value
        /// is always written.
        /// </summary>
        private static void Changed(string kind, string value)
        { if (states.TryGetValue(kind, out var old) && old == value) return; states[kind] = value; Detail(kind, value); }

        /// <summary>
        /// With no frames in the window, it writes nothing and leaves the counters for the next
        /// report. Otherwise it writes the frame statistics as an echoed event, then one PERF_STAGE
        /// line per stage with calls, and then the event counts. Each part is reset after it is
        /// written, so each report covers only its own window.
        /// </summary>
        private static void ReportPerformance(float now, string reason)
        {
            if (frameWindow.Count == 0) return;
            frameWindow.PreparePercentiles();
            int g0 = GC.CollectionCount(0), g1 = GC.CollectionCount(1), g2 = GC.CollectionCount(2);
            // fileBytes covers only the current part, not the whole session.
            Write("PERF_WINDOW", "reason=" + reason + " frames=" + frameWindow.Count +
                " percentileSamples=" + frameWindow.Retained + " meanMs=" + frameWindow.Mean.ToString("F3", Inv) +
                " p95Ms=" + frameWindow.Percentile(.95).ToString("F3", Inv) +
                " p99Ms=" + frameWindow.Percentile(.99).ToString("F3", Inv) +
                " maxMs=" + frameWindow.Maximum.ToString("F3", Inv) + " over33ms=" + frameWindow.Over33 + " over100ms=" + frameWindow.Over100 +
                " managedBytes=" + GC.GetTotalMemory(false) + " unityAllocatedBytes=" + UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() +
                " unityReservedBytes=" + UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong() +
                " gc0Delta=" + (g0 - lastGc0) + " gc1Delta=" + (g1 - lastGc1) + " gc2Delta=" + (g2 - lastGc2) +
                " txRelayPackets=" + txPackets + " txRelayChars=" + txChars + " rxPoseInputPackets=" + rxPackets +
                " rxPoseInputWireChars=" + rxChars + " fileBytes=" + bytesWritten + " part=" + part + " fileDisabled=" + fileDisabled, true);
            lastGc0 = g0; lastGc1 = g1; lastGc2 = g2;
            for (int i = 0; i < stageCalls.Length; i++)
                if (stageCalls[i] > 0)
                {
                    Write("PERF_STAGE", "stage=" + (JormPerformanceStage)i + " calls=" + stageCalls[i] + " totalMs=" + stageTotal[i].ToString("F3", Inv) + " meanMs=" + (stageTotal[i] / stageCalls[i]).ToString("F4", Inv) + " maxMs=" + stageMax[i].ToString("F3", Inv) + " inclusive=true", false);
                    stageCalls[i] = 0; stageTotal[i] = stageMax[i] = 0;
                }
            // Copies the keys first, then builds the counts line from the dictionary, and only
            // clears the dictionary afterwards.
            changedKeys.Clear(); foreach (var key in eventCounts.Keys) changedKeys.Add(key);
            var counts = new StringBuilder();
            foreach (var key in changedKeys) counts.Append(key).Append('=').Append(eventCounts[key]).Append(' ');
            eventCounts.Clear(); Write("EVENT_COUNTS", counts.ToString(), false);
            frameWindow.Reset();
            txPackets = txChars = rxPackets = rxChars = 0;
        }

        /// <summary>
        /// The counts come from FindObjectsOfTypeAll, so they include assets of the game and of all
        /// other mods. The census is timed under its own stage, and it writes nothing outside a
        /// full test because Detail requires one.
        /// </summary>
        private static void ResourceCensus(string reason)
        {
            using (Measure(JormPerformanceStage.ResourceCensus))
                Detail("RESOURCE_CENSUS", "scope=whole_game_including_other_mods reason=" + reason + " meshes=" + Resources.FindObjectsOfTypeAll<Mesh>().Length + " materials=" + Resources.FindObjectsOfTypeAll<Material>().Length + " textures=" + Resources.FindObjectsOfTypeAll<Texture>().Length + " audioClips=" + Resources.FindObjectsOfTypeAll<AudioClip>().Length);
        }

        /// <summary>
        /// Does nothing outside a full test, so calling it from shutdown or disable paths is
        /// harmless.
        /// </summary>
        private static void FinishFullTest()
        { if (FullTestActive) { ReportPerformance(Time.realtimeSinceStartup, "shutdown"); Detail("FULLTEST_END", "fileDisabled=" + fileDisabled + " parts=" + part); } }

        /// <summary>
        /// Refuses until a session directory exists. It writes a final performance window and
        /// census first, then flushes the writer under the lock, so the archive includes every
        /// buffered line. Only parts matching this session's stem are collected, together with
        /// BepInEx LogOutput.log and a TESTINFO entry. The returned text is for display.
        /// </summary>
        internal static string ExportTestLogs()
        {
            string? tempPath = null;
            try
            {
                if (string.IsNullOrEmpty(directory)) return "Noch keine Diagnosedatei vorhanden.";
                Event("LOG_EXPORT_START", "run=" + runId);
                if (FullTestActive) { ReportPerformance(Time.realtimeSinceStartup, "pre_export"); ResourceCensus("pre_export"); }
                lock (Sync) writer?.Flush();
                string exportDir = Path.Combine(directory!, "Exports");
                Directory.CreateDirectory(exportDir);
                string path = Path.Combine(exportDir, stem + "_" + DateTime.UtcNow.ToString("HHmmss_fff", Inv) + ".zip");
                // Build the archive beside its final name and publish it only after a complete, closed ZIP.
                tempPath = path + ".partial";
                using (var zip = ZipFile.Open(tempPath, ZipArchiveMode.Create))
                {
                    foreach (string file in Directory.GetFiles(directory!, stem + "_part*.log")) AddLog(zip, file, Path.GetFileName(file));
                    string output = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                    if (File.Exists(output)) AddLog(zip, output, "LogOutput.log");
                    var info = zip.CreateEntry("TESTINFO.txt").Open();
                    // The entry writer is disposed at the end of the zip block, just before the
                    // archive itself, so the entry is closed before the archive writes its
                    // directory.
                    using var stream = new StreamWriter(info);
                    stream.WriteLine("Jormungandr 0.13.513 run=" + runId + " session=" + stem + " exportedUTC=" + DateTime.UtcNow.ToString("O", Inv) + "\n" + JormungandrNetworkSession.FullTestState + "\n" + FullTestStatus + "\n" + context + "\nfileLimitOrError=" + fileDisabled + "\nPerf stages overlap (inclusive). Global memory/resource counts include Valheim and all other mods. Resource census and diagnostic IO have their own timings. No forced GC. Percentiles use the last up to 4096 frames of each 5-second window. Server logs must be collected separately on a dedicated server. Export is synchronous; use after the test.");
                }
                // File.Move throws if the target already exists. The millisecond timestamp in the
                // name keeps consecutive exports distinct.
                File.Move(tempPath, path);
                tempPath = null;
                Event("LOG_EXPORT_DONE", "path=" + path);
                return "Testlogs gesichert: " + path;
            }
            catch (Exception e) { LogException("LOG_EXPORT", e); return "Logexport fehlgeschlagen: " + e.Message; }
            finally { if (tempPath != null) { try { File.Delete(tempPath); } catch { } } }
        }
        /// <summary>
        /// Reads with ReadWrite and Delete sharing, so the open session writer, which grants read
        /// sharing, and the game's own log handle keep working while the copy runs. Entries use the
        /// fastest compression to keep the synchronous export short.
        /// </summary>
        private static void AddLog(ZipArchive zip, string path, string name)
        {
            // Observational shared read: diagnostic IO must never keep the game's append handle from flushing.
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var output = zip.CreateEntry(name, CompressionLevel.Fastest).Open();
            input.CopyTo(output);
        }
    }

    /// <summary>
    /// Each value's integer indexes the stage timing arrays, and PERF_STAGE casts that index back
    /// to the name. Reordering members changes which slot each stage uses, and more than 20 members
    /// would exceed the arrays.
    /// </summary>
    internal enum JormPerformanceStage
    {
        BossPhysics, ColliderPose, ContactEscape, Diagnostics, EffectsGeometry, EffectsReplay, Inventory, LogWrite,
        NetworkClient, NetworkSession, Ragnarok, ResourceCensus, Rider, RoutePlanning, SkyDraw
    }
}
