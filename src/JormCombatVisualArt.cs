/*
 * Builds and animates procedural, alpha-blended meshes for combat telegraphs: a circular ground
 * zone with rising cloud fans, a four-cornered lane, a three-layer tube beam and a spiral
 * maelstrom disc. Each component creates a shared-style material and a child object holding a
 * dynamic mesh on first use, then rewrites preallocated position and color arrays and uploads them
 * whenever it is posed. The static helper class supplies finiteness checks, the material, grid
 * triangle indices and the child mesh setup. Vertices are kept relative to the child, which is
 * moved to the anchor point. Meshes and materials are destroyed together with their component.
 */
using UnityEngine;

namespace JormungandrWorldSerpent;

internal static class JormCombatVisualArt
{
    /// <summary>
    /// Rejects NaN and both infinities; every entry point runs its inputs through these before they
    /// can reach mesh data.
    /// </summary>
    internal static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

    internal static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }

    /// <summary>
    /// Returns null when neither shader exists or is supported, and callers then leave their mesh
    /// unbuilt so the next call tries again. Queue 3005 sits just past the standard transparent
    /// queue of 3000. Blending is standard source-alpha, both faces are drawn, and depth writes are
    /// off so stacked translucent layers do not hide each other while still being depth-tested
    /// against solid geometry.
    /// </summary>
    internal static Material Transparent()
    {
        Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
        if (shader == null || !shader.isSupported) return null;
        var material = new Material(shader)
        {
            color = Color.white,
            renderQueue = 3005
        };
        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        material.SetInt("_ZWrite", 0);
        material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
        return material;
    }

    /// <summary>
    /// Vertices are laid out group by group, then column by column, with each column's rows
    /// contiguous, and each cell becomes two triangles. Example with columns 3, rows 2: the cell at
    /// column 0 has a = 0, b = 2 and yields (0,2,1) and (1,2,3). Groups share no vertices, and
    /// callers pass at least 2 columns and rows.
    /// </summary>
    internal static int[] GridIndices(int groups, int columns, int rows)
    {
        var indices = new int[groups * (columns - 1) * (rows - 1) * 6];
        var at = 0;
        for (var group = 0; group < groups; ++group)
        {
            for (var column = 0; column < columns - 1; ++column)
            {
                for (var row = 0; row < rows - 1; ++row)
                {
                    var a = (group * columns + column) * rows + row;
                    var b = a + rows;
                    indices[at++] = a; indices[at++] = b; indices[at++] = a + 1;
                    indices[at++] = a + 1; indices[at++] = b; indices[at++] = b + 1;
                }
            }
        }
        return indices;
    }

    /// <summary>
    /// The child is parented with worldPositionStays false, so its local transform starts at
    /// identity under the owner. The caller keeps the same arrays, mutates them and reassigns them
    /// to the returned mesh on each pose.
    /// </summary>
    internal static Mesh CreateMesh(GameObject owner, string label, Vector3[] points, Color[] colors, int[] indices, Material material, out GameObject child)
    {
        child = new GameObject(label);
        child.transform.SetParent(owner.transform, false);
        var mesh = new Mesh { name = label, vertices = points, colors = colors, triangles = indices };
        mesh.MarkDynamic();
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = child.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return mesh;
    }

    /// <summary>
    /// Green must exceed red by 35% and blue by 55%. Example: (0.44, 0.83, 0.11) passes, since 0.83
    /// &gt; 0.594 and 0.83 &gt; 0.17.
    /// </summary>
    internal static bool IsPoison(Color color) { return color.g > color.r * 1.35f && color.g > color.b * 1.55f; }
}

/// <summary>
/// The vertex arrays hold a 97 by 7 ring grid first, with columns as angles and rows going outward,
/// followed by 18 clouds of 9 vertices each: a hub and then 8 rim points.
/// </summary>
internal sealed class JormZoneVisual : MonoBehaviour
{
    private const int Columns = 97, Rows = 7, Clouds = 18;
    private readonly Vector3[] points = new Vector3[Columns * Rows + Clouds * 9];
    private readonly Color[] colors = new Color[Columns * Rows + Clouds * 9];
    private Mesh mesh;
    private Material material;
    private GameObject art;
    private Vector3 center;
    private float radius;
    private float opacity = 1f;
    private float nextUpdate;
    private float progress;
    private Color tint;
    private bool poison;
    private bool ready;

    internal static void Set(GameObject owner, Vector3 center, float radius, Color tint, bool poison = false)
    {
        // Invalid input leaves any existing visual untouched. Reusing the component means repeated
        // calls update a single visual.
        if (owner == null || !JormCombatVisualArt.Finite(center) || !JormCombatVisualArt.Finite(radius) || radius <= 0f) return;
        var visual = owner.GetComponent<JormZoneVisual>();
        if (visual == null) visual = owner.AddComponent<JormZoneVisual>();
        visual.Configure(center, radius, tint, poison);
    }

    private void Configure(Vector3 center, float radius, Color tint, bool poison)
    {
        // Small radius changes do not force an immediate pose; the throttled LateUpdate picks them
        // up. Threshold examples: radius 10 gives max(0.25, 0.25) = 0.25, and radius 40 gives 1.
        // Before the first build the stored radius is 0, so the threshold is 0.25.
        var rebuild = !ready || this.poison != poison || Mathf.Abs(radius - this.radius) > Mathf.Max(0.25f, this.radius * 0.025f) || this.tint != tint;
        this.center = center;
        this.radius = radius;
        this.tint = tint;
        this.poison = poison;
        opacity = Mathf.Clamp01(tint.a);
        if (!ready)
        {
            material = JormCombatVisualArt.Transparent();
            // Returning before ready is set keeps art null and makes the next Configure retry,
            // rather than dereferencing art below.
            if (material == null) return;
            var surfaceIndices = JormCombatVisualArt.GridIndices(1, Columns, Rows);
            var indices = new System.Collections.Generic.List<int>(surfaceIndices);
            // Each cloud is a fan of 8 triangles around its hub, and the modulo makes the last
            // triangle close back onto the first rim vertex.
            for (var cloud = 0; cloud < Clouds; ++cloud)
            {
                for (var segment = 0; segment < 8; ++segment)
                {
                    var hub = Columns * Rows + cloud * 9;
                    indices.Add(hub); indices.Add(hub + 1 + segment); indices.Add(hub + 1 + (segment + 1) % 8);
                }
            }
            mesh = JormCombatVisualArt.CreateMesh(gameObject, "Jorm layered warning / toxin", points, colors, indices.ToArray(), material, out art);
            ready = true;
        }
        // Vertex positions are local to art, so moving it to the center repositions the whole zone
        // without a rebuild.
        art.transform.position = center;
        art.transform.rotation = Quaternion.identity;
        if (rebuild) Pose(Time.time);
    }

    internal void SetProgress(float value) { progress = Mathf.Clamp01(value); }

    /// <summary>
    /// This keeps animation going between Configure calls, throttled by nextUpdate.
    /// </summary>
    private void LateUpdate()
    {
        if (ready && Time.time >= nextUpdate) Pose(Time.time);
    }

    private void Pose(float now)
    {
        // With this interval, poses run at about 12 per second.
        nextUpdate = now + 0.085f;
        var baseColor = poison ? new Color(0.44f, 0.83f, 0.11f) : tint;
        for (var column = 0; column < Columns; ++column)
        {
            // Dividing by 96 rather than 97 maps column 96 to 2π, the same spot as column 0, so
            // the ring closes without index wraparound.
            var angle = column / 96f * Mathf.PI * 2f;
            var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // Produces 24 bright spokes that drift with time; they are sharpened later by the 7th
            // power.
            var tick = 0.5f + 0.5f * Mathf.Cos(angle * 24f - now * 0.8f);
            var breath = 0.82f + 0.18f * Mathf.Sin(now * 2.6f + angle * 3f);
            for (var row = 0; row < Rows; ++row)
            {
                var t = row / (float)(Rows - 1);
                var index = column * Rows + row;
                // The warning ring is a band from an inner fraction out to the rim, while poison
                // fills the whole disc. For radius 10 or less the inner fraction is 0.68; for
                // radius 20 it is 1 − 3.2/20 = 0.84, a band 3.2 units wide.
                var fraction = poison ? t : Mathf.Lerp(Mathf.Max(0.45f, 1f - Mathf.Min(3.2f, radius * 0.32f) / radius), 1f, t);
                var ripple = 0.5f + 0.5f * Mathf.Sin(angle * 6f + fraction * 17f - now * 1.8f);
                // Poison height ripples between 0.08 and 0.24. Warning height arches from 0.07 at
                // both band edges to 0.19 at mid-band.
                points[index] = direction * (fraction * radius) + Vector3.up * (poison ? 0.08f + 0.16f * ripple : 0.07f + 0.12f * Mathf.Sin(t * Mathf.PI));
                if (poison)
                {
                    var sideFade = 1f - JormHatredFinaleTimeline.Ease(0.76f, 1f, t);
                    var color = Color.Lerp(new Color(0.07f, 0.15f, 0.012f), baseColor, ripple * 0.65f);
                    color.a = opacity * sideFade * (0.2f + 0.26f * ripple) * breath;
                    colors[index] = color;
                }
                else
                {
                    // sin(tπ) is 0 at both edges of the band, so the ring fades out at its inner
                    // and outer rims.
                    var radial = Mathf.Sin(t * Mathf.PI);
                    var spoke = Mathf.Pow(tick, 7f);
                    var color = Color.Lerp(baseColor, new Color(1f, 0.83f, 0.6f), spoke * 0.35f);
                    // Alpha is a faint 0.08 baseline plus a spoke boost whose strength grows from
                    // 0.32 to 0.56 as progress goes from 0 to 1.
                    color.a = opacity * radial * (0.08f + (0.32f + 0.24f * progress) * spoke) * breath;
                    colors[index] = color;
                }
            }
        }
        // Cloud fans face the camera horizontally by spanning the camera's right vector flattened
        // onto the ground plane. The check falls back to world right when that projection
        // degenerates.
        var cameraVisual = Camera.main != null ? Camera.main.transform.right : Vector3.right;
        cameraVisual = Vector3.ProjectOnPlane(cameraVisual, Vector3.up).normalized;
        if (cameraVisual.sqrMagnitude < 0.01f) cameraVisual = Vector3.right;
        for (var cloud = 0; cloud < Clouds; ++cloud)
        {
            var hub = Columns * Rows + cloud * 9;
            // Each cloud rises through a repeating 0..1 cycle. The per-cloud phase offset and the
            // four speed tiers keep the clouds out of step.
            var cycle = Mathf.Repeat(now * (0.16f + cloud % 4 * 0.025f) + cloud * 0.618034f, 1f);
            var bearing = cloud * 2.399963f + now * 0.13f;
            // Square-root spacing spreads the clouds over the disc area. Cloud 0 sits at about
            // 0.23 of the radius and cloud 17 at about 0.75.
            var distance = radius * (0.12f + 0.64f * Mathf.Sqrt((cloud + 0.5f) / Clouds));
            var cloudRadius = Mathf.Min(radius * 0.19f, 3.8f) * (0.65f + 0.35f * Mathf.Sin(cycle * Mathf.PI));
            var hubPoint = new Vector3(Mathf.Cos(bearing) * distance, 0.25f + cycle * Mathf.Min(4.5f, radius * 0.22f), Mathf.Sin(bearing) * distance);
            points[hub] = hubPoint;
            // Only the hub is coloured and the rim is clear, so each fan fades from its centre
            // outward. In warning mode the clouds are fully transparent.
            colors[hub] = poison ? new Color(0.44f, 0.76f, 0.09f, opacity * 0.23f * Mathf.Sin(cycle * Mathf.PI)) : Color.clear;
            for (var segment = 0; segment < 8; ++segment)
            {
                var theta = segment * Mathf.PI * 0.25f;
                points[hub + 1 + segment] = hubPoint + (cameraVisual * Mathf.Cos(theta) + Vector3.up * Mathf.Sin(theta) * 0.67f) * cloudRadius;
                colors[hub + 1 + segment] = Color.clear;
            }
        }
        // If any vertex is non-finite, the upload is skipped and the mesh keeps its last valid
        // shape.
        for (var index = 0; index < points.Length; ++index)
            if (!JormCombatVisualArt.Finite(points[index])) return;
        mesh.vertices = points;
        mesh.colors = colors;
        mesh.RecalculateBounds();
    }

    private void OnDestroy()
    {
        if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
    }
}

/// <summary>
/// Draws a lane spanning the corners a, b, c, d. Columns run along the a→d and b→c edges and rows
/// run across it.
/// </summary>
internal sealed class JormLaneVisual : MonoBehaviour
{
    private const int Columns = 33, Rows = 9;
    private readonly Vector3[] points = new Vector3[Columns * Rows];
    private readonly Color[] colors = new Color[Columns * Rows];
    private Mesh mesh;
    private Material material;
    private GameObject art;
    private float nextUpdate;

    /// <summary>
    /// The lane is posed only inside this call, so its animation advances only as often as Set is
    /// called.
    /// </summary>
    internal static void Set(GameObject owner, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
    {
        if (owner == null || !JormCombatVisualArt.Finite(a) || !JormCombatVisualArt.Finite(b) || !JormCombatVisualArt.Finite(c) || !JormCombatVisualArt.Finite(d)) return;
        var visual = owner.GetComponent<JormLaneVisual>();
        if (visual == null) visual = owner.AddComponent<JormLaneVisual>();
        visual.Pose(a, b, c, d, color);
    }

    private void Pose(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
    {
        if (mesh == null)
        {
            material = JormCombatVisualArt.Transparent();
            // The mesh stays null here, so the next call retries creating the material.
            if (material == null) return;
            mesh = JormCombatVisualArt.CreateMesh(gameObject, "Jorm etched attack lane", points, colors, JormCombatVisualArt.GridIndices(1, Columns, Rows), material, out art);
        }
        var now = Time.time;
        art.transform.SetPositionAndRotation(a, Quaternion.identity);
        for (var column = 0; column < Columns; ++column)
        {
            for (var row = 0; row < Rows; ++row)
            {
                var u = column / 32f;
                var v = row / (float)(Rows - 1);
                var index = column * Rows + row;
                // This is a bilinear blend of the four corners, offset by a because art sits at a,
                // then lifted 0.08. For example, u = 0 and v = 1 lands on b − a.
                points[index] = Vector3.Lerp(Vector3.Lerp(a, d, u), Vector3.Lerp(b, c, u), v) - a + Vector3.up * 0.08f;
                // The 6th power concentrates alpha on the two long edges: v = 0 or 1 gives 1, v =
                // 0.25 gives about 0.016, and the centreline gives 0.
                var edge = Mathf.Pow(Mathf.Abs(v * 2f - 1f), 6f);
                // Produces about ten stripes along the lane that move with time; bending them by
                // distance from the centreline gives a chevron shape.
                var spire = Mathf.Pow(0.5f + 0.5f * Mathf.Cos((u - Mathf.Abs(v - 0.5f) * 0.16f) * Mathf.PI * 20f - now * 2f), 9f);
                // The lane fades to zero at both ends.
                var deathFade = Mathf.Sin(u * Mathf.PI);
                var result = color;
                result.a *= Mathf.Clamp01((0.27f * edge + 0.13f * spire) * Mathf.Max(0f, deathFade));
                colors[index] = result;
            }
        }
        mesh.vertices = points;
        mesh.colors = colors;
        mesh.RecalculateBounds();
    }

    private void OnDestroy()
    {
        if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
    }
}

/// <summary>
/// Renders three concentric tubes from one mesh: layer 0 is the outer tube at full radius, layer 1
/// is the middle tube at 0.56, and layer 2 is the core at 0.2. Each layer is a separate index
/// group.
/// </summary>
internal sealed class JormEnergyBeamVisual : MonoBehaviour
{
    private const int Sections = 33, Sides = 17, Layers = 3;
    private readonly Vector3[] points = new Vector3[Layers * Sections * Sides];
    private readonly Color[] colors = new Color[Layers * Sections * Sides];
    private Mesh mesh;
    private Material material;
    private GameObject art;

    internal static bool Set(GameObject owner, Vector3 from, Vector3 to, float radius, float opacity, bool charging)
    {
        // Returns false without touching the visual when the input is non-finite, the radius is
        // not positive, or the beam is shorter than about 0.03.
        if (owner == null || !JormCombatVisualArt.Finite(from) || !JormCombatVisualArt.Finite(to) || !JormCombatVisualArt.Finite(radius) || radius <= 0f || (to - from).sqrMagnitude < 0.001f) return false;
        var visual = owner.GetComponent<JormEnergyBeamVisual>();
        if (visual == null) visual = owner.AddComponent<JormEnergyBeamVisual>();
        return visual.Pose(from, to, radius, opacity, charging);
    }

    internal void Hide() { if (art != null) art.SetActive(false); }

    private bool Pose(Vector3 from, Vector3 to, float radius, float opacity, bool charging)
    {
        if (mesh == null)
        {
            material = JormCombatVisualArt.Transparent();
            if (material == null) return false;
            mesh = JormCombatVisualArt.CreateMesh(gameObject, "Jorm tubular plasma", points, colors, JormCombatVisualArt.GridIndices(Layers, Sections, Sides), material, out art);
        }
        art.SetActive(true);
        art.transform.position = from;
        art.transform.rotation = Quaternion.identity;
        var axis = (to - from).normalized;
        // These lines build a frame perpendicular to the beam. A vertical beam makes the cross
        // product zero, so world right is used instead.
        var right = Vector3.Cross(axis, Vector3.up).normalized;
        if (right.sqrMagnitude < 0.01f) right = Vector3.right;
        var up = Vector3.Cross(axis, right).normalized;
        var now = Time.time;
        var span = to - from;
        for (var layer = 0; layer < Layers; ++layer)
        {
            for (var section = 0; section < Sections; ++section)
            {
                var u = section / 32f;
                // The envelope widens the tube from 0.46 at the ends to 1 at the middle, and the
                // taper narrows it toward the target, down to 0.65 of its width.
                var envelope = 0.46f + 0.54f * Mathf.Sin(u * Mathf.PI);
                var taper = Mathf.Lerp(1f, 0.65f, u);
                var pulse = 0.5f + 0.5f * Mathf.Sin(u * 33f - now * 7f);
                for (var side = 0; side < Sides; ++side)
                {
                    // Dividing by 16 makes side 16 repeat side 0, which closes the tube seam.
                    var theta = side / 16f * Mathf.PI * 2f;
                    var index = (layer * Sections + section) * Sides + side;
                    var wave = 1f + 0.14f * Mathf.Sin(theta * 4f + u * 26f - now * 5f) + 0.07f * Mathf.Sin(theta * 7f - u * 39f + now * 3f);
                    var scale = layer == 1 ? 0.56f : layer == 0 ? 1f : 0.2f;
                    // The core skips the wave so it stays a smooth line inside the rippling outer
                    // tubes.
                    var tubeRadius = radius * scale * envelope * taper * (layer == 2 ? 1f : wave);
                    // The wobble is scaled by sin(uπ), so both ends stay pinned to from and to.
                    var axial = (right * Mathf.Sin(u * 25f - now * 6f) + up * Mathf.Cos(u * 31f - now * 5f)) * radius * 0.1f * Mathf.Sin(u * Mathf.PI);
                    points[index] = span * u + axial + (right * Mathf.Cos(theta) + up * Mathf.Sin(theta)) * tubeRadius;
                    var flicker = 0.5f + 0.5f * Mathf.Sin(theta * 3f + u * 41f - now * 8f);
                    var color = layer == 1 ? new Color(0.92f, 0.025f, 0.14f, 0.38f + 0.25f * flicker) : layer == 0 ? new Color(0.32f, 0.004f, 0.055f, 0.17f + 0.25f * flicker) : new Color(1f, 0.83f, 0.67f, 0.92f);
                    // Charging shifts the hue toward orange but keeps each layer's alpha.
                    if (charging) color = Color.Lerp(color, new Color(1f, 0.4f, 0.13f, color.a), 0.55f);
                    color.a *= Mathf.Clamp01(opacity) * (0.78f + 0.22f * pulse);
                    colors[index] = color;
                }
            }
        }
        // A non-finite vertex hides the beam and reports failure instead of uploading bad
        // geometry.
        for (var index = 0; index < points.Length; ++index)
            if (!JormCombatVisualArt.Finite(points[index])) { Hide(); return false; }
        mesh.vertices = points;
        mesh.colors = colors;
        mesh.RecalculateBounds();
        return true;
    }

    private void OnDestroy()
    {
        if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
    }
}

/// <summary>
/// Unlike the other visuals, this one has no static Set. The caller holds the component and drives
/// it with its own age value.
/// </summary>
internal sealed class JormVortexVisual : MonoBehaviour
{
    private const int Columns = 129, Rows = 25;
    private readonly Vector3[] points = new Vector3[Columns * Rows];
    private readonly Color[] colors = new Color[Columns * Rows];
    private Mesh mesh;
    private Material material;
    private GameObject art;
    private float nextUpdate;

    internal bool Draw(Vector3 center, float radius, float power, float age, bool hatred)
    {
        if (!JormCombatVisualArt.Finite(center) || !JormCombatVisualArt.Finite(radius) || !JormCombatVisualArt.Finite(age) || radius <= 0f) return false;
        if (mesh == null)
        {
            material = JormCombatVisualArt.Transparent();
            if (material == null) return false;
            mesh = JormCombatVisualArt.CreateMesh(gameObject, "Ragnarok turbulent maelstrom", points, colors, JormCombatVisualArt.GridIndices(1, Columns, Rows), material, out art);
        }
        art.SetActive(true);
        art.transform.position = center;
        art.transform.rotation = Quaternion.identity;
        // Redraws are skipped for 0.075 after each rebuild. Example: a rebuild at age 1.0 sets
        // nextUpdate to 1.075, so age 1.05 is skipped and age 1.08 rebuilds. An age that falls
        // more than 0.12 below nextUpdate, such as one restarted at 0.2, rebuilds at once.
        if (age < nextUpdate && age > nextUpdate - 0.12f) return true;
        nextUpdate = age + 0.075f;
        for (var column = 0; column < Columns; ++column)
        {
            var angle = column / 128f * Mathf.PI * 2f;
            var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            for (var row = 0; row < Rows; ++row)
            {
                var t = row / 24f;
                var index = column * Rows + row;
                // These form five logarithmic spiral arms that wind tighter toward the centre. The
                // 0.07 offset keeps the logarithm finite at t = 0.
                var spiral = angle * 5f + Mathf.Log(0.07f + t) * 12f - age * 1.1f;
                var current = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(spiral), 7f) * (0.55f + 0.45f * Mathf.Sin(angle * 11f + t * 18f - age * 1.7f));
                // The envelope is 0 at both the centre and the rim, so the surface bulges only in
                // between, scaled by power.
                var envelope = Mathf.SmoothStep(0f, 1f, t) * Mathf.Sin(Mathf.PI * t) * (0.65f + 0.35f * Mathf.Sin(spiral * 0.8f));
                var y = radius * 0.075f * envelope * power;
                points[index] = direction * (t * radius) + Vector3.up * (0.2f + y);
                var basement = hatred ? new Color(0.015f, 0.003f, 0.025f) : new Color(0.007f, 0.025f, 0.037f);
                var highlight = hatred ? new Color(0.18f, 0.035f, 0.055f) : new Color(0.045f, 0.18f, 0.22f);
                var c = Color.Lerp(basement, highlight, Mathf.SmoothStep(0f, 1f, t));
                c = Color.Lerp(c, new Color(0.72f, 0.87f, 0.82f), current * JormHatredFinaleTimeline.Ease(0.16f, 0.45f, t) * 0.8f);
                // Alpha scales with power and thins from 0.9 at the centre to 0.67 at the rim,
                // before the outer rows are faded further.
                c.a = power * (0.9f - 0.23f * t) * (1f - JormHatredFinaleTimeline.Ease(0.85f, 1f, t));
                colors[index] = c;
            }
        }
        for (var index = 0; index < points.Length; ++index)
            if (!JormCombatVisualArt.Finite(points[index])) { Hide(); return false; }
        mesh.vertices = points;
        mesh.colors = colors;
        mesh.RecalculateBounds();
        return true;
    }

    internal void Hide() { if (art != null) art.SetActive(false); }

    private void OnDestroy()
    {
        if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
    }
}
