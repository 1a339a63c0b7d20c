/*
 * Runs one breakable brow horn on the boss. Initialize builds a curved mesh, a renderer and a
 * disabled convex collider, and gives the horn a grey dormant look. Each Pose call places the horn
 * and turns its collider on or off. Activate (directly or through SetCoopHealth) opens it with a
 * health pool, a green glowing look and venom plumes and cracks. Damage then drains that pool from
 * player hits until HideBroken and BurstVenom run and the boss combat is told. LateUpdate animates
 * the plumes as a looping drift while the horn is active, or as a 1.6-second burst after it
 * breaks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>One curved, breakable brow horn. It has one health meter, no child damage volume, and
    /// exactly one colliding solid. The spawn hood or inactive statue never owns its collider.</summary>
    internal sealed class JormungandrFinaleCrest : MonoBehaviour, IDestructible
    {
        internal const float MaximumHealth = 1000f;

        /// <summary>
        /// One block is shared by every plume renderer: SetPlumeTint overwrites its colour before
        /// each SetPropertyBlock, so each plume gets its own tint while the shared fog material
        /// stays unchanged.
        /// </summary>
        private readonly MaterialPropertyBlock plumeTint = new MaterialPropertyBlock();
        private JormungandrWorldBoss boss;
        private int side;
        private Mesh mesh, plumeMesh;
        private MeshRenderer hornRenderer;
        private Material horn, fog, venomCrackMaterial;
        private bool broken, poseLogged;
        private LineRenderer[] venomCracks;
        private MeshRenderer[] plumeRenderers;
        private Transform[] plumes;
        private HitData lastHit;
        private float lastStrike, nextPoison;
        /// <summary>
        /// Starting far in the past makes LateUpdate's inactive branch see an age over 1.6 s and
        /// keep the plumes hidden until BurstVenom stamps a real start time.
        /// </summary>
        private float burstStarted = -1000f;
        private Vector3 burstOrigin;
        private Texture2D cloud;

        internal float Health { get; private set; }
        internal double OpenedAt { get; private set; }
        /// <summary>
        /// Health is 0 both while the horn is dormant and after it breaks, so Active alone cannot
        /// tell these apart; the broken flag does.
        /// </summary>
        internal bool Active => Health > 0f;
        internal bool ConfirmedBroken => broken && Health <= 0f;
        internal string SideLabel => side > 0 ? "rechtes Stirnhorn" : "linkes Stirnhorn";
        internal MeshCollider SolidContact { get; private set; }

        /// <summary>Multiplayer recovery is formula-driven. Zero means already opened-and-destroyed;
        /// a positive recovered value is the exact finale remainder for this client.</summary>
        internal void SetCoopHealth(float hp)
        {
            // A zero or negative recovered value means the horn was already opened and destroyed.
            // HideBroken returns early if it has already run.
            if (hp <= 0f)
            {
                Health = 0f;
                HideBroken();
                return;
            }
            // A horn that is not yet active must go through Activate to get its visuals and
            // timers. Under SeaHatred, RearmHatred first clears the broken flag, which Activate
            // would otherwise refuse. If Activate fails, Health keeps its old value.
            if (!Active)
            {
                if (boss.Emotes.SeaHatred) RearmHatred();
                if (!Activate(JormungandrCombatClock.Now, hp)) return;
            }
            // For an already open horn only the remaining health is overwritten; OpenedAt and the
            // poison timer are kept.
            Health = hp;
        }

        internal void DisableSolidContact()
        {
            if (SolidContact != null) SolidContact.enabled = false;
        }

        internal void Initialize(JormungandrWorldBoss owner, int hornSide)
        {
            boss = owner;
            side = hornSide;
            // Uses the boss's layer, so raycasts and layer masks treat the horn like the rest of
            // the boss.
            gameObject.layer = owner.gameObject.layer;
            mesh = BuildHorn();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            horn = owner.CreateHeadAccessoryMaterial("Jörmungandr Stirnhorn", new Color(.23f,.25f,.27f));
            // The renderer only exists if a material was made. Without it, TryGetPerch returns
            // false and Pose keeps the collider off.
            if (horn != null) { hornRenderer = gameObject.AddComponent<MeshRenderer>(); hornRenderer.sharedMaterial = horn; }
            JormungandrDiagnostics.Event("HEAD_CREST_CREATED", "renderer=" + (hornRenderer != null) +
                " shader=" + (horn != null ? horn.shader.name : "missing"));
            // The collider starts disabled; Pose is what later turns it on. Convex is set before
            // the mesh is assigned.
            SolidContact = gameObject.AddComponent<MeshCollider>();
            SolidContact.enabled = false;
            SolidContact.convex = true;
            SolidContact.sharedMesh = mesh;
            Dress(false);
        }

        /// <summary>
        /// Builds five hexagonal rings along a spine in the local YZ plane (30 vertices), then adds
        /// the tip as vertex 30. Radius shrinks from 0.76 to 0.15 toward the point.
        /// </summary>
        private static Mesh BuildHorn()
        {
            // Curving solid from brow root to point, rather than a mounted prop.
            Vector3[] spine = { new Vector3(0, -.8f, .06f), new Vector3(0, .43f, .04f), new Vector3(0, 1.52f, -.37f),
                new Vector3(0, 2.05f, -1.12f), new Vector3(0, 1.77f, -1.78f) };
            float[] radius = { .76f, .72f, .55f, .33f, .15f }; Vector3 tip = new Vector3(0, 1.34f, -2.33f);
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            for (int ring = 0; ring < spine.Length; ring++)
            {
                Vector3 next = ring + 1 < spine.Length ? spine[ring + 1] : tip;
                // Each ring faces along the difference of its neighbours. The first ring uses
                // itself and the next point; the last ring uses the previous point and the tip.
                Vector3 axis = (next - spine[Mathf.Max(0, ring - 1)]).normalized;
                // Because the spine has x = 0, crossing local right with the axis gives a second
                // in-plane direction. Together with right, it spans the ring's plane.
                Vector3 side = Vector3.Cross(Vector3.right, axis).normalized;
                for (int i = 0; i < 6; i++)
                {
                    // The half-step offset puts vertices at 30°, 90°, … 330°. b wraps within the
                    // ring: for ring 2, i 5, a is 17 and b is 12.
                    float angle = (i + .5f) * Mathf.PI / 3f; int a = ring * 6 + i, b = ring * 6 + (i + 1) % 6;
                    vertices.Add(spine[ring] + radius[ring] * (Vector3.right * Mathf.Cos(angle) + side * Mathf.Sin(angle)));
                    // Each quad between this ring and the next becomes two triangles; the last
                    // ring fans into the tip vertex at index spine.Length*6 = 30.
                    if (ring + 1 < spine.Length) triangles.AddRange(new[] { a, a + 6, b, b, a + 6, b + 6 });
                    else triangles.AddRange(new[] { a, spine.Length * 6, b });
                }
            }
            vertices.Add(tip);
            // Closes the base hexagon (vertices 0–5) with a four-triangle fan from vertex 0.
            for (int i = 1; i < 5; i++) triangles.AddRange(new[] { 0, i, i + 1 });
            var result = new Mesh { name = "Jörmungandr gebogenes Stirnhorn", vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            result.RecalculateNormals(); result.RecalculateBounds();
            return result;
        }

        internal void HideBroken()
        {
            // Once broken, repeated calls from SetCoopHealth or Damage do nothing more.
            if (broken) return;
            broken = true; Health = 0f; DisableSolidContact();
            if (hornRenderer != null) hornRenderer.enabled = false;
            if (venomCracks != null) foreach (var crack in venomCracks) crack.enabled = false;
            if (plumes != null) foreach (var plume in plumes) if (plume != null) plume.gameObject.SetActive(false);
        }

        internal bool TryGetPerch(out Vector3 position, out Vector3 up, out Vector3 forward)
        {
            // The local point is scaled by the current Dress scale, so the perch sits higher on a
            // posed active-size horn than on a dormant one.
            position = transform.TransformPoint(new Vector3(0f, 2.36f, -1.12f));
            up = transform.up; forward = transform.forward;
            // A perch is offered only for a dormant horn that is intact and visibly rendered.
            return !broken && !Active && hornRenderer != null && hornRenderer.enabled;
        }

        internal bool OwnsContact(JormungandrWorldBoss owner, Collider candidate)
        {
            return owner == boss && candidate == SolidContact;
        }

        /// <summary>A released verdict is a renewed head-forge solely while the sea still dreams.</summary>
        internal void RearmHatred()
        {
            // Outside SeaHatred a broken horn stays broken. Inside it, the horn returns to dormant
            // with Health 0, not active. The collider comes back at the next Pose.
            if (!boss.Emotes.SeaHatred) return;
            broken = false; Health = 0f; lastHit = null; lastStrike = 0f;
            if (hornRenderer != null) hornRenderer.enabled = true;
            Dress(false);
        }

        /// <summary>Return one head crest to its invitation state for deterministic ledger testing.</summary>
        internal void ResetHatredTest()
        {
            // Clearing burstStarted ends any running burst on the next LateUpdate. Emission is
            // cleared by hand because Dress(false) never turns it off.
            RearmHatred(); burstStarted = -1000f;
            if (horn != null)
            {
                horn.DisableKeyword("_EMISSION");
                if (horn.HasProperty("_EmissionColor")) horn.SetColor("_EmissionColor", Color.black);
            }
            if (venomCracks != null) foreach (var crack in venomCracks) if (crack != null) crack.enabled = false;
            if (plumes != null) foreach (var plume in plumes) if (plume != null) plume.gameObject.SetActive(false);
        }

        internal bool Activate(double now, float health)
        {
            // A false return lets SetCoopHealth skip setting health on a horn that cannot open.
            if (broken || SolidContact == null || !gameObject.activeInHierarchy) return false;
            JormungandrAudio.Emit("crest_awaken", transform.position, .8f, 1f);
            OpenedAt = now;
            // The first poison tick is due 2 s after opening; PoisonDue then spaces later ticks 3
            // s apart.
            nextPoison = (float)now + 2f;
            if (hornRenderer != null) hornRenderer.enabled = true;
            Dress(true);
            Health = health;
            // Move and bake the authored crest pose before the client starts interpreting ray hits.
            Physics.SyncTransforms();
            // Effect setup errors are only logged as a warning; activation still reports success
            // and the horn is still damageable.
            try
            {
                if (plumes == null) CreatePlumes();
                foreach (var plume in plumes) if (plume != null) plume.gameObject.SetActive(true);
                if (venomCracks != null) foreach (var crack in venomCracks) crack.enabled = true;
            }
            catch (Exception effectError) { Debug.LogWarning("[Jormungandr] Giftnebel: " + effectError.Message); }
            JormungandrDiagnostics.Event("ACHTZAEHNE_CREST_OPEN", "side=" + side + " hp=" + Health +
                " collider=" + SolidContact.enabled + " bounds=" + SolidContact.bounds +
                " renderer=" + (hornRenderer != null && hornRenderer.enabled &&
                    hornRenderer.gameObject.activeInHierarchy) + " world=" + transform.position +
                " plumeCount=" + (plumes?.Length ?? 0) + " hatred=" + boss.Emotes.SeaHatred);
            return true;
        }

        private void Dress(bool active)
        {
            // Active horns are 2.5 units and dormant ones 1.75, which also scales the convex
            // collider.
            transform.localScale = Vector3.one * (active ? 2.5f : 1.75f);
            if (horn == null) return;
            var color = active ? new Color(.28f,.74f,.12f) : new Color(.23f,.25f,.27f);
            // Sets the tint under whichever of the three colour names the shader has, so it works
            // across shaders.
            foreach (var property in new[] { "_Color", "_BaseColor", "_TintColor" }) if (horn.HasProperty(property)) horn.SetColor(property, color);
            if (horn.HasProperty("_Glossiness")) horn.SetFloat("_Glossiness", .22f);
            if (active && horn.HasProperty("_EmissionColor"))
            {
                horn.EnableKeyword("_EMISSION"); horn.SetColor("_EmissionColor", new Color(.25f,.59f,.055f));
            }
        }

        /// <summary>
        /// side is ±1, so the −19° lean about forward and the 13° twist about up mirror between the
        /// left and right horns.
        /// </summary>
        internal void Pose(Vector3 point, Vector3 forward, Vector3 up)
        {
            var leaning = Quaternion.AngleAxis(-19f * side, forward);
            var twist = Quaternion.AngleAxis(13f * side, up);
            transform.SetPositionAndRotation(point, twist * leaning * Quaternion.LookRotation(forward, up));
            // The collider is active only on an intact, rendered horn and never during the boss's
            // spawn emergence. It is recomputed on every pose.
            if (SolidContact != null) SolidContact.enabled = !broken && !boss.SpawnEmergenceActive && hornRenderer != null;
            // The pose is logged only once, the first time the point is above sea level.
            if (poseLogged || !(point.y > boss.SeaLevel)) return; poseLogged = true;
            JormungandrDiagnostics.Event("HEAD_CREST_POSED", "position=" + point + " renderer=" +
                (hornRenderer != null && hornRenderer.enabled) + " solid=" + (SolidContact != null && SolidContact.enabled));
        }

        private void LateUpdate()
        {
            // Plumes exist only after an Activate call has created them.
            if (plumes == null) return;
            var view = Camera.main;
            if (Active)
            {
                // Active motion is timed on the combat clock from OpenedAt, while the burst branch
                // uses Time.time to match BurstVenom.
                float age = (float)JormungandrCombatClock.Now - (float)OpenedAt;
                for (int i = 0; i < plumes.Length; i++)
                {
                    // A continuous venom character creates its own forward plume. Several are seeded,
                    // rather than pacing once to an upper ring and stopping after one expansion.
                    float phase = Mathf.Repeat(age * (.48f + (i % 4) * .04f) + i * .137f, 1f);
                    // The plumes are shared in turn across the three crack seats.
                    var seat = CrackSeat(i % 3);
                    // Stepping each plume by 2.39996 rad spreads their directions apart, and the
                    // whole set turns at 0.73 rad/s.
                    float angle = i * 2.39996f + age * .73f;
                    float reach = phase * (1f + (i % 5) * .43f);
                    var plume = plumes[i];
                    // Positions are local to the horn, so plumes follow it. Height rises by
                    // 0.28·phase but drops quadratically, so each plume sinks, and z drifts back
                    // by 0.36·phase.
                    plume.position = transform.TransformPoint(seat + new Vector3(Mathf.Cos(angle) * reach,
                        -phase * phase * (1f + (i % 4) * .36f) + .28f * phase, Mathf.Sin(angle) * reach - phase * .36f));
                    plume.localScale = Vector3.one * (.43f + phase * (1.6f + (i % 4) * .31f));
                    if (view != null) plume.rotation = view.transform.rotation;
                    // Fades in by phase ≈ 0.11, then fades out toward 0 at phase 1; at phase 0.5
                    // opacity is 1 × 0.5 × 0.76 = 0.38.
                    float opacity = Mathf.SmoothStep(0f, 1f, phase * 9f) * (1f - phase) * .76f;
                    SetPlumeTint(i, Color.Lerp(new Color(.68f,.93f,.23f), new Color(.23f,.46f,.075f), phase), opacity);
                }
                if (venomCracks != null) for (int i = 0; i < venomCracks.Length; i++)
                {
                    // Crack alpha pulses between 0.57 and 0.97, with each crack offset by one
                    // radian.
                    float glow = .77f + .2f * Mathf.Sin(age * 4.7f + i);
                    venomCracks[i].startColor = new Color(.66f,.98f,.29f,glow);
                    venomCracks[i].endColor = new Color(.29f,.57f,.09f,glow * .65f);
                }
            }
            else
            {
                float age = Time.time - burstStarted;
                // After 1.6 s every plume is hidden and animation stops until the next burst or
                // activation.
                if (age >= 1.6f) { foreach (var plume in plumes) if (plume.gameObject.activeSelf) plume.gameObject.SetActive(false); return; }
                float normalized = Mathf.Clamp01(age / 1.6f);
                for (int i = 0; i < plumes.Length; i++)
                {
                    float angle = i * 2.39996f;
                    // The square root makes the cloud spread fast at first: at a quarter of the
                    // time it has reached half its final radius of 3.2–8.6.
                    float expansion = Mathf.Sqrt(normalized) * (3.2f + (i % 7) * .9f);
                    var plume = plumes[i];
                    // Positions are set in world space around the captured burstOrigin, so the
                    // burst stays where the horn broke even while the boss moves.
                    plume.position = burstOrigin + new Vector3(Mathf.Cos(angle) * expansion,
                        Mathf.Sin(Mathf.PI * normalized) * (1.4f + i % 4) - normalized * 1.9f, Mathf.Sin(angle) * expansion);
                    plume.localScale = Vector3.one * (.56f + normalized * (2f + (i % 5) * .35f));
                    if (view != null) plume.rotation = view.transform.rotation;
                    // Venom expands, weakens and grounds rather than migrating away from the crest.
                    float opacity = Mathf.Pow(1f - normalized, 1.6f) * .64f;
                    SetPlumeTint(i, new Color(.62f,.9f,.25f), opacity);
                }
            }
        }

        private static Vector3 CrackSeat(int i)
        {
            switch (i) { case 0: return new Vector3(.64f,.41f,.06f); case 1: return new Vector3(-.52f,1.24f,-.27f); default: return new Vector3(.3f,1.82f,-.88f); }
        }

        private void SetPlumeTint(int i, Color color, float opacity)
        {
            // plumeRenderers is indexed in step with plumes, as CreatePlumes fills both in the
            // same loop.
            color.a = opacity; plumeTint.SetColor("_Color", color); plumeRenderers[i].SetPropertyBlock(plumeTint);
        }

        private void BurstVenom()
        {
            // A horn never activated has no plumes, so breaking it shows no burst.
            if (plumes == null) return;
            // BurstVenom is called after HideBroken, which deactivates the plumes; it turns them
            // back on at the origin.
            burstOrigin = transform.TransformPoint(new Vector3(0f, 1.2f, -.4f));
            burstStarted = Time.time;
            foreach (var plume in plumes) { plume.position = burstOrigin; plume.gameObject.SetActive(true); }
        }

        internal bool PoisonDue(float now)
        {
            // Callers poll this; it returns true at most once every 3 s and only while the horn is
            // active.
            if (!Active || now < nextPoison) return false;
            nextPoison = now + 3f; return true;
        }

        private void CreatePlumes()
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) return;
            // Builds a 48×48 white texture whose alpha is a noisy round blob: zero at the corners
            // and at most about 167 in the middle.
            cloud = new Texture2D(48,48,TextureFormat.RGBA32,false);
            var pixels = new Color32[48*48];
            for (int y = 0; y < 48; y++) for (int x = 0; x < 48; x++)
            {
                float u = (x - 23.5f) / 23.5f, v = (y - 23.5f) / 23.5f;
                float noise = Mathf.PerlinNoise(x * .12f, y * .12f);
                float edge = Mathf.Clamp01(1f - (u * u + v * v) * 1.12f);
                float breakup = Mathf.PerlinNoise(x * .21f + y * .09f, y * .19f + 7.5f);
                pixels[y*48+x] = new Color32(255,255,255,(byte)(edge * edge * (21f + 146f * noise) * (.55f + .45f * breakup)));
            }
            cloud.wrapMode = TextureWrapMode.Clamp;
            // Apply(false, true) uploads the pixels without mipmaps and makes the texture
            // unreadable from scripts.
            cloud.SetPixels32(pixels); cloud.Apply(false,true);
            fog = new Material(shader) { mainTexture = cloud };
            plumeMesh = new Mesh { name = "Giftnebel-Billboard" };
            plumeMesh.vertices = new[] { new Vector3(-.5f,-.5f,0),new Vector3(-.5f,.5f,0),new Vector3(.5f,.5f,0),new Vector3(.5f,-.5f,0) };
            plumeMesh.uv = new[] { Vector2.zero,Vector2.up,Vector2.one,Vector2.right };
            plumeMesh.triangles = new[] { 0,1,2,0,2,3 };
            plumes = new Transform[25]; plumeRenderers = new MeshRenderer[plumes.Length];
            venomCrackMaterial = new Material(shader);
            // There is one crack per CrackSeat. The sign of the seat's x mirrors the zigzag, so
            // seat 1, with negative x, bends the other way.
            venomCracks = new LineRenderer[3];
            for (int i = 0; i < venomCracks.Length; i++)
            {
                var crackObject = new GameObject("Jorm glimmender Giftriss"); crackObject.transform.SetParent(transform,false);
                var crack = crackObject.AddComponent<LineRenderer>(); crack.sharedMaterial = venomCrackMaterial;
                crack.useWorldSpace = false; crack.positionCount = 5; crack.startWidth = .048f; crack.endWidth = .015f;
                var seat = CrackSeat(i); float side = Mathf.Sign(seat.x);
                crack.SetPositions(new[] { seat + new Vector3(.1f*side,-.28f,.07f), seat + new Vector3(.04f*side,-.14f,-.04f),
                    seat, seat + new Vector3(-.045f*side,.14f,-.05f), seat + new Vector3(-.11f*side,.28f,-.15f) });
                venomCracks[i] = crack;
            }
            for (int i = 0; i < plumes.Length; i++)
            {
                var plume = new GameObject("Giftnebel"); plume.AddComponent<MeshFilter>().sharedMesh = plumeMesh;
                var renderer = plume.AddComponent<MeshRenderer>(); renderer.sharedMaterial = fog;
                plumeRenderers[i] = renderer; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Plumes are children of the horn, so they are hidden, shown and destroyed with
                // it.
                plumes[i] = plume.transform; plumes[i].SetParent(transform,false);
            }
        }

        public DestructibleType GetDestructibleType() { return DestructibleType.Character; }

        public void Damage(HitData hit)
        {
            // A client-only arena cannot be allowed to sample stale offline permission: a killed head
            // remains recoverable and is forwarded to its server authority before any color or claim.
            if (JormungandrCoopRuntime.ForwardHit(boss, hit, "crest", 0, side.ToString(CultureInfo.InvariantCulture), JormRune.None)) return;
            if (!boss.ArenaAllowsDamage(hit)) return;
            // A closed crest still takes pickaxe body-mining hits.
            if (broken || SolidContact == null || !SolidContact.enabled || hit == null) return;
            // A dormant horn passes the raw damage to the boss's mining handler and keeps its own
            // health.
            if (!Active)
            {
                if (boss.ApplyMiningHit(hit, 0, hit.GetTotalDamage(), JormRune.None)) JormungandrDiagnostics.Event("HEAD_CREST_BODY_HIT", "side=" + side);
                return;
            }
            // The same HitData object counts only once. A further 0.08 s cooldown blocks rapid
            // hits, and only Player attackers hurt an open horn.
            if (ReferenceEquals(hit, lastHit) || Time.time < lastStrike || !(hit.GetAttacker() is Player)) return;
            float damage = hit.GetTotalDamage() * JormungandrCombatRunes.WeaponBonus(hit);
            if (damage <= 0f || float.IsNaN(damage) || float.IsInfinity(damage)) return;
            lastHit = hit; lastStrike = Time.time + .08f;
            // Damage is capped at remaining health: with 30 left and 50 incoming, 30 is accepted,
            // shown and logged, and Health becomes 0.
            float accepted = Mathf.Min(damage, Health); Health -= accepted;
            JormungandrAudio.Emit(Health <= 0f ? "crest_break" : "armor_hit", hit.m_point, 1f, 1f);
            DamageText.instance?.ShowText(DamageText.TextType.Normal, hit.m_point, accepted);
            JormungandrDiagnostics.Event("ACHTZAEHNE_CREST_HIT", "side=" + side + " damage=" + accepted + " hp=" + Health);
            // While health remains, progress is saved; the killing blow instead hides the horn,
            // starts the burst and notifies the boss combat.
            if (Active) { Plugin.Instance?.SaveResourceProgress(boss); return; }
            HideBroken(); BurstVenom();
            boss.Combat?.OnFinaleCrestBroken(this);
        }

        private void OnDestroy()
        {
            // Frees the meshes, materials and texture made at runtime, which Unity does not
            // release when the object is destroyed.
            if (mesh != null) Destroy(mesh);
            if (horn != null) Destroy(horn);
            if (fog != null) Destroy(fog);
            if (venomCrackMaterial != null) Destroy(venomCrackMaterial);
            if (cloud != null) Destroy(cloud);
            if (plumeMesh != null) Destroy(plumeMesh);
        }
    }
}
