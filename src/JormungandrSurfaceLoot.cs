using System;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Keeps a networked loot object floating at the water surface once its ZDO is flagged, and
    /// draws a vertical beacon beam above it. Only the owner moves the body in FixedUpdate, while
    /// every client builds and places the beam in LateUpdate from the shared ZDO flags.
    /// </summary>
    public sealed class JormungandrSurfaceLoot : MonoBehaviour
    {
        const string SurfaceKey = "jorm_surface_loot";
        const string HideMarkerKey = "jorm_surface_loot_hide_marker";
        WaterVolume water;
        Rigidbody body;
        Floating floating;
        ZNetView network;
        /// <summary>
        /// True while FixedUpdate has turned off gravity and Floating, so it can turn them back on
        /// exactly once on release.
        /// </summary>
        bool pinned;
        Transform marker;
        Material markerMaterial;
        /// <summary>
        /// Set before any early return in CreateMarker, so a failed build is not retried every
        /// frame.
        /// </summary>
        bool markerAttempted;
        LineRenderer beamCore;
        LineRenderer beamHalo;
        float markerHeight;

        void LateUpdate()
        {
            bool surfaced = network != null && network.IsValid() && network.GetZDO().GetBool(SurfaceKey);
            // The Jormungandr_Tiefenschuppe variant ignores the hide flag and shows its beam
            // whenever the object is surfaced.
            bool active = surfaced && (IsDepthScale || !network.GetZDO().GetBool(HideMarkerKey));
            if (active && !markerAttempted) CreateMarker();
            // Stays true forever if CreateMarker bailed out because the shader was unavailable.
            if (marker == null || beamCore == null || beamHalo == null) return;
            if (marker.gameObject.activeSelf != active) marker.gameObject.SetActive(active);
            if (!active) return;
            // The beam uses world space, so both ends are reset every frame to follow the object;
            // at y=30 the depth variant spans 30.18 to 170.18.
            Vector3 bottom = transform.position + Vector3.up * 0.18f;
            Vector3 top = bottom + Vector3.up * markerHeight;
            beamCore.SetPosition(0, bottom);
            beamCore.SetPosition(1, top);
            beamHalo.SetPosition(0, bottom);
            beamHalo.SetPosition(1, top);
        }
        bool IsDepthScale => gameObject.name.StartsWith("Jormungandr_Tiefenschuppe", StringComparison.Ordinal);

        void CreateMarker()
        {
            markerAttempted = true;
            // Without a usable shader no marker is built and LateUpdate keeps returning early.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null || !shader.isSupported) return;
            markerMaterial = new Material(shader);
            GameObject holder = new GameObject("Jormungandr Loot-Leuchtsäule");
            marker = holder.transform;
            // Parenting means the marker is destroyed along with the loot and hidden with a single
            // SetActive call.
            marker.SetParent(transform, false);
            bool scale = gameObject.name.StartsWith("Jormungandr_Schuppe", StringComparison.Ordinal);
            bool depth = IsDepthScale;
            // The depth check comes first, so it overrides the scale colour, width and height
            // choices.
            Color baseColor = depth ? new Color(1, .035f, .06f) : (scale ? new Color(.23f,1,.75f) : new Color(1,.72f,.22f));
            // The halo is wide and faint while the core is narrow and nearly opaque; for the
            // Jormungandr_Schuppe variant these are 1.2 and 0.24 wide, 12 high.
            beamHalo = AddBeam(holder, depth ? 5.8f : (scale ? 1.2f : 1.7f), baseColor, depth ? .39f : .23f);
            Color core = depth ? new Color(1,.2f,.15f) : Color.Lerp(baseColor, Color.white, .45f);
            beamCore = AddBeam(holder, depth ? 1.1f : (scale ? .24f : .32f), core, .95f);
            markerHeight = depth ? 140f : (scale ? 12f : 19f);
            if (depth) {
                // Only the depth variant gets a point light.
                Light light = holder.GetComponent<Light>(); if (light == null) light = holder.AddComponent<Light>(); light.type = LightType.Point;
                light.color = new Color(1,.025f,.045f); light.range = 18f; light.intensity = 2.2f; light.shadows = LightShadows.None;
            }
        }
        LineRenderer AddBeam(GameObject root, float width, Color color, float opacity)
        {
            // Each beam gets its own child because a GameObject can hold only one LineRenderer.
            GameObject beamObject = new GameObject("Licht"); beamObject.transform.SetParent(root.transform, false);
            LineRenderer beam = beamObject.AddComponent<LineRenderer>(); beam.sharedMaterial = markerMaterial;
            beam.useWorldSpace = true; beam.alignment = LineAlignment.View; beam.positionCount = 2;
            beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; beam.receiveShadows = false;
            // The width tapers from full at the base, to 70% at 26% of the height, to 3% at the
            // top, scaled by widthMultiplier.
            beam.widthCurve = new AnimationCurve(new Keyframe(0,1), new Keyframe(.26f,.7f), new Keyframe(1,.03f));
            beam.widthMultiplier = width;
            // Alpha fades from opacity at the base to 55% of it at mid-height and to zero at the
            // top, so a halo at 0.23 goes 0.23 → 0.1265 → 0.
            Gradient g = new Gradient(); g.SetKeys(new [] { new GradientColorKey(color,0), new GradientColorKey(color,1) }, new [] { new GradientAlphaKey(opacity,0), new GradientAlphaKey(opacity * .55f,.55f), new GradientAlphaKey(0,1) });
            beam.colorGradient = g;
            return beam;
        }
        /// <summary>
        /// A material made with new Material belongs to no GameObject, so it is destroyed here
        /// explicitly.
        /// </summary>
        void OnDestroy() { if (markerMaterial != null) UnityEngine.Object.Destroy(markerMaterial); }
        internal void KeepOnSurface(bool showBeacon = true)
        {
            network = GetComponent<ZNetView>();
            // Non-owners return without writing, so only the owner sets the flags that every
            // client reads.
            if (network == null || !network.IsValid() || !network.IsOwner()) return;
            network.GetZDO().Set(HideMarkerKey, !showBeacon); network.GetZDO().Set(SurfaceKey, true);
        }
        void Awake()
        {
            body = GetComponent<Rigidbody>();
            floating = GetComponent<Floating>();
            network = GetComponent<ZNetView>();
        }
        void FixedUpdate()
        {
            // Physics pinning runs only on the owner and only once SurfaceKey is set.
            if (body == null || network == null || !network.IsValid() || !network.IsOwner() ||
                !network.GetZDO().GetBool(SurfaceKey)) return;
            Vector3 at = body.position;
            float level = Floating.GetWaterLevel(at, ref water);
            // Release the object when there is no water volume, the level is not finite, or the
            // ground reaches the water level.
            if (water == null || float.IsNaN(level) || float.IsInfinity(level) ||
                (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at) >= level))
            {
                if (pinned) {
                    body.useGravity = true;
                    if (floating != null) floating.enabled = true;
                    pinned = false;
                }
                return;
            }
            // The object is caught only once it is within 0.27 above the water level, so loot
            // dropped higher falls normally until then.
            if (!pinned && at.y > level + 0.27f) return;
            if (!pinned) {
                body.useGravity = false;
                if (floating != null) floating.enabled = false;
                pinned = true;
            }
            Vector3 velocity = body.linearVelocity;
            // Vertical speed is cleared while horizontal drift is kept.
            body.linearVelocity = new Vector3(velocity.x, 0f, velocity.z);
            // Held 0.22 above the level, inside the 0.27 catch band; a level of 30 gives y =
            // 30.22.
            at.y = level + 0.22f;
            body.MovePosition(at);
        }
    }
    internal sealed class JormRearProfile { internal readonly string Id; internal readonly double Zone, Height, Lean, LowerSeconds;
        internal readonly bool Stationary, Scan, Coiled;
        /// <summary>
        /// Coiled defaults to false when left out.
        /// </summary>
        internal JormRearProfile(string id, double zone, double height, double lean, double lower, bool stationary, bool scan, bool coiled=false) { Id=id; Zone=zone; Height=height; Lean=lean; LowerSeconds=lower; Stationary=stationary; Scan=scan; Coiled=coiled; } }
    /// <summary>
    /// Present requires both a profile and a strength above zero.
    /// </summary>
    internal struct JormRearSnapshot { internal JormRearProfile Profile; internal double Strength, HeadYaw, HoldRemaining, Threat, Plunge, Jaw, Load, FollowTime, FollowFade, StartedAt; internal bool Settling, Holding, Finale, FollowActive; internal string Stage; internal bool Present { get { return Profile != null && Strength > 0d; } } }
}
