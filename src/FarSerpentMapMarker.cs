/*
 * Keeps minimap pins for the tracked boss, the F3 preview and depth-scale items, finding Minimap's
 * AddPin and RemovePin through reflection because the API is not referenced directly. Tick runs
 * every half second: it clears everything when there is no session or local player, re-resolves
 * the API when the minimap instance changes, then creates, moves or removes pins. Depth-scale
 * positions go from a budgeted server-side ZDO scan (DepthMarkerSnapshot) into a "uid|x|y|z;..."
 * string, through ReceiveDepthMarkers into remoteScales, and from there into scalePoints, which
 * TickDepthScales reconciles against the scale pins. The second class draws three animated water
 * rings at sea level for the boss and the preview while they are within 1000 m horizontally,
 * brighter as the player gets closer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Leichter Minimap-Marker fuer Boss, Vorschau und Tiefenschuppen.
    /// </summary>
    internal static class FarSerpentMapMarker
    {
        /// <summary>
        /// Pin holds the reflected pin object, or null when no pin exists; Warned limits logging to
        /// one warning per marker.
        /// </summary>
        private sealed class Marker { public object Pin; public string Name; public bool Warned; }
        /// <summary>
        /// Scale markers keyed by ZDO uid string; remoteScales holds the last fully accepted parse
        /// and scalePoints the copy that the pins are reconciled against.
        /// </summary>
        private static readonly Dictionary<string, Marker> scales = new Dictionary<string, Marker>();
        private static readonly Dictionary<string, Vector3> remoteScales = new Dictionary<string, Vector3>();
        private static readonly List<ZDO> scaleZdos = new List<ZDO>();
        private static string completeScaleSnapshot = "";
        private static readonly Dictionary<string, Vector3> scalePoints = new Dictionary<string, Vector3>();
        private static readonly Marker real = new Marker { Name = "Jormungandr - Boss" };
        private static readonly Marker preview = new Marker { Name = "Jormungandr - F3 Vorschau" };
        /// <summary>
        /// Reflection cache tied to the minimap instance in map; Clear resets all of it, so the
        /// next Initialize resolves it again.
        /// </summary>
        private static ZNet world; private static object map; private static Type pinType;
        private static MethodInfo addPin, removePin; private static FieldInfo pinPosition;
        private static object bossPinType; private static bool warned; private static float nextTick;
        private static int scaleCursor; private static ZNet scanWorld; private static float nextFullScaleScan;
        private static object scalePinType; private static float nextScaleScan;
        internal static void ReceiveDepthMarkers(string data)
        {
            // Oversized input, any malformed item, or more than 64 entries aborts the whole update
            // without touching remoteScales, so the previous markers stay.
            if (data == null || data.Length > 12000) return;
            Dictionary<string, Vector3> next = new Dictionary<string, Vector3>();
            foreach (string item in data.Split(';'))
            {
                if (item.Length == 0) continue;
                string[] f = item.Split('|');
                if (f.Length != 4 || f[0].Length > 100
                    || !float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    || !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                    || !float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
                    || float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y)
                    || float.IsNaN(z) || float.IsInfinity(z)) return;
                // A duplicate uid overwrites the earlier entry.
                next[f[0]] = new Vector3(x, y, z);
                if (next.Count > 64) return;
            }
            remoteScales.Clear();
            foreach (KeyValuePair<string, Vector3> item in next) remoteScales[item.Key] = item.Value;
            // Zeroing this makes the next TickDepthScales copy the new set into scalePoints at
            // once.
            nextScaleScan = 0f;
        }
        /// <summary>
        /// Scans every ZDO of the scale prefab iteratively, at most 8 batches or about 1.5 ms per
        /// call, collecting matches in scanningScales across calls; the snapshot string is rebuilt
        /// only when a pass completes and is then reused for 2 s, and calls in between return the
        /// previous complete snapshot.
        /// </summary>
        internal static string DepthMarkerSnapshot()
        {
            if (ZDOMan.instance == null) return "";
            // A new ZNet session invalidates the cursor and any partial results from the old
            // world.
            if (scanWorld != ZNet.instance)
            {
                scanWorld = ZNet.instance; scaleCursor = 0; scanningScales.Clear();
                completeScaleSnapshot = ""; nextFullScaleScan = 0f;
            }
            if (Time.unscaledTime < nextFullScaleScan) return completeScaleSnapshot;
            long started = Stopwatch.GetTimestamp();
            for (int budget = 0; budget < 8; budget++)
            {
                scaleZdos.Clear();
                bool complete = ZDOMan.instance.GetAllZDOsWithPrefabIterative("Jormungandr_Tiefenschuppe",
                    scaleZdos, ref scaleCursor);
                foreach (ZDO z in scaleZdos)
                    if (!string.IsNullOrEmpty(z.GetString("JRM145_DepthScaleScene", ""))
                        && scanningScales.Count < 64) scanningScales.Add(z);
                if (complete)
                {
                    List<string> lines = new List<string>();
                    CultureInfo invariant = CultureInfo.InvariantCulture;
                    foreach (ZDO z in scanningScales)
                        if (ZDOMan.instance.GetZDO(z.m_uid) != null)
                        { Vector3 p = z.GetPosition(); lines.Add(z.m_uid + "|" + p.x.ToString("R", invariant) + "|" + p.y.ToString("R", invariant) + "|" + p.z.ToString("R", invariant)); }
                    completeScaleSnapshot = string.Join(";", lines);
                    scanningScales.Clear(); scaleCursor = 0; nextFullScaleScan = Time.unscaledTime + 2f; break;
                }
                // Timestamp ticks converted to milliseconds: ticks * 1000 / Frequency.
                if ((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency >= 1.5) break;
            }
            return completeScaleSnapshot;
        }
        private static readonly List<ZDO> scanningScales = new List<ZDO>();
        /// <summary>
        /// Refreshes scalePoints when its timer is due, then reconciles the scale pins on every
        /// call.
        /// </summary>
        private static void TickDepthScales()
        {
            if (Time.unscaledTime >= nextScaleScan)
            {
                nextScaleScan = Time.unscaledTime + 3f;
                // The server feeds its own snapshot through the same parser that handles received
                // data.
                if (ZNet.instance != null && ZNet.instance.IsServer()) ReceiveDepthMarkers(DepthMarkerSnapshot());
                // Assigned after ReceiveDepthMarkers, which zeroes nextScaleScan; without this the
                // refresh would run on every call.
                nextScaleScan = Time.unscaledTime + 1f;
                scalePoints.Clear();
                foreach (KeyValuePair<string,Vector3> item in remoteScales) scalePoints[item.Key] = item.Value;
            }
            // Remove only drops the pin and leaves the dictionary entry, so this loop does not
            // modify the collection it iterates.
            foreach (KeyValuePair<string, Marker> old in scales)
                if (!scalePoints.ContainsKey(old.Key)) Remove(old.Value);
            foreach (KeyValuePair<string, Vector3> item in scalePoints)
            {
                if (!scales.TryGetValue(item.Key, out Marker marker)) scales[item.Key] = marker = new Marker { Name = "Tiefenschuppe" };
                Set(marker, true, item.Value, scalePinType);
                if (marker.Pin != null)
                {
                    // The item's icon is written into the pin's m_icon field through reflection
                    // whenever both are found and the field type is Sprite.
                    Sprite icon = ZNetScene.instance?.GetPrefab("Jormungandr_Tiefenschuppe")
                        ?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
                    FieldInfo iconField = marker.Pin.GetType().GetField("m_icon", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (icon != null && iconField != null && iconField.FieldType == typeof(Sprite)) iconField.SetValue(marker.Pin, icon);
                }
            }
            // Entries are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws.
            List<string> stale = new List<string>();
            foreach (KeyValuePair<string, Marker> item in scales)
                if (item.Value.Pin == null && !scalePoints.ContainsKey(item.Key)) stale.Add(item.Key);
            foreach (string key in stale) scales.Remove(key);
        }
        /// <summary>
        /// Removes all pins while map and removePin are still set, then resets scan state and the
        /// reflection cache so Tick starts fresh.
        /// </summary>
        internal static void Clear() { Remove(real); Remove(preview); foreach (Marker marker in scales.Values) Remove(marker); scales.Clear(); remoteScales.Clear(); scalePoints.Clear();
            nextScaleScan = 0f; scaleZdos.Clear(); scanningScales.Clear(); scaleCursor = 0; completeScaleSnapshot = ""; scanWorld = null; nextFullScaleScan = 0f; scalePinType = null; world = null; map = null; pinType = null; addPin = null; removePin = null; pinPosition = null; bossPinType = null; warned = false; nextTick = 0f; }
        /// <summary>
        /// Finds the Minimap type in the game assembly and reads its static instance from a field
        /// or else a property; null if neither exists.
        /// </summary>
        private static object GetMinimap()
        {
            Type minimapType = typeof(Player).Assembly.GetType("Minimap");
            if (minimapType == null) return null;
            FieldInfo field = minimapType.GetField("instance", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
            if (field != null) return field.GetValue(null);
            PropertyInfo prop = minimapType.GetProperty("instance", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
            return prop != null ? prop.GetValue(null, null) : null;
        }
        /// <summary>
        /// Returns at once when the same minimap is already resolved; otherwise it re-resolves the
        /// pin type enum and AddPin/RemovePin and reports whether both methods were found.
        /// </summary>
        private static bool Initialize()
        {
            object current = GetMinimap();
            if (current == null) return false;
            if (map == current && addPin != null) return true;

            // Pins are removed from the previous minimap before map and removePin are overwritten.
            Remove(real);
            Remove(preview);
            foreach (Marker marker in scales.Values) Remove(marker);
            map = current; Type t = map.GetType();
            pinType = t.GetNestedType("PinType", BindingFlags.NonPublic | BindingFlags.Public);
            if (pinType == null || !pinType.IsEnum) return false;
            // The "Boss" pin type is preferred, with "Icon3" as the fallback; initialization fails
            // if neither exists.
            try { bossPinType = Enum.Parse(pinType, "Boss"); }
            catch (ArgumentException) { try { bossPinType = Enum.Parse(pinType, "Icon3"); } catch (ArgumentException) { return false; } }

            addPin = null; removePin = null;
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                ParameterInfo[] args = m.GetParameters();
                if (m.Name == "AddPin" && args.Length >= 5 && args[0].ParameterType == typeof(Vector3)
                    && args[1].ParameterType == pinType && args[2].ParameterType == typeof(string)
                    && args[3].ParameterType == typeof(bool) && args[4].ParameterType == typeof(bool))
                {
                    bool optionalTail = true;
                    for (int i = 5; i < args.Length; i++) if (!args[i].IsOptional) optionalTail = false;
                    // AddPin must start with (Vector3, PinType, string, bool, bool) and have only
                    // optional parameters after that; among matches the shortest wins, so with 5-
                    // and 7-parameter overloads the 5-parameter one is chosen.
                    if (optionalTail && (addPin == null || args.Length < addPin.GetParameters().Length)) addPin = m;
                }
                if (m.Name == "RemovePin" && args.Length == 1 && args[0].ParameterType.Name == "PinData") removePin = m;
            }
            // Scale pins use Icon3 when it exists, otherwise the boss type.
            try { scalePinType = Enum.Parse(pinType, "Icon3"); } catch (ArgumentException) { scalePinType = bossPinType; }
            return addPin != null && removePin != null;
        }
        /// <summary>
        /// Invocation errors are swallowed with one warning per marker; Pin is nulled in every
        /// case, so the next visible Set creates a new pin.
        /// </summary>
        private static void Remove(Marker marker)
        {
            if (marker.Pin == null) return;
            try { if (map != null && removePin != null) removePin.Invoke(map, new[] { marker.Pin }); }
            catch (Exception e) { if (!marker.Warned) { Debug.LogWarning("[Jormungandr/v31.10 MAP] Pin entfernen: " + e.Message); marker.Warned = true; } }
            marker.Pin = null;
        }
        /// <summary>
        /// Creates the pin on the first visible call, then on every call writes m_pos and m_name;
        /// on any exception the pin is removed so the next call tries again.
        /// </summary>
        private static void Set(Marker marker, bool visible, Vector3 position, object customType = null)
        {
            if (!visible) { Remove(marker); return; }
            try
            {
                if (marker.Pin == null)
                {
                    ParameterInfo[] contract = addPin.GetParameters();
                    object[] arguments = new object[contract.Length];
                    // A null customType means the boss pin type; the name passes through
                    // localization, and m_name is rewritten on each update.
                    arguments[0] = position; arguments[1] = customType ?? bossPinType; arguments[2] = JormungandrLocalization.L(marker.Name);
                    arguments[3] = false; arguments[4] = false;
                    // Reflection Invoke needs a full argument array, so trailing optional
                    // parameters get their declared defaults.
                    for (int i = 5; i < arguments.Length; i++) arguments[i] = contract[i].DefaultValue;
                    marker.Pin = addPin.Invoke(map, arguments);
                    if (marker.Pin == null) return;
                    // Cached from the most recently created pin and then used to move every
                    // marker's pin.
                    pinPosition = marker.Pin.GetType().GetField("m_pos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    Debug.Log("[Jormungandr/v31.10 MAP] Marker erstellt: " + marker.Name + " pos=" + position.ToString("F1"));
                }
                if (pinPosition != null) pinPosition.SetValue(marker.Pin, position);
                marker.Pin.GetType().GetField("m_name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.SetValue(marker.Pin, JormungandrLocalization.L(marker.Name));
            }
            catch (Exception e)
            { if (!marker.Warned) { Debug.LogWarning("[Jormungandr/v31.10 MAP] Pin update: " + e.Message); marker.Warned = true; } Remove(marker); }
        }

        internal static void Tick()
        {
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.5f;
            if (ZNet.instance == null || Player.m_localPlayer == null || !JormungandrNetworkSession.CanParticipate)
            { Clear(); return; }
            // Pins from a previous ZNet session are discarded before the world reference is taken.
            if (world != ZNet.instance) { Clear(); world = ZNet.instance; }
            // The warning is logged once, until Clear resets warned.
            if (!Initialize()) { if (!warned) { warned = true; Debug.LogWarning("[Jormungandr/v31.10 MAP] Minimap-Pin API noch nicht verfuegbar."); } return; }
            Vector3 real_position = Vector3.zero, virtual_position = Vector3.zero;
            bool real_active = Plugin.Instance != null && Plugin.Instance.TryGetTrackedBossPosition(out real_position);
            bool virtual_active = HeadScalePreview.TryGetTrackedPosition(out virtual_position);
            Set(real, real_active, real_active ? real_position : Vector3.zero);
            Set(preview, virtual_active, virtual_active ? virtual_position : Vector3.zero);
            TickDepthScales();
        }
    }
}

namespace JormungandrWorldSerpent
{
    /// <summary>Passive, client-local warning for a distant serpent still outside render distance.</summary>
    internal static class FarSerpentSurfaceSign
    {
        /// <summary>
        /// Signs show within 1000 m horizontal distance and fade in between 1000 and 820 m.
        /// </summary>
        private const float ShowDistance = 1000f;
        private const float FadeStartDistance = 820f;
        private const float TickInterval = .12f;
        private static ZNet session; private static float nextTick;
        private static float nextBossLookup; private static bool cachedBossExists;
        private static Vector3 cachedBossPosition;
        /// <summary>
        /// Root parents three rings; Lines caches each ring's LineRenderer; WasShowing makes the
        /// log fire once per appearance.
        /// </summary>
        private sealed class Sign
        {
            internal GameObject Root;
            internal GameObject[] Rings;
            internal LineRenderer[] Lines;
            internal bool WasShowing;
            internal string Label;
        }
        private static readonly Sign boss = new Sign { Label = "BOSS" };
        private static readonly Sign preview = new Sign { Label = "F3" };
        internal static void Clear()
        { Hide(boss, true); Hide(preview, true); session = null; nextTick = 0f; nextBossLookup = 0f; cachedBossExists = false; cachedBossPosition = Vector3.zero; }
        /// <summary>
        /// With destroy the references are dropped so Create builds new objects; otherwise the root
        /// is only deactivated.
        /// </summary>
        private static void Hide(Sign sign, bool destroy)
        { if (sign.Root != null) { if (destroy) UnityEngine.Object.Destroy(sign.Root); else sign.Root.SetActive(false); } if (destroy) { sign.Root = null; sign.Rings = null; sign.Lines = null; } sign.WasShowing = false; }
        private static void Create(Sign sign)
        {
            sign.Root = new GameObject("Jormungandr_v31_19_Fernwasserzeichen_" + sign.Label);
            sign.Rings = new GameObject[3]; sign.Lines = new LineRenderer[3];
            for (int i = 0; i < sign.Rings.Length; i++)
            {
                sign.Rings[i] = VisualFXShapes.Ring("Fernwasser_" + sign.Label + "_" + i, sign.Root.transform,
                    new Color(.79f, .93f, 1f, .5f), 3f); sign.Rings[i].SetActive(true);
                sign.Lines[i] = sign.Rings[i].GetComponent<LineRenderer>();
            }
            sign.Root.SetActive(false);
        }
        /// <summary>
        /// Distance ignores height. Example: at 910 m closeness is (1000-910)/180 = .5, giving
        /// alpha .32 and ring width 3.1.
        /// </summary>
        private static void Draw(Sign sign, bool available, Vector3 position, Vector3 player, float sea, float time)
        {
            if (!available) { if (sign.Root != null) sign.Root.SetActive(false); sign.WasShowing = false; return; }
            Vector2 d = new Vector2(player.x - position.x, player.z - position.z);
            float distance = d.magnitude;
            if (distance > ShowDistance)
            { if (sign.Root != null) sign.Root.SetActive(false); sign.WasShowing = false; return; }
            if (sign.Root == null) Create(sign);
            sign.Root.SetActive(true);
            if (!sign.WasShowing) { sign.WasShowing = true; Debug.Log("[Jormungandr/v31.19 FERNZEICHEN] " + sign.Label + " Oberflaechenbewegung sichtbar bei " + distance.ToString("F0") + "m."); }
            float closeness = Mathf.Clamp01((ShowDistance - distance) / (ShowDistance - FadeStartDistance));
            float alpha = Mathf.Lerp(.02f, .62f, closeness);
            for (int i = 0; i < 3; i++)
            {
                // Rings expand at 7, 8.7 and 10.4 units per second and wrap every 65, so their
                // radii cycle over 19..84, 30..95 and 41..106.
                float phase = Mathf.Repeat(time * (7f + i * 1.7f) + i * 19f, 65f);
                float radius = 19f + phase + i * 11f;
                // Bob ranges from -.5 to 1.7 on top of sea level plus 1.8.
                float bob = .6f + 1.1f * Mathf.Sin(time * 1.2f + i * 2.09f);
                Vector3 centre = new Vector3(position.x, sea + 1.8f + bob, position.z);
                VisualFXShapes.SetRing(sign.Rings[i], centre, radius, Mathf.Lerp(2.2f, 4f, closeness));
                if (sign.Lines[i] != null)
                {
                    // The middle ring is paler and uses full alpha; the outer two use 72% of it.
                    Color tint = i == 1 ? new Color(.92f, .98f, 1f, alpha) : new Color(.68f, .87f, .96f, alpha * .72f);
                    sign.Lines[i].startColor = sign.Lines[i].endColor = tint;
                }
            }
        }
        /// <summary>
        /// Runs every .12 s of game time; the preview is queried every tick, the boss at most once
        /// per second.
        /// </summary>
        internal static void Tick()
        {
            if (Time.time < nextTick) return; nextTick = Time.time + TickInterval;
            ZNet z = ZNet.instance;
            if (z == null || Player.m_localPlayer == null || !JormungandrNetworkSession.CanParticipate || ZoneSystem.instance == null)
            { Clear(); return; }
            if (session != z) { Clear(); session = z; }
            Vector3 player = Player.m_localPlayer.transform.position;
            Vector3 previewPosition = Vector3.zero;
            bool previewAvailable = HeadScalePreview.TryGetVirtualPosition(out previewPosition);
            if (Time.time >= nextBossLookup)
            {
                nextBossLookup = Time.time + 1f;
                // The unloaded boss position is tried first, then the emerging surface position.
                cachedBossExists = Plugin.Instance != null
                    && (Plugin.Instance.TryGetUnloadedBossPosition(out cachedBossPosition)
                        || Plugin.Instance.TryGetEmergingBossSurface(out cachedBossPosition));
                if (!cachedBossExists) cachedBossPosition = Vector3.zero;
            }
            float sea = ZoneSystem.instance.m_waterLevel;
            Draw(preview, previewAvailable, previewPosition, player, sea, Time.time);
            Draw(boss, cachedBossExists, cachedBossPosition, player, sea, Time.time);
        }
    }
}
