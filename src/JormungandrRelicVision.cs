/*
 * Drives the local RELIC_EYE reveal. Begin records the origin and scans nearby hostile, non-boss
 * creatures into a nearest-first target list, and Tick rescans it every 0.2 s. Render is hooked to
 * every camera's pre-cull but acts only on the main camera. It rebuilds a command buffer each
 * frame that tints the targets' meshes through walls and draws a terrain-hugging wave ring for 2.5
 * s. Draw, called from the GUI pass, puts a rune texture and a name-and-distance label over each
 * target. If the shader is missing or rendering throws, only the GUI markers remain. Clear ends
 * the effect but keeps GPU resources; Shutdown releases them and unhooks the camera callback.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace JormungandrWorldSerpent
{
    /// <summary>Local-only RELIC_EYE rendering and GUI. It never changes Character, inventory, or save state.</summary>
    internal static class JormungandrRelicVision
    {
        /// <summary>
        /// Renderers and Name are captured once, when a creature first enters the cache. Distance
        /// holds the squared distance and is used only for sorting.
        /// </summary>
        private sealed class Target
        {
            internal Character Creature; internal Renderer[] Renderers; internal string Name; internal float Distance;
        }
        private static readonly List<Target> targets = new List<Target>();
        /// <summary>
        /// Persists across scans so that name lookup and the renderer search run once per creature
        /// while it stays eligible.
        /// </summary>
        private static readonly Dictionary<Character, Target> cache = new Dictionary<Character, Target>();
        private static readonly List<Character> stale = new List<Character>();
        private static readonly FieldInfo CharacterName = typeof(Character).GetField("m_name", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Prefers a parameterless GetHoverName, then GetName. Either field may be null, and NameOf
        /// guards both with ?. before use.
        /// </summary>
        private static readonly MethodInfo NameMethod =
            typeof(Character).GetMethod("GetHoverName", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null)
            ?? typeof(Character).GetMethod("GetName", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
        /// <summary>
        /// The camera that currently holds the command buffer; null when detached.
        /// </summary>
        private static Camera attached;
        private static CommandBuffer commands;
        private static Material overlay, waveMaterial;
        private static Mesh ring;
        private const int WaveSegments = 96;
        private static float nextWaveMesh;
        /// <summary>
        /// Each of the 96 ring segments uses 7 vertices: five form the wave's profile and two form
        /// a floating spark cap.
        /// </summary>
        private static readonly Vector3[] waveVertices = new Vector3[WaveSegments * 7];
        private static readonly Color[] waveColors = new Color[WaveSegments * 7];
        private static MaterialPropertyBlock waveProperties;
        private static Texture2D rune;
        private static GUIStyle text, shadow;
        private static float started, nextScan;
        private static Vector3 origin;
        /// <summary>
        /// Once shaderFailed is set, EnsureRender returns false, so only the GUI rune markers are
        /// drawn. Nothing here resets it.
        /// </summary>
        private static bool active, installed, shaderFailed;

        internal static void Install()
        {
            if (installed) return;
            // The installed flag prevents a second subscription, which would make Render run twice
            // per camera.
            installed = true; Camera.onPreCull += Render;
        }

        internal static void Begin(Player p)
        {
            // Clear discards the previous targets and cache. nextWaveMesh set to 0 makes the first
            // Render build the wave at once.
            Clear(); active = true; started = Time.unscaledTime; origin = p.transform.position; nextScan = 0f; nextWaveMesh = 0f; Scan(p);
            Debug.Log("[Jormungandr/Relics] RELIC_EYE_WAVE begin");
        }

        private static string NameOf(Character c)
        {
            string result = null;
            try
            {
                result = NameMethod?.Invoke(c, null) as string;
                if (string.IsNullOrEmpty(result)) result = CharacterName?.GetValue(c) as string;
                // Names beginning with "$" are localization tokens. They are resolved through
                // Localization, which is found by reflection through either an instance property
                // or an m_instance field.
                if (!string.IsNullOrEmpty(result) && result.StartsWith("$", StringComparison.Ordinal))
                {
                    Type loc = AccessTools.TypeByName("Localization");
                    object inst = loc?.GetProperty("instance", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null)
                        ?? loc?.GetField("m_instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
                    MethodInfo localize = loc?.GetMethod("Localize", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(string) }, null);
                    if (inst != null && localize != null) result = localize.Invoke(inst, new object[] { result }) as string ?? result;
                }
            }
            catch (Exception) {}
            // Any exception above is swallowed, so a failed or unresolved lookup falls back to the
            // GameObject name without "(Clone)".
            if (string.IsNullOrEmpty(result) || result.StartsWith("$", StringComparison.Ordinal)) result = c.gameObject.name.Replace("(Clone)", "").Trim();
            return result;
        }

        private static bool Eligible(Player p, Character c)
        {
            // Compares squared distance with 3600, which is 60 m, and avoids a square root per
            // creature.
            return c && !(c is Player) && !c.IsDead() && !c.IsBoss() && BaseAI.IsEnemy(p, c) &&
                   (c.transform.position - p.transform.position).sqrMagnitude <= 60f * 60f;
        }

        private static void Scan(Player p)
        {
            targets.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Eligible(p, c)) continue;
                Target t;
                // A cache miss is the only place names and renderers are fetched. Only renderers
                // that are active at that moment are collected.
                if (!cache.TryGetValue(c, out t)) { t = new Target { Creature = c, Name = NameOf(c), Renderers = c.GetComponentsInChildren<Renderer>(false) }; cache[c] = t; }
                t.Distance = (c.transform.position - p.transform.position).sqrMagnitude;
                targets.Add(t);
            }
            // Sorting nearest first means the 24-target and 120-draw caps in Render drop the
            // farthest creatures.
            targets.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            // Prunes creatures that are no longer eligible. One that returns later gets its name
            // and renderers fetched again.
            stale.Clear(); foreach (KeyValuePair<Character, Target> kv in cache) if (!Eligible(p, kv.Key)) stale.Add(kv.Key);
            foreach (Character c in stale) cache.Remove(c);
            nextScan = Time.unscaledTime + .2f;
        }

        internal static void Tick(Player p, bool enabled)
        {
            // Disabling, losing the player or a headless session ends the effect. Clear runs only
            // if something is active or attached.
            if (!enabled || !p || JormungandrNetworkSession.Headless) { if (active || attached) Clear(); return; }
            if (!active) return;
            if (Time.unscaledTime >= nextScan) Scan(p);
        }

        private static Material MakeMaterial(Shader shader)
        {
            Material m = new Material(shader);
            // Alpha blending with no depth write and ZTest Always draws the tint over any geometry
            // in front of the creature.
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha); m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt("_Cull", (int)CullMode.Back); m.SetInt("_ZWrite", 0); m.SetInt("_ZTest", (int)CompareFunction.Always);
            return m;
        }

        private static bool EnsureRender()
        {
            if (overlay) return true;
            if (shaderFailed) return false;
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (!shader || !shader.isSupported) { shaderFailed = true; Debug.LogWarning("[Jormungandr/Relics] RELIC_EYE silhouette shader unavailable; using rune markers."); return false; }
            overlay = MakeMaterial(shader); waveMaterial = MakeMaterial(shader);
            // The wave material turns culling off, so both faces of the ring walls are visible.
            waveMaterial.SetInt("_Cull", (int)CullMode.Off);
            commands = new CommandBuffer { name = "Jormungandr Eye of the Deep" };
            waveProperties = new MaterialPropertyBlock();
            // Each segment has 4 quads, joining vertex rows 0–1, 1–2, 2–3 and 3–4, at 6 indices
            // each. The modulo links segment 95 back to 0 and closes the ring.
            int[] faces = new int[WaveSegments * 4 * 6]; int fi = 0;
            for (int i = 0; i < WaveSegments; i++)
            {
                for (int l = 0; l < 4; l++)
                {
                    int o = i * 7 + l, n = ((i + 1) % WaveSegments) * 7 + l;
                    faces[fi++] = o; faces[fi++] = n; faces[fi++] = o + 1;
                    faces[fi++] = o + 1; faces[fi++] = n; faces[fi++] = n + 1;
                }
            }
            List<int> capFaces = new List<int>(faces);
            // Every third segment (0, 3, …, 93) adds a quad between vertices 5 and 6, giving 32
            // separate sparks that float above the wall.
            for (int i = 0; i < WaveSegments; i += 3)
            {
                int o = i * 7 + 5, n = ((i + 1) % WaveSegments) * 7 + 5;
                capFaces.AddRange(new[] { o, n, o + 1, o + 1, n, n + 1 });
            }
            // The mesh shares the static vertex and color arrays, which UpdateWave rewrites in
            // place. MarkDynamic suits those frequent uploads.
            ring = new Mesh { name = "Relic Eye terrain pulse" }; ring.MarkDynamic(); ring.vertices = waveVertices; ring.colors = waveColors; ring.triangles = capFaces.ToArray();
            return true;
        }

        private static void Render(Camera camera)
        {
            // Runs for every camera's pre-cull, so anything other than the main camera is ignored.
            if (!active || camera != Camera.main) return;
            try
            {
                if (!EnsureRender()) return;
                // The buffer moves to a new main camera only when it changes, and it is removed
                // from the old one first.
                if (attached != camera) { Detach(); attached = camera; attached.AddCommandBuffer(CameraEvent.AfterForwardAlpha, commands); }
                // The buffer is emptied and rebuilt every frame from the current targets.
                commands.Clear();
                float age = Time.unscaledTime - started;
                // pulse cycles from 0 to 1, so the tint's alpha breathes between 0.30 and 0.42.
                float pulse = .5f + .5f * Mathf.Sin(age * 5); overlay.SetColor("_Color", new Color(1, .27f + pulse * .22f, .055f, .30f + pulse * .12f));
                int drawn = 0, faces = 0;
                foreach (Target target in targets)
                {
                    Character c = target.Creature; Player p = Player.m_localPlayer;
                    if (!p || !Eligible(p, c)) continue;
                    // Stops after 24 targets or 120 submesh draws. Targets skipped as ineligible
                    // still advance drawn.
                    if (drawn++ >= 24 || faces >= 120) break;
                    foreach (Renderer r in target.Renderers)
                    {
                        if (!r || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                        // Only skinned meshes and MeshFilter meshes are tinted. Other renderer
                        // types yield null and are skipped.
                        Mesh mesh = r as SkinnedMeshRenderer is SkinnedMeshRenderer s ? s.sharedMesh : r is MeshRenderer ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
                        if (!mesh) continue;
                        // One draw per submesh, so every material slot of a multi-material mesh
                        // gets tinted. Each draw counts toward the 120 cap.
                        for (int sub = 0; sub < mesh.subMeshCount && faces < 120; sub++, faces++)
                            commands.DrawRenderer(r, overlay, sub, 0);
                    }
                }
                // The wave is shown for the first 2.5 s. Its mesh is rebuilt at most every 0.045 s
                // and redrawn every frame.
                if (age < 2.5f && ring)
                {
                    if (Time.unscaledTime >= nextWaveMesh) { UpdateWave(age); nextWaveMesh = Time.unscaledTime + .045f; }
                    waveProperties.SetColor("_Color", Color.white);
                    // The identity matrix is used because UpdateWave already writes world-space
                    // vertices.
                    commands.DrawMesh(ring, Matrix4x4.identity, waveMaterial, 0, 0, waveProperties);
                }
            }
            catch (Exception e) { Debug.LogWarning("[Jormungandr/Relics] RELIC_EYE render fallback: " + e.Message); shaderFailed = true; ReleaseRender(); }
        }

        private static void UpdateWave(float age)
        {
            float progress = Mathf.Clamp01(age / 2.5f);
            // The radius grows from 1.2 to 60 over 2.5 s. Thickness is 0.6 × radius up to 2.4,
            // which is reached at radius 4. The fade is full until age 1.875 s and reaches 0 at
            // 2.5 s.
            float radius = Mathf.Lerp(1.2f, 60f, progress), thickness = Mathf.Min(radius * .6f, 2.4f), fade = Mathf.Clamp01((1 - progress) * 4f);
            ZoneSystem zone = ZoneSystem.instance;
            for (int i = 0; i < WaveSegments; i++)
            {
                float a = i * Mathf.PI * 2 / WaveSegments; Vector3 outward = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                Vector3 p = origin + outward * radius; float y = origin.y;
                // Uses the same terrain snap as the stillness ring: finite ground within 12 units
                // of the origin height, otherwise the origin height.
                if (zone != null && Heightmap.FindHeightmap(p)) { float g = zone.GetGroundHeight(p); if (!float.IsNaN(g) && !float.IsInfinity(g) && Mathf.Abs(g - origin.y) < 12f) y = g; }
                p.y = y + .7f; int n = i * 7;
                // Vertices 0–2 run from the trailing inner edge to the crest, and 3–4 rise 0.8 and
                // 1.6 above the crest to form the wall.
                waveVertices[n] = p - outward * thickness; waveVertices[n + 1] = p - outward * thickness * .35f; waveVertices[n + 2] = p; waveVertices[n + 3] = p + Vector3.up * .8f; waveVertices[n + 4] = p + Vector3.up * 1.6f;
                // edgeLift ranges from 0.1 to 1.1. The i × 2.7 phase makes each spark bob out of
                // step with its neighbours.
                float edgeLift = .6f + .5f * Mathf.Sin(age * 12f + i * 2.7f); waveVertices[n + 5] = p + Vector3.up * (1.8f + edgeLift); waveVertices[n + 6] = p + Vector3.up * (2.15f + edgeLift);
                // The zero alpha at vertices 0 and 4 feathers the band's edges, and the crest
                // vertex 2 is the brightest.
                waveColors[n] = new Color(1, .12f, .02f, 0); waveColors[n + 1] = new Color(1, .28f, .035f, .55f * fade); waveColors[n + 2] = new Color(1, .86f, .36f, fade); waveColors[n + 3] = new Color(1, .37f, .055f, .65f * fade); waveColors[n + 4] = new Color(1, .16f, .015f, 0);
                waveColors[n + 5] = new Color(1, .75f, .2f, .85f * fade); waveColors[n + 6] = new Color(1, .94f, .65f, 0);
            }
            // Recalculating the bounds keeps them in step with the ring as it grows outward.
            ring.vertices = waveVertices; ring.colors = waveColors; ring.RecalculateBounds();
        }

        private static void Detach()
        {
            if (attached && commands != null) attached.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, commands);
            attached = null;
        }

        private static void ReleaseRender()
        {
            Detach(); if (commands != null) { commands.Release(); commands = null; }
            if (overlay) UnityEngine.Object.Destroy(overlay); overlay = null;
            if (waveMaterial) UnityEngine.Object.Destroy(waveMaterial); waveMaterial = null;
            if (ring) UnityEngine.Object.Destroy(ring); ring = null;
        }

        internal static void Clear()
        {
            // Stops the effect and detaches the buffer but keeps the materials, mesh and buffer
            // for the next Begin.
            active = false; targets.Clear(); cache.Clear(); stale.Clear(); if (commands != null) commands.Clear(); Detach();
        }

        /// <summary>
        /// Full teardown: GPU resources, the pre-cull hook, the rune texture and the GUI styles.
        /// </summary>
        internal static void Shutdown() { Clear(); ReleaseRender(); if (installed) Camera.onPreCull -= Render; installed = false; if (rune) UnityEngine.Object.Destroy(rune); rune = null; text = null; shadow = null; }

        private static Texture2D MakeRune()
        {
            // Builds a 96×96 rune. u and v map each pixel centre to −1…1, and alpha is the
            // strongest of four shapes. For example, a pixel at radius 0.80 gets a ring value of 1
            // − 0.03 × 30 = 0.1.
            const int s = 96; var texture = new Texture2D(s, s, TextureFormat.RGBA32, false); var pixels = new Color[s * s];
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float u = (x + .5f - s / 2f) / (s / 2f), v = (y + .5f - s / 2f) / (s / 2f);
                    float radius = Mathf.Sqrt(u * u + v * v), angle = Mathf.Atan2(v, u);
                    // The notched band at radius 0.94 has twelve bright lobes per turn from |cos
                    // 6θ|^12. Between the lobes it keeps a floor of 0.25.
                    float ring = Mathf.Clamp01(1 - Mathf.Abs(radius - .77f) * 30), notches = Mathf.Clamp01(1 - Mathf.Abs(radius - .94f) * 44) * (.25f + .75f * Mathf.Pow(Mathf.Abs(Mathf.Cos(angle * 6)), 12));
                    // The diamond is the line |u|+|v| = 0.52. The centre dot fades out at radius
                    // 1/6.
                    float diamond = Mathf.Clamp01(1 - Mathf.Abs(Mathf.Abs(u) + Mathf.Abs(v) - .52f) * 34), center = Mathf.Clamp01(1 - radius * 6);
                    float alpha = Mathf.Max(Mathf.Max(ring, notches), Mathf.Max(diamond, center));
                    pixels[y * s + x] = new Color(1, .82f, .40f, alpha);
                }
            }
            texture.SetPixels(pixels); texture.Apply(); texture.wrapMode = TextureWrapMode.Clamp; return texture;
        }

        internal static void Draw()
        {
            // Drawing only on Repaint avoids repeated work in the layout and input passes of
            // OnGUI.
            if (!active || Event.current.type != EventType.Repaint || !Camera.main) return;
            Player p = Player.m_localPlayer; if (!p) return;
            if (!rune) rune = MakeRune();
            // The styles are built here because GUI.skin is only available inside the GUI pass.
            // The shadow copy differs only in its black text.
            if (text == null) { text = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 15, fontStyle = FontStyle.Bold }; text.normal.textColor = new Color(1, .88f, .58f); shadow = new GUIStyle(text); shadow.normal.textColor = Color.black; }
            float pulse = .5f + .5f * Mathf.Sin((Time.unscaledTime - started) * 5); Color old = GUI.color;
            try
            {
                foreach (Target target in targets)
                {
                    Character c = target.Creature; if (!Eligible(p, c)) continue;
                    float top = c.transform.position.y + 1.5f;
                    // The label anchors above the tallest mesh bounds, and at least 1.5 above the
                    // creature's position.
                    foreach (Renderer r in target.Renderers) if (r && r.enabled && (r is SkinnedMeshRenderer || r is MeshRenderer)) top = Mathf.Max(top, r.bounds.max.y);
                    // Capped at 20 above the creature's position, so very tall bounds cannot push
                    // the label far away.
                    Vector3 label = c.transform.position; label.y = Mathf.Min(top + .38f, label.y + 20f);
                    // Skips points behind the camera (z ≤ 0) or outside the screen.
                    Vector3 s = Camera.main.WorldToScreenPoint(label); if (s.z <= 0 || s.x < 0 || s.x > Screen.width || s.y < 0 || s.y > Screen.height) continue;
                    // Screen y starts at the bottom and GUI y at the top, so y is flipped. Both
                    // axes are then divided by JormUiScale.Factor. The icon size pulses between 34
                    // and 44.
                    float x = s.x / JormUiScale.Factor, y = (Screen.height - s.y) / JormUiScale.Factor, size = 34f + pulse * 10f;
                    GUI.color = new Color(1, .67f + .25f * pulse, .32f, 1); GUI.DrawTexture(new Rect(x - size / 2, y - size / 2, size, size), rune);
                    GUI.color = Color.white;
                    // Uses the true distance to the player, rounded to whole metres, not the
                    // squared sort key.
                    string name = target.Name + " · " + Mathf.RoundToInt(Vector3.Distance(c.transform.position, p.transform.position)) + " m";
                    // The shadow is drawn one pixel down and right first, and the text on top of
                    // it.
                    Rect r2 = new Rect(x - 145f, y + size * .5f + 2f, 290f, 24f); GUI.Label(new Rect(r2.x + 1, r2.y + 1, r2.width, r2.height), name, shadow); GUI.Label(r2, name, text);
                }
            }
            finally { GUI.color = old; }
        }
    }
}
