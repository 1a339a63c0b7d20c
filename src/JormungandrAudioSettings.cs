/*
 * Adds a launcher button under Valheim's native music and SFX sliders and, when it is clicked,
 * lays a modal over the settings panel with five local volume sliders and two toggles backed by
 * JormungandrAudio. Install creates one component and patches Settings.Update. Update then polls
 * every half second for a live Settings object, resolved by reflection, and attaches the launcher
 * once the audio tab and both slider fields are found. It tears the UI down when that object
 * disappears. While the modal is open, native navigation is blocked and Settings.Update is
 * skipped, so Escape closes only the modal.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JormungandrWorldSerpent
{
    // Additions to Valheim's existing Sound page. The native music/SFX sliders
    // remain untouched; this launcher only opens local mod controls below them.
    internal sealed class JormungandrAudioSettings : MonoBehaviour
    {
        /// <summary>
        /// The single live component. Install returns early while it is set, and the static Harmony
        /// prefix reads it to learn which Settings object is being guarded.
        /// </summary>
        private static JormungandrAudioSettings instance;
        private Harmony harmony;
        private Type settingsType;
        private Type audioType;
        private Component settings;
        private RectTransform root;
        private RectTransform music;
        private RectTransform sfx;
        private RectTransform launcher;
        private RectTransform modal;
        private Button template;
        private Font font;
        /// <summary>
        /// Unscaled time before which Update will not search for a Settings object again, so the
        /// search runs at most every 0.5 seconds.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// Settings object whose Attach threw. It is not retried until a different object is found
        /// or none is found, which resets this field.
        /// </summary>
        private Component failedSettings;
        /// <summary>
        /// True only when this class itself switched the native navigation block on, so
        /// RestoreNativeNavigation never releases a block that Valheim set.
        /// </summary>
        private bool ownsNavigationBlock;
        private Text enabledLabel;
        private Text alternateLabel;
        /// <summary>
        /// Slot i is volume setting i in JormungandrAudio and row i of the labels built in
        /// BuildModal; values holds each row's percent text.
        /// </summary>
        private readonly Slider[] sliders = new Slider[5];
        private readonly Text[] values = new Text[5];
        /// <summary>
        /// Scratch buffer for GetWorldCorners, where index 0 is bottom-left and index 2 is
        /// top-right.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Frame on which Close ran. NativeUpdate also skips Settings.Update on this frame, so the
        /// Escape press that closed the modal is not handled a second time by the native page.
        /// </summary>
        private int closedFrame = -1;

        private static string T(string de, string en) { return JormungandrLocalization.German ? de : en; }

        internal static void Install(GameObject owner)
        {
            // Headless processes get no UI, and a second call is ignored.
            if (JormungandrNetworkSession.Headless || instance != null) return;
            instance = owner.AddComponent<JormungandrAudioSettings>();
            var assembly = typeof(AudioMan).Assembly;
            instance.settingsType = assembly.GetType("Settings", false);
            // Tries the namespaced type name first, then the global one.
            instance.audioType = assembly.GetType("Valheim.SettingsGui.AudioSettings", false)
                ?? assembly.GetType("AudioSettings", false);
            if (instance.settingsType == null || instance.audioType == null)
            {
                Debug.LogWarning("[Jormungandr/AudioUI] SETTINGS_TYPE_MISSING: settings=" + (instance.settingsType != null ? instance.settingsType.FullName : "missing") + " audio=" + (instance.audioType != null ? instance.audioType.FullName : "missing") + " assembly=" + assembly.GetName().Name);
                return;
            }
            Debug.Log("[Jormungandr/AudioUI] SETTINGS_TYPES_READY: settings=" + instance.settingsType.FullName + " audio=" + instance.audioType.FullName);
            try
            {
                // Only an Update declared on Settings itself with no parameters is patched.
                // Without it the modal still works, but Settings.Update keeps running while it is
                // open.
                var update = AccessTools.DeclaredMethod(instance.settingsType, "Update", Type.EmptyTypes);
                if (update != null)
                {
                    instance.harmony = new Harmony("custom.jormungandr.worldserpent.audio_settings");
                    instance.harmony.Patch(update, prefix: new HarmonyMethod(typeof(JormungandrAudioSettings), nameof(NativeUpdate)));
                }
            }
            catch (Exception error) { Debug.LogWarning("[Jormungandr/AudioUI] Escape guard unavailable: " + error.Message); }
        }

        // Keep Valheim's Settings.Update from running while the child panel is
        // open and on the exact frame it was closed.
        private static bool NativeUpdate(object __instance)
        {
            var owner = instance;
            // Returning false skips the original. With the modal open on the guarded object this
            // yields false, and on the frame of Close closedFrame equals frameCount, also false.
            // Any other Settings instance, or no component, runs normally.
            return owner == null || owner.settings != __instance || (!owner.IsOpen && owner.closedFrame != Time.frameCount);
        }

        private bool IsOpen { get { return modal != null && modal.gameObject.activeInHierarchy; } }

        /// <summary>
        /// Reads a field by name through reflection and accepts either a Component or a GameObject.
        /// It returns null when the field is absent, null, or not a RectTransform.
        /// </summary>
        private static RectTransform FieldRect(Component owner, string name)
        {
            var value = AccessTools.Field(owner.GetType(), name)?.GetValue(owner);
            var component = value as Component;
            if (component != null) return component.transform as RectTransform;
            var gameObject = value as GameObject;
            return gameObject == null ? null : gameObject.transform as RectTransform;
        }

        private void Update()
        {
            // Install left one of these null, so the component stays idle.
            if (settingsType == null || audioType == null) return;
            bool hadSettings = settings != null;
            // Tracked UI is torn down as soon as the settings object is gone, inactive or its root
            // was cleared; then a new object is looked for.
            if (settings == null || !settings.gameObject.activeInHierarchy || root == null)
            {
                if (launcher != null || modal != null) ClearUI();
                settings = null;
                if (Time.unscaledTime < nextScan) return;
                nextScan = Time.unscaledTime + 0.5f;
                settings = FindObjectOfType(settingsType) as Component;
                if (settings == null) { failedSettings = null; return; }
                // A Settings object that already failed to attach is skipped until it changes.
                if (failedSettings == settings) return;
                try { Attach(); }
                catch (Exception error) { ClearUI(); failedSettings = settings; Debug.LogWarning("[Jormungandr/AudioUI] ATTACH_FAILED: " + error); }
            }
            if (launcher == null || music == null || sfx == null) return;
            // Both sliders being visible is taken to mean the Sound page is the current tab.
            bool native = music.gameObject.activeInHierarchy && sfx.gameObject.activeInHierarchy;
            // Switching away from the Sound page while the modal is open closes it, so it cannot
            // linger over another tab.
            if (!native && IsOpen) Close();
            launcher.gameObject.SetActive(native && !IsOpen);
            if (native && !IsOpen) PlaceLauncher();
            if (IsOpen)
            {
                // Escape is handled here because NativeUpdate keeps Settings from seeing it while
                // the modal is open.
                if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
                // Refresh runs each open frame, so labels and sliders follow changes made
                // elsewhere to JormungandrAudio.
                Refresh();
            }
        }

        private void Attach()
        {
            Component audio = null;
            // The tab list is searched first; a child-component search is the fallback.
            var tabs = AccessTools.Field(settingsType, "SettingsTabs")?.GetValue(settings) as IEnumerable;
            if (tabs != null) foreach (var item in tabs) { var component = item as Component; if (component != null && audioType.IsInstanceOfType(component)) { audio = component; break; } }
            if (audio == null) audio = settings.GetComponentInChildren(audioType, true);
            // Each failure throws so that Update records this Settings object in failedSettings
            // and stops retrying it.
            if (audio == null) throw new InvalidOperationException("AudioSettings tab not found");
            music = FieldRect(audio, "m_musicVolumeSlider");
            sfx = FieldRect(audio, "m_sfxVolumeSlider");
            if (music == null || sfx == null) throw new InvalidOperationException("Native audio sliders not found");
            root = FieldRect(settings, "m_settingsPanel");
            // Falls back to the Settings transform when m_settingsPanel is missing or does not
            // contain the music slider.
            if (root == null || !music.IsChildOf(root)) root = settings.transform as RectTransform;
            if (root == null)
                for (Transform step = music.parent; step != null && step != settings.transform; step = step.parent)
                    if (step as RectTransform != null) root = step as RectTransform;
            if (root == null) throw new InvalidOperationException("Settings panel has no RectTransform");

            var back = FieldRect(settings, "m_okButton");
            // The OK button, if found, serves as template, so new buttons copy its sprite, image
            // type, color and color tint block.
            template = back != null ? back.GetComponentInChildren<Button>(true) : root.GetComponentInChildren<Button>(true);
            var text = root.GetComponentInChildren<Text>(true);
            if (text != null) font = text.font;
            // Uses the panel's own font when one exists, otherwise Unity's built-in fonts, trying
            // the newer name before the older one.
            if (font == null) { try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch (Exception) { } if (font == null) font = Resources.GetBuiltinResource<Font>("Arial.ttf"); }

            var button = MakeButton(root, "JormungandrAudioLauncher", T("Jormungandr – Audio", "Jormungandr – Audio"), Open);
            launcher = button.GetComponent<RectTransform>();
            PlaceLauncher();
            launcher.gameObject.SetActive(music.gameObject.activeInHierarchy && sfx.gameObject.activeInHierarchy);
            Debug.Log("[Jormungandr/AudioUI] ATTACHED native audio page; no custom tabs");
        }

        /// <summary>
        /// Worked example in root space: music corners (-100,40) and (100,70) give center (0,55)
        /// and height 30. An SFX center at y 15 is 40 away, so rowStep = max(40, 60, 20) = 60. Size
        /// is (max(160,200), 39) = (200,39). With a root center of (0,0), the position is (0, 55 -
        /// 129) = (0,-74). Subtracting the root center converts root-local points into offsets from
        /// the centered anchor.
        /// </summary>
        private void PlaceLauncher()
        {
            music.GetWorldCorners(corners);
            Vector3 a = root.InverseTransformPoint(corners[0]), b = root.InverseTransformPoint(corners[2]);
            Vector3 audioCenter = (a + b) * 0.5f;
            float rowHeight = Mathf.Abs(b.y - a.y);
            // Place the launcher on the native slider axis, below the sliders.
            Vector3 volumeCenter = root.InverseTransformPoint(sfx.TransformPoint(sfx.rect.center));
            float rowStep = Mathf.Max(Mathf.Abs(volumeCenter.y - audioCenter.y), rowHeight * 2f, 20f);
            launcher.anchorMin = launcher.anchorMax = new Vector2(0.5f, 0.5f);
            launcher.pivot = new Vector2(0.5f, 0.5f);
            launcher.sizeDelta = new Vector2(Mathf.Max(160f, Mathf.Abs(b.x - a.x)), rowStep * 0.65f);
            launcher.anchoredPosition = new Vector2(
                audioCenter.x - root.rect.center.x,
                audioCenter.y - root.rect.center.y - rowStep * 2.15f);
        }

        private void Open()
        {
            // No open while Valheim itself has navigation blocked, such as during a native dialog.
            if (root == null || IsOpen || AccessTools.Field(settingsType, "m_navigationBlocked")?.GetValue(settings) is bool blocked && blocked) return;
            try
            {
                // The modal is built once and reused; Close only hides it.
                if (modal == null) BuildModal();
                modal.SetAsLastSibling();
                modal.gameObject.SetActive(true);
                BlockNativeNavigation();
                // Clearing the selection stops controller focus from staying on a native element
                // behind the overlay.
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
                Refresh();
                launcher.gameObject.SetActive(false);
                Debug.Log("[Jormungandr/AudioUI] OPEN");
            }
            catch (Exception error)
            {
                // On failure the partly built modal is destroyed so the next Open rebuilds it from
                // scratch.
                RestoreNativeNavigation();
                if (modal != null) { modal.gameObject.SetActive(false); Destroy(modal.gameObject); modal = null; }
                if (launcher != null) launcher.gameObject.SetActive(true);
                Debug.LogWarning("[Jormungandr/AudioUI] OPEN_FAILED: " + error);
            }
        }

        private void Close()
        {
            if (modal != null) modal.gameObject.SetActive(false);
            RestoreNativeNavigation();
            closedFrame = Time.frameCount;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            // The launcher reappears only if the music slider is still visible.
            if (launcher != null && music != null) launcher.gameObject.SetActive(music.gameObject.activeInHierarchy);
            Debug.Log("[Jormungandr/AudioUI] CLOSE local settings saved");
        }

        private void BuildModal()
        {
            modal = Rect(root, "JormungandrAudioModal", 0f, 0f, 1f, 1f);
            // A semi-opaque full-panel image that takes raycasts, so clicks cannot reach the
            // native page underneath.
            var block = modal.gameObject.AddComponent<Image>(); block.color = new Color(0f, 0f, 0f, 0.76f); block.raycastTarget = true;
            var panel = Rect(modal, "Panel", 0.12f, 0.09f, 0.88f, 0.91f);
            var image = panel.gameObject.AddComponent<Image>(); image.color = new Color(0.22f, 0.13f, 0.075f, 1f);
            Label(panel, T("Jormungandr – Audioeinstellungen", "Jormungandr – Audio settings"), 0.05f, 0.86f, 0.95f, 0.97f, 28, TextAnchor.MiddleCenter);
            Label(panel, T("Zusätzliche lokale Regler · Valheims Lautstärke bleibt übergeordnet", "Additional local controls · Valheim volume still applies"), 0.04f, 0.78f, 0.96f, 0.86f, 17, TextAnchor.MiddleCenter);
            string[] labels = {T("Musik", "Music"), T("Soundeffekte", "Sound effects"), T("Umgebung", "Ambience"), T("Rufhorn", "Summoning horn"), T("Kampfsignale / SFX-Pegel", "Combat cues / SFX gain")};
            for (int index = 0; index < sliders.Length; index++)
            {
                // The index is copied for the listener closure. Rows step down by 0.105 from 0.73:
                // 0.73, 0.625, 0.52, 0.415, 0.31.
                int setting = index; float y = 0.73f - index * 0.105f;
                Label(panel, labels[index], 0.045f, y - 0.04f, 0.43f, y + 0.04f, 19, TextAnchor.MiddleLeft);
                sliders[index] = MakeSlider(panel, 0.45f, y - 0.035f, 0.80f, y + 0.035f);
                values[index] = Label(panel, "", 0.82f, y - 0.04f, 0.96f, y + 0.04f, 19, TextAnchor.MiddleCenter);
                // Writes the setting, then Refresh rewrites the percent label; Refresh sets
                // sliders without notifying, so no loop arises.
                sliders[index].onValueChanged.AddListener(v => { JormungandrAudio.SetLocalVolume(setting, v); Refresh(); });
            }
            var toggle = MakeButton(panel, "Enabled", "", () => { JormungandrAudio.ToggleLocalEnabled(); Refresh(); });
            SetRect(toggle.GetComponent<RectTransform>(), 0.045f, 0.105f, 0.48f, 0.205f);
            enabledLabel = toggle.GetComponentInChildren<Text>();
            var alternate = MakeButton(panel, "Alternate", "", () => { JormungandrAudio.ToggleAlternateTrack(); Refresh(); });
            SetRect(alternate.GetComponent<RectTransform>(), 0.52f, 0.105f, 0.955f, 0.205f);
            alternateLabel = alternate.GetComponentInChildren<Text>();
            var close = MakeButton(panel, "Close", T("Schließen", "Close"), Close);
            SetRect(close.GetComponent<RectTransform>(), 0.32f, 0.015f, 0.68f, 0.09f);
        }

        private void Refresh()
        {
            for (int i = 0; i < sliders.Length; i++)
            {
                if (sliders[i] == null || values[i] == null) continue;
                float value = JormungandrAudio.GetLocalVolume(i);
                sliders[i].SetValueWithoutNotify(value);
                // For example, 0.456 becomes RoundToInt(45.6) = 46, shown as "46%".
                values[i].text = Mathf.RoundToInt(value * 100f) + "%";
            }
            if (enabledLabel != null) enabledLabel.text = JormungandrAudio.LocalEnabled ? T("Mod-Audio: AN", "Mod audio: ON") : T("Mod-Audio: AUS", "Mod audio: OFF");
            if (alternateLabel != null) alternateLabel.text = JormungandrAudio.AlternateTrack ? T("Bossmusik: Alternativ", "Boss track: Alternate") : T("Bossmusik: Standard", "Boss track: Default");
        }

        /// <summary>
        /// The handle is anchored at zero width and given 17 pixels. Its travel area is inset 3.5%
        /// per side so the handle stays inside the track at 0 and 1.
        /// </summary>
        private Slider MakeSlider(RectTransform parent, float x0, float y0, float x1, float y1)
        {
            var area = Rect(parent, "Slider", x0, y0, x1, y1);
            var image = area.gameObject.AddComponent<Image>(); image.color = new Color(0f, 0f, 0f, 0f);
            var track = Rect(area, "Track", 0f, 0.35f, 1f, 0.65f);
            var trackImage = track.gameObject.AddComponent<Image>(); trackImage.color = new Color(0.32f, 0.32f, 0.32f, 1f); trackImage.raycastTarget = false;
            var travel = Rect(area, "Handle area", 0.035f, 0f, 0.965f, 1f);
            var handle = Rect(travel, "Handle", 0f, 0.08f, 0f, 0.92f);
            handle.sizeDelta = new Vector2(17f, 0f);
            var handleImage = handle.gameObject.AddComponent<Image>(); handleImage.color = new Color(1f, 0.65f, 0.13f, 1f);
            var slider = area.gameObject.AddComponent<Slider>();
            slider.handleRect = handle; slider.targetGraphic = handleImage; slider.minValue = 0f; slider.maxValue = 1f; slider.wholeNumbers = false;
            return slider;
        }

        private Button MakeButton(RectTransform parent, string name, string caption, Action action)
        {
            // Placeholder anchors; callers move the button with SetRect or PlaceLauncher.
            var rect = Rect(parent, name, 0.20f, 0.20f, 0.80f, 0.30f);
            var image = rect.gameObject.AddComponent<Image>();
            var source = template != null ? template.targetGraphic as Image : null;
            if (source != null) { image.sprite = source.sprite; image.type = source.type; image.color = source.color; }
            else image.color = new Color(0.30f, 0.27f, 0.23f, 1f);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            // Navigation off, so controller or arrow-key movement never routes onto these buttons.
            var nav = button.navigation; nav.mode = Navigation.Mode.None; button.navigation = nav;
            if (template != null) button.colors = template.colors;
            button.onClick.AddListener(() => action());
            Label(rect, caption, 0.03f, 0.05f, 0.97f, 0.95f, 20, TextAnchor.MiddleCenter);
            return button;
        }

        private Text Label(RectTransform parent, string caption, float x0, float y0, float x1, float y1, int size, TextAnchor align)
        {
            var rect = Rect(parent, "Label", x0, y0, x1, y1);
            var text = rect.gameObject.AddComponent<Text>();
            text.font = font; text.fontSize = size; text.fontStyle = FontStyle.Bold; text.alignment = align;
            text.color = new Color(1f, 0.72f, 0.28f, 1f); text.raycastTarget = false; text.text = caption;
            // Best fit shrinks text down to 10 points but never above the requested size.
            text.resizeTextForBestFit = true; text.resizeTextMinSize = 10; text.resizeTextMaxSize = size;
            return text;
        }

        private static RectTransform Rect(Transform parent, string name, float x0, float y0, float x1, float y1)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // worldPositionStays false keeps local layout. Anchors are fractions of the parent
            // with zero offsets, so the rect fills exactly its anchor box.
            rect.SetParent(parent, false); SetRect(rect, x0, y0, x1, y1); return rect;
        }
        private static void SetRect(RectTransform r, float x0, float y0, float x1, float y1)
        { r.anchorMin = new Vector2(x0, y0); r.anchorMax = new Vector2(x1, y1); r.offsetMin = r.offsetMax = Vector2.zero; }

        private void BlockNativeNavigation()
        {
            if (settings == null) return;
            try
            {
                var blocked = AccessTools.Field(settingsType, "m_navigationBlocked");
                var block = AccessTools.Method(settingsType, "BlockNavigation", new[] { typeof(bool) });
                // Blocks only when the field and method both exist and the flag is currently
                // false, so an existing native block is left alone.
                if (blocked != null && block != null && blocked.GetValue(settings) is bool alreadyBlocked && !alreadyBlocked)
                { block.Invoke(settings, new object[] { true }); ownsNavigationBlock = true; }
            }
            catch (Exception error) { Debug.LogWarning("[Jormungandr/AudioUI] Native navigation guard: " + error.Message); }
        }

        private void RestoreNativeNavigation()
        {
            if (!ownsNavigationBlock) return;
            // Ownership is cleared before the call, so a throwing restore is not retried.
            ownsNavigationBlock = false;
            if (settings == null) return;
            try { AccessTools.Method(settingsType, "BlockNavigation", new[] { typeof(bool) })?.Invoke(settings, new object[] { false }); }
            catch (Exception error) { Debug.LogWarning("[Jormungandr/AudioUI] Navigation restore: " + error.Message); }
        }

        private void ClearUI()
        {
            RestoreNativeNavigation();
            if (modal != null) { modal.gameObject.SetActive(false); Destroy(modal.gameObject); }
            if (launcher != null) { launcher.gameObject.SetActive(false); Destroy(launcher.gameObject); }
            // settings is left for Update to reset; the font and the slider arrays are kept.
            modal = launcher = root = music = sfx = null;
            template = null;
        }

        private void OnDestroy()
        {
            ClearUI();
            // Harmony removes only patches made with this instance's id.
            harmony?.UnpatchSelf();
            if (instance == this) instance = null;
        }
    }
}
