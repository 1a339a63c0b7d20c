/*
 * Shows a conversation window for a shrine-bound wanderer using Unity's immediate-mode GUI, and
 * stops the local player from moving, acting or turning the camera while the window is open. Awake
 * installs Harmony prefixes on player input, controls and mouse capture, plus a transpiler on the
 * camera update. All of them read the static Blocking flag, which is true while a shrine is set
 * and for one frame after Close. Open resets the sub-view fields, and Update closes the window
 * when its context changes. Draw routes each frame to one sub-view, picked by flags checked in a
 * fixed priority order.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Order 1500 makes Unity run this component's Update and LateUpdate after scripts with a lower
    /// order value. The cursor unlock in LateUpdate therefore comes after their changes within the
    /// same frame.
    /// </summary>
    [DefaultExecutionOrder(1500)]
    public sealed class JormungandrWandererDialog : MonoBehaviour
    {
        /// <summary>
        /// The single live dialog. Awake sets it and OnDestroy clears it. The static Harmony
        /// prefixes, Open and TryOpenEcho have no instance of their own and reach all dialog state
        /// through this field.
        /// </summary>
        private static JormungandrWandererDialog instance;
        /// <summary>
        /// Owns every patch this class applies. UnpatchSelf, called on a failed setup or on
        /// destroy, removes only these patches.
        /// </summary>
        private HarmonyLib.Harmony hooks;
        /// <summary>
        /// Last frame number on which input is still blocked after the window closes; -1 means no
        /// suppression. Close sets it to the current frame plus one, so the closing frame and the
        /// next frame both stay blocked.
        /// </summary>
        private int suppressThroughFrame = -1;
        /// <summary>
        /// Non-null while the dialog is open. Unity's overloaded bool conversion also treats a
        /// destroyed shrine as absent, which lets Blocking, LateUpdate and DrawScaledGui stop as
        /// soon as the shrine object is gone.
        /// </summary>
        private JormungandrWandererShrine shrine;
        /// <summary>
        /// The network instance captured by Open. If ZNet.instance later differs, Update closes the
        /// dialog, so state from one world session never carries into another.
        /// </summary>
        private ZNet world;
        /// <summary>
        /// The scene for which the native material audit last ran. Update compares it with
        /// ZNetScene.instance so the audit runs once per scene rather than once per frame.
        /// </summary>
        private ZNetScene auditedScene;
        private Player player;
        /// <summary>
        /// Cursor lock and visibility from before Open. Close restores them, unless another UI is
        /// open at that moment and needs a free cursor.
        /// </summary>
        private CursorLockMode savedLock;
        private bool savedVisible;
        /// <summary>
        /// True only after all four input patches are applied. Open and TryOpenEcho refuse to open
        /// without it, so the window can never appear while the player can still move underneath
        /// it.
        /// </summary>
        private bool guardsReady;
        /// <summary>
        /// Chooses the main-menu reply. 0 is the greeting, 1 to 5 are the replies to the first five
        /// main questions, and any other value (6 from the sixth question) falls through to the
        /// last reply text in Draw.
        /// </summary>
        private int line;
        private bool trading;
        /// <summary>
        /// -1 shows the event intro or base text; otherwise it is the index of the chosen event
        /// question, passed to JormungandrWandererEvents.Answer.
        /// </summary>
        private int eventQuestion = -1;
        private bool chronicle;
        /// <summary>
        /// When zero or more, Draw shows this attention topic before every other view. It is set by
        /// Open and advanced by DrawAttention until JormungandrWandererAttention.Next returns a
        /// negative value.
        /// </summary>
        private int attentionTopic = -1;
        /// <summary>
        /// Index of the archived attention topic being reread, or -1 for the archive list.
        /// </summary>
        private int archiveTopic = -1;
        private bool topics;
        private bool personalTopics;
        /// <summary>
        /// Set when JormungandrWandererTrust.Speak refuses a question. While trust is paused it
        /// makes Draw and TopicAnswer show the refusal text instead of the last reply.
        /// </summary>
        private bool speechRefused;
        private bool giftDialog;
        /// <summary>
        /// True after Accept returned "ok" in this gift view. It hides the offer even if
        /// JormungandrWandererGifts.Pending has not caught up yet.
        /// </summary>
        private bool giftAccepted;
        private bool eventDialog;
        private bool eventHatred;
        /// <summary>
        /// True while an event shows only its intro and a Continue button. The question list
        /// appears only after CompleteIntro.
        /// </summary>
        private bool eventIntro;
        private bool archiveOpen;
        private bool favorOpen;
        /// <summary>
        /// 0 or 1, chosen once per opening and passed to the greeting so the greeting stays the
        /// same for the whole conversation.
        /// </summary>
        private int greetingVariant;
        private string favorNotice;
        private Vector2 archiveScroll;
        private Vector2 mainScroll;
        private bool echoDialog;
        /// <summary>
        /// -1 shows the list of the four echo memories; 0 to 3 reads that memory, one page at a
        /// time.
        /// </summary>
        private int echoMemory = -1;
        /// <summary>
        /// Page within the current memory, from 0 to 2. Page 2 turns the right-hand button into the
        /// completion button.
        /// </summary>
        private int echoPage;
        private Vector2 echoScroll;
        private Vector2 eventScroll;
        /// <summary>
        /// Selected topic index, or -1 before any topic is asked. Its meaning depends on
        /// personalTopics.
        /// </summary>
        private int topic = -1;
        /// <summary>
        /// One slot for each of the six main questions. Each slot holds the variant last returned
        /// by Trust.Speak for that question, and Open clears them all so every conversation starts
        /// again from the base replies.
        /// </summary>
        private readonly int[] mainVisits = new int[6];
        /// <summary>
        /// Covers the fixed TopicDe topics first, then the world lore topics. An index below
        /// TopicDe.Length is a fixed topic; the rest are shifted into the world arrays.
        /// </summary>
        private readonly int[] topicVisits = new int[TopicDe.Length + JormungandrWandererPersonalLore.WorldDe.Length];
        private readonly int[] personalVisits = new int[JormungandrWandererPersonalLore.PersonalDe.Length];
        /// <summary>
        /// Chronicle chapter being read, or -1 for the chapter list. A chapter that is no longer
        /// valid or known also falls back to the list.
        /// </summary>
        private int readingChapter = -1;
        /// <summary>
        /// Tags which offer the current tradeResult belongs to: chronicle chapters 0 to 4,
        /// materials 6 to 7, decor recipes 8 plus their index, barter and relics 100 plus their
        /// index. Barter and relics share a range but sit on different tabs, and changing tab
        /// clears the result.
        /// </summary>
        private int resultChapter = -1;
        /// <summary>
        /// Chronicle chapter under discussion, or -1. When zero or more, Draw shows the discussion
        /// instead of the chronicle list.
        /// </summary>
        private int discussionChapter = -1;
        private int discussionQuestion = -1;
        /// <summary>
        /// Selected barter amount for each direction: index 1 trades scales for ore and index 0 the
        /// reverse. Open does not reset these, so the last choice survives reopening.
        /// </summary>
        private readonly int[] barterAmounts = { 1, 1 };
        /// <summary>
        /// Active trade tab: 1 materials, 2 decorations, 3 relics. Open does not reset it either.
        /// </summary>
        private int tradeTab = 1;
        private string giftResult;
        private string giftNotice;
        private Vector2 topicScroll;
        private Vector2 chronicleScroll;
        private Vector2 discussionScroll;
        private Vector2 discussionAnswerScroll;
        private string tradeResult;
        private Vector2 tradeScroll;
        /// <summary>
        /// GUI styles are built lazily by InitStyles from inside OnGUI, because GUI.skin can only
        /// be read during OnGUI.
        /// </summary>
        private GUIStyle wrap;
        private GUIStyle frameStyle;
        private GUIStyle headingStyle;
        private GUIStyle subtitleStyle;
        private GUIStyle choiceStyle;
        private GUIStyle leaveStyle;
        private GUIStyle giftChoiceStyle;
        /// <summary>
        /// One-pixel solid textures created by InitStyles and destroyed in OnDestroy. Unity does
        /// not free textures created at runtime on its own.
        /// </summary>
        private Texture2D panelTexture;
        private Texture2D goldTexture;
        private Texture2D choiceTexture;
        private Texture2D hoverTexture;
        private Texture2D giftFrameTexture;
        private Texture2D giftButtonTexture;
        private Texture2D giftHoverTexture;
        /// <summary>
        /// Window position and size in scaled GUI units. Open recentres it, and resize.Draw updates
        /// it through the ref parameter while the user drags or resizes.
        /// </summary>
        private Rect rect;
        /// <summary>
        /// Reset on every Open and Close, so each conversation starts from the size computed in
        /// Open.
        /// </summary>
        private readonly JormResizableWindow resize =
            new JormResizableWindow("Wanderer", 650, 530);

        /// <summary>
        /// True while the dialog is open or during the suppression frames after Close. For example,
        /// after Close at frame 100 sets the limit to 101, frames 100 and 101 block and frame 102
        /// does not.
        /// </summary>
        private static bool Blocking
        {
            get
            {
                // Unity's bool conversion makes a destroyed dialog count as absent, so the patches
                // stop blocking as soon as the component is gone.
                return (bool)instance &&
                    ((bool)instance.shrine ||
                     Time.frameCount <= instance.suppressThroughFrame);
            }
        }

        /// <summary>
        /// Gives other code the same open-or-suppressed state, without exposing the instance
        /// itself.
        /// </summary>
        internal static bool DiagnosticMenuBlocked { get { return Blocking; } }

        /// <summary>
        /// Setup runs in two phases. The four input prefixes are all or nothing: any lookup or
        /// patch failure removes whatever was applied and leaves guardsReady false. The camera
        /// scroll transpiler is optional: if it fails, the dialog still works and only the zooming
        /// is left unfiltered.
        /// </summary>
        private void Awake()
        {
            instance = this;
            try
            {
                // The lookups request exact parameter lists. Both TakeInput overloads must return
                // bool, because their prefixes write a bool through __result and skip the original
                // method.
                MethodInfo take = AccessTools.Method(
                    typeof(Player), "TakeInput", Type.EmptyTypes);
                MethodInfo take2 = AccessTools.Method(
                    typeof(PlayerController), "TakeInput",
                    new[] { typeof(bool) });
                MethodInfo controls = AccessTools.Method(
                    typeof(Player), "SetControls");
                MethodInfo capture = AccessTools.Method(
                    typeof(GameCamera), "UpdateMouseCapture",
                    Type.EmptyTypes);
                // Throwing here sends every missing method through the same catch, so the fallback
                // is always a full rollback.
                if (take == null || take.ReturnType != typeof(bool) ||
                    take2 == null || take2.ReturnType != typeof(bool) ||
                    controls == null || capture == null)
                    throw new InvalidOperationException("Missing local input hooks");
                hooks = new HarmonyLib.Harmony(
                    "custom.jormungandr.worldserpent.wanderer_dialog");
                hooks.Patch(take, prefix: new HarmonyMethod(
                    typeof(JormungandrWandererDialog), nameof(GuardPlayer)));
                hooks.Patch(take2, prefix: new HarmonyMethod(
                    typeof(JormungandrWandererDialog), nameof(GuardController)));
                hooks.Patch(controls, prefix: new HarmonyMethod(
                    typeof(JormungandrWandererDialog), nameof(GuardControls)));
                hooks.Patch(capture, prefix: new HarmonyMethod(
                    typeof(JormungandrWandererDialog), nameof(GuardCapture)));
                guardsReady = true;
            }
            catch (Exception exception)
            {
                // Removes any patch applied before the failure, so the game is never left with
                // only part of the input guard.
                if (hooks != null) hooks.UnpatchSelf();
                hooks = null;
                JormungandrDiagnostics.LogException(
                    "WANDERER_UI_INIT", exception);
            }
            // The scroll filter depends on hooks, which exists only when the first phase
            // succeeded.
            if (!guardsReady) return;
            try
            {
                MethodInfo cameraUpdate = AccessTools.Method(
                    typeof(GameCamera), "UpdateCamera",
                    new[] { typeof(float) });
                if (cameraUpdate == null)
                    throw new MissingMethodException(
                        "GameCamera.UpdateCamera(float)");
                // A transpiler rewrites the IL of UpdateCamera once, when it is patched. It adds
                // no cost per frame apart from the filter calls it inserts.
                hooks.Patch(cameraUpdate,
                    transpiler: new HarmonyMethod(typeof(
                        JormungandrWandererDialog),
                        nameof(FilterCameraScrollCalls)));
            }
            catch (Exception exception)
            {
                JormungandrDiagnostics.LogException(
                    "WANDERER_SCROLL_GUARD_INIT", exception);
            }
        }

        /// <summary>
        /// Inserted directly after each scroll-wheel read in the camera update. It takes the value
        /// just read from the stack and returns 0 while Blocking, so the camera does not zoom while
        /// the GUI scroll views use the wheel.
        /// </summary>
        private static float FilterCameraScroll(float delta)
        {
            return Blocking ? 0f : delta;
        }

        /// <summary>
        /// Copies every instruction unchanged. After each matching static call, it appends a call
        /// to FilterCameraScroll. That call pops the float the original call pushed and pushes the
        /// filtered float, so the stack stays balanced and the rest of the method reads the
        /// filtered value.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction>
            FilterCameraScrollCalls(
            System.Collections.Generic.IEnumerable<CodeInstruction>
            instructions)
        {
            var result = new System.Collections.Generic
                .List<CodeInstruction>();
            MethodInfo replacement = AccessTools.Method(
                typeof(JormungandrWandererDialog), nameof(FilterCameraScroll));
            int calls = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                result.Add(instruction);
                // Only the plain call opcode is checked. A static method such as
                // GetMouseScrollWheel is emitted with call, never callvirt.
                if (instruction.opcode != System.Reflection.Emit.OpCodes.Call)
                    continue;
                var target = instruction.operand as MethodInfo;
                // The declaring type is matched by name, and the signature is checked as static
                // with no parameters returning float. Any other call is copied without a filter
                // after it.
                if (target == null || !target.IsStatic ||
                    target.Name != "GetMouseScrollWheel" ||
                    target.DeclaringType == null ||
                    target.DeclaringType.Name != "ZInput" ||
                    target.ReturnType != typeof(float) ||
                    target.GetParameters().Length != 0)
                    continue;
                result.Add(new CodeInstruction(
                    System.Reflection.Emit.OpCodes.Call, replacement));
                calls++;
            }
            // Zero matches means UpdateCamera was patched but nothing changed, so the camera still
            // zooms while the dialog is open. The warning makes that visible in the log.
            if (calls == 0)
            {
                Debug.LogWarning("[Jormungandr/Wanderer] " +
                    "WANDERER_SCROLL_GUARD: no compatible camera scroll calls found");
            }
            else
            {
                Debug.Log("[Jormungandr/Wanderer] WANDERER_SCROLL_GUARD: cameraCalls=" +
                    calls + " dialogOnly=True guiScroll=True");
            }
            return result;
        }

        /// <summary>
        /// Prefix on Player.TakeInput. Returning false skips the original method, and
        /// __result=false makes the call report that the player takes no input. Other Player
        /// instances are left alone.
        /// </summary>
        private static bool GuardPlayer(Player __instance, ref bool __result)
        {
            if (!Blocking || __instance != Player.m_localPlayer) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Prefix on PlayerController.TakeInput(bool). It has no player argument to check, so it
        /// blocks input whenever Blocking is true.
        /// </summary>
        private static bool GuardController(ref bool __result)
        {
            if (!Blocking) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Prefix that always lets SetControls run but rewrites its arguments through Harmony's
        /// __args array. Every bool argument becomes false and every Vector3 becomes zero, so the
        /// local player receives no movement or action for that call. Arguments of other types are
        /// passed on unchanged.
        /// </summary>
        private static void GuardControls(Player __instance, object[] __args)
        {
            if (!Blocking || __instance != Player.m_localPlayer) return;
            for (int index = 0; index < __args.Length; index++)
            {
                if (__args[index] is bool) __args[index] = false;
                else if (__args[index] is Vector3) __args[index] = Vector3.zero;
            }
        }

        /// <summary>
        /// Unlike the input guards, this checks only the shrine, not the suppression frames. It
        /// skips UpdateMouseCapture only while the window is really open and forces a free, visible
        /// cursor.
        /// </summary>
        private static bool GuardCapture()
        {
            if (!(bool)instance || !instance.shrine) return true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false;
        }

        /// <summary>
        /// True when the console, a focused chat, the main menu, the inventory or the combat debug
        /// menu is showing. Open refuses and Update closes in any of these cases, so the dialog
        /// never competes with another UI for the cursor or keyboard.
        /// </summary>
        private static bool OtherUI()
        {
            return Console.IsVisible() ||
                   (Chat.instance != null && Chat.instance.HasFocus()) ||
                   Menu.IsVisible() || InventoryGui.IsVisible() ||
                   JormungandrCombatDebugMenu.IsOpen;
        }

        /// <summary>
        /// Entry point called with the shrine and the local player. If the dialog cannot open, the
        /// player gets a centre-screen line instead. If it is already open, the call returns
        /// without changing anything. Otherwise every sub-view field is reset and the window is
        /// recentred.
        /// </summary>
        internal static void Open(JormungandrWandererShrine target, Player local)
        {
            if (!(bool)instance || !instance.guardsReady || OtherUI())
            {
                local.Message(MessageHud.MessageType.Center,
                    JormungandrWanderer.T(
                        "Eine weitere Welt. Ein weiteres Ende.",
                        "Another world. Another ending."));
                return;
            }
            // A second Open while open returns here, before the saved cursor state could be
            // overwritten with the cursor this dialog already unlocked.
            if (instance.shrine) return;
            // Captured before LateUpdate starts forcing a free cursor. After that,
            // Cursor.lockState would no longer show what the game had set.
            instance.savedLock = Cursor.lockState;
            instance.savedVisible = Cursor.visible;
            instance.world = ZNet.instance;
            instance.player = local;
            instance.shrine = target;
            // Clearing the visit counters makes every conversation start with the base replies.
            // Repeated questions within one conversation then move on to the alternative texts.
            Array.Clear(instance.mainVisits, 0, instance.mainVisits.Length);
            Array.Clear(instance.topicVisits, 0, instance.topicVisits.Length);
            Array.Clear(instance.personalVisits, 0, instance.personalVisits.Length);
            instance.personalTopics = false; instance.speechRefused = false;
            instance.giftNotice = null; instance.giftDialog = false;
            instance.giftAccepted = false; instance.giftResult = null;
            instance.favorOpen = false; instance.favorNotice = null;
            // The integer form of Random.Range excludes its maximum, so the result is 0 or 1.
            instance.greetingVariant = UnityEngine.Random.Range(0, 2);
            instance.echoDialog = false; instance.echoMemory = -1;
            instance.echoPage = 0; instance.echoScroll = Vector2.zero;
            instance.attentionTopic = -1; instance.archiveTopic = -1;
            instance.archiveOpen = false; instance.archiveScroll = Vector2.zero;
            instance.mainScroll = Vector2.zero;
            instance.eventDialog = false; instance.eventQuestion = -1;
            instance.eventScroll = Vector2.zero;
            instance.discussionChapter = -1;
            instance.discussionQuestion = -1;
            instance.discussionScroll = Vector2.zero;
            instance.discussionAnswerScroll = Vector2.zero;
            // A pending non-hatred event comes first, then a pending hatred event. Only when
            // neither is pending is the next attention topic fetched. attentionTopic was already
            // reset to -1 above, so at most one of these views is armed.
            if (JormungandrWandererEvents.Pending(local, false))
                instance.OpenEvent(false, true);
            else if (JormungandrWandererEvents.Pending(local, true))
                instance.OpenEvent(true, true);
            else instance.attentionTopic =
                JormungandrWandererAttention.Next(local);
            // Called with the player's current trust tier, so the gift state is settled before the
            // first frame tests JormungandrWandererGifts.Pending.
            JormungandrWandererGifts.EnsureSpecial(
                local, JormungandrWandererTrust.CurrentTier(local));
            instance.line = 0;
            instance.topics = false; instance.topic = -1;
            instance.topicScroll = Vector2.zero;
            instance.trading = false; instance.chronicle = false;
            instance.readingChapter = -1; instance.resultChapter = -1;
            instance.tradeResult = null; instance.tradeScroll = Vector2.zero;
            instance.chronicleScroll = Vector2.zero;
            // The window is capped at 650×530 and kept 12 units inside each screen edge. On a
            // scaled screen 600 wide, the width becomes 576 and x becomes 12.
            float width = Mathf.Min(650f, JormUiScale.Width - 24f);
            float height = Mathf.Min(530f, JormUiScale.Height - 24f);
            instance.rect = new Rect(
                (JormUiScale.Width - width) / 2f,
                (JormUiScale.Height - height) / 2f, width, height);
            instance.resize.Reset();
            JormungandrDiagnostics.Event("WANDERER_DIALOG", "open=true");
            Debug.Log("[Jormungandr/Wanderer] WANDERER_DIALOG: opened");
        }

        /// <summary>
        /// Runs every frame, even while closed. It ticks the attention system, audits native
        /// materials once per scene, and closes the dialog when the shrine is gone, the world or
        /// local player has changed, the player is out of range, another UI opens or Escape is
        /// pressed.
        /// </summary>
        private void Update()
        {
            JormungandrWandererAttention.Tick();
            // Forgetting the scene when none exists makes the next loaded scene trigger a new
            // audit.
            if (!ZNetScene.instance) auditedScene = null;
            else if (Player.m_localPlayer && ObjectDB.instance &&
                     auditedScene != ZNetScene.instance)
            {
                auditedScene = ZNetScene.instance;
                // A failed audit only logs a warning and is not retried until the scene changes,
                // because auditedScene was already set.
                try { JormungandrWandererTrade.AuditNativeMaterials(); }
                catch (Exception exception)
                {
                    Debug.LogWarning("[Jormungandr/Wanderer] " +
                        "WANDERER_MATERIAL_NATIVE unavailable: " +
                        exception.Message);
                }
            }
            if (shrine != null &&
                (!shrine || world != ZNet.instance ||
                 player != Player.m_localPlayer ||
                 !shrine.InRange(player) || OtherUI() ||
                 Input.GetKeyDown(KeyCode.Escape)))
                Close();
        }

        /// <summary>
        /// Forces a free cursor every frame while open, in case game code relocked it during
        /// Update.
        /// </summary>
        private void LateUpdate()
        {
            if (!shrine) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Builds a 1×1 texture of one colour. Style backgrounds and GUI.DrawTexture stretch it
        /// over any rectangle.
        /// </summary>
        private static Texture2D Solid(string name, Color color)
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
                { name = name };
            // Apply(false, true) uploads the pixel without mipmaps and drops the CPU-side copy,
            // since the pixel is never read or changed again.
            texture.SetPixel(0, 0, color); texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Builds all textures and styles once. frameStyle is the guard, so every style must be
        /// created in the same call or a later one would stay null.
        /// </summary>
        private void InitStyles()
        {
            if (frameStyle != null) return;
            panelTexture = Solid("Wanderer opaque panel",
                new Color(0.055f, 0.052f, 0.06f, 1f));
            goldTexture = Solid("Wanderer gold border",
                new Color(0.49f, 0.35f, 0.17f, 1f));
            choiceTexture = Solid("Wanderer choice",
                new Color(0.115f, 0.105f, 0.1f, 1f));
            hoverTexture = Solid("Wanderer choice hover",
                new Color(0.23f, 0.17f, 0.095f, 1f));
            var parchment = new Color(0.92f, 0.85f, 0.71f, 1f);
            var gold = new Color(0.9f, 0.73f, 0.43f, 1f);
            frameStyle = new GUIStyle(GUI.skin.window)
                { border = new RectOffset(0, 0, 0, 0) };
            frameStyle.normal.background = panelTexture;
            frameStyle.onNormal.background = panelTexture;
            headingStyle = new GUIStyle(GUI.skin.label)
                { fontSize = 24, fontStyle = FontStyle.Bold,
                  alignment = TextAnchor.MiddleCenter };
            headingStyle.normal.textColor = gold;
            subtitleStyle = new GUIStyle(GUI.skin.label)
                { fontSize = 12, alignment = TextAnchor.MiddleCenter };
            subtitleStyle.normal.textColor = parchment;
            wrap = new GUIStyle(GUI.skin.label)
                { wordWrap = true, fontSize = 19, alignment = TextAnchor.MiddleCenter,
                  fontStyle = FontStyle.Italic };
            wrap.normal.textColor = parchment;
            choiceStyle = new GUIStyle(GUI.skin.button)
                { fontSize = 15, alignment = TextAnchor.MiddleCenter,
                  wordWrap = true, border = new RectOffset(0, 0, 0, 0) };
            choiceStyle.normal.background = choiceTexture;
            choiceStyle.hover.background = hoverTexture;
            choiceStyle.active.background = hoverTexture;
            choiceStyle.normal.textColor = parchment;
            choiceStyle.hover.textColor = gold;
            choiceStyle.active.textColor = gold;
            // Same look as the choice buttons, but with gold text in the normal state, marking
            // leave and back actions.
            leaveStyle = new GUIStyle(choiceStyle) { normal = { textColor = gold } };
            giftFrameTexture = Solid("Wanderer personal conversation border",
                new Color(0.82f, 0.57f, 0.24f, 1f));
            giftButtonTexture = Solid("Wanderer personal conversation",
                new Color(0.23f, 0.16f, 0.075f, 1f));
            giftHoverTexture = Solid("Wanderer personal conversation hover",
                new Color(0.34f, 0.23f, 0.1f, 1f));
            // The gift prompt reuses the choice layout with larger bold text and warmer colours,
            // so it stands out in the menu.
            giftChoiceStyle = new GUIStyle(choiceStyle)
                { fontSize = 16, fontStyle = FontStyle.Bold };
            giftChoiceStyle.normal.background = giftButtonTexture;
            giftChoiceStyle.hover.background = giftHoverTexture;
            giftChoiceStyle.active.background = giftHoverTexture;
            giftChoiceStyle.normal.textColor = new Color(1f, .88f, .6f, 1f);
            giftChoiceStyle.hover.textColor = Color.white;
            giftChoiceStyle.active.textColor = Color.white;
        }

        /// <summary>
        /// Every GUI call runs inside the JormUiScale scope. All rectangles in this class are in
        /// scaled units, not raw pixels.
        /// </summary>
        private void OnGUI()
        {
            using (JormUiScale.Begin())
                DrawScaledGui();
        }

        /// <summary>
        /// Draws nothing when no shrine is set. This also covers a shrine destroyed between Update
        /// and OnGUI.
        /// </summary>
        private void DrawScaledGui()
        {
            if (!shrine) return;
            InitStyles();
            Color oldColor = GUI.color;
            // Resets the tint to white while the window is drawn and restores the previous tint
            // afterwards.
            GUI.color = Color.white;
            // 31445 is the GUI window id. Draw is the callback that renders the contents each
            // frame.
            resize.Draw(ref rect, 31445, Draw, string.Empty, frameStyle);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Paints the shared frame and header, then shows exactly one view. The checks run in a
        /// fixed order: attention, event, favors, archive, echo, gift, topics, chronicle, trade. An
        /// earlier flag hides any later view that is also set. Only when none is set does the main
        /// menu draw.
        /// </summary>
        private void Draw(int id)
        {
            float width = rect.width, height = rect.height;
            // The gold lines form a one-unit border inset 8 units from each edge. The bottom and
            // right lines sit at height-9 and width-9 so they stay inside the window.
            GUI.DrawTexture(new Rect(0, 0, width, height), panelTexture);
            GUI.DrawTexture(new Rect(8, 8, width - 16, 1), goldTexture);
            GUI.DrawTexture(new Rect(8, height - 9, width - 16, 1), goldTexture);
            GUI.DrawTexture(new Rect(8, 8, 1, height - 16), goldTexture);
            GUI.DrawTexture(new Rect(width - 9, 8, 1, height - 16), goldTexture);
            GUI.Label(new Rect(14, 15, width - 28, 34), JormungandrWanderer.Name,
                headingStyle);
            GUI.Label(new Rect(14, 48, width - 28, 19),
                JormungandrWanderer.T(
                    "JENSEITS DER WELTEN", "BEYOND WORLDS"), subtitleStyle);
            GUI.DrawTexture(new Rect(28, 76, width - 56, 1), goldTexture);
            // Each early-returning view still calls DragWindow on the 76-unit header band, so the
            // window can be dragged from any view.
            if (attentionTopic >= 0) { DrawAttention(width, height);
                GUI.DragWindow(new Rect(0,0,width,76)); return; }
            if (eventDialog) { DrawEvent(width, height);
                GUI.DragWindow(new Rect(0,0,width,76)); return; }
            if (favorOpen) { DrawFavors(width, height);
                GUI.DragWindow(new Rect(0,0,width,76)); return; }
            if (archiveOpen) { DrawArchive(width, height);
                GUI.DragWindow(new Rect(0,0,width,76)); return; }
            if (echoDialog) { DrawEcho(width, height);
                GUI.DragWindow(new Rect(0, 0, width, 76)); return; }
            if (giftDialog) { DrawGift(width, height);
                GUI.DragWindow(new Rect(0, 0, width, 76)); return; }
            if (topics) { DrawTopics(width, height);
                GUI.DragWindow(new Rect(0, 0, width, 76)); return; }
            if (chronicle) {
                if (discussionChapter >= 0)
                    DrawChronicleDiscussion(width, height);
                else DrawChronicle(width, height);
                GUI.DragWindow(new Rect(0, 0, width, 76)); return; }
            if (trading) { DrawTrade(width, height);
                GUI.DragWindow(new Rect(0, 0, width, 76)); return; }
            string speech;
            if (line == 0) speech = JormungandrWandererFavors.Greeting(
                player, greetingVariant);
            else if (line == 1) speech = JormungandrWanderer.T(
                "Meinen Namen? Ich ließ ihn in einer Welt zurück, die nicht mehr existiert.",
                "My name? I left it behind in a world that no longer exists.");
            else if (line == 2) speech = JormungandrWanderer.T(
                "Die Götter erzählen vieles, wenn sie fürchten, dass die Wahrheit ans Licht gelangt.",
                "The gods tell many tales when they fear the truth will come to light.");
            else if (line == 3) speech = JormungandrWanderer.T(
                "Nicht alles, was im Meer versinkt, bleibt dort.",
                "Not everything that sinks into the sea stays there.");
            else if (line == 4) speech = JormungandrWanderer.T(
                "Ich warte auf etwas, das noch keinen Namen in deiner Welt hat. Vielleicht wirst du es eines Tages verstehen.",
                "I await something that has no name in your world yet. Perhaps one day you will understand.");
            else if (line == 5) speech = JormungandrWanderer.T(
                "Manche Welten sterben schreiend. Deine lauscht noch.",
                "Some worlds die screaming. Yours is still listening.");
            else speech = JormungandrWanderer.T(
                "Die Zeit geht hier vorwärts. Anderswo hat sie längst vergessen, wie das geht.",
                "Time moves forward here. Elsewhere it has long forgotten how.");
            // Visit values above 1 switch to the alternative texts. Variant 2 picks column 0 and
            // variant 3 column 1. For example, asking about old stories with a returned variant of
            // 3 shows MainAltDe or MainAltEn row 1, column 1.
            if (line >= 1 && line <= 6 && mainVisits[line - 1] > 1)
                speech = JormungandrWanderer.T(
                    MainAltDe[line - 1, mainVisits[line - 1] - 2],
                    MainAltEn[line - 1, mainVisits[line - 1] - 2]);
            // While trust is paused, the refusal replaces the greeting or the reply to a refused
            // question. A reply that was already granted stays on screen.
            if (speechRefused || line == 0)
            {
                if (JormungandrWandererTrust.IsPaused(player))
                    speech = JormungandrWandererTrust.Refusal(player);
            }
            bool giftPending = JormungandrWandererGifts.Pending(player);
            GUI.Label(new Rect(18, 79, width - 36, 24), JormungandrWanderer.T(
                "Relikte aus vergessenen Welten und weitere Geheimnisse.",
                "Relics from forgotten worlds and further secrets."), subtitleStyle);
            // The speech area is 20 percent of the window height, clamped between 60 and 106. At
            // the default height of 530 this gives 106.
            float speechHeight = Mathf.Clamp(height * 0.20f, 60f, 106f);
            GUI.Label(new Rect(28, 105, width - 56, speechHeight), speech, wrap);
            // divider tracks the next free y position. The gold line goes 7 units below the
            // speech, and the list starts 8 units lower.
            float divider = 105 + speechHeight + 7;
            GUI.DrawTexture(new Rect(28, divider, width - 56, 1), goldTexture);
            divider += 8;
            // A pending gift adds a 32-unit highlighted button and moves the list down by 40.
            if (giftPending) {
                DrawGiftChoice(new Rect(28, divider, width - 56, 32));
                divider += 40;
            }
            int mainEventCount =
                (JormungandrWandererEvents.Known(player, false) ? 1 : 0) +
                (JormungandrWandererEvents.Known(player, true) ? 1 : 0);
            bool echoKnown = JormungandrWandererEcho.Known(player);
            // Counts read attention topics plus each event that has been read. The archive button
            // appears only when the count is above zero.
            int archiveCount = JormungandrWandererAttention.ReadCount(player) +
                (JormungandrWandererEvents.Read(player, false) ? 1 : 0) +
                (JormungandrWandererEvents.Read(player, true) ? 1 : 0);
            float optionHeight = 32f;
            // Content height counts eleven fixed rows plus one per known event, the echo row and the
            // archive row, at 35 units each (a 32-unit button plus a 3-unit gap). Two events and
            // the echo give 14 × 35 = 490.
            float scrollHeight = Mathf.Max(30f, height - divider - 53f);
            // The content is 22 units narrower than the 28-unit-inset view, leaving room for the
            // vertical scrollbar.
            float scrollPane = width - 50;
            mainScroll = GUI.BeginScrollView(
                new Rect(14, divider, width - 28, scrollHeight), mainScroll,
                new Rect(0, 0, scrollPane, Mathf.Max(scrollHeight,
                    (11 + mainEventCount +
                     (echoKnown ? 1 : 0) +
                     (archiveCount > 0 ? 1 : 0)) * 35f)));
            // From here on, divider is measured in scroll-view content coordinates, starting again
            // at the top of the list.
            divider = 0;
            if (GUI.Button(new Rect(6, divider, scrollPane - 12, optionHeight), JormungandrWanderer.T(
                "Nach seinem Namen fragen", "Ask his name"), choiceStyle))
                SelectMain(1);
            divider += optionHeight + 3;
            if (GUI.Button(new Rect(6, divider, scrollPane - 12, optionHeight), JormungandrWanderer.T(
                "Nach alten Geschichten fragen",
                "Ask about old stories"), choiceStyle))
                SelectMain(2);
            divider += optionHeight + 3;
            if (GUI.Button(new Rect(6, divider, scrollPane - 12, optionHeight), JormungandrWanderer.T(
                "Nach der Weltenschlange fragen",
                "Ask about the World Serpent"), choiceStyle))
                SelectMain(3);
            divider += optionHeight + 3;
            if (GUI.Button(new Rect(6, divider, scrollPane - 12, optionHeight), JormungandrWanderer.T(
                "Warum bist du hier?", "Why are you here?"), choiceStyle))
                SelectMain(4);
            divider += optionHeight + 3;
            if (GUI.Button(new Rect(6, divider, scrollPane - 12, optionHeight), JormungandrWanderer.T(
                "Was liegt zwischen den Welten?", "What lies between worlds?"),
                choiceStyle))
                SelectMain(5);
            divider += optionHeight + 3;
            if (GUI.Button(new Rect(6, divider, scrollPane - 12, optionHeight),
                JormungandrWanderer.T("Woher kommst du?", "Where do you come from?"),
                choiceStyle))
                SelectMain(6);
            divider += optionHeight + 3;
            if (GUI.Button(new Rect(6, divider, scrollPane - 12, optionHeight),
                JormungandrWanderer.T("Erzähl mir mehr von dieser Welt",
                "Tell me more of this world"), choiceStyle))
                OpenTopics(false);
            divider += optionHeight + 3;
            if (GUI.Button(new Rect(6, divider, scrollPane - 12, optionHeight),
                JormungandrWanderer.T("Erzähl mir mehr von dir",
                "Tell me more about yourself"), choiceStyle))
                OpenTopics(true);
            divider += optionHeight + 3;
            // Opening trade clears chronicle reading and any old exchange result, so no stale
            // message shows on the first trade frame.
            if (GUI.Button(new Rect(6, divider, scrollPane - 12, optionHeight), JormungandrWanderer.T(
                "Was bietest du an?", "What do you offer?"), choiceStyle))
                { trading = true; chronicle = false; readingChapter = -1; tradeResult = null; resultChapter = -1; tradeScroll = Vector2.zero; }
            divider += optionHeight + 3;
            // The 5 matches the five chapters listed by DrawChronicle.
            if (GUI.Button(new Rect(6, divider, scrollPane - 12, optionHeight), JormungandrWanderer.T(
                "Chronik der vergessenen Welt", "Chronicle of the Forgotten World") +
                " (" + JormungandrWandererChronicle.CountKnown(player) + "/" +
                5 + ")", choiceStyle))
                { chronicle = true; trading = false; readingChapter = -1; chronicleScroll = Vector2.zero; tradeResult = null; resultChapter = -1; }
            divider += optionHeight + 3;
            if (GUI.Button(new Rect(6, divider, scrollPane - 12, optionHeight), JormungandrWanderer.T(
                "Kleine Gefallen", "Small favors"), choiceStyle))
                { favorOpen = true; favorNotice = null; }
            divider += optionHeight + 3;
            // Index 0 is the ordinary event and index 1 the hatred event. A button appears only
            // for an event the player knows, and the intro is replayed only if that event is still
            // pending.
            for (int index = 0; index < 2; index++) {
                bool hatred = index == 1;
                if (!JormungandrWandererEvents.Known(player, hatred)) continue;
                if (GUI.Button(new Rect(6, divider, scrollPane - 12, optionHeight),
                    JormungandrWandererEvents.Title(hatred), choiceStyle))
                    OpenEvent(hatred, JormungandrWandererEvents.Pending(player, hatred));
                divider += optionHeight + 3;
            }
            if (echoKnown) {
                if (GUI.Button(new Rect(6, divider, scrollPane - 12, optionHeight),
                    JormungandrWanderer.T("Echo einer verlorenen Welt",
                        "Echo of a Lost World") + " (" +
                    JormungandrWandererEcho.Completed(player) + "/4)", choiceStyle))
                    OpenEcho();
                divider += optionHeight + 3;
            }
            // The archive button adds no row height afterwards, because it is the last item in the
            // list.
            if (archiveCount > 0 && GUI.Button(new Rect(6, divider, scrollPane - 12, optionHeight), JormungandrWanderer.T(
                "Erinnerungen an unsere Gespräche",
                "Memories of our conversations") + " (" + archiveCount + ")",
                choiceStyle)) { archiveOpen = true; archiveTopic = -1; archiveScroll = Vector2.zero; }
            GUI.EndScrollView();
            // Leave sits below the scroll view at a fixed distance from the bottom, so it stays
            // visible however long the list is.
            if (GUI.Button(new Rect(28, height - 45, width - 56, 30), JormungandrWanderer.T(
                "Gehen", "Leave"), leaveStyle)) Close();
            GUI.DragWindow(new Rect(0, 0, width, 76));
        }

        /// <summary>
        /// Opens the dialog directly at the echo view, using the nearest ready shrine in range,
        /// compared by squared distance. Returns false if the dialog cannot open, the echo is
        /// unknown, the dialog is already open or no shrine qualifies.
        /// </summary>
        internal static bool TryOpenEcho(Player local)
        {
            if (!(bool)instance || !instance.guardsReady || OtherUI() ||
                !JormungandrWandererEcho.Known(local)) return false;
            if ((bool)instance.shrine) return false;
            JormungandrWandererShrine selected = null;
            float bestDistance = float.MaxValue;
            foreach (JormungandrWandererShrine candidate in UnityEngine
                .Object.FindObjectsByType<JormungandrWandererShrine>(
                    FindObjectsSortMode.None))
            {
                if (!candidate || !candidate.Ready || !candidate.InRange(local)) continue;
                float distance = (candidate.transform.position -
                    local.transform.position).sqrMagnitude;
                // Strictly smaller distances win, so on a tie the first shrine found is kept.
                if (distance >= bestDistance) continue;
                selected = candidate;
                bestDistance = distance;
            }
            if (!selected) return false;
            Open(selected, local);
            // Open can refuse silently, for example when another UI appeared. Comparing the opened
            // shrine with the selected one detects that.
            if (instance.shrine != selected) return false;
            // A pending event or attention topic that Open armed takes precedence, so the echo
            // view is not opened over it. The call still returns true because the dialog did open.
            if (!instance.eventDialog && instance.attentionTopic < 0)
                instance.OpenEcho();
            return true;
        }

        /// <summary>
        /// Does nothing if the player does not know the echo. Otherwise it opens the memory list at
        /// the top, with no memory or page selected.
        /// </summary>
        private void OpenEcho()
        {
            if (!JormungandrWandererEcho.Known(player)) return;
            echoDialog = true; echoMemory = -1; echoPage = 0;
            echoScroll = Vector2.zero;
            Debug.Log("[Jormungandr/Wanderer] WANDERER_ECHO_OPEN completed=" +
                JormungandrWandererEcho.Completed(player));
        }

        /// <summary>
        /// Shows either the list of the four memories or the pages of one memory. If the echo is no
        /// longer known, the view closes itself and draws nothing this frame.
        /// </summary>
        private void DrawEcho(float width, float height)
        {
            if (!JormungandrWandererEcho.Known(player)) { echoDialog = false; return; }
            GUI.Label(new Rect(18,84,width-36,28), JormungandrWanderer.T(
                "Echo einer verlorenen Welt", "Echo of a Lost World"),
                headingStyle);
            int completed = JormungandrWandererEcho.Completed(player);
            float pane = width - 56;
            if (echoMemory < 0)
            {
                GUI.Label(new Rect(18,116,width-36,22), JormungandrWanderer.T(
                    "Erinnerungen: ", "Memories: ") + completed + " / " +
                    4, subtitleStyle);
                string opening = JormungandrWanderer.T(
                    "Halte das Echo einen Augenblick still. Was du darin hörst, ist kein Lied. Es sind Dinge, die ich nicht mehr vergessen darf.",
                    "Hold the echo still for a moment. What you hear within is no song. These are things I can no longer allow myself to forget.");
                // The text height is measured at the width it is drawn with, so the scroll content
                // fits it. 184 units below the opening text hold four rows of 46.
                float scroll = Mathf.Max(30f, height-198f);
                float openingHeight = Mathf.Max(65f, wrap.CalcHeight(
                    new GUIContent(opening), pane-20f)+12f);
                echoScroll = GUI.BeginScrollView(new Rect(14,142,width-28,scroll),
                    echoScroll, new Rect(0,0,pane,Mathf.Max(scroll,
                    openingHeight+184f)));
                GUI.Label(new Rect(10,0,pane-20,openingHeight), opening, wrap);
                bool enabled=GUI.enabled;
                for(int entry=0;entry<4;entry++)
                {
                    bool available=JormungandrWandererEcho.Available(
                        player,entry);
                    // Memories that are not available are drawn disabled with a placeholder title.
                    // The saved GUI.enabled is restored after the loop so later controls are
                    // unaffected.
                    GUI.enabled=enabled&&available;
                    // Entries with an index below the completed count get the remembered suffix.
                    // With two completed, entries 1 and 2 are marked.
                    string label=(entry+1)+". "+(available
                        ? JormungandrWandererEcho.Title(entry)
                        : JormungandrWanderer.T("Noch im Verborgenen",
                          "Still hidden"))+(entry<completed
                        ? JormungandrWanderer.T(" – Erinnert",
                          " – Remembered"):"");
                    if(GUI.Button(new Rect(8,openingHeight+entry*46,
                        pane-16,40),label,choiceStyle))
                    {
                        echoMemory=entry; echoPage=0; echoScroll=Vector2.zero;
                        JormungandrAudio.RelicSound("rune_activate",
                            player.transform.position,.55f,.8f);
                    }
                }
                GUI.enabled=enabled; GUI.EndScrollView();
                if (GUI.Button(new Rect(28,height-45,width-56,30),
                    JormungandrWanderer.T("Zurück zum Gespräch",
                        "Return to conversation"),leaveStyle)) echoDialog=false;
                return;
            }
            // A memory that became unavailable while open drops back to the list instead of
            // showing its text.
            if(!JormungandrWandererEcho.Available(player,echoMemory))
            {
                echoMemory=-1; echoScroll=Vector2.zero; return;
            }
            GUI.Label(new Rect(18,116,width-36,24),
                JormungandrWandererEcho.Title(echoMemory)+"  •  "+
                (echoPage+1)+" / "+3,
                subtitleStyle);
            string text=JormungandrWandererEcho.Text(echoMemory,echoPage);
            float scrollHeight=Mathf.Max(30f,height-205f);
            float contentHeight=Mathf.Max(scrollHeight,
                wrap.CalcHeight(new GUIContent(text),pane-24)+24);
            echoScroll=GUI.BeginScrollView(
                new Rect(14,146,width-28,scrollHeight),echoScroll,
                new Rect(0,0,pane,contentHeight));
            GUI.Label(new Rect(12,8,pane-24,contentHeight-16),text,wrap);
            GUI.EndScrollView();
            // Each memory has three pages, 0 to 2. On the last page the right-hand button stores
            // the memory instead of turning the page.
            float buttonWidth=(width-64)*.5f; bool last=
                echoPage==2;
            if(GUI.Button(new Rect(28,height-45,buttonWidth,30),
                echoPage==0 ? JormungandrWanderer.T(
                    "Zu den Erinnerungen","Return to memories") :
                    JormungandrWanderer.T("Zurück","Back"),leaveStyle))
            {
                // On page 0, Back returns to the list; on later pages it goes back one page. The
                // early return skips the forward button for this frame.
                if(echoPage==0) echoMemory=-1; else echoPage--;
                echoScroll=Vector2.zero; return;
            }
            if(GUI.Button(new Rect(36+buttonWidth,height-45,buttonWidth,30),
                last ? JormungandrWanderer.T(
                    "Erinnerung bewahren","Preserve memory") :
                    JormungandrWanderer.T("Weiter lauschen","Listen further"),
                choiceStyle))
            {
                // Completing resets to the list at page 0, so the next memory opens at its start.
                if(last){ JormungandrWandererEcho.Complete(player,echoMemory);
                    echoMemory=-1; echoPage=0; }
                else echoPage++;
                echoScroll=Vector2.zero;
            }
        }

        /// <summary>
        /// step is the number of favors done, shown out of 4. When a favor is available, its title,
        /// speech, requirement and reward appear with an offer button. Players with the trade
        /// unlocked also get two fixed exchanges, whose result codes go through
        /// JormungandrWandererTrade.Message.
        /// </summary>
        private void DrawFavors(float width, float height)
        {
            int step=JormungandrWandererFavors.Count(player);
            GUI.Label(new Rect(18,84,width-36,28),
                JormungandrWanderer.T("Kleine Gefallen","Small favors")+
                " ("+step+"/4)",
                headingStyle);
            bool ready=JormungandrWandererFavors.Available(player);
            // Three texts: the current favor when available, a closing thank-you once all four are
            // done, and otherwise a not-yet reply.
            string speech=ready ? JormungandrWandererFavors.Title(step)+"\n"+
                JormungandrWandererFavors.Speech(step) :
                step==4
                    ? JormungandrWanderer.T(
                        "Du hast mir mehr gegeben, als du ahnst.",
                        "You have given me more than you know.")
                    : JormungandrWanderer.T(
                        "Noch nicht. Vielleicht, wenn wir uns besser kennen.",
                        "Not yet. Perhaps when we know each other better.");
            GUI.Label(new Rect(28,118,width-56,100),speech,wrap);
            if(ready)
            {
                GUI.Label(new Rect(28,218,width-56,22),
                    JormungandrWanderer.T("Benötigt: ","Requires: ")+
                    JormungandrWandererFavors.Requirement(player,step),
                    subtitleStyle);
                GUI.Label(new Rect(28,240,width-56,22),
                    JormungandrWanderer.T("Belohnung: ","Reward: ")+
                    JormungandrWandererFavors.RewardText(step),subtitleStyle);
                if(GUI.Button(new Rect(28,267,width-56,32),
                    JormungandrWandererFavors.OfferLabel(step),choiceStyle))
                {
                    // Complete returns "ok" or a status code. Any code other than ok is turned
                    // into text by the trade message table.
                    string result=JormungandrWandererFavors.Complete(
                        shrine,player);
                    favorNotice=result=="ok" ? JormungandrWanderer.T(
                        "Danke. Das werde ich nicht vergessen.",
                        "Thank you. I will not forget this.")
                        : JormungandrWandererTrade.Message(result);
                }
            }
            // false asks JormungandrWandererFavors.Trade for the fragment and true for the ore
            // lump; the button labels state the prices.
            if(JormungandrWandererFavors.TradeUnlocked(player))
            {
                GUI.Label(new Rect(28,305,width-56,22),
                 JormungandrWanderer.T("Ein Angebot unter Vertrauten",
                    "An offer among friends"),subtitleStyle);
                float buttonWidth=(width-64)*.5f;
                if(GUI.Button(new Rect(28,330,buttonWidth,32),
                 JormungandrWanderer.T(
                    "Splitter: 35 Gewebe",
                    "Fragment: 35 tissue"),choiceStyle))
                    favorNotice=JormungandrWandererTrade.Message(
                        JormungandrWandererFavors.Trade(shrine,player,false));
                if(GUI.Button(new Rect(36+buttonWidth,330,buttonWidth,32),
                 JormungandrWanderer.T(
                    "Erzklumpen: 35 Eitr",
                    "Ore lump: 35 eitr"),choiceStyle))
                    favorNotice=JormungandrWandererTrade.Message(
                        JormungandrWandererFavors.Trade(shrine,player,true));
            }
            if(favorNotice!=null)
                GUI.Label(new Rect(28,345,width-56,Mathf.Max(22f,
                    height-400f)),favorNotice,wrap);
            if(GUI.Button(new Rect(28,height-45,width-56,30),
                JormungandrWanderer.T("Zurück zum Gespräch",
                    "Return to conversation"),leaveStyle))
                favorOpen=false;
        }

        /// <summary>
        /// Lists everything the player has read and can reread: attention topics first, then
        /// events. Choosing a topic shows its text with its own scroll position. Back leaves the
        /// topic first, then the archive.
        /// </summary>
        private void DrawArchive(float width, float height)
        {
            GUI.Label(new Rect(18, 84, width - 36, 32), JormungandrWanderer.T(
                "Erinnerungen an unsere Gespräche",
                "Memories of our conversations"), headingStyle);
            float scroll = Mathf.Max(30f, height - 174f);
            float pane = width - 48;
            if (archiveTopic >= 0)
            {
                // A topic that is no longer marked as read drops back to the list.
                if (!JormungandrWandererAttention.Read(player, archiveTopic))
                    { archiveTopic=-1; return; }
                GUI.Label(new Rect(18,118,width-36,26),
                    JormungandrWandererAttention.Title(archiveTopic), subtitleStyle);
                string text=JormungandrWandererAttention.Speech(player,archiveTopic);
                float viewHeight=Mathf.Max(30f,height-204f);
                float contentHeight=Mathf.Max(viewHeight,
                    wrap.CalcHeight(new GUIContent(text),pane-24)+24);
                archiveScroll=GUI.BeginScrollView(new Rect(14,150,width-28,viewHeight),
                    archiveScroll,new Rect(0,0,pane,contentHeight));
                GUI.Label(new Rect(12,8,pane-24,contentHeight-16),text,wrap);
                GUI.EndScrollView();
            }
            else
            {
                // Uses the same count as the archive button in the main menu, giving one 38-unit
                // row per entry.
                int count=JormungandrWandererAttention.ReadCount(player)+
                    (JormungandrWandererEvents.Read(player,false)?1:0)+
                    (JormungandrWandererEvents.Read(player,true)?1:0);
                archiveScroll=GUI.BeginScrollView(new Rect(14,122,width-28,scroll),
                    archiveScroll,new Rect(0,0,pane,Mathf.Max(scroll,count*38f)));
                int row=0;
                // row only advances for read topics, so the buttons stay packed with no gaps for
                // unread ones.
                for(int entry=0;entry<JormungandrWandererAttention.TopicCount;entry++)
                {
                    if(!JormungandrWandererAttention.Read(player,entry)) continue;
                    if(GUI.Button(new Rect(6,row*38,pane-12,34),
                        JormungandrWandererAttention.Title(entry),choiceStyle))
                    { archiveTopic=entry; archiveScroll=Vector2.zero; }
                    row++;
                }
                for(int index=0;index<2;index++)
                {
                    bool hatred=index==1;
                    if(!JormungandrWandererEvents.Read(player,hatred)) continue;
                    if(GUI.Button(new Rect(6,row*38,pane-12,34),
                        JormungandrWandererEvents.Title(hatred),choiceStyle))
                        OpenEvent(hatred,false);
                    row++;
                }
                GUI.EndScrollView();
            }
            if (GUI.Button(new Rect(28, height - 45, width - 56, 30),
                JormungandrWanderer.T("Zurück", "Back"), leaveStyle))
            {
                // Back from an open topic returns to the list; only Back from the list closes the
                // archive.
                if(archiveTopic>=0){ archiveTopic=-1; archiveScroll=Vector2.zero; return; }
                archiveOpen=false;
            }
        }

        /// <summary>
        /// Shows one attention topic with a Continue button. Continue marks it complete and asks
        /// for the next, so queued topics play one after another until
        /// JormungandrWandererAttention.Next returns a negative value and the main menu appears.
        /// </summary>
        private void DrawAttention(float width, float height)
        {
            GUI.Label(new Rect(18,84,width-36,32),
                JormungandrWandererAttention.Title(attentionTopic),headingStyle);
            GUI.Label(new Rect(28,124,width-56,Mathf.Max(80f,height-190f)),
                JormungandrWandererAttention.Speech(player,attentionTopic),wrap);
            if(GUI.Button(new Rect(28,height-45,width-56,30),
                JormungandrWanderer.T("Weiterreden","Continue"),choiceStyle))
            {
                JormungandrWandererAttention.Complete(player,attentionTopic);
                attentionTopic=JormungandrWandererAttention.Next(player);
                // Resets to the greeting, so the menu does not show a reply from before the
                // attention topic.
                line=0;
            }
        }

        /// <summary>
        /// Starts the event view at its intro or base text. intro decides whether only the intro
        /// and Continue are shown first.
        /// </summary>
        private void OpenEvent(bool hatred, bool intro)
        {
            eventDialog=true; eventHatred=hatred; eventIntro=intro;
            eventQuestion=-1; eventScroll=Vector2.zero;
        }

        /// <summary>
        /// Shows an event's intro, or its text with a list of questions. If the player no longer
        /// knows the event, the view closes itself.
        /// </summary>
        private void DrawEvent(float width, float height)
        {
            if(!JormungandrWandererEvents.Known(player,eventHatred))
            { eventDialog=false; return; }
            GUI.Label(new Rect(18,84,width-36,28),
                JormungandrWandererEvents.Title(eventHatred),headingStyle);
            // The answer area is 39 percent of the height, clamped between 100 and 200. At 530
            // this gives 200.
            float answerHeight=Mathf.Clamp(height*.39f,100f,200f);
            string answer=eventQuestion<0
                ? JormungandrWandererEvents.Intro(eventHatred)
                : JormungandrWandererEvents.Answer(eventHatred,eventQuestion);
            GUI.Label(new Rect(28,118,width-56,
                    eventIntro ? Mathf.Max(80f,height-185f) : answerHeight),answer,wrap);
            // In intro mode the text takes most of the window and only Continue is offered.
            // CompleteIntro records the intro as seen before the questions appear.
            if(eventIntro)
            {
                if(GUI.Button(new Rect(28,height-45,width-56,30),
                    JormungandrWanderer.T("Weiterreden","Continue"),choiceStyle))
                { JormungandrWandererEvents.CompleteIntro(player,eventHatred);
                  eventIntro=false; }
                return;
            }
            float divider=126+answerHeight;
            float pane=width-48,scroll=Mathf.Max(30f,height-divider-55f);
            int count=JormungandrWandererEvents.Count(eventHatred);
            eventScroll=GUI.BeginScrollView(new Rect(14,divider,width-28,scroll),
                eventScroll,new Rect(0,0,pane,Mathf.Max(scroll,count*35f)));
            for(int option=0;option<count;option++)
                if(GUI.Button(new Rect(6,option*35+1,pane-12,32),
                    JormungandrWandererEvents.Question(eventHatred,option),
                    choiceStyle)) eventQuestion=option;
            GUI.EndScrollView();
            if(GUI.Button(new Rect(28,height-45,width-56,30),
                JormungandrWanderer.T("Zurück zum Gespräch","Return to conversation"),
                leaveStyle))
            {
                // From the archive, the event simply closes. Otherwise the next pending event
                // opens, the ordinary one first. With none left, the main menu returns to the
                // greeting and the next attention topic is fetched.
                if(archiveOpen){ eventDialog=false; return; }
                if(JormungandrWandererEvents.Pending(player,false)){ OpenEvent(false,true); return; }
                if(JormungandrWandererEvents.Pending(player,true)){ OpenEvent(true,true); return; }
                eventDialog=false; line=0;
                attentionTopic=JormungandrWandererAttention.Next(player);
            }
        }

        /// <summary>
        /// Asks the trust system whether the wanderer answers a question, given by its global
        /// index. It outputs the reply variant and sets giftNotice. speechRefused records a refusal
        /// for the draw code.
        /// </summary>
        private bool TrySpeech(int question,out int variant)
        {
            speechRefused=!JormungandrWandererTrust.Speak(shrine,player,
                question,out variant,out giftNotice);
            return !speechRefused;
        }

        /// <summary>
        /// The six main questions use indexes 0 to 5. On a refusal, line and the visit counter stay
        /// unchanged, and only speechRefused shows the refusal.
        /// </summary>
        private void SelectMain(int selected)
        {
            int variant;
            if(!TrySpeech(selected-1,out variant)) return;
            line=selected;mainVisits[selected-1]=variant;
        }

        /// <summary>
        /// Opens the general or personal topic list with no topic selected, clearing any refusal
        /// and notice left from the main menu.
        /// </summary>
        private void OpenTopics(bool personal)
        {
            topics=true;personalTopics=personal;topic=-1;
            topicScroll=Vector2.zero;
            giftNotice=null;speechRefused=false;
        }

        /// <summary>
        /// Global question numbers put the six main questions first, then every entry of
        /// topicVisits, then personal topics. With 14 fixed topics and W world topics, personal
        /// topic 2 is question 6+14+W+2.
        /// </summary>
        private void SelectTopic(int selected)
        {
            int question=6+(personalTopics ? topicVisits.Length : 0)+selected;
            int variant;
            if(!TrySpeech(question,out variant)) return;
            // Stores the variant in the array that matches the open list. TopicAnswer reads it
            // from there to choose the reply text.
            topic=selected;(personalTopics ? personalVisits : topicVisits)[selected]=variant;
        }

        /// <summary>
        /// Personal lists use the personal lore titles. General lists use TopicDe/TopicEn below
        /// their length and the world lore titles above it. With 14 fixed topics, index 15 maps to
        /// world entry 1.
        /// </summary>
        private string TopicTitle(int selected)
        {
            if(personalTopics)
                return JormungandrWanderer.T(
                    JormungandrWandererPersonalLore.PersonalDe[selected],
                    JormungandrWandererPersonalLore.PersonalEn[selected]);
            if(selected<TopicDe.Length)
                return JormungandrWanderer.T(TopicDe[selected],TopicEn[selected]);
            int world=selected-TopicDe.Length;
            return JormungandrWanderer.T(
                JormungandrWandererPersonalLore.WorldDe[world],
                JormungandrWandererPersonalLore.WorldEn[world]);
        }

        /// <summary>
        /// Checked in order: refusal while trust is paused, an intro line when no topic is chosen,
        /// personal replies, world lore replies, and finally the fixed topics.
        /// </summary>
        private string TopicAnswer()
        {
            if((speechRefused || topic<0) &&
                JormungandrWandererTrust.IsPaused(player))
                return JormungandrWandererTrust.Refusal(player);
            if(topic<0)
                return personalTopics
                    ? JormungandrWanderer.T(
                        "Über mich? Manche Erinnerungen bleiben besser im Schatten.",
                        "About me? Some memories are better left in shadow.")
                    : JormungandrWanderer.T(
                        "Frag, was dich hierher geführt hat. Doch erwarte keine einfachen Antworten.",
                        "Ask what brought you here. But expect no simple answers.");
            // Personal and world lore replies index their variant columns from variant 1, so
            // variant 1 is column 0.
            if(personalTopics)
                return JormungandrWanderer.T(
                    JormungandrWandererPersonalLore.PersonalAnswersDe[topic,personalVisits[topic]-1],
                    JormungandrWandererPersonalLore.PersonalAnswersEn[topic,personalVisits[topic]-1]);
            if(topic>=TopicDe.Length)
            {
                int world=topic-TopicDe.Length;
                int variant=topicVisits[topic]-1;
                return JormungandrWanderer.T(
                    JormungandrWandererPersonalLore.WorldAnswersDe[world,variant],
                    JormungandrWandererPersonalLore.WorldAnswersEn[world,variant]);
            }
            // Fixed topics show the base answer for variant 1 or lower. Variant 2 uses TopicAlt
            // column 0 and variant 3 column 1.
            return topicVisits[topic]<=1
                ? JormungandrWanderer.T(AnswerDe[topic],AnswerEn[topic])
                : JormungandrWanderer.T(
                    TopicAltDe[topic,topicVisits[topic]-2],
                    TopicAltEn[topic,topicVisits[topic]-2]);
        }

        /// <summary>
        /// Draws the answer, then a gift prompt or a hint to ask again, then a scrolling list of
        /// every topic in the open set, and a back button.
        /// </summary>
        private void DrawTopics(float width, float height)
        {
            GUI.Label(new Rect(18, 79, width - 36, 27), personalTopics
                ? JormungandrWanderer.T(
                    "Der Namenlose","The Nameless One")
                : JormungandrWanderer.T(
                    "Zwischen den Worten","Between the words"), headingStyle);
            // The answer area is 30 percent of the height, clamped between 82 and 164.
            float answerHeight=Mathf.Clamp(height*.30f,82f,164f);
            GUI.Label(new Rect(28,110,width-56,answerHeight),
                TopicAnswer(),wrap);
            bool giftPending=JormungandrWandererGifts.Pending(player);
            // The list starts 23 units below the answer, or 40 units below it when the gift button
            // takes that space.
            float listTop=133+answerHeight;
            if(giftPending)
            {
                DrawGiftChoice(new Rect(28,110+answerHeight,width-56,32));
                listTop=150+answerHeight;
            }
            else
                GUI.Label(new Rect(18,110+answerHeight,width-36,19),
                    JormungandrWanderer.T(
                        "Frag erneut, um weitere Antworten zu hören.",
                        "Ask again to hear further answers."),subtitleStyle);
            float pane=width-48,scrollHeight=Mathf.Max(30f,height-listTop-55f);
            // All topics in a set are always listed; repeated asks only change the reply variant.
            int visibleTopics=personalTopics ? personalVisits.Length :
                topicVisits.Length;
            topicScroll=GUI.BeginScrollView(new Rect(14,listTop,width-28,scrollHeight),
                topicScroll,new Rect(0,0,pane,visibleTopics*35f));
            for(int index=0;index<visibleTopics;index++)
                if(GUI.Button(new Rect(6,index*35+1,pane-12,32),
                    TopicTitle(index),choiceStyle)) SelectTopic(index);
            GUI.EndScrollView();
            if(GUI.Button(new Rect(28, height - 45, width - 56, 30),
                JormungandrWanderer.T("Zurück zum Gespräch",
                    "Return to conversation"), leaveStyle))
            { topics = false; line = 0; giftNotice = null; }
        }

        /// <summary>
        /// The frame texture fills the whole rectangle and the button is inset by one unit, which
        /// leaves a one-unit coloured border.
        /// </summary>
        private void DrawGiftChoice(Rect bounds)
        {
            GUI.DrawTexture(bounds,giftFrameTexture);
            if(GUI.Button(new Rect(bounds.x+1,bounds.y+1,bounds.width-2,
                bounds.height-2),JormungandrWanderer.T(
                    "Der Wanderer möchte mit dir sprechen.",
                    "The Wanderer wishes to speak with you."),
                    giftChoiceStyle))
                { topics=false; giftDialog=true; giftAccepted=false;
                  giftResult=null; }
        }

        /// <summary>
        /// Shows the gift offer while one is pending and not yet accepted in this view, and a
        /// closing line after that. The Accept status decides the result text.
        /// </summary>
        private void DrawGift(float width, float height)
        {
            bool pending=JormungandrWandererGifts.Pending(player)&&!giftAccepted;
            GUI.Label(new Rect(28,88,width-56,26),JormungandrWanderer.T(
                "Ein persönliches Gespräch","A personal conversation"),
                subtitleStyle);
            string speech=pending
                ? JormungandrWandererGifts.Speech(player)
                : JormungandrWanderer.T(
                    "Bewahre es gut. Und nun, erzähl mir von deiner Welt.",
                    "Keep it well. And now, tell me of your world.");
            GUI.Label(new Rect(28,120,width-56,Mathf.Max(60f,height-270f)),speech,wrap);
            float buttonTop=height-130;
            if(pending)
            {
                GUI.Label(new Rect(28,buttonTop-32,width-56,27),
                    JormungandrWandererGifts.Label(player),subtitleStyle);
                if(GUI.Button(new Rect(28,buttonTop,width-56,32),
                    JormungandrWanderer.T("Geschenk annehmen",
                        "Accept gift"),leaveStyle))
                {
                    string status=JormungandrWandererGifts.Accept(shrine,player);
                    // Only "ok" counts as accepted. "space" means the inventory was full and the
                    // gift is kept back, so it can stay pending and be offered again.
                    giftAccepted=status=="ok";
                    giftResult=status=="ok" ? JormungandrWanderer.T(
                        "Du hast sein Geschenk angenommen.",
                        "You accepted his gift.") : status=="space" ?
                        JormungandrWanderer.T(
                            "Dein Inventar ist voll. Ich bewahre es für dich auf.",
                            "Your inventory is full. I will keep it for you.") :
                        JormungandrWandererTrade.Message(status);
                }
            }
            if(!string.IsNullOrEmpty(giftResult))
                GUI.Label(new Rect(28,height-92,width-56,40),giftResult,wrap);
            // Returning clears the gift flags, refusal and notice and goes back to the greeting in
            // the main menu.
            if(GUI.Button(new Rect(28,height-45,width-56,30),
                JormungandrWanderer.T("Zurück zum Gespräch",
                    "Return to conversation"),choiceStyle))
            { giftDialog=false; giftAccepted=false; giftResult=null;
              giftNotice=null;
              line=0; speechRefused=false; }
        }

        /// <summary>
        /// Maps a status code to a button caption: the given action for ok, otherwise missing
        /// materials, already unlocked or locked.
        /// </summary>
        private static string OfferAction(string status,string available)
        {
            if(status=="ok") return available;
            if(status=="materials")
                return JormungandrWanderer.T(
                    "Materialien fehlen","Missing materials");
            if(status=="recipeknown"||status=="echoknown")
                return JormungandrWanderer.T(
                    "Bereits freigeschaltet","Already unlocked");
            return JormungandrWanderer.T(
                "Gesperrt / nicht verfügbar","Locked / unavailable");
        }

        /// <summary>
        /// Tints a card background by multiplying the current GUI.color: green for an available
        /// offer, grey and more transparent for anything else. The tint is restored before any text
        /// draws.
        /// </summary>
        private void OfferCard(Rect rect,string status)
        {
            Color old=GUI.color;
            GUI.color=old*(status=="ok"
                ? new Color(.72f,1,.72f,.55f)
                : new Color(.7f,.7f,.7f,.38f));
            GUI.DrawTexture(rect,choiceTexture);
            GUI.color=old;
        }

        /// <summary>
        /// Draws three tabs, the player's currency counts, and a scroll list of offers for the
        /// active tab. The offers are materials with barter, decor recipes, or relics. Each offer
        /// button is enabled only for status ok, and a failed exchange shows its message under the
        /// offer that caused it.
        /// </summary>
        private void DrawTrade(float width, float height)
        {
            string[] tabs={
                JormungandrWanderer.T("Materialien","Materials"),
                JormungandrWanderer.T("Dekorationen","Decorations"),
                JormungandrWanderer.T("Relikte","Relics")
            };
            // Three tabs share the width with 4-unit gaps. At width 650 each tab is 202 units
            // wide.
            float tabWidth=(width-44)/3f;
            for(int entry=0;entry<tabs.Length;entry++)
            {
                Rect tab=new Rect(18+entry*(tabWidth+4),82,tabWidth,32);
                // The active tab gets the hover background, and clicking it again does nothing.
                // Switching tabs clears the result and scroll.
                if(tradeTab==entry+1)
                    GUI.DrawTexture(tab,hoverTexture?hoverTexture:choiceTexture);
                if(GUI.Button(tab,tradeTab==entry+1
                    ? "[ "+tabs[entry]+" ]" : tabs[entry],choiceStyle)
                    && tradeTab!=entry+1)
                { tradeTab=entry+1; tradeScroll=Vector2.zero;
                  tradeResult=null; resultChapter=-1; }
            }

            // Item ids used to read the player's counts and currency names.
            const string scale="Jormungandr_Schuppe",tissue="Softtissue";
            const string essence="Eitr",ore="Jormungandr_Schlangenmetall";
            string currency=JormungandrWandererTrade.Count(player,scale)+" "+
                JormungandrWandererTrade.CurrencyName(scale)+"  |  "+
                JormungandrWandererTrade.Count(player,ore)+" "+
                JormungandrWandererTrade.CurrencyName(ore);
            string secondary=JormungandrWandererTrade.Count(player,tissue)+" "+
                JormungandrWandererTrade.CurrencyName(tissue)+"  |  "+
                JormungandrWandererTrade.Count(player,essence)+" "+
                JormungandrWandererTrade.CurrencyName(essence);
            GUI.DrawTexture(new Rect(18,120,width-36,69),choiceTexture);
            GUI.Label(new Rect(20,120,width-40,21),JormungandrWanderer.T(
                "DEIN INVENTAR – Materialien in deinem Besitz",
                "YOUR INVENTORY – Materials you own"),subtitleStyle);
            GUI.Label(new Rect(20,142,width-40,22),currency,subtitleStyle);
            GUI.Label(new Rect(20,163,width-40,22),secondary,subtitleStyle);
            float pane=width-48,scroll=Mathf.Max(30f,height-250f),row=0;
            // Chronicle index 1 unlocks the material offers and index 3 unlocks barter. Index 2,
            // or any known building recipe, unlocks decorations. Relic availability comes only
            // from each relic's status.
            bool materialOneKnown=JormungandrWandererChronicle.Known(player,1);
            bool barterKnown=JormungandrWandererChronicle.Known(player,3);
            bool decorKnown=JormungandrWandererChronicle.Known(player,2)
                || JormungandrWandererBuildingKnowledge.AnyKnown(player);
            // Must match the row steps below. On the materials tab, two cards of 105 or a 42
            // placeholder are followed by a 28 header plus two barter cards of 140, or 55. Relics
            // take 36 plus 140 each; decor takes 36 plus 125 each, or 42.
            float contentHeight=tradeTab==1
                ? (materialOneKnown ? 210 : 42)
                  + (barterKnown ? 308 : 55)
                : tradeTab==3
                ? 36+JormungandrChronicleRelics.All.Length*140
                : decorKnown ? 36+JormungandrWandererDecorCatalog.Recipes.Length*125
                : 42;
            tradeScroll=GUI.BeginScrollView(new Rect(14,195,width-28,scroll),
                tradeScroll,new Rect(0,0,pane,Mathf.Max(scroll,contentHeight+12f)));
            // The outer enabled state is saved so each offer can disable its button and then
            // restore it.
            bool enabled=GUI.enabled;
            if(tradeTab==1)
            {
                if(!materialOneKnown)
                {
                    GUI.Label(new Rect(6,row+3,pane-12,32),
                        JormungandrWanderer.T(
                            "Materialhandel – nach Chronik II",
                            "Material barter – after Chronicle II"),subtitleStyle);
                    row+=42;
                }
                else for(int materialIndex=0;materialIndex<2;materialIndex++)
                {
                    bool isEssence=materialIndex==1;
                    string status=JormungandrWandererTrade.MaterialStatus(
                        shrine,player,isEssence);
                    string cost=isEssence ? essence : tissue;
                    OfferCard(new Rect(3,row,pane-6,103),status);
                    Sprite icon=JormungandrWandererTrade.MaterialIcon(isEssence);
                    if(icon) GUI.DrawTexture(new Rect(10,row+5,42,42),
                        icon.texture,ScaleMode.ScaleToFit,true);
                    GUI.Label(new Rect(55,row+1,pane-65,24),
                        "1 × "+JormungandrWandererTrade.MaterialName(isEssence),
                        subtitleStyle);
                    GUI.Label(new Rect(55,row+25,pane-65,20),
                        JormungandrWanderer.T("Du bezahlst: ","You pay: ")+
                        45+" "+
                        JormungandrWandererTrade.CurrencyName(cost),subtitleStyle);
                    GUI.enabled=enabled&&status=="ok";
                    if(GUI.Button(new Rect(10,row+47,pane-20,28),
                        OfferAction(status,JormungandrWanderer.T(
                            "Tauschen","Exchange")),choiceStyle))
                    {
                        tradeResult=JormungandrWandererTrade.ExchangeMaterial(
                            shrine,player,isEssence);
                        resultChapter=6+materialIndex;
                    }
                    GUI.enabled=enabled;
                    // Shortfall against the 45-unit price. With 30 tissue the card says 15 are
                    // still needed; with more than 45 it stays at 0.
                    int missing=Mathf.Max(0,45-
                        JormungandrWandererTrade.Count(player,cost));
                    string missingText=status=="materials"
                        ? JormungandrWanderer.T("Dir fehlen noch: ", "Still needed: ")+
                          missing+" "+JormungandrWandererTrade.CurrencyName(cost)
                        : status=="ok" ? JormungandrWanderer.T(
                            "Du hast genug Materialien.",
                            "You have enough materials.")
                        : JormungandrWandererTrade.Message(status);
                    // A failed exchange result for this card replaces the status line until
                    // something clears tradeResult.
                    if(resultChapter==6+materialIndex && tradeResult!=null &&
                        tradeResult!="ok") missingText=
                        JormungandrWandererTrade.Message(tradeResult);
                    GUI.Label(new Rect(6,row+77,pane-12,22),missingText,
                        subtitleStyle);
                    GUI.DrawTexture(new Rect(6,row+102,pane-12,1),goldTexture);
                    row+=105;
                }
                GUI.Label(new Rect(6,row+2,pane-12,24),
                    JormungandrWanderer.T(
                        "TAUSCHHANDEL – CHRONIK IV","BARTER – CHRONICLE IV"),
                    subtitleStyle);
                row+=28;
                if(!barterKnown)
                    GUI.Label(new Rect(6,row,pane-12,22),
                        JormungandrWanderer.T(
                            "Erfordert Chronik IV",
                            "Requires Chronicle IV"),subtitleStyle);
                else
                {
                    // Fixed amounts to choose from. A click stores the amount for that direction
                    // and clears any earlier result.
                    int[] amounts={1,5,10,25,50};
                    for(int exchangeIndex=0;exchangeIndex<2;exchangeIndex++)
                    {
                        bool scaleToOre=exchangeIndex==1;
                        // The two directions swap source and target, so exchangeIndex 1 pays in
                        // the other item than index 0.
                        string fromId=JormungandrWandererTrade.BarterId(!scaleToOre);
                        string toId=JormungandrWandererTrade.BarterId(scaleToOre);
                        OfferCard(new Rect(3,row,pane-6,138),
                            JormungandrWandererTrade.BarterStatus(
                                shrine,player,scaleToOre,barterAmounts[exchangeIndex]));
                        for(int amountIndex=0;amountIndex<amounts.Length;amountIndex++)
                        {
                            int amount=amounts[amountIndex];
                            // Five buttons with four 4-unit gaps fill the width pane minus 20.
                            float width2=(pane-20-16)/5f;
                            if(GUI.Button(new Rect(10+amountIndex*(width2+4),
                                row+47,width2,30),
                                barterAmounts[exchangeIndex]==amount
                                ? "[ "+amount+" ]" : amount.ToString(),choiceStyle)
                                && barterAmounts[exchangeIndex]!=amount)
                            { barterAmounts[exchangeIndex]=amount; tradeResult=null; resultChapter=-1; }
                        }
                        int selectedAmount=barterAmounts[exchangeIndex];
                        string status=JormungandrWandererTrade.BarterStatus(
                            shrine,player,scaleToOre,selectedAmount);
                        Sprite icon=JormungandrWandererTrade.ItemIcon(toId);
                        if(icon) GUI.DrawTexture(new Rect(10,row+5,42,42),
                            icon.texture,ScaleMode.ScaleToFit,true);
                        GUI.Label(new Rect(55,row+1,pane-65,24),
                            selectedAmount+" × "+(scaleToOre
                                ? JormungandrWanderer.T("Schlangenerz","Serpent ore")
                                : selectedAmount==1 ? JormungandrWanderer.T("Schuppe","Scale")
                                : JormungandrWanderer.T("Schuppen","Scales")),
                            subtitleStyle);
                        GUI.Label(new Rect(55,row+25,pane-65,20),
                            JormungandrWanderer.T("Du bezahlst: ","You pay: ")+
                            JormungandrWandererTrade.CurrencyAmount(
                                fromId,selectedAmount),subtitleStyle);
                        GUI.enabled=enabled&&status=="ok";
                        if(GUI.Button(new Rect(10,row+82,pane-20,28),
                            OfferAction(status,JormungandrWanderer.T(
                                "Tauschen","Exchange")),choiceStyle))
                        {
                            tradeResult=JormungandrWandererTrade.ExchangeBarter(
                                shrine,player,scaleToOre,selectedAmount);
                            resultChapter=100+exchangeIndex;
                        }
                        GUI.enabled=enabled;
                        // Shortfall in the source item for the chosen amount. Selecting 25 with 10
                        // held shows 15 still needed.
                        int needed=Mathf.Max(0,selectedAmount-
                            JormungandrWandererTrade.Count(player,fromId));
                        string missingText=status=="materials"
                            ? JormungandrWanderer.T("Dir fehlen noch: ","Still needed: ")+
                              JormungandrWandererTrade.CurrencyAmount(fromId,needed)
                            : status=="ok" ? JormungandrWanderer.T(
                                "Du hast genug Materialien.",
                                "You have enough materials.")
                            : JormungandrWandererTrade.Message(status);
                        if(resultChapter==100+exchangeIndex && tradeResult!=null &&
                            tradeResult!="ok") missingText=
                            JormungandrWandererTrade.Message(tradeResult);
                        GUI.Label(new Rect(6,row+112,pane-12,22),missingText,
                            subtitleStyle);
                        GUI.DrawTexture(new Rect(6,row+137,pane-12,1),goldTexture);
                        row+=140;
                    }
                }
            } else if(tradeTab==3)
            {
                GUI.Label(new Rect(6,row+1,pane-12,30),
                    JormungandrWanderer.T(
                        "RELIKTE – CHRONIK V","RELICS – CHRONICLE V"),
                    subtitleStyle);
                row+=36;
                for(int index=0;index<JormungandrChronicleRelics.All.Length;index++)
                {
                    var relic=JormungandrChronicleRelics.All[index];
                    string status=JormungandrWandererTrade.RelicStatus(
                        shrine,player,relic);
                    OfferCard(new Rect(3,row,pane-6,138),status);
                    Sprite icon=JormungandrWandererTrade.ItemIcon(relic.Id);
                    if(icon) GUI.DrawTexture(new Rect(10,row+5,42,42),
                        icon.texture,ScaleMode.ScaleToFit,true);
                    GUI.Label(new Rect(55,row+1,pane-65,24),relic.Name,
                        subtitleStyle);
                    GUI.Label(new Rect(55,row+25,pane-65,20),
                        (relic.Passive ? JormungandrWanderer.T("Passiv","Passive")
                                       : JormungandrWanderer.T("Aktiv","Active")) +
                        (relic.Cooldown>0 ? " · "+(relic.Cooldown/60)+" min" : "") +
                        " · "+(relic.Price==0 ? JormungandrWanderer.T("Kostenlos","Free")
                               : JormungandrWandererTrade.CurrencyAmount(scale,
                                   relic.Price)),
                        subtitleStyle);
                    GUI.Label(new Rect(10,row+46,pane-20,44),
                        relic.Description,wrap);
                    GUI.enabled=enabled&&status=="ok";
                    if(GUI.Button(new Rect(10,row+88,pane-20,28),
                        OfferAction(status,relic.Price==0
                            ? JormungandrWanderer.T("Geschenk annehmen","Accept gift")
                            : JormungandrWanderer.T("Relikt erwerben","Acquire relic")),
                        choiceStyle))
                    {
                        tradeResult=JormungandrWandererTrade.ExchangeRelic(
                            shrine,player,relic);
                        resultChapter=100+index;
                    }
                    GUI.enabled=enabled;
                    // The detail line shows, in this order: the echo-known message, a preview note
                    // for a relic that is disabled or not registered, this relic's last result,
                    // the carried count when the relic is available, and otherwise the status
                    // message.
                    string detail=status=="echoknown"
                        ? JormungandrWandererTrade.Message(status)
                        : !relic.Enabled || !relic.Registered
                            ? JormungandrWandererTrade.Message("relicpreview")
                            : resultChapter==100+index && tradeResult!=null
                                ? JormungandrWandererTrade.Message(tradeResult)
                                : status=="ok"
                                    ? JormungandrWanderer.T("Im Besitz: ","Carried: ")+
                                      JormungandrWandererTrade.Count(player,relic.Id)
                                    : JormungandrWandererTrade.Message(status);
                    GUI.Label(new Rect(6,row+117,pane-12,20),detail,subtitleStyle);
                    GUI.DrawTexture(new Rect(6,row+138,pane-12,1),goldTexture);
                    row+=140;
                }
            } else if(tradeTab==2)
            {
                if(!decorKnown)
                {
                    GUI.Label(new Rect(6,row+3,pane-12,32),
                        JormungandrWanderer.T(
                            "Dekorationen – nach Chronik III",
                            "Decorations – after Chronicle III"),subtitleStyle);
                    row+=42;
                }
                else
                {
                    GUI.Label(new Rect(6,row+1,pane-12,30),
                        JormungandrWanderer.T(
                            "WISSEN DER VERGESSENEN WELT – BAUREZEPTE",
                            "KNOWLEDGE OF THE FORGOTTEN WORLD – BUILDING RECIPES"),
                        subtitleStyle);
                    row+=36;
                    for(int index=0;index<JormungandrWandererDecorCatalog.Recipes.Length;index++)
                    {
                        WandererDecorRecipe recipe=JormungandrWandererDecorCatalog.Recipes[index];
                        string status=JormungandrWandererTrade.DecorStatus(
                            shrine,player,recipe);
                        string recipeCurrency=JormungandrWandererTrade.DecorCurrency(player,recipe);
                        bool known=status=="recipeknown";
                        // When the trade code names this banner kit item as the currency, the
                        // price line offers to redeem the old kit instead of showing a price.
                        bool legacyKit=recipeCurrency=="Jormungandr_WorldSerpentBannerKit";
                        OfferCard(new Rect(3,row,pane-6,123f),status);
                        Sprite icon=recipe.Icon;
                        if(icon) GUI.DrawTexture(new Rect(10,row+5,42,42),
                            icon.texture,ScaleMode.ScaleToFit,true);
                        GUI.Label(new Rect(55,row+1,pane-65,24),
                            JormungandrWanderer.T(
                                "Baurezept: ","Building recipe: ")+recipe.Name,
                            subtitleStyle);
                        GUI.Label(new Rect(55,row+25,pane-65,20),
                            known ? JormungandrWanderer.T(
                                    "Dauerhaft freigeschaltet",
                                    "Permanently unlocked")
                                  : legacyKit ? JormungandrWanderer.T(
                                        "Altes Bannerbündel einlösen",
                                        "Redeem legacy banner kit")
                                  : JormungandrWanderer.T(
                                        "Einmalig: ","One-time price: ")+
                                    JormungandrWandererTrade.CurrencyAmount(
                                        recipeCurrency,recipe.Price),subtitleStyle);
                        GUI.enabled=enabled&&status=="ok";
                        if(GUI.Button(new Rect(10,row+47,pane-20,28),
                            OfferAction(status,JormungandrWanderer.T(
                                "Baurezept freischalten",
                                "Unlock building recipe")),choiceStyle))
                        {
                            tradeResult=JormungandrWandererTrade.ExchangeDecor(
                                shrine,player,recipe);
                            resultChapter=8+index;
                        }
                        GUI.enabled=enabled;
                        int missing=Mathf.Max(0,recipe.Price-
                            JormungandrWandererTrade.Count(player,recipeCurrency));
                        string missingText=status=="materials"
                            ? JormungandrWanderer.T("Dir fehlen noch: ","Still needed: ")+
                              JormungandrWandererTrade.CurrencyAmount(recipeCurrency,missing)
                            : status=="ok" ? JormungandrWanderer.T(
                                "Danach beliebig oft baubar.",
                                "Build as often as you like afterwards.")
                            : status=="reward" ? JormungandrWanderer.T(
                                "Bauteil nicht geladen – siehe Log.",
                                "Building piece not loaded – see log.")
                            : JormungandrWandererTrade.Message(status);
                        // A failed unlock result is shown, unless the recipe is already known;
                        // then the status message stays.
                        if(resultChapter==8+index && tradeResult!=null &&
                           tradeResult!="ok" && !known)
                            missingText=JormungandrWandererTrade.Message(tradeResult);
                        GUI.Label(new Rect(6,row+77,pane-12,20),missingText,
                            subtitleStyle);
                        GUI.Label(new Rect(6,row+97,pane-12,23),
                            JormungandrWanderer.T("Baukosten: ","Build cost: ")+
                            recipe.BuildCost+JormungandrWanderer.T(" · Werkbank"," · Workbench"),
                            subtitleStyle);
                        GUI.DrawTexture(new Rect(6,row+123,pane-12,1),goldTexture);
                        row+=125f;
                    }
                }
            }
            GUI.EndScrollView();
            // The two buttons share the bottom row. One returns to the main menu and the other
            // jumps to the chronicle list.
            if(GUI.Button(new Rect(20,height-45,(width-48)*.5f,30),
                JormungandrWanderer.T("Zurück zum Gespräch",
                    "Return to conversation"),leaveStyle))
                { trading=false; tradeResult=null; }
            if(GUI.Button(new Rect(width*.5f+4,height-45,(width-48)*.5f,30),
                JormungandrWanderer.T("Chronik öffnen",
                    "Open chronicle"),leaveStyle))
                { trading=false;chronicle=true;readingChapter=-1;chronicleScroll=Vector2.zero;tradeResult=null;resultChapter=-1; }
        }

        /// <summary>
        /// Opens the six-question discussion only for chapters whose lore the player knows,
        /// starting with the prompt text and both scroll views at the top.
        /// </summary>
        private void OpenChronicleDiscussion(int chapter)
        {
            if (!JormungandrWandererChronicleLore.Known(player, chapter)) return;
            discussionChapter=chapter; discussionQuestion=-1;
            discussionScroll=Vector2.zero; discussionAnswerScroll=Vector2.zero;
            Debug.Log("[Jormungandr/Wanderer] WANDERER_CHRONICLE_DIALOG: chapter=" + (chapter + 1));
        }

        /// <summary>
        /// Shows the prompt or the chosen answer in its own scroll area above a list of six
        /// questions. If the chapter lore becomes unknown, it returns to the chronicle.
        /// </summary>
        private void DrawChronicleDiscussion(float width, float height)
        {
            if (!JormungandrWandererChronicleLore.Known(player, discussionChapter))
            { discussionChapter=-1; return; }
            GUI.Label(new Rect(18,82,width-36,29),JormungandrWanderer.T(
                "Über die Chronik sprechen","Discuss the chronicle"),headingStyle);
            GUI.Label(new Rect(18,113,width-36,24),
                JormungandrWandererChronicle.Title(discussionChapter),subtitleStyle);
            // The answer area is 40 percent of the space below 200, clamped between 55 and 145. At
            // height 530 this gives 132.
            float pane=width-48,speechHeight=Mathf.Clamp((height-200f)*.4f,55f,145f);
            string answer=discussionQuestion<0 ? JormungandrWanderer.T(
                "Du hast die Inschrift entschlüsselt. Was möchtest du darüber wissen?",
                "You have deciphered the inscription. What would you like to know about it?") :
                JormungandrWandererChronicleLore.Answer(player,discussionChapter,discussionQuestion);
            float contentHeight=Mathf.Max(speechHeight,wrap.CalcHeight(new GUIContent(answer),pane-24f)+16f);
            discussionAnswerScroll=GUI.BeginScrollView(new Rect(14,140,width-28,speechHeight),
                discussionAnswerScroll,new Rect(0,0,pane,contentHeight));
            GUI.Label(new Rect(12,4,pane-24,contentHeight-8),answer,wrap);
            GUI.EndScrollView();
            float listTop=148+speechHeight,scroll=Mathf.Max(30f,height-listTop-55f);
            GUI.DrawTexture(new Rect(28,listTop-4,width-56,1),goldTexture);
            // Six questions per chapter, matching the count on the chronicle's discuss button.
            int questionCount=6;
            discussionScroll=GUI.BeginScrollView(new Rect(14,listTop,width-28,scroll),
                discussionScroll,new Rect(0,0,pane,Mathf.Max(scroll,questionCount*36f)));
            for(int question=0;question<questionCount;question++)
            {
                if(GUI.Button(new Rect(6,question*36+1,pane-12,32),
                    JormungandrWandererChronicleLore.Question(discussionChapter,question),
                    choiceStyle)) { discussionQuestion=question;discussionAnswerScroll=Vector2.zero; }
            }
            GUI.EndScrollView();
            if(GUI.Button(new Rect(28,height-45,width-56,30),JormungandrWanderer.T(
                "Zurück zur Chronik","Return to chronicle"),leaveStyle))
            { discussionChapter=-1; discussionQuestion=-1; }
        }

        /// <summary>
        /// Lists the five chapters with read, discuss or purchase actions, or shows one chapter's
        /// text when readingChapter names a valid, known chapter.
        /// </summary>
        private void DrawChronicle(float width, float height)
        {
            GUI.Label(new Rect(18,82,width-36,29),JormungandrWanderer.T(
                "Chronik der vergessenen Welt","Chronicle of the Forgotten World"),
                headingStyle);
            GUI.Label(new Rect(18,113,width-36,23),JormungandrWanderer.T(
                "Entschlüsselt: ","Deciphered: ")+
                JormungandrWandererChronicle.CountKnown(player)+" / "+
                5,subtitleStyle);
            if(JormungandrWandererChronicle.Valid(readingChapter) &&
                JormungandrWandererChronicle.Known(player,readingChapter))
            {
                GUI.Label(new Rect(18,140,width-36,28),
                    JormungandrWandererChronicle.Title(readingChapter),subtitleStyle);
                // Chapter indexes 1 to 4 each unlock trade content and show a notice box. Index 1
                // is the chapter that opens the expanded material trade.
                bool firstChapter=readingChapter==1;
                bool decorChapter=readingChapter==2;
                bool hasNotice=decorChapter || firstChapter ||
                    readingChapter==3 || readingChapter==4;
                float top=172;
                if(hasNotice)
                {
                    GUI.DrawTexture(new Rect(24,172,width-48,46),choiceTexture);
                    GUI.Label(new Rect(28,173,width-56,22),
                        readingChapter==4 ? JormungandrWanderer.T(
                            "RELIKTE – CHRONIK V","RELICS – CHRONICLE V") :
                        readingChapter==3 ? JormungandrWanderer.T(
                            "TAUSCHHANDEL – CHRONIK IV","BARTER – CHRONICLE IV") :
                        firstChapter ? JormungandrWanderer.T(
                            "HANDEL ERWEITERT – CHRONIK II",
                            "TRADE EXPANDED – CHRONICLE II") :
                        JormungandrWanderer.T(
                            "DEKORATIONEN – CHRONIK III",
                            "DECORATIONS – CHRONICLE III"),subtitleStyle);
                    GUI.Label(new Rect(28,195,width-56,20),
                        readingChapter==4 ? JormungandrWanderer.T(
                            "Artefakte vergessener Welten",
                            "Artifacts of forgotten worlds") :
                        readingChapter==3 ? JormungandrWanderer.T(
                            "Schuppen und Schlangenerz tauschen",
                            "Exchange scales and serpent ore") :
                        firstChapter ? JormungandrWanderer.T(
                            "Schuppensplitter und Schlangenerzklumpen erhältlich",
                            "Scale fragments and serpent ore lumps available") :
                        JormungandrWanderer.T(
                            "Acht Baurezepte beim Wanderer erhältlich",
                            "Eight building recipes available from the Wanderer"),
                        subtitleStyle);
                    top=224;
                }
                bool discussionReady=JormungandrWandererChronicleLore.Known(
                    player,readingChapter);
                // The reading area keeps 96 units at the bottom when the discuss button is
                // present, and 58 when it is not.
                float readPane=width-52,readScroll=Mathf.Max(30f,
                    height-top-(discussionReady ? 96 : 58));
                // Every chapter except index 1 gets its unlock hint appended after a blank line.
                string text=JormungandrWandererChronicle.Text(readingChapter)+(firstChapter ? "" :
                    "\n\n"+JormungandrWandererChronicle.UnlockHint(readingChapter));
                float contentHeight=Mathf.Max(readScroll,wrap.CalcHeight(
                    new GUIContent(text),readPane-24)+24);
                chronicleScroll=GUI.BeginScrollView(new Rect(16,top,width-32,readScroll),
                    chronicleScroll,new Rect(0,0,readPane,contentHeight));
                GUI.Label(new Rect(12,8,readPane-24,contentHeight-16),text,wrap);
                GUI.EndScrollView();
                if(discussionReady&&GUI.Button(new Rect(28,height-82,width-56,30),
                    JormungandrWanderer.T("Über diese Chronik sprechen",
                    "Discuss this chronicle"),choiceStyle))
                    OpenChronicleDiscussion(readingChapter);
                float backWidth=hasNotice ? (width-64)*.5f : width-56;
                if(GUI.Button(new Rect(28,height-45,backWidth,30),
                    JormungandrWanderer.T("Zurück zur Chronik",
                        "Return to chronicle"),leaveStyle))
                    { readingChapter=-1;chronicleScroll=Vector2.zero; }
                if(hasNotice &&
                    GUI.Button(new Rect(36+backWidth,height-45,backWidth,30),
                    JormungandrWanderer.T("Neue Angebote ansehen",
                        "View new offers"),leaveStyle))
                { chronicle=false;trading=true;
                    // The notice leads to the matching tab: chapter 4 to relics, chapter 2 to
                    // decorations, and chapters 1 and 3 to materials.
                    tradeTab=readingChapter==4 ? 3 :
                        decorChapter ? 2 : 1;
                    readingChapter=-1;tradeResult=null;
                    resultChapter=-1;tradeScroll=Vector2.zero; }
                return;
            }
            float pane=width-48,scroll=Mathf.Max(30f,height-195f);
            chronicleScroll=GUI.BeginScrollView(new Rect(14,140,width-28,scroll),
                chronicleScroll,new Rect(0,0,pane,530f));
            bool enabled=GUI.enabled;
            for(int chapter=0;chapter<5;chapter++)
            {
                bool known=JormungandrWandererChronicle.Known(player,chapter);
                bool available=JormungandrWandererChronicle.Available(player,chapter);
                float top=chapter*106f;
                GUI.DrawTexture(new Rect(4,top+2,pane-8,100),choiceTexture);
                GUI.Label(new Rect(10,top+5,pane-20,25),
                    known || available ? JormungandrWandererChronicle.Title(chapter)
                    : JormungandrWandererChronicle.Unknown(chapter),subtitleStyle);
                if(known)
                {
                    bool hasDiscussion=JormungandrWandererChronicleLore.Known(player,chapter);
                    float buttonWidth=hasDiscussion ? (pane-26f)*.5f : pane-20f;
                    if(GUI.Button(new Rect(10,top+32,buttonWidth,33),
                        JormungandrWanderer.T("Lesen","Read"),choiceStyle))
                    {
                        // Reading goes through the shrine and may be refused. The text opens only
                        // when Read returns true.
                        if(JormungandrWandererChronicle.Read(shrine,player,chapter))
                        {
                            readingChapter=chapter;chronicleScroll=Vector2.zero;
                        }
                    }
                    if(hasDiscussion &&
                        GUI.Button(new Rect(16+buttonWidth,top+32,buttonWidth,33),
                        JormungandrWanderer.T("Sprechen (6)","Discuss (6)"),choiceStyle))
                        OpenChronicleDiscussion(chapter);
                    GUI.Label(new Rect(10,top+70,pane-20,23),
                        JormungandrWanderer.T("Entschlüsselt","Deciphered"),subtitleStyle);
                }
                else
                {
                    // The first currency the trade code lists for this chapter decides the status,
                    // price and button label.
                    var currencies=JormungandrWandererTrade.ChapterCurrencies(player,chapter);
                    string selected=currencies[0];
                    string status=JormungandrWandererTrade.Status(shrine,player,chapter,selected);
                    int price=JormungandrWandererTrade.ChapterPrice(chapter,selected);
                    string oldFragment=JormungandrWandererChronicle.Id(chapter);
                    // The label shows locked, then redeem when the currency is the chapter's old
                    // fragment item, then free, then the price.
                    string action=!available ? JormungandrWanderer.T("Gesperrt","Locked")
                        : selected==oldFragment
                            ? JormungandrWanderer.T("Altes Fragment einlösen","Redeem old fragment")
                        : price==0 ? JormungandrWanderer.T("Kostenlos freischalten","Unlock free")
                        : JormungandrWanderer.T("Kaufen: ","Buy: ")+
                          JormungandrWandererTrade.CurrencyAmount(selected,price);
                    GUI.enabled=enabled&&status=="ok";
                    Color oldColour=GUI.color;
                    // Available purchases get a warm gold tint on top of the enabled look; the
                    // tint is restored right after.
                    if(status=="ok") GUI.color=new Color(1f,.88f,.58f,oldColour.a);
                    if(GUI.Button(new Rect(10,top+32,pane-20,33),action,choiceStyle))
                    {
                        tradeResult=JormungandrWandererTrade.Exchange(shrine,player,chapter,selected);
                        resultChapter=chapter;
                    }
                    GUI.color=oldColour; GUI.enabled=enabled;
                    string detail=resultChapter==chapter && tradeResult!=null
                        ? JormungandrWandererTrade.Message(tradeResult)
                        : status=="ok" ? JormungandrWanderer.T(
                            "Zum Kauf verfügbar","Available to purchase")
                        : JormungandrWandererTrade.Message(status);
                    GUI.Label(new Rect(10,top+70,pane-20,23),detail,subtitleStyle);
                }
                GUI.DrawTexture(new Rect(8,top+106-3,pane-16,1),goldTexture);
            }
            GUI.EndScrollView();
            if(GUI.Button(new Rect(20,height-45,(width-48)*.5f,30),
                JormungandrWanderer.T("Zurück zum Gespräch","Return to conversation"),
                leaveStyle)) { chronicle=false; readingChapter=-1; }
            if(GUI.Button(new Rect(width*.5f+4,height-45,(width-48)*.5f,30),
                JormungandrWanderer.T("Zum Handel","Open trade"),leaveStyle))
                { chronicle=false;trading=true;tradeResult=null;resultChapter=-1;
                  tradeTab=1;tradeScroll=Vector2.zero; }
        }

        /// <summary>
        /// Returns early when already closed, so the many callers can all call it. It clears the
        /// context, blocks input through the next frame, and restores the saved cursor unless
        /// another UI is now open and needs a free cursor.
        /// </summary>
        private void Close()
        {
            if (shrine == null) return;
            resize.Reset(); shrine = null; player = null; world = null;
            suppressThroughFrame = Time.frameCount + 1;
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
            JormungandrDiagnostics.Event("WANDERER_DIALOG", "open=false");
        }

        /// <summary>
        /// Losing application focus closes the dialog, so the cursor and input guards are not left
        /// active.
        /// </summary>
        private void OnApplicationFocus(bool focus) { if (!focus) Close(); }

        private void OnDisable() { Close(); }

        /// <summary>
        /// Closes first, so the cursor is restored and the diagnostics close event is logged. Then
        /// it removes the patches, releases the instance and destroys the runtime textures.
        /// </summary>
        private void OnDestroy()
        {
            Close();
            if (hooks != null) hooks.UnpatchSelf();
            // The instance is cleared only when it still refers to this component.
            if ((UnityEngine.Object)instance == this) instance = null;
            foreach (Texture2D texture in new[] { panelTexture, goldTexture,
                     choiceTexture, hoverTexture, giftFrameTexture,
                     giftButtonTexture, giftHoverTexture })
                if ((bool)texture) Destroy(texture);
        }

        #region Data
        /// <summary>
        /// The fixed topics. This array's length sizes topicVisits and marks where world lore
        /// topics start. TopicEn, AnswerDe, AnswerEn, TopicAltDe and TopicAltEn are indexed by the
        /// same topic index, so their entries must stay in the same order and count.
        /// </summary>
        private static readonly string[] TopicDe =
        {
            "Was ist die Weltenschmiede?",
            "Woher stammen deine Materialien?",
            "Was verbirgt sich in den Schuppen?",
            "Warum ist das Meer so unruhig?",
            "Was geschieht, wenn die Schlange fällt?",
            "Was weißt du über ihren Zorn?",
            "Was sind die Schlangenboote?",
            "Warum verlangst du kein Gold?",
            "Was verbirgt sich in der Chronik?",
            "Was wird aus deinem Handel?",
            "Was hört man im Nebel?",
            "Was ist das Sturmhorn?",
            "Was weißt du über die Raben?",
            "Was liegt hinter der letzten Grenze?"
        };
        private static readonly string[] TopicEn =
        {
            "What is the World Forge?",
            "Where do your materials come from?",
            "What hides in the scales?",
            "Why is the sea so restless?",
            "What happens when the serpent falls?",
            "What do you know of its wrath?",
            "What are the serpent vessels?",
            "Why do you ask for no gold?",
            "What lies in the chronicle?",
            "What will become of your trade?",
            "What can be heard in the mist?",
            "What is the Storm Horn?",
            "What do you know of the ravens?",
            "What lies beyond the final boundary?"
        };
        private static readonly string[] AnswerDe =
        {
            "Gewöhnliches Feuer verschlingt, was die Tiefe hinterlässt. Doch eine Esse, die aus den Erinnerungen der Welt gebaut wurde, vermag ihre Bruchstücke wieder zu vereinen. Auch die Kohle erinnert sich.",
            "Die Schlange hat sich nicht erst in deinem Zeitalter gehäutet. Manche Überreste sind älter als die Götter, deren Namen du kennst. Was im Nebel wächst, besitzt für mich mehr Wert als dein glänzendes Gold.",
            "Die Haut bewahrt den Abdruck von etwas, das kein Schmied je sah. Selbst aus zerbrochenen Platten kann man Stärke gewinnen. Aber die Tiefe schenkt nichts ohne einen Preis.",
            "Das Meer ist kein leerer Raum zwischen Inseln. Es trägt etwas, das sich noch an die erste Nacht erinnert. Nicht jeder Ruf, der über seine Oberfläche hallt, bleibt unbeantwortet.",
            "Wenn der Wächter fällt, vergisst der Himmel seine Farbe. Die Asche kennt dann Wege, die kein Wind ihr zeigte. Manche Türen öffnen sich nur, wenn die Welt ihren Atem anhält.",
            "Zorn ist nicht dasselbe wie Tod. Was einst die Grenze bewachte, kann sich an seinen Hass erinnern. Ich handle nicht mit dem, dessen Preis du noch nicht selbst gesehen hast.",
            "Holz kann ein Meer überqueren. Die Überreste eines Wächters können mehr. Doch nicht jedes Schiff lässt sich aus einem bloßen Bruchstück der Vergangenheit erwecken.",
            "Gold gehört den Königen deiner Welt. Ich habe gesehen, wie ihre Reiche zu Staub wurden. Gib mir etwas, das der Nebel oder die Tiefe bewahrt haben, und vielleicht finden wir einen Handel.",
            "Wissen lässt sich nicht in einer Kiste einsperren. Was du hier entzifferst, bleibt bei dir. Doch manche Worte sind erst verständlich, wenn du die vorherigen gehört hast.",
            "Ich habe nicht alle meine Schätze in dieser Welt ausgepackt. Was du heute entzifferst, kann morgen eine Tür öffnen. Bewahre deine Erinnerung; die Zeit wird weitere Dinge ans Licht bringen.",
            "Der Nebel nimmt den Augen, was er den Händen gibt. In seinem Gewebe und seinem Licht steckt mehr, als die Zwerge ahnen.",
            "Es gibt einen Ruf, den selbst ein Zorniger nicht überhören kann. Aber nicht jedes Horn verdient eine Antwort.",
            "Zwei Schatten teilen sich den Himmel. Einer trägt Gedanken, der andere Erinnerungen. Beide wissen, wann Schweigen klüger ist.",
            "Wenn du die letzte Seite liest, endet nicht die Geschichte. Es endet nur das, was du bisher für die Geschichte gehalten hast."
        };
        private static readonly string[] AnswerEn =
        {
            "Ordinary fire consumes what the depths leave behind. Yet a forge built from the world's memories can reunite its fragments. Even coal remembers.",
            "The serpent did not first shed its skin in your age. Some remnants are older than the gods whose names you know. What grows in the mist is worth more to me than your shining gold.",
            "Its skin bears the imprint of something no smith has seen. Strength can be drawn even from broken plates. But the depths give nothing without a price.",
            "The sea is not empty space between islands. It carries something that remembers the first night. Not every call that echoes across its surface goes unanswered.",
            "When the guardian falls, the sky forgets its colour. Ash then knows paths no wind taught it. Some doors open only when the world holds its breath.",
            "Wrath is not death. What once guarded the boundary can remember its hatred. I do not trade in that whose price you have not witnessed yourself.",
            "Wood can cross a sea. The remains of a guardian can do more. But not every vessel can be awakened from a mere fragment of the past.",
            "Gold belongs to the kings of your world. I have seen their kingdoms become dust. Bring me something the mist or depths have preserved, and perhaps we can bargain.",
            "Knowledge cannot be locked in a chest. What you decipher here stays with you. But some words only make sense once you have heard those before them.",
            "I have not unpacked all my treasures in this world. What you decipher today may open a door tomorrow. Keep your memories; time will bring more to light.",
            "The mist takes from the eyes what it gives to the hands. Its tissue and its light hold more than the dwarves suspect.",
            "There is a call even the wrathful cannot ignore. But not every horn deserves an answer.",
            "Two shadows share the sky. One carries thought, the other memory. Both know when silence is wiser.",
            "When you read the last page, the story does not end. Only what you thought was the story comes to an end."
        };
        /// <summary>
        /// One row for each main question, 1 to 6. Column 0 answers variant 2 and column 1 answers
        /// variant 3.
        /// </summary>
        private static readonly string[,] MainAltDe = {
            {"Ein Name ist ein Anker. Manche Anker zieht man besser nicht aus der Tiefe.", "Die Raben haben mich einst anders gerufen. Keiner von ihnen erinnert sich heute daran."},
            {"In den ältesten Liedern fehlt immer dieselbe Strophe. Frag dich, wer sie herausgeschnitten hat.", "Die Sieger ließen Steine beschriften. Die Verlierer hinterließen Narben in der Welt."},
            {"Du siehst eine Schlange, weil deine Augen nur diese Gestalt begreifen. Die Welt sieht in ihr eine Grenze.", "Ihr Leib ist älter als manche Küste. Was du für ihre Rüstung hältst, ist vielleicht auch ein Gefängnis."},
            {"Ich bringe Dinge an Orte, die sie längst vergessen haben. Ob das eine Wohltat ist, wirst du selbst entscheiden müssen.", "Ein Versprechen hält mich hier. Derjenige, dem ich es gab, ist nicht mehr unter den Lebenden."},
            {"Dort gibt es keine Wege, nur Erinnerungen an Wege. Ein falscher Schritt kann ein ganzes Zeitalter kosten.", "Der Raum zwischen zwei Flammen ist nicht leer. Dort warten Dinge, die nie von einem Feuer berührt wurden."},
            {"Ich erinnere mich an einen Himmel ohne Sterne. Ob er vor oder nach deinem Himmel lag, weiß ich nicht mehr.", "Meine Heimat war einmal ein Ort. Heute ist sie nur noch eine Geschichte, die niemand zu Ende erzählen will."}};
        private static readonly string[,] MainAltEn = {
            {"A name is an anchor. Some anchors are better left in the deep.", "The ravens once called me something else. Neither remembers it today."},
            {"The oldest songs are always missing the same verse. Ask yourself who cut it out.", "The victors had stones inscribed. The defeated left scars upon the world."},
            {"You see a serpent because your eyes comprehend only that shape. The world sees a boundary.", "Its body is older than many shores. What you call its armour may also be a prison."},
            {"I bring things to places that have long forgotten them. You must decide whether that is kindness.", "A promise keeps me here. The one to whom I made it is no longer among the living."},
            {"There are no roads there, only memories of roads. One wrong step may cost an entire age.", "The space between two flames is not empty. Things untouched by fire wait there."},
            {"I remember a sky without stars. I no longer know whether it came before yours or after.", "My home was once a place. Now it is only a story no one wishes to finish."}};
        /// <summary>
        /// One row per fixed topic, in TopicDe order. Column 0 holds the second reply and column 1
        /// the third.
        /// </summary>
        private static readonly string[,] TopicAltDe = {
            {"Manche Metalle kennen die gewöhnliche Glut nicht. Erst wenn die richtige Esse sie berührt, erinnern sie sich an ihre Gestalt.", "Acht Scherben mögen eins werden, sieben Steine ebenso. Doch ohne die schwarze Nahrung bleibt die Esse stumm."},
            {"Was ich dir anbiete, ist nur ein Bruchteil dessen, was einst durch meine Hände ging. Die vollständigen Stücke tragen ein schwereres Versprechen.", "Das Gewebe des Nebels und sein verdichtetes Licht sind mir lieber als Münzen. Beide haben eine Erinnerung, die Gold nicht besitzt."},
            {"Zwischen ihren Schichten ruht die Farbe der Tiefe. Selbst der kleinste Splitter bewahrt sie.", "Man kann ihre Haut zu Schutz formen. Aber wer sich damit kleidet, trägt nicht das Recht, ihren Wächter zu ersetzen."},
            {"Die Wellen sind die Schrift des Meeres. Nur wenige lernen zu lesen, bevor sie darin verschwinden.", "Was tief unter dir ruht, hört Dinge, die selbst der Sturm nicht hört. Sei dir gewiss, bevor du nach ihm rufst."},
            {"Die Glut, die nach dem Fall herabregnet, ist kein gewöhnlicher Brand. Was dann erwacht, schläft nicht im Feuer eines Schmieds.", "Du sprichst von ihrem Tod, als wäre er ein Sieg. Hast du dich jemals gefragt, weshalb die Götter sie am Leben ließen? Vielleicht solltest du dich weniger davor fürchten, dass sie erwacht … und mehr davor, dass sie verstummt."},
            {"Nicht jeder, der ihren Leib bezwingt, hat ihren Zorn gesehen. Diese Erinnerung lässt sich nicht von mir erkaufen.", "Das Zeichen des Hasses trägt die Spur eines anderen Kampfes. Erst wer ihm begegnet ist, versteht seinen Preis."},
            {"Ein Schiff aus den Erinnerungen der Schlange ist mehr als ein Rumpf. Es gehört einem Zeitalter, das erst noch anbrechen muss.", "Die See lässt sich mit Holz bereisen. Doch manche Fahrten verlangen, dass die Welt zuvor eine Veränderung erfahren hat."},
            {"Münzen zählen die Jahre eines Königreichs. Ich zähle die Jahre, in denen solche Königreiche vergehen.", "Das, was mir die Tiefe bedeutet, lässt sich nicht in einem Beutel abwiegen. Das Gewebe des Nebels erzählt eine andere Geschichte."},
            {"Die erste Seite ist ein Geschenk. Was du danach erfährst, musst du dir auf die eine oder andere Weise verdienen.", "Wenn eine Inschrift einmal in deiner Erinnerung liegt, kann kein Dieb sie dir wieder nehmen."},
            {"Ich habe Türen gesehen, die erst Jahre nach dem Finden ihres Schlüssels geöffnet wurden. Halte dein Wissen fest.", "Banner, Steine und Dinge ohne Namen warten jenseits meines Gepäcks. Diese Welt ist noch nicht bereit für alles."},
            {"Manches aus dem Nebel lässt sich reinigen, bis es fast wie gefangenes Licht aussieht. Bring mir davon, wenn du mehr als Worte suchst.", "Ein kleiner Splitter ist kein Geschenk. Wer die Schlange meidet, zahlt mit Geduld und mit dem, was der Nebel verborgen hält."},
            {"Ein Ruf allein macht dich nicht zum Herren des Zorns. Die See erkennt, welche Geschichte du bereits geschrieben hast.", "Das Horn ist kein Schlüssel, den jeder einfach kaufen sollte. Manche Dinge müssen aus der eigenen Geschichte hervorgehen."},
            {"Gedanken finden Wege, die Flügel nicht finden. Erinnerungen überdauern sogar den Tod von Welten.", "Wenn dir einer von ihnen begegnet, hör auch auf das, was er nicht sagt. Sie sprechen selten grundlos."},
            {"Nicht jede Grenze wurde gezogen, um etwas drinnen zu halten. Manche wurden gezogen, damit du hierbleiben kannst.", "Ich werde dir nicht alles sagen, was ich dort gesehen habe. Nicht aus Grausamkeit. Vielleicht aus dem letzten Rest von Gnade."}};
        private static readonly string[,] TopicAltEn = {
            {"Some metals do not know ordinary embers. Only the proper forge reminds them of their shape.", "Eight shards may become one, and seven stones likewise. Yet without black nourishment the forge stays silent."},
            {"What I offer you is only a fraction of what once passed through my hands. The whole pieces carry a heavier promise.", "The tissue of the mist and its condensed light are dearer to me than coins. Both hold a memory that gold lacks."},
            {"The colour of the deep rests between its layers. Even the smallest shard preserves it.", "Its skin can be shaped into protection. But wearing it does not grant the right to replace its guardian."},
            {"The waves are the writing of the sea. Few learn to read it before they disappear within it.", "What lies far beneath hears things even storms cannot hear. Be certain before you call to it."},
            {"The embers that rain after the fall are no ordinary fire. What awakens then does not sleep in a smith’s flame.", "You speak of her death as if it were a victory. Have you ever wondered why the gods let her live? Perhaps you should fear less that she awakens … and more that she falls silent."},
            {"Not everyone who defeats its body has witnessed its wrath. That memory cannot be bought from me.", "The mark of hatred bears the trace of another battle. Only those who have faced it understand its price."},
            {"A vessel made from the serpent’s memories is more than a hull. It belongs to an age that has yet to dawn.", "The sea can be travelled with wood. But some voyages require the world to have changed first."},
            {"Coins count the years of a kingdom. I count the years in which such kingdoms perish.", "What the depths mean to me cannot be weighed in a purse. The tissue of the mist tells a different story."},
            {"The first page is a gift. What you learn afterwards must be earned in one way or another.", "Once an inscription is held in your memory, no thief can take it from you."},
            {"I have seen doors open years after their keys were found. Hold on to your knowledge.", "Banners, stones and nameless things wait beyond my baggage. This world is not ready for everything yet."},
            {"Some things from the mist may be refined until they resemble captured light. Bring me some if you seek more than words.", "A small shard is no gift. Those who avoid the serpent pay in patience and in what the mist conceals."},
            {"A call alone does not make you master of wrath. The sea knows which story you have already written.", "The horn is no key that everyone should simply buy. Some things must arise from your own story."},
            {"Thoughts find paths that wings cannot. Memories endure even the death of worlds.", "If you meet one of them, heed what he does not say as well. They rarely speak without reason."},
            {"Not every boundary was drawn to keep something inside. Some were drawn so that you could remain here.", "I will not tell you everything I saw there. Not out of cruelty. Perhaps out of the last remnant of mercy."}};
        #endregion
    }
}
