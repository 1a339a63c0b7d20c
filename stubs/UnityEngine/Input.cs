// Stand-in for UnityEngine's Input, KeyCode, Cursor and CursorLockMode (Unity can't be had here): keys set by the host.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; }
    }

    public static partial class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pendingDown = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), tapped = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);

        internal static void Set(KeyCode key, bool value)
        {
            if (value && held.Add(key)) pendingDown.Add(key);
            else if (!value) held.Remove(key);
        }

        internal static void Tap(KeyCode key)
        {
            Set(key, true);
            tapped.Add(key);
        }

        internal static void BeginFrame()
        {
            down.Clear();
            down.UnionWith(pendingDown);
            pendingDown.Clear();
        }

        internal static void EndFrame()
        {
            foreach (KeyCode k in tapped)
                if (!pendingDown.Contains(k)) Set(k, false);
            tapped.RemoveWhere(k => !pendingDown.Contains(k));
        }

        internal static void Reset()
        {
            held.Clear();
            pendingDown.Clear();
            down.Clear();
            tapped.Clear();
        }
    }
}
