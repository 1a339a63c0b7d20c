// Stand-in for UnityEngine's immediate-mode GUI (Unity can't be had here): nothing is laid out or drawn, the texts shown are recorded; a button returns true once for the label the host clicked, a toggle so labelled flips once.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public partial class Event
    {
        private static Event current0;
        private static int frame = -1;

        // Each frame's GUI pass sees a fresh repaint event, unless the host set one.
        public static Event current
        {
            get { if (current0 == null || frame != Time.frameCount) { current0 = new Event(); frame = Time.frameCount; } return current0; }
            set { current0 = value; frame = Time.frameCount; }
        }
        public EventType type { get; set; } = EventType.Repaint;
        /// <summary>
        /// After Use this gives Used here; Unity's rawType keeps the event's original type even
        /// when the event is used or GUI.enabled is false.
        /// </summary>
        public EventType rawType => type;
        public int button { get; set; }
        public int clickCount { get; set; }
        public Vector2 mousePosition { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public void Use() => type = EventType.Used;
    }

    [Serializable]
    public partial class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public partial class GUIContent
    {
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(Texture image) { this.image = image; text = ""; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public string text { get; set; }
        public Texture image { get; set; }
        /// <summary>
        /// A tooltip not passed to a constructor stays null here; Unity's GUIContent starts with an
        /// empty tooltip.
        /// </summary>
        public string tooltip { get; set; }
        public static GUIContent none => new GUIContent("");
    }

    [Serializable]
    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    [Serializable]
    public partial class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only the name, font settings, alignment and the four states named; wordWrap,
        /// padding, margin, border and onNormal keep their defaults, where Unity's copy constructor
        /// copies every setting.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
        }
        private static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };

        public static GUIStyle none => new GUIStyle();
        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        private float lineHeight => Size * 1.2f;
        private float Size => fontSize > 0 ? fontSize : 13f;

        // A plain estimate: a glyph is about 0.55 of the font size wide, a line 1.2 of it high.
        public float CalcHeight(GUIContent content, float width)
        {
            string text = content?.text ?? "";
            float perLine = Math.Max(1f, (width - padding.horizontal) / (Size * 0.55f));
            int lines = 0;
            foreach (string line in text.Split('\n')) lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(line.Length / perLine)) : 1;
            return lines * lineHeight + padding.vertical;
        }
    }

    public sealed partial class GUISkin : Object
    {
        public Font font { get; set; }
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, wordWrap = true };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window", alignment = TextAnchor.UpperCenter };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
    }

    public sealed partial class GUILayoutOption
    {
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
        internal readonly string kind;
        internal readonly float value;
    }

    public partial class GUI
    {
        public delegate void WindowFunction(int id);
        private static readonly List<(string label, int frame)> clicks = new List<(string, int)>();
        private static GUISkin skin0;

        public static GUISkin skin { get => skin0 ?? (skin0 = new GUISkin { name = "GameSkin" }); set => skin0 = value; }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";

        // Stand-in API: a GUI.Button or GUILayout.Button showing this text in the next frame returns true, once.
        public static void StandInClick(string label) { lock (clicks) clicks.Add((label, Time.frameCount + 1)); }
        internal static bool Clicked(string text)
        {
            Shown(text);
            if (!enabled || text == null) return false;
            lock (clicks)
            {
                clicks.RemoveAll(c => c.frame < Time.frameCount);
                int i = clicks.FindIndex(c => c.label == text);
                if (i < 0) return false;
                clicks.RemoveAt(i);
                return true;
            }
        }

        // Stand-in API: the texts of labels, boxes, buttons, toggles and window titles (nothing is drawn): the frame in
        // which each was last shown, and the last frame's texts in their order.
        public static readonly Dictionary<string, int> StandInShown = new Dictionary<string, int>();
        private static readonly List<string> screen = new List<string>();
        private static int screenFrame = -1;
        public static List<string> StandInScreen() { lock (StandInShown) return screenFrame == Time.frameCount ? new List<string>(screen) : new List<string>(); }
        internal static void Shown(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            lock (StandInShown)
            {
                if (screenFrame != Time.frameCount) { screen.Clear(); screenFrame = Time.frameCount; }
                if (!screen.Contains(text)) screen.Add(text);
                StandInShown[text] = Time.frameCount;
            }
        }

        public static void Label(Rect position, string text) => Shown(text);
        public static void Label(Rect position, string text, GUIStyle style) => Shown(text);
        public static void Label(Rect position, GUIContent content) => Shown(content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Shown(content?.text);
        public static void Label(Rect position, Texture image) { }
        public static void Box(Rect position, string text) => Shown(text);
        public static void Box(Rect position, string text, GUIStyle style) => Shown(text);
        public static void Box(Rect position, GUIContent content) => Shown(content?.text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Shown(content?.text);
        public static bool Button(Rect position, string text) => Clicked(text);
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(text);
        public static bool Button(Rect position, GUIContent content) => Clicked(content?.text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Clicked(content?.text);
        /// <summary>
        /// A flipped toggle leaves GUI.changed as it was here; Unity sets GUI.changed to true when
        /// a control changes its value.
        /// </summary>
        public static bool Toggle(Rect position, bool value, string text) => Clicked(text) ? !value : value;
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Clicked(text) ? !value : value;
        /// <summary>
        /// Sliders and text fields can't be changed here: they return the value or text they were
        /// given, where in Unity the user can drag or type.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static string TextField(Rect position, string text) => text;
        public static string TextField(Rect position, string text, GUIStyle style) => text;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        // A window's contents are its function's: it is called at once, after the title.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { Shown(text); func?.Invoke(id); return clientRect; }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) { Shown(text); func?.Invoke(id); return clientRect; }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) { Shown(content?.text); func?.Invoke(id); return clientRect; }
        /// <summary>
        /// Windows can't be dragged here, so Window always returns the rectangle it was passed.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        /// <summary>
        /// The scroll position passed in is always returned unchanged; in Unity scrollbars and the
        /// mouse wheel move it.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => scrollPosition;
        public static void EndScrollView() { }
        public static void EndScrollView(bool handleScrollWheel) { }
    }

    public partial class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("minHeight", minHeight);

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Shown(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Shown(text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Shown(content?.text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Shown(content?.text);
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Shown(text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Shown(text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => GUI.Clicked(content?.text);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(content?.text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Clicked(text) ? !value : value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(text) ? !value : value;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static string TextField(string text, params GUILayoutOption[] options) => text;
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => text;
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => text;
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => Pick(selected, texts);
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options) => Pick(selected, texts);

        // A grid or toolbar cell is a button too: every cell's text is shown, clicking one selects it.
        private static int Pick(int selected, string[] texts)
        {
            int picked = selected;
            for (int i = 0; i < texts.Length; i++)
                if (i != selected && picked == selected && GUI.Clicked(texts[i])) picked = i;
                else GUI.Shown(texts[i]);
            return picked;
        }

        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }

    public sealed partial class Font : Object
    {
        public Font() { name = ""; }
        public Font(string name) { this.name = name; }
        public int fontSize { get; private set; } = 16;
        // The stand-in knows no system fonts, and its fonts have no CJK glyphs.
        public static string[] GetOSInstalledFontNames() => new string[0];
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
        public bool HasCharacter(char c) => c < '\u2E80';
    }
}
