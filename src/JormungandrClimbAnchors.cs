/*
 * Builds climbable grab points along both flanks of the boss body and, once, reworks the boss's
 * skinned shield meshes so that chosen scales are drawn and animated on their own.
 * InitializeScaleArt runs PaintOriginalScales, which splits each shield mesh into connected scale
 * islands, gives each climb anchor the nearest free island as its grip area, and places rune
 * plates. It then moves those triangles into new tinted submeshes and continues into
 * PrepareCombatScales and PaintWeatheredScales. These add blend-shape "combat" scales and skinned
 * scar overlays. All four passes share usedIslands/reserved, so no island gets two roles.
 * FindNearby and the GUI prompt read the grip areas, SetWoundArt and SetScissorArt drive the blend
 * shapes, and OnDestroy undoes every mesh and material swap recorded in tinted.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JormungandrWorldSerpent;

/// <summary>
/// Execution order 800 makes Unity call this component's event methods after scripts that have
/// lower order values.
/// </summary>
[DefaultExecutionOrder(800)]
public sealed class JormungandrClimbAnchors : MonoBehaviour
{
    /// <summary>
    /// A climb point, given as a spine position and a side sign; At gives even indices Side -1 and
    /// odd indices Side +1.
    /// </summary>
    internal readonly struct Anchor
    {
        internal readonly float Spine;
        internal readonly float Side;

        internal Anchor(float spine, float side)
        {
            Spine = spine;
            Side = side;
        }
    }

    private JormungandrWorldBoss boss;
    private bool tintAttempted;
    /// <summary>
    /// Spine positions, each used twice (left then right), so the seven entries yield the fourteen
    /// anchors that AnchorCount reports.
    /// </summary>
    private static readonly float[] Sections = { 12f, 22f, 32f, 42f, 52f, 62f, 68f };
    /// <summary>
    /// Indexed by anchor number, one entry per anchor; each value is the BODY_Flank_Shields_NN
    /// group whose mesh supplies that anchor's scale, e.g. anchor 5 takes group 6 and anchors 11 to
    /// 13 all take group 11.
    /// </summary>
    private static readonly int[] SourceGroup =
    {
        2, 2, 4, 4, 5, 6, 7, 7,
        9, 9, 10, 11, 11, 11
    };
    /// <summary>
    /// Multiplies the anchor side before it is passed to boss.Surface, so the start point sits just
    /// inside the full side extent.
    /// </summary>
    private const float GrabFraction = 0.997f;
    /// <summary>
    /// Final acceptance distance for FindNearby; centre distances up to GrabRadius + 5 are still
    /// considered as candidates.
    /// </summary>
    internal const float GrabRadius = 8.5f;
    /// <summary>
    /// One optional grip box per anchor, in the local space of that anchor's rune bone; it stays
    /// null when no scale island was found, and FindNearby then falls back to the anchor centre.
    /// </summary>
    private readonly Bounds?[] gripAreas = new Bounds?[Sections.Length * 2];
    /// <summary>
    /// Every mesh/material swap made on a renderer, kept so OnDestroy can put the original back and
    /// destroy the copies.
    /// </summary>
    private readonly List<TintRecord> tinted = new List<TintRecord>();
    /// <summary>
    /// Blend-shape scales created by PrepareCombatScales and animated by SetWoundArt and
    /// SetScissorArt.
    /// </summary>
    private readonly List<CombatScale> combatScales = new List<CombatScale>();
    /// <summary>
    /// Last wound side and stage that was painted; starting at stage -1 lets the first call with a
    /// real stage go through.
    /// </summary>
    private int paintedWoundSide;
    private int paintedWoundStage = -1;
    /// <summary>
    /// Stays empty unless PaintWeatheredScales finds the Standard shader; OnDestroy destroys
    /// whatever it holds.
    /// </summary>
    private Material[] weatherMaterials = Array.Empty<Material>();
    private readonly List<Mesh> weatherMeshes = new List<Mesh>();
    private Material combatEdgeMaterial;

    /// <summary>
    /// Sets only wound scales (WoundBand 0 to 2): a scale is fully raised when it is on the given
    /// side and stage has reached its band, so stage 1 shows bands 0 and 1 there, hides band 2, and
    /// clears the other side.
    /// </summary>
    internal void SetWoundArt(int side, int stage)
    {
        // Returns early when nothing changed, so repeated calls with the same side and stage do
        // not touch the renderers.
        if (paintedWoundSide == side && paintedWoundStage == stage) return;
        paintedWoundSide = side;
        paintedWoundStage = stage;
        foreach (CombatScale scale in combatScales)
        {
            if (scale.WoundBand < 0 || scale.Renderer == null) continue;
            scale.Renderer.SetBlendShapeWeight(
                scale.Shape,
                scale.Side == side && stage >= scale.WoundBand ? 100f : 0f);
        }
    }

    /// <summary>
    /// Animates only the scissor scales (WoundBand below 0) as a wave along the body. Bone 24 maps
    /// to span 0 and bone 61 to span 1. Weight is SmoothStep of (progress - span/2) / 0.36. For
    /// example, at bone 42.5 the span is 0.5; progress 0.43 then gives 0.5, which is weight 50, and
    /// progress 0.61 gives weight 100. Scales on the other side are set to 0.
    /// </summary>
    internal void SetScissorArt(int side, float progress)
    {
        foreach (CombatScale scale in combatScales)
        {
            if (scale.WoundBand >= 0 || scale.Renderer == null) continue;
            float span = Mathf.InverseLerp(24f, 61f, scale.Bone);
            // Reverses the span on the negative side so the wave there starts at bone 61 and
            // travels toward bone 24.
            if (side < 0) span = 1f - span;
            float weight = scale.Side == side
                ? Mathf.SmoothStep(0f, 100f, Mathf.Clamp01((progress - .5f * span) / .36f))
                : 0f;
            scale.Renderer.SetBlendShapeWeight(scale.Shape, weight);
            if (scale.Edge == null) continue;
            // The bronze edge line shows only once the plate has lifted past weight 15, so it does
            // not appear on a flat scale.
            scale.Edge.enabled = weight > 15f;
            if (scale.Edge.enabled)
            {
                // The endpoints are stored in EdgeBone local space and blended between rest and
                // raised positions by the same fraction as the blend shape, then turned into world
                // space each call so the line follows both the bone and the lift.
                float fraction = weight / 100f;
                scale.Edge.SetPosition(0, scale.EdgeBone.TransformPoint(
                    Vector3.Lerp(scale.EdgeA, scale.RaisedA, fraction)));
                scale.Edge.SetPosition(1, scale.EdgeBone.TransformPoint(
                    Vector3.Lerp(scale.EdgeB, scale.RaisedB, fraction)));
            }
        }
    }

    /// <summary>
    /// Must run before the other members do anything: while boss is null, GetStart, FindNearby,
    /// InitializeScaleArt and the prompt all return early.
    /// </summary>
    internal void Initialize(JormungandrWorldBoss owner)
    {
        boss = owner;
    }

    /// <summary>
    /// Maps an anchor index to its section and side; for example, index 5 gives Sections[2] = 32
    /// and side +1. Indices outside 0 to AnchorCount - 1 go out of range of Sections.
    /// </summary>
    internal static Anchor At(int index)
    {
        return new Anchor(Sections[index / 2], index % 2 == 0 ? -1f : 1f);
    }

    internal static int AnchorCount => Sections.Length * 2;

    /// <summary>
    /// Gets the anchor's surface point and surface normal from the boss and turns the normal
    /// outward for the anchor's side. It then removes the vertical part so the climber faces
    /// horizontally, pushes the point 0.35 outward and lets the boss keep it 0.65 outside the skin.
    /// On failure it returns false, with point at zero and outward set to forward.
    /// </summary>
    internal bool GetStart(Anchor anchor, out Vector3 point, out Vector3 outward)
    {
        point = Vector3.zero;
        outward = Vector3.forward;
        if (boss == null || !boss.Ready ||
            !boss.Surface(anchor.Spine, GrabFraction * anchor.Side, out point, out Vector3 normal))
        {
            return false;
        }

        outward = normal * Mathf.Sign(anchor.Side);
        outward.y = 0f;
        // A squared length below 0.01 means the horizontal part is shorter than 0.1, as on a
        // near-vertical normal, so the full unflattened normal is used to avoid normalising a
        // near-zero vector.
        if (outward.sqrMagnitude < 0.01f)
        {
            outward = normal * Mathf.Sign(anchor.Side);
        }

        outward.Normalize();
        point = boss.KeepOutsideSkin(anchor.Spine, point + outward * 0.35f, 0.65f);
        return true;
    }

    /// <summary>
    /// Picks the anchor whose grip box (or, without one, whose start point) is closest to the
    /// player. It skips anchors the player stands more than 1 unit behind, along the outward
    /// direction, and anchors whose start lies beyond GrabRadius + 5. It returns true only when the
    /// best selection distance is within GrabRadius. The anchor and distance outputs may be filled
    /// even when it returns false, and distance is the centre distance, not the selection distance.
    /// </summary>
    internal bool FindNearby(Player player, out Anchor anchor, out float distance)
    {
        anchor = new Anchor(0f, 0f);
        distance = float.PositiveInfinity;
        if (player == null || boss == null || !boss.Ready ||
            boss.SpawnEmergenceActive)
        {
            return false;
        }

        Vector3 head = player.transform.position;
        float bestArea = float.PositiveInfinity;
        for (int i = 0; i < AnchorCount; i++)
        {
            Anchor candidate = At(i);
            if (!GetStart(candidate, out Vector3 start, out Vector3 outward) ||
                Vector3.Dot(head - start, outward) < -1f)
            {
                continue;
            }

            float centreDistance = Vector3.Distance(head, start);
            float selectionDistance = centreDistance;
            // The player position is moved into the rune bone's local space, clamped to the grip
            // box there and moved back to world space. For example, a player 10 units from the
            // start but 3 units from the box is selected at distance 3.
            if (gripAreas[i] is Bounds grip)
            {
                Transform bone = boss.RuneBone((int)candidate.Spine);
                Vector3 nearestVisibleScale = bone.TransformPoint(
                    grip.ClosestPoint(bone.InverseTransformPoint(head)));
                selectionDistance = Vector3.Distance(head, nearestVisibleScale);
            }
            // A strictly smaller selection distance is needed to replace the current best, so on a
            // tie the lower anchor index is kept.
            if (selectionDistance >= bestArea ||
                centreDistance > GrabRadius + 5f)
            {
                continue;
            }

            anchor = candidate;
            distance = centreDistance;
            bestArea = selectionDistance;
        }

        return bestArea <= GrabRadius;
    }

    /// <summary>
    /// Does nothing until the boss is ready, then runs the paint pass at most once; any exception
    /// from it is logged as a skip instead of being thrown to the caller.
    /// </summary>
    internal void InitializeScaleArt()
    {
        if (boss == null || !boss.Ready) return;
        if (tintAttempted)
        {
            return;
        }

        // The flag is set before the attempt, so a pass that throws is not tried again.
        tintAttempted = true;
        try
        {
            PaintOriginalScales();
        }
        catch (Exception exception)
        {
            JormungandrDiagnostics.Event(
                "CLIMB_SCALE_SKIP",
                "setup failed=" + exception);
        }
    }

    /// <summary>
    /// Union-find lookup with path halving: each node visited is pointed at its grandparent, which
    /// keeps later lookups short.
    /// </summary>
    private static int Root(int[] parent, int v)
    {
        while (parent[v] != v)
        {
            parent[v] = parent[parent[v]];
            v = parent[v];
        }
        return v;
    }

    /// <summary>
    /// Places b's root under a's root; no rank is kept, so tree depth relies on the path halving in
    /// Root.
    /// </summary>
    private static void Join(int[] parent, int a, int b)
    {
        int rootA = Root(parent, a);
        int rootB = Root(parent, b);
        if (rootA != rootB) parent[rootB] = rootA;
    }

    /// <summary>
    /// Groups the mesh triangles into islands that are connected by shared
    /// indices or by coincident vertex positions.
    /// </summary>
    internal static List<Island> WholeScales(SkinnedMeshRenderer renderer, bool topologyOnly = false)
    {
        Mesh mesh = renderer.sharedMesh;
        int[] indices = mesh.triangles;
        Vector3[] vertices = mesh.vertices;
        // Island world positions come from CPU skinning at the current pose unless topologyOnly is
        // set, in which case raw mesh-space positions are used.
        Vector3[] points = topologyOnly ? vertices : WeightedIslandPositions(renderer, vertices);
        int[] parent = new int[vertices.Length];
        for (int i = 0; i < parent.Length; i++) parent[i] = i;
        // Every triangle joins its three corners, so triangles that share indices fall into one
        // set.
        for (int t = 0; t < indices.Length; t += 3)
        {
            Join(parent, indices[t], indices[t + 1]);
            Join(parent, indices[t], indices[t + 2]);
        }

        // The weld cell is one millionth of the mesh bounds diagonal, at least 1e-7; a 10-unit
        // diagonal gives cells of 1e-5. Split vertices at the same spot (seams, hard edges) then
        // get the same key and are joined, although two points on either side of a rounding
        // boundary stay apart.
        Vector3 size = mesh.bounds.size;
        float grid = Mathf.Max(size.magnitude * 0.000001f, 0.0000001f);
        var sharedPositions = new Dictionary<string, int>();
        for (int v = 0; v < vertices.Length; v++)
        {
            Vector3 p = vertices[v];
            string key = Mathf.RoundToInt(p.x / grid) + ":" +
                Mathf.RoundToInt(p.y / grid) + ":" +
                Mathf.RoundToInt(p.z / grid);
            // The first vertex seen in a cell is remembered, and each later vertex in that cell
            // joins it.
            if (sharedPositions.TryGetValue(key, out int other)) Join(parent, other, v);
            else sharedPositions.Add(key, v);
        }

        var islands = new Dictionary<int, Island>();
        var sumByRoot = new Dictionary<int, Vector3>();
        var countByRoot = new Dictionary<int, int>();
        var worldSumByRoot = new Dictionary<int, Vector3>();
        // Islands are built from triangles only, so vertices used by no triangle never form an
        // island.
        for (int t = 0; t < indices.Length; t += 3)
        {
            int root = Root(parent, indices[t]);
            if (!islands.TryGetValue(root, out Island island))
            {
                island = new Island();
                islands.Add(root, island);
                sumByRoot.Add(root, Vector3.zero);
                countByRoot.Add(root, 0);
                worldSumByRoot.Add(root, Vector3.zero);
            }
            // Triangles and WorldPoints grow in step, one entry per triangle corner, so a shared
            // vertex is counted once per use and the centres are corner-weighted averages.
            for (int k = 0; k < 3; k++)
            {
                int v = indices[t + k];
                island.Triangles.Add(v);
                island.WorldPoints.Add(points[v]);
                sumByRoot[root] += vertices[v];
                worldSumByRoot[root] += points[v];
                countByRoot[root]++;
            }
        }

        foreach (KeyValuePair<int, Island> pair in islands)
        {
            // Center is in mesh space and WorldCenter is in the space of points; Max(1, …) guards
            // the division.
            pair.Value.Center = sumByRoot[pair.Key] / Mathf.Max(1, countByRoot[pair.Key]);
            pair.Value.WorldCenter = worldSumByRoot[pair.Key] / Mathf.Max(1, countByRoot[pair.Key]);
        }
        return new List<Island>(islands.Values);
    }

    /// <summary>
    /// Skins every vertex on the CPU with the bones' current transforms: each skin matrix is the
    /// bone's localToWorld times its bindpose, and the position is the weight-blended sum over the
    /// four influences. Any mismatch in lengths, a null bone, a bad index or weights summing below
    /// 0.99 throws, and callers catch this and log a skip.
    /// </summary>
    private static Vector3[] WeightedIslandPositions(SkinnedMeshRenderer renderer, Vector3[] vertices)
    {
        BoneWeight[] weights = renderer.sharedMesh.boneWeights;
        Matrix4x4[] bindposes = renderer.sharedMesh.bindposes;
        Transform[] bones = renderer.bones;
        if (weights.Length != vertices.Length || bindposes.Length != bones.Length)
        {
            throw new InvalidOperationException("Skin weight / bindpose mismatch");
        }

        Matrix4x4[] skin = new Matrix4x4[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            if (bones[i] == null) throw new InvalidOperationException("Missing skin bone");
            skin[i] = bones[i].localToWorldMatrix * bindposes[i];
        }

        Vector3[] positions = new Vector3[vertices.Length];
        for (int v = 0; v < vertices.Length; v++)
        {
            BoneWeight weight = weights[v];
            positions[v] =
                SkinPoint(skin, vertices[v], weight.boneIndex0, weight.weight0) +
                SkinPoint(skin, vertices[v], weight.boneIndex1, weight.weight1) +
                SkinPoint(skin, vertices[v], weight.boneIndex2, weight.weight2) +
                SkinPoint(skin, vertices[v], weight.boneIndex3, weight.weight3);
            if (weight.weight0 + weight.weight1 + weight.weight2 + weight.weight3 < .99f)
            {
                throw new InvalidOperationException("Incomplete vertex skin weights");
            }
        }
        return positions;
    }

    /// <summary>
    /// A zero weight returns zero before the index is checked, so unused influence slots never
    /// throw.
    /// </summary>
    private static Vector3 SkinPoint(Matrix4x4[] skin, Vector3 vertex, int index, float weight)
    {
        if (weight <= 0f) return Vector3.zero;
        if (index < 0 || index >= skin.Length) throw new InvalidOperationException("Skin index out of range");
        return skin[index].MultiplyPoint3x4(vertex) * weight;
    }

    /// <summary>
    /// Copies the material, sets the given colour on whichever of several common colour property
    /// names the shader has, and swaps the main texture for plain white so the colour shows flat.
    /// It also turns emission off. The caller owns the copy; PaintOriginalScales keeps its copies
    /// in TintRecord.Tints so OnDestroy destroys them.
    /// </summary>
    internal static Material MakeTint(Material original, Color weathered)
    {
        Material tint = new Material(original);
        tint.name = "Jormungandr_WholeDamagedScale_Rust_v31_61";
        foreach (string colorName in new[] { "_Color", "_BaseColor", "_TintColor" })
        {
            if (tint.HasProperty(colorName)) tint.SetColor(colorName, weathered);
        }
        foreach (string textureName in new[] { "_MainTex", "_BaseMap" })
        {
            if (tint.HasProperty(textureName)) tint.SetTexture(textureName, Texture2D.whiteTexture);
        }
        if (tint.HasProperty("_EmissionColor"))
        {
            tint.SetColor("_EmissionColor", Color.black);
        }
        tint.DisableKeyword("_EMISSION");
        return tint;
    }

    /// <summary>
    /// Runs in three stages. First, each climb anchor takes the nearest unused island of its flank
    /// group, which fixes gripAreas and marks those triangles for tint slot 1. Next, all flank and
    /// dorsal islands are scored as rune candidates and up to 28 are picked into rune slots 2 to 7.
    /// Last, each touched renderer gets a mesh copy whose marked triangles move into new submeshes
    /// with tinted materials; combat and weathering setup follow.
    /// </summary>
    private void PaintOriginalScales()
    {
        SkinnedMeshRenderer[] renderers =
            boss.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // Unless exactly 320 skinned renderers are found, nothing is painted and every grip area
        // stays null.
        if (renderers.Length != 320)
        {
            JormungandrDiagnostics.Event(
                "CLIMB_SCALE_SKIP",
                "wrong skinned renderer count=" + renderers.Length);
            return;
        }
        // Maps flank group numbers 1 to 12 to a renderer, matching by renderer or mesh name and a
        // few suffix forms; if several renderers match one group, the last one enumerated wins.
        var groups = new Dictionary<int, SkinnedMeshRenderer>();
        foreach (SkinnedMeshRenderer renderer in renderers)
        {
            if (renderer == null || renderer.sharedMesh == null) continue;
            for (int g = 1; g <= 12; g++)
            {
                string name = "BODY_Flank_Shields_" + g.ToString("D2");
                if (renderer.name == name || renderer.sharedMesh.name == name ||
                    renderer.name.StartsWith(name + "(", StringComparison.Ordinal) ||
                    renderer.name.StartsWith(name + ".", StringComparison.Ordinal) ||
                    renderer.sharedMesh.name.StartsWith(name + " ", StringComparison.Ordinal))
                {
                    groups[g] = renderer;
                    break;
                }
            }
        }

        // editableByRenderer holds vertex indices of climb-scale triangles, and membersByRenderer
        // counts climb scales per renderer. usedIslands is shared by this pass and the rune pass
        // and is then passed on as protected, so no island is used twice.
        int groupsEdited = 0;
        var editableByRenderer = new Dictionary<SkinnedMeshRenderer, HashSet<int>>();
        var islandCache = new Dictionary<SkinnedMeshRenderer, List<Island>>();
        var membersByRenderer = new Dictionary<SkinnedMeshRenderer, int>();
        var usedIslands = new HashSet<Island>();

        // The config value is re-read on every loop test; with climbing disabled, no climb scales
        // are picked, but the rune pass below still runs.
        for (int climbStart = 0;
             Plugin.SimpleClimbEnabled?.Value == true && climbStart < AnchorCount;
             climbStart++)
        {
            int sourceGroup = SourceGroup[climbStart];
            if (!groups.TryGetValue(sourceGroup, out SkinnedMeshRenderer renderer))
            {
                JormungandrDiagnostics.Event(
                    "CLIMB_SCALE_SKIP",
                    "anchor=" + climbStart + " group=" + sourceGroup +
                    " mesh missing or multiple materials");
                continue;
            }
            // Reading triangles and vertices needs CPU access to the mesh, so unreadable meshes
            // are skipped with a log entry.
            if (!renderer.sharedMesh.isReadable)
            {
                JormungandrDiagnostics.Event(
                    "CLIMB_SCALE_SKIP",
                    "anchor=" + climbStart +
                    " requires v32.10 readable jormungandr_head_preview bundle; renderer=" + renderer.name);
                continue;
            }
            // Anchors that share a group, such as anchors 0 and 1 on group 2, reuse the islands
            // computed for the first of them.
            if (!islandCache.TryGetValue(renderer, out List<Island> islands))
            {
                try { islands = WholeScales(renderer); }
                catch (Exception exception)
                {
                    JormungandrDiagnostics.Event(
                        "CLIMB_SCALE_SKIP",
                        "mesh unreadable=" + renderer.name + " reason=" + exception.Message);
                    continue;
                }
                islandCache[renderer] = islands;
            }
            // Fewer than two islands means the mesh is one connected piece, with no single scale
            // that could be split out.
            if (islands.Count < 2)
            {
                JormungandrDiagnostics.Event(
                    "CLIMB_SCALE_SKIP",
                    "no independent scale islands in=" + renderer.name);
                continue;
            }
            // When no start point is found, this anchor gets no grip area and keeps the
            // centre-distance fallback.
            if (!GetStart(At(climbStart), out Vector3 point, out Vector3 outward)) continue;

            Island best = null;
            float bestDistance = float.PositiveInfinity;
            // Picks the unused island whose skinned centre is nearest the anchor's start point, so
            // each anchor gets its own scale.
            foreach (Island candidate in islands)
            {
                if (usedIslands.Contains(candidate)) continue;
                float candidateDistance = (candidate.WorldCenter - point).sqrMagnitude;
                if (candidateDistance < bestDistance)
                {
                    bestDistance = candidateDistance;
                    best = candidate;
                }
            }
            if (best == null)
            {
                JormungandrDiagnostics.Event(
                    "CLIMB_SCALE_SKIP",
                    "anchor=" + climbStart + " no distinct whole scale");
                continue;
            }
            usedIslands.Add(best);
            // The grip box is built from all island points in the rune bone's local space,
            // starting at one point with zero size, so FindNearby can move it back to world space
            // while the body moves.
            Transform runeBone = boss.RuneBone((int)At(climbStart).Spine);
            Bounds grip = new Bounds(
                runeBone.InverseTransformPoint(best.WorldPoints[0]), Vector3.zero);
            foreach (Vector3 visiblePoint in best.WorldPoints)
            {
                grip.Encapsulate(runeBone.InverseTransformPoint(visiblePoint));
            }
            gripAreas[climbStart] = grip;
            Anchor climbAnchor = At(climbStart);

            membersByRenderer[renderer] =
                membersByRenderer.ContainsKey(renderer) ? membersByRenderer[renderer] + 1 : 1;
            if (!editableByRenderer.TryGetValue(renderer, out HashSet<int> editable))
            {
                editable = new HashSet<int>();
                editableByRenderer.Add(renderer, editable);
            }
            // Later membership is tested with each triangle's first vertex index, which works
            // because all corners of an island triangle are in this set.
            foreach (int face in best.Triangles) editable.Add(face);

            JormungandrDiagnostics.Event(
                "CLIMB_SCALE_TINT",
                "anchor=" + climbStart + " spine=" + climbAnchor.Spine +
                " side=" + climbAnchor.Side +
                " renderer=" + renderer.name +
                " islandFaces=" + best.Triangles.Count / 3 +
                " worldCenter=" + best.WorldCenter +
                " anchorDistance=" + Mathf.Sqrt(bestDistance).ToString("F2") +
                " selectionOnly=true");
        }

        // Per renderer, maps a vertex index of a rune plate triangle to the submesh slot (2 to 7)
        // that plate should move into.
        var runeFaces = new Dictionary<
            SkinnedMeshRenderer,
            Dictionary<int, int>>();
        // Candidate plates, each with its nearest spine bone, side and height as fractions of the
        // body radius, upper marking a dorsal mesh, and sector holding the two-digit group number
        // parsed from the name.
        var runeCandidates = new List<
            (
                SkinnedMeshRenderer renderer,
                Island island,
                int bone,
                float side,
                float height,
                bool upper,
                int sector
            )>();
        foreach (SkinnedMeshRenderer renderer in renderers)
        {
            Mesh mesh = renderer == null ? null : renderer.sharedMesh;
            if (mesh == null || renderer.sharedMaterial == null) continue;
            // The renderer name is used when it has a shield prefix, otherwise the mesh name;
            // either must carry a flank or dorsal prefix.
            string runeRendererName = ScaleGroup(renderer.name)
                ? renderer.name
                : mesh.name;
            if (!ScaleGroup(runeRendererName)) continue;
            if (!mesh.isReadable)
            {
                JormungandrDiagnostics.Event(
                    "SCALE_RUNES_SKIP",
                    "renderer=" + runeRendererName + " reason=unreadable");
                continue;
            }
            // The two digits after the prefix give the group, e.g. "BODY_Dorsal_Shields_07" gives
            // 7; names that are too short or not numeric there are skipped.
            int firstNumberIndex = runeRendererName.StartsWith("BODY_Dorsal_Shields_", StringComparison.Ordinal)
                ? "BODY_Dorsal_Shields_".Length
                : "BODY_Flank_Shields_".Length;
            if (runeRendererName.Length < firstNumberIndex + 2 ||
                !int.TryParse(runeRendererName.Substring(firstNumberIndex, 2), out int group))
            {
                continue;
            }

            // Reuses islands from the climb pass when this renderer was split there, otherwise
            // splits it now; split failures are logged and skip only this renderer.
            if (!islandCache.TryGetValue(renderer, out List<Island> islands))
            {
                try { islands = WholeScales(renderer); }
                catch (Exception exception)
                {
                    JormungandrDiagnostics.Event(
                        "SCALE_RUNES_SKIP",
                        "renderer=" + renderer.name + " reason=" + exception.Message);
                    continue;
                }
            }
            bool dorsal = renderer.name.StartsWith("BODY_Dorsal_Shields_", StringComparison.Ordinal) ||
                mesh.name.StartsWith("BODY_Dorsal_Shields_", StringComparison.Ordinal);
            foreach (Island candidate in islands)
            {
                int bone = 0;
                float nearestDistance = float.PositiveInfinity;
                // Finds the nearest of spine points 1 to 80 to the island centre; that bone
                // anchors the side/height frame below.
                for (int i = 1; i <= 80; i++)
                {
                    float distance = (boss.Point(i) - candidate.WorldCenter).sqrMagnitude;
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        bone = i;
                    }
                }
                // Offsets from the spine point are projected onto the directions from RuneSurface
                // at parameters 0 and 90 and divided by the distance to those surface points (at
                // least 1). For example, 3 units along right on a radius of 6 gives side 0.5.
                Vector3 center = boss.Point(bone);
                Vector3 upPoint = boss.RuneSurface(bone, 0f, out Vector3 up);
                Vector3 rightPoint = boss.RuneSurface(bone, 90f, out Vector3 right);
                Vector3 toPlate = candidate.WorldCenter - center;
                float height = Vector3.Dot(toPlate, up) /
                    Mathf.Max(1f, Vector3.Distance(upPoint, center));
                float side = Vector3.Dot(toPlate, right) /
                    Mathf.Max(1f, Vector3.Distance(rightPoint, center));
                // Plates within 0.045 of the centre line have no clear side and are left out.
                if (Mathf.Abs(side) <= .045f)
                {
                    continue;
                }
                runeCandidates.Add((
                    renderer,
                    candidate,
                    bone,
                    side,
                    height,
                    dorsal,
                    group));
            }
        }
        int plateCertificationDorsal = runeCandidates.FindAll(candidate => candidate.upper).Count;
        int plateCertificationFlank = runeCandidates.Count - plateCertificationDorsal;
        bool ScaleGroup(string name) =>
            name.StartsWith("BODY_Flank_Shields_", StringComparison.Ordinal) ||
            name.StartsWith("BODY_Dorsal_Shields_", StringComparison.Ordinal);
        JormungandrDiagnostics.Event(
            "SCALE_RUNE_CANDIDATES",
            "flank=" + plateCertificationFlank + " dorsal=" + plateCertificationDorsal);

        // Up to two rows times seven stations times two sides gives at most 28 rune plates.
        int plateRunes = 0;
        // Side values for the three rune rows; row 0 is filled from flank plates, rows 1 and 2
        // from dorsal plates.
        float[] scaleRows = { 82f, 55f, 28f };
        int[] sectors = { 1, 3, 5, 6, 8, 10, 12 };
        for (int longitudinalRow = 0; longitudinalRow < 2; longitudinalRow++)
        {
            for (int station = 0; station < sectors.Length; station++)
            {
                for (int visibleSide = -1; visibleSide <= 1; visibleSide += 2)
                {
                    // In the first longitudinal row, the row number cycles with station and side,
                    // e.g. station 0 gives row 0 on the left and row 1 on the right, and station 1
                    // gives row 1 and row 2; the second longitudinal row always uses row 0.
                    int row = longitudinalRow == 0
                        ? (station + (visibleSide > 0 ? 1 : 0)) % 3
                        : 0;
                    float side = scaleRows[row] * visibleSide;
                    List<(
                        SkinnedMeshRenderer renderer,
                        Island island,
                        int bone,
                        float side,
                        float height,
                        bool upper,
                        int sector)> stationCandidates = runeCandidates.FindAll(candidate =>
                        candidate.sector == sectors[station] &&
                        candidate.upper == (row > 0) &&
                        candidate.side * visibleSide > .045f &&
                        !usedIslands.Contains(candidate.island));
                    if (stationCandidates.Count == 0) continue;
                    // Keep each row close to its intended height instead of letting
                    // every lateral station choose the same high face first.
                    stationCandidates.Sort((left, right) => left.height.CompareTo(right.height));
                    // After sorting by height, this fraction picks the entry; for example, 10
                    // row-2 candidates give index round(9 × 0.66) = 6.
                    float heightFraction = row == 0 ? .50f : row == 1 ? .22f : .66f;
                    var candidate = stationCandidates[Mathf.RoundToInt(
                        (stationCandidates.Count - 1) * heightFraction)];
                    // The rune frame looks along the spine tangent flattened against the surface
                    // direction at that side; if they are nearly parallel, the station is skipped
                    // before the island is reserved, so the island stays free.
                    boss.RuneSurface(candidate.bone, side, out Vector3 top);
                    Vector3 across = Vector3.ProjectOnPlane(
                        boss.Tangent(candidate.bone), top);
                    if (across.sqrMagnitude < .0001f) continue;
                    Quaternion rotation = Quaternion.LookRotation(across, top);
                    usedIslands.Add(candidate.island);
                    // Gives rune 1 to 3 from station, station/3, side and row; station 4 on the
                    // right in row 0 gives (4 + 1 + 2 + 0) % 3 = 1, so rune 2.
                    JormRune outwardRune = (JormRune)(
                        1 + (station + station / 3 +
                            (visibleSide > 0 ? 2 : 0) +
                            longitudinalRow) % 3);
                    if (!runeFaces.TryGetValue(candidate.renderer, out Dictionary<int, int> faces)) runeFaces.Add(candidate.renderer, faces = new Dictionary<int, int>());
                    int canonicalBank = JormungandrRuneSurfaces.FittedRuneBank(candidate.bone, side);
                    // The slot is 2 + (rune - 1) × 2 + bank, so runes 1 to 3 with bank 0 or 1 fill
                    // slots 2 to 7, matching the eight-entry editedFaces array below.
                    int fittedSubmesh = 2 + ((int)outwardRune - 1) * 2 + canonicalBank;
                    foreach (int face in candidate.island.Triangles) faces[face] = fittedSubmesh;

                    // Island points are rotated into the rune frame around the island centre to
                    // get a tight box in that frame; its centre is mapped back to world space, and
                    // the size is padded before being passed to the boss.
                    Quaternion inverseRotation = Quaternion.Inverse(rotation);
                    Vector3 pivot = candidate.island.WorldCenter;
                    var localBounds = new Bounds(
                        inverseRotation * (candidate.island.WorldPoints[0] - pivot),
                        Vector3.zero);
                    foreach (Vector3 point in candidate.island.WorldPoints)
                    {
                        localBounds.Encapsulate(inverseRotation * (point - pivot));
                    }
                    Vector3 localCenter = localBounds.center;
                    Vector3 worldCenter = pivot + rotation * localCenter;
                    Vector3 fittedSize = localBounds.size +
                        new Vector3(.08f, .22f, .08f);
                    boss.AddScaleRune(
                        candidate.bone,
                        side,
                        outwardRune,
                        worldCenter,
                        rotation,
                        fittedSize,
                        candidate.renderer,
                        candidate.island.WorldPoints);
                    JormungandrDiagnostics.Event(
                        "SCALE_RUNE_POSITION",
                        "spine=" + candidate.bone +
                        " row=" + row +
                        " side=" + visibleSide +
                        " rune=" + outwardRune +
                        " source=" + candidate.renderer.name +
                        " height=" + candidate.height.ToString("F2"));
                    // Adds renderers that have only rune plates to the edit loop, so their rune
                    // slots are still split out.
                    if (!editableByRenderer.ContainsKey(candidate.renderer))
                    {
                        editableByRenderer.Add(
                            candidate.renderer, new HashSet<int>());
                    }
                    plateRunes++;
                }
            }
        }

        JormungandrDiagnostics.Event(
            "SCALE_RUNES",
            "originalScales=" + plateRunes + " rows=3");

        // For each touched renderer, a copy of the mesh keeps each original submesh, minus any
        // climb or rune triangles, and then gains one new submesh per non-empty slot. The copy and
        // its materials replace the originals on the renderer and are recorded for OnDestroy.
        foreach (KeyValuePair<SkinnedMeshRenderer, HashSet<int>> item in editableByRenderer)
        {
            SkinnedMeshRenderer renderer = item.Key;
            Mesh original = renderer.sharedMesh;
            Material[] originals = renderer.sharedMaterials;
            if (originals.Length == 0 || originals[0] == null) continue;
            // Slot 0 means the triangle stays in its original submesh, so index 0 is never filled;
            // slot 1 holds climb scales and slots 2 to 7 hold rune plates.
            var editedFaces =
                new List<int>[8];
            for (int face = 1;
                 face < editedFaces.Length;
                 face++)
            {
                editedFaces[face] = new List<int>();
            }
            runeFaces.TryGetValue(renderer, out Dictionary<int, int> fittedFaces);
            Mesh modified = Instantiate(original);
            modified.name = original.name + "_IndividualDamagedScales_v31_61";
            var materials = new List<Material>();
            for (int submesh = 0; submesh < original.subMeshCount; submesh++)
            {
                var retained = new List<int>();
                int[] triangles = original.GetTriangles(submesh);
                for (int t = 0; t < triangles.Length; t += 3)
                {
                    // Climb membership is checked before the rune map, and only the first vertex
                    // of each triangle is looked up.
                    int target = item.Value.Contains(triangles[t]) ? 1 :
                        fittedFaces != null && fittedFaces.TryGetValue(
                            triangles[t], out int rune) ? rune : 0;
                    List<int> triangle = target == 0 ? retained : editedFaces[target];
                    triangle.Add(triangles[t]);
                    triangle.Add(triangles[t + 1]);
                    triangle.Add(triangles[t + 2]);
                }
                modified.SetTriangles(retained, submesh);
                // Each kept submesh keeps its material by index; if the mesh has more submeshes
                // than materials, the last material is reused.
                materials.Add(originals[Mathf.Min(submesh, originals.Length - 1)]);
            }

            // Slot 1 uses entry 1, and rune slots use entry 2 + (slot - 2) / 2, so slots 2-3, 4-5
            // and 6-7 share a colour per rune.
            Color[] scaleColors =
            {
                Color.white,
                new Color(.58f, .48f, .24f),
                new Color(.39f, .31f, .30f),
                new Color(.29f, .37f, .41f),
                new Color(.31f, .38f, .32f)
            };
            var runeMaterials = new List<Material>();
            for (int editedRune = 1; editedRune < editedFaces.Length; editedRune++)
            {
                if (editedFaces[editedRune].Count == 0) continue;
                Material tint = MakeTint(
                    originals[0],
                    scaleColors[editedRune == 1 ? 1 :
                        2 + (editedRune - 2) / 2]);
                // Each new submesh is appended at the end, and its material is appended in the
                // same order, so submesh and material indices stay aligned.
                modified.subMeshCount += 1;
                modified.SetTriangles(
                    editedFaces[editedRune],
                    modified.subMeshCount - 1);
                // Rune slots turn emission back on and register their submesh with the boss,
                // undoing the slot formula: slot 5 gives rune 1 + 3/2 = 2 and bank 3 % 2 = 1.
                if (editedRune >= 2)
                {
                    if (tint.HasProperty("_EmissionColor"))
                    {
                        tint.EnableKeyword("_EMISSION");
                    }
                    boss.BindScaleRuneMaterial(
                        renderer,
                        (JormRune)(1 + (editedRune - 2) / 2),
                        (editedRune - 2) % 2,
                        modified.subMeshCount - 1);
                }
                materials.Add(tint);
                runeMaterials.Add(tint);
            }
            renderer.sharedMesh = modified;
            renderer.sharedMaterials = materials.ToArray();
            tinted.Add(new TintRecord
            {
                Renderer = renderer,
                Original = original,
                OriginalMaterials = originals,
                Modified = modified,
                Tints = runeMaterials.ToArray()
            });
            // Renderers that carry only rune plates count zero climb scales here.
            membersByRenderer.TryGetValue(renderer, out int members);
            groupsEdited += members;
            JormungandrDiagnostics.Event(
                "CLIMB_SCALE_APPLIED",
                "renderer=" + renderer.name + " wholeScales=" + members +
                " mode=original-skinned-submesh faces=" + editedFaces[1].Count / 3);
        }

        // Combat and weathering setup run in their own try, so a failure there leaves the tinted
        // meshes already applied in place.
        try
        {
            PrepareCombatScales(runeCandidates, usedIslands);
        }
        catch (Exception exception)
        {
            JormungandrDiagnostics.LogException("COMBAT_SCALE_SETUP", exception);
        }

        JormungandrDiagnostics.Event(
            "CLIMB_SCALES",
            "whole scales=" + groupsEdited + "/14 editedRenderers=" +
            tinted.Count + " overlays=0 additionalColliders=0 " +
            "textLabels=0 mode=original-skinned-submesh");
    }

    /// <summary>
    /// Adds the blend-shape scales that animate in combat. reserved starts with every island
    /// already used for climbing or runes, and owned maps each renderer to the mesh copy that blend
    /// shapes may be added to.
    /// </summary>
    private void PrepareCombatScales(
        List<(
            SkinnedMeshRenderer renderer,
            Island island,
            int bone,
            float side,
            float height,
            bool upper,
            int sector
        )> source,
        HashSet<Island> protectedScales)
    {
        var reserved = new HashSet<Island>(protectedScales);
        var owned = new Dictionary<SkinnedMeshRenderer, Mesh>();
        // Targets a surface point at a fixed side fraction near the target bone. It takes the
        // nearest candidate on that side with height at least 0.12, within searchRadius bones and
        // not yet reserved, and accepts it only within 20 units (400 squared).
        void AddNearest(int targetBone, int side, int stage, int searchRadius)
        {
            if (!boss.Surface(
                    targetBone,
                    side * (stage < 0 ? .63f : .72f),
                    out Vector3 target,
                    out _))
            {
                return;
            }
            int bestIndex = -1;
            float bestDistance = float.PositiveInfinity;
            for (int index = 0; index < source.Count; index++)
            {
                var candidate = source[index];
                if (candidate.side * side < .1f || candidate.height < .12f ||
                    Math.Abs(candidate.bone - targetBone) > searchRadius ||
                    reserved.Contains(candidate.island))
                {
                    continue;
                }
                float distance = (candidate.island.WorldCenter - target).sqrMagnitude;
                if (distance >= bestDistance) continue;
                bestIndex = index;
                bestDistance = distance;
            }
            if (bestIndex < 0 || bestDistance > 400f) return;

            var scale = source[bestIndex];
            reserved.Add(scale.island);
            // A renderer not yet in owned gets its own mesh copy and a TintRecord with no tint
            // materials, so OnDestroy restores and destroys it the same way.
            if (!owned.TryGetValue(scale.renderer, out Mesh mesh))
            {
                Mesh original = scale.renderer.sharedMesh;
                mesh = Instantiate(original);
                mesh.name = original.name + "_CombatScales";
                scale.renderer.sharedMesh = mesh;
                Material[] originals = scale.renderer.sharedMaterials;
                tinted.Add(new TintRecord
                {
                    Renderer = scale.renderer,
                    Original = original,
                    OriginalMaterials = originals,
                    Modified = mesh,
                    Tints = Array.Empty<Material>()
                });
                owned.Add(scale.renderer, mesh);
            }

            Transform[] bones = scale.renderer.bones;
            Matrix4x4[] bindposes = mesh.bindposes;
            BoneWeight[] weights = mesh.boneWeights;
            var skin = new Matrix4x4[bones.Length];
            for (int index = 0; index < bones.Length; index++)
            {
                skin[index] = bones[index].localToWorldMatrix * bindposes[index];
            }
            // Here normal holds the spine direction at the bone, and tangent the direction from
            // the spine point out to the plate, perpendicular to it.
            Vector3 normal = boss.Tangent(scale.bone).normalized;
            Vector3 pivot = scale.island.WorldCenter;
            Vector3 tangent = Vector3.ProjectOnPlane(
                pivot - boss.Point(scale.bone), normal).normalized;
            // Scissor scales (stage -1) turn 18 degrees about the spine axis; wound scales turn
            // 14, 17 or 20 degrees for stages 0 to 2, mirrored by side.
            var tilt = Quaternion.AngleAxis(
                side * (stage < 0 ? 18f : 14f + stage * 3f), normal);
            // Scissor scales lift 1.05 outward; wound scales move 0.15 outward plus a slide along
            // the spine, backward up to bone 43 and forward after it. For example, stage 2 at bone
            // 45 slides 0.95 × 2 = 1.9.
            Vector3 shift =
                tangent * (stage < 0 ? 1.05f : .15f) +
                normal * (stage < 0
                    ? 0f
                    : (scale.bone <= 43 ? -.95f : .95f) * (1f + stage * .5f));
            // Blend-shape deltas are zero except on island vertices, each set once: the world
            // displacement from turning around the pivot plus the shift, mapped into mesh space
            // with the inverse of the dominant bone's skin matrix (translation ignored).
            var targetPoints = new Vector3[mesh.vertexCount];
            var visited = new HashSet<int>();
            for (int i = 0; i < scale.island.Triangles.Count; i++)
            {
                int vertex = scale.island.Triangles[i];
                if (!visited.Add(vertex)) continue;
                // WorldPoints runs in step with Triangles, so index i gives the skinned position
                // of that same corner.
                Vector3 world = scale.island.WorldPoints[i] - pivot;
                BoneWeight weight = weights[vertex];
                int dominant = weight.boneIndex0;
                targetPoints[vertex] = skin[dominant].inverse.MultiplyVector(
                    tilt * world - world + shift);
            }
            string name = "Jorm_Combat_" + side + "_" + stage + "_" +
                targetBone + "_" + combatScales.Count;
            // The new shape's index equals the count before adding, and its single frame at weight
            // 100 makes weights 0 to 100 blend linearly.
            int weightedShape = mesh.blendShapeCount;
            mesh.AddBlendShapeFrame(name, 100f, targetPoints, null, null);
            var record = new CombatScale
            {
                Renderer = scale.renderer,
                Shape = weightedShape,
                Bone = scale.bone,
                Side = side,
                WoundBand = stage
            };
            // Only scissor scales get a bronze edge line; SetScissorArt skips records whose Edge
            // stays null.
            if (stage < 0) AddCombatScaleEdge(record, scale.island, pivot, tangent, normal, tilt, shift);
            combatScales.Add(record);
        }

        // owned is filled from every earlier TintRecord before any scale is added, so renderers
        // already copied by the tint pass get their blend shapes on that copy, and each renderer
        // ends up with a single record.
        foreach (TintRecord record in tinted)
        {
            owned[record.Renderer] = record.Modified;
        }

        // Per side, each wound stage uses two targets (bones 43/45 for stage 0, 39/41 for stage 1,
        // 48/50 for stage 2), followed by scissor scales at bones 27, 32, … 57. That gives up to
        // 13 scales per side.
        foreach (int side in new[] { -1, 1 })
        {
            for (int stage = 0; stage <= 2; stage++)
            {
                int colouredBone;
                switch (stage)
                {
                    case 1:
                        colouredBone = 39;
                        break;
                    case 0:
                        colouredBone = 43;
                        break;
                    default:
                        colouredBone = 48;
                        break;
                }
                int anchor = colouredBone;
                AddNearest(anchor, side, stage, 8);
                AddNearest(anchor + 2, side, stage, 8);
            }
            for (int anchor = 27; anchor <= 58; anchor += 5)
            {
                AddNearest(anchor, side, -1, 5);
            }
        }
        JormungandrDiagnostics.Event("COMBAT_SCALE_SETUP", "sourceScales=" + combatScales.Count + " collidersAdded=0");
        try
        {
            // Weathering receives reserved with the combat picks added, so scars never land on
            // climb, rune or combat scales.
            PaintWeatheredScales(source, reserved, owned);
        }
        catch (Exception exception)
        {
            JormungandrDiagnostics.LogException("SCALE_WEATHERING", exception);
        }
    }

    /// <summary>
    /// Picks at most one plate per sector and side, chips a corner on some of them, and adds per
    /// renderer a skinned overlay mesh with scar triangles (submesh 0) and lighter edge triangles
    /// (submesh 1). The overlay uses the renderer's bones and bindposes so it moves with the body.
    /// Nothing is done if the Standard shader cannot be found.
    /// </summary>
    private void PaintWeatheredScales(
        List<(
            SkinnedMeshRenderer renderer,
            Island island,
            int bone,
            float side,
            float height,
            bool upper,
            int sector
        )> source,
        HashSet<Island> reserved,
        Dictionary<SkinnedMeshRenderer, Mesh> owned)
    {
        Shader shader = Shader.Find("Standard");
        if (shader == null) return;
        weatherMaterials = new[] {
            new Material(shader) { name = "Jorm Deep Scale Scars", color = new Color(.063f, .084f, .078f) },
            new Material(shader) { name = "Jorm Worn Scale Edges", color = new Color(.23f, .24f, .188f) }
        };
        foreach (Material material in weatherMaterials)
        {
            material.SetFloat("_Glossiness", .19f);
        }

        var byRenderer = new Dictionary<SkinnedMeshRenderer, List<(Island island, int face, bool corner, int seed)>>();
        int plateCount = 0;
        int cornerCount = 0;
        // The seed runs 0 to 27 over the sector/side pairs; for example, sector 3 on the right
        // gives seed 7, target bone 23, a flank preference (7 % 5 = 2) and a chipped corner.
        for (int sector = 0; sector <= 13; sector++)
        {
            foreach (int side in new[] { -1, 1 })
            {
                int seed = sector * 2 + (side > 0 ? 1 : 0);
                int targetBone = 7 + sector * 5 + (side > 0 ? 1 : -1);
                bool dorsal = seed % 5 < 2;
                var options = source.FindAll(item =>
                    item.sector == sector &&
                    item.side * side > .08f && item.height > -.12f &&
                    !reserved.Contains(item.island));
                options.Sort((left, right) =>
                    Ang(left.bone, left.height, left.upper).CompareTo(Ang(right.bone, right.height, right.upper)));
                // Lower scores sort first: bone distance from the target, plus 6 for the wrong
                // mesh kind, plus four times the gap from the preferred height (0.78 dorsal, 0.36
                // flank).
                float Ang(int bone, float height, bool upper) =>
                    Mathf.Abs(bone - targetBone) + (upper == dorsal ? 0 : 6) +
                    Mathf.Abs(height - (dorsal ? .78f : .36f)) * 4f;
                // The best-ranked plate with a usable outward face wins, and the loop stops after
                // one plate.
                foreach (var candidate in options)
                {
                    Vector3 normal = boss.Tangent(candidate.bone).normalized;
                    Vector3 radial = Vector3.ProjectOnPlane(
                        candidate.island.WorldCenter - boss.Point(candidate.bone), normal).normalized;
                    int face = FindWeatherFace(candidate.island, radial);
                    if (face < 0) continue;
                    if (!byRenderer.TryGetValue(candidate.renderer, out List<(Island, int, bool, int)> edits))
                    {
                        byRenderer.Add(candidate.renderer, edits = new List<(Island, int, bool, int)>());
                    }
                    // Seeds 2, 7, 12, 17, 22 and 27 get a chipped corner.
                    bool corner = seed % 5 == 2;
                    edits.Add((candidate.island, face, corner, seed));
                    reserved.Add(candidate.island);
                    plateCount++;
                    if (corner) cornerCount++;
                    break;
                }
            }
        }

        // Vertex positions are read from the renderer's current mesh, which may already be a copy,
        // and chipping edits that array before it is written back to the owned copy or to a fresh
        // clone.
        foreach (KeyValuePair<SkinnedMeshRenderer, List<(Island island, int face, bool corner, int seed)>> pair in byRenderer)
        {
            SkinnedMeshRenderer renderer = pair.Key;
            Mesh original = renderer.sharedMesh;
            Vector3[] positions = original.vertices;
            BoneWeight[] weights = original.boneWeights;
            bool changed = false;
            foreach (var edit in pair.Value)
            {
                if (edit.corner)
                {
                    ChipScaleCorner(edit.island, edit.face, positions);
                    changed = true;
                }
            }
            if (changed)
            {
                if (!owned.TryGetValue(renderer, out Mesh mesh))
                {
                    mesh = Instantiate(original);
                    mesh.name = original.name + "_Weathered";
                    renderer.sharedMesh = mesh;
                    tinted.Add(new TintRecord
                    {
                        Renderer = renderer,
                        Original = original,
                        OriginalMaterials = renderer.sharedMaterials,
                        Modified = mesh,
                        Tints = Array.Empty<Material>()
                    });
                }
                mesh.vertices = positions;
            }
            // Marks are small triangles placed in the chosen face's barycentric frame, where uv.x
            // weights v1 and uv.y weights v2. They are lifted along the face normal by 0.22% of
            // the longer edge (edges 1.35 times more) so they sit above the face, and each gets
            // skin weights blended from the three corners.
            var vertices = new List<Vector3>();
            var skin = new List<BoneWeight>();
            var triangles = new List<int>();
            var edges = new List<int>();
            foreach (var edit in pair.Value)
            {
                int v0 = edit.island.Triangles[edit.face];
                int v1 = edit.island.Triangles[edit.face + 1];
                int v2 = edit.island.Triangles[edit.face + 2];
                Vector3 normal = Vector3.Cross(
                    positions[v1] - positions[v0], positions[v2] - positions[v0]).normalized;
                float offset = Mathf.Max(
                    Vector3.Distance(positions[v0], positions[v1]),
                    Vector3.Distance(positions[v0], positions[v2])) * .0022f;
                void AddMark(List<int> indices, Vector2 a, Vector2 b, Vector2 c)
                {
                    void AddVertex(Vector2 uv)
                    {
                        float s = 1f - uv.x - uv.y;
                        indices.Add(vertices.Count);
                        vertices.Add(positions[v0] * s + positions[v1] * uv.x + positions[v2] * uv.y +
                            normal * (indices == edges ? offset * 1.35f : offset));
                        skin.Add(InterpolateSkin(weights[v0], weights[v1], weights[v2], s, uv.x, uv.y));
                    }
                    var e1 = b - a; var e2 = c - a;
                    // A negative signed area in the uv frame swaps b and c, so every mark keeps
                    // the same winding relative to its face.
                    if (e1.x * e2.y - e1.y * e2.x < 0f) { Vector2 swap = c; c = b; b = swap; }
                    AddVertex(a); AddVertex(b); AddVertex(c);
                }
                // Seeds with remainder 1 mod 3 swap the uv axes, mirroring the marks across the
                // face's diagonal.
                bool flipped = edit.seed % 3 == 1;
                if (edit.corner)
                {
                    AddMark(edges, new Vector2(.66f, .10f), new Vector2(.81f, .08f), new Vector2(.72f, .19f));
                }
                // Seeds divisible by 4 get three scratches, others two. Each scratch is two scar
                // triangles on either side of a gap, plus one lighter edge triangle, shifted 0.081
                // in uv per scratch.
                int marks = edit.seed % 4 == 0 ? 3 : 2;
                for (int mark = 0; mark < marks; mark++)
                {
                    float row = .081f * mark;
                    Vector2 a = new Vector2(.17f + row, .20f + row * .25f);
                    Vector2 b = new Vector2(.32f + row, .24f - row * .57f);
                    Vector2 c = new Vector2(.59f + row * .10f, .16f + row * .33f);
                    if (edit.corner && mark == 0) c = new Vector2(.76f, .12f);
                    if (flipped) { a = new Vector2(a.y, a.x); b = new Vector2(b.y, b.x); c = new Vector2(c.y, c.x); }
                    float gap = edit.corner && mark == 0 ? .025f : .010f + .003f * mark;
                    Vector2 split = flipped ? Vector2.right : Vector2.up;
                    AddMark(triangles, a, b + split * gap, c);
                    AddMark(triangles, a, c, b - split * gap);
                    AddMark(edges, a + split * gap, b + split * gap * 2f, c);
                }
            }
            if (vertices.Count == 0) continue;
            // Keeping the original bindposes lets the overlay's bone weights use the same bone
            // indices as the renderer it copies.
            var mesh2 = new Mesh { name = "Jorm Skinned Scale Scars", bindposes = original.bindposes };
            mesh2.SetVertices(vertices);
            mesh2.boneWeights = skin.ToArray();
            mesh2.subMeshCount = 2;
            mesh2.SetTriangles(triangles, 0);
            mesh2.SetTriangles(edges, 1);
            mesh2.RecalculateNormals();
            weatherMeshes.Add(mesh2);

            // The overlay is a child of the source renderer and copies its layer, enabled state,
            // quality, bones and bounds, so it culls and deforms with it; shadows are off.
            var overlay = new GameObject("Jorm Scale Wear").AddComponent<SkinnedMeshRenderer>();
            overlay.transform.SetParent(renderer.transform, false);
            overlay.sharedMesh = mesh2;
            overlay.sharedMaterials = weatherMaterials;
            overlay.gameObject.layer = renderer.gameObject.layer;
            overlay.enabled = renderer.enabled;
            overlay.quality = renderer.quality;
            overlay.rootBone = renderer.rootBone;
            overlay.bones = renderer.bones;
            overlay.localBounds = renderer.localBounds;
            overlay.updateWhenOffscreen = renderer.updateWhenOffscreen;
            overlay.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        JormungandrDiagnostics.Event("SCALE_WEATHERING", "plates=" + plateCount + " chippedCorners=" + cornerCount + " meshes=" + byRenderer.Count);
    }

    /// <summary>
    /// Returns the offset in WorldPoints of the first corner of the best outward face, or -1. A
    /// face must face the radial direction by a cosine of at least 0.42 and have its centroid
    /// outward of the island centre. The best face has the largest cross-product length times
    /// facing, above 0.1; for example, length 0.5 at cosine 0.8 scores 0.4.
    /// </summary>
    private static int FindWeatherFace(Island plate, Vector3 radial)
    {
        int best = -1; float bestArea = .1f;
        for (int f = 0; f < plate.WorldPoints.Count; f += 3)
        {
            Vector3 a = plate.WorldPoints[f], b = plate.WorldPoints[f + 1], c = plate.WorldPoints[f + 2];
            Vector3 normal = Vector3.Cross(b - a, c - a);
            float outward = Vector3.Dot(normal.normalized, radial);
            if (outward < .42f) continue;
            if (Vector3.Dot(((a + b + c) / 3f) - plate.WorldCenter, radial) < 0f) continue;
            float area = normal.magnitude * outward;
            if (area <= bestArea) continue;
            best = f; bestArea = area;
        }
        return best;
    }

    private static void ChipScaleCorner(Island plate, int face, Vector3[] positions)
    {
        // Move the face corner farthest from the plate's centre toward that centre.
        Vector3 corner = positions[plate.Triangles[face]];
        for (int i = face + 1; i <= face + 2; i++)
        {
            Vector3 candidate = positions[plate.Triangles[i]];
            if ((candidate - plate.Center).sqrMagnitude > (corner - plate.Center).sqrMagnitude)
            {
                corner = candidate;
            }
        }

        // The corner moves 19% of the way to the centre; a corner 2 units out ends 1.62 units out.
        Vector3 inner = Vector3.Lerp(corner, plate.Center, .19f);
        // The threshold is one ten-thousandth of the corner distance (squared here), so split
        // copies of the corner vertex move with it and the plate stays closed.
        float threshold = Mathf.Max((corner - plate.Center).sqrMagnitude * 0.00000001f, .0000000000001f);
        foreach (int vertex in plate.Triangles)
        {
            if ((positions[vertex] - corner).sqrMagnitude <= threshold)
            {
                positions[vertex] = inner;
            }
        }
    }

    /// <summary>
    /// Sums each bone's weight across the three corners, scaled by the barycentric amounts, keeps
    /// the four largest and renormalises them; for example, bone 3 at 0.5 + 0.2 and bone 5 at 0.3
    /// give weights 0.7 and 0.3. Missing entries become bone 0 with weight 0.
    /// </summary>
    private static BoneWeight InterpolateSkin(BoneWeight a, BoneWeight b, BoneWeight c, float wa, float wb, float wc)
    {
        var combined = new Dictionary<int, float>();
        Add(a, wa); Add(b, wb); Add(c, wc);
        var sorted = new List<KeyValuePair<int, float>>(combined);
        sorted.Sort((left, right) => right.Value.CompareTo(left.Value));
        KeyValuePair<int, float> Entry(int index) => index < sorted.Count ? sorted[index] : default;
        void Add(BoneWeight value, float amount)
        {
            AddBone(value.boneIndex0, value.weight0 * amount);
            AddBone(value.boneIndex1, value.weight1 * amount);
            AddBone(value.boneIndex2, value.weight2 * amount);
            AddBone(value.boneIndex3, value.weight3 * amount);
        }
        void AddBone(int index, float value)
        {
            if (value <= 0f) return;
            combined.TryGetValue(index, out float old);
            combined[index] = old + value;
        }
        float total = 0f;
        for (int i = 0; i < Mathf.Min(4, sorted.Count); i++) total += sorted[i].Value;
        return new BoneWeight
        {
            boneIndex0 = Entry(0).Key,
            weight0 = Entry(0).Value / total,
            boneIndex1 = Entry(1).Key,
            weight1 = Entry(1).Value / total,
            boneIndex2 = Entry(2).Key,
            weight2 = Entry(2).Value / total,
            boneIndex3 = Entry(3).Key,
            weight3 = Entry(3).Value / total
        };
    }

    /// <summary>
    /// Shape is the blend-shape index on Renderer, Bone the spine bone, and Side ±1. WoundBand is
    /// the stage 0 to 2 for wound scales or -1 for scissor scales. The Edge fields hold the line
    /// endpoints in EdgeBone local space, at rest and raised.
    /// </summary>
    private sealed class CombatScale
    {
        internal SkinnedMeshRenderer Renderer;
        internal int Shape, Bone, Side, WoundBand;
        internal LineRenderer Edge;
        internal Transform EdgeBone;
        internal Vector3 EdgeA, EdgeB, RaisedA, RaisedB;
    }

    /// <summary>
    /// Finds the island points no more than 0.15 behind the pivot along normal that lie furthest
    /// apart along tangent. If they are at least 0.35 apart, it stores their rest and raised
    /// positions (the same tilt and shift as the blend shape) lifted 0.12 along normal, in
    /// rune-bone local space. The line starts disabled; SetScissorArt turns it on and moves it.
    /// </summary>
    private void AddCombatScaleEdge(
        CombatScale scale,
        Island island,
        Vector3 pivot,
        Vector3 normal,
        Vector3 tangent,
        Quaternion tilt,
        Vector3 shift)
    {
        if (combatEdgeMaterial == null)
        {
            // The material is made once and shared by all edge lines; if neither shader exists, no
            // edges are made.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null) return;
            combatEdgeMaterial = new Material(shader) { name = "Jorm_BronzeScaleEdge" };
        }
        Vector3 minPoint = pivot, maxPoint = pivot;
        float minAlong = float.PositiveInfinity, maxAlong = float.NegativeInfinity;
        foreach (Vector3 point in island.WorldPoints)
        {
            Vector3 offset = point - pivot;
            if (Vector3.Dot(offset, normal) < -.15f) continue;
            float along = Vector3.Dot(offset, tangent);
            if (along < minAlong) { minAlong = along; minPoint = point; }
            if (along > maxAlong) { maxAlong = along; maxPoint = point; }
        }
        if (Vector3.Distance(minPoint, maxPoint) < .35f) return;
        scale.EdgeBone = boss.RuneBone(scale.Bone);
        scale.EdgeA = scale.EdgeBone.InverseTransformPoint(minPoint + normal * .12f);
        scale.EdgeB = scale.EdgeBone.InverseTransformPoint(maxPoint + normal * .12f);
        scale.RaisedA = scale.EdgeBone.InverseTransformPoint(pivot +
            tilt * (minPoint - pivot) + shift + normal * .12f);
        scale.RaisedB = scale.EdgeBone.InverseTransformPoint(pivot +
            tilt * (maxPoint - pivot) + shift + normal * .12f);
        LineRenderer edge = new GameObject("Jorm_ScaleEdge").AddComponent<LineRenderer>();
        edge.transform.SetParent(transform, false);
        edge.sharedMaterial = combatEdgeMaterial;
        edge.positionCount = 2;
        edge.useWorldSpace = true;
        edge.startWidth = .20f;
        edge.endWidth = .13f;
        edge.startColor = edge.endColor = new Color(.81f, .53f, .26f, .85f);
        edge.enabled = false;
        scale.Edge = edge;
    }

    /// <summary>
    /// The scope from JormUiScale.Begin wraps the drawing and is disposed afterwards, even if
    /// drawing throws.
    /// </summary>
    private void OnGUI()
    {
        using (JormUiScale.Scope uiScale = JormUiScale.Begin())
        {
            DrawScaledGui();
        }
    }

    /// <summary>
    /// Shows the climb prompt only while climbing is enabled, shortcuts are allowed and FindNearby
    /// accepts an anchor for the local player. This check runs on every GUI event. The duration
    /// shows the configured seconds, 10 by default, formatted with at most one decimal (7.5 stays
    /// "7.5", 10 shows "10").
    /// </summary>
    private void DrawScaledGui()
    {
        if (boss == null || !boss.Ready ||
            boss.SpawnEmergenceActive ||
            Plugin.SimpleClimbEnabled == null || !Plugin.SimpleClimbEnabled.Value ||
            !LocalShortcutGuard.CanUseShortcuts() || Player.m_localPlayer == null ||
            !FindNearby(Player.m_localPlayer, out _, out _))
        {
            return;
        }
        var label = new Rect(JormUiScale.Width / 2f - 165f,
            JormUiScale.Height - 125f, 395f, 25f);
        GUI.Label(label,
            JormungandrLocalization.L(
                "E  -  Beschaedigte Schuppe erklimmen (" +
                (Plugin.SimpleClimbSeconds?.Value ?? 10f).ToString("0.#") +
                " s)"));
    }

    /// <summary>
    /// What OnDestroy needs to undo one renderer: the mesh and materials to restore and the copies
    /// to destroy.
    /// </summary>
    private sealed class TintRecord
    {
        internal SkinnedMeshRenderer Renderer;
        internal Mesh Original;
        internal Material[] OriginalMaterials;
        internal Mesh Modified;
        internal Material[] Tints;
    }

    /// <summary>
    /// Triangles holds vertex indices, three per triangle, and WorldPoints their positions in the
    /// same order; Center is in mesh space and WorldCenter in skinned world space.
    /// </summary>
    internal sealed class Island
    {
        internal readonly List<int> Triangles = new List<int>();
        internal readonly List<Vector3> WorldPoints = new List<Vector3>();
        internal Vector3 Center;
        internal Vector3 WorldCenter;
    }

    /// <summary>
    /// Puts back each renderer's original mesh and materials before destroying the copies and tint
    /// materials, then destroys the overlay meshes, weathering materials and edge material.
    /// </summary>
    private void OnDestroy()
    {
        foreach (TintRecord record in tinted)
        {
            if (record.Renderer != null)
            {
                record.Renderer.sharedMesh = record.Original;
                record.Renderer.sharedMaterials = record.OriginalMaterials;
            }
            if (record.Modified != null) Destroy(record.Modified);
            foreach (Material tint in record.Tints)
            {
                if (tint != null) Destroy(tint);
            }
        }
        tinted.Clear();
        foreach (Mesh mesh in weatherMeshes) Destroy(mesh);
        foreach (Material material in weatherMaterials) Destroy(material);
        if (combatEdgeMaterial != null) Destroy(combatEdgeMaterial);
        combatScales.Clear();
    }
}
