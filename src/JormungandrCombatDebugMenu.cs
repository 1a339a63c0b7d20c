/*
 * Provides a developer-only in-game test window that lets the local player fire boss attacks, dive
 * and threat stances, Ragnarök timeline jumps, damage probes and diagnostic exports against the
 * active boss. Update polls the hotkeys, drives any running damage run and delayed probes, checks
 * the captured world, boss and player context each frame, and opens or closes the window. OnGUI
 * draws the window through a scaled GUI and one draw method per category. Harmony prefixes
 * installed in Awake block local input and mouse capture while the window is open and for one
 * frame after it closes. Stance skills are not started directly: Queue records a request that
 * TickPending retries every 0.8 s for up to 120 s, and the request survives closing the menu by
 * key, button or focus loss.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JormungandrWorldSerpent;

/// <summary>
/// The high execution order makes Update and LateUpdate run after default-order scripts, so the
/// cursor unlock in LateUpdate is applied after those scripts have run that frame.
/// </summary>
[DefaultExecutionOrder(1500)]
public sealed class JormungandrCombatDebugMenu : MonoBehaviour
{
    /// <summary>
    /// Set in Awake. Shutdown clears it only while it still points at this object. Every static
    /// property reads it, so they all report false when no menu object exists.
    /// </summary>
    private static JormungandrCombatDebugMenu instance;
    /// <summary>
    /// Last frame number on which input stays blocked after the window closes. Close sets it to
    /// frameCount + 1, so the key press that closed the menu and the next frame never reach the
    /// player. The initial -1 means no suppression.
    /// </summary>
    private int suppressThroughFrame = -1;
    /// <summary>
    /// Window position and size in scaled GUI units. The resize helper can change it, and
    /// DragWindow in DrawWindow moves it.
    /// </summary>
    private Rect window = new Rect(20.0f, 50.0f, 680.0f, 700.0f);
    private readonly JormResizableWindow resize = new JormResizableWindow("CombatDebug", 840f, 690f);
    /// <summary>
    /// Text shown under the control buttons. Report, CancelPending, the tool buttons and the export
    /// hotkey all overwrite it.
    /// </summary>
    private string feedback = "Skill auswählen. Echter Schaden bei Kampfproben; F6/Escape schließt nur das Menü.";
    private string playerStatus = "Kein aktiver Boss";
    private string distances = "";
    /// <summary>
    /// Harmony instance that owns the four input prefixes. It is kept so UnpatchSelf can remove
    /// exactly these patches in Shutdown or after a failed setup.
    /// </summary>
    private Harmony inputGuard;
    /// <summary>
    /// True only after all four patches were applied. Update refuses to open the window while it is
    /// false, because input could not be blocked.
    /// </summary>
    private bool guardsReady;
    private bool open;
    /// <summary>
    /// Cursor state captured when the window opens. Close restores it unless another UI still needs
    /// a free cursor.
    /// </summary>
    private CursorLockMode savedLock;
    private bool savedVisible;
    /// <summary>
    /// Context captured when the window opens. Update closes the window, or drops a pending
    /// request, as soon as the live world, boss or player differs from these references.
    /// </summary>
    private ZNet menuWorld;
    private JormungandrRagnarok menuStorm;
    /// <summary>
    /// Slider position for the Ragnarök seek control. It is kept separate from the storm's own
    /// clock, so dragging does nothing until the jump button is pressed.
    /// </summary>
    private float requestedStormTime;
    private JormungandrWorldBoss menuBoss;
    private Vector2 scroll;
    /// <summary>
    /// Unscaled time of the next Snapshot refresh, so status strings are rebuilt at most every 0.2
    /// s rather than every frame.
    /// </summary>
    private float nextSnapshot;
    /// <summary>
    /// Index into categoryNames. Index 4 is the tools page, which DrawWindow shows even when no
    /// boss exists.
    /// </summary>
    private int category;
    private readonly string[] categoryNames = { "Angriffe", "Dive", "Drohhaltung", "Spezial", "Werkzeuge" };
    private readonly string[] toolNames = { "Welt / Ragnarök", "Schadensproben", "Diagnose", "Animationslabor", "Kampfproben" };
    private readonly string[] diveNames = { "Schneller Kopfdurchbruch", "Gezieltes Spucken", "Walpeitsche", "Schwanzhiebe", "Spuckfächer", "Ringströmung", "Tiefenpeitsche", "Kreuzgischt", "Schweifdoppel", "Weltenbrecher" };
    /// <summary>
    /// Labels indexed by combat test index: the animation lab uses the same index for the label and
    /// for Tests. TickPending relies on index 14 being the coil preview and 15 the bite-drop
    /// preview.
    /// </summary>
    private readonly string[] testNames = { "Kopf / Hals: Vorstoß", "Körper: seitlich biegen", "Schwanz: seitlich schlagen", "Kombinierte Bewegungen", "Fassrolle 360 Grad", "Maul öffnen", "Kopf links / rechts", "Heben / Tauchen", "Vertikale Körperwelle", "Schwanz auf / ab", "Ruhig aufrichten / umschauen", "Schnell höher aufrichten", "Aggressive Haltung", "Sehr hoch / nach vorn beugen", "Drohspirale (Vorschau)", "Bisssturz (Vorschau)", "Rückenwelle", "Flankenschlag", "Abstreifen", "Bodyslam", "Biss aus Schwimmlage", "Seitlicher Kopfstoß", "Scheinbiss", "Schwanzhammer", "Sichelschlag", "Schwanz abschütteln", "Kopfgift (Vorschau)" };
    private enum AttackTab { Near, Far, Position, RiderBoat }
    private static readonly string[] attackTabNames = { "Near / Nah", "Far / Fern", "Position", "Reiter / Boot" };
    private AttackTab attackGroup;
    private int toolGroup;
    /// <summary>
    /// Index into JormungandrAttackDamage.Profiles of a scheduled damage probe. The value -1 means
    /// none is scheduled.
    /// </summary>
    private int probeIndex = -1;
    /// <summary>
    /// Substring filter for the attack tab, limited to 80 characters by its TextField.
    /// </summary>
    private string skillFilter = "";
    /// <summary>
    /// One toggle shared by the dive, threat and fight-scenario pages. Off queues preview stances
    /// without real damage.
    /// </summary>
    private bool realStanceDamage = true;
    private enum PendingKind { None, Dive, Threat, RealDive, RealCoil, WorldGrip }
    private PendingKind pending;
    /// <summary>
    /// For dive and threat requests, -1 means only enter the stance and -2 means the full demo.
    /// Values from 0 up name a skill: dive skill 9 ends the dive, and threat skill 10 is the
    /// bite-drop finisher.
    /// </summary>
    private int pendingSkill;
    private string pendingName = "";
    private bool pendingDamage;
    /// <summary>
    /// Set once TickPending has started the stance itself. If that stance later disappears before
    /// the skill fires, the request is cancelled instead of starting a second stance.
    /// </summary>
    private bool pendingStartedStance;
    /// <summary>
    /// True only while TickPending runs, so CanDispatch lets controller code accept test commands
    /// even though the window is already closed.
    /// </summary>
    private bool dispatchingPending;
    private string pendingReason = "";
    private Player pendingPlayer;
    /// <summary>
    /// The deadline is 120 s after queueing. pendingNext throttles retries to one every 0.8 s and
    /// starts at 0, so the first attempt happens immediately.
    /// </summary>
    private float pendingDeadline;
    private float pendingNext;
    /// <summary>
    /// A damage probe fires at probeAt only if world, player and active boss still equal the
    /// references captured when it was scheduled.
    /// </summary>
    private float probeAt;
    private ZNet probeWorld;
    private Player probePlayer;
    private JormungandrWorldBoss probeBoss;
    /// <summary>
    /// Unscaled time at which the 80-damage shield probe fires. The value 0 means none is
    /// scheduled.
    /// </summary>
    private float shieldProbeAt;
    private ZNet shieldProbeWorld;
    private Player shieldProbePlayer;
    /// <summary>
    /// Word-wrapping label style. It is created lazily inside OnGUI because GUI.skin is only
    /// available during GUI calls.
    /// </summary>
    private GUIStyle wrap;

    /// <summary>
    /// Reported as open only while development tools are enabled, so a stale open flag never blocks
    /// input after the tools are switched off.
    /// </summary>
    internal static bool IsOpen => Plugin.DevelopmentToolsEnabled && instance != null && instance.open;
    /// <summary>
    /// Lets combat code accept F6 commands while the window is open or while a queued request is
    /// being dispatched after it closed.
    /// </summary>
    internal static bool CanDispatch =>
        Plugin.DevelopmentToolsEnabled && instance != null && (instance.open || instance.dispatchingPending);
    internal static bool InputGuardsReady => instance != null && instance.guardsReady;
    /// <summary>
    /// Also true while the separate diagnostic menu blocks input, and through the frame stored in
    /// suppressThroughFrame. For example, closing on frame 500 keeps input blocked on frames 500
    /// and 501.
    /// </summary>
    private static bool BlockingInput => JormungandrDiagnosticMenu.BlockingInput ||
        (Plugin.DevelopmentToolsEnabled && instance != null &&
        (instance.open || Time.frameCount <= instance.suppressThroughFrame));

    /// <summary>
    /// Registers the instance and installs the input guards. Headless sessions return before
    /// patching, so guardsReady stays false and the window can never open there.
    /// </summary>
    private void Awake()
    {
        instance = this;
        if (JormungandrNetworkSession.Headless) return;
        try
        {
            // The methods are looked up by name and parameter list. The two TakeInput overloads
            // must return bool, because the prefixes write a bool __result.
            var player = AccessTools.Method(typeof(Player), "TakeInput", Type.EmptyTypes);
            var controller = AccessTools.Method(typeof(PlayerController), "TakeInput",
                new[] { typeof(bool) });
            var controls = AccessTools.Method(typeof(Player), "SetControls");
            var capture = AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture", Type.EmptyTypes);
            if (player == null || player.ReturnType != typeof(bool) ||
                controller == null || controller.ReturnType != typeof(bool) ||
                controls == null || capture == null)
                throw new InvalidOperationException("Required local input hooks unavailable");
            // A dedicated Harmony id keeps UnpatchSelf from touching patches owned by other
            // Harmony instances.
            inputGuard = new Harmony("custom.jormungandr.worldserpent.combatdebuginput");
            inputGuard.Patch(player, prefix: new HarmonyMethod(
                typeof(JormungandrCombatDebugMenu), nameof(GuardPlayerInput)));
            inputGuard.Patch(controller, prefix: new HarmonyMethod(
                typeof(JormungandrCombatDebugMenu), nameof(GuardControllerInput)));
            inputGuard.Patch(controls, prefix: new HarmonyMethod(
                typeof(JormungandrCombatDebugMenu), nameof(NeutralizeControls)));
            inputGuard.Patch(capture, prefix: new HarmonyMethod(
                typeof(JormungandrCombatDebugMenu), nameof(GuardMouseCapture)));
            guardsReady = true;
            JormungandrDiagnostics.Event("COMBAT_UI_INIT",
                "local diagnostic inputGuards=true devMenu=" + Plugin.DevelopmentToolsEnabled);
        }
        catch (Exception ex)
        {
            // Removes any patches that were applied before a later one failed, so input is never
            // left half guarded.
            if (inputGuard != null) inputGuard.UnpatchSelf();
            inputGuard = null;
            JormungandrDiagnostics.LogException("COMBAT_UI_INIT", ex);
            Debug.LogWarning("[Jormungandr] Diagnostic/combat input guards unavailable: " + ex.Message);
        }
    }
    /// <summary>
    /// Returning false skips the original TakeInput, and __result false reports that no input
    /// should be taken. Only the local player is affected. Everything passes through when nothing
    /// is blocking.
    /// </summary>
    private static bool GuardPlayerInput(Player __instance, ref bool __result)
    {
        if (!BlockingInput || __instance != Player.m_localPlayer) return true;
        __result = false;
        return false;
    }
    /// <summary>
    /// Unlike the player guard, this has no instance check: every PlayerController.TakeInput call
    /// is suppressed while blocking.
    /// </summary>
    private static bool GuardControllerInput(ref bool __result)
    {
        if (!BlockingInput) return true;
        __result = false;
        return false;
    }
    /// <summary>
    /// This prefix returns void, so SetControls still runs, but Harmony's __args array lets it
    /// rewrite the arguments first. Every bool becomes false and every Vector3 becomes zero, so the
    /// local player stands still. Arguments of other types are left unchanged.
    /// </summary>
    private static void NeutralizeControls(Player __instance, object[] __args)
    {
        if (!BlockingInput || __instance != Player.m_localPlayer) return;
        for (int i = 0; i < __args.Length; ++i)
        {
            if (__args[i] is bool) __args[i] = false;
            else if (__args[i] is Vector3) __args[i] = Vector3.zero;
        }
    }
    /// <summary>
    /// Skips the camera's mouse-capture update while either menu is open and forces a visible,
    /// unlocked cursor instead.
    /// </summary>
    private static bool GuardMouseCapture()
    {
        if (!IsOpen && !JormungandrDiagnosticMenu.IsOpen) return true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        return false;
    }

    /// <summary>
    /// Every F6 action needs all of these: tools enabled, development authorised by the session,
    /// simulation rights, a living local player and the combat-debug config entry switched on.
    /// </summary>
    private bool ValidSession()
    {
        return Plugin.DevelopmentToolsEnabled && JormungandrNetworkSession.DevelopmentAuthorized &&
            JormungandrNetworkSession.CanSimulate &&
            Player.m_localPlayer != null && Player.m_localPlayer.GetHealth() > 0f &&
            Plugin.CombatDebugEnabled != null && Plugin.CombatDebugEnabled.Value;
    }
    /// <summary>
    /// True when any other UI that owns the keyboard or cursor is visible. The window refuses to
    /// open then, and closes if one appears.
    /// </summary>
    private static bool OtherUI()
    {
        return JormungandrDiagnosticMenu.IsOpen || Console.IsVisible() ||
            (Chat.instance != null && Chat.instance.HasFocus()) || Menu.IsVisible() ||
            InventoryGui.IsVisible();
    }

    /// <summary>
    /// The order of the checks matters. Shift+Alt export comes first and only needs development to
    /// be configured. A running damage run takes over the whole frame. Context checks run before
    /// the hotkeys, so a stale window closes before it can react to a key.
    /// </summary>
    private void Update()
    {
        if (Plugin.DevelopmentConfigured &&
            Plugin.CombatDebugKey != null && Input.GetKeyDown(Plugin.CombatDebugKey.Value) &&
            (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) &&
            (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) &&
            ZNet.instance != null && Player.m_localPlayer != null && !OtherUI())
        {
            // ExportTestLogs returns the status text, which is both stored as feedback and shown
            // to the player. Returning here keeps the same key press from also toggling the
            // window.
            feedback = JormungandrDiagnostics.ExportTestLogs();
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, JormungandrLocalization.L(feedback));
            return;
        }
        // Switching development tools off drops every scheduled probe, stops the damage run and
        // closes the window with a reason that also discards any pending request.
        if (!Plugin.DevelopmentToolsEnabled)
        {
            shieldProbeAt = 0f;
            probeIndex = -1;
            JormungandrDamageRun.Stop("development_disabled");
            Close("development_disabled");
            return;
        }
        // While a damage run is active, nothing else in Update runs. Opening the menu, another UI,
        // Escape or the combat key cancels the run; otherwise it advances one tick.
        if (JormungandrDamageRun.Running)
        {
            if (OtherUI() || open || Input.GetKeyDown(KeyCode.Escape) ||
                (Plugin.CombatDebugKey != null && Input.GetKeyDown(Plugin.CombatDebugKey.Value)))
                JormungandrDamageRun.Stop("user_or_ui_cancel");
            else JormungandrDamageRun.Tick();
            return;
        }
        // The shield probe is cancelled if the world or player changed, the player died, or the
        // window was reopened. Otherwise it fires once when its time arrives.
        if (shieldProbeAt > 0f)
        {
            Player player = Player.m_localPlayer;
            if (ZNet.instance != shieldProbeWorld || player != shieldProbePlayer ||
                player == null || player.IsDead() || open) shieldProbeAt = 0f;
            else if (Time.unscaledTime >= shieldProbeAt)
            {
                shieldProbeAt = 0f;
                // The hit point is 3 m in front of the player's centre and is passed as both
                // impact points, with 80 raw damage.
                Vector3 point = player.GetCenterPoint() + player.transform.forward * 3f;
                var hit = JormungandrCombatController.BuildPlayerImpact(
                    player, point, point, 80f, false);
                JormungandrDiagnostics.DispatchCombatDamage(player, hit, "F6_SHIELD_PROBE",
                    "Schildprobe", double.NaN);
                JormungandrDiagnostics.Event("F6_SHIELD_PROBE",
                    "rawDamage=80 channel=Blunt blockable=true");
            }
        }
        // Damage probes are one-shot. probeIndex is cleared before the probe call, so a rejected
        // probe is logged and shown but never retried.
        if (probeIndex >= 0)
        {
            if (open || !Plugin.TestActionsEnabled || ZNet.instance != probeWorld ||
                Player.m_localPlayer != probePlayer || probePlayer == null ||
                probePlayer.IsDead() || Plugin.Instance?.ActiveBoss != probeBoss || probeBoss == null)
                probeIndex = -1;
            else if (Time.unscaledTime >= probeAt)
            {
                int selected = probeIndex;
                probeIndex = -1;
                if (probeBoss.Combat == null ||
                    !probeBoss.Combat.DebugDamageProbe(selected, probePlayer, out feedback))
                {
                    JormungandrDiagnostics.Event("F6_DAMAGE_PROBE_REJECT",
                        "index=" + selected + " reason=" + feedback);
                    probePlayer.Message(MessageHud.MessageType.Center, feedback);
                }
            }
        }
        // A pending request is dropped when the session, world, player or boss changes, or when
        // the boss stops being a live, locally managed test target. This close reason is not one
        // that keeps the request.
        if (pending != PendingKind.None && (!ValidSession() || ZNet.instance != menuWorld ||
            Player.m_localPlayer != pendingPlayer || Plugin.Instance?.ActiveBoss != menuBoss ||
            !previousForDebug()))
            Close("pending_context_changed");
        // Plugin.Instance being null does not close the window by itself. Only a live plugin with
        // a different active boss counts as a boss change here.
        if (open && (!ValidSession() || ZNet.instance != menuWorld || OtherUI() || Plugin.Instance != null && Plugin.Instance.ActiveBoss != menuBoss))
        {
            Close("context_changed");
            return;
        }
        bool combatKey =
            Plugin.CombatDebugKey != null && Input.GetKeyDown(Plugin.CombatDebugKey.Value);
        // Alt plus the combat key places a log marker. It is checked before the open and close
        // branches, so this key combination never toggles the window.
        if (combatKey && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) &&
            ValidSession() && !OtherUI())
        {
            feedback = JormungandrDiagnostics.PlaceMarker();
            Player.m_localPlayer.Message(
                MessageHud.MessageType.Center, JormungandrLocalization.L(feedback));
            return;
        }
        // The combat key or Escape closes the window. Because the reason is menu_closed, a pending
        // request stays queued.
        if (open && (combatKey || Input.GetKeyDown(KeyCode.Escape)))
        {
            Close("menu_closed");
            return;
        }
        // Opening captures cursor state and the current world, boss and storm. This branch does
        // not return, so a pending request can still tick in the same frame.
        if (!open && combatKey && ValidSession() && !OtherUI())
        {
            if (!guardsReady)
            {
                Debug.LogWarning("[Jormungandr] F6 unavailable: input guards failed. See COMBAT_UI_INIT.");
                return;
            }
            savedLock = Cursor.lockState;
            savedVisible = Cursor.visible;
            menuWorld = ZNet.instance;
            menuBoss = Plugin.Instance != null ? Plugin.Instance.ActiveBoss : null;
            menuStorm = JormungandrRagnarok.Active;
            requestedStormTime = menuStorm != null ? menuStorm.DebugElapsed : 0f;
            open = true;
            nextSnapshot = 0f;
            // Resets all movement and action flags once as the window opens, in addition to the
            // per-call neutralising prefix.
            Player.m_localPlayer.SetControls(Vector3.zero, false, false, false, false, false,
                false, false, false, false, false, false);
            JormungandrDiagnostics.Event("COMBAT_UI", "open=true");
        }
        // The deadline is checked here as well, so a request expires even while TickPending is not
        // running because of lost focus or another open UI.
        if (pending != PendingKind.None && Time.unscaledTime >= pendingDeadline)
            CancelPending("Zeitlimit: " + pendingName + " – " + pendingReason);
        // Dispatch only happens with the game focused and no other UI open. The finally block
        // clears dispatchingPending even if TickPending throws.
        if (pending != PendingKind.None && Application.isFocused && !OtherUI())
        {
            dispatchingPending = true;
            try { TickPending(); }
            finally { dispatchingPending = false; }
        }
        if (!open) return;
        // A refresh time of 0 after opening makes the first snapshot happen right away.
        if (Time.unscaledTime >= nextSnapshot) { nextSnapshot = Time.unscaledTime + 0.2f; Snapshot(); }
    }
    /// <summary>
    /// Runs after other scripts' Update, so a cursor lock applied elsewhere during the frame is
    /// undone while the window is open.
    /// </summary>
    private void LateUpdate()
    {
        if (!open) return;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }
    /// <summary>
    /// Rebuilds the status and distance strings from the captured boss's targeting data. Example:
    /// distances 12.34, 5.0 and 40.96 format as "Kopf 12.3 m | Koerper 5.0 m | Schwanz 41.0 m".
    /// </summary>
    private void Snapshot()
    {
        if (menuBoss == null || menuBoss.Targeting == null)
        {
            // The ?? operator binds tighter than ?:, so a missing storm reads as not running and
            // picks the second text.
            playerStatus = JormungandrRagnarok.Active?.Running ?? false
                ? "Ragnarök läuft."
                : "Kein aktiver Boss. Menü schließen und wie gewohnt F8 verwenden.";
            distances = "";
            return;
        }
        var targeting = menuBoss.Targeting;
        playerStatus = "Spielerstatus: " + targeting.Classify(Player.m_localPlayer);
        float head, body, tail;
        targeting.GetDebugDistances(Player.m_localPlayer.transform.position, out head, out body, out tail);
        distances = "Oberflaechenabstand: Kopf " + head.ToString("F1") + " m | Koerper " + body.ToString("F1") + " m | Schwanz " + tail.ToString("F1") + " m";
    }
    private void OnGUI()
    {
        // The scale scope is disposed after drawing, so any scaling it applies lasts only for this
        // GUI pass.
        using (JormUiScale.Scope _uiScale = JormUiScale.Begin())
            DrawScaledGui();
    }
    /// <summary>
    /// The poison timer and damage-run status boxes are drawn even while the window is closed. Only
    /// the window itself needs open.
    /// </summary>
    private void DrawScaledGui()
    {
        if (!Plugin.DevelopmentToolsEnabled)
            return;
        var boss = Plugin.Instance?.ActiveBoss;
        double poison = boss?.Combat?.Threat?.PoisonRemaining ?? 0d;
        if (poison > 0)
            GUI.Box(new Rect(JormUiScale.Width / 2f - 80f, 48f, 160f, 28f),
                JormungandrLocalization.L("Gift: " + poison.ToString("F1") + " s"));
        if (JormungandrDamageRun.Running)
            GUI.Box(new Rect(JormUiScale.Width / 2f - 280f, 80f, 560f, 32f), JormungandrDamageRun.Status);
        if (!open) return;
        if (wrap == null) { wrap = new GUIStyle(GUI.skin.label); wrap.wordWrap = true; }
        // The resize helper draws the window with a fixed window id and calls DrawWindow as its
        // content callback.
        resize.Draw(ref window, 31444, DrawWindow, JormungandrLocalization.L("Jörmungandr FinalSolo | Skill-Testmenü"));
    }
    /// <summary>
    /// Checks that test actions are allowed and that the captured boss is still managed locally
    /// with shared health not dead. Both the pending dispatcher and the window's ready flag depend
    /// on it.
    /// </summary>
    private bool previousForDebug()
    {
        return Plugin.TestActionsEnabled && JormungandrNetworkSession.CanSimulate &&
            Plugin.Instance?.IsManagedLocalBoss(menuBoss) == true &&
            menuBoss?.SharedHealth?.Dead == false;
    }
    /// <summary>
    /// Sets the visible result line and logs whether the command started. Callers close the window
    /// only when ok is true.
    /// </summary>
    private void Report(string name, bool ok, string detail)
    {
        feedback = (ok ? "OK: " : "Abgelehnt: ") + detail;
        JormungandrDiagnostics.Event("F6_COMMAND", "name=" + name + " started=" + ok + " reason=" + detail);
    }
    /// <summary>
    /// Safe to call at any time: with nothing pending it does nothing. When the window is closed,
    /// the reason also goes to the centre message, because the feedback label is not visible.
    /// </summary>
    private void CancelPending(string reason)
    {
        if (pending == PendingKind.None) return;
        JormungandrDiagnostics.Event("F6_QUEUE_END", "name=" + pendingName + " started=false reason=" + reason);
        pending = PendingKind.None;
        pendingPlayer = null;
        pendingReason = "";
        feedback = reason;
        if (!open && Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, reason);
    }
    /// <summary>
    /// The stance request is checked once here. A refused preparation is reported and nothing is
    /// queued. Otherwise the request gets a 120 s deadline and its first attempt on the next
    /// dispatch.
    /// </summary>
    private void Queue(PendingKind kind, int skill, string name, bool damage)
    {
        var combat = menuBoss?.Combat;
        if (combat == null) { Report(name, false, "Kein lokaler Bosscontroller."); return; }
        string prepareReason;
        if (!combat.DebugPrepareStanceRequest(damage, out prepareReason))
        {
            Report(name, false, prepareReason); return;
        }
        pending = kind; pendingSkill = skill; pendingName = name; pendingDamage = damage;
        pendingPlayer = Player.m_localPlayer; pendingDeadline = Time.unscaledTime + 120f;
        pendingNext = 0f; pendingStartedStance = false; pendingReason = "Haltung vorbereiten";
        feedback = "Vorgemerkt: " + name;
        JormungandrDiagnostics.Event("F6_QUEUE_START", "name=" + name + " kind=" + kind + " damage=" + damage);
    }
    /// <summary>
    /// One attempt at most every 0.8 s. Each attempt re-checks context, stance preparation and the
    /// deadline, then tries one step for the pending kind. A step can start the stance first and
    /// the skill on a later attempt.
    /// </summary>
    private void TickPending()
    {
        // The throttle time is advanced before any early cancel, so a failing attempt cannot
        // repeat within the same interval.
        if (Time.unscaledTime < pendingNext) return; pendingNext = Time.unscaledTime + 0.8f;
        var combat = menuBoss?.Combat;
        if (combat == null || !previousForDebug())
        {
            CancelPending("Testkontext nicht mehr gültig (Boss oder Spieler)."); return;
        }
        string stateReason;
        if (!combat.DebugPrepareStanceRequest(pendingDamage, out stateReason))
        {
            CancelPending(stateReason); return;
        }
        if (Time.unscaledTime >= pendingDeadline)
        {
            CancelPending("Zeitlimit: " + pendingName + " – " + pendingReason); return;
        }
        bool ok = false; string reason = "";
        if (pending == PendingKind.RealDive)
        {
            // In hatred mode the automatic dive uses hatred support 4. Otherwise it is mechanic
            // index 6, which the rider/boat list skips for that reason.
            ok = menuBoss.Emotes.SeaHatred
                ? combat.DebugHatredSupport(4, out reason)
                : combat.DebugRealMechanic(6, out reason);
        }
        else if (pending == PendingKind.RealCoil)
        {
            ok = combat.DebugRealMechanic(7, out reason);
        }
        else if (pending == PendingKind.WorldGrip)
        {
            ok = combat.DebugHatredSupport(1, out reason);
        }
        else if (pending == PendingKind.Dive)
        {
            // With no dive present, the stance is started first, and -2 passes true as StartDive's
            // first argument. Both -1 and -2 count as done once that start succeeds. Specific
            // skills wait for a later attempt.
            if (!combat.Dive.Present)
            {
                if (pendingStartedStance)
                { CancelPending("Dive-Haltung beendet, bevor Skill startete: " + pendingReason); return; }
                if (combat.StartDive(pendingSkill == -2, out reason, pendingDamage))
                {
                    pendingStartedStance = true;
                    if (pendingSkill < 0) ok = true;
                }
            }
            else if (pendingSkill == -2 && combat.Dive.ManualSelection &&
                     combat.Dive.ManualDamage == pendingDamage)
                ok = combat.Dive.StartManualDemo(out reason);
            else if (!combat.Dive.ManualSelection ||
                     combat.Dive.ManualDamage != pendingDamage)
                reason = "Laufende automatische Haltung oder anderer Schadensmodus. Erst beenden.";
            else if (!combat.Dive.Underwater)
                reason = "Boss taucht vollständig ab.";
            else if (pendingSkill == 9)
            { combat.Dive.KeepManualHold(15d); ok = combat.Dive.EndNow(out reason); }
            else if (pendingSkill >= 0)
            { combat.Dive.KeepManualHold(15d); ok = combat.Dive.Skill((JormDiveSkill)pendingSkill, JormTarget.All, out reason, true); }
            else ok = true;
        }
        else if (pending == PendingKind.Threat)
        {
            // Threat requests cannot run in hatred mode. They are cancelled at once, pointing the
            // player to the attack and special pages.
            if (menuBoss.Emotes.SeaHatred)
            { CancelPending("Hass-Bisssturz und Hassskills stehen unter Angriffe/Spezial."); return; }
            // Until the posture reads Test_Drohspirale, the coil is started: real damage uses the
            // manual coil, a preview uses test 14. A -2 request plays the demo right after the
            // start succeeds.
            if (combat.PostureName != "Test_Drohspirale")
            {
                if (pendingStartedStance)
                { CancelPending("Drohhaltung beendet, bevor Skill startete: " + pendingReason); return; }
                if (pendingDamage
                    ? combat.DebugStartManualCoil(out reason)
                    : combat.StartTest(14, JormTarget.Self, out reason))
                {
                    pendingStartedStance = true;
                    if (pendingSkill == -2) { combat.Threat.Demo(JormTarget.All); ok = true; }
                    if (pendingSkill == -1) ok = true;
                }
            }
            else if (pendingSkill == 10) ok = pendingDamage
                ? combat.DebugFinishManualCoil(out reason)
                : combat.StartTest(15, JormTarget.Self, out reason);
            else if (pendingSkill >= 0) ok = combat.StartThreatSkill(pendingSkill, JormTarget.All,
                                                                    out reason, pendingDamage);
            else if (pendingSkill == -2) { combat.Threat.Demo(JormTarget.All); ok = true; }
            else ok = true;
        }
        // On success the request is cleared before Close, so Close's CancelPending does nothing
        // and the captured context is released.
        if (ok)
        {
            JormungandrDiagnostics.Event("F6_QUEUE_END", "name=" + pendingName + " started=true reason=" + reason);
            feedback = "Gestartet: " + pendingName; pending = PendingKind.None; pendingPlayer = null; pendingReason = "";
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, feedback); Close("queued_skill_started");
        }
        else if (reason != pendingReason && !string.IsNullOrEmpty(reason))
        {
            pendingReason = reason;
            JormungandrDiagnostics.Event("F6_QUEUE_WAIT", "name=" + pendingName + " reason=" + reason);
        }
    }
    private bool SkillButton(string name) { return GUILayout.Button(JormungandrLocalization.L(name), GUILayout.MinHeight(29.0f)); }
    /// <summary>
    /// Blank filter matches everything. Otherwise this is a trimmed, case-insensitive substring
    /// test: the filter " biss " matches "Bisssturz".
    /// </summary>
    private bool MatchesSkill(string name)
    {
        return string.IsNullOrWhiteSpace(skillFilter) ||
               name.IndexOf(skillFilter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
    }
    /// <summary>
    /// Classic attack indices not listed fall back to Near, and none map to Position, which only
    /// fills from zones.
    /// </summary>
    private static AttackTab ClassicAttackTab(int index)
    {
        switch (index)
        {
            case 7: case 9: case 11: case 12: return AttackTab.Far;
            case 3: case 4: case 5: case 8: case 10: return AttackTab.RiderBoat;
            default: return AttackTab.Near;
        }
    }
    /// <summary>
    /// Kielbrecher is the only hatred skill in the Position tab. Unlisted skills default to Near.
    /// </summary>
    private static AttackTab HatredAttackTab(JormHateSkill skill)
    {
        switch (skill)
        {
            case JormHateSkill.Zornspeichel: case JormHateSkill.Hassbrand:
            case JormHateSkill.Dornensturm: case JormHateSkill.Hasspuls:
            case JormHateSkill.Zornblick: case JormHateSkill.BlindeWut:
                return AttackTab.Far;
            case JormHateSkill.Gegenstrom: case JormHateSkill.Zornadern:
            case JormHateSkill.Zornbruch: case JormHateSkill.Schraubenzorn:
            case JormHateSkill.Wundenzorn:
                return AttackTab.RiderBoat;
            case JormHateSkill.Kielbrecher:
                return AttackTab.Position;
            default: return AttackTab.Near;
        }
    }
    /// <summary>
    /// Returns true once a skill really started, which makes DrawWindow close the window. Changing
    /// tab resets the scroll position to the top.
    /// </summary>
    private bool DrawRealAttacks(JormungandrCombatController c)
    {
        int selectedTab = GUILayout.SelectionGrid((int)attackGroup, attackTabNames, 4);
        if (selectedTab != (int)attackGroup)
        {
            attackGroup = (AttackTab)selectedTab;
            scroll = Vector2.zero;
        }
        AttackTab tab = attackGroup;
        GUILayout.BeginHorizontal();
        GUILayout.Label("Skill suchen", GUILayout.Width(90f));
        skillFilter = GUILayout.TextField(skillFilter, 80);
        if (GUILayout.Button("X", GUILayout.Width(36f))) skillFilter = "";
        GUILayout.EndHorizontal();
        switch (tab)
        {
            case AttackTab.Near:
                GUILayout.Label("Nahkampf: Angriffe am Kopf, Körper oder Schwanz.", wrap);
                break;
            case AttackTab.Far:
                GUILayout.Label("Fernangriffe: Reichweite hängt vom Skill und seinem Bezugspunkt ab. Sichelschlag misst zum Schwanz. Arena- und Trefferregeln bleiben aktiv.", wrap);
                break;
            case AttackTab.Position:
                GUILayout.Label("Positionsabhängige Angriffe: passende echte Position und Reichweite erforderlich.", wrap);
                break;
            case AttackTab.RiderBoat:
                GUILayout.Label("Reiter und Schiff: reale Reiter-, Kurs- und Wasserbedingungen bleiben gültig.", wrap);
                break;
        }
        if (menuBoss.Emotes.SeaHatred)
        {
            // Hatred skills 0 to 16 are listed here by tab. Indices from 17 on are drawn on the
            // special page.
            for (int index = 0; index < 17; ++index)
            {
                var skill = (JormHateSkill)index;
                if (HatredAttackTab(skill) != tab) continue;
                string name = JormHatredRules.Name(skill);
                if (!MatchesSkill(name)) continue;
                if (SkillButton(name))
                {
                    bool ok = c.DebugHatredSkill(index, out string reason);
                    Report(name, ok, reason);
                    if (ok) return true;
                }
            }
            // The hatred bite drop appears only on the Near tab and uses hatred support 3.
            if (tab == AttackTab.Near && MatchesSkill("Hass-Bisssturz") &&
                SkillButton("Hass-Bisssturz"))
            {
                bool ok = c.DebugHatredSupport(3, out string reason);
                Report("Hass-Bisssturz", ok, reason);
                if (ok) return true;
            }
            return false;
        }
        for (int index = 0; index < JormungandrCombatController.DebugClassicNames.Length; ++index)
        {
            if (ClassicAttackTab(index) != tab) continue;
            string name = JormungandrCombatController.DebugClassicNames[index];
            // The prefix is added before filtering, so classic indices 11 and up also match the
            // filter "Wut".
            if (index >= 11) name = "Wut · " + name;
            if (!MatchesSkill(name)) continue;
            if (SkillButton(name))
            {
                bool ok = c.DebugRealClassic(index, out string reason);
                Report(name, ok, reason);
                if (ok) return true;
            }
        }
        if (tab == AttackTab.Position)
        {
            for (int index = 0; index < JormungandrCombatController.DebugZoneCount; ++index)
            {
                string name = JormungandrCombatController.DebugZoneName(index);
                if (!MatchesSkill(name)) continue;
                if (SkillButton(name))
                {
                    bool ok = c.DebugRealZone(index, out string reason);
                    Report(name, ok, reason);
                    if (ok) return true;
                }
            }
        }
        if (tab == AttackTab.RiderBoat)
        {
            for (int index = 0; index < JormungandrCombatController.DebugMechanicNames.Length; ++index)
            {
                // Mechanics 6, 7 and 8 have their own buttons: 6 and 7 through the queued
                // automatic dive and coil, 8 through Achtzähne on the special page.
                if (index == 6 || index == 7 || index == 8) continue;
                string name = JormungandrCombatController.DebugMechanicNames[index];
                if (!MatchesSkill(name)) continue;
                if (SkillButton(name))
                {
                    bool ok = c.DebugRealMechanic(index, out string reason);
                    Report(name, ok, reason);
                    if (ok) return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Every button only queues. The automatic stance always uses real damage, while the manual
    /// stance, the demo and the single dive skills follow the toggle. Each diveNames index is
    /// passed on as the dive skill number.
    /// </summary>
    private void DrawDive(JormungandrCombatController c)
    {
        GUILayout.Label(c.Dive.Status, wrap);
        GUILayout.Label("Skill anklicken: falls nötig taucht der Boss automatisch ab. F6/Esc schließt nur das Menü; die Vormerkung bleibt aktiv. Keine sichtbaren Teleports.", wrap);
        realStanceDamage = GUILayout.Toggle(realStanceDamage, "Echter Schaden (aus = reine Vorschau)");
        if (SkillButton("Dive-Haltung · automatisch / echter Kampf"))
            Queue(PendingKind.RealDive, -1, "Automatische Dive-Haltung", true);
        if (SkillButton("Dive-Haltung · freie manuelle Skillwahl"))
            Queue(PendingKind.Dive, -1, "Manuelle Dive-Haltung", realStanceDamage);
        if (SkillButton("Dive-Komplettdemo")) Queue(PendingKind.Dive, -2, "Dive-Komplettdemo", realStanceDamage);
        for (int index = 0; index < diveNames.Length; ++index)
            if (SkillButton(diveNames[index])) Queue(PendingKind.Dive, index, diveNames[index], realStanceDamage);
    }
    /// <summary>
    /// Returns true when an immediate skill started. Weltengriff is queued instead, so it leaves
    /// the window open until TickPending starts it.
    /// </summary>
    private bool DrawSpecial(JormungandrCombatController c)
    {
        GUILayout.Label("Echte Spezialtests, ohne HP-Pflichtfortschritt zu überspringen.", wrap);
        bool hatred = menuBoss.Emotes.SeaHatred;
        if (SkillButton("Achtzähne · acht Einschläge"))
        {
            bool ok = hatred
                ? c.DebugHatredSupport(0, out string reason)
                : c.DebugRealMechanic(8, out reason);
            Report("Achtzähne", ok, reason);
            if (ok) return true;
        }
        if (hatred)
        {
            if (SkillButton("Weltengriff · vier Weltenbrecher"))
                Queue(PendingKind.WorldGrip, -1, "Weltengriff", true);
            // Runs from 17 up to the number of JormHateSkill values, covering the hatred skills
            // that DrawRealAttacks does not list.
            for (int index = 17;
                 index < Enum.GetValues(typeof(JormHateSkill)).Length; ++index)
            {
                string name = JormHatredRules.Name((JormHateSkill)index);
                if (SkillButton(name))
                {
                    bool ok = c.DebugHatredSkill(index, out string reason);
                    Report(name, ok, reason);
                    if (ok) return true;
                }
            }
            if (SkillButton("Brechende Krone · Gifthörner"))
            {
                bool ok = c.DebugHatredSupport(2, out string reason);
                Report("Brechende Krone", ok, reason);
                if (ok) return true;
            }
        }
        return false;
    }
    /// <summary>
    /// In hatred mode only a hint is shown. Otherwise each threat skill is queued with its list
    /// index, and Bisssturz is queued as skill 10.
    /// </summary>
    private void DrawThreat(JormungandrCombatController c)
    {
        if (menuBoss.Emotes.SeaHatred)
        {
            GUILayout.Label("Hass-Bisssturz und die eigenen Hass-Angriffe stehen unter Angriffe.", wrap);
            return;
        }
        GUILayout.Label(c.Threat.Status, wrap);
        realStanceDamage = GUILayout.Toggle(realStanceDamage, "Echter Schaden (aus = reine Vorschau)");
        if (SkillButton("Drohspirale · automatisch / echter Kampf"))
            Queue(PendingKind.RealCoil, -1, "Automatische Drohspirale", true);
        if (SkillButton("Drohspirale · frei halten")) Queue(PendingKind.Threat, -1, "Drohspirale", realStanceDamage);
        if (SkillButton("Komplettdemo")) Queue(PendingKind.Threat, -2, "Drohspirale-Demo", realStanceDamage);
        for (int index = 0; index < JormungandrThreatTest.Names.Length; ++index)
            if (SkillButton(JormungandrThreatTest.Names[index])) Queue(PendingKind.Threat, index, JormungandrThreatTest.Names[index], realStanceDamage);
        if (SkillButton("Bisssturz")) Queue(PendingKind.Threat, 10, "Bisssturz", realStanceDamage);
    }
    /// <summary>
    /// Saves GUI.enabled and restores it before every return. World and damage-profile controls
    /// depend on test actions and simulation rather than actions, so they work without a boss.
    /// Boss-dependent buttons need actions. Returns true when something started that should close
    /// the window.
    /// </summary>
    private bool DrawTools(JormungandrCombatController c, bool actions)
    {
        toolGroup = GUILayout.SelectionGrid(toolGroup, toolNames, 3);
        bool previous = GUI.enabled;
        if (toolGroup == 0)
        {
            GUILayout.Label("Boss-Respawn: " + JormungandrRespawnState.Format(Plugin.Instance.RespawnRemainingSeconds), wrap);
            GUI.enabled = previous && Plugin.TestActionsEnabled &&
                          JormungandrNetworkSession.CanSimulate;
            if (SkillButton("Boss-Respawn-Cooldown zurücksetzen")) feedback = Plugin.Instance.ResetRespawnCooldownForTest();
            if (SkillButton("Ragnarök auslösen")) feedback = JormungandrRagnarok.DebugBegin(false);
            if (SkillButton("Hass-Ragnarök auslösen")) feedback = JormungandrRagnarok.DebugBegin(true);
            DrawRagnarokTime();
            GUI.enabled = previous && actions;
            // The kill button closes the window only if the boss reports that the Ragnarök start
            // succeeded.
            if (SkillButton("Boss sofort töten · Ragnarök testen") && menuBoss.DebugStartRagnarok()) { GUI.enabled = previous; return true; }
            if (SkillButton("Fernkampf-Beule erzeugen")) feedback = menuBoss.DebugSpawnBlob() ? "Beule erzeugt." : "Limit oder keine freie Fläche.";
            if (SkillButton("Hass-Haltungs-Cooldowns zurücksetzen")) { c.ResetHeavyStances(); feedback = "Cooldowns zurückgesetzt."; }
            // The blessing reset is offered only while a boss exists and is not aggressive.
            if (menuBoss != null && !menuBoss.Aggro && SkillButton("Segen-Testfreigabe zurücksetzen"))
                feedback = JormungandrEmotes.ResetBlessingForTest();
            GUI.enabled = previous;
            JormungandrAudio.DrawDebug();
        }
        else if (toolGroup == 1)
        {
            GUILayout.Label("Nur Schadensprofil, keine Animation oder Hitbox. F7 empfohlen.", wrap);
            GUI.enabled = previous && Plugin.TestActionsEnabled &&
                          JormungandrNetworkSession.CanSimulate;
            bool normal = SkillButton("DMG-Lauf · alle Profile");
            bool hate = SkillButton("DMG-Lauf · alle Hassprofile");
            // A started run clears both probes and closes the window. Reopening the window while
            // it runs cancels the run in Update.
            if ((normal || hate) && JormungandrDamageRun.Start(out feedback, hate))
            { shieldProbeAt = 0f; probeIndex = -1; GUI.enabled = previous; return true; }
            // Schedules the blockable 80-damage probe 3 s ahead and binds it to the current world
            // and player. A second press reschedules it.
            if (SkillButton("Schildprobe · 80 Wuchtschaden in 3 s"))
            {
                shieldProbeWorld = ZNet.instance;
                shieldProbePlayer = Player.m_localPlayer;
                shieldProbeAt = Time.unscaledTime + 3f;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "Schildprobe in 3 Sekunden – blocken oder parieren");
                GUI.enabled = previous; return true;
            }
            GUI.enabled = previous && actions;
            var profiles = JormungandrAttackDamage.Profiles;
            for (int i = 0; i < profiles.Length; ++i)
            {
                var profile = profiles[i];
                // The label shows the profile's Sample value times 3, rounded. For example, Sample
                // 25 shows "75".
                if (!SkillButton(profile.Id + " · " + (profile.Sample * 3.0f).ToString("F0"))) continue;
                // Only one damage probe can be scheduled. Choosing another replaces the previous
                // index and restarts the 3 s delay.
                probeIndex = i; probeAt = Time.unscaledTime + 3.0f; probeWorld = ZNet.instance;
                probePlayer = Player.m_localPlayer; probeBoss = menuBoss;
                probePlayer.Message(MessageHud.MessageType.Center, "Schadensprobe in 3 Sekunden: " + profile.Id);
                GUI.enabled = previous; return true;
            }
        }
        else if (toolGroup == 2)
        {
            GUILayout.Label("F4 bleibt das Hauptmenü für Diagnostics. Alt+F6 setzt eine Logmarke.", wrap);
            GUILayout.Label(JormungandrDiagnostics.FullTestStatus, wrap);
            if (SkillButton(JormungandrDiagnostics.FullTestActive
                    ? "Volltest-Logging aus" : "Volltest-Logging an"))
                JormungandrDiagnostics.ToggleFullTest();
            if (SkillButton("Testlogs als ZIP sichern"))
                feedback = JormungandrDiagnostics.ExportTestLogs();
            if (SkillButton("Logmarke setzen"))
                feedback = JormungandrDiagnostics.PlaceMarker();
            if (c != null)
            {
                GUILayout.Label("Rollwinkel: " + c.RollDegrees.ToString("F1") + " | Maul: " + c.JawOpenDegrees.ToString("F1") + " | Kopfblick: " + c.HeadYawDegrees.ToString("F1"), wrap);
                GUILayout.Label("Rider: " + (menuBoss.RiderDebug != null ? menuBoss.RiderDebug.DiagnosticStatus : "kein Rider"), wrap);
                if (SkillButton("Diagnose-Snapshot loggen")) c.LogSnapshot("manual");
            }
            GUILayout.Label(JormungandrDiagnostics.ExtremeStatus, wrap);
            if (SkillButton("Extremaufnahme · 90 s"))
                feedback = JormungandrDiagnostics.StartExtreme() ? "Extremaufnahme läuft." : "Dateilog nicht verfügbar.";
            if (JormungandrDiagnostics.ExtremeActive && SkillButton("Extremaufnahme beenden"))
                JormungandrDiagnostics.StopExtreme("manual");
        }
        else if (toolGroup == 3 && c != null)
        {
            GUILayout.Label("Nur historische Animationsproben, ohne garantierten Kampftreffer. Kampffähigkeiten stehen oben in ihren eigenen Reitern.", wrap);
            GUI.enabled = previous && actions;
            // The animation lab offers only these test indices. Tests whose id is a rearing
            // posture are targeted at Self alone, all others at Self combined with Using.
            int[] indexes = { 0, 1, 2, 3, 5, 6, 7, 8, 9, 10, 11, 12, 13, 18, 22 };
            for (int i = 0; i < indexes.Length; ++i)
            {
                int testIndex = indexes[i];
                bool dropsToSurface = JormungandrRearing.IsPosture(JormungandrCombatController.Tests[testIndex].Id);
                JormTarget target = dropsToSurface ? JormTarget.Self : JormTarget.Self | JormTarget.Using;
                if (SkillButton(testNames[testIndex]))
                {
                    bool ok = c.StartTest(testIndex, target, out string reason);
                    Report(testNames[testIndex], ok, reason);
                    if (ok) { GUI.enabled = previous; return true; }
                }
            }
            c.PeacefulAuto = GUILayout.Toggle(c.PeacefulAuto, "Friedliche Bewegungen automatisch");
            for (int i = 0; i < JormungandrPeaceful.Names.Length; ++i)
            {
                if (SkillButton(JormungandrPeaceful.Names[i]))
                {
                    bool ok = c.StartPeace(i, true, out string reason);
                    Report(JormungandrPeaceful.Names[i], ok, reason);
                    if (ok) { GUI.enabled = previous; return true; }
                }
            }
        }
        else if (toolGroup == 4 && c != null)
        {
            GUILayout.Label("Vollständige Kampfproben · tatsächliche Positionen und Übergänge.", wrap);
            GUI.enabled = previous && actions;
            realStanceDamage = GUILayout.Toggle(realStanceDamage, "Echter Schaden");
            // names and scenarios are parallel arrays read with the same index, so they must keep
            // the same length and order.
            string[] names = { "Finale · letzter Biss", "Finale · eingeknickte Flanke", "Wiedereinstieg · erster Biss", "Rückanlauf" };
            var scenarios = new[] { JormungandrCombatController.FightScenario.FinaleBite, JormungandrCombatController.FightScenario.FinaleFolded, JormungandrCombatController.FightScenario.Return, JormungandrCombatController.FightScenario.Recontact };
            for (int i = 0; i < names.Length; ++i)
            {
                if (SkillButton(names[i]))
                {
                    bool ok = c.QueueFightScenario(scenarios[i], out string reason,
                                                   realStanceDamage);
                    Report(names[i], ok, reason);
                    if (ok) { GUI.enabled = previous; return true; }
                }
            }
        }
        GUI.enabled = previous; return false;
    }
    /// <summary>
    /// ready requires a live, locally managed boss. The automatic-fight toggle and all category
    /// content stay disabled while a request is pending, so the queue and manual commands cannot
    /// conflict.
    /// </summary>
    private void DrawWindow(int id)
    {
        var c = menuBoss?.Combat;
        bool ready = previousForDebug() && c != null;
        bool previous = GUI.enabled;
        GUILayout.Label(JormungandrLocalization.L(playerStatus), wrap);
        if (distances.Length > 0) GUILayout.Label(distances, wrap);
        if (c != null)
        {
            GUILayout.Label((menuBoss.Emotes.SeaHatred ? "HASS" : "NORMAL") + " | " + StateName(c.State) + " | P" + c.Mood + " | HP " + menuBoss.SharedHealth.Current.ToString("F0") + " / " + menuBoss.SharedHealth.Maximum.ToString("F0"), wrap);
            GUI.enabled = previous && ready && pending == PendingKind.None;
            c.AutomaticFight = GUILayout.Toggle(c.AutomaticFight, "Automatischer Kampf");
            GUI.enabled = previous;
            GUILayout.Label("Haltung: " + c.PostureName + " | " + c.PostureStage + " | Dive: " + c.Dive.Status, wrap);
            if (c.ForcedAchtzaehne)
                GUILayout.Label("HP-Pflichtsequenz aktiv – nicht durch F6 überspringbar.", wrap);
        }
        GUILayout.BeginHorizontal();
        GUI.enabled = previous && ready;
        if (SkillButton("Aktionen abbrechen"))
        {
            // Abort first drops any queued request. Tests stop and automatic fight switches off
            // only if the controller allows aborting now; otherwise its reason is shown.
            CancelPending("Test abgebrochen.");
            if (c.DebugCanAbortActions(out string reason))
            {
                c.AutomaticFight = false; c.StopTests("debug_cancel");
                feedback = "Sanfte Rückblendung / Auftauchen läuft.";
            }
            else feedback = reason;
        }
        GUI.enabled = previous;
        // The horizontal group is ended before Close and the early return, so GUILayout's begin
        // and end calls stay balanced.
        if (SkillButton("Schließen (F6 / Esc)")) { GUILayout.EndHorizontal(); Close("button_closed"); return; }
        GUILayout.EndHorizontal();
        GUILayout.Label(feedback, wrap);
        if (pending != PendingKind.None)
        {
            GUILayout.Label("Wartet: " + pendingName + " | " + pendingReason + " | " + Mathf.Max(0.0f, pendingDeadline - Time.unscaledTime).ToString("F0") + " s", wrap);
            if (SkillButton("Vorgemerkten Skill verwerfen"))
                CancelPending("Vormerkung abgebrochen; gestartete Haltung bleibt aktiv.");
        }
        int oldCategory = category;
        category = GUILayout.SelectionGrid(category, categoryNames, 5);
        if (category != oldCategory) scroll = Vector2.zero;
        scroll = GUILayout.BeginScrollView(scroll);
        bool startedSkill = false;
        // Category content is disabled while a request waits, and the non-tool categories
        // additionally need ready.
        GUI.enabled = previous && pending == PendingKind.None;
        if (category == 4)
        {
            startedSkill = DrawTools(c, ready);
        }
        else if (c == null) GUILayout.Label("Kein aktiver Boss. F8 zum Spawnen verwenden.", wrap);
        else
        {
            GUI.enabled = GUI.enabled && ready;
            if (category == 0) startedSkill = DrawRealAttacks(c);
            if (category == 1) DrawDive(c);
            if (category == 2) DrawThreat(c);
            if (category == 3) startedSkill = DrawSpecial(c);
        }
        GUI.enabled = previous;
        GUILayout.EndScrollView();
        // The window closes only after the scroll view has ended, keeping the layout groups
        // paired.
        if (startedSkill) { Close("skill_or_tool_started"); return; }
        if (!Plugin.TestActionsEnabled) GUILayout.Label("Testaktionen benötigen EnableLocalVisualTest=true.", wrap);
        // Only the top 22 units of the window act as the drag handle, so sliders and buttons below
        // still receive clicks.
        GUI.DragWindow(new Rect(0f, 0f, window.width, 22f));
    }
    /// <summary>
    /// With no running storm, the Great Darkness controls appear instead, but only while a local
    /// darkness is active. Seeking to 1790 s lands 10 s before the 1800 s that the 30:00 label
    /// shows.
    /// </summary>
    private void DrawRagnarokTime()
    {
        var storm = JormungandrRagnarok.Active;
        if (storm == null || !storm.Running)
        {
            if (JormGreatDarkness.DebugActive)
            {
                GUILayout.Label("Grosse Dunkelheit · " + StormClock(JormGreatDarkness.DebugElapsed) + " / 30:00", wrap);
                if (JormGreatDarkness.SharedActive)
                {
                    GUILayout.Label("Echte Online-Dunkelheit wird vom Server verwaltet.", wrap);
                    return;
                }
                if (GUILayout.Button("Dunkelheit · letzte 10 Sekunden"))
                    JormGreatDarkness.DebugSeek(1790f);
                if (GUILayout.Button("Rückkehr des Lichts · Vorschau"))
                    JormGreatDarkness.DebugSeek(1800f);
                if (GUILayout.Button("Dunkelheit beenden"))
                    JormGreatDarkness.DebugSeek(1859f);
            }
            return;
        }
        // A storm different from the one captured replaces it, and the slider resets to that
        // storm's current time instead of keeping an old value.
        if (storm != menuStorm) { menuStorm = storm; requestedStormTime = storm.DebugElapsed; }
        GUILayout.Label(JormungandrLocalization.L((storm.HatredStorm ? "Hass-Ragnarök · " : "Ragnarök · ") + StormClock(storm.DebugElapsed) + " / 12:00"), wrap);
        if (!storm.CanDebugSeek)
        {
            GUILayout.Label("Echte Online-Zeitlinie wird vom Server verwaltet.", wrap);
            return;
        }
        // The slider ends one second before DebugDuration, so a jump never targets the exact end.
        requestedStormTime = GUILayout.HorizontalSlider(requestedStormTime, 0f, JormungandrRagnarok.DebugDuration - 1f);
        if (GUILayout.Button(JormungandrLocalization.L("Springen zu " + StormClock(requestedStormTime))))
            storm.DebugSeek(requestedStormTime);
        if (storm.HatredStorm)
        {
            // Each preset writes requestedStormTime before seeking, so the slider follows the
            // jump. For example, 595 s formats as 9:55.
            if (GUILayout.Button("Verdichtung · 1:00")) storm.DebugSeek(requestedStormTime = 60f);
            if (GUILayout.Button("Aufladung · 5:00")) storm.DebugSeek(requestedStormTime = 300f);
            if (GUILayout.Button("Kritische Masse · 8:00")) storm.DebugSeek(requestedStormTime = 480f);
            if (GUILayout.Button("Supernova · 9:55")) storm.DebugSeek(requestedStormTime = 595f);
            if (GUILayout.Button("Erlöschen · 11:00")) storm.DebugSeek(requestedStormTime = 660f);
        }
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(JormungandrLocalization.L("Falscher Morgen · 10:49"))) storm.DebugSeek(requestedStormTime = 649f);
        if (GUILayout.Button(JormungandrLocalization.L("Morgengrauen · 11:24"))) storm.DebugSeek(requestedStormTime = 684f);
        if (GUILayout.Button(JormungandrLocalization.L("Letzte Sekunden · 11:53"))) storm.DebugSeek(requestedStormTime = 713f);
        GUILayout.EndHorizontal();
        if (storm.HatredStorm && GUILayout.Button(JormungandrLocalization.L("Kontur im schwarzen Loch · 0:45")))
            storm.DebugSeek(requestedStormTime = 45f);
    }
    /// <summary>
    /// Formats seconds as minutes and seconds after flooring: 684.7 becomes 684, which is 11
    /// minutes and 24 seconds, shown as "11:24".
    /// </summary>
    private static string StormClock(float seconds)
    {
        int rounded = Mathf.FloorToInt(seconds);
        return (rounded / 60).ToString("00") + ":" + (rounded % 60).ToString("00");
    }
    /// <summary>
    /// Returns "belegt" when any bit of part is set in reserved, otherwise "frei".
    /// </summary>
    private static string Slot(JormBodyResource reserved, JormBodyResource part)
    {
        return (reserved & part) != 0 ? "belegt" : "frei";
    }
    /// <summary>
    /// Any state not listed, including values added to the enum later, is shown as "Wartet".
    /// </summary>
    private static string StateName(JormCombatState value)
    {
        switch (value)
        {
            case JormCombatState.Roaming: return "Patrouille";
            case JormCombatState.Engaged: return "Aggressiv";
            case JormCombatState.Emerging: return "Auftauchen";
            case JormCombatState.Defeated: return "Besiegt";
            case JormCombatState.Suspended: return "Unterbrochen";
            default: return "Wartet";
        }
    }
    /// <summary>
    /// Every phase other than Active and Windup is shown as "Erholung".
    /// </summary>
    private static string PhaseName(JormActionPhase value)
    {
        switch (value)
        {
            case JormActionPhase.Active: return "Ausfuehrung";
            case JormActionPhase.Windup: return "Vorbereitung";
        }
        return "Erholung";
    }
    /// <summary>
    /// The user closes (key, button, focus loss) keep a pending request and its captured context,
    /// so Update can keep checking it. Every other reason cancels the request and clears the
    /// context. When the window is already closed, only that cleanup runs.
    /// </summary>
    private void Close(string reason)
    {
        bool keepPending = pending != PendingKind.None &&
            (reason == "menu_closed" || reason == "button_closed" || reason == "focus_lost");
        if (!keepPending) CancelPending("Vormerkung verworfen: " + reason);
        if (!open)
        {
            if (!keepPending)
            {
                menuBoss = null;
                menuStorm = null;
                menuWorld = null;
            }
            return;
        }
        resize.Reset();
        open = false;
        // Input stays blocked through the next frame as well, so the closing key press is not
        // handled as gameplay input.
        suppressThroughFrame = Time.frameCount + 1;
        if (!keepPending)
        {
            menuBoss = null;
            menuStorm = null;
            menuWorld = null;
        }
        else
            JormungandrDiagnostics.Event("F6_QUEUE_DETACHED",
                "name=" + pendingName + " reason=" + reason);
        // The captured cursor state is restored only when no other UI is open. Otherwise the
        // cursor stays free for that UI.
        if (OtherUI())
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        else
        {
            Cursor.lockState = savedLock;
            Cursor.visible = savedVisible;
        }
        JormungandrDiagnostics.Event("COMBAT_UI", "open=false reason=" + reason);
    }
    /// <summary>
    /// Losing focus stops any damage run and closes the window but keeps a queued request. That
    /// request will not dispatch until focus returns, though its deadline keeps running.
    /// </summary>
    private void OnApplicationFocus(bool focused) {
        if (!focused) { JormungandrDamageRun.Stop("focus_lost"); Close("focus_lost"); }
    }
    private void OnDisable() { JormungandrDamageRun.Stop("ui_disabled"); Close("ui_disabled"); }
    /// <summary>
    /// Removes the Harmony patches and clears the static instance only if it still refers to this
    /// object, so another menu object's registration is not wiped.
    /// </summary>
    internal void Shutdown()
    {
        JormungandrDamageRun.Stop("ui_destroyed"); Close("ui_destroyed");
        if (inputGuard != null) { inputGuard.UnpatchSelf(); inputGuard = null; }
        if (instance == this) instance = null;
    }
    private void OnDestroy() { Shutdown(); }
}
