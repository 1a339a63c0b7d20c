/*
 * Hosts a sea-serpent world boss as a BepInEx plugin. It binds configuration and installs
 * subsystems in Awake, then runs per-frame ticks in Update, wrapping most of them so that one
 * failing subsystem does not stop the others. The plugin owns a single local boss GameObject, kept
 * together with its origin, world, save path and dead flag. Every spawn path sets these together
 * and every teardown path clears them together. Encounter progress is persisted as an
 * EncounterSnapshot whose BrainState string carries tagged sections that capture appends and load
 * peels off again. Separate per-world records hold the death-cooldown deadline and any pending
 * death reward.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Utils;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Jotunn's NetworkCompatibility with EveryoneMustHaveMod and Patch strictness requires every
    /// connected peer to run this mod with a Version matching down to the patch part.
    /// </summary>
    [BepInPlugin(Id, "Jormungandr - The World Serpent", Version)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [BepInDependency("com.jotunn.jotunn")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Version = "0.13.513";
        internal const string BuildLabel = "FinalSolo";
        /// <summary>
        /// Id doubles as the BepInEx plugin GUID and as the prefix of the Harmony instance id built
        /// in InstallHealthTestGuard.
        /// </summary>
        public const string Id = "custom.jormungandr.worldserpent";

        /// <summary>
        /// Set first in Awake and cleared in OnDestroy only while it still points at this plugin.
        /// The static cap lookups and TickIsolated read it with null checks, so they are harmless
        /// before Awake or after shutdown.
        /// </summary>
        internal static Plugin Instance;

        /// <summary>
        /// All ConfigEntry fields stay null until Awake binds them. Readers that may run earlier,
        /// such as DevelopmentConfigured and GetSpawnMaximumHealth, guard with ?. or an explicit
        /// null check and fall back to a default.
        /// </summary>
        internal static ConfigEntry<float> SoloEncounterHealth;
        internal static ConfigEntry<float> CoopEncounterHealth;
        internal static ConfigEntry<float> SpawnChance;
        internal static ConfigEntry<float> SpawnCheckSeconds;
        internal static ConfigEntry<float> HornCooldown;
        internal static ConfigEntry<KeyCode> VesselSpitKey;
        internal static ConfigEntry<bool> ExperimentalSeatedRangedCombat;
        internal static ConfigEntry<bool> NaturalSpawns;
        internal static ConfigEntry<float> MinDistance;
        internal static ConfigEntry<bool> EnableLocalVisualTest;
        internal static ConfigEntry<bool> EnableDevelopmentTools;
        internal static ConfigEntry<bool> AllowDeveloperToolsInMultiplayer;
        internal static ConfigEntry<float> DebugHitDamage;
        internal static ConfigEntry<bool> EnableCombatClimbing;
        internal static ConfigEntry<bool> SimpleClimbEnabled;
        internal static ConfigEntry<float> SimpleClimbSeconds;
        internal static ConfigEntry<float> CombatCueVolume;
        internal static ConfigEntry<bool> EnableDetailedSurfaceColliders;
        internal static ConfigEntry<KeyCode> SpawnTestKey;
        internal static ConfigEntry<KeyCode> HitTestKey;
        internal static ConfigEntry<KeyCode> DespawnTestKey;
        internal static ConfigEntry<float> TestMaxHealth;
        internal static ConfigEntry<float> TestMaxStamina;
        internal static ConfigEntry<float> TestMaxEitr;
        internal static ConfigEntry<KeyCode> TestHealthToggleKey;
        /// <summary>
        /// Looked up once by reflection with instance, public and non-public binding flags and a
        /// (float, bool) signature. It can be null, so every use goes through ?.Invoke or a null
        /// check before patching.
        /// </summary>
        static readonly MethodInfo SetTestMaxEitr = typeof(Player).GetMethod("SetMaxEitr", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(float), typeof(bool) }, null);
        /// <summary>
        /// F7 health-test state. The player and ZNet captured at activation pin the test to one
        /// character in one world. The previous maxima are restored on disable. The three
        /// fill-pending flags make each stat fill exactly once, after its new cap has actually
        /// taken effect.
        /// </summary>
        private Player healthTestPlayer; private ZNet healthTestWorld; private float previousMaxHealth; private float previousMaxStamina; private float previousMaxEitr; private bool initialHealthFillPending;
        private bool initialStaminaFillPending; private bool initialEitrFillPending;
        private bool healthTestActive; private float nextHealthRefresh; private float nextHealthDiagnostic;
        /// <summary>
        /// One Harmony instance carries all three stat prefixes, so a single UnpatchSelf in
        /// OnDestroy removes them together. The per-patch flags only choose the refresh interval in
        /// UpdateHealthTest.
        /// </summary>
        private HarmonyLib.Harmony hpTestHarmony; internal static ConfigEntry<bool> CombatTailwind; private bool hpTestPatchInstalled; private bool staminaTestPatchInstalled;
        private bool eitrTestPatchInstalled;
        private GameObject localTestBoss;
        private JormungandrCombatDebugMenu combatDebugMenu;
        internal static ConfigEntry<bool> CombatDebugEnabled;
        internal static ConfigEntry<KeyCode> CombatDebugKey;
        /// <summary>
        /// DevelopmentPreview marks an F8 spawn, which saves under the preview_ file and is torn
        /// down once test actions are disabled. NaturalOrHorn covers horn spawns, resumed saves and
        /// co-op replicas.
        /// </summary>
        private enum EncounterOrigin { None, DevelopmentPreview, NaturalOrHorn }
        private EncounterOrigin encounterOrigin = EncounterOrigin.None;
        /// <summary>
        /// The ZNet the live boss belongs to. Update compares it with ZNet.instance each frame and
        /// removes the boss as soon as they differ.
        /// </summary>
        private ZNet testWorld;
        /// <summary>
        /// Null whenever no boss should be written. SaveEncounter returns early on null, which is
        /// how replicas and unloaded encounters are kept from saving.
        /// </summary>
        private string activeSavePath;
        /// <summary>
        /// AchtzaehneDone is appended right after the BrainState prefix when the completion flag is
        /// set, and TryLoadEncounter strips it from the end once every other tag is gone.
        /// nextEncounterSave throttles the periodic save in Update to once every 10 seconds.
        /// </summary>
        private const string AchtzaehneDone="_ACHTZAEHNE_DONE"; private float nextEncounterSave;
        /// <summary>
        /// BrainState prefix written for a horn-queued encounter and while spawn emergence runs.
        /// When the load remainder equals exactly this string, TryLoadEncounter starts emergence
        /// and skips the aggro and combat restores.
        /// </summary>
        private const string PendingEmergenceState="JOR_PENDING_FIRST_EMERGENCE_v31.22";
        /// <summary>
        /// True once the boss died or the world's respawn record carries a deadline. It blocks
        /// SaveEncounter, network capture, resuming, tracking and OnBossDeath re-entry.
        /// </summary>
        private bool encounterDead;
        /// <summary>
        /// Unscaled-time gate that limits replica creation to one attempt every 2 seconds.
        /// </summary>
        private float nextCoopReplicaAttempt;
        private OceanSighting oceanSighting;
        internal static ConfigEntry<KeyCode> HornShortcutKey;
        private ZNet sightingWorld;
        internal JormungandrWorldBoss CreateCoopReplica(JormungandrCoopProtocol.Frame frame) {
            if (!JormungandrNetworkSession.IsReplica || localTestBoss != null || Player.m_localPlayer == null)
                return ActiveBoss;
            if (Time.unscaledTime < nextCoopReplicaAttempt)
                return null;

            // The timestamp is moved forward before the attempt, so a failed import or
            // initialisation also waits the full 2 seconds before retrying.
            nextCoopReplicaAttempt = Time.unscaledTime + 2.0f;
            if (!OceanSighting.ImportCoopHome(frame.Home))
                return null;

            localTestBoss = new GameObject("Jormungandr_COOP_REPLICA"); localTestBoss.transform.SetPositionAndRotation(frame.Root, Quaternion.LookRotation(frame.Heading, Vector3.up));
            JormungandrWorldBoss boss=localTestBoss.AddComponent<JormungandrWorldBoss>(); 
            bool haveCourse = JormungandrCoopRuntime.TryReplicaCourse(frame, out EncounterSnapshot course);
            Vector3 spawnPos, spawnFwd;
            // With a checkpoint course the boss resumes that course. Otherwise the &&
            // short-circuits, so Initialize runs only if a sea spawn was found near the frame
            // root.
            bool started = haveCourse ? boss.InitializeFromCheckpoint(frame.Maximum, course) : OceanSighting.TryChooseSeaSpawn(frame.Root, out spawnPos, out spawnFwd) && boss.Initialize(frame.Maximum, spawnPos, spawnFwd);
            // SetActive(false) before Destroy stops the half-initialised boss from updating for
            // the rest of the frame, because Unity defers the actual destruction until the end of
            // the frame.
            if (!started) { localTestBoss.SetActive(false); UnityEngine.Object.Destroy(localTestBoss); localTestBoss=null; return null; }
            JormungandrDiagnostics.Event("NET_REPLICA_COURSE", "source=" + (haveCourse ? "encounter_checkpoint" : "world_home") + " center=" + boss.CombatArenaCenter.ToString());
            testWorld=ZNet.instance; encounterOrigin=EncounterOrigin.NaturalOrHorn; activeSavePath=null; encounterDead=frame.Dead;
            // Applied after the origin and dead flag are set, so the frame's health and state land
            // on a boss that the plugin already treats as its managed encounter.
            boss.ApplyCoopState(frame);
            JormungandrDiagnostics.Event("NET_REPLICA_CREATED","hp="+frame.Health.ToString()+" max="+frame.Maximum.ToString());
            return boss;
        }
        /// <summary>
        /// True whenever a reward record reads back successfully from RewardSavePath, which for a
        /// remote participant is the session's reward cache path.
        /// </summary>
        internal bool CoopPendingRewards { get { return EncounterPersistence.TryRead(RewardSavePath(), out _, out _); } }
        /// <summary>
        /// Only acts in replica mode. It destroys the local instance and resets origin, world and
        /// save path. The dead flag takes the argument, which defaults to true.
        /// </summary>
        internal void RemoveCoopReplica(bool dead=true) {
            if (!JormungandrNetworkSession.IsReplica) return;
            if (localTestBoss!=null) { localTestBoss.SetActive(false); UnityEngine.Object.Destroy(localTestBoss); } localTestBoss=null;
            activeSavePath=null;testWorld=null;encounterOrigin=EncounterOrigin.None;encounterDead=dead;
        }

        /// <summary>
        /// False until EnableDevelopmentTools is bound in Awake, and false whenever the master
        /// opt-in is off.
        /// </summary>
        internal static bool DevelopmentConfigured =>
            EnableDevelopmentTools?.Value ?? false;

        /// <summary>
        /// Counts the game as standalone-or-server when there is no ZNet yet or this session holds
        /// authority. The third argument to ClientDeveloperAllowed is always false here, so the
        /// result depends only on the opt-in and that authority check.
        /// </summary>
        internal static bool DevelopmentToolsEnabled
        {
            get
            {
                bool standaloneOrServer = ZNet.instance == null ||
                    JormungandrNetworkSession.HasSessionAuthority;
                return JormungandrAuthorityRules.ClientDeveloperAllowed(
                    DevelopmentConfigured,
                    standaloneOrServer,
                    false);
            }
        }

        /// <summary>
        /// Test shortcuts need both the development gate and the separate EnableLocalVisualTest
        /// switch.
        /// </summary>
        internal static bool TestActionsEnabled =>
            DevelopmentToolsEnabled && (EnableLocalVisualTest?.Value ?? false);


        /// <summary>
        /// Reports a cap only while the F7 test is active for exactly this player in the same ZNet
        /// session that started it. The configured value is clamped to 100..20000, so 50 becomes
        /// 100 and 50000 becomes 20000.
        /// </summary>
        internal static bool TryGetTemporaryEitrCap(Player player, out float cap)
        {
            cap = 0f;
            var plugin = Instance;
            if (plugin == null || !plugin.healthTestActive || player == null ||
                plugin.healthTestPlayer != player || plugin.healthTestWorld == null ||
                plugin.healthTestWorld != ZNet.instance || TestMaxEitr == null) return false;
            cap = Mathf.Clamp(TestMaxEitr.Value, 100f, 20000f);
            return true;
        }

        /// <summary>
        /// Harmony prefix on SetMaxEitr. __instance is the patched player and __0 is the first
        /// argument, taken by ref. Overwriting __0 makes any game recalculation of the maximum land
        /// on the test cap while the test is active. The void return lets the original method still
        /// run.
        /// </summary>
        private static void GuardTestMaxEitr(Player __instance, ref float __0)
        {
            if (TryGetTemporaryEitrCap(__instance, out float cap)) __0 = cap;
        }

        internal static bool TryGetTemporaryStaminaCap(Player player, out float cap)
        {
            cap = 0f;
            var plugin = Instance;
            if (plugin == null || !plugin.healthTestActive || player == null ||
                plugin.healthTestPlayer != player || plugin.healthTestWorld == null ||
                plugin.healthTestWorld != ZNet.instance || TestMaxStamina == null) return false;
            cap = Mathf.Clamp(TestMaxStamina.Value, 100f, 20000f);
            return true;
        }

        /// <summary>
        /// Same rules as the stamina and Eitr lookups, but with a wider clamp: 100..100000, so a
        /// configured 250000 yields 100000.
        /// </summary>
        internal static bool TryGetTemporaryHealthCap(Player player, out float cap)
        {
            cap = 0f;
            var plugin = Instance;
            if (plugin == null || !plugin.healthTestActive || player == null ||
                plugin.healthTestPlayer != player || plugin.healthTestWorld == null ||
                plugin.healthTestWorld != ZNet.instance || TestMaxHealth == null) return false;
            cap = Mathf.Clamp(TestMaxHealth.Value, 100f, 100000f);
            return true;
        }

        private static void GuardTestMaxHealth(Player __instance, ref float __0)
        {
            if (TryGetTemporaryHealthCap(__instance, out float cap)) __0 = cap;
        }

        private static void GuardTestMaxStamina(Player __instance, ref float __0)
        {
            if (TryGetTemporaryStaminaCap(__instance, out float cap)) __0 = cap;
        }

        /// <summary>
        /// Installs the three F7 prefixes once; a second call returns immediately because
        /// hpTestHarmony is already set. Each patch has its own try block, so a missing or failing
        /// method leaves the others installed. It is called only from Awake when development tools
        /// are enabled at startup.
        /// </summary>
        private void InstallHealthTestGuard()
        {
            if (hpTestHarmony != null) return;
            hpTestHarmony = new HarmonyLib.Harmony(Id + ".f7healthguard");
            try
            {
                // AccessTools.Method returns null rather than throwing when no method matches,
                // which is what the null branch handles. In that case the periodic refresh in
                // UpdateHealthTest alone keeps the cap.
                MethodInfo setHealth = HarmonyLib.AccessTools.Method(
                    typeof(Player), "SetMaxHealth", new[] { typeof(float), typeof(bool) });
                if (setHealth == null) Logger.LogWarning("F7 HP guard: Player.SetMaxHealth(float,bool) not found; fallback refresh only");
                else
                {
                    hpTestHarmony.Patch(setHealth, prefix: new HarmonyLib.HarmonyMethod(
                        typeof(Plugin), nameof(GuardTestMaxHealth)));
                    // The flag is set only after Patch returns, so an exception inside Patch
                    // leaves it false and the refresh stays on the fast 0.1-second interval.
                    hpTestPatchInstalled = true;
                    Logger.LogInfo("F7 health-cap guard installed.");
                }
            }
            catch (Exception ex) { Logger.LogWarning("F7 health guard unavailable: " + ex.Message); }

            try
            {
                MethodInfo setStamina = HarmonyLib.AccessTools.Method(
                    typeof(Player), "SetMaxStamina", new[] { typeof(float), typeof(bool) });
                if (setStamina == null) Logger.LogWarning("F7 stamina guard: Player.SetMaxStamina(float,bool) not found; fallback refresh only");
                else
                {
                    hpTestHarmony.Patch(setStamina, prefix: new HarmonyLib.HarmonyMethod(
                        typeof(Plugin), nameof(GuardTestMaxStamina)));
                    staminaTestPatchInstalled = true;
                    Logger.LogInfo("F7 stamina-cap guard installed.");
                }
            }
            catch (Exception ex) { Logger.LogWarning("F7 stamina guard unavailable: " + ex.Message); }
            try
            {
                if (SetTestMaxEitr == null) Logger.LogWarning("F7 Eitr guard: Player.SetMaxEitr(float,bool) not found");
                else
                {
                    hpTestHarmony.Patch(SetTestMaxEitr, prefix: new HarmonyLib.HarmonyMethod(
                        typeof(Plugin), nameof(GuardTestMaxEitr)));
                    eitrTestPatchInstalled = true;
                    Logger.LogInfo("F7 Eitr-cap guard installed.");
                }
            }
            catch (Exception ex) { Logger.LogWarning("F7 Eitr guard unavailable: " + ex.Message); }
        }

        /// <summary>
        /// Looks the component up on every access and yields null when no boss GameObject exists.
        /// </summary>
        internal JormungandrWorldBoss ActiveBoss => localTestBoss != null ? localTestBoss.GetComponent<JormungandrWorldBoss>() : null;
        internal bool RegularEncounter => encounterOrigin==EncounterOrigin.NaturalOrHorn;
        internal void LogSighting(string message) { Logger.LogInfo(message); }
        internal bool HasActiveNewBoss => localTestBoss!=null && localTestBoss.GetComponent<JormungandrWorldBoss>()!=null;
        /// <summary>
        /// Returns null outside a world and the session cache path for a remote participant.
        /// Otherwise it returns a file under the BepInEx config folder named by the world UID,
        /// formatted with the invariant culture: world UID 42 gives encounter_42.txt, or
        /// preview_42.txt for an F8 preview. The folder is created on every call.
        /// </summary>
        private string WorldSavePath(bool developmentPreview=false)
        { if(ZNet.instance==null)return null; if(JormungandrNetworkSession.RemoteParticipant) return JormungandrNetworkSession.CachePath(false); string uid=ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture); string d=Path.Combine(BepInEx.Paths.ConfigPath,"JormungandrWorldSerpent"); Directory.CreateDirectory(d); return Path.Combine(d,(developmentPreview?"preview_":"encounter_")+uid+".txt"); }
        /// <summary>
        /// Saves only for the boss this plugin manages. The immediate network push happens only
        /// when the save succeeded and this session is the remote controller.
        /// </summary>
        internal void SaveAchtzaehneCompletion(JormungandrWorldBoss boss)
        { if(!IsManagedLocalBoss(boss))return; if(SaveEncounter()&&JormungandrNetworkSession.RemoteController)JormungandrNetworkSession.PushNow(); }
        internal void SaveResourceProgress(JormungandrWorldBoss boss)
        { if(!IsManagedLocalBoss(boss))return; SaveEncounter(); }
        /// <summary>
        /// Position uses the live transform while an ordered swim checkpoint exists or Achtzaehne
        /// is active, and the saved head position otherwise. BrainState is the prefix, the
        /// completion marker, then each subsystem's tagged section in a fixed order, with the
        /// resume sections added last when this session is the remote controller. Null Combat
        /// sections concatenate as empty strings. The party count is 0 unless the party is locked.
        /// </summary>
        private EncounterSnapshot CaptureEncounterSnapshot(JormungandrWorldBoss boss)
        { string ordered=boss.StableSwimCheckpoint; return new EncounterSnapshot{Position=ordered.Length>0||boss.Combat?.AchtzaehneActive==true?boss.transform.position:boss.SavedHeadPosition,Forward=boss.SavedHeadForward,Health=boss.SharedHealth.Current,Maximum=boss.SharedHealth.Maximum,Aggro=boss.Aggro,BrainState=(boss.SpawnEmergenceActive?PendingEmergenceState:"JOR_v31_34_UNIFIED_LOOP")+(boss.SharedHealth.AchtzaehneCompleted?AchtzaehneDone:"")+boss.ScaleVeinState+boss.Combat?.FeedingState+boss.Combat?.StaggerState+FormatFinaleCrest(boss.Combat?.FinaleCrestHealth)+boss.ArmorState+boss.Combat?.HatredState+boss.Emotes.Encode()+BossBalance.PartyState(boss.SharedHealth.PartyLocked?boss.SharedHealth.PartyPlayers:0)+boss.PatrolCheckpointState+ordered+(JormungandrNetworkSession.RemoteController?boss.Combat?.CaptureBreachResume()+boss.Combat?.CaptureSpecial()+boss.Combat?.CaptureRegular():"")}; }
        internal bool NetworkEncounterDead => encounterDead;
        /// <summary>
        /// Builds the checkpoint string for network transfer, returning "" when the encounter is
        /// dead, when nothing can be captured, or when a required resume tag is missing. When the
        /// full string exceeds limit (default 12000 chars), optional sections are dropped in a
        /// fixed order and the string is rebuilt each time. For the SPECIAL456 and BREACH455
        /// sections, REGULAR457 goes first, then that section itself unless required. The motion
        /// handover is appended only if the result still fits. A final pass drops REGULAR457 unless
        /// requireRegular is set.
        /// </summary>
        internal string CaptureNetworkEncounter(int limit=12000,bool requireBreach=false,bool requireSpecial=false,bool requireRegular=false)
        { var boss=ActiveBoss; if(encounterDead)return ""; EncounterSnapshot s; if(boss?.SharedHealth!=null&&!boss.SharedHealth.Dead)s=CaptureEncounterSnapshot(boss); else if(!EncounterPersistence.TryRead(JormungandrNetworkSession.CachePath(false),out s,out _))return ""; string state=s.BrainState; if(requireRegular&&!state.Contains("~REGULAR457="))return "";
            if(requireBreach&&!state.Contains("~BREACH455="))return ""; if(requireSpecial&&!state.Contains("~SPECIAL456="))return "";
            // AttachHome reads s, so after every extraction the trimmed state is written back to
            // s.BrainState before rebuilding. Without that write-back the old, longer string would
            // be measured again.
            if(state.Contains("~SPECIAL456=")) { string exactSpecial=JormungandrCoopRuntime.AttachHome(s); if(exactSpecial.Length<=limit)return exactSpecial; if(!requireRegular&&state.Contains("~REGULAR457=")) { JormungandrCombatController.ExtractRegular(ref state); s.BrainState=state; exactSpecial=JormungandrCoopRuntime.AttachHome(s); JormungandrDiagnostics.Event("NET_REGULAR_CAPTURE_FALLBACK","reason=priority_special_budget"); if(exactSpecial.Length<=limit)return exactSpecial; } if(requireSpecial)return ""; JormungandrCombatController.ExtractSpecial(ref state); s.BrainState=state; JormungandrDiagnostics.Event("NET_SPECIAL_CAPTURE_FALLBACK","reason=checkpoint_budget limit="+limit.ToString()); }
            if(state.Contains("~BREACH455=")) {
                string exactBreach=JormungandrCoopRuntime.AttachHome(s); if(exactBreach.Length<=limit)return exactBreach;
                if(!requireRegular&&state.Contains("~REGULAR457=")) { JormungandrCombatController.ExtractRegular(ref state); s.BrainState=state; exactBreach=JormungandrCoopRuntime.AttachHome(s); JormungandrDiagnostics.Event("NET_REGULAR_CAPTURE_FALLBACK","reason=priority_special_budget"); if(exactBreach.Length<=limit)return exactBreach; }
                if(requireBreach)return ""; JormungandrRageBreaches.ExtractResume(ref state); s.BrainState=state; JormungandrDiagnostics.Event("NET_BREACH_CAPTURE_FALLBACK","reason=checkpoint_budget limit="+limit.ToString()); }
            // The handover is tried on a copy. If the result would exceed the limit, s.BrainState
            // is reset to the string without the handover and the capture carries on.
            if(boss?.SharedHealth!=null&&!boss.SharedHealth.Dead) { string handover=boss.CaptureMotionHandover(); if(handover.Length>0) { s.BrainState=state+handover; string exact=JormungandrCoopRuntime.AttachHome(s); if(exact.Length<=limit)return exact; s.BrainState=state; JormungandrDiagnostics.Event("NET_MOTION_FALLBACK","reason=checkpoint_budget bytes="+exact.Length.ToString()+" limit="+limit.ToString()); } }
            // When requireRegular is set, an over-limit result returns "", because dropping the
            // regular section is not allowed.
            string homed=JormungandrCoopRuntime.AttachHome(s); if(homed.Length<=limit)return homed; if(requireRegular)return "";
            // The rebuilt string after this last drop is returned without a further length check.
            if(state.Contains("~REGULAR457=")) { JormungandrCombatController.ExtractRegular(ref state); s.BrainState=state; JormungandrDiagnostics.Event("NET_REGULAR_CAPTURE_FALLBACK","reason=checkpoint_budget"); homed=JormungandrCoopRuntime.AttachHome(s); }
            return homed;
        }
        internal void FlushNetworkEncounter()
        { SaveEncounter(); }
        /// <summary>
        /// Clearing the respawn fault and zeroing the reward throttle lets the next Update re-check
        /// pending rewards immediately under the accepted dead state.
        /// </summary>
        internal void AcceptNetworkEncounter(bool dead)
        { encounterDead=dead; respawnStoreFault=false; nextPendingDeathRead=0f; }
        /// <summary>
        /// SaveEncounter must run while localTestBoss and activeSavePath are still set, because it
        /// needs both. An active Ragnarok sequence is finished with true before the encounter
        /// fields are cleared.
        /// </summary>
        internal void SuspendNetworkEncounter()
        { if(localTestBoss!=null) { SaveEncounter(); localTestBoss.SetActive(false); UnityEngine.Object.Destroy(localTestBoss); localTestBoss=null; } if(JormungandrRagnarok.Active!=null)JormungandrRagnarok.Active.Finish(true); testWorld=null; encounterOrigin=EncounterOrigin.None; activeSavePath=null; }
        /// <summary>
        /// Writes nothing for replicas, without a boss or save path, after death, or when the boss
        /// is dead, and returns false in those cases. True means SaveAtomic completed. The Update
        /// unload and SaveAchtzaehneCompletion act only on true, and a failed write is logged
        /// rather than thrown.
        /// </summary>
        private bool SaveEncounter()
        { if(JormungandrNetworkSession.IsReplica||localTestBoss==null||string.IsNullOrEmpty(activeSavePath)||encounterDead) return false; JormungandrWorldBoss boss=localTestBoss.GetComponent<JormungandrWorldBoss>(); if(boss==null||boss.SharedHealth==null||boss.SharedHealth.Dead) return false; try { EncounterPersistence.SaveAtomic(activeSavePath,CaptureEncounterSnapshot(boss)); JormungandrDiagnostics.Event("SAVE","saved encounter hp="+boss.SharedHealth.Current.ToString("F2",CultureInfo.InvariantCulture)+" max="+boss.SharedHealth.Maximum.ToString("F2",CultureInfo.InvariantCulture)+" position="+boss.SavedHeadPosition.ToString()+" aggro="+boss.Aggro.ToString()); return true; }
            catch(Exception ex) { JormungandrDiagnostics.LogException("SAVE",ex); Logger.LogWarning("Jormungandr save failed: "+ex.Message); return false; } }
        private bool TryReadEncounter(out Vector3 position,out Vector3 forward,out float health)
        { return TryReadEncounter(out position,out forward,out health,out _,out _); }
        private bool TryReadEncounter(out Vector3 position,out Vector3 forward,out float health,out float maximum,out bool wasAggro)
        { return TryReadEncounter(out position,out forward,out health,out maximum,out wasAggro,out _); }
        /// <summary>
        /// All outputs get neutral defaults before the read, so callers see zero vectors, zero
        /// health and an empty state on false. If the record came from a path other than
        /// activeSavePath, that path is logged as a warning.
        /// </summary>
        private bool TryReadEncounter(out Vector3 position,out Vector3 forward,out float health,out float maximum,out bool wasAggro,out string brainState)
        { position=Vector3.zero;forward=Vector3.forward;health=maximum=0f;wasAggro=false;brainState="";if(!EncounterPersistence.TryRead(activeSavePath,out EncounterSnapshot s,out string loadedFrom))return false;position=s.Position;forward=s.Forward;health=s.Health;maximum=s.Maximum;wasAggro=s.Aggro;brainState=s.BrainState; if(loadedFrom!=activeSavePath)Logger.LogWarning("Jormungandr recovered encounter from "+loadedFrom); return true; }
        private const string FinaleCrestTag="~CREST=";
        /// <summary>
        /// Round-trip "R" formatting with the invariant culture keeps the exact floats: (250, 1000)
        /// becomes ~CREST=250,1000. A null value writes nothing.
        /// </summary>
        private static string FormatFinaleCrest((float, float)? health) { return health.HasValue ? FinaleCrestTag + health.Value.Item1.ToString("R",CultureInfo.InvariantCulture) + "," + health.Value.Item2.ToString("R",CultureInfo.InvariantCulture) : ""; }
        /// <summary>
        /// LastIndexOf takes everything after the tag to the end of the string, so the crest must
        /// be the last remaining section when this runs. The state is cut at the tag even when
        /// parsing then fails. One value is accepted when above 0, with the second defaulting to
        /// 1000: ~CREST=300 gives (300, 1000). Two values must both lie in 0..1000 and not both be
        /// 0: ~CREST=0,0 and ~CREST=1200,5 both give null.
        /// </summary>
        private static (float, float)? ExtractFinaleCrest(ref string state)
        {
            int index=state.LastIndexOf(FinaleCrestTag,StringComparison.Ordinal); if(index<0)return null;
            string[] parts=state.Substring(index+FinaleCrestTag.Length).Split(','); state=state.Substring(0,index);
            if(!TryReadCrestHealth(parts[0],out float current))return null;
            if(parts.Length==1)return current>0f?(current,1000f):((float, float)?)null;
            return parts.Length==2&&TryReadCrestHealth(parts[1],out float left)&&!(current==0f&&left==0f)?(current,left):((float, float)?)null;
        }
        /// <summary>
        /// Accepts only invariant-culture floats from 0 to 1000 inclusive.
        /// </summary>
        private static bool TryReadCrestHealth(string value,out float health) { return float.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out health) && health>=0f && health<=1000f; }
        /// <summary>
        /// The encounter is restored by peeling tagged sections off BrainState one by one. The
        /// remainder must end up as the bare prefix, optionally followed by AchtzaehneDone, because
        /// the EndsWith and equality checks below only match once every other tag is gone. The
        /// extraction order also matters for the crest: it is read after the hatred sequence is
        /// extracted but before that sequence is restored, because that restore takes crest.HasValue.
        /// </summary>
        private bool TryLoadEncounter(JormungandrWorldBoss boss)
        { if(boss==null||!TryReadEncounter(out Vector3 position,out Vector3 forward,out float health,out float maximum,out bool aggro,out string brainState))return false; string swimState=JormungandrWorldBoss.ExtractMotionHandover(ref brainState);
            string breachResume=JormungandrRageBreaches.ExtractResume(ref brainState);
            string specialResume=JormungandrCombatController.ExtractSpecial(ref brainState);
            string regularResume=JormungandrCombatController.ExtractRegular(ref brainState);
            // ZNet.instance and ZoneSystem.instance are dereferenced without checks, so this load
            // must run inside a loaded world.
            bool swimming=EncounterPatrolCheckpoint.TryExtract(ref brainState,ZNet.instance.GetWorldUID(),ZoneSystem.instance.m_waterLevel,out OceanPatrolLoop.Course course);
            bool swimStructural=EncounterPatrolCheckpoint.TryExtractSwim(ref brainState,out float savedSwimSeconds,out float savedSwimPhase);
            // The ordered swim resumes only for a non-aggro boss whose saved patrol course, swim
            // time and phase, and root position all agree. Any mismatch falls back to a normal
            // restore at the saved position.
            bool orderedSwimming=!aggro&&swimming&&swimStructural&&EncounterPatrolCheckpoint.MatchesSwimRoot(course,position,forward);
            int savedParty=BossBalance.ExtractParty(ref brainState);
            // RestoreEncounter returns the maximum it actually applied. That value, not the saved
            // one, scales the stagger restore below.
            float restoredMaximum=boss.RestoreEncounter(position,forward,health,maximum,orderedSwimming,savedSwimSeconds,savedSwimPhase);
            // The party lock is kept when the boss was aggro or had lost more than 0.01 HP. With a
            // maximum of 57400, health 57399.995 counts as untouched. ConfigureHatred runs before
            // the hatred sequence is restored, and the crest is peeled off between extracting and
            // restoring that sequence.
            boss.SharedHealth.RestoreParty(savedParty,aggro||health<maximum-0.01f); boss.RestoreArmor(JormungandrRuneSurfaces.ExtractArmor(ref brainState),false); boss.Emotes.Restore(JormungandrEmotes.Extract(ref brainState)); boss.Combat?.ConfigureHatred(); var hatredSequence=JormHatredSequence.Extract(ref brainState); (float, float)? crest=ExtractFinaleCrest(ref brainState); boss.Combat?.RestoreHatredSequence(hatredSequence,crest.HasValue); boss.Combat?.RestoreStagger(JormungandrCombatController.ExtractStagger(ref brainState),restoredMaximum); boss.Combat?.RestoreFeeding(JormungandrFeeding.Extract(ref brainState)); boss.RestoreScaleVeins(JormungandrScaleVeins.Extract(ref brainState)); JormungandrDiagnostics.Event("LOAD","encounter restored hp="+health.ToString("F2",CultureInfo.InvariantCulture)+" max="+maximum.ToString("F2",CultureInfo.InvariantCulture)+" aggro="+aggro.ToString()+" state="+brainState);
            // The completion marker is always stripped so the emergence check can match, but
            // completion is applied only when the SeaHatred emote is not set. The finale crest is
            // restored only for a boss that has not completed Achtzaehne.
            if(brainState.EndsWith(AchtzaehneDone,StringComparison.Ordinal)) { if(!boss.Emotes.SeaHatred)boss.SharedHealth.CompleteAchtzaehne(); brainState=brainState.Substring(0,brainState.Length-AchtzaehneDone.Length); } if(crest.HasValue&&!boss.SharedHealth.AchtzaehneCompleted)boss.Combat?.RestoreFinaleCrest(crest.Value);
            // An exact PendingEmergenceState remainder means the boss has never been loaded in 3D,
            // so it emerges and returns before any aggro or combat restore. Otherwise aggro, the
            // regular resume, the swim handover (only when a patrol course was read), the breach
            // resume and the special resume are applied in that order.
            if(brainState==PendingEmergenceState){ boss.BeginSpawnEmergence(); Logger.LogInfo("[Jormungandr/v31.22 EMERGENCE] Erstes 3D-Laden eines bisher virtuellen Bosses."); return true; } boss.RestoreAggro(aggro); boss.Combat?.RestoreRegular(regularResume); if(swimming) boss.RestoreMotionHandover(swimState,course); boss.Combat?.RestoreBreachResume(breachResume); boss.Combat?.RestoreSpecial(specialResume); return true; }
        // Local auto-load of an existing 3D encounter through SpawnPassiveEncounter.
        internal bool TryResumePersistedEncounter(Vector3 playerPosition)
        {
            // The respawn record is loaded first so that encounterDead and respawnStoreFault
            // reflect the current world.
            EnsureLocalRespawnState();
            // False means this path does not own the world's encounter. Once a record exists, the
            // method returns true even when nothing is spawned because the player is out of range.
            if(!IsLocalSingleplayer() || localTestBoss!=null || encounterDead || respawnStoreFault)return false;
            activeSavePath = WorldSavePath(false);
            if(!TryReadEncounter(out Vector3 p,out Vector3 f,out _,out _,out bool savedAggro))return false;
            // Distance is measured in the horizontal plane only, with a 650 m reach from the saved
            // position.
            Vector2 delta=new Vector2(playerPosition.x-p.x,playerPosition.z-p.z); bool nearby=delta.magnitude<=650f;
            // A far, aggro boss under a remote controller also counts as nearby when the player is
            // inside its saved patrol arena plus 150 m. The check is skipped when no patrol course
            // can be read.
            if(!nearby && savedAggro && JormungandrNetworkSession.RemoteController && EncounterPersistence.TryRead(activeSavePath,out EncounterSnapshot remoteSnapshot,out _)) { string remoteState=remoteSnapshot.BrainState; if(EncounterPatrolCheckpoint.TryExtract(ref remoteState,ZNet.instance.GetWorldUID(),ZoneSystem.instance.m_waterLevel,out OceanPatrolLoop.Course remoteCourse)) { Vector3 offset=playerPosition-remoteCourse.Center; offset.y=0f; float arena=JormCombatSwim.ArenaLimit(remoteCourse.Radius)+150f; nearby=offset.sqrMagnitude<=arena*arena; } }
            if(nearby)
            {
                string ownerState=""; if(EncounterPersistence.TryRead(activeSavePath,out EncounterSnapshot ownerSnapshot,out _)) ownerState=ownerSnapshot.BrainState;
                // An ordered swim needs both the swim timing and a patrol course whose root agrees
                // with the saved position and heading. Such a boss keeps its saved spot instead of
                // being re-resolved.
                bool orderedSwim=EncounterPatrolCheckpoint.TryExtractSwim(ref ownerState,out _,out _)&&EncounterPatrolCheckpoint.TryExtract(ref ownerState,ZNet.instance.GetWorldUID(),ZoneSystem.instance.m_waterLevel,out OceanPatrolLoop.Course ownerCourse)&&EncounterPatrolCheckpoint.MatchesSwimRoot(ownerCourse,p,f);
                // A passive, non-swimming boss still at the world home is re-checked against the
                // loaded terrain. If resolving fails, the method returns true without spawning, so
                // a later call can try again.
                if(!savedAggro && !orderedSwim && OceanSighting.IsWorldHomePosition(p))
                {
                    if(!LocalSeaSpawnGuard.TryResolve(p,f,true,out Vector3 resolvedPos,out Vector3 resolvedFwd,out string resolveNote))return true;
                    // A correction is written only when the position moves more than 0.1 m
                    // (squared distance above 0.01) or the heading turns by more than about 2.56
                    // degrees (dot below 0.999).
                    if((resolvedPos-p).sqrMagnitude>0.01f || Vector3.Dot(resolvedFwd.normalized,f.normalized)<0.999f)
                    {
                        // The snapshot is re-read and only Position and Forward are changed, so
                        // every other saved section is kept. The snapshot is saved before the
                        // world home; a failed home commit is only logged.
                        if(!EncounterPersistence.TryRead(activeSavePath,out EncounterSnapshot corrected,out _))return true;
                        corrected.Position=resolvedPos; corrected.Forward=resolvedFwd;
                        try { EncounterPersistence.SaveAtomic(activeSavePath,corrected); }
                        catch(Exception ex) { Logger.LogWarning("[Jormungandr/v31.18 LOADED] Snapshot-Korrektur: "+ex.Message); return true; }
                        if(!OceanSighting.CommitWorldHomeCorrection(resolvedPos,resolvedFwd)) Logger.LogWarning("[Jormungandr/v31.18 LOADED] Weltplatz-Korrektur nicht speicherbar; Snapshot wurde gesichert.");
                        p=resolvedPos; f=resolvedFwd;
                        Logger.LogInfo("[Jormungandr/v31.18 LOADED] "+resolveNote);
                    }
                }
                if(SpawnPassiveEncounter(p,f,true)!=null) Logger.LogInfo("[Jormungandr] Resumed saved natural encounter near the player.");
            }
            return true;
        }
        private ZNet respawnWorld;
        /// <summary>
        /// Unix-style deadline from the respawn record, with 0 meaning no cooldown. encounterDead
        /// is derived from it being above 0.
        /// </summary>
        private long localRespawnAt;
        /// <summary>
        /// Set when the respawn record cannot be read or written. It blocks resuming and horn
        /// summoning until the world changes or a network encounter is accepted.
        /// </summary>
        private bool respawnStoreFault;
        /// <summary>
        /// Time.time gate for ResumePendingReward, one check every 2 seconds.
        /// </summary>
        private float nextPendingDeathRead;

        /// <summary>
        /// Dereferences ZNet.instance, so it is only valid inside a world. The file name is
        /// respawn_ followed by the invariant world UID.
        /// </summary>
        private string RespawnPath=>Path.Combine(BepInEx.Paths.ConfigPath,"JormungandrWorldSerpent","respawn_"+ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture)+".txt");
        /// <summary>
        /// Runs only with session authority, and only once per ZNet instance. The deadline is
        /// stored as digits in BrainState; NumberStyles.None rejects signs and whitespace, so "-5"
        /// or " 12" count as invalid. A missing record with a leftover .bak or .tmp file is also
        /// treated as unreadable. Any such failure sets respawnStoreFault instead of guessing a
        /// state.
        /// </summary>
        private void EnsureLocalRespawnState()
        { if(!JormungandrNetworkSession.HasSessionAuthority||respawnWorld==ZNet.instance)return; respawnWorld=ZNet.instance; localRespawnAt=0L; respawnStoreFault=false; try { if(EncounterPersistence.TryRead(RespawnPath,out EncounterSnapshot snapshot,out _)) { if(!long.TryParse(snapshot.BrainState,NumberStyles.None,CultureInfo.InvariantCulture,out localRespawnAt)||!JormungandrRespawnState.ValidDeadline(localRespawnAt)) throw new InvalidDataException("Invalid respawn deadline"); encounterDead=localRespawnAt>0L; } else { if(File.Exists(RespawnPath)||File.Exists(RespawnPath+".bak")||File.Exists(RespawnPath+".tmp")) throw new InvalidDataException("Unreadable respawn record"); encounterDead=false; } } catch(Exception ex) { respawnStoreFault=true; JormungandrDiagnostics.LogException("RESPAWN_LOAD",ex); } }
        internal double RespawnRemainingSeconds {
            get {
                // The remote controller takes the session's value, so the local respawn file is
                // not consulted there.
                if(JormungandrNetworkSession.RemoteController) return JormungandrNetworkSession.RespawnRemainingSeconds;
                EnsureLocalRespawnState();
                return JormungandrRespawnState.Remaining(localRespawnAt, JormungandrRespawnState.UtcNow);
            }
        }
        /// <summary>
        /// The checks run in order and only the first failing reason is reported. Singleplayer
        /// comes first, then the respawn record, the cooldown, an active Ragnarok, and finally an
        /// existing tracked boss. An empty reason means the horn may create an encounter.
        /// </summary>
        internal bool CanCreateHornEncounter(out string reason)
        { reason=""; if(!IsLocalSingleplayer())reason="Nur Einzelspieler: Bitte starte einen lokalen Spielstand ohne Server."; else { EnsureLocalRespawnState(); if(respawnStoreFault)reason="Der gespeicherte Respawn-Zustand konnte nicht gelesen werden."; else if(RespawnRemainingSeconds>0d)reason="Jörmungandr kehrt erst in "+JormungandrRespawnState.Format(RespawnRemainingSeconds)+" zurück."; else if(JormungandrRagnarok.Active!=null)reason="Ragnarök ist noch aktiv. Ein neuer Boss kann danach gerufen werden."; else if(TryGetTrackedBossPosition(out _))reason="Jörmungandr befindet sich bereits in dieser Welt."; } return reason.Length==0; }
        /// <summary>
        /// Refuses when any encounter file, backup or temp copy already exists for a living
        /// encounter. The heading is flattened, with Vector3.forward as the fallback for a
        /// near-zero vector. The height is set to 1 m below water level. A local respawn record is
        /// deleted only when a deadline was set, and only outside the remote-controller role.
        /// </summary>
        internal bool QueueHornEncounter(Vector3 position,Vector3 forward)
        { if(!CanCreateHornEncounter(out _)||localTestBoss!=null)return false; string path=WorldSavePath(false); bool previousDead=encounterDead; try { if(!encounterDead&&(File.Exists(path)||File.Exists(path+".bak")||File.Exists(path+".tmp")))throw new InvalidDataException("An encounter record already exists"); int nearby; float maximum=GetSpawnMaximumHealth(position,out nearby); forward.y=0f; if(forward.sqrMagnitude<0.001f)forward=Vector3.forward; position.y=ZoneSystem.instance!=null?ZoneSystem.instance.m_waterLevel-1f:position.y; if(!JormungandrNetworkSession.RemoteController&& localRespawnAt>0L)EncounterPersistence.DeleteAll(RespawnPath);
            // The record starts at full health, not aggro, with the pending emergence state. The
            // first load of this record therefore begins emergence instead of restoring a fight.
            EncounterPersistence.SaveAtomic(path,new EncounterSnapshot{Position=position,Forward=forward.normalized,Health=maximum,Maximum=maximum,Aggro=false,BrainState=PendingEmergenceState});
            localRespawnAt=0L;activeSavePath=path;encounterDead=false;HeadScalePreview.Clear();
            JormungandrNetworkSession.PushNow();
            JormungandrDiagnostics.Event("HORN_ENCOUNTER_CREATED","hp="+maximum.ToString()+" position="+position.ToString()+" marker=true");
            // On any failure encounterDead returns to its prior value, so a failed queue leaves
            // the dead-or-alive state unchanged.
            return true; } catch(Exception ex) { encounterDead=previousDead; JormungandrDiagnostics.LogException("HORN_ENCOUNTER_CREATE",ex); return false; } }
        /// <summary>
        /// Under a remote controller the reset is requested from the session. Locally, the record
        /// is rewritten with the current time as its deadline instead of being deleted, which keeps
        /// the file readable for EnsureLocalRespawnState. Only the cooldown changes; a live boss or
        /// Ragnarok is untouched.
        /// </summary>
        internal string ResetRespawnCooldownForTest()
        { if(!TestActionsEnabled||!JormungandrNetworkSession.CanSimulate)return "Testfreigabe fehlt."; if(JormungandrNetworkSession.RemoteController)return JormungandrNetworkSession.RequestRespawnReset(); EnsureLocalRespawnState(); if(respawnStoreFault)return "Respawn-Datei fehlerhaft; bitte zuerst das Log prüfen."; if(RespawnRemainingSeconds<=0d)return "Kein Respawn-Cooldown aktiv."; try { long now=JormungandrRespawnState.UtcNow; EncounterPersistence.SaveAtomic(RespawnPath,new EncounterSnapshot{Position=Vector3.zero,Forward=Vector3.forward,Health=1f,Maximum=1f,BrainState=now.ToString(CultureInfo.InvariantCulture)}); localRespawnAt=now; JormungandrDiagnostics.Event("RESPAWN_DEBUG_RESET","scope=local deadline="+now.ToString()); return "Respawn-Cooldown zurückgesetzt. Laufender Boss und Ragnarök bleiben bestehen."; } catch(Exception ex) { JormungandrDiagnostics.LogException("RESPAWN_DEBUG_RESET",ex); return "Cooldown konnte nicht gespeichert werden; bitte das Log prüfen."; } }
        /// <summary>
        /// The remote controller keeps no local cooldown. The new deadline comes from AfterDeath
        /// applied to the previous one, and a failed write sets respawnStoreFault instead of
        /// throwing into the death handler.
        /// </summary>
        private void RecordDeathCooldown() { if(JormungandrNetworkSession.RemoteController)return; EnsureLocalRespawnState(); encounterDead=true; localRespawnAt=JormungandrRespawnState.AfterDeath(localRespawnAt,false,JormungandrRespawnState.UtcNow); try { EncounterPersistence.SaveAtomic(RespawnPath,new EncounterSnapshot{Position=Vector3.zero,Forward=Vector3.forward,Health=1f,Maximum=1f,BrainState=localRespawnAt.ToString(CultureInfo.InvariantCulture)}); JormungandrDiagnostics.Event("RESPAWN_STARTED","seconds=14400 deadline="+localRespawnAt.ToString()); } catch(Exception ex) { respawnStoreFault=true; JormungandrDiagnostics.LogException("RESPAWN_SAVE",ex); } }
        /// <summary>
        /// Sources are tried in priority order: the replica frame's first position, then a live
        /// local boss's head, then the saved record. A pending horn arrival hides the boss
        /// entirely. CanCreateHornEncounter relies on this to refuse a second boss.
        /// </summary>
        internal bool TryGetTrackedBossPosition(out Vector3 position)
        {
            position=Vector3.zero;
            EnsureLocalRespawnState();
            if(!JormungandrNetworkSession.CanParticipate||encounterDead)
                return false;

            if(JormungandrNetworkSession.IsReplica) {
                JormungandrCoopProtocol.Frame frame=JormungandrCoopRuntime.ReplicaFrame;
                if(frame!=null&&!frame.Dead) { position=frame.Positions[0]; return true; }
            }
            if(oceanSighting!=null&&oceanSighting.IsHornArrivalPending)
                return false;

            if(localTestBoss!=null) {
                JormungandrWorldBoss boss=localTestBoss.GetComponent<JormungandrWorldBoss>();
                if(boss!=null&&boss.SharedHealth!=null&&!boss.SharedHealth.Dead) {
                    position=boss.SavedHeadPosition;
                    return true;
                }
            }

            if(EncounterPersistence.TryRead(WorldSavePath(false),out EncounterSnapshot snapshot,out _)) {
                position=snapshot.Position;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only while a natural or horn boss in local singleplayer is still in its spawn
        /// emergence, and yields its head position.
        /// </summary>
        internal bool TryGetEmergingBossSurface(out Vector3 position) {
            position=Vector3.zero;
            if(!IsLocalSingleplayer()||localTestBoss==null||encounterOrigin!=EncounterOrigin.NaturalOrHorn)return false;
            JormungandrWorldBoss boss=localTestBoss.GetComponent<JormungandrWorldBoss>();
            if(boss==null||!boss.SpawnEmergenceActive)return false;
            position=boss.SavedHeadPosition;return true;
        }

        /// <summary>
        /// Reports the saved position only when no 3D instance exists and no horn arrival is
        /// pending, so callers can mark a boss that is currently unloaded.
        /// </summary>
        internal bool TryGetUnloadedBossPosition(out Vector3 position)
        {
            position = Vector3.zero;
            if (!IsLocalSingleplayer() || localTestBoss != null || encounterDead ||
                (oceanSighting != null && oceanSighting.IsHornArrivalPending)) return false;
            if (!EncounterPersistence.TryRead(WorldSavePath(false), out EncounterSnapshot snapshot, out _)) return false;
            position = snapshot.Position;
            return true;
        }
        /// <summary>
        /// Mirrors WorldSavePath: null outside a world, the session's reward cache for a remote
        /// participant, otherwise reward_ plus the invariant world UID in the plugin's config
        /// folder.
        /// </summary>
        private string RewardSavePath()
        {
            if (ZNet.instance == null)
                return null;
            if (JormungandrNetworkSession.RemoteParticipant)
                return JormungandrNetworkSession.CachePath(true);
            return Path.Combine(BepInEx.Paths.ConfigPath, "JormungandrWorldSerpent",
                "reward_" + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) + ".txt");
        }

        /// <summary>
        /// The reward data is encoded into BrainState by JormungandrLifecycleRules.Reward. The
        /// position is where ResumePendingReward later restarts the scene. The network push follows
        /// only a successful write, and failures return false instead of throwing.
        /// </summary>
        internal static bool SavePendingReward(string path, Vector3 position, string token, int issued, int scaleLoot, double sceneStart = 0.0)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                EncounterPersistence.SaveAtomic(path, new EncounterSnapshot
                {
                    Position = position,
                    Forward = Vector3.forward,
                    Health = 1f,
                    Maximum = 1f,
                    BrainState = JormungandrLifecycleRules.Reward(token, issued, scaleLoot, sceneStart)
                });
                JormungandrNetworkSession.PushNow();
                return true;
            }
            catch (Exception ex)
            {
                JormungandrDiagnostics.LogException("RAGNAROK_REWARD_SAVE", ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes the record with its companion files and pushes the change. Errors are only
        /// logged, so callers cannot tell whether the delete worked.
        /// </summary>
        internal static void ClearPendingReward(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            try
            {
                EncounterPersistence.DeleteAll(path);
                JormungandrNetworkSession.PushNow();
            }
            catch (Exception ex)
            {
                JormungandrDiagnostics.LogException("RAGNAROK_REWARD_CLEAR", ex);
            }
        }

        /// <summary>
        /// The throttle advances before any other check, so every outcome waits 2 seconds. A record
        /// with no scene start whose loot and heart are both complete is cleared. Any other decoded
        /// record restarts Ragnarok at the saved position once a local player exists. The Active
        /// check then keeps it from starting twice.
        /// </summary>
        private void ResumePendingReward()
        {
            if (Time.time < nextPendingDeathRead)
                return;
            nextPendingDeathRead = Time.time + 2f;
            if (!IsLocalSingleplayer() || localTestBoss != null || ZNetScene.instance == null
                || JormungandrRagnarok.Active != null)
                return;
            string path = RewardSavePath();
            if (!EncounterPersistence.TryRead(path, out EncounterSnapshot rewardSnapshot, out _))
                return;
            if (!JormungandrLifecycleRules.TryReward(rewardSnapshot.BrainState, out string token, out int issued,
                out int scaleLoot, out double rewardSceneStart))
                return;
            if (rewardSceneStart == 0.0 && JormungandrPolishRules.RewardComplete(scaleLoot, issued) &&
                JormungandrLifecycleRules.HeartComplete(issued)) {
                ClearPendingReward(path);
                return;
            }
            if (Player.m_localPlayer == null)
                return;
            JormungandrRagnarok.Begin(rewardSnapshot.Position, path, token, issued, false, scaleLoot,
                rewardSceneStart);
            JormungandrDiagnostics.Event("RAGNAROK_REWARD_RESUME", "issued=" + issued.ToString());
        }

        /// <summary>
        /// encounterDead is set before anything else, so a second Died event returns early and
        /// SaveEncounter can no longer rewrite the encounter record. The encounter file is deleted
        /// only when the boss prepared its death reward, so a failed preparation leaves the record
        /// on disk.
        /// </summary>
        private void OnBossDeath()
        {
            if (encounterDead)
                return;
            encounterDead = true;
            RecordDeathCooldown();
            Logger.LogInfo("[Jormungandr] Boss besiegt. Todessequenz gestartet.");
            string rewardPath = RewardSavePath();
            if (ActiveBoss != null && ActiveBoss.PrepareDeathReward(rewardPath)) {
                try {
                    EncounterPersistence.DeleteAll(activeSavePath);
                }
                catch (Exception ex) {
                    Logger.LogWarning("New boss death-save cleanup failed: " + ex.Message);
                }
            }
            JormungandrNetworkSession.PushNow();
        }

        /// <summary>
        /// EnableDevelopmentTools is bound before the first DevelopmentToolsEnabled read below,
        /// because that getter reads the entry and would otherwise see false.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            EnableDevelopmentTools = Config.Bind("Development", "EnableDevelopmentTools", false,
                "Master opt-in for development shortcuts, previews and test actions. Off also blocks old saved test settings. Restart after changes. Normal gameplay does not require this.");
            AllowDeveloperToolsInMultiplayer = Config.Bind("Development", "AllowDeveloperToolsInMultiplayer", false,
                "Retired setting. Multiplayer developer actions are unavailable in the final solo release.");
            JormungandrNetworkSession.Install();
            JormungandrDiagnostics.Configure(Config, Logger);
            JormungandrLocalization.Install(gameObject);
            // The F7 guards are installed only if development tools are enabled at startup.
            // Turning them on later leaves only the periodic refresh until a restart.
            JormungandrAudio.Install(Config, gameObject); if(DevelopmentToolsEnabled)InstallHealthTestGuard(); JormungandrClimbAnimation.InstallMotionGuard();
            SoloEncounterHealth = Config.Bind("Boss", "HealthSoloV1331", 57400f,
                "Base HP for the local singleplayer encounter.");
            // A stored value of exactly 47000 is rewritten to the default of 57400. Any other
            // custom value is left alone.
            if (SoloEncounterHealth.Value == 47000f) SoloEncounterHealth.Value = 57400f;
            CoopEncounterHealth = Config.Bind("Boss", "HealthTwoPlusV1331", 72000f,
                "Retired legacy setting; not used in the final solo release.");
            EnableCombatClimbing = Config.Bind("New Boss - Traversal", "EnableDorsalRidingV3129", true,
                "82-bone riding carrier with genuine collider support. Keep this enabled for boarding/riding.");
            SimpleClimbEnabled=Config.Bind("New Boss - Traversal","EnableFixedClimbAnchorsV3138",true,"Enable marked damaged-scale E-climbing points, scripted ascent and optional upward animation. No free climbing.");
            SimpleClimbSeconds=Config.Bind("New Boss - Traversal","FixedClimbDurationSecondsV3138",10f,"Fixed climb time at damaged-scale anchors in seconds (3..20); default 10 s.");
            // A stored value of 7 seconds is rewritten to the 10-second default. Other values are
            // kept as configured.
            if(Mathf.Approximately(SimpleClimbSeconds.Value,7f)) SimpleClimbSeconds.Value=10f;
            EnableDetailedSurfaceColliders=Config.Bind("New Boss - Traversal","EnableBlenderSurfaceDetailsV3136",true,"v31.37 fine source-fitted convex colliders on individual spikes, head details and tail plates. Keep existing config key for backwards compatibility. Disable to compare basic v31.34 body; applies on next boss spawn.");
            CombatCueVolume = Config.Bind("Boss Audio", "CombatCueVolume", 1.0f,
                "Volume of the spatial Jormungandr attack cues. Range 0 to 1.");
            NaturalSpawns = Config.Bind("Spawning", "NaturalSpawns", true,
                "Legacy setting, unused since V32.144. New encounters require Horn der Tiefe.");
            SpawnChance = Config.Bind("Spawning", "ChancePerCheck", 0.20f,
                "Chance per eligible check (0..1).");
            SpawnCheckSeconds = Config.Bind("Spawning", "CheckIntervalSeconds", 180f,
                "Time between encounter checks.");
            MinDistance = Config.Bind("Spawning", "MinDistanceFromWorldCenterV2", 1000f,
                "Minimum world-center distance for encounters.");
            HornShortcutKey = Config.Bind("Summoning", "HornShortcutKey", KeyCode.None,
                "Legacy setting, unused. Summon through the crafted horn.");
            ExperimentalSeatedRangedCombat = Config.Bind("Schlangenboot", "ExperimentalSeatedRangedCombat", true,
                "TEST: keep the seat during native bow/crossbow attack input. Disable if it conflicts with other input mods.");
            VesselSpitKey = Config.Bind("Schlangenboot", "SpuckangriffTaste", KeyCode.G,
                "Spuckangriff vom Steuerplatz. KeyCode.None deaktiviert die Taste.");
            HornCooldown = Config.Bind("Summoning", "HornCooldownSeconds", 1800f,
                "Legacy setting, unused since V32.144. Death cooldown is four real hours per world.");
            TestMaxHealth = Config.Bind("Development - Health Test", "MaximumHealth", 10000f,
                "Temporary local singleplayer test HP cap, 100..100000. Damage still applies.");
            TestMaxStamina = Config.Bind("Development - Health Test", "MaximumStamina", 3000f,
                "Temporary local F7 maximum stamina, 100..20000. Filled once on activation; stamina use still applies.");
            TestMaxEitr = Config.Bind("Development - Health Test", "MaximumEitr", 3000f,
                "Temporary local F7 maximum Eitr, 100..20000. Filled once on activation; spell costs still apply.");
            TestHealthToggleKey = Config.Bind("Development - Health Test", "ToggleKey", KeyCode.F7,
                "F7 toggles temporary high maximum HP, stamina and Eitr in a local singleplayer world.");
            DebugHitDamage = Config.Bind("Development", "SimulatedHitDamage", 1000f,
                "Damage per F9 diagnostic hit; not real weapon damage.");
            SpawnTestKey = Config.Bind("Development", "SpawnTestKey", KeyCode.F8,
                "Local new-boss spawn shortcut.");
            HitTestKey = Config.Bind("Development", "HitTestKey", KeyCode.F9,
                "Local singleplayer diagnostic hit on the active serpent (F8, natural or horn). Requires EnableLocalVisualTest.");
            DespawnTestKey = Config.Bind("Development", "DespawnTestKey", KeyCode.F10,
                "Development only: instantly remove the active local serpent AND its saved encounter without retired loot or abilities. Requires EnableLocalVisualTest.");
            EnableLocalVisualTest = Config.Bind("Development", "EnableLocalVisualTest", false,
                "Enable the physical 82-bone F8 boss in local singleplayer only. Development use only.");
            CombatDebugEnabled = Config.Bind("Development - Combat Controller", "EnableF6Menu", false,
                "Local singleplayer animation laboratory, physics status and manual motion tests. Closing F6 keeps animations running.");
            CombatDebugKey = Config.Bind("Development - Combat Controller", "MenuKey", KeyCode.F6,
                "Toggle the local combat controller test menu.");
            // Kept in a field so OnDestroy can call its Shutdown.
            combatDebugMenu = gameObject.AddComponent<JormungandrCombatDebugMenu>();
            JormungandrDiagnosticMenu.Install(Config, gameObject);
            JormungandrWorldForge.Install();
            JormungandrEmergencyRaft.Install();
            JormungandrWeaponTest.Install(Config); JormPolishGlyph.Install();
            JormungandrArmorPreview.Install(); gameObject.AddComponent<JormungandrArmorPreview>();
            JormungandrSummonHorn.Install(); JormungandrStormHorn.Install(); JormungandrHateContent.Install(); gameObject.AddComponent<JormungandrItemQualityOfLife>();
            JormungandrRagnarokContent.Install();
            JormungandrWanderer.Install(); JormungandrPoseBuffer.InstallTest();
            CombatTailwind = Config.Bind("Boss", "CombatTailwind", true,
                "Full tailwind for the locally steered ship during an active Jormungandr fight.");
            JormungandrCombatSailing.Install(); JormungandrArena.Install();
            JormungandrEmotes.Install(); JormungandrBoardingHook.Install();
            Logger.LogInfo("[Jormungandr/v32.10] Summon horn active. Retired boss systems are not part of this build.");
            JormungandrDiagnostics.Event("INIT", "baseline=v31.34 surfaceDetails=v32.10 targeting=12+All+Self controller=reservations-only skills=disabled diagnostics="+Version);
            Logger.LogInfo("Jormungandr " + Version + " / " + BuildLabel + " loaded — FINAL SINGLEPLAYER ONLY. No multiplayer support. Development tools=" + DevelopmentToolsEnabled + "; diagnostic capture=" + JormungandrDiagnostics.Enabled + ".");
        }

        /// <summary>
        /// Every "singleplayer only" check in this class goes through the session's CanSimulate.
        /// </summary>
        private bool IsLocalSingleplayer() { return JormungandrNetworkSession.CanSimulate; }

        /// <summary>
        /// Counts living, active players within 250 m (squared distance 62500) and falls back to
        /// the local player, then to 1, in the count returned through nearbyPlayers. The health
        /// itself always uses ForPlayers with 1 and a base taken from the session's solo value
        /// under a remote controller, otherwise the config or 57400 before Awake. A configured
        /// 60000 therefore yields ForPlayers(60000, 1) whatever the count.
        /// </summary>
        internal static float GetSpawnMaximumHealth(Vector3 spawnPosition, out int nearbyPlayers)
        {
            nearbyPlayers = 0;
            foreach (Player player in UnityEngine.Object.FindObjectsOfType<Player>())
            {
                if (player == null || !player.gameObject.activeInHierarchy || player.GetHealth() <= 0f)
                    continue;
                if ((player.transform.position - spawnPosition).sqrMagnitude <= 250f * 250f)
                    nearbyPlayers++;
            }
            Player local = Player.m_localPlayer;
            if (nearbyPlayers == 0 && local != null && local.GetHealth() > 0f &&
                (local.transform.position - spawnPosition).sqrMagnitude <= 250f * 250f)
                nearbyPlayers = 1;
            if (nearbyPlayers == 0)
                nearbyPlayers = 1; // Restored singleplayer encounters must retain the solo boss tier.
            return BossBalance.ForPlayers(
                JormungandrNetworkSession.RemoteController ? JormungandrNetworkSession.SoloHealth : (SoloEncounterHealth != null ? SoloEncounterHealth.Value : 57400f),
                1
            );
        }

        /// <summary>
        /// The flags are cleared first, so the Harmony prefixes stop enforcing caps before the old
        /// maxima are written back. The restore happens only when the same player is still local in
        /// the same world; otherwise the references are simply dropped.
        /// </summary>
        private void DisableHealthTest()
        {
            if (!healthTestActive) return;
            healthTestActive = false;
            initialHealthFillPending = false;
            initialStaminaFillPending = false;
            initialEitrFillPending = false;
            if (healthTestPlayer != null && Player.m_localPlayer == healthTestPlayer && ZNet.instance != null && ZNet.instance == healthTestWorld)
            {
                healthTestPlayer.SetMaxHealth(previousMaxHealth, false);
                healthTestPlayer.SetMaxStamina(previousMaxStamina, false);
                SetTestMaxEitr?.Invoke(healthTestPlayer, new object[] { previousMaxEitr, false });
                Logger.LogInfo($"F7 OFF: HP max={healthTestPlayer.GetMaxHealth():F0} | stamina max={healthTestPlayer.GetMaxStamina():F0} | Eitr max={healthTestPlayer.GetMaxEitr():F0}");
            }
            healthTestPlayer = null;
            healthTestWorld = null;
        }

        /// <summary>
        /// Stops an active test when singleplayer, the player, the world or the test gate changes.
        /// F7 toggles the test, but while a damage run is going it stops the run and keeps the cap.
        /// The caps are then re-applied on a timer, and each stat is filled once.
        /// </summary>
        private void UpdateHealthTest()
        {
            if (healthTestActive)
            {
                if (!IsLocalSingleplayer() || Player.m_localPlayer != healthTestPlayer || ZNet.instance != healthTestWorld || !TestActionsEnabled) DisableHealthTest();
            }
            if (!TestActionsEnabled || !LocalShortcutGuard.CanUseShortcuts()) return;
            if (Input.GetKeyDown(TestHealthToggleKey.Value))
            {
                if (JormungandrDamageRun.Running) { JormungandrDamageRun.Stop("F7_cancel_cap_retained"); return; }
                if (healthTestActive) DisableHealthTest();
                else if (IsLocalSingleplayer())
                {
                    healthTestPlayer = Player.m_localPlayer;
                    healthTestWorld = ZNet.instance;
                    previousMaxHealth = healthTestPlayer.GetMaxHealth();
                    previousMaxStamina = healthTestPlayer.GetMaxStamina();
                    previousMaxEitr = healthTestPlayer.GetMaxEitr();
                    healthTestActive = true;
                    nextHealthRefresh = 0f;
                    initialHealthFillPending = true; initialStaminaFillPending = true; initialEitrFillPending = true;
                    Logger.LogInfo($"F7 ON: HP max={Mathf.Clamp(TestMaxHealth.Value, 100f, 100000f):F0} | stamina max={Mathf.Clamp(TestMaxStamina.Value, 100f, 20000f):F0} | Eitr max={Mathf.Clamp(TestMaxEitr.Value, 100f, 20000f):F0} | separate old combat damage is disabled");
                }
                else Logger.LogWarning("F7 health test requires local singleplayer.");
            }
            if (healthTestActive && Time.time >= nextHealthRefresh)
            {
                // The refresh runs every 0.5 s when all three prefixes are installed and every 0.1
                // s otherwise, so the refresh holds the cap more tightly when a guard is missing.
                nextHealthRefresh = Time.time + ((hpTestPatchInstalled && staminaTestPatchInstalled && eitrTestPatchInstalled) ? 0.5f : 0.1f);
                float max = Mathf.Clamp(TestMaxHealth.Value, 100f, 100000f);
                float maxStamina = Mathf.Clamp(TestMaxStamina.Value, 100f, 20000f);
                float maxEitr = Mathf.Clamp(TestMaxEitr.Value, 100f, 20000f);
                healthTestPlayer.SetMaxHealth(max, false);
                healthTestPlayer.SetMaxStamina(maxStamina, false);
                SetTestMaxEitr?.Invoke(healthTestPlayer, new object[] { maxEitr, false });
                // Filling waits until the game reports the new maximum within 1 point. With a cap
                // of 10000, a reported maximum of 9999.5 triggers the fill, while 8000 keeps
                // waiting.
                if (initialHealthFillPending && healthTestPlayer.GetMaxHealth() >= max - 1f)
                {
                    healthTestPlayer.SetHealth(max);
                    initialHealthFillPending = false;
                    Logger.LogInfo($"F7 HP initialized: current={healthTestPlayer.GetHealth():F0} max={healthTestPlayer.GetMaxHealth():F0}");
                }
                if (initialStaminaFillPending && healthTestPlayer.GetMaxStamina() >= maxStamina - 1f)
                {
                    // Adds only the missing amount; Mathf.Max keeps the addition from going
                    // negative when stamina is already above the cap.
                    healthTestPlayer.AddStamina(Mathf.Max(0f, maxStamina - healthTestPlayer.GetStamina()));
                    initialStaminaFillPending = false;
                    Logger.LogInfo($"F7 stamina initialized: current={healthTestPlayer.GetStamina():F0} max={healthTestPlayer.GetMaxStamina():F0} | Eitr {healthTestPlayer.GetEitr():F0}/{healthTestPlayer.GetMaxEitr():F0}");
                }
                if (initialEitrFillPending && healthTestPlayer.GetMaxEitr() >= maxEitr - 1f)
                {
                    healthTestPlayer.AddEitr(Mathf.Max(0f, maxEitr - healthTestPlayer.GetEitr()));
                    initialEitrFillPending = false;
                    Logger.LogInfo($"F7 Eitr initialized: current={healthTestPlayer.GetEitr():F0} max={healthTestPlayer.GetMaxEitr():F0}");
                }
                // The status line is logged at most every 5 seconds while the test runs.
                if (Time.time >= nextHealthDiagnostic)
                {
                    nextHealthDiagnostic = Time.time + 5f;
                    Logger.LogInfo($"F7 status: HP {healthTestPlayer.GetHealth():F0}/{healthTestPlayer.GetMaxHealth():F0} | stamina {healthTestPlayer.GetStamina():F0}/{healthTestPlayer.GetMaxStamina():F0} | Eitr {healthTestPlayer.GetEitr():F0}/{healthTestPlayer.GetMaxEitr():F0}");
                }
            }
        }

        /// <summary>
        /// Keeps at most one sighting component, tied to the world it was made in. It is destroyed
        /// when the game leaves local singleplayer, loses the local player or changes world, and is
        /// recreated on its own GameObject once those conditions hold again.
        /// </summary>
        private bool EnsureOceanSighting()
        {
            bool local=IsLocalSingleplayer()&&Player.m_localPlayer!=null;
            if(oceanSighting!=null&&(!local||sightingWorld!=ZNet.instance)) { oceanSighting.enabled=false; UnityEngine.Object.Destroy(oceanSighting.gameObject); oceanSighting=null; sightingWorld=null; }
            if(!local)return false;
            if(oceanSighting==null) { sightingWorld=ZNet.instance; GameObject go=new GameObject("Jormungandr_OceanSighting_LOCAL"); oceanSighting=go.AddComponent<OceanSighting>(); Logger.LogInfo("HORN_SIGHTING_READY: remoteController="+JormungandrNetworkSession.RemoteController.ToString()); }
            return oceanSighting != null;
        }
        /// <summary>
        /// A replica hands the horn to the session first. Otherwise the call needs a local
        /// sighting; RequestHorn's result is returned and logged when it started a call.
        /// </summary>
        internal bool TryUseCraftedHorn() {
            if(JormungandrCoopRuntime.ForwardHorn()) {
                Logger.LogInfo("HORN_ROUTE: replica forwarded to boss server.");
                return true;
            }
            if (!EnsureOceanSighting()) {
                SpawnFeedback.Failed("HORN DER TIEFE", "Die automatische Verbindung zum Boss-Server ist noch nicht bereit.");
                return false;
            }
            bool active = oceanSighting.RequestHorn();
            if (active) Logger.LogInfo("Horn der Tiefe: Ruf gestartet.");
            return active;
        }

        private void OnGUI()
        {
            // The using scope ends the UI scale after drawing, including when a draw throws.
            using (JormUiScale.Scope uiScale = JormUiScale.Begin())
            {
                DrawScaledGui();
            }
        }

        private void DrawScaledGui()
        {
            SpawnFeedback.Draw();
            JormungandrChronicleRelics.Draw();
            JormungandrArena.DrawSeal();
        }

        /// <summary>
        /// Runs after all Update calls so the arena seal is enforced on the frame's final
        /// positions.
        /// </summary>
        private void LateUpdate() { JormungandrArena.EnforceSeal(); }
        private static readonly Dictionary<string,float> subsystemErrorAt=new Dictionary<string,float>();
        /// <summary>
        /// Exceptions are caught per subsystem name and logged at most once every 10 unscaled
        /// seconds for each name. A repeating error therefore cannot flood the log or stop the rest
        /// of Update.
        /// </summary>
        private static void TickIsolated(string name,Action tick)
        { try { tick(); } catch(Exception ex) { float next; if(!subsystemErrorAt.TryGetValue(name,out next) || Time.unscaledTime>=next) { subsystemErrorAt[name]=Time.unscaledTime+10f; Instance?.Logger.LogError("Jormungandr subsystem "+name+": "+ex); JormungandrDiagnostics.LogException(name,ex); } } }

        /// <summary>
        /// Network, co-op and arena ticks run before anything reads boss state. The respawn state
        /// is loaded before diagnostics and rewards run. The calls not wrapped in TickIsolated
        /// propagate their exceptions and end Update for that frame.
        /// </summary>
        private void Update()
        {
            TickIsolated("NETWORK_TICK",JormungandrNetworkSession.Tick);
            TickIsolated("COOP_TICK",JormungandrCoopRuntime.Tick);
            TickIsolated("ARENA_TICK",JormungandrArena.Tick);
            EnsureLocalRespawnState();
            TickIsolated("DIAGNOSTICS_TICK",()=>JormungandrDiagnostics.Tick(localTestBoss));
            TickIsolated("REWARD_TICK",ResumePendingReward);
            JormungandrEmotes.Tick();
            JormungandrChronicleRelics.Tick();
            UpdateHealthTest();
            if(IsLocalSingleplayer())OceanSighting.TickWorldHomeSearch();
            HeadScalePreview.Tick();
            EnsureOceanSighting();
            // A local boss is removed when the world changed, when this session lost authority, or
            // when an F8 preview remains after test actions were disabled. It is saved first, so a
            // natural encounter keeps its record.
            bool worldChanged=ZNet.instance==null||ZNet.instance!=testWorld;
            bool multiplayerSession=ZNet.instance!=null&&!JormungandrNetworkSession.HasSessionAuthority;
            bool developmentDisabled=encounterOrigin==EncounterOrigin.DevelopmentPreview&&!TestActionsEnabled;
            if(localTestBoss!=null&&(worldChanged||multiplayerSession||developmentDisabled)) { Logger.LogWarning("Jormungandr cleanup: "+(worldChanged?"world/session changed":multiplayerSession?"multiplayer/dedicated session":"F8 preview disabled")); SaveEncounter(); localTestBoss.SetActive(false); UnityEngine.Object.Destroy(localTestBoss); localTestBoss=null; testWorld=null; encounterOrigin=EncounterOrigin.None; activeSavePath=null; }
            // Periodic save every 10 seconds while any boss exists. SaveEncounter skips replicas,
            // dead bosses and a null path.
            if(localTestBoss!=null&&Time.time>=nextEncounterSave) { nextEncounterSave=Time.time+10f; SaveEncounter(); }
            if(localTestBoss!=null&&encounterOrigin==EncounterOrigin.NaturalOrHorn&&Player.m_localPlayer!=null&&!worldChanged) {
                JormungandrWorldBoss engaged=localTestBoss.GetComponent<JormungandrWorldBoss>();
                if(engaged!=null&&engaged.SharedHealth!=null&&!engaged.SharedHealth.Dead&&!engaged.Aggro) {
                    Vector3 d=engaged.SavedHeadPosition-Player.m_localPlayer.transform.position;d.y=0f;
                    // A passive natural or horn boss more than 1200 m away in the horizontal plane
                    // is unloaded, but only after a successful save. Its record stays, so
                    // TryResumePersistedEncounter brings it back once the player is within 650 m.
                    // The gap between the two distances keeps it from reloading immediately.
                    if(d.magnitude>1200f&&SaveEncounter()) {
                        UnityEngine.Object.Destroy(localTestBoss);localTestBoss=null;testWorld=null;encounterOrigin=EncounterOrigin.None;activeSavePath=null;
                        Logger.LogInfo("[Jormungandr/v31.10 REMOTE] 3D-Boss ausgeladen, Position und HP bleiben gespeichert.");
                    }
                }
            }
            FarSerpentMapMarker.Tick();
            FarSerpentSurfaceSign.Tick();
            // The F8 and F10 shortcuts require test actions and the shortcut guard. Everything
            // above this line runs regardless.
            if (!TestActionsEnabled || !LocalShortcutGuard.CanUseShortcuts()) return;
            bool spawnPressed = Input.GetKeyDown(SpawnTestKey.Value);
            bool despawnPressed = Input.GetKeyDown(DespawnTestKey.Value);
            if (!spawnPressed && !despawnPressed)
                return;
            if (!JormungandrNetworkSession.CanSimulate)
            {
                Logger.LogWarning("Visual test requires a local singleplayer world.");
                return;
            }
            if (Player.m_localPlayer == null)
                return;
            // F10 destroys the boss and deletes its current record without calling OnBossDeath, so
            // no cooldown or reward is recorded. encounterDead is reset to false.
            if (despawnPressed)
            {
                if (localTestBoss == null) { Logger.LogInfo("F10: No active local Jormungandr to remove."); return; }
                JormungandrDiagnostics.Event("F10", "development removal origin=" + encounterOrigin.ToString() + " hp=" + (localTestBoss.GetComponent<JormungandrWorldBoss>()?.SharedHealth?.Current.ToString("F1") ?? "unknown"));
                Logger.LogWarning("Jormungandr F10 development removal: origin=" + encounterOrigin.ToString() + ", key=" + DespawnTestKey.Value.ToString() + ", frame=" + Time.frameCount.ToString());
                string removedSavePath = activeSavePath;
                UnityEngine.Object.Destroy(localTestBoss);
                localTestBoss = null;
                testWorld = null;
                encounterOrigin = EncounterOrigin.None;
                encounterDead = false;
                try { if (!string.IsNullOrEmpty(removedSavePath)) EncounterPersistence.DeleteAll(removedSavePath); }
                catch (Exception ex) { Logger.LogWarning("F10 save cleanup failed: " + ex.Message); }
                activeSavePath = null;
                Logger.LogInfo("F10: Active local Jormungandr removed; corresponding save cleared. No retired loot or death effects.");
                return;
            }
            // F8 never replaces a living boss.
            if (localTestBoss != null)
            {
                Logger.LogInfo("F8 pressed while boss exists: ignored (F8 is spawn-only in v0.9.4).");
                return;
            }
            Transform player = Player.m_localPlayer.transform;
            // The spawn point is searched near the player, must lie within 650 m horizontally, and
            // is then resolved against the loaded terrain. Any failed step logs its reason and
            // spawns nothing.
            if(!OceanSighting.TryChooseSeaSpawn(player.position,out Vector3 spawnPos,out Vector3 spawnFwd))
            { Logger.LogWarning("[Jormungandr/v31.25 F8] Ozean-Kreissuche nicht fertig: "+OceanSighting.LastSpawnFailureReason); return; }
            Vector3 delta=spawnPos-player.position; delta.y=0f;
            if(delta.sqrMagnitude>650f*650f)
            { Logger.LogWarning("[Jormungandr/v31.25 F8] Zu weit entfernt ("+delta.magnitude.ToString("F0")+"m): zuerst per F3-Kartenmarker zum Tiefsee-Revier fliegen, dann F3 entfernen und F8 druecken."); return; }
            if(!LocalSeaSpawnGuard.TryResolve(spawnPos,spawnFwd,false,out Vector3 terrainPos,out Vector3 terrainFwd,out string terrainReason))
            { Logger.LogWarning("[Jormungandr/v31.25 F8] Geladenes Terrain noch nicht sicher: "+terrainReason); return; }
            spawnPos=terrainPos;spawnFwd=terrainFwd;
            HeadScalePreview.Clear();
            testWorld = ZNet.instance;
            encounterOrigin = EncounterOrigin.DevelopmentPreview;
            localTestBoss = new GameObject("Jormungandr_v31_34_ONLY_WORLD_BOSS");
            localTestBoss.transform.position = spawnPos;
            localTestBoss.transform.rotation = Quaternion.LookRotation(spawnFwd);
            JormungandrWorldBoss boss = localTestBoss.AddComponent<JormungandrWorldBoss>();
            float healthAtSpawn = GetSpawnMaximumHealth(spawnPos, out int nearbyPlayers);
            if (!boss.Initialize(healthAtSpawn, spawnPos, spawnFwd))
            {
                UnityEngine.Object.Destroy(localTestBoss);
                localTestBoss = null;
                testWorld = null;
                encounterOrigin = EncounterOrigin.None;
                Logger.LogError("[Jormungandr/v31.34 F8] New rig spawn failed. No fallback is enabled.");
                return;
            }
            // The preview uses its own preview_ file. TryLoadEncounter resumes an earlier preview
            // from there; only when no record loads does a fresh emergence begin.
            activeSavePath = WorldSavePath(true); encounterDead = false;
            // Subscribed after Initialize succeeds, so a boss that failed to initialise never
            // reaches OnBossDeath.
            boss.Died += OnBossDeath;
            bool loaded = TryLoadEncounter(boss);
            if(!loaded) boss.BeginSpawnEmergence();
            nextEncounterSave = Time.time + 10f;
            Logger.LogInfo(loaded ? "F8: Resumed saved Jormungandr encounter." : "F8: Spawned peaceful roaming Jormungandr (damage provokes).");
            localTestBoss.AddComponent<JormungandrNewBossDebug>().Initialize(boss);
            Logger.LogInfo("[Jormungandr/v31.34 F8] ONLY new 82-bone rig. Only the unified 82-bone boss is instantiated. F9 damage test; F10 removal. Local singleplayer only.");
        }



        /// <summary>
        /// True only for the exact component on the plugin's own GameObject. Callers use it to
        /// ignore saves requested by any other boss instance.
        /// </summary>
        internal bool IsManagedLocalBoss(JormungandrWorldBoss boss)
        { return IsLocalSingleplayer() && boss != null && localTestBoss != null && localTestBoss.GetComponent<JormungandrWorldBoss>() == boss; }

        /// <summary>
        /// With restoreSaved, a readable world record is required before anything is created, and
        /// it feeds InitializeFromCheckpoint. A failed initialisation or state load tears the boss
        /// down and leaves the record on disk. A fresh spawn begins emergence unless the world home
        /// search is still pending.
        /// </summary>
        internal JormungandrWorldBoss SpawnPassiveEncounter(Vector3 position, Vector3 forward, bool restoreSaved = false)
        {
            if (!IsLocalSingleplayer() || localTestBoss != null)
                return null;
            EncounterSnapshot savedState = null;
            if (restoreSaved && !EncounterPersistence.TryRead(WorldSavePath(), out savedState, out _)) { JormungandrDiagnostics.Event("NET_RESTORE_BLOCK","reason=checkpoint_missing_or_invalid"); return null; }
            testWorld = ZNet.instance;
            encounterOrigin = EncounterOrigin.NaturalOrHorn;
            HeadScalePreview.Clear();
            localTestBoss = new GameObject("Jormungandr_v31_34_ONLY_WORLD_BOSS");
            localTestBoss.transform.position = position;
            localTestBoss.transform.rotation = Quaternion.LookRotation(forward);
            var boss = localTestBoss.AddComponent<JormungandrWorldBoss>();
            float maximum = GetSpawnMaximumHealth(position, out int nearbyPlayers);
            if (!(restoreSaved ? boss.InitializeFromCheckpoint(maximum,savedState) : boss.Initialize(maximum, position, forward)))
            {
                UnityEngine.Object.Destroy(localTestBoss);
                localTestBoss = null;
                testWorld = null;
                encounterOrigin = EncounterOrigin.None;
                JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.ServerLifecycle,"DIAG_RESTORE_FAILED","restoreSaved="+restoreSaved.ToString()+" pos="+position.ToString()+" forward="+forward.ToString()+" roleController="+JormungandrNetworkSession.RemoteController.ToString(),true);
                Logger.LogError("[Jormungandr/v31.34] Horn/Natural: failed to create new rig; no old fallback.");
                return null;
            }
            activeSavePath = WorldSavePath();
            encounterDead = false;
            boss.Died += OnBossDeath;
            if (restoreSaved)
            {
                bool restored = TryLoadEncounter(boss);
                JormungandrDiagnostics.Trace(JormungandrDiagnostics.CaptureOption.OwnerHandover,"DIAG_RESTORE_RESULT","success="+restored.ToString()+" "+JormungandrDiagnostics.BossSummary(boss),true);
                if (!restored) { localTestBoss.SetActive(false); UnityEngine.Object.Destroy(localTestBoss); localTestBoss=null; testWorld=null; encounterOrigin=EncounterOrigin.None; activeSavePath=null; JormungandrDiagnostics.Event("NET_RESTORE_BLOCK","reason=state_load_failed checkpoint_retained=true"); return null; }
            } else if (encounterOrigin==EncounterOrigin.NaturalOrHorn && !OceanSighting.IsWorldHomeSearchPending) {
                boss.BeginSpawnEmergence();
            }
            nextEncounterSave = Time.time + 10f;
            localTestBoss.AddComponent<JormungandrNewBossDebug>().Initialize(boss);
            JormungandrDiagnostics.Event("SPAWN", "natural/horn ready=" + boss.Ready.ToString() + " hp=" + (boss.SharedHealth != null ? boss.SharedHealth.Current.ToString("F0",CultureInfo.InvariantCulture) : "none") + " restore=" + restoreSaved.ToString());
            return boss;
        }

        /// <summary>
        /// Only the managed boss is removed, and an aggro boss is always kept. Unlike the distance
        /// unload in Update, this also deletes the saved record.
        /// </summary>
        internal void DespawnPassiveEncounter(JormungandrWorldBoss boss)
        {
            if (boss == null || localTestBoss == null ||
                localTestBoss.GetComponent<JormungandrWorldBoss>() != boss)
                return;
            if (boss.Aggro)
                return; // never strand a hostile fight
            UnityEngine.Object.Destroy(localTestBoss);
            localTestBoss = null;
            testWorld = null;
            encounterOrigin = EncounterOrigin.None;
            try { EncounterPersistence.DeleteAll(activeSavePath); } catch (Exception ex) { Logger.LogWarning(ex.Message); }
            activeSavePath = null;
        }

        /// <summary>
        /// DisableHealthTest and SaveEncounter run while the boss and save path still exist, so the
        /// encounter is written before the instance is destroyed. The Harmony prefixes are removed
        /// last, and Instance is cleared only if it still refers to this plugin.
        /// </summary>
        private void OnDestroy()
        {
            JormungandrArena.Clear();
            JormungandrArena.Uninstall();
            JormungandrNetworkSession.Shutdown();
            if (combatDebugMenu != null) combatDebugMenu.Shutdown();
            if (ActiveBoss != null && ActiveBoss.Combat != null)
                ActiveBoss.Combat.StopTests("plugin_shutdown");
            JormungandrEmergencyRaft.Shutdown();
            JormungandrRagnarokContent.Shutdown();
            JormungandrWanderer.Shutdown();
            JormungandrChronicleRelics.Shutdown();
            SpawnFeedback.Clear();
            FarSerpentMapMarker.Clear();
            FarSerpentSurfaceSign.Clear();
            DisableHealthTest();
            if (oceanSighting != null)
                UnityEngine.Object.Destroy(oceanSighting.gameObject);
            SaveEncounter();
            JormungandrBoardingHook.Uninstall();
            JormungandrEmotes.Uninstall();
            JormungandrEquipmentStats.Uninstall();
            JormungandrInnateAmmo.Uninstall();
            JormungandrCombatSailing.Uninstall();
            JormungandrAudio.Shutdown();
            JormungandrDiagnostics.Shutdown();
            if (localTestBoss != null)
            {
                Logger.LogInfo("Jormungandr plugin shutdown: preserving saved encounter and removing local instance.");
                UnityEngine.Object.Destroy(localTestBoss);
            }
            testWorld = null;
            encounterOrigin = EncounterOrigin.None;
            if (hpTestHarmony != null)
            {
                try { hpTestHarmony.UnpatchSelf(); }
                catch (Exception ex) { Logger.LogWarning("F7 health guard cleanup: " + ex.Message); }
                hpTestHarmony = null; hpTestPatchInstalled = false;
            }
            if (Instance == this) Instance = null;
        }
    }
}
