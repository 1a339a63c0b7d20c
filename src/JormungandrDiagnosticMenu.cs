/*
 * Provides an opt-in, client-only IMGUI window for switching diagnostic capture options at
 * runtime. Install registers two config entries and attaches one component to the owner object,
 * unless the run is headless. Update opens and closes the window on the configured key. When it
 * opens, it saves the cursor state, records the current world and local player, and zeroes player
 * controls. Close restores the cursor and blocks input for one more frame, which other code reads
 * through the static IsOpen and BlockingInput properties. Every button action goes through Run, so
 * an exception becomes on-screen feedback instead of breaking the GUI pass.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    internal sealed class JormungandrDiagnosticMenu : MonoBehaviour
    {
        /// <summary>
        /// Shared by the static properties; each Install call replaces it, and OnDestroy clears it
        /// only when it still points at the destroyed component.
        /// </summary>
        static JormungandrDiagnosticMenu instance;
        ConfigEntry<KeyCode> key;
        ConfigEntry<bool> menuEnabled;
        bool open;
        /// <summary>
        /// The starting value of -1 keeps BlockingInput false until the first Close, because frame
        /// counts are never negative.
        /// </summary>
        int suppressUntil = -1;
        /// <summary>
        /// Captured at open time; if the ZNet instance or the local player later differs from
        /// these, Update closes the window.
        /// </summary>
        ZNet openedWorld;
        Player openedPlayer;
        /// <summary>
        /// Cursor state from before opening, which Close puts back unless another UI has opened in
        /// the meantime.
        /// </summary>
        CursorLockMode savedLock;
        bool savedVisible;
        Rect window;
        readonly JormResizableWindow resize = new JormResizableWindow("Diagnostics", 620, 700);
        Vector2 scroll;
        GUIStyle wrap;
        /// <summary>
        /// Holds the last exception message or operation result; it is not cleared on close, so it
        /// still shows when the window is reopened.
        /// </summary>
        string feedback = "";

        internal static bool IsOpen { get { return instance != null && instance.open; } }
        /// <summary>
        /// Stays true through the frame after Close, because Close sets suppressUntil to frameCount
        /// + 1. Closing on frame 100 blocks input through frame 101, so the key press that closed
        /// the menu does not also reach the game.
        /// </summary>
        internal static bool BlockingInput { get { return instance != null && (instance.open || Time.frameCount <= instance.suppressUntil); } }
        internal static void Install(ConfigFile config, GameObject owner)
        {
            // Both entries are bound before the headless check, so they are registered even when
            // no component is installed.
            var enabled = config.Bind("Diagnostics", "EnableDiagnosticMenu", false,
                "Opt in to the local live diagnostic menu. Disabled by default in all builds; independent of development tools and recording. No remote authority.");
            var menuKey = config.Bind("Diagnostics", "MenuKey", KeyCode.F12,
                "Local live diagnostic menu shortcut. Requires EnableDiagnosticMenu. None disables the shortcut.");
            // Headless runs have no local player or GUI; install nothing.
            if (JormungandrNetworkSession.Headless) { return; }
            instance = owner.AddComponent<JormungandrDiagnosticMenu>();
            instance.key = menuKey;
            instance.menuEnabled = enabled;
        }

        /// <summary>
        /// Chooses the German or English text based on the localization flag.
        /// </summary>
        static string T(string de, string en) { return JormungandrLocalization.German ? de : en; }

        /// <summary>
        /// True when any other input-taking UI is active; the menu then refuses to open, and an
        /// open menu closes.
        /// </summary>
        static bool OtherUI()
        {
            return Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
                || Menu.IsVisible() || InventoryGui.IsVisible()
                || JormungandrCombatDebugMenu.IsOpen
                || JormungandrWandererDialog.DiagnosticMenuBlocked;
        }

        void Update()
        {
            // When the menu is disabled in config, or the key is missing or None, the window is
            // force-closed on every frame.
            if (menuEnabled == null || menuEnabled.Value != true)
            {
                Close();
                return;
            }
            if (key == null || key.Value == KeyCode.None) { Close(); return; }
            var toggle = Input.GetKeyDown(key.Value);
            var player = Player.m_localPlayer;
            if (open)
            {
                // An open window closes on a second key press, on Escape, when the player is
                // missing, dead or replaced, when the world changes, or when another UI appears.
                if (toggle || Input.GetKeyDown(KeyCode.Escape) || player == null || player != openedPlayer
                        || player.IsDead() || ZNet.instance != openedWorld || OtherUI()) { Close(); }
                return;
            }
            if (!toggle || player == null || player.IsDead() || ZNet.instance == null || OtherUI()) { return; }
            // The window will not open unless the combat debug menu reports its input guards are
            // ready; it shows a centered message instead.
            if (!JormungandrCombatDebugMenu.InputGuardsReady)
            {
                player.Message(MessageHud.MessageType.Center,
                    "Jormungandr: diagnostic menu input guards unavailable",
                    0, null, false);
                return;
            }
            // The cursor state is saved before it is changed below, so Close can put back what the
            // game had.
            savedLock = Cursor.lockState;
            savedVisible = Cursor.visible;
            openedWorld = ZNet.instance;
            openedPlayer = player;
            // Centers a 580 by 650 window in scaled screen space; at a width of 1920, x = (1920 -
            // 580) / 2 = 670.
            window = new Rect((JormUiScale.Width - 580f) / 2f, (JormUiScale.Height - 650f) / 2f, 580f, 650f);
            open = true;
            // Zeroes every movement and action input so the player stops acting while the menu is
            // open.
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        void Close()
        {
            // Returns early when already closed, so the many callers (Update, focus loss, disable,
            // destroy) can call Close freely without overwriting the cursor again.
            if (!open) { return; }
            resize.Reset();
            open = false;
            suppressUntil = Time.frameCount + 1;
            openedWorld = null; openedPlayer = null;
            // Do not restore stale menu-open lock state over another newly opened UI.
            if (OtherUI()) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; return; }
            Cursor.lockState = savedLock;
            Cursor.visible = savedVisible;
        }

        /// <summary>
        /// Losing application focus closes the window so the cursor does not stay unlocked in the
        /// background.
        /// </summary>
        void OnApplicationFocus(bool focused) { if (!focused) { Close(); } }
        void OnDisable() { Close(); }
        void OnDestroy()
        {
            Close();
            if (instance == this) { instance = null; }
        }

        void OnGUI()
        {
            // The using block ends the scaling scope even if drawing throws.
            using (JormUiScale.Scope scope = JormUiScale.Begin())
            {
                this.DrawScaledGui();
            }
        }

        void DrawScaledGui()
        {
            if (!open) { return; }
            // The wrapping label style is built lazily here because GUI.skin can only be read
            // during OnGUI.
            if (wrap == null) { wrap = new GUIStyle(GUI.skin.label) { wordWrap = true }; }
            resize.Draw(ref window, 31449, Draw, "Jormungandr | " + T("Live-Diagnose", "Live diagnostics"), null);
        }

        /// <summary>
        /// Wraps every user-triggered diagnostics call; a failure is logged as a warning and its
        /// message is shown in the window.
        /// </summary>
        void Run(Action operation)
        {
            try { operation(); }
            catch (Exception exception)
            {
                feedback = exception.Message;
                UnityEngine.Debug.LogWarning("[JORMDIAG] Live menu: " + exception);
            }
        }

        void Draw(int id)
        {
            scroll = GUILayout.BeginScrollView(scroll);
            GUILayout.Label(T("Nur dieser Client. Kein Einfluss auf Bossrechte oder andere Spieler. Dedicated Server separat konfigurieren. Einstellungen werden lokal gespeichert.", "This client only. No boss authority or other player changes. Configure dedicated server separately. Settings are saved locally."), wrap);
            // Read once per draw; the capture button's lambda captures this value, so it applies
            // the opposite of the state the label showed.
            bool on = JormungandrDiagnostics.Enabled;
            GUILayout.Label(T("Aufnahme: ", "Capture: ") + (on ? T("AN", "ON") : T("AUS", "OFF")));
            GUILayout.Label(JormungandrDiagnostics.CaptureFileStatus);
            if (JormungandrDiagnostics.FileUnavailable)
            {
                GUILayout.Label(T("Dateilimit oder Schreibfehler erreicht. Kein weiteres Dateilog bis Neustart. Ereignisse weiterhin in BepInEx.", "File limit or write error reached. No more file logs until restart. Events still go to BepInEx."), wrap);
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(on
                    ? T("Alles ausschalten", "Disable capture")
                    : T("Aufnahme einschalten", "Enable capture")))
            { Run(() => JormungandrDiagnostics.SetCapture(!on)); }
            if (GUILayout.Button(T("Standard", "Standard"))) { Run(() => JormungandrDiagnostics.ApplyCapturePreset(false)); }
            if (GUILayout.Button("MaximumDiagnostics")) { Run(() => JormungandrDiagnostics.ApplyCapturePreset(true)); }
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            Toggle(JormungandrDiagnostics.CaptureOption.FullTest, T("Volltest: Netzwerk, Kampf, Chat, Performance", "Full test: network, combat, chat, performance"));
            Toggle(JormungandrDiagnostics.CaptureOption.EveryFrame, T("Jeden Frame protokollieren", "Log every frame"));
            Toggle(JormungandrDiagnostics.CaptureOption.AllBones, T("Alle 82 Knochen pro Snapshot", "All 82 bones per snapshot"));
            Toggle(JormungandrDiagnostics.CaptureOption.ColliderDetails, T("Detaillierte Collider-Dumps", "Detailed collider dumps"));
            Toggle(JormungandrDiagnostics.CaptureOption.HitDecisions, T("Alle Trefferentscheidungen", "All hit decisions"));
            Toggle(JormungandrDiagnostics.CaptureOption.ResourceCensus, T("Ressourcen-Zaehlung (Volltest)", "Resource census (full test)"));
            Toggle(JormungandrDiagnostics.CaptureOption.Mirror, T("Snapshots zusaetzlich in LogOutput.log", "Also mirror snapshots to LogOutput.log"));

            GUILayout.Space(8f);
            GUILayout.Label(T("Erweiterte Diagnosen", "Extended diagnostics"));
            Toggle(JormungandrDiagnostics.CaptureOption.OwnerHandover, "Owner-Wechsel / handover");
            Toggle(JormungandrDiagnostics.CaptureOption.MotionJumps, "Positionsspruenge / motion jumps");
            Toggle(JormungandrDiagnostics.CaptureOption.BodyGeometry, "Koerpergeometrie / body geometry");
            Toggle(JormungandrDiagnostics.CaptureOption.AttackChoices, "Angriffsauswahl / attack choices");
            Toggle(JormungandrDiagnostics.CaptureOption.PlayerTargets, "Alle Spieler / player targets");
            Toggle(JormungandrDiagnostics.CaptureOption.ControllerWatchdog, "Controller-Watchdog (nur Diagnose)");
            Toggle(JormungandrDiagnostics.CaptureOption.VesselTransactions, "Schlangenboote / vessels");
            Toggle(JormungandrDiagnostics.CaptureOption.ForgeTransactions, "Weltenschmiede / forge");
            Toggle(JormungandrDiagnostics.CaptureOption.BuffRecipients, "Buff-Empfaenger / buff recipients");
            GUILayout.Label(T("Volltest enthaelt bereits regelmaessige Knochen-/Collider-Dumps. Maximum aktiviert auch Frame-Logging, kann FPS kosten und zeichnet eigenen Chat auf.", "Full test already includes periodic bone/collider dumps. Maximum also enables frame logging, can reduce FPS and records outgoing chat."), wrap);

            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Snapshot: ", "Snapshot: ") + JormungandrDiagnostics.SampleSeconds.ToString("0.##") + " s");
            float[] snapshotChoices = { 0.05f, 0.25f, 0.5f, 1f, 5f };
            foreach (float seconds in snapshotChoices)
            {
                // Each loop iteration has its own seconds variable, so every button's lambda
                // passes its own interval.
                if (GUILayout.Button(seconds.ToString("0.##"))) { Run(() => JormungandrDiagnostics.SetCaptureInterval(false, seconds)); }
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Collider: " + JormungandrDiagnostics.ColliderSeconds.ToString("0.#") + " s");
            float[] ColliderChoices = { 1f, 5f, 15f, 30f };
            foreach (float seconds in ColliderChoices)
            {
                if (GUILayout.Button(seconds.ToString("0")))
                { Run(() => JormungandrDiagnostics.SetCaptureInterval(true, seconds)); }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            GUILayout.Label(JormungandrDiagnostics.ExtremeStatus);
            if (GUILayout.Button(JormungandrDiagnostics.ExtremeActive
                    ? T("Extremaufnahme beenden", "Stop extreme trace")
                    : T("90 Sekunden Extremaufnahme", "90 second extreme trace")))
            {
                // An active trace is stopped. Otherwise capture is switched on if it was off, then
                // the trace is started, and a false result reports that the file is unavailable.
                Run(() =>
                {
                    if (JormungandrDiagnostics.ExtremeActive) { JormungandrDiagnostics.StopExtreme("live_menu"); return; }
                    if (!JormungandrDiagnostics.Enabled) { JormungandrDiagnostics.SetCapture(true); }
                    if (!JormungandrDiagnostics.StartExtreme()) { feedback = "Diagnostic file unavailable"; }
                });
            }
            GUILayout.BeginHorizontal();
            // PlaceMarker and ExportTestLogs return text that replaces the feedback line.
            if (GUILayout.Button(T("Logmarke setzen", "Place log marker"))) { Run(() => feedback = JormungandrDiagnostics.PlaceMarker()); }
            if (GUILayout.Button(T("Logs als ZIP exportieren", "Export logs as ZIP"))) { Run(() => feedback = JormungandrDiagnostics.ExportTestLogs()); }
            GUILayout.EndHorizontal();
            GUILayout.Label(T("Export nach dem Test verwenden (kann kurz blockieren).", "Export after testing (may briefly block)."), wrap);
            if (!string.IsNullOrEmpty(feedback)) { GUILayout.Label(feedback, wrap); }
            // The Close button sits outside the scroll view so it stays visible however far the
            // content is scrolled.
            GUILayout.EndScrollView();
            if (GUILayout.Button(T("Schliessen", "Close"))) { Close(); }
            // Makes the top 20 pixels of the window a drag handle.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
        }

        /// <summary>
        /// Writes only when the user changes the checkbox, so redrawing each frame does not call
        /// SetCaptureOption again and again.
        /// </summary>
        void Toggle(JormungandrDiagnostics.CaptureOption option, string label)
        {
            bool old = JormungandrDiagnostics.CaptureSetting(option);
            bool value = GUILayout.Toggle(old, label);
            if (old != value) { Run(() => JormungandrDiagnostics.SetCaptureOption(option, value)); }
        }
    }
}
