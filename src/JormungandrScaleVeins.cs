/*
 * Builds and runs 24 mineable ore veins on the serpent's body sections, and registers the scale
 * item that the serpent's surface loot uses. The constructor builds one five-rock mesh set and
 * creates every vein inactive. Pose later binds each vein lazily to a section's support collider
 * by casting a ray down onto that collider's mesh, then turns its colliders and visual on.
 * RenderPose moves the visuals into each section's live body frame. Pickaxe hits reach Mine,
 * either through RouteMiningHit (nearest vein) or CoopMine (by index); Mine lowers vein health,
 * drops ore on break and costs the miner health. Encode, Extract and Restore keep the per-vein
 * health inside a '~'-delimited state string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Owns the veins, their shared meshes and materials, and the map from each collider back to
    /// its vein.
    /// </summary>
    sealed class JormungandrScaleVeins
    {
        internal const string Prefab = "Jormungandr_Schuppe";
        /// <summary>
        /// Save markers, newest first. Values after SaveSuffix are stored health; after the older
        /// markers Restore rescales them to the current VeinHealth.
        /// </summary>
        const string SaveSuffix = "~VEINS4=";
        const string LastSuffix = "~VEINS3=";
        const string PreviousSuffix = "~VEINS2=";
        const float PreviousHealth = 576f;
        const string LegacySuffix = "~VEINS=";
        /// <summary>
        /// Vein count; Encode writes exactly this many values and Restore rejects any other count.
        /// </summary>
        const int Count = 24;
        /// <summary>
        /// Full health of one vein; Restore clamps every loaded value into 0..VeinHealth.
        /// </summary>
        internal const float VeinHealth = 800f;
        readonly JormungandrWorldBoss boss;
        /// <summary>
        /// Submesh materials in the order slate, fracture face, mineral vein; each is null on a
        /// headless host or when no supported shader is found.
        /// </summary>
        readonly Material dark, bright, edge;
        /// <summary>
        /// All five rocks merged into one three-submesh mesh; it is drawn by every visual, and its
        /// bounds become each vein's LocalBounds.
        /// </summary>
        readonly Mesh cluster;

        /// <summary>
        /// Registers the scale item as a clone of the game's "SerpentScale" prefab, makes it heavy,
        /// non-stacking beyond 10 and floating, then adds it to the item manager. It throws if the
        /// clone has no ItemDrop.
        /// </summary>
        internal static void Register()
        {
            CustomItem item = new(Prefab, "SerpentScale", new()
            {
                Name = "Jörmungandr-Schuppe",
                Description = "Eine messerscharfe Platte von der Haut der Weltenschlange.",
                StackSize = 10
            });
            if (item.ItemDrop == null)
                throw new InvalidOperationException("Valheim-Schuppenmodell fehlt");
            item.ItemDrop.m_itemData.m_shared.m_weight = 5f;
            // No auto pickup or despawn, so loot floats on the surface until a player collects it
            // (auto pickup is turned off after ApplyModelIcon, which turns it on).
            item.ItemDrop.m_autoDestroy = false;
            // Floating is added only if the clone lacks it, so it is never duplicated.
            if (item.ItemDrop.GetComponent<Floating>() == null) item.ItemDrop.gameObject.AddComponent<Floating>();
            item.ItemDrop.gameObject.AddComponent<JormungandrSurfaceLoot>();
            JormungandrInventoryArt.ScaleModel(item.ItemDrop);
            ItemManager.Instance.AddItem(item);
            JormungandrWorldForge.ApplyModelIcon(item.ItemDrop);
            item.ItemDrop.m_autoPickup = false;
        }
        /// <summary>
        /// Indexed by vein.Index; lastMining holds each vein's last accepted mining time for the
        /// hit throttle in Mine.
        /// </summary>
        readonly JormungandrScaleVein[] veins = new JormungandrScaleVein[Count];
        /// <summary>
        /// One mesh per rock of the cluster; each vein gets one convex collider per rock, so its
        /// collision follows the cluster closer than a single hull would.
        /// </summary>
        readonly Mesh[] rocks = new Mesh[5];
        /// <summary>
        /// Holds each of the 24 × 5 = 120 rock colliders with its owning vein; ColliderCount,
        /// OwnsCollider and TryGetPhysicalSection all read it.
        /// </summary>
        readonly Dictionary<Collider, JormungandrScaleVein> contactOwners = new();
        readonly float[] lastMining = new float[Count];

        internal JormungandrScaleVeins(JormungandrWorldBoss boss, Transform parent)
        {
            this.boss = boss;
            dark = OreMaterial("Schiefer", "slate");
            bright = OreMaterial("Bruchflaeche", "face");
            edge = OreMaterial("Mineralader", "vein");
            Mesh shard = BuildShard();
            // Per-rock tables, matched by index: local position, scale, Euler rotation and submesh
            // (0 slate, 1 face, 2 vein). The first entry is the wide base rock.
            Vector3[] positions = { Vector3.up * .1f, new(-.44f, .28f, -.32f), new(.36f, .37f, .28f), new(-.06f, .44f, -.1f), new Vector3(-.5f, .14f, .48f) };
            Vector3[] sizes = { new(1.65f, .75f, 1.95f), new(.95f, .82f, 1.22f), new(1.03f, 1.15f, 1.35f), new(.52f, .32f, .88f), new(.55f, .45f, .65f) };
            Vector3[] angles = { new(0f, 10f, 0f), new(8f, -24f, -12f), new(-12f, 28f, 14f), new(18f, -14f, 8f), new(6f, 42f, -8f) };
            int[] materials = { 0, 0, 1, 2, 1 };
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var groups = new List<int>[] { new(), new(), new() };
            for (int i = 0; i < rocks.Length; i++)
            {
                Vector3 localPosition = positions[i], localSize = sizes[i], localAngles = angles[i];
                Matrix4x4 matrix = Matrix4x4.TRS(localPosition, Quaternion.Euler(localAngles), localSize);
                // Mesh.vertices returns a fresh array, so each rock transforms its own copy of the
                // unscaled shard and the transforms never pile up.
                Vector3[] source = shard.vertices;
                for (int j = 0; j < source.Length; j++) source[j] = matrix.MultiplyPoint3x4(source[j]);
                rocks[i] = new Mesh { name = "Jorm179_Gesteinsbrocken_" + i, vertices = source, triangles = shard.triangles, uv = shard.uv };
                rocks[i].RecalculateNormals(); rocks[i].RecalculateBounds();
                // Shifts shard indices into the merged list: with N shard vertices, rock 2's
                // triangles point at 2N and upward.
                int offset = vertices.Count;
                vertices.AddRange(source); uvs.AddRange(shard.uv);
                // Sorts the rock's triangles into the submesh of its material, so rocks 3 and 5
                // share the face submesh.
                foreach (int index in shard.triangles) groups[materials[i]].Add(offset + index);
            }
            UnityEngine.Object.Destroy(shard);
            cluster = new Mesh { name = "Jorm179_Geschlossene_Schlangenerzader", subMeshCount = 3 };
            cluster.SetVertices(vertices); cluster.SetUVs(0, uvs);
            // Submesh i is drawn with sharedMaterials[i], which matches the dark, bright, edge
            // order set below.
            for (int i = 0; i < 3; i++) cluster.SetTriangles(groups[i], i);
            cluster.RecalculateNormals(); cluster.RecalculateBounds();
            for (int i = 0; i < Count; i++)
            {
                // Spreads veins evenly over sections 1 to 79: i = 0 gives 1, i = 23 gives 79, i =
                // 12 gives about 41.7. The fractional part later picks the position along the
                // section.
                float bone = Mathf.Lerp(1, 79, i / 23f);
                // Side offset: even indices go negative; multiples of 3 sit at .48, the rest at
                // .28. So i = 0 is -.48, i = 1 is +.28, i = 3 is +.48 and i = 4 is -.28.
                float offset = ((i % 2 == 0) ? -1 : 1) * (i % 3 == 0 ? .48f : .28f);
                GameObject gameObject = new("Jormungandr_Schuppenader_" + (i + 1));
                gameObject.layer = boss.gameObject.layer;
                gameObject.transform.SetParent(parent, false);
                JormungandrScaleVein vein = gameObject.AddComponent<JormungandrScaleVein>();
                vein.Initialize(this, i, bone, offset);
                vein.LocalBounds = cluster.bounds;
                vein.Contacts = new MeshCollider[rocks.Length];
                for (int j = 0; j < rocks.Length; j++)
                {
                    MeshCollider contact = gameObject.AddComponent<MeshCollider>();
                    // Colliders start disabled; only Pose turns them on, once the vein is bound
                    // and contacts are wanted.
                    contact.enabled = false;
                    contact.convex = true;
                    contact.isTrigger = false;
                    contact.sharedMesh = rocks[j];
                    vein.Contacts[j] = contact;
                    contactOwners.Add(contact, vein);
                }
                // Visuals exist only on a rendering client with all three materials. Otherwise
                // Visual stays null and RenderPose skips the vein.
                if (!JormungandrNetworkSession.Headless && dark && bright && edge)
                {
                    GameObject visual = new("Jorm179_Verwachsene_Erzader_" + (i + 1));
                    visual.layer = gameObject.layer;
                    // The visual is parented to the shared parent, not to the vein, because Bind
                    // moves the vein under a support collider. RenderPose places the visual from
                    // the body frame instead.
                    visual.transform.SetParent(parent, false);
                    visual.AddComponent<MeshFilter>().sharedMesh = cluster;
                    visual.AddComponent<MeshRenderer>().sharedMaterials = new[] { dark, bright, edge };
                    vein.Visual = visual.transform; visual.SetActive(false);
                }
                veins[i] = vein;
                // Veins stay inactive until Pose binds them.
                gameObject.SetActive(false);
            }
            JormungandrDiagnostics.Event("ORE_SURFACE_ART",
                "opaque=true meshColliders=" + contactOwners.Count + " individualRocks=5 cachedSurfaceAnchor=true renderFrame=liveBodySection");
        }

        /// <summary>
        /// Gets a material from the boss's head-accessory factory, or else from the weapon shader,
        /// and forces it opaque. It zeroes blend mode and destination blend, sets source blend and
        /// depth write to 1, strips transparency keywords and normal/metallic maps, then applies
        /// the palette. It returns null when headless or when no supported shader is found.
        /// </summary>
        Material OreMaterial(string label, string palette)
        {
            if (JormungandrNetworkSession.Headless) return null;
            Material material = boss.CreateHeadAccessoryMaterial("Jorm179_Erz_" + label, Color.white);
            if (material == null)
            {
                Shader shader = JormungandrWeaponTest.FindWeaponShader();
                if (!shader || !shader.isSupported) return null;
                material = new Material(shader) { name = "Jorm179_Erz_" + label };
            }
            // 2000 is Unity's opaque geometry queue, so the ore draws with solid geometry rather
            // than after it.
            material.renderQueue = 2000;
            material.SetOverrideTag("RenderType", "Opaque");
            foreach (string property in new[] { "_Mode", "_Surface", "_DstBlend" }) if (material.HasProperty(property)) material.SetFloat(property, 0f);
            foreach (string property in new[] { "_SrcBlend", "_ZWrite" }) if (material.HasProperty(property)) material.SetFloat(property, 1f);
            material.DisableKeyword("_ALPHABLEND_ON"); material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.DisableKeyword("_ALPHATEST_ON"); material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
            material.DisableKeyword("_NORMALMAP");
            if (material.HasProperty("_MetallicGlossMap")) material.SetTexture("_MetallicGlossMap", null);
            material.DisableKeyword("_METALLICGLOSSMAP");
            JormungandrEquipmentArt.Ore(material, palette);
            return material;
        }

        /// <summary>
        /// Makes a plain tinted material, preferring the shader of the registered SerpentScale
        /// prefab. It falls back to Custom/Creature, then Standard, and returns null if none is
        /// supported. It uses a white main texture so the tint alone gives the color.
        /// </summary>
        internal static Material SurfaceMaterial(Color color)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("SerpentScale") : null;
            Material source = prefab != null ? prefab.GetComponentInChildren<Renderer>(true)?.sharedMaterial : null;
            Shader shader = source != null ? source.shader : null;
            // Unity's error shader is treated as missing, so a broken prefab shader falls through
            // to the fallbacks.
            if (shader == null || !shader.isSupported || shader.name == "Hidden/InternalErrorShader") shader = Shader.Find("Custom/Creature");
            if (shader == null || !shader.isSupported) shader = Shader.Find("Standard");
            if (shader == null || !shader.isSupported) return null;
            Material material = new(shader);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .28f);
            return material;
        }

        /// <summary>
        /// Builds one faceted rock. A six-point outline gives a lower ring 0.18 below and an upper
        /// ring scaled to 92% and 0.24 above, plus two off-center peak points; ConvexPiece hulls
        /// these points. It returns null if ConvexPiece does.
        /// </summary>
        static Mesh BuildShard()
        {
            Vector3[] points = { new(-.36f, 0, -.5f), new(.25f, 0, -.46f), new(.5f, 0, -.07f), new(.27f, 0, .3f), new(-.09f, 0, .5f), new(-.46f, 0, .2f) };
            var all = new List<Vector3>();
            foreach (Vector3 p in points) { all.Add(p - Vector3.up * .18f); all.Add(p * .92f + Vector3.up * .24f); }
            all.Add(new Vector3(-.11f, .7f, -.16f)); all.Add(new Vector3(.17f, .57f, .12f));
            Mesh mesh = JormungandrHeadSurface.ConvexPiece(all, "Jormungandr_Schuppenader_Splitter");
            if (mesh == null) return null;
            Vector3[] source = mesh.vertices;
            int[] triangles = mesh.triangles;
            var faceVertices = new Vector3[triangles.Length];
            // Unshares vertices: corner i of the index list gets its own vertex i.
            // RecalculateNormals then shades each face flat instead of smoothing across edges.
            for (int i = 0; i < triangles.Length; i++) { faceVertices[i] = source[triangles[i]]; triangles[i] = i; }
            mesh.Clear();
            mesh.vertices = faceVertices;
            mesh.triangles = triangles;
            var uv = new Vector2[faceVertices.Length];
            for (int i = 0; i < uv.Length; i += 3)
            {
                // Planar UVs per face from the face normal's dominant axis: a mostly-up face maps
                // (x, z), a mostly-sideways-x face maps (z, y), others map (x, y).
                Vector3 n = Vector3.Cross(faceVertices[i + 1] - faceVertices[i], faceVertices[i + 2] - faceVertices[i]);
                for (int j = 0; j < 3; j++)
                {
                    Vector3 p = faceVertices[i + j];
                    uv[i + j] = Mathf.Abs(n.y) >= Mathf.Max(Mathf.Abs(n.x), Mathf.Abs(n.z)) ? new Vector2(p.x, p.z) :
                        Mathf.Abs(n.x) > Mathf.Abs(n.z) ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y);
                }
            }
            mesh.uv = uv;
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        internal int ColliderCount => contactOwners.Count;
        internal bool OwnsCollider(Collider contact) => contact != null && contactOwners.ContainsKey(contact);
        /// <summary>
        /// Gives the section a collider's vein is bound to. It returns false, with bone 0, for an
        /// unknown collider, and false with the section when the vein is not yet bound.
        /// </summary>
        internal bool TryGetPhysicalSection(Collider contact, out int bone)
        {
            bone = 0;
            if (contact == null || !contactOwners.TryGetValue(contact, out JormungandrScaleVein vein)) return false;
            bone = vein.SupportSection;
            return vein.Bound;
        }
        /// <summary>
        /// Ray/triangle test. The absolute determinant accepts either winding, and the small
        /// tolerances let rays on shared edges still hit. Distance is along the direction in its
        /// own units and must be non-negative and finite.
        /// </summary>
        internal static bool TryTriangle(Vector3 origin, Vector3 direction,
            Vector3 a, Vector3 b, Vector3 c, out float distance)
        {
            distance = 0f;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(direction, e2);
            float det = Vector3.Dot(e1, p);
            // A ray nearly parallel to the triangle's plane is a miss.
            if (Mathf.Abs(det) < .000001f) return false;
            float inv = 1f / det;
            Vector3 t = origin - a;
            float u = Vector3.Dot(t, p) * inv;
            if (u < -.00001f || u > 1.00001f) return false;
            Vector3 q = Vector3.Cross(t, e1);
            float v = Vector3.Dot(direction, q) * inv;
            if (v < -.00001f || u + v > 1.00001f) return false;
            distance = Vector3.Dot(e2, q) * inv;
            return distance >= 0f && !float.IsNaN(distance) && !float.IsInfinity(distance);
        }
        /// <summary>
        /// Places a vein on its section's support mesh. The section is floor(Bone) clamped to
        /// 0..80. A ray is cast down from 4 units above the mesh top, at x = center + extents ×
        /// Flank and z interpolated over the middle 90% of the section's length. Example: Bone 41.7
        /// gives section 41 and z at 70% between min.z·0.9 and max.z·0.9.
        /// </summary>
        bool Bind(JormungandrScaleVein vein)
        {
            int haulIndex = Mathf.Clamp(Mathf.FloorToInt(vein.Bone), 0, 80);
            MeshCollider support = boss.OreSupport(haulIndex);
            if (!support || !support.sharedMesh) return false;
            Mesh mesh = support.sharedMesh;
            Bounds bounds = mesh.bounds;
            float localFraction = vein.Bone - haulIndex;
            Vector3 localOrigin = new(bounds.center.x + bounds.extents.x * vein.Flank, bounds.max.y + 4f,
                Mathf.Lerp(bounds.min.z * .9f, bounds.max.z * .9f, localFraction));
            Vector3 direction = Vector3.down;
            Vector3 bestNormal = Vector3.up;
            float best = float.PositiveInfinity;
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                // Keeps only the closest hit over all triangles, so the top surface wins over
                // faces underneath.
                if (!TryTriangle(localOrigin, direction, a, b, c, out float hit) || hit >= best) continue;
                best = hit;
                bestNormal = Vector3.Cross(b - a, c - a).normalized;
                // Flips the normal to face against the downward ray, i.e. outward from the hit
                // face, whatever the triangle winding.
                if (Vector3.Dot(bestNormal, direction) > 0f) bestNormal = -bestNormal;
            }
            // No hit leaves the vein unbound; Pose tries again on its next call.
            if (float.IsPositiveInfinity(best)) return false;
            Vector3 tangent = Vector3.ProjectOnPlane(Vector3.forward, bestNormal);
            // A normal close to world forward makes the forward projection vanish, so right is
            // used as the tangent instead.
            if (tangent.sqrMagnitude < .001f) tangent = Vector3.ProjectOnPlane(Vector3.right, bestNormal);
            // Sinks the anchor 0.1 along the normal so the rock base sits in the skin instead of
            // floating on it.
            vein.AnchorPosition = localOrigin + direction * best - bestNormal * .1f;
            // Index × 137 mod 360 varies the yaw per vein: index 1 gives 137°, 2 gives 274°, 3
            // gives 51°.
            vein.AnchorRotation = Quaternion.LookRotation(tangent, bestNormal) *
                Quaternion.Euler(0f, vein.Index * 137 % 360, 0f);
            vein.SupportSection = haulIndex;
            vein.Support = support;
            // Parenting to the support makes the colliders follow that body section; the anchor
            // values are in its local space.
            vein.transform.SetParent(support.transform, false);
            // Size is a quarter of the section width, clamped to 0.35..1. A width of 2 gives 0.5;
            // a width of 6 is capped at 1.
            vein.Size = Mathf.Clamp(bounds.size.x * .25f, .35f, 1f);
            vein.transform.localScale = Vector3.one * vein.Size;
            if (vein.Visual) vein.Visual.localScale = Vector3.one * vein.Size;
            vein.transform.localPosition = vein.AnchorPosition;
            vein.transform.localRotation = vein.AnchorRotation;
            vein.Bound = true;
            JormungandrDiagnostics.Event("ORE_SURFACE_BIND",
                "vein=" + vein.Index + " section=" + haulIndex + " local=" + vein.AnchorPosition +
                " convexContacts=" + vein.Contacts.Length);
            return true;
        }
        /// <summary>
        /// Per live vein: bind if needed, activate, and enable its colliders only when contacts are
        /// requested and the support collider is enabled. It then updates the visuals. Dead veins
        /// are never rebound or shown again.
        /// </summary>
        internal void Pose(bool contacts)
        {
            foreach (JormungandrScaleVein vein in veins)
            {
                if (vein.Health <= 0f) continue;
                if (!vein.Bound && !Bind(vein)) continue;
                if (!vein.gameObject.activeSelf) vein.gameObject.SetActive(true);
                bool enabled = contacts && vein.Support != null && vein.Support.enabled;
                foreach (MeshCollider contact in vein.Contacts)
                    if (contact.enabled != enabled) contact.enabled = enabled;
            }
            RenderPose();
        }
        /// <summary>
        /// Puts each bound, living, active visual at bodyPosition + bodyRotation × anchor in the
        /// section's current body frame. Visuals are activated only after their first placement, so
        /// they never appear at a stale spot.
        /// </summary>
        internal void RenderPose()
        {
            foreach (JormungandrScaleVein vein in veins)
            {
                if (!vein.Visual || !vein.Bound || vein.Health <= 0f || !vein.gameObject.activeSelf) continue;
                if (!boss.OreVisualFrame(vein.SupportSection, out Vector3 bodyPosition, out Quaternion bodyRotation)) continue;
                vein.Visual.SetPositionAndRotation(bodyPosition + bodyRotation * vein.AnchorPosition,
                    bodyRotation * vein.AnchorRotation);
                if (!vein.Visual.gameObject.activeSelf) vein.Visual.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Uses pickaxe damage if any is present; otherwise total damage counts only for a
        /// Pickaxes-skill hit. Everything else, including null, yields 0.
        /// </summary>
        static float MiningDamage(HitData hit)
        {
            if (hit == null) return 0f;
            if (hit.m_damage.m_pickaxe > 0f) return hit.m_damage.m_pickaxe;
            return hit.m_skill == Skills.SkillType.Pickaxes
                ? hit.GetTotalDamage() : 0f;
        }

        /// <summary>
        /// Picks the active, contact-enabled vein whose local bounds box is closest to the hit
        /// point, measuring in vein-local units. The squared gap must be at most 2.25 (1.5 units).
        /// Example: 0.5 outside on x and y gives 0.5, which is accepted. It returns false for
        /// non-mining hits or when no vein is close enough.
        /// </summary>
        internal bool RouteMiningHit(HitData hit)
        {
            if (MiningDamage(hit) <= 0f) return false;
            JormungandrScaleVein vein = null;
            float nearest = 2.25f;
            foreach (JormungandrScaleVein candidate in veins)
            {
                if (!candidate.ContactEnabled || !candidate.gameObject.activeSelf) continue;
                Vector3 local = candidate.transform.InverseTransformPoint(hit.m_point) - candidate.LocalBounds.center;
                Vector3 extents = candidate.LocalBounds.extents;
                Vector3 distance = new(Mathf.Max(0f, Mathf.Abs(local.x) - extents.x),
                    Mathf.Max(0f, Mathf.Abs(local.y) - extents.y), Mathf.Max(0f, Mathf.Abs(local.z) - extents.z));
                if (distance.sqrMagnitude > nearest) continue;
                vein = candidate; nearest = distance.sqrMagnitude;
            }
            if (vein == null) return false;
            Mine(vein, hit);
            return true;
        }

        /// <summary>
        /// Applies a hit to a vein by index; indices outside 0..23 are ignored.
        /// </summary>
        internal void CoopMine(int index, HitData hit)
        {
            if (index >= 0 && index < veins.Length) Mine(veins[index], hit);
        }

        /// <summary>
        /// Resolves one mining hit. If the co-op runtime forwards the hit, nothing happens locally.
        /// Otherwise the hit must be from a living player within 7 m (49 = 7²), the boss must be
        /// alive and outside a scenario, and 0.08 s must have passed since the vein's last accepted
        /// hit. The hit then damages both the boss's shared health and the vein. Each accepted hit
        /// costs the player 5% of max health.
        /// </summary>
        internal void Mine(JormungandrScaleVein vein, HitData hit)
        {
            if (JormungandrCoopRuntime.ForwardHit(boss, hit, "ore", (int)vein.Bone, vein.Index.ToString(CultureInfo.InvariantCulture)))
                return;
            if (hit == null || vein.Health <= 0f || !vein.ContactEnabled || !boss.ArenaAllowsDamage(hit)) return;
            float damage = MiningDamage(hit);
            if (float.IsNaN(damage) || float.IsInfinity(damage) || damage <= 0f) return;
            // Only a non-player or dead attacker is logged; the later rejections are silent.
            if (!(hit.GetAttacker() is Player player) || player.GetHealth() <= 0f) { JormungandrDiagnostics.Event("SCALE_VEIN_REJECT", "reason=attacker vein=" + (vein.Index + 1)); return; }
            if ((player.transform.position - vein.transform.position).sqrMagnitude > 49f) return;
            GameObject drop = ZNetScene.instance?.GetPrefab("Jormungandr_Schlangenerz");
            // A null SharedHealth counts as dead and a null Combat as no scenario, so a half-built
            // boss refuses mining.
            if (drop == null || (boss.SharedHealth?.Dead ?? true) || (boss.Combat?.ScenarioActive ?? false) ||
                Time.time - lastMining[vein.Index] < .08f) return;
            lastMining[vein.Index] = Time.time;
            bool sharedApplied = boss.ApplyMiningHit(hit, (int)vein.Bone, damage);
            vein.Health = Mathf.Max(0f, vein.Health - damage);
            JormungandrAudio.Emit(vein.Health <= 0f ? "mine_break" : "mine_hit", hit.m_point);
            int stack = 0;
            if (vein.Health <= 0f)
            {
                foreach (MeshCollider contact in vein.Contacts) contact.enabled = false;
                if (vein.Visual) vein.Visual.gameObject.SetActive(false);
                vein.gameObject.SetActive(false);
                // Random.Range with ints excludes the maximum: 5–7 ore with SeaHatred, otherwise
                // 2–4.
                stack = boss.Emotes.SeaHatred ? UnityEngine.Random.Range(5, 8) : UnityEngine.Random.Range(2, 5);
                Vector3 point = vein.transform.position;
                // The default push is horizontal, away from the saved head position. If the body
                // surface is found, it becomes the surface normal on the side where the vein lies.
                Vector3 inward = Vector3.ProjectOnPlane(vein.transform.position - boss.SavedHeadPosition, Vector3.up);
                if (boss.Surface(vein.Bone, 0f, out Vector3 origin, out Vector3 normal))
                    inward = Vector3.Dot(point - origin, normal) < 0f ? -normal : normal;
                inward.Normalize();
                // Spawns the ore 0.6 out from the vein and throws it outward and slightly up, so
                // it clears the body.
                point += inward * .6f;
                ItemDrop item = UnityEngine.Object.Instantiate(drop, point, Quaternion.identity).GetComponent<ItemDrop>();
                item.SetStack(stack);
                if (item.TryGetComponent(out Rigidbody body)) body.linearVelocity = inward * 3.8f + Vector3.up * 1.1f;
                if (item.GetComponent<Floating>() == null) item.gameObject.AddComponent<Floating>();
                // Marks the drop to stay on the water surface, adding the component if the prefab
                // lacks it.
                var loot = item.GetComponent<JormungandrSurfaceLoot>(); if (loot == null) loot = item.gameObject.AddComponent<JormungandrSurfaceLoot>(); loot.KeepOnSurface(true);
                JormungandrDiagnostics.Event("SCALE_VEIN_DROP",
                    "stack=" + stack + " point=" + point);
                // Saves right after a vein breaks, so the broken vein stays broken after a reload.
                Plugin.Instance?.SaveResourceProgress(boss);
            }
            // Charged on every accepted hit, not only the breaking one: a 100 max-health player
            // loses 5. The co-op path is tried first and local SetHealth is only the fallback.
            float injury = player.GetMaxHealth() * .05f;
            float before = player.GetHealth();
            if (!JormungandrCoopRuntime.SendHealthCut(player, injury))
                player.SetHealth(Mathf.Max(0f, before - injury));
            // Measures the real local change, so the damage text appears only when health dropped
            // here.
            float actual = Mathf.Max(0f, before - player.GetHealth());
            if (actual > 0f) DamageText.instance?.ShowText(DamageText.TextType.Normal,
                player.GetCenterPoint() + Vector3.up, actual, true);
            JormungandrDiagnostics.Event("SCALE_VEIN_HIT",
                "vein=" + (vein.Index + 1) + " miningDamage=" + damage + " sharedHit=" + sharedApplied +
                " veinHP=" + vein.Health + " injury=" + injury +
                " playerHP=" + player.GetHealth() + " loot=" + stack);
        }

        /// <summary>
        /// Writes the current marker and all 24 healths with "R" round-trip formatting, so Restore
        /// reads back the same floats; a broken vein is stored as 0.
        /// </summary>
        internal string Encode()
        {
            string[] values = new string[Count];
            for (int i = 0; i < Count; i++)
                values[i] = veins[i].Health.ToString("R", CultureInfo.InvariantCulture);
            return SaveSuffix + string.Join(",", values);
        }

        /// <summary>
        /// Cuts the vein segment out of state and returns it with the segments taken by the two
        /// other extractors, which run first and have already removed theirs. It looks for the
        /// newest marker first and takes its last occurrence; the segment ends at the next '~' or
        /// the end of the string. The vein segment is placed first, since Restore only checks the
        /// prefix.
        /// </summary>
        internal static string Extract(ref string state)
        {
            string suffix = JormRangedBlobs.Extract(ref state) + JormHeavyStanceBudget.Extract(ref state);
            int i = state.LastIndexOf(SaveSuffix, StringComparison.Ordinal);
            if (i < 0) i = state.LastIndexOf(LastSuffix, StringComparison.Ordinal);
            if (i < 0) i = state.LastIndexOf(PreviousSuffix, StringComparison.Ordinal);
            if (i < 0) i = state.LastIndexOf(LegacySuffix, StringComparison.Ordinal);
            if (i < 0) return suffix;
            // Searching from i + 1 skips the marker's own leading '~'.
            int end = state.IndexOf('~', i + 1);
            if (end < 0) end = state.Length;
            suffix = state.Substring(i, end - i) + suffix;
            state = state.Remove(i, end - i);
            return suffix;
        }

        /// <summary>
        /// Reads the 24 values after whichever marker starts the suffix and rescales older formats
        /// to VeinHealth 800. Legacy: 72 × 8 × 800 / 576 = 800. Previous: 576 → 800. Last: 160 →
        /// 800. Current values are used as stored. Unparsable, NaN or infinite entries keep the
        /// vein's current health, and a wrong value count changes nothing.
        /// </summary>
        internal void Restore(string suffix)
        {
            if (string.IsNullOrEmpty(suffix)) return;
            bool legacy = suffix.StartsWith(LegacySuffix, StringComparison.Ordinal);
            bool previous = suffix.StartsWith(PreviousSuffix, StringComparison.Ordinal);
            bool last = suffix.StartsWith(LastSuffix, StringComparison.Ordinal);
            if (!legacy && !previous && !last && !suffix.StartsWith(SaveSuffix, StringComparison.Ordinal)) return;
            string marker = legacy ? LegacySuffix : previous ? PreviousSuffix : last ? LastSuffix : SaveSuffix;
            string[] values = suffix.Substring(marker.Length).Split(',');
            if (values.Length != Count) return;
            for (int i = 0; i < Count; i++)
            {
                if (!float.TryParse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                    || float.IsNaN(parsed) || float.IsInfinity(parsed)) continue;
                float value = legacy ? parsed * 8f * VeinHealth / PreviousHealth
                    : previous ? parsed * VeinHealth / PreviousHealth
                    : last ? parsed * VeinHealth / 160f : parsed;
                veins[i].Health = Mathf.Clamp(value, 0f, VeinHealth);
                // A vein loaded at zero is switched off at once, so Pose (which skips dead veins)
                // never shows it.
                if (veins[i].Health <= 0f)
                {
                    veins[i].gameObject.SetActive(false);
                    foreach (MeshCollider contact in veins[i].Contacts) contact.enabled = false;
                    if (veins[i].Visual) veins[i].Visual.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Switches off every vein's colliders, visual and object without changing health; Pose
        /// turns the living ones back on.
        /// </summary>
        internal void Hide()
        {
            foreach (JormungandrScaleVein vein in veins)
            {
                foreach (MeshCollider contact in vein.Contacts) contact.enabled = false;
                if (vein.Visual) vein.Visual.gameObject.SetActive(false);
                vein.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Destroys only the materials and meshes this class created; the vein and visual
        /// GameObjects are left alone.
        /// </summary>
        internal void Dispose()
        {
            if (dark != null) UnityEngine.Object.Destroy(dark);
            if (bright != null) UnityEngine.Object.Destroy(bright);
            if (edge != null) UnityEngine.Object.Destroy(edge);
            if (cluster != null) UnityEngine.Object.Destroy(cluster);
            foreach (Mesh rock in rocks) if (rock != null) UnityEngine.Object.Destroy(rock);
        }
    }
}
