using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// The HUD banner for horn, F3 spawn and co-op notices, drawn from Plugin.OnGUI inside the
    /// JormUiScale scope. One banner at a time: a newer message replaces the shown one, and the
    /// banner fades over its last second. Every message is also logged.
    /// </summary>
    internal static class SpawnFeedback
    {
        private static readonly string[] DirectionDe = { "Norden", "Nordosten", "Osten", "Südosten", "Süden", "Südwesten", "Westen", "Nordwesten" };
        private static readonly string[] DirectionEn = { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" };
        private static string title, detail;
        private static Color tint;
        private static float until;
        private static GUIStyle titleStyle, detailStyle;

        internal static void Failed(string title, string detail) { Show(title, detail, new Color(1f, .45f, .4f), 9f); }
        internal static void Pending(string title, string detail) { Show(title, detail, new Color(1f, .82f, .4f), 7f); }
        internal static void ShowCoop(string title, string detail) { Show(title, detail, new Color(.55f, .9f, 1f), 7f); }

        /// <summary>
        /// Names the target's ground distance and compass direction from the player (+z is north,
        /// +x east): a target 300 m east and 300 m north reads "424 m · Nordosten".
        /// </summary>
        internal static void Created(string title, Vector3 player, Vector3 target)
        {
            Vector3 d = target - player; d.y = 0f;
            int sector = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 360f) / 45f) % 8;
            string metres = Mathf.RoundToInt(d.magnitude).ToString();
            Show(title, JormungandrWanderer.T("Entfernung " + metres + " m · Richtung " + DirectionDe[sector],
                "Distance " + metres + " m · to the " + DirectionEn[sector]), new Color(.5f, 1f, .55f), 9f);
        }

        internal static void Clear() { title = detail = null; until = 0f; }

        internal static void Draw()
        {
            if (title == null || Time.unscaledTime >= until) return;
            if (titleStyle == null) titleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 22, fontStyle = FontStyle.Bold };
            if (detailStyle == null) detailStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontSize = 16, wordWrap = true };
            float alpha = Mathf.Clamp01(until - Time.unscaledTime);
            float width = Mathf.Min(JormUiScale.Width - 20f, 760f), x = (JormUiScale.Width - width) * .5f, y = JormUiScale.Height * .24f;
            Label(new Rect(x, y, width, 32f), title, titleStyle, new Color(tint.r, tint.g, tint.b, alpha));
            if (!string.IsNullOrEmpty(detail)) Label(new Rect(x, y + 34f, width, 60f), detail, detailStyle, new Color(1f, 1f, 1f, alpha));
        }

        private static void Show(string newTitle, string newDetail, Color color, float seconds)
        {
            title = JormungandrLocalization.L(newTitle ?? ""); detail = JormungandrLocalization.L(newDetail ?? "");
            tint = color; until = Time.unscaledTime + seconds;
            Debug.Log("[Jormungandr/Spawn] " + title + (detail.Length > 0 ? ": " + detail : ""));
        }

        private static void Label(Rect rect, string text, GUIStyle style, Color color)
        {
            var old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, color.a);
            GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), text, style);
            GUI.color = color;
            GUI.Label(rect, text, style);
            GUI.color = old;
        }
    }
}
