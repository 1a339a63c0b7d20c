/*
 * Fixed rig layout and the stateless math the cloth motion shares: row heights and lane offsets
 * for the rest shape, teleport detection, a damped spring step, and four-bone skin weights for
 * each vertex.
 */
using System;
using UnityEngine;

namespace JormungandrWorldSerpent;

internal struct JormClothSpring
{
    public float Value, Velocity;
}

public struct JormClothInfluence
{
    public int A, B, C, D;
    public float Wa, Wb, Wc, Wd;
}

internal static class JormungandrClothRules
{
    /// <summary>
    /// 57 bones = 6 cape lanes × 8 rows, plus a 3 × 3 tabard grid.
    /// </summary>
    internal const int CapeRows = 8, CapeLanes = 6, TabardRows = 3, CapeBones = 48, TotalBones = 57;
    private const float F2 = 64.0f;
    private const float F5 = 1.48f;
    private const float F6 = 0.18f;
    private const float F7 = 1.62f;
    private const float F9 = 0.025f;
    private const float KK = 0.1475f;
    private const float KL = 0.32f;
    private const float L3 = 0.2f;
    private const float L9 = 0.45f;
    private const float T2 = 1.005f;
    private const float T4 = 0.7f;
    private const float T5 = 0.93f;
    internal static float Row(bool cape, int row)
    {
        // Tabard rows sit at 0.93, 0.7 and 0.45, and any other row also gives 0.45. Cape rows sit
        // at 1.48 - 0.18 × row.
        if (!cape) return row == 1 ? T4 : row == 0 ? T5 : L9;
        return F5 - row * F6;
    }

    /// <summary>
    /// Lanes 0-2 give -0.32, -0.1725 and -0.025, and lanes 3-5 give 0.025, 0.1725 and 0.32, leaving
    /// a 0.05 gap at the centre.
    /// </summary>
    internal static float Lane(int lane) =>
        lane >= 3 ? F9 + (lane - 3) * KK : -KL + lane * KK;

    internal static bool Teleport(float squaredDistance, float dt) => squaredDistance > F2 || dt > L3 || dt <= 0f;

    /// <summary>
    /// Closed-form critically damped spring with frequency omega, with dt limited to 0.1. A
    /// non-finite target becomes 0, and non-finite state resets to zero. Reaching lo or hi zeroes
    /// the velocity.
    /// </summary>
    internal static void Step(ref JormClothSpring s, float target, float dt, float omega, float lo, float hi)
    {
        if (float.IsNaN(target) || float.IsInfinity(target)) target = 0f;
        target = Clamp(target, lo, hi);
        dt = Clamp(dt, 0f, .1f);
        if (float.IsNaN(s.Value) || float.IsInfinity(s.Value) || float.IsNaN(s.Velocity) || float.IsInfinity(s.Velocity)) s = default;
        float old = s.Value - target, velocity = s.Velocity + omega * old;
        float factor = (float)Math.Exp(-omega * dt);
        s.Value = target + (old + velocity * dt) * factor;
        s.Velocity = (s.Velocity - omega * velocity * dt) * factor;
        float cl = Clamp(s.Value, lo, hi);
        if (cl != s.Value) s.Velocity = 0f;
        s.Value = cl;
    }

    internal static float Clamp(float v, float lo, float hi) => Math.Max(lo, Math.Min(hi, v));

    /// <summary>
    /// Non-finite points, and points at or above the root height, go wholly to anchor. Between the
    /// root and row 0, weight fades from anchor onto two lanes. Below row 0 it blends bilinearly
    /// over two lanes and two adjacent rows, at first + offset + lane * count + row.
    /// </summary>
    internal static JormClothInfluence Bind(float x, float y, bool cape, int first, int anchor)
    {
        JormClothInfluence z = new() { A = anchor, B = anchor, C = anchor, D = anchor, Wa = 1f };
        if (float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y)) return z;
        int count = cape ? CapeRows : TabardRows, offset = cape ? 0 : CapeBones;
        float rootY = cape ? F7 : T2, span = cape ? KL : 0.095f;
        if (y >= rootY) return z;
        // For example, cape x = -0.2 gives lane 0.12 / 0.1475 ≈ 0.81, so left is 0, right is 1,
        // and leftWeight 0.81 goes to the right lane.
        float lane = cape ? (x < 0f ? Clamp((x + KL) / KK, 0f, 2f) : 3f + Clamp((x - F9) / KK, 0f, 2f)) : Clamp((x + span) / span, 0f, 2f);
        int left = cape ? x < 0f ? lane < 1f ? 0 : 1 : lane < 4f ? 3 : 4 : lane < 1f ? 0 : 1, right = left + 1;
        float leftWeight = lane - left;
        if (y > Row(cape, 0))
        {
            float t = Clamp((rootY - y) / (rootY - Row(cape, 0)), 0f, 1f);
            return new() { A = anchor, Wa = 1f - t, B = first + offset + left * count, Wb = t * (1f - leftWeight), C = first + offset + right * count, Wc = t * leftWeight, D = anchor, Wd = 0f };
        }
        int row = 0;
        while (row < count - 2 && y < Row(cape, row + 1)) row++;
        float span2 = Row(cape, row) - Row(cape, row + 1), rowWeight = Clamp((Row(cape, row) - y) / span2, 0f, 1f);
        return new()
        {
            A = first + offset + left * count + row, Wa = (1f - leftWeight) * (1f - rowWeight), B = first + offset + left * count + row + 1, Wb = (1f - leftWeight) * rowWeight,
            C = first + offset + right * count + row, Wc = leftWeight * (1f - rowWeight), D = first + offset + right * count + row + 1, Wd = leftWeight * rowWeight
        };
    }
}
