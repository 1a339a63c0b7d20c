/*
 * Builds the animated sky meshes for a black-hole finale and, on each pose call, recomputes their
 * vertex positions and colors from a single age value. The constructor creates every
 * instance-owned mesh once, most through InteriorGrid, and sorts them into the Back, Interior,
 * Front, Fractures, Meteors and Burst groups that callers draw. The pose methods read curves from
 * JormHatredFinaleTimeline, fill the preallocated position and color arrays in place, and pass
 * each mesh with its arrays to the injected upload callback. Dispose destroys the grouped meshes.
 * The static MakeHorizonCore and MakeHorizonHalo meshes are not in any group, so the caller owns
 * them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JormungandrWorldSerpent;

internal sealed class JormHatredVisualArt : IDisposable
{
    /// <summary>
    /// Receives a mesh together with the position and color arrays just rewritten for it. Each pose
    /// method fills its arrays completely before calling this, so the callback always sees a
    /// finished frame for that mesh.
    /// </summary>
    private readonly Action<Mesh, Vector3[], Color[]> upload;
    /// <summary>
    /// Render groups filled by the constructor. Dispose walks exactly these arrays, so a mesh left
    /// out of every group would never be destroyed.
    /// </summary>
    internal readonly Mesh[] Back;
    internal readonly Mesh[] Interior;
    internal readonly Mesh[] Front;
    internal readonly Mesh[] Fractures;
    internal readonly Mesh[] Meteors;
    internal readonly Mesh[] Burst;
    // One continuous 2.8.9 structure calculated on each vertex: outer gravity,
    // spiral accretion, precessed disk rings and plasma-rich light arcs.
    private Mesh hateCorona, hateDiskRear, hateDiskNear, hateLens, hateInflow, hateSparks, hatePulse;
    /// <summary>
    /// Position buffers that run parallel to the meshes above. Each buffer's length is fixed by the
    /// InteriorGrid call that creates it, and the update loops index straight into it.
    /// </summary>
    private Vector3[] hateCoronaP, hateRearP, hateNearP, hateLensP, hateInflowP, hateSparksP, hatePulseP;
    private Color[] hateCoronaC, hateRearC, hateNearC, hateLensC, hateInflowC, hateSparksC, hatePulseC;
    /// <summary>
    /// HateRingSteps is 160 intervals, which gives 161 vertex rows because the closing row repeats
    /// angle 2π. Several loops hard-code 160, 161, 9 and 5 instead of using these names, so a
    /// changed value must be matched there as well.
    /// </summary>
    private const int HateRingSteps = 160, HateRingBands = 13, HateStreams = 18, HateStreamSteps = 65, HateSparks = 180;
    private Mesh abyssVeil, abyssRibbons, abyssInfall;
    private Vector3[] veilP, ribbonsP, infallP;
    private Color[] veilC, ribbonsC, infallC;
    /// <summary>
    /// Row counts such as 129, 65 and 17 are one more than a power-of-two divisor. The pose loops
    /// divide by 128, by RibbonRows - 1 and by InfallRows - 1 so that the last row lands exactly on
    /// t = 1.
    /// </summary>
    private const int VeilRows = 129, VeilBands = 17, RibbonCount = 4, RibbonRows = 65, InfallCount = 32, InfallRows = 17;
    private Mesh hateFractureMesh;
    /// <summary>
    /// hateFractureBase keeps the fixed per-ribbon colors that BuildHateFractures assigns.
    /// hateFractureColors is the working copy that PoseFractures rewrites each frame, so the base
    /// values are never lost.
    /// </summary>
    private Color[] hateFractureBase, hateFractureColors;
    private Vector3[] fracturePoints;
    /// <summary>
    /// These three arrays hold one entry per fracture vertex: the position along the branch from 0
    /// to 1, the birth time of its branch, and its branch index.
    /// </summary>
    private float[] hateFractureAlong;
    private float[] hateFractureStarts;
    private int[] hateFractureIds;
    private Mesh finaleMeteors, finaleJets, finaleShock, finaleCore, finaleEjecta, finaleFragments, finaleFissures, finaleHorizonGlows, finaleCracks;
    private Vector3[] finaleMeteorP, finaleJetP, finaleShockP, finaleCoreP, finaleEjectaP, finaleFragmentP, finaleFissureP, finaleHorizonGlowP,
        finaleCrackP;
    private Color[] finaleMeteorC, finaleJetC, finaleShockC, finaleCoreC, finaleEjectaC, finaleFragmentC, finaleFissureC,
        finaleHorizonGlowC, finaleCrackC;
    private Mesh finaleDepthBack, finaleDepthFront;
    private Vector3[] depthBackP, depthFrontP;
    private Color[] depthBackC, depthFrontC;
    private const int DepthRows = 97, DepthBands = 9;
    /// <summary>
    /// MeteorRows is also reused for the 24 ejecta clusters and the 24 fragment clusters, so
    /// changing it changes all three meshes.
    /// </summary>
    private const int MeteorCount = 28, MeteorRows = 19, JetRows = 97, ShockRows = 145;

    /// <summary>
    /// All Build calls must run before the group arrays are assembled, because the arrays capture
    /// the mesh references, and those fields are still null until their Build call runs.
    /// </summary>
    internal JormHatredVisualArt(Action<Mesh, Vector3[], Color[]> upload)
    {
        this.upload = upload;
        BuildHatredVisualLayers();
        BuildInterior();
        BuildHateFractures();
        BuildHatredFinale();
        Back = new[] { hateCorona, hatePulse, hateInflow, hateSparks, hateLens, hateDiskRear };
        Interior = new[] { abyssVeil, abyssRibbons, abyssInfall };
        Front = new[] { hateDiskNear };
        Fractures = new[] { hateFractureMesh };
        Meteors = new[] { finaleMeteors, finaleFissures, finaleHorizonGlows };
        Burst = new[] { finaleDepthBack, finaleCore, finaleCracks, finaleJets, finaleShock, finaleDepthFront, finaleEjecta, finaleFragments };
    }

    /// <summary>
    /// Runs the outer layers first and the interior second. Both read the same timeline curves for
    /// the same age, so they stay in phase.
    /// </summary>
    internal void PoseHorizon(float age)
    {
        UpdateHatredVisualLayers(age);
        PoseInterior(age);
    }

    /// <summary>
    /// Single funnel to the injected callback, used by every pose method.
    /// </summary>
    private void UploadHatredLayer(Mesh mesh, Vector3[] points, Color[] colors) { upload(mesh, points, colors); }

    public void Dispose()
    {
        // The implicit bool conversion on a Unity Object skips entries that are null or already
        // destroyed.
        foreach (var group in new[] { Back, Interior, Front, Fractures, Meteors, Burst })
        foreach (var mesh in group)
            if (mesh) Object.Destroy(mesh);
    }

    /// <summary>
    /// Allocates groups × rows × bands vertices at index (group * rows + row) * bands + band and
    /// links each pair of neighbouring rows and bands with two triangles. The last row and the last
    /// band of a group start no quad, so no triangle ever crosses from one group into the next. For
    /// example, 1 group of 161 rows and 9 bands gives 160 × 8 × 2 = 2560 triangles.
    /// </summary>
    private static Mesh InteriorGrid(string name, int groups, int rows, int bands, out Vector3[] points,
        out Color[] colors, out Vector2[] uv)
    {
        points = new Vector3[groups * rows * bands];
        colors = new Color[points.Length];
        uv = new Vector2[points.Length];
        var triangles = new List<int>();
        for (var group = 0; group < groups; group++)
        for (var row = 0; row < rows; row++)
        for (var band = 0; band < bands; band++)
        {
            var index = (group * rows + row) * bands + band;
            // Vertices start at the zenith with a clear color, so a mesh shows nothing until its
            // first pose call.
            points[index] = Vector3.up;
            colors[index] = Color.clear;
            uv[index] = new Vector2(0.5f, 0.5f);
            if (row >= rows - 1 || band >= bands - 1) continue;
            triangles.AddRange(new[]
            {
                index, index + bands, index + 1,
                index + 1, index + bands, index + bands + 1
            });
        }
        var result = new Mesh { name = name, vertices = points, colors = colors, uv = uv };
        result.SetTriangles(triangles, 0);
        // The fixed bounds of size 2.1 enclose the unit sphere plus a small margin. Posed vertices
        // stay close to radius 1, so the bounds never have to be recalculated after an upload.
        result.MarkDynamic();
        result.bounds = new Bounds(Vector3.zero, Vector3.one * 2.1f);
        return result;
    }

    /// <summary>
    /// Converts the result of JormCelestialDesign.Hole, which has X, Y and Z fields, into a Unity
    /// Vector3.
    /// </summary>
    internal static Vector3 HorizonPoint(double angle, double radius = 1.0)
    {
        var point = JormCelestialDesign.Hole(angle, radius);
        return new Vector3(point.X, point.Y, point.Z);
    }


    internal static Mesh MakeHorizonCore()
    {
        // The event horizon is an absolute black disc. The central vertex and a
        // rim of near-black vertices keep the silhouette perfectly crisp.
        const int segments = 192;
        // There is one centre vertex and 193 rim vertices. The rim point at i == segments repeats
        // angle 2π, so the final fan triangle can use i + 2 without wrapping the index.
        var points = new Vector3[segments + 2];
        var colors = new Color[points.Length];
        var triangles = new int[segments * 3];
        points[0] = Vector3.up;
        colors[0] = new Color(0.0005f, 0.0f, 0.001f, 1f);
        for (var i = 0; i <= segments; i++)
        {
            var angle = i * Math.PI * 2.0 / segments;
            points[i + 1] = HorizonPoint(angle, 1.0);
            colors[i + 1] = new Color(0.001f, 0.0001f, 0.0015f, 1f);
            // The last iteration only places the closing rim vertex. The 192 triangles are already
            // complete.
            if (i == segments) continue;
            var t = i * 3;
            triangles[t] = 0;
            triangles[t + 1] = i + 1;
            triangles[t + 2] = i + 2;
        }
        var result = new Mesh { name = "Hass-Ragnarok schwarzer Ereignishorizont", vertices = points,
            colors = colors, triangles = triangles };
        result.RecalculateBounds();
        return result;
    }

    internal static Mesh MakeHorizonHalo()
    {
        const int segments = 192;
        // Five radii straddle the horizon at 1. The rings shape a thin glow that peaks just
        // outside the edge.
        var radii = new[] { 0.997f, 1.009f, 1.028f, 1.085f, 1.19f };
        var points = new Vector3[(segments + 1) * radii.Length];
        var colors = new Color[points.Length];
        var triangles = new List<int>();
        for (var i = 0; i <= segments; i++)
        for (var ring = 0; ring < radii.Length; ring++)
        {
            // Vertices are laid out spoke by spoke, five rings per spoke. Adding radii.Length
            // therefore steps to the same ring on the next spoke.
            var index = i * radii.Length + ring;
            var angle = i * Math.PI * 2.0 / segments;
            points[index] = HorizonPoint(angle, radii[ring]);
            var wave = (float)JormCelestialDesign.RingGlow(angle);
            float alpha;
            switch (ring)
            {
                case 0: alpha = 0.10f; break;
                case 1: alpha = 0.86f; break;
                case 2: alpha = 0.48f; break;
                case 3: alpha = 0.13f; break;
                default: alpha = 0.0f; break;
            }
            colors[index] = new Color(1f, 0.18f, 0.095f, alpha * (0.45f + 0.55f * wave));
            if (i >= segments || ring >= radii.Length - 1) continue;
            triangles.AddRange(new[]
            {
                index, index + radii.Length, index + 1,
                index + 1, index + radii.Length, index + radii.Length + 1
            });
        }
        var result = new Mesh { name = "Hass-Ragnarok gebrochene Randglut", vertices = points, colors = colors };
        result.SetTriangles(triangles, 0);
        result.RecalculateBounds();
        return result;
    }

    private static Vector3 HateSkyPoint(float x, float z)
    {
        // x and z are mixed by 1/√2, a 45-degree turn with a mirror, placed on the plane y = 1 and
        // projected onto the unit sphere. UpdateHatredDisk uses the same mix.
        var dir = new Vector3((x + z) * 0.70710677f, 1f, (x - z) * 0.70710677f);
        return dir.normalized;
    }

    /// <summary>
    /// Maps a sine wave onto the range 0 to 1.
    /// </summary>
    private static float HateWave(float t) { return 0.5f + 0.5f * Mathf.Sin(t); }

    /// <summary>
    /// Runs a three-stop gradient from ember to blaze to star, with the blaze stop at heat 0.65. A
    /// heat of 0.325 gives the midpoint of ember and blaze, and 0.825 gives the midpoint of blaze
    /// and star. charge then pulls the color toward pale white by charge × heat × 0.88, so cold
    /// vertices barely whiten. charge itself is not clamped.
    /// </summary>
    private static Color HatePlasma(float heat, float alpha, float charge = 0f)
    {
        heat = Mathf.Clamp01(heat);
        var ember = new Color(0.22f, 0.012f, 0.065f, 1f);
        var blaze = new Color(0.94f, 0.075f, 0.045f, 1f);
        var star = new Color(1f, 0.78f, 0.37f, 1f);
        // Heat has already been clamped above, so both lerp factors stay between 0 and 1.
        var color = heat < 0.65f ? Color.Lerp(ember, blaze, heat / 0.65f) : Color.Lerp(blaze, star, (heat - 0.65f) / 0.35f);
        color = Color.Lerp(color, new Color(1f, 0.93f, 0.72f, 1f), charge * heat * 0.88f);
        color.a = Mathf.Clamp01(alpha);
        return color;
    }

    /// <summary>
    /// Each grid's groups, rows and bands must match the index formulas in
    /// UpdateHatredVisualLayers. For example, the light arcs use 3 groups of 161 × 5 and are
    /// indexed as (layer * 161 + step) * 5 + band.
    /// </summary>
    private void BuildHatredVisualLayers()
    {
        hateCorona = InteriorGrid("Hatred outer gravitational corona", 1, 161, 9,
            out hateCoronaP, out hateCoronaC, out _);
        hateDiskRear = InteriorGrid("Hatred rear accretion disk", 1, 161, HateRingBands,
            out hateRearP, out hateRearC, out _);
        hateDiskNear = InteriorGrid("Hatred foreground accretion disk", 1, 161, HateRingBands,
            out hateNearP, out hateNearC, out _);
        hateLens = InteriorGrid("Hatred gravitational light arcs", 3, 161, 5, out hateLensP, out hateLensC, out _);
        hateInflow = InteriorGrid("Hatred spiral infall filaments", HateStreams, HateStreamSteps, 5,
            out hateInflowP, out hateInflowC, out _);
        hateSparks = InteriorGrid("Hatred falling luminous matter", HateSparks, 5, 3,
            out hateSparksP, out hateSparksC, out _);
        hatePulse = InteriorGrid("Hatred expanding energy wave", 1, 161, 5, out hatePulseP, out hatePulseC, out _);
    }

    /// <summary>
    /// Rewrites seven layers in turn: corona, arcs, both disk halves, inflow filaments, the pulse
    /// ring and sparks. All uploads come at the end. The timeline curves are read with the original
    /// age before age is replaced by the horizon flow time.
    /// </summary>
    private void UpdateHatredVisualLayers(float age)
    {
        var heat = JormHatredFinaleTimeline.Heat(age);
        var gather = JormHatredFinaleTimeline.Gather(age);
        var calm = JormHatredFinaleTimeline.PreBurstCalm(age);
        var horizonAge = JormHatredFinaleTimeline.HorizonFlowAge(age);
        age = horizonAge;
        // With gather and calm both 0, flare stays between 1 and 1.14. A full pre-burst calm
        // scales it by 0.55, which dims the corona and the filaments.
        var flare = (1f - gather * 0.18f + gather * 0.48f * HateWave(horizonAge * 0.92f)
                     + 0.14f * HateWave(horizonAge * 0.53f)) * (1f - 0.45f * calm);
        for (var step = 0; step <= HateRingSteps; step++)
        {
            var theta = step / 160f * Mathf.PI * 2f;
            for (var band = 0; band < 9; band++)
            {
                // Nine bands cover radii from 1.02 to 2.16. feather is sin(πt), which is 0 at both
                // edge bands, and it is squared when used, so the corona fades at its inner and
                // outer rims.
                var radiusT = band / 8f;
                var radius = 1.02f + radiusT * 1.14f;
                var cloud = HateWave(theta * 5f - radiusT * 11f - age * 0.19f);
                var clump = Mathf.PerlinNoise(Mathf.Cos(theta) * 2f + radiusT * 3f + 9f,
                    Mathf.Sin(theta) * 2f + age * 0.035f + 9f);
                var index = step * 9 + band;
                hateCoronaP[index] = HorizonPoint(theta,
                    radius + 0.06f * Mathf.Sin(theta * 4f + radiusT * 7f - horizonAge * 0.15f));
                var feather = Mathf.Sin(radiusT * Mathf.PI);
                hateCoronaC[index] = HatePlasma(0.18f + 0.36f * cloud,
                    feather * feather * (0.06f + (0.24f + 0.48f * gather) * clump * cloud) * flare, 0f);
            }
            for (var layer = 0; layer < 3; layer++)
            for (var band = 0; band < 5; band++)
            {
                var bandT = band / 4f;
                var phase = theta + layer * 0.83f;
                var lensing = 0.026f * Mathf.Sin(phase * 3f - horizonAge * 0.19f + layer)
                    + 0.009f * Mathf.Sin(phase * 9f + horizonAge * 0.28f);
                var radius = 1.045f + layer * 0.105f + (bandT - 0.5f) * (0.034f + layer * 0.023f)
                    + lensing + 0.045f * Mathf.Sin(phase + layer * 0.8f) * (layer + 1);
                // Each of the three arc layers sits 0.105 farther out and grows wider. Layer 0
                // raises its wave to the power 1.5, giving a broad arc, while layers 1 and 2 use
                // power 5, which narrows them to short bright crescents.
                var index = (layer * 161 + step) * 5 + band;
                hateLensP[index] = HorizonPoint(phase, radius) * (1.02f - 0.035f * layer);
                var wave = Mathf.Pow(HateWave(phase - 1.6f + layer * 0.38f), layer == 0 ? 1.5f : 5.0f);
                var shimmer = 0.38f + 0.62f * HateWave(phase * 7f - horizonAge * (0.3f + 0.04f * layer) + layer);
                hateLensC[index] = HatePlasma(0.82f - layer * 0.17f,
                    Mathf.Sin(bandT * Mathf.PI) * wave * shimmer * (0.8f - layer * 0.15f), 0f);
            }
        }
        // The rear disk half is written first and the near half second. Timeline heat is passed in
        // as the charge that whitens the hot disk vertices.
        UpdateHatredDisk(false, horizonAge, hateRearP, hateRearC, heat);
        UpdateHatredDisk(true, horizonAge, hateNearP, hateNearC, heat);
        for (var stream = 0; stream < HateStreams; stream++)
        for (var step = 0; step < HateStreamSteps; step++)
        {
            var tT = step / (float)(HateStreamSteps - 1);
            // stream × 0.618034 staggers the streams by the golden ratio. The four speed classes
            // (stream % 4) make the phases drift apart so they never realign.
            var timeT = Mathf.Repeat(age * (0.032f + (stream % 4) * 0.005f) + stream * 0.618034f, 1f);
            // Unequal filament bursts make the sucking appear as matter pouring
            // rhythmically into the hole.
            var rhythm = Mathf.Pow(HateWave(stream * 0.83f + horizonAge * 0.045f), 3f);
            // Each filament runs from an outer radius near 2.9 to 3.55 (gather 0), which grows
            // with gather, down to 1.01 at the horizon. The exponent 0.7 on tT makes the early
            // steps cover more of the distance.
            var radius = Mathf.Lerp(2.9f + 0.65f * HateWave(stream * 3.1f) + 3.1f * gather + 1.45f * gather * rhythm,
                1.01f, Mathf.Pow(tT, 0.7f));
            // The golden angle of 2.399963 radians spreads the 18 streams around the hole without
            // clustering. The tT term coils each stream more tightly as gather rises.
            var angle = stream * 2.399963f + tT * (2.5f + gather * 2f) + horizonAge * 0.035f
                        + 0.14f * Mathf.Sin(timeT * Mathf.PI * 2f);
            var flow = Mathf.Pow(HateWave(tT * 10f - timeT * Mathf.PI * 2f), 3f);
            // width is sin(π·tT), which is 0 at both ends, so each filament tapers to a point at
            // its start and at the horizon.
            var width = Mathf.Sin(tT * Mathf.PI);
            for (var lane = 0; lane < 5; lane++)
            {
                var laneT = lane / 4f;
                var index = (stream * 65 + step) * 5 + lane;
                hateInflowP[index] = HorizonPoint(angle + (laneT - 0.5f) * (0.022f + (0.055f + 0.18f * gather + 0.14f * gather * rhythm) * width), radius);
                hateInflowC[index] = HatePlasma(0.4f + 0.52f * flow + 0.1f * rhythm,
                    width * Mathf.Sin(laneT * Mathf.PI) * (0.18f + 0.58f * flow + gather * (0.56f + 0.64f * flow) + 0.48f * gather * rhythm)
                    * flare * (0.85f + 0.25f * Mathf.Sin(timeT * Mathf.PI)), 0f);
            }
        }
        // The pulse repeats every 23 units of horizon flow time. At full gather, pumpedPhase
        // mirrors the phase, so the ring contracts toward the hole instead of expanding. For
        // example, at horizonAge 9.5 the phase is 11.5/23 = 0.5, pulse is 1, and with gather 0 the
        // ring centre sits at 1.1 + 0.5 × 1.65 = 1.925.
        var pulsePhase = Mathf.Repeat(horizonAge + 2f, 23f) / 23f;
        var pumpedPhase = Mathf.Lerp(pulsePhase, 1f - pulsePhase, gather);
        // Squaring the sine keeps the ring invisible at the start and end of each cycle, which
        // hides the jump when the phase wraps.
        var pulse = Mathf.Sin(pulsePhase * Mathf.PI);
        pulse *= pulse;
        for (var step = 0; step <= HateRingSteps; step++)
        for (var lane = 0; lane < 5; lane++)
        {
            var theta = step / 160f * Mathf.PI * 2f;
            var laneT = lane / 4f;
            var radius = 1.1f + pumpedPhase * (1.65f + 1.7f * gather) + 0.13f * Mathf.Sin(theta * 4f - horizonAge * 0.09f)
                         + (laneT - 0.5f) * (0.14f + 0.22f * gather);
            var index = step * 5 + lane;
            hatePulseP[index] = HorizonPoint(theta, radius);
            var wave = 0.25f + 0.75f * HateWave(theta * 5f + pulsePhase * 7f);
            wave *= 1f - 0.45f * calm;
            hatePulseC[index] = HatePlasma(0.52f + 0.3f * wave, Mathf.Sin(laneT * Mathf.PI) * wave * pulse * (0.42f + 0.88f * gather), 0f);
        }
        for (var spark = 0; spark < HateSparks; spark++)
        {
            // Each spark's cycle position is squared in the next line, so sparks drift slowly at
            // first and then plunge toward 1.015, just outside the horizon.
            var sparkT = Mathf.Repeat(horizonAge * (0.032f + (spark % 9) * 0.0035f) + spark * 0.618034f, 1f);
            var sparkRadius = Mathf.Lerp(2.5f + 0.25f * HateWave(spark * 0.7f) + 1.4f * gather, 1.015f, sparkT * sparkT);
            var angle = spark * 2.399963f + sparkT * 2.8f + horizonAge * 0.035f;
            var intensity = Mathf.Sin(sparkT * Mathf.PI);
            for (var segment = 0; segment < 5; segment++)
            for (var lane = 0; lane < 3; lane++)
            {
                var segmentT = segment / 4f;
                var laneT = lane / 2f;
                // Segment 0 is the tail and sits farthest back in angle and 0.08 farther out.
                // Alpha scales with segmentT, so the tail is transparent and segment 4, the head,
                // is brightest.
                var sample = 1f - segmentT;
                var index = (spark * 5 + segment) * 3 + lane;
                hateSparksP[index] = HorizonPoint(angle - sample * (0.045f + (spark % 7) * 0.009f)
                                                  + (laneT - 0.5f) * 0.008f, sparkRadius + sample * 0.08f);
                hateSparksC[index] = HatePlasma(0.72f + 0.28f * HateWave(spark * 3.2f),
                    intensity * Mathf.Sin(laneT * Mathf.PI) * segmentT * (1f + 0.7f * gather), 0f);
            }
        }
        UploadHatredLayer(hatePulse, hatePulseP, hatePulseC);
        UploadHatredLayer(hateSparks, hateSparksP, hateSparksC);
        UploadHatredLayer(hateCorona, hateCoronaP, hateCoronaC);
        UploadHatredLayer(hateLens, hateLensP, hateLensC);
        UploadHatredLayer(hateDiskRear, hateRearP, hateRearC);
        UploadHatredLayer(hateDiskNear, hateNearP, hateNearC);
        UploadHatredLayer(hateInflow, hateInflowP, hateInflowC);
    }

    /// <summary>
    /// Fills one half of the ring disk. The rear half covers angles from 0 to π and the front half
    /// from π to 2π, since step / 160 × π spans only half a turn.
    /// </summary>
    private static void UpdateHatredDisk(bool front, float age, Vector3[] points, Color[] colors, float charge)
    {
        for (var step = 0; step <= HateRingSteps; step++)
        for (var band = 0; band < HateRingBands; band++)
        {
            var theta = (front ? Mathf.PI : 0f) + step / 160f * Mathf.PI;
            var radiusT = band / 12f;
            var radius = 1.01f + radiusT * 1.35f;
            // Strong disk foreshortening plus precession makes the ring a living
            // 3D disk instead of a decorative projected circle around the hole.
            var x0 = Mathf.Cos(theta) * radius * 1.18f;
            var z0 = Mathf.Sin(theta) * radius * 0.35f + x0 * 0.17f;
            z0 += 0.018f * Mathf.Sin(theta * 8f + radiusT * 14f - age * 0.21f) * Mathf.Sin(radiusT * Mathf.PI);
            var rise = 1f + 0.14f * Mathf.Sin(theta) * radius
                       + 0.035f * Mathf.Sin(theta * 4f + radiusT * 5f) * Mathf.Sin(radiusT * Mathf.PI);
            var index = step * HateRingBands + band;
            // The final factor of 1 + 0.07·sin θ pushes part of the disk off the unit sphere,
            // which gives depth against the other layers.
            points[index] = new Vector3((x0 + z0) * 0.70710677f, rise, (x0 - z0) * 0.70710677f).normalized
                            * (1f + 0.07f * Mathf.Sin(theta));
            var swirl = Mathf.PerlinNoise(Mathf.Cos(theta - age * 0.035f) * 3.1f + radiusT * 8f + 12f,
                Mathf.Sin(theta - age * 0.035f) * 3.1f + radiusT * 4f + 12f);
            var beads = HateWave(radiusT * 35f + theta * 3f - age * (0.8f - 0.34f * radiusT));
            var innerBooster = Mathf.Exp(-Mathf.Pow((radiusT - 0.23f) * 5.5f, 2f));
            var hotSector = 0.5f + 0.5f * HateWave(theta + 0.7f);
            var feather = Mathf.Sin(radiusT * Mathf.PI);
            // Fades the first and last 9 steps of each half: step 0 gives 0 and step 9 onward
            // gives 1. This hides the seams at angles 0 and π where the rear and front halves
            // meet.
            var radialWend = Mathf.SmoothStep(0f, 1f, Mathf.Min(step, HateRingSteps - step) / 9f);
            var heat = Mathf.Clamp01(0.2f + 0.39f * innerBooster + 0.31f * beads + 0.19f * swirl);
            var alpha = feather * hotSector * (0.22f + 0.65f * swirl + 0.15f * beads)
                        * (front ? 1f : 0.74f);
            // The front half is shifted hotter and the rear half cooler. The rear alpha factor of
            // 0.74 above also dims it, so the near side reads as closer.
            heat = Mathf.Clamp01(heat + (front ? 0.07f : -0.09f));
            colors[index] = HatePlasma(heat, alpha * radialWend, charge);
        }
    }

    /// <summary>
    /// Grid sizes must match the index formulas in PoseInterior: 129 × 17 for the veil, 4 × 65 × 5
    /// for the ribbons and 32 × 17 × 5 for the infall.
    /// </summary>
    private void BuildInterior()
    {
        abyssVeil = InteriorGrid("Hatred abyss depth veil", 1, VeilRows, VeilBands, out veilP, out veilC, out _);
        abyssRibbons = InteriorGrid("Hatred twisted inner light", RibbonCount, RibbonRows, 5,
            out ribbonsP, out ribbonsC, out _);
        abyssInfall = InteriorGrid("Hatred swallowed starlight", InfallCount, InfallRows, 5,
            out infallP, out infallC, out _);
    }

    private void PoseInterior(float age)
    {
        var gather = JormHatredFinaleTimeline.Gather(age);
        var heat = JormHatredFinaleTimeline.Heat(age);
        var calm = JormHatredFinaleTimeline.PreBurstCalm(age);
        var horizonAge = JormHatredFinaleTimeline.HorizonFlowAge(age);
        // suck grows with gather and calm and later raises the veil's opacity.
        var suck = 0.22f + 0.78f * gather + 0.18f * calm;
        for (var row = 0; row < VeilRows; row++)
        for (var band = 0; band < VeilBands; band++)
        {
            // Row 128 repeats angle 2π, which closes the veil seam.
            var theta = row / 128f * Mathf.PI * 2f;
            var bandT = band / 16f;
            // The veil spans from 0.038 out to 0.978 at gather 0 and tightens to 0.778 at full
            // gather, so the interior appears to contract.
            var radius = 0.038f + Mathf.Lerp(0.94f, 0.74f, gather) * bandT;
            var phase = theta + (2.3f + 1.7f * gather) * (1f - bandT) + horizonAge * (0.017f + 0.01f * gather);
            var index = row * VeilBands + band;
            veilP[index] = HorizonPoint(theta, radius) * (1.045f - 0.035f * bandT);
            var smoke = Mathf.PerlinNoise(Mathf.Cos(phase) * (1.8f + bandT * (2.7f + 0.7f * gather)) + 12f,
                Mathf.Sin(phase) * (1.8f + bandT * (2.7f + 0.7f * gather)) + horizonAge * 0.018f + 9f);
            var heatWave = Mathf.Pow(HateWave(phase * 4f + bandT * (10f + 4f * gather) - horizonAge * (0.09f + 0.04f * gather)), 2.1f);
            var density = Mathf.Sin(bandT * Mathf.PI) * (0.14f + (0.39f + 0.26f * gather) * heatWave) * (0.32f + 0.68f * smoke);
            var crimson = new Color(0.085f, 0.035f, 0.15f);
            var molten = new Color(0.39f, 0.075f, 0.15f);
            var vein = Color.Lerp(crimson, molten, Mathf.Clamp01(heatWave * 0.52f + heat * 0.48f));
            // shadow darkens the inner bands to 35 percent, so the centre of the hole stays the
            // deepest part of the veil.
            var shadow = 0.35f + 0.65f * Mathf.SmoothStep(0f, 1f, bandT);
            var shimmer = 0.76f + 0.24f * HateWave(theta + 0.8f);
            vein.r *= shadow * shimmer;
            vein.g *= shadow;
            vein.b *= shadow;
            // A full pre-burst calm removes 72 percent of the veil's opacity.
            vein.a = Mathf.Clamp01(density * (0.68f + 0.32f * suck) * (1f - 0.72f * calm));
            veilC[index] = vein;
        }
        for (var layer = 0; layer < RibbonCount; layer++)
        for (var step = 0; step < RibbonRows; step++)
        for (var lane = 0; lane < 5; lane++)
        {
            var sampleT = step / (float)(RibbonRows - 1);
            var laneT = lane / 4f;
            // The four ribbons start a quarter turn apart and spiral inward from about 0.96 to
            // 0.14 along their length.
            var theta = layer * Mathf.PI * 0.5f + sampleT * (3.1f + 0.55f * gather)
                        + horizonAge * (0.033f + 0.02f * gather) + 0.15f * Mathf.Sin(sampleT * (10f + 4f * gather) + layer);
            var radius = Mathf.Lerp(0.96f - 0.12f * gather, 0.14f, sampleT)
                         + (laneT - 0.5f) * (0.032f + 0.095f * Mathf.Sin(sampleT * Mathf.PI));
            var index = (layer * RibbonRows + step) * 5 + lane;
            ribbonsP[index] = HorizonPoint(theta, radius) * (1.005f - 0.045f * Mathf.Sin(sampleT * Mathf.PI));
            var filament = Mathf.Sin(sampleT * Mathf.PI) * Mathf.Sin(laneT * Mathf.PI);
            var spiral = 0.3f + 0.7f * Mathf.Pow(HateWave(sampleT * (15f + 6f * gather) - horizonAge * (0.26f + 0.08f * gather) + layer), 2f);
            ribbonsC[index] = new Color(0.44f + 0.19f * heat, 0.11f + 0.04f * heat, 0.27f, filament * spiral
                * (0.28f + 0.1f * heat + 0.16f * gather) * (1f - 0.6f * calm));
        }
        for (var stream = 0; stream < InfallCount; stream++)
        for (var step = 0; step < InfallRows; step++)
        for (var lane = 0; lane < 5; lane++)
        {
            // Each stream's period runs from 13.5 to 26.7 units, set by stream % 7, and gather
            // shortens it slightly for some streams. The golden-ratio offset staggers their
            // starts.
            var timeT = Mathf.Repeat(horizonAge / (13.5f + (stream % 7) * 2.2f - (stream % 3) * 0.4f * gather)
                                     + stream * 0.618034f, 1f);
            var sampleT = step / (float)(InfallRows - 1);
            var laneT = lane / 4f;
            // Rows toward the tail, where sampleT is small, lag behind the head by up to 0.22 of a
            // cycle, or 0.1 at full gather. The streak therefore stretches out as it falls.
            var delayed = Mathf.Clamp01(timeT - (1f - sampleT) * Mathf.Lerp(0.22f, 0.1f, gather));
            var localT = delayed * delayed;
            var radius = Mathf.Lerp(0.98f - 0.12f * gather, 0.085f, localT);
            var theta = stream * 2.399963f + horizonAge * (0.017f + 0.01f * gather) + localT * (2.1f + 1.3f * gather);
            var width = (0.012f + 0.022f * (1f - localT)) * Mathf.Sin(sampleT * Mathf.PI);
            var index = (stream * InfallRows + step) * 5 + lane;
            // Lane width is divided by the radius so the streak keeps a steady apparent width as
            // it nears the centre. The floor of 0.12 keeps the angle from blowing up close to
            // radius 0.
            infallP[index] = HorizonPoint(theta + (laneT - 0.5f) * width / Mathf.Max(0.12f, radius), radius)
                             * (1f + 0.04f * localT);
            // The last smoothstep fades a streak as delayed goes from 0.82 to 1. For example,
            // delayed 0.91 gives (0.09 / 0.18) = 0.5, which smoothstep leaves at half strength, so
            // streaks vanish before reaching the centre.
            var brilliance = Mathf.Sin(timeT * Mathf.PI) * Mathf.Sin(sampleT * Mathf.PI) * Mathf.Sin(laneT * Mathf.PI)
                             * (1f - Mathf.SmoothStep(0f, 1f, (delayed - 0.82f) / 0.18f));
            infallC[index] = new Color(0.95f, 0.3f + 0.16f * heat, 0.32f, brilliance * (0.3f + 0.26f * heat + 0.34f * gather + 0.18f * calm));
        }
        UploadHatredLayer(abyssVeil, veilP, veilC);
        UploadHatredLayer(abyssRibbons, ribbonsP, ribbonsC);
        UploadHatredLayer(abyssInfall, infallP, infallC);
    }

    private void BuildHateFractures()
    {
        // Only slots 2 to 5 of each 8-slot row are written. Slots 2 and 3 hold the horizon point
        // at angle a, and slots 4 and 5 hold the point one quarter turn of z further on.
        var rim = new Vector3[161 * 8];
        for (var row = 0; row < 161; row++)
        {
            // Row 40 maps to z = 0. Each row advances z by 1/13, so the rows sweep the horizon rim
            // well past a full turn in both directions.
            var z = (row - 40) / 26.0 * 2.0;
            var a = Math.PI * z / 4.0 + 0.21;
            var b = Math.PI * (z + 1.0) / 4.0 + 0.21;
            var center = HorizonPoint(a);
            var next = HorizonPoint(b);
            rim[row * 8 + 2] = rim[row * 8 + 3] = center;
            rim[row * 8 + 4] = rim[row * 8 + 5] = next;
        }
        // The callback returns slot 5 (the next point) for the right side and slot 2 (the current
        // point) otherwise, handing JormHateSkyGraph.Build rim positions as System.Numerics
        // vectors.
        var branches = JormHateSkyGraph.Build((row, right) =>
        {
            var point = rim[row * 8 + (right ? 5 : 2)];
            return new System.Numerics.Vector3(point.x, point.y, point.z);
        }, true);
        // Every branch contributes 33 samples of 6 vertices each. The loop reads Points[0] through
        // Points[32], so each branch must supply at least 33 points.
        var points = branches.Length * 33 * 6;
        fracturePoints = new Vector3[points];
        var uv = new Vector2[points];
        hateFractureBase = new Color[points];
        hateFractureColors = new Color[points];
        hateFractureAlong = new float[points];
        hateFractureStarts = new float[points];
        hateFractureIds = new int[points];
        var triangles = new List<int>();
        var offsets = new[] { -1.8f, -1f, -0.62f, 0.62f, 1f, 1.8f };
        for (var branchIndex = 0; branchIndex < branches.Length; branchIndex++)
        for (var step = 0; step < 33; step++)
        {
            var branch = branches[branchIndex];
            var sample = branch.Points[step];
            // At the ends the tangent uses a one-sided difference. side is perpendicular to both
            // the sphere normal and the tangent, so the ribbon spreads across the sky surface.
            var before = branch.Points[Mathf.Max(0, step - 1)];
            var after = branch.Points[Mathf.Min(32, step + 1)];
            var unit = new Vector3(sample.X, sample.Y, sample.Z);
            var tangent = new Vector3(after.X - before.X, after.Y - before.Y, after.Z - before.Z);
            var side = Vector3.Cross(unit, tangent).normalized;
            var along = step / 32f;
            // Thickness tapers to 0 at the tip (along = 1). The exponent 0.72 keeps the branch
            // thick for most of its length.
            var thickness = branch.Width * Mathf.Pow(1f - along, 0.72f);
            for (var ribbon = 0; ribbon < 6; ribbon++)
            {
                var vertex = (branchIndex * 33 + step) * 6 + ribbon;
                fracturePoints[vertex] = (unit + side * thickness * offsets[ribbon]).normalized;
                uv[vertex] = new Vector2(0.5f, 0.5f);
                // Ribbons 0 and 5 are the transparent outer edges. Ribbons 1 and 4 are an
                // over-bright red rim with red at 1.05. Ribbons 2 and 3 are a near-black opaque
                // core. PoseFractures relies on this 6-wide order through index % 6.
                hateFractureBase[vertex] = ribbon is 0 or 5
                    ? new Color(0.7f, 0.005f, 0.04f, 0f)
                    : ribbon is 1 or 4 ? new Color(1.05f, 0.024f, 0.075f, 0.84f)
                    : new Color(0.016f, 0.001f, 0.006f, 0.96f);
                hateFractureAlong[vertex] = along;
                hateFractureStarts[vertex] = JormHateSkyGraph.Born(branches, branchIndex);
                hateFractureIds[vertex] = branchIndex;
                // The last sample and the last ribbon start no quad, which keeps every triangle
                // inside one branch.
                if (step == 32 || ribbon == 5) continue;
                var next = vertex + 6;
                triangles.AddRange(new[]
                {
                    vertex, next, vertex + 1,
                    vertex + 1, next, next + 1
                });
            }
        }
        hateFractureMesh = new Mesh { name = "Hass-Ragnarok verbundene Himmelsadern", vertices = fracturePoints,
            colors = hateFractureBase, uv = uv };
        hateFractureMesh.SetTriangles(triangles, 0);
        hateFractureMesh.RecalculateBounds();
        hateFractureMesh.MarkDynamic();
    }

    /// <summary>
    /// Reveals each crack from root to tip. A vertex starts 13 × along time units after its
    /// branch's birth and ramps in over 3 units. For example, with a birth of 100 and along 0.5,
    /// the vertex begins at 106.5 and is fully visible at 109.5. fade scales the whole mesh.
    /// </summary>
    internal void PoseFractures(float age, float fade)
    {
        for (var index = 0; index < hateFractureColors.Length; index++)
        {
            var along = hateFractureAlong[index];
            var breach = Mathf.SmoothStep(0f, 1f, (age - hateFractureStarts[index] - along * 13f) / 3f);
            // The ninth power turns the sine into short spikes of up to 0.45. The spikes are added
            // only to the red channel of the bright rim ribbons.
            var flicker = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(age * 1.6f - along * 10f + hateFractureIds[index]), 9f) * 0.45f;
            var b = hateFractureBase[index];
            var brightCore = index % 6 is 1 or 4;
            hateFractureColors[index] = new Color(b.r * (brightCore ? 1f + flicker : 1f),
                b.g, b.b, b.a * breach * fade);
        }
        UploadHatredLayer(hateFractureMesh, fracturePoints, hateFractureColors);
    }

    /// <summary>
    /// Grid sizes must match the pose loops: 28, 24 and 24 tracks of MeteorRows × 5, 2 jets of 97 ×
    /// 9, 3 shocks of 145 × 5, and 9 fissures and 9 cracks of 35 × 5 and 41 × 5.
    /// </summary>
    private void BuildHatredFinale()
    {
        finaleMeteors = InteriorGrid("Hatred curved meteor trails", MeteorCount, MeteorRows, 5,
            out finaleMeteorP, out finaleMeteorC, out _);
        finaleJets = InteriorGrid("Hatred supernova sky-spanning jets", 2, JetRows, 9,
            out finaleJetP, out finaleJetC, out _);
        finaleShock = InteriorGrid("Hatred supernova shockfront", 3, ShockRows, 5,
            out finaleShockP, out finaleShockC, out _);
        finaleCore = InteriorGrid("Hatred white-hot collapse", 1, ShockRows, 9,
            out finaleCoreP, out finaleCoreC, out _);
        finaleDepthBack = InteriorGrid("Hatred nova far curved plasma shell", 1, DepthRows, DepthBands,
            out depthBackP, out depthBackC, out _);
        finaleDepthFront = InteriorGrid("Hatred nova near curved plasma shell", 1, DepthRows, DepthBands,
            out depthFrontP, out depthFrontC, out _);
        finaleEjecta = InteriorGrid("Hatred expelled cosmic fragments", 24, MeteorRows, 5,
            out finaleEjectaP, out finaleEjectaC, out _);
        finaleFragments = InteriorGrid("Hatred incandescent broken fragments", 24, MeteorRows, 5,
            out finaleFragmentP, out finaleFragmentC, out _);
        finaleFissures = InteriorGrid("Hatred distant sky fissures", 9, 35, 5,
            out finaleFissureP, out finaleFissureC, out _);
        finaleHorizonGlows = InteriorGrid("Hatred remote horizon impact glows", 4, 37, 5,
            out finaleHorizonGlowP, out finaleHorizonGlowC, out _);
        finaleCracks = InteriorGrid("Hatred breaking event horizon", 9, 41, 5,
            out finaleCrackP, out finaleCrackC, out _);
    }

    /// <summary>
    /// This is a spherical-to-Cartesian conversion with polar measured from +Y. A polar of 0 is the
    /// zenith (0, 1, 0), and a polar of π/2 lies on the horizontal circle at the given azimuth.
    /// </summary>
    private static Vector3 SkyAngular(float angle, float polar)
    {
        return new Vector3(
            Mathf.Cos(angle) * Mathf.Sin(polar),
            Mathf.Cos(polar),
            Mathf.Sin(angle) * Mathf.Sin(polar));
    }

    /// <summary>
    /// The color reaches full orange at heat 0.625, then blends toward near-white from heat 0.48 up
    /// to 1. Low heat stays dark crimson.
    /// </summary>
    private static Color FinaleColor(float heat, float alpha)
    {
        var color = Color.Lerp(new Color(0.45f, 0.008f, 0.075f), new Color(1f, 0.3f, 0.065f),
            Mathf.Clamp01(heat * 1.6f));
        color = Color.Lerp(color, new Color(1f, 0.94f, 0.81f), Mathf.Clamp01((heat - 0.48f) / 0.52f));
        color.a = Mathf.Clamp01(alpha);
        return color;
    }

    internal void PoseFinaleMeteors(float age)
    {
        var heat = JormHatredFinaleTimeline.Heat(age);
        var veil = 1f - JormHatredFinaleTimeline.HoleFade(age);
        var localRotationAge = JormHatredFinaleTimeline.RotationAge(age);
        for (var track = 0; track < MeteorCount; track++)
        {
            // Every seventh track is equatorial (tracks 0, 7, 14 and 21), so 4 of the 28 tracks
            // are equatorial. HateRingBands (13) serves here only as a period step.
            var equatorial = track % 7 == 0;
            var crossings = equatorial ? 48 + (track % 3) * HateRingBands : 19 + (track % 5) * 7;
            var raw = Mathf.Repeat(localRotationAge / crossings + track * 0.618034f, 1f);
            // Scaling by 1.45 means the flight fills only the first 1/1.45 ≈ 69 percent of each
            // cycle. For the rest, sequence stays at 1 and life is 0. For example, raw 0.5 gives
            // sequence 0.725 and life sin(0.725π) ≈ 0.76 × veil.
            var sequence = Mathf.Clamp01(raw * 1.45f);
            var life = Mathf.Sin(Mathf.PI * sequence) * veil;
            var angle = track * 2.399963f;
            var collapse = equatorial ? 1.57f : Mathf.Atan(0.93f * JormHatredFinaleTimeline.Collapse(age));
            for (var row = 0; row < MeteorRows; row++)
            {
                var localT = row / (MeteorRows - 1f);
                var lag = (1f - localT) * (0.11f + (track % 3) * 0.025f);
                var sample = Mathf.Clamp01(sequence - lag);
                // Mass falls slowly near the attracting eye and reaches the
                // collapse pose at arrival.
                var radialT = sample * sample;
                // Equatorial tracks fall from 0.48 radians off the zenith down to 1.57 at the
                // horizon. The others start near the horizon at 1.5 and move toward atan(0.93 ×
                // Collapse).
                var polar = equatorial ? Mathf.Lerp(0.48f, collapse, radialT)
                    : Mathf.Lerp(1.5f, collapse, radialT);
                var azimuth = angle + (equatorial ? 0.28f : 1.75f) * radialT;
                for (var band = 0; band < 5; band++)
                {
                    var bandT = band / 4f;
                    var tail = Mathf.Sin(bandT * Mathf.PI);
                    var index = (track * MeteorRows + row) * 5 + band;
                    var width = 0.016f + (track % 4) * 0.006f;
                    finaleMeteorP[index] = SkyAngular(azimuth + (bandT - 0.5f) * width *
                        (0.22f + 0.78f * localT), polar);
                    // Alpha scales with localT, so row 0, the lagging tail, is invisible and the
                    // head row is brightest.
                    finaleMeteorC[index] = FinaleColor(0.36f + heat * 0.26f + localT * 0.32f,
                        life * localT * tail * (equatorial ? 0.92f : 0.72f));
                }
            }
        }
        UploadHatredLayer(finaleMeteors, finaleMeteorP, finaleMeteorC);

        for (var crack = 0; crack < 9; crack++)
        for (var step = 0; step < 35; step++)
        for (var lane = 0; lane < 5; lane++)
        {
            // Each fissure repeats every 33 to 66 rotation units and is alive only during the
            // first 1/1.65 of its cycle.
            var delayed = Mathf.Repeat(localRotationAge / (33 + (crack % 4) * 11) + crack * 0.618f, 1f);
            var rootT = step / 34f;
            var width = lane / 4f;
            var crackLife = Mathf.Sin(Mathf.PI * Mathf.Clamp01(delayed * 1.65f)) * veil
                            * (0.22f + 0.78f * heat);
            var theta = crack * 2.399963f + rootT * 0.42f
                        + 0.04f * Mathf.Sin(rootT * 37f + crack)
                        + 0.025f * Mathf.Sin(rootT * 77f + crack);
            // phi runs from 1.48, near the horizon, at the root up to 0.96 at the tip, so the
            // fissures climb up the sky from the horizon.
            var phi = 1.48f - rootT * 0.52f - 0.09f * delayed;
            var index = (crack * 35 + step) * 5 + lane;
            finaleFissureP[index] = SkyAngular(
                theta + (width - 0.5f) * 0.018f * Mathf.Sin(rootT * Mathf.PI), phi);
            finaleFissureC[index] = FinaleColor(0.4f + heat * 0.3f,
                crackLife * Mathf.Sin(width * Mathf.PI) * Mathf.Sin(rootT * Mathf.PI));
        }
        for (var cluster = 0; cluster < 4; cluster++)
        for (var wave = 0; wave < 37; wave++)
        for (var width = 0; width < 5; width++)
        {
            // Clusters follow tracks 0, 7, 14 and 21 and copy the equatorial meteors' period and
            // phase. The window opens at delayed 0.69, about when that meteor's sequence reaches
            // 1. The centre, at azimuth plus 0.28 and polar 1.56, matches where the meteor lands.
            var track = cluster * 7;
            var crossings = 48 + (track % 3) * HateRingBands;
            var delayed = Mathf.Repeat(localRotationAge / crossings + track * 0.618034f, 1f);
            var grow = Mathf.InverseLerp(0.69f, 0.94f, delayed);
            var intensity = JormHatredFinaleTimeline.Ease(0.69f, 0.73f, delayed)
                            * (1f - JormHatredFinaleTimeline.Ease(0.81f, 0.94f, delayed)) * veil;
            var longitude = wave / 36f * Mathf.PI * 2f;
            var s = width / 4f;
            var centre = track * 2.399963f + 0.28f;
            var origin = SkyAngular(centre, 1.56f);
            var tangent = new Vector3(-Mathf.Sin(centre), 0f, Mathf.Cos(centre));
            var spread = s * (0.025f + 0.14f * grow);
            var index = (cluster * 37 + wave) * 5 + width;
            // Each glow is a flattened ellipse built in the tangent-and-up plane. Its vertical
            // extent is 0.55, and spread grows with grow. s = 0 collapses to the centre point, and
            // alpha falls with s so the outer edge is transparent.
            finaleHorizonGlowP[index] = (origin + (tangent * Mathf.Cos(longitude)
                                                   + Vector3.up * Mathf.Sin(longitude) * 0.55f) * spread).normalized;
            finaleHorizonGlowC[index] = FinaleColor(0.88f - 0.48f * s, intensity * (1f - s) * 0.68f);
        }
        UploadHatredLayer(finaleFissures, finaleFissureP, finaleFissureC);
        UploadHatredLayer(finaleHorizonGlows, finaleHorizonGlowP, finaleHorizonGlowC);
    }

    /// <summary>
    /// The back shell is pushed outward and the front shell pulled inward by frontness, which is 1
    /// at the centre and 0 at the rim. This separates them in depth. The front shell gets the
    /// higher alpha.
    /// </summary>
    private void PoseNovaDepth(float clock, float reach, float ignition, float active, float remnant)
    {
        var fade = Mathf.Clamp01(active * 0.82f + remnant * 0.34f);
        // edgeRadius is the polar extent of both shells, ranging from 0.012 up to 1.18.
        var edgeRadius = Mathf.Lerp(0.012f, 1.18f,
            Mathf.Clamp01(active * 0.85f + reach * 0.3f + remnant * 0.1f));
        for (var step = 0; step < DepthRows; step++)
        for (var band = 0; band < DepthBands; band++)
        {
            var theta = step / 96f * Mathf.PI * 2f;
            var t = band / 8f;
            // frontness = √(1 − t²) traces a quarter-circle profile, so the shells bulge most at
            // their centre.
            var frontness = Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));
            var wobble = 0.9f + 0.12f * Mathf.Sin(theta * 4.2f - clock * 0.07f)
                         + 0.05f * Mathf.Sin(theta * 9.6f + clock * 0.05f);
            var polar = edgeRadius * t * wobble;
            var index = step * DepthBands + band;
            depthBackP[index] = SkyAngular(theta + 0.05f * frontness * Mathf.Sin(theta * 2.7f - clock * 0.08f),
                polar * (1.08f - 0.1f * frontness)) * (1f + 0.08f * frontness);
            depthFrontP[index] = SkyAngular(theta - 0.04f * frontness * Mathf.Sin(theta * 3.4f + clock * 0.06f),
                polar * (0.92f + 0.1f * frontness)) * (1f - 0.08f * frontness);

            var feather = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI)), 1.35f);
            var flame = 0.45f + 0.55f * HateWave(theta * 2.4f + t * 8.3f - clock * 0.08f);
            var deep = Color.Lerp(new Color(0.55f, 0.03f, 0.08f), new Color(1f, 0.42f, 0.12f), 0.35f + 0.45f * flame);
            var near = Color.Lerp(new Color(0.78f, 0.08f, 0.08f), new Color(1f, 0.82f, 0.56f), 0.28f + 0.52f * flame);
            deep.a = Mathf.Clamp01(fade * feather * (0.16f + 0.2f * frontness) * (0.55f + 0.45f * flame));
            near.a = Mathf.Clamp01(fade * feather * (0.22f + 0.34f * frontness) * (0.55f + 0.45f * flame));
            depthBackC[index] = deep;
            depthFrontC[index] = near;
        }
        UploadHatredLayer(finaleDepthBack, depthBackP, depthBackC);
        UploadHatredLayer(finaleDepthFront, depthFrontP, depthFrontC);
    }

    internal void PoseFinaleBurst(float age)
    {
        var heat = JormHatredFinaleTimeline.Heat(age);
        // widening ramps from age 600 to 660 and only broadens and extends the horizon cracks
        // below.
        var widening = Mathf.InverseLerp(600f, 660f, age);
        var envelope = JormHatredFinaleTimeline.NovaEnvelope(age);
        var ignition = JormHatredFinaleTimeline.Ignition(age);
        var calm = JormHatredFinaleTimeline.PreBurstCalm(age);
        var fade = JormHatredFinaleTimeline.HoleFade(age);
        var shellFade = JormHatredFinaleTimeline.Ease(609f, 618f, age)
            * (1f - JormHatredFinaleTimeline.Ease(640f, 672f, age));
        // reach covers the implosion from 597.6 to 600.25, and expansion covers the opening from
        // 600.25 to 605.4. PoseNovaDepth receives expansion in its reach slot and ignitionAge as
        // its clock.
        var reach = JormHatredFinaleTimeline.Ease(597.6f, 600.25f, age);
        var ignitionAge = JormHatredFinaleTimeline.NovaFlowAge(age);
        var expansion = JormHatredFinaleTimeline.Ease(600.25f, 605.4f, age);
        PoseNovaDepth(ignitionAge, expansion, ignition, envelope, shellFade);
        for (var step = 0; step < ShockRows; step++)
        {
            var theta = step / 144f * Mathf.PI * 2f;
            for (var band = 0; band < 9; band++)
            {
                var t = band / 8f;
                var index = step * 9 + band;
                // The core first shrinks from a polar radius of 0.18 to 0.0025 as reach completes,
                // then opens by up to 1.08 as expansion rises. smooth is the smoothstep of t
                // across the bands.
                var compressed = Mathf.Lerp(0.18f, 0.0025f, reach);
                var opened = Mathf.Lerp(0.02f, 1.08f, expansion);
                var smooth = t * t * (3f - 2f * t);
                var polar = Mathf.Lerp(compressed, compressed + opened, smooth);
                polar *= 1f + 0.1f * Mathf.Sin(theta * 6f + ignitionAge * 0.42f) * t
                         + 0.04f * Mathf.Sin(theta * 15f - ignitionAge * 0.28f) * t;
                var point = SkyAngular(theta, polar);
                point.x *= 1.08f - 0.08f * t;
                point.z *= 0.94f + 0.06f * t;
                finaleCoreP[index] = point.normalized * (1f - 0.06f * (1f - t));
                var localT = 1f - t;
                var emissive = Mathf.Pow(localT, 1.1f);
                var bloom = calm * localT * localT;
                // bloom lets the pre-burst calm light the core's inner bands before ignition.
                // emissive later dims the outer bands.
                var alpha = (ignition * 0.9f + envelope * 1.25f) * (0.45f + 0.55f * fade)
                            + bloom * 0.34f + shellFade * 0.18f * localT;
                alpha *= 0.72f + 0.28f * HateWave(theta * 10f + t * 17f - ignitionAge * 0.55f);
                finaleCoreC[index] = FinaleColor(Mathf.Lerp(0.78f, 1f, bloom + 0.25f * t),
                    alpha * emissive);
            }
            for (var lane = 0; lane < 3; lane++)
            for (var band = 0; band < 5; band++)
            {
                var localT = band / 4f;
                var index = (lane * ShockRows + step) * 5 + band;
                // The three shock rings start 1.55 units apart, at 600.28, 601.83 and 603.38, and
                // each grows for 9, 10.6 or 12.2 units respectively.
                var start = 600.28f + lane * 1.55f;
                var pulse = Mathf.Clamp01((age - start) / (9f + lane * 1.6f));
                // This ease-out quadratic is fast at first. For example, lane 0 at age 604.78 has
                // pulse 0.5 and eased 0.75, giving a radius of about 0.012 + 0.75 × 2.178 ≈ 1.646.
                // A polar radius above π/2 carries the ring below the horizon.
                var eased = 1f - (1f - pulse) * (1f - pulse);
                var radius = Mathf.Lerp(0.012f, 2.19f, eased)
                             + (0.035f + 0.17f * pulse) * (localT - 0.5f);
                radius *= 1f + 0.13f * Mathf.Cos(theta * 2.1f + lane * 1.9f) * pulse;
                var point = SkyAngular(theta, radius);
                point.x *= 1.03f + 0.03f * lane;
                point.z *= 0.97f - 0.02f * lane;
                finaleShockP[index] = point.normalized * (1f + 0.03f * Mathf.Sin(theta + lane));
                // Each ring is bright from its start for about 5.2 units and fades out by start +
                // 10.5. shellFade adds a faint afterglow on the inner edge.
                var burstWindow = JormHatredFinaleTimeline.Ease(start, start + 0.55f, age)
                                  * (1f - JormHatredFinaleTimeline.Ease(start + 5.2f, start + 10.5f, age));
                var shimmer = (burstWindow + shellFade * (0.12f + 0.12f * lane) * (1f - localT))
                              * Mathf.Sin(localT * Mathf.PI);
                shimmer *= 0.8f + 0.35f * HateWave(theta * 8f + lane + ignitionAge * 0.1f);
                finaleShockC[index] = FinaleColor(0.72f + 0.26f * Mathf.Sin(localT * Mathf.PI), shimmer);
            }
        }
        for (var hole = 0; hole < 2; hole++)
        for (var step = 0; step < JetRows; step++)
        for (var band = 0; band < 9; band++)
        {
            var localT = step / (JetRows - 1f);
            var width = band / 8f;
            var index = (hole * JetRows + step) * 9 + band;
            // The two jets point at opposite azimuths and extend to 1.82 radians as expansion
            // completes. The floor of 0.001 keeps the rows from collapsing onto the exact zenith
            // before expansion begins.
            var polar = localT * 1.82f * Mathf.Max(0.001f, expansion);
            var twist = 0.11f * Mathf.Sin(localT * 4f + ignitionAge * 0.08f);
            var angle = hole * Mathf.PI + 0.72f + twist;
            var axis = SkyAngular(angle, polar);
            var tangent = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            var halfWidth = (0.05f + 0.2f * Mathf.Sin(localT * Mathf.PI))
                            * (0.88f + 0.12f * Mathf.Sin(localT * 16f - ignitionAge * 0.35f));
            finaleJetP[index] = (axis + tangent * (width - 0.5f) * halfWidth).normalized;
            var rim = Mathf.Sin(width * Mathf.PI);
            // The last 16 percent of each jet fades out, so the tip has no hard edge.
            var tip = 1f - JormHatredFinaleTimeline.Ease(0.84f, 1f, localT);
            finaleJetC[index] = FinaleColor(0.72f + 0.28f * rim,
                (envelope * 1.1f + shellFade * 0.35f) * rim * tip
                * (0.75f + 0.25f * Mathf.Sin(localT * 29f - ignitionAge * 0.24f)));
        }
        for (var cluster = 0; cluster < 24; cluster++)
        for (var row = 0; row < MeteorRows; row++)
        for (var width = 0; width < 5; width++)
        {
            var localT = row / (MeteorRows - 1f);
            var side = width / 4f;
            var index = (cluster * MeteorRows + row) * 5 + width;
            // The 24 clusters launch 0.14 units apart after 600.42. Each one travels for 48 units,
            // and tail rows trail the head by up to 0.15 of that progress.
            var changeT = 600.42f + cluster * 0.14f;
            var debris = Mathf.Clamp01(Mathf.Clamp01((age - changeT) / 48f)
                                        - (1f - localT) * 0.15f);
            var angle = cluster * 2.399963f + 0.8f + 0.12f * Mathf.Sin(debris * 4f + cluster);
            // The ease-out quartic sends debris out quickly to a polar radius of 1.88, then slows
            // it as it arrives.
            var radial = Mathf.Lerp(0.015f, 1.88f, 1f - Mathf.Pow(1f - debris, 4f));
            // Cluster 0 gets the widest streak at 0.28. The rest use from 0.045 to 0.089, set by
            // cluster % 3.
            var jitter = cluster == 0 ? 0.28f : 0.045f + (cluster % 3) * 0.022f;
            var scale = 0.9f + 0.16f * HateWave(cluster * 2.399963f);
            finaleEjectaP[index] = SkyAngular(angle + (side - 0.5f) * jitter * (0.1f + 0.9f * localT), radial)
                .normalized * scale;
            var flare = JormHatredFinaleTimeline.Ease(changeT, changeT + 0.85f, age)
                * (1f - JormHatredFinaleTimeline.Ease(changeT + 36f, changeT + 48f, age));
            flare = (flare + shellFade * 0.24f * (1f - localT)) * Mathf.Sin(side * Mathf.PI) * Mathf.Pow(localT, 0.85f);
            finaleEjectaC[index] = FinaleColor(0.46f + 0.54f * Mathf.Pow(localT, 2.2f), flare);
        }

        for (var cluster = 0; cluster < 24; cluster++)
        for (var row = 0; row < MeteorRows; row++)
        for (var width = 0; width < 5; width++)
        {
            // Fragments share the ejecta's timing, azimuth and outward path, but without the row
            // lag, so each cluster forms a compact ring centred on that path point.
            var changeT = 600.42f + cluster * 0.14f;
            var debris = Mathf.Clamp01((age - changeT) / 48f);
            var angle = cluster * 2.399963f + 0.8f + 0.12f * Mathf.Sin(debris * 4f + cluster);
            var cloudRadial = Mathf.Lerp(0.015f, 1.88f, 1f - Mathf.Pow(1f - debris, 4f));
            var plane = SkyAngular(angle, cloudRadial);
            var tangent = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            var normal = Vector3.Cross(tangent, plane).normalized;
            // The 19 rows go once around a full turn, and the ring turns slowly as debris
            // advances. Its size shrinks by up to 44 percent over the flight.
            var swirl = row / (MeteorRows - 1f) * Mathf.PI * 2f + debris * 0.65f + cluster;
            var strand = width / 4f;
            var eruption = (cluster == 0 ? 0.135f : 0.024f + (cluster % 3) * 0.01f)
                           * (1f - 0.44f * debris)
                           * (0.84f + 0.18f * Mathf.Sin(swirl * 5f + cluster)
                              + 0.1f * Mathf.Cos(swirl * 9f));
            var index = (cluster * MeteorRows + row) * 5 + width;
            finaleFragmentP[index] = (plane + (tangent * Mathf.Cos(swirl) + normal * Mathf.Sin(swirl) * 0.68f)
                                      * eruption * strand).normalized
                                     * (0.9f + 0.16f * HateWave(cluster * 2.399963f));
            var flare = JormHatredFinaleTimeline.Ease(changeT, changeT + 0.85f, age)
                * (1f - JormHatredFinaleTimeline.Ease(changeT + 36f, changeT + 48f, age));
            flare += shellFade * 0.24f * (1f - strand);
            // Strands with strand < 0.55 (widths 0, 1 and 2) form a near-black interior. Widths 3
            // and 4 form a glowing rim whose outermost strand fades to 0.
            var color = strand < 0.55f
                ? new Color(0.02f, 0.003f, 0.008f, flare * 0.94f)
                    : FinaleColor(0.55f + 0.45f * (1f - strand),
                        flare * (1f - JormHatredFinaleTimeline.Ease(0.8f, 1f, strand)));
            finaleFragmentC[index] = color;
        }

        for (var cluster = 0; cluster < 9; cluster++)
        for (var step = 0; step < 41; step++)
        for (var lane = 0; lane < 5; lane++)
        {
            var localT = step / 40f;
            var side = lane / 4f;
            // The nine cracks are spaced 40 degrees apart, and the two sine terms make them
            // jagged.
            var angle = cluster * Mathf.PI * 2f / 9f + 0.11f * Mathf.Sin(localT * 18f + cluster)
                        + 0.05f * Mathf.Sin(localT * 47f + cluster);
            // Cracks lengthen between ages 500 + 3c and 592 + c, scaled by Collapse(age). Between
            // 600 and 660, widening adds length and width on top of that.
            var release = JormHatredFinaleTimeline.Ease(500f + cluster * 3f, 592f + cluster, age);
            var radial = (0.018f + localT * 0.54f) * release * JormHatredFinaleTimeline.Collapse(age)
                         + 0.42f * widening * localT;
            var index = (cluster * 41 + step) * 5 + lane;
            finaleCrackP[index] = SkyAngular(angle + (side - 0.5f) * (0.02f + 0.026f * widening),
                radial);
            // A crack appears over 36 units starting at 500 + 3c and is gone between 632 and 668.
            // The pre-burst calm dims its root end by up to 70 percent.
            var crack = JormHatredFinaleTimeline.Ease(500f + cluster * 3f, 536f + cluster * 3f, age)
                        * (1f - JormHatredFinaleTimeline.Ease(632f, 668f, age));
            crack *= 1f - 0.7f * calm * (1f - localT);
            finaleCrackC[index] = FinaleColor(0.74f + 0.26f * heat, crack * Mathf.Sin(side * Mathf.PI)
                * Mathf.Sin(localT * Mathf.PI));
        }
        // The burst meshes are uploaded together only after every loop has run. The depth shells
        // were already uploaded inside PoseNovaDepth.
        UploadHatredLayer(finaleCracks, finaleCrackP, finaleCrackC);
        UploadHatredLayer(finaleFragments, finaleFragmentP, finaleFragmentC);
        UploadHatredLayer(finaleCore, finaleCoreP, finaleCoreC);
        UploadHatredLayer(finaleJets, finaleJetP, finaleJetC);
        UploadHatredLayer(finaleShock, finaleShockP, finaleShockC);
        UploadHatredLayer(finaleEjecta, finaleEjectaP, finaleEjectaC);
    }
}
