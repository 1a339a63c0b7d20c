/*
 * Animates a banner mesh as cloth blowing in the wind, for the local client only. On first use,
 * LateUpdate swaps the renderer's shared mesh for a private copy. On a throttled schedule it then
 * rebuilds every vertex from the stored rest positions, using smoothed wind lean, a global sway
 * and two travelling sine waves whose strength grows toward the lower rows. OnDestroy puts the
 * original mesh back and frees the copy.
 */
using System;
using UnityEngine;

namespace JormungandrWorldSerpent;

internal sealed class JormungandrBannerMotion : MonoBehaviour
{
    private MeshFilter filter;
    private MeshRenderer cloth;
    private Mesh original;
    private Mesh animated;
    private Vector3[] rest;
    private Vector3[] vertices;
    private float nextUpdate;
    private float phase;
    private float blend;
    private const int Columns = 25, Rows = 33, Count = Columns * Rows;

    private void LateUpdate()
    {
        // Updates run at most 30 times a second. Beyond 20 m the rate drops to 15, and beyond 35 m
        // nothing is computed and the distance is checked again every 0.2 s; the checks compare
        // squared distances against squared radii.
        if (Time.time < this.nextUpdate)
            return;
        this.nextUpdate = Time.time + 1f / 30f;
        if (!this.filter)
            this.filter = this.GetComponent<MeshFilter>();
        if (!this.cloth)
            this.cloth = this.GetComponent<MeshRenderer>();
        if (!this.filter || !this.cloth || !this.cloth.isVisible || !Player.m_localPlayer)
            return;
        var distance = (Player.m_localPlayer.transform.position - this.transform.position).sqrMagnitude;
        if (distance > 35f * 35f) { this.nextUpdate = Time.time + .2f; return; }
        if (distance > 20f * 20f) this.nextUpdate = Time.time + 1f / 15f;

        if (!this.animated)
        {
            this.original = this.filter.sharedMesh;
            // The mesh must hold exactly two copies of the 25 × 33 grid, which is 1650 vertices.
            // With any other count the banner stays static, and this check repeats on each update.
            if (!this.original || this.original.vertexCount != Count * 2) return;
            this.animated = UnityEngine.Object.Instantiate(this.original);
            this.animated.name = "Local banner cloth";
            this.animated.MarkDynamic(); this.rest = this.original.vertices;
            this.vertices = new Vector3[this.rest.Length];
            this.filter.sharedMesh = this.animated;
            // Derived from world position, so banners standing in different places get different
            // wave offsets.
            this.phase = Vector3.Dot(this.transform.position, new Vector3(.173f, .071f, .291f));
        }

        var environment = EnvMan.instance;
        var wind = environment ? Mathf.Clamp01(environment.GetWindIntensity()) : 0;
        var direction = environment ? this.transform.InverseTransformDirection(environment.GetWindDir()) : Vector3.zero;
        // blend moves 7.5 % of the way per update toward the wind component along the banner's
        // local z, scaled by intensity, so the lean follows gusts gradually.
        this.blend = Mathf.Lerp(this.blend, direction.z * wind, .075f);
        var width = this.original.bounds.size.x;
        var height = this.original.bounds.size.y;
        var dynamic = width * (.021f + .059f * wind);
        var time = Time.time * (1.25f + wind * 1.1f) + this.phase;
        var sway = width * (.016f + .047f * wind) * Mathf.Sin(time * .72f);
        for (var row = 0; row < Rows; row++)
        for (var column = 0; column < Columns; column++)
        {
            var index = row * Columns + column;
            var u = column / (float)(Columns - 1);
            var v = row / (float)(Rows - 1);
            // hang = v^1.35 is 0 on row 0 and 1 on the last row. Row 16, for example, gives v =
            // 0.5 and hang ≈ 0.39. So row 0 keeps its rest position, apart from the clamp below,
            // and the motion grows downward.
            var hang = Mathf.Pow(v, 1.35f);
            var v1 = rest[index];
            var offset = hang * (width * .045f * blend + sway + dynamic *
                (.72f * Mathf.Sin(time - v * 3.1f + u * .85f) + .28f * Mathf.Sin(time * 1.39f - v * 5.2f + u * 2.3f)));
            if (name == "Standard fabric")
                offset = Mathf.Max(offset, .105f - base.transform.localPosition.z - base.transform.parent.localPosition.z - v1.z);
            v1.z += offset;
            v1.x += hang * width * (.009f + .012f * wind) * Mathf.Sin(time * .8f - v * 2.1f) * (.5f + .5f * Mathf.Abs(direction.x));
            // Raises each displaced vertex by offset² / (2 · height), with height floored at 0.35,
            // so a swinging point lifts as it would on an arc.
            v1.y += offset * offset / (Mathf.Max(.35f, height) * 2f);
            // Both halves of the mesh receive the same position, keeping the two copies of the
            // grid together.
            vertices[index] = vertices[index + Count] = v1;
        }
        this.animated.vertices = vertices;
        // Normals and bounds are recomputed so that lighting and culling follow the moved
        // vertices.
        this.animated.RecalculateNormals(); this.animated.RecalculateBounds();
    }

    private void OnDestroy()
    {
        if (this.animated)
        {
            // The original mesh is restored only if the filter still shows the animated copy.
            if (this.filter && this.filter.sharedMesh == this.animated) this.filter.sharedMesh = this.original;
            UnityEngine.Object.Destroy(this.animated);
        }
    }
}
