/*
 * Draws the RELIC_SLOW stillness effect. Begin spawns a ground ring that expands from the player.
 * Tick is called with each slowed character's end time; it advances that ring and keeps a
 * circle-and-rune mark over each live target. The material, the ring renderers and the marks live
 * in static fields shared by every call. Ready creates the material on first use, and it refuses
 * on headless sessions or after a failure. An exception inside Tick tears everything down and sets
 * the failed flag, which only Shutdown resets.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>Presentation helper for RELIC_SLOW. It owns only transient UnityEngine.LineRenderer visuals.</summary>
    internal static class JormungandrRelicStillness
    {
        /// <summary>
        /// Root is the only object moved each frame. Circle and Rune are local-space children, so
        /// their fixed point shapes follow it.
        /// </summary>
        private sealed class Mark { internal GameObject Root; internal LineRenderer Circle, Rune; }
        private static readonly Dictionary<Character, Mark> marks = new Dictionary<Character, Mark>();
        /// <summary>
        /// Reused scratch list, so marks are removed only after the dictionary enumeration in Tick
        /// has finished.
        /// </summary>
        private static readonly List<Character> stale = new List<Character>();
        private static Material material;
        private static LineRenderer pulse, edge;
        private static Vector3 origin;
        /// <summary>
        /// nextPulse limits how often the ring is reshaped; started is the ring's zero time in
        /// unscaled seconds.
        /// </summary>
        private static float started, nextPulse;
        /// <summary>
        /// Once set, Ready returns false, so no visuals are built again until Shutdown clears it.
        /// </summary>
        private static bool failed;
        private const int Segments = 72;

        private static bool Ready()
        {
            if (JormungandrNetworkSession.Headless || failed) return false;
            if (material) return true;
            Shader shader = Shader.Find("Sprites/Default");
            // Setting failed keeps later frames from calling Shader.Find again and logging the
            // warning again.
            if (!shader || !shader.isSupported) { failed = true; Debug.LogWarning("[Jormungandr/Relics] RELIC_SLOW visual shader unavailable"); return false; }
            material = new Material(shader);
            return true;
        }

        /// <summary>
        /// The loop flag closes each shape into a ring. The world flag chooses world-space points
        /// for the pulse and local points for the marks.
        /// </summary>
        private static LineRenderer Line(string name, Transform parent, int points, float width, bool world)
        {
            GameObject g = new GameObject(name); if (parent) g.transform.SetParent(parent, false);
            LineRenderer l = g.AddComponent<LineRenderer>(); l.sharedMaterial = material; l.useWorldSpace = world;
            l.loop = true; l.positionCount = points; l.widthMultiplier = width;
            Color c = new Color(.30f, .82f, 1.0f, 1); l.startColor = c; l.endColor = c; return l;
        }

        private static void DropPulse()
        {
            if (pulse) Object.Destroy(pulse.gameObject);
            if (edge) Object.Destroy(edge.gameObject);
            pulse = null; edge = null;
        }

        /// <summary>360 degree ground event. It never scans physics or alters inventory state.</summary>
        internal static void Begin(Player p)
        {
            try
            {
                // Dropping any running ring first makes a second Begin replace the ring rather
                // than stack a second one.
                DropPulse();
                if (!p || !Ready()) return;
                origin = p.transform.position; started = Time.unscaledTime; nextPulse = 0f;
                pulse = Line("Stillness expanding pulse", null, Segments, .38f, true);
                edge = Line("Stillness pulse edge", null, Segments, .12f, true);
                UpdatePulse(0);
                Debug.Log("[Jormungandr/Relics] RELIC_SLOW_PULSE begin");
            }
            catch (System.Exception e) { Debug.LogWarning("[Jormungandr/Relics] RELIC_SLOW pulse: " + e.Message); DropPulse(); }
        }

        private static void UpdatePulse(float age)
        {
            // The ring grows from 0.8 to 25 over 1.8 s. The fade stays at 1 until t reaches 0.75,
            // then falls linearly: at age 1.575 s, t is 0.875 and fade is 0.5.
            float t = Mathf.Clamp01(age / 1.8f);
            float radius = Mathf.Lerp(.8f, 25f, t);
            float fade = Mathf.Clamp01((1 - t) * 4f);
            ZoneSystem zone = ZoneSystem.instance;
            for (int i = 0; i < Segments; i++)
            {
                float a = i * Mathf.PI * 2 / Segments; Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                Vector3 world = origin + dir * radius;
                // Snaps to the terrain only where a heightmap exists and the ground is finite and
                // within 12 units of the start height. Otherwise the point keeps the origin's
                // height.
                if (zone != null && Heightmap.FindHeightmap(world)) { float y = zone.GetGroundHeight(world); if (!float.IsNaN(y) && !float.IsInfinity(y) && Mathf.Abs(y - origin.y) < 12f) world.y = y; }
                // The two rings sit 0.45 and 0.85 above the ground, so the thin bright edge rides
                // over the wide body.
                pulse.SetPosition(i, world + Vector3.up * .45f); edge.SetPosition(i, world + Vector3.up * .85f);
            }
            pulse.startColor = pulse.endColor = new Color(.18f, .66f, 1.0f, .85f * fade);
            edge.startColor = edge.endColor = new Color(.78f, .96f, 1.0f, fade);
        }

        private static Mark Create(Character c)
        {
            // Root is created before the try block, so the catch can destroy it before rethrowing.
            // Tick's catch then clears the rest.
            Mark m = new Mark { Root = new GameObject("Stillness target rune") };
            try
            {
                m.Root.transform.position = c.transform.position;
                m.Circle = Line("Stillness ground seal", m.Root.transform, 32, .095f, false);
                for (int i = 0; i < 32; i++) { float a = i * Mathf.PI * 2 / 32; m.Circle.SetPosition(i, new Vector3(Mathf.Cos(a), .19f, Mathf.Sin(a))); }
                m.Rune = Line("Stillness orbiting diamond", m.Root.transform, 8, .085f, false);
                // Even indices (0°, 90°, 180°, 270°) sit at radius 1.12 and odd ones at 0.68,
                // which gives a four-pointed star.
                for (int i = 0; i < 8; i++) { float a = i * Mathf.PI * 2 / 8, r = i % 2 == 0 ? 1.12f : .68f; m.Rune.SetPosition(i, new Vector3(Mathf.Cos(a) * r, .55f, Mathf.Sin(a) * r)); }
                return m;
            }
            catch { Object.Destroy(m.Root); throw; }
        }

        /// <summary>Targets carry their end time. Entries disappear by expiry/death even without render callbacks.</summary>
        internal static void Tick(Dictionary<Character, float> targets, bool enabled)
        {
            // When disabled, Clear runs only if something exists, so repeated disabled ticks do
            // nothing.
            if (!enabled) { if (marks.Count != 0 || pulse || edge) Clear(); return; }
            // Returns before Ready so that no material is created while there is nothing to show.
            if (targets.Count == 0 && !pulse && !edge && marks.Count == 0) return;
            try
            {
                if (!Ready()) return;
                float now = Time.unscaledTime;
                if (pulse && edge)
                {
                    float age = now - started;
                    // After 1.8 s the ring is destroyed. Before that it is reshaped at most every
                    // 0.045 s.
                    if (age >= 1.8f) DropPulse();
                    else if (now >= nextPulse) { UpdatePulse(age); nextPulse = now + .045f; }
                }
                stale.Clear();
                // A mark is stale when its character is destroyed or dead, has left the targets,
                // or has passed its end time.
                foreach (KeyValuePair<Character, Mark> kv in marks) { float end; if (!kv.Key || kv.Key.IsDead() || !targets.TryGetValue(kv.Key, out end) || end <= now) stale.Add(kv.Key); }
                foreach (Character c in stale) { if (marks[c].Root) Object.Destroy(marks[c].Root); marks.Remove(c); }
                stale.Clear();
                foreach (KeyValuePair<Character, float> kv in targets)
                {
                    Character c = kv.Key; if (!c || c.IsDead() || kv.Value <= now) continue;
                    Mark m;
                    if (!marks.TryGetValue(c, out m))
                    {
                        // New marks are capped at 48. Extra targets are skipped until earlier
                        // marks expire.
                        if (marks.Count >= 48) continue;
                        m = Create(c); marks.Add(c, m);
                    }
                    if (!m.Root) continue;
                    m.Root.transform.position = c.transform.position;
                    // The rune spins 45° per second of unscaled time.
                    m.Rune.transform.localRotation = Quaternion.Euler(0, now * 45f, 0);
                    // The last half second fades the mark: with 0.25 s left, remaining is 0.5.
                    float remaining = Mathf.Clamp01((kv.Value - now) * 2f);
                    // The sine term swings opacity between 0.5 and 1.0 of remaining, about every
                    // 1.57 s.
                    float pulseOpacity = remaining * (.75f + .25f * Mathf.Sin(now * 4f));
                    m.Circle.startColor = m.Circle.endColor = new Color(.18f, .65f, 1.0f, pulseOpacity);
                    m.Rune.startColor = m.Rune.endColor = new Color(.67f, .94f, 1.0f, pulseOpacity);
                }
            }
            catch (System.Exception e) { Debug.LogWarning("[Jormungandr/Relics] RELIC_SLOW visual: " + e.Message); Clear(); failed = true; }
        }

        internal static void Clear()
        {
            DropPulse();
            foreach (KeyValuePair<Character, Mark> kv in marks) if (kv.Value.Root) Object.Destroy(kv.Value.Root);
            marks.Clear(); stale.Clear();
        }

        internal static void Shutdown()
        {
            // Also destroys the shared material and clears failed, so a later Begin may try again.
            Clear(); if (material) Object.Destroy(material); material = null; failed = false;
        }
    }
}
