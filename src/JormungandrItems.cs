/*
 * Loads raw RGBA equipment textures and icons from embedded resources, caches them in static
 * dictionaries, and applies them to materials chosen by keyword matching on a source name. It also
 * clones an item's attack projectile into a registered poison projectile with a procedural flight
 * visual, and runs a throttled client-side magnet that picks up this mod's own items. A
 * quality-of-life component diffs the local inventory to show pickup notices, skipping those the
 * native message hud already showed. Its crafting prefix snapshots the inventory so the postfix
 * can give a newly crafted hate variant the quality, custom data and crafter of the base item it
 * consumed.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// Static caches persist for the process, so a texture or icon is decoded at most once per key.
    /// </summary>
    internal static class JormungandrEquipmentArt
    {
        /// <summary>
        /// Keyed by resource key only, so the size of the first successful load wins for every
        /// later call with that key.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keyed by prefab name with any "(Clone)" suffix already stripped.
        /// </summary>
        private static readonly Dictionary<string, Sprite> equipmentIcons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Maps a source name to a texture family by the first substring that matches, so order
        /// matters: "mantelgewebe" also contains "gewebe" and would fall into cloth if checked
        /// later, and a name like "lederschurz" becomes cloth because the cloth test precedes
        /// leather. Anything unmatched, including null, ends as "bronze".
        /// </summary>
        internal static string Family(string source)
        {
            // Null becomes empty, which matches nothing and falls through to bronze.
            string s = (source ?? "").ToLowerInvariant();
            if (s.Contains("schlangenprägung")) return "serpentsteel";
            if (s.Contains("mantelfutter")) return "mantle_lining";
            if (s.Contains("mantelgewebe")) return "mantle";
            if (s.Contains("schurzgewebe")) return "tabard";
            // Specific cloth families are tested above because each of them also contains one of
            // these generic cloth words.
            if (s.Contains("linen") || s.Contains("gewebe") || s.Contains("gewebt") || s.Contains("stoff") || s.Contains("schurz")) return "cloth";
            if (s.Contains("leather") || s.Contains("leder") || s.Contains("stitch") || s.Contains("naht") || s.Contains("seam")) return "leather";
            if (s.Contains("shaft") || s.Contains("holz")) return "wood";
            if (s.Contains("ivory") || s.Contains("knochen")) return "bone";
            if (s.Contains("venom") || s.Contains("gift") || s.Contains("storm")) return "venom";
            if (s.Contains("petrol") || s.Contains("mineral") || s.Contains("schlangenmetall") || s.Contains("legierung")) return "scale";
            if (s.Contains("poliert") || s.Contains("kante") || s.Contains("wear") || s.Contains("zehenkappe") || s.Contains("bruchfl")) return "edge";
            return "bronze";
        }
        /// <summary>
        /// Reads exactly size × size × 4 bytes of raw RGBA32 from the resource
        /// "Jormungandr.Equipment." plus key; a missing resource returns null and is not cached, so
        /// later calls look again, while a short stream throws.
        /// </summary>
        internal static Texture2D Texture(string key, int size = 512, bool linear = false)
        {
            if (textures.TryGetValue(key, out Texture2D cached)) return cached;
            using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("Jormungandr.Equipment." + key);
            if (stream == null) return null;
            using BinaryReader reader = new BinaryReader(stream);
            // At the default size of 512 this is 512 × 512 × 4 = 1,048,576 bytes; at 1024 it is
            // four times that.
            byte[] raw = reader.ReadBytes(size * size * 4);
            if (raw.Length != size * size * 4)
                throw new InvalidDataException("Incomplete equipment texture: " + key);
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true, linear)
            { name = "Jorm177_" + key };
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
            // Raw bytes go straight into the RGBA32 buffer, so the resource must already be in
            // Unity's pixel order with no file header.
            texture.SetPixelData(raw, 0);
            // Builds the mip chain and makes the texture non-readable, dropping the CPU copy;
            // nothing here reads pixels back afterwards.
            texture.Apply(true, true);
            textures.Add(key, texture);
            return texture;
        }
        /// <summary>
        /// Picks base and normal textures from the family, then adjusts metallic, gloss and
        /// emission; only properties the shader has are touched. Example: "Mantelgewebe" with
        /// hatred gives base "mantle_hate", normal "mantle_normal" and bump 0.35, zero gloss and no
        /// emission.
        /// </summary>
        internal static void Surface(Material material, string sourceName, bool hatred = false)
        {
            string family = Family(sourceName);
            bool steel = family == "serpentsteel";
            // The three relief families share one normal map and are the only ones with a "_hate"
            // base texture.
            bool relief = family == "mantle" || family == "tabard" || family == "mantle_lining";
            string baseKey = family + (relief && hatred ? "_hate" : "");
            // Serpentsteel is the only family loaded at 1024; a missing resource passes null into
            // the material.
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture(baseKey, steel ? 1024 : 512));
            if (material.HasProperty("_BumpMap"))
            {
                // Normal maps load with linear set so their vectors are not treated as sRGB
                // colour.
                material.SetTexture("_BumpMap", Texture(relief ? "mantle_normal" : family + "_normal", steel ? 1024 : 512, true));
                if (material.HasProperty("_BumpScale"))
                    material.SetFloat("_BumpScale", family == "cloth" || relief ? 0.35f : 0.65f);
                material.EnableKeyword("_NORMALMAP");
            }
            // Steel gets a faint teal glow, or a dark red one under hatred, plus fixed metallic
            // and gloss.
            if (steel)
            {
                if (material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", hatred ? new Color(.16f, .018f, .035f) : new Color(.018f, .11f, .12f));
                }
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", .72f);
                foreach (string p in new[] { "_Glossiness", "_Gloss", "_Smoothness" })
                    if (material.HasProperty(p)) material.SetFloat(p, .28f);
            }
            // Relief surfaces are made fully matte with no specular or emission; steel and relief
            // never both apply, since each depends on a different family.
            if (relief)
            {
                foreach (string p in new[] { "_Glossiness", "_Gloss", "_Smoothness", "_Metallic" })
                    if (material.HasProperty(p)) material.SetFloat(p, 0f);
                foreach (string p in new[] { "_SpecColor", "_SpecularColor", "_EmissionColor" })
                    if (material.HasProperty(p)) material.SetColor(p, Color.black);
                material.DisableKeyword("_EMISSION");
            }
            // Checked on the raw name after the family rules, so it can re-enable emission that
            // the relief branch just turned off, for example a mantle name that also contains
            // "storm".
            string lower = (sourceName ?? "").ToLowerInvariant();
            if (lower.Contains("storm") || lower.Contains("venom"))
            {
                if (material.HasProperty("_EmissionColor"))
                {
                    // When both words appear, storm's blue wins over venom's green.
                    material.SetColor("_EmissionColor", lower.Contains("storm") ? new Color(.09f, .32f, .48f) : new Color(.14f, .32f, .025f));
                    material.EnableKeyword("_EMISSION");
                }
            }
        }
        /// <summary>
        /// Returns false when there is no "icon_" resource for the prefab or its data is short;
        /// otherwise sets the item's single icon, reusing a cached sprite, and returns true.
        /// </summary>
        internal static bool Icon(ItemDrop item)
        {
            string prefab = item.gameObject.name;
            // Instances carry "(Clone)" (7 characters); "JRM_X(Clone)" becomes "JRM_X" so clones
            // and prefabs share one resource and cache entry.
            if (prefab.EndsWith("(Clone)", StringComparison.Ordinal))
                prefab = prefab.Substring(0, prefab.Length - 7).TrimEnd();
            using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("Jormungandr.Equipment.icon_" + prefab);
            // The stream is opened before the cache lookup, so the resource must still exist even
            // when a sprite is already cached.
            if (stream == null) return false;
            if (!equipmentIcons.TryGetValue(prefab, out Sprite icon))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    byte[] raw = reader.ReadBytes(256 * 256 * 4);
                    // Icons are fixed at 256 × 256 × 4 = 262,144 bytes; a short read returns false
                    // without caching anything.
                    if (raw.Length != 256 * 256 * 4) return false;
                    Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, true)
                    { name = "Jorm177_Icon_" + prefab };
                    // Clamped rather than repeated, so the icon's edges do not bleed into each
                    // other when sampled.
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Trilinear;
                    texture.SetPixelData(raw, 0);
                    texture.Apply(true, true);
                    // Covers the whole texture with a centred pivot.
                    icon = Sprite.Create(texture, new Rect(0f, 0f, 256f, 256f), new Vector2(.5f, .5f));
                    equipmentIcons.Add(prefab, icon);
                }
            }
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            // Replaces any existing icon array with this one sprite.
            shared.m_icons = new[] { icon };
            // Only non-variant prefabs push their icon onto equip and set status effects, and only
            // onto effects whose name starts with "JRM_".
            if (!JormungandrHateContent.Variant(prefab))
            {
                if (shared.m_equipStatusEffect && shared.m_equipStatusEffect.name.StartsWith("JRM_", StringComparison.Ordinal))
                    shared.m_equipStatusEffect.m_icon = icon;
                if (shared.m_setStatusEffect && shared.m_setStatusEffect.name.StartsWith("JRM_", StringComparison.Ordinal))
                    shared.m_setStatusEffect.m_icon = icon;
            }
            JormungandrDiagnostics.Event("ITEM_AUTHORED_ICON", "prefab=" + prefab + " size=256 source=final_model");
            return true;
        }
        /// <summary>
        /// Does nothing when the attack has no projectile; otherwise clones it under a fixed name,
        /// with "_Hass" appended for hatred, adds the poison visual on clients, replaces hit
        /// effects, registers the clone and only then points the attack at it.
        /// </summary>
        internal static void PoisonProjectile(ItemDrop item, bool hatred)
        {
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            GameObject original = shared.m_attack.m_attackProjectile;
            if (!original) return;
            string name = "JRM_Giftgeschoss" + (hatred ? "_Hass" : "");
            PrefabManager prefabs = PrefabManager.Instance;
            GameObject projectile = null;
            bool registered = false;
            try
            {
                projectile = prefabs.CreateClonedPrefab(name, original.name);
                if (!projectile) throw new InvalidOperationException("Missing poison projectile clone");
                // Headless sessions skip the visual, so they never need the shader lookup.
                if (!JormungandrNetworkSession.Headless) BuildPoisonVisual(projectile, original);
                if (projectile.GetComponent<Projectile>() is Projectile component)
                {
                    GameObject effect = prefabs.GetPrefab("vfx_blob_attack") ?? prefabs.GetPrefab("vfx_poison");
                    // Hit effects become one entry, preferring "vfx_blob_attack" and falling back
                    // to "vfx_poison"; with neither found the list is empty.
                    component.m_hitEffects = new EffectList
                    {
                        m_effectPrefabs = effect
                            ? new[] { new EffectList.EffectData { m_prefab = effect, m_enabled = true } }
                            : Array.Empty<EffectList.EffectData>()
                    };
                }
                prefabs.AddPrefab(new Jotunn.Entities.CustomPrefab(projectile, false));
                // Looks the name up again to confirm the manager holds this very clone; any other
                // result counts as a failed registration.
                if (prefabs.GetPrefab(name) != projectile)
                    throw new InvalidOperationException("Poison projectile registration rejected: " + name);
                registered = true;
                // Assigned only after registration succeeded, so the item never keeps a clone that
                // was rolled back.
                shared.m_attack.m_attackProjectile = projectile;
                JormungandrDiagnostics.Event("EQUIPMENT_PROJECTILE", "item=" + item.name + " projectile=" + name + " source=" + original.name + " poisonVisual=true");
            }
            catch
            {
                // A registered clone is left to the prefab manager; an unregistered one is
                // destroyed before the exception is rethrown.
                if (projectile && !registered) UnityEngine.Object.DestroyImmediate(projectile);
                throw;
            }
        }
        /// <summary>
        /// Throws when no supported weapon shader is found. It hangs a twisted drop mesh with a
        /// glowing venom material and mist under the projectile, adds three mist lanes for the
        /// flight animation, and only then hides the authored renderers and lights.
        /// </summary>
        private static void BuildPoisonVisual(GameObject projectile, GameObject original)
        {
            Shader shader = JormungandrWeaponTest.FindWeaponShader();
            if (!shader || !shader.isSupported)
                throw new InvalidOperationException("No supported native weapon shader for poison visual");
            // Captured before any children are added, so the loops at the end hide only the
            // original renderers and lights, not the new poison visual.
            Renderer[] authoredRenderers = projectile.GetComponentsInChildren<Renderer>(true);
            Light[] authoredLights = projectile.GetComponentsInChildren<Light>(true);
            GameObject visual = null;
            Material core = null;
            Material mist = null;
            try
            {
                core = new Material(shader)
                { name = "Jorm178_Giftkern" };
                foreach (string p in new[] { "_Color", "_BaseColor" })
                    if (core.HasProperty(p)) core.SetColor(p, new Color(.16f, .48f, .025f));
                if (core.HasProperty("_MainTex")) core.SetTexture("_MainTex", Texture("venom"));
                if (core.HasProperty("_EmissionColor"))
                {
                    core.SetColor("_EmissionColor", new Color(.18f, .7f, .035f));
                    core.EnableKeyword("_EMISSION");
                }
                visual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // Removing the primitive's collider keeps the visual from adding a collider to the
                // projectile.
                UnityEngine.Object.DestroyImmediate(visual.GetComponent<Collider>());
                visual.name = "Weltengift – verdichteter Kern";
                visual.transform.SetParent(projectile.transform, false);
                visual.transform.localScale = Vector3.one;
                // The sphere is used only for its MeshFilter and Renderer; its mesh is swapped for
                // the drop shape.
                visual.GetComponent<MeshFilter>().sharedMesh = PoisonSeedMesh();
                visual.GetComponent<Renderer>().sharedMaterial = core;
                JormungandrWeaponTest.BuildPoisonMist(visual.transform, Vector3.zero, true);
                // Three lanes scaled 0.18, 0.155 and 0.13.
                for (int i = 0; i < 3; i++)
                {
                    // These names must match the lookup in JormungandrPoisonFlightVisual, which
                    // finds lanes by "Giftwirbel_" plus the index.
                    GameObject lane = new GameObject("Giftwirbel_" + i.ToString());
                    lane.transform.SetParent(visual.transform, false);
                    JormungandrWeaponTest.BuildPoisonMist(lane.transform, Vector3.zero, true).transform.localScale = Vector3.one * (.18f - i * .025f);
                }
                visual.AddComponent<JormungandrPoisonFlightVisual>();
                // Done last, so a failure above leaves the original projectile visuals enabled.
                foreach (Renderer renderer in authoredRenderers) renderer.enabled = false;
                foreach (Light light in authoredLights) light.enabled = false;
            }
            catch
            {
                if (visual) UnityEngine.Object.DestroyImmediate(visual);
                if (core) UnityEngine.Object.DestroyImmediate(core);
                if (mist) UnityEngine.Object.DestroyImmediate(mist);
                throw;
            }
        }
        /// <summary>
        /// Builds a twisted teardrop of 13 rings × 12 sides = 156 vertices along z from -0.34 to
        /// 0.28. Radius rises from 0.005 at both ends to about 0.09 in the middle with a ±14%
        /// ripple, and each ring is rotated up to 2.7 radians more than the last.
        /// </summary>
        private static Mesh PoisonSeedMesh()
        {
            Vector3[] vertices = new Vector3[13 * 12];
            Vector2[] uvs = new Vector2[vertices.Length];
            for (int ring = 0; ring < 13; ring++)
                for (int side = 0; side < 12; side++)
                {
                    float t = ring / 12f;
                    float angle = side * Mathf.PI * 2f / 12f + t * 2.7f;
                    // Max clamps tiny negative float results of sin(π) at the last ring, which
                    // would make Pow with a fractional exponent return NaN.
                    float radius = .005f + .085f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI)), .8f) * (1f + .14f * Mathf.Sin(side * 3f + t * 9f));
                    vertices[ring * 12 + side] = new Vector3(radius * Mathf.Cos(angle) + .025f * Mathf.Sin(t * 6f), radius * Mathf.Sin(angle), -.34f + .62f * t);
                    uvs[ring * 12 + side] = new Vector2(side / 12f, t);
                }
            List<int> triangles = new List<int>();
            // Joins each ring to the next with two triangles per side; the modulo wraps the last
            // side back to side 0, so ring 0 side 11 uses a=11, b=0, c=23, d=12.
            for (int ring = 0; ring < 12; ring++)
                for (int side = 0; side < 12; side++)
                {
                    int a = ring * 12 + side;
                    int b = ring * 12 + (side + 1) % 12;
                    int c = a + 12;
                    int d = b + 12;
                    triangles.AddRange(new[] { a, b, d, a, d, c });
                }
            // A fan of 10 triangles (12 − 2) closes each end; the two fans list vertices in
            // opposite order because they face opposite ends.
            for (int side = 1; side < 11; side++)
            {
                triangles.AddRange(new[] { 0, side + 1, side });
                // 144 is the first vertex of the last ring (ring 12).
                int cap = 12 * 12;
                triangles.AddRange(new[] { cap, cap + side, cap + side + 1 });
            }
            Mesh mesh = new Mesh()
            {
                name = "JRM_Giftkern_gedrehter_Tropfen",
                vertices = vertices,
                uv = uvs,
                triangles = triangles.ToArray()
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Client-only; skips headless sessions and null materials, and applies a 256-pixel "ore_"
        /// texture with white tint so the texture colours show unchanged.
        /// </summary>
        internal static void Ore(Material material, string part)
        {
            if (JormungandrNetworkSession.Headless || material == null) return;
            Texture2D tex = Texture("ore_" + part, 256);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", tex);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", .32f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .2f);
        }
    }

    /// <summary>
    /// Animates the three poison lanes that BuildPoisonVisual creates under the same object.
    /// </summary>
    internal sealed class JormungandrPoisonFlightVisual : MonoBehaviour
    {
        private Transform[] strands;
        private void LateUpdate()
        {
            // Looks the lanes up once on the first frame and drops any that are missing; lanes
            // added later are not picked up.
            if (strands == null) strands = Enumerable.Range(0, 3).Select(i => transform.Find("Giftwirbel_" + i.ToString())).Where(t => (bool)t).ToArray();
            for (int i = 0; i < strands.Length; i++)
            {
                // The lanes are 120° apart and circle at 7 radians per second with radius 0.055,
                // trailing at z -0.2, -0.43 and -0.66.
                float phase = Time.time * 7f + i * Mathf.PI * 2f / 3f;
                strands[i].localPosition = new Vector3(Mathf.Cos(phase) * .055f, Mathf.Sin(phase) * .055f, -.2f - i * .23f);
            }
        }
    }

    /// <summary>
    /// At most every 0.35 unscaled seconds, picks up one of this mod's own dropped items for the
    /// local player when auto-pickup is on and the item is within 15 m of the player's position
    /// raised 1 m, and capacity allows.
    /// </summary>
    internal sealed class JormungandrItemMagnet : MonoBehaviour
    {
        /// <summary>
        /// Read by reflection; if the field cannot be found this is null, magnetEnabled stays false
        /// and the magnet never fires.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Enabled = AccessTools.Field(typeof(Player), "m_enableAutoPickup");
        private ItemDrop item;
        private ZNetView view;
        private JormungandrHateRuneThrow runeThrow;
        private float next;

        private void Awake()
        {
            item = GetComponent<ItemDrop>();
            view = GetComponent<ZNetView>();
        }

        private void Update()
        {
            // Unscaled time keeps the throttle running while game time is paused or slowed.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + .35f;
            Player player = Player.m_localPlayer;
            if (item == null || !JormungandrPolishRules.OwnItem(item.gameObject.name) || !item.m_autoPickup || !view || !view.IsValid() || player == null || player.IsDead()) return;
            // 225 is 15 m squared, compared against squared distance to avoid a square root.
            bool magnetEnabled = Enabled?.GetValue(player) is bool enabled && enabled, inRange = (player.transform.position + Vector3.up - transform.position).sqrMagnitude <= 225f;
            if (!magnetEnabled || !inRange) return;
            // Looked up again on each tick while it is still null.
            if (runeThrow == null) TryGetComponent(out runeThrow);
            // An armed rune throw is never pulled in.
            if (runeThrow?.Armed == true) return;
            if (!item.CanPickup()) return;
            Inventory inventory = player.GetInventory();
            // Counts this drop's whole stack weight against the player's carry limit.
            bool fitsWeight = inventory.GetTotalWeight() + item.m_itemData.GetWeight() <= player.GetMaxCarryWeight();
            // The final decision comes from CanMagnet, which receives the precomputed checks and
            // the same squared distance.
            if (!JormungandrPolishRules.CanMagnet(magnetEnabled, true, inventory.CanAddItem(item.gameObject, item.m_itemData.m_stack), fitsWeight, (player.transform.position + Vector3.up - transform.position).sqrMagnitude)) return;
            item.Pickup(player);
        }
    }

    /// <summary>
    /// Installs Harmony hooks once per process and diffs the local player's inventory every 0.2 s.
    /// Gains are held briefly and then announced unless the message hud showed the same icon
    /// natively; crafting hooks carry item identity onto new hate variants.
    /// </summary>
    internal sealed class JormungandrItemQualityOfLife : MonoBehaviour
    {
        /// <summary>
        /// Static, so only the first instance's Awake installs the patches.
        /// </summary>
        private static Harmony hooks;
        /// <summary>
        /// Sprite to the unscaled time it last appeared in a native message; entries older than 10
        /// s are pruned in Update.
        /// </summary>
        private static readonly Dictionary<Sprite, float> nativeNotices = new Dictionary<Sprite, float>();
        /// <summary>
        /// If either reflected method is missing it is null, and the invocations in Update are
        /// skipped.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Discover = AccessTools.Method(typeof(Player), "AddKnownItem");
        private static readonly System.Reflection.MethodInfo Recipes = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
        private Player observed; private float next;
        /// <summary>
        /// Prefab name to the total stack seen on the last tick; swapped with inventoryScratch
        /// instead of being reallocated.
        /// </summary>
        private Dictionary<string, int> counts = new Dictionary<string, int>();
        /// <summary>
        /// Each new gain adds to the amount and pushes the due time 0.3 s later, so a burst merges:
        /// +2 at t and +3 at t+0.2 give one notice of 5 at about t+0.5.
        /// </summary>
        private readonly Dictionary<string, (ItemDrop.ItemData item, int amount, float at)> pending = new Dictionary<string, (ItemDrop.ItemData, int, float)>();
        private Dictionary<string, int> inventoryScratch = new Dictionary<string, int>();
        private readonly Dictionary<string, ItemDrop.ItemData> itemScratch = new Dictionary<string, ItemDrop.ItemData>();
        private readonly List<string> pendingKeys = new List<string>();
        private readonly List<Sprite> expiredIcons = new List<Sprite>();

        /// <summary>
        /// After the swap, inventoryScratch holds the old counts and is cleared at the start of the
        /// next tick.
        /// </summary>
        private void SwapCounts()
        {
            Dictionary<string, int> previous = counts;
            counts = inventoryScratch;
            inventoryScratch = previous;
        }

        private void Awake()
        {
            if (hooks != null) return;
            // Every ShowMessage overload gets the same postfix.
            hooks = new Harmony("custom.jormungandr.worldserpent.item_notices147");
            foreach (var method in typeof(MessageHud).GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                if (method.Name == "ShowMessage")
                    hooks.Patch(method, postfix: new HarmonyMethod(typeof(JormungandrItemQualityOfLife), nameof(Notice)));
            var craft = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
            // The crafting hooks are optional and are skipped if DoCrafting is not found.
            if (craft != null) hooks.Patch(craft, prefix: new HarmonyMethod(typeof(JormungandrItemQualityOfLife), nameof(BeforeCraft)), postfix: new HarmonyMethod(typeof(JormungandrItemQualityOfLife), nameof(AfterCraft)));
        }

        /// <summary>
        /// Reading every argument finds the sprite whatever its position in the overload.
        /// </summary>
        private static void Notice(object[] __args)
        {
            foreach (object value in __args)
                if (value is Sprite sprite && sprite != null) nativeNotices[sprite] = Time.unscaledTime;
        }

        private void Update()
        {
            // Runs every frame, before the 0.2 s throttle.
            JormungandrVesselHits.TickVisuals();
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + .2f;
            Player player = Player.m_localPlayer;
            // Without a player all tracking resets and queued notices are dropped; native notice
            // times are kept.
            if (player == null) { observed = null; counts.Clear(); inventoryScratch.Clear(); itemScratch.Clear(); pending.Clear(); return; }
            using (JormungandrDiagnostics.Measure(JormPerformanceStage.Inventory))
            {
            inventoryScratch.Clear(); itemScratch.Clear();
            foreach (ItemDrop.ItemData it in player.GetInventory().GetAllItems())
            {
                // Only this mod's items with a drop prefab count, summed by prefab name across all
                // slots.
                if (!it.m_dropPrefab || !JormungandrPolishRules.OwnItem(it.m_dropPrefab.name)) continue;
                string key = it.m_dropPrefab.name;
                inventoryScratch.TryGetValue(key, out int old); inventoryScratch[key] = old + it.m_stack;
                // The first slot found stands in for the prefab when discovering it and building
                // its notice.
                if (!itemScratch.ContainsKey(key)) itemScratch.Add(key, it);
            }
            // A new player's inventory becomes the baseline with no notices, so loading a
            // character does not announce everything it carries.
            if (observed != player) { observed = player; SwapCounts(); pending.Clear(); return; }
            bool discovered = false;
            // Native stack notices remain the cap-fair message for stackable
            // materials. Unique equipment has no native "added" message, so
            // cover it separately without duplicating active stack counts.
            foreach (var pair in inventoryScratch)
            {
                // A prefab absent last tick counts as 0, so an item that left the inventory and
                // returns is a full gain; decreases are ignored.
                counts.TryGetValue(pair.Key, out int before);
                int delta = pair.Value - before;
                if (delta > 0)
                {
                    ItemDrop.ItemData candidate = itemScratch[pair.Key];
                    Discover?.Invoke(player, new object[] { candidate }); discovered = true;
                    pending.TryGetValue(pair.Key, out var held);
                    pending[pair.Key] = (candidate, held.amount + delta, Time.unscaledTime + .3f);
                    if (JormungandrDiagnostics.FullTestActive)
                        JormungandrDiagnostics.Detail("ITEM_GAIN", "prefab=" + pair.Key + " delta=" + delta + " stackTotal=" + pair.Value + " quality=" + candidate.m_quality);
                }
            }
            // Recipes are refreshed once per tick, however many items were discovered.
            if (discovered) Recipes?.Invoke(player, null);
            SwapCounts();
            pendingKeys.Clear();
            // Keys are collected first because removing from a dictionary while enumerating it
            // throws.
            foreach (var item in pending)
                if (Time.unscaledTime >= item.Value.at) pendingKeys.Add(item.Key);
            foreach (string key in pendingKeys)
            {
                var held = pending[key];
                ItemDrop.ItemData item = held.item;
                Sprite icon = item.GetIcon();
                // A null icon always produces a notice; otherwise the notice is skipped if the
                // same sprite was shown natively within 1.5 s.
                if (icon == null || !nativeNotices.TryGetValue(icon, out float nativeAt) || Time.unscaledTime - nativeAt > 1.5f)
                    player.Message(MessageHud.MessageType.TopLeft, JormungandrLocalization.L("$msg_added " + item.m_shared.m_name), held.amount, icon);
                pending.Remove(key);
            }
            expiredIcons.Clear();
            foreach (var item in nativeNotices)
                if (Time.unscaledTime - item.Value > 10f) expiredIcons.Add(item.Key);
            foreach (Sprite icon in expiredIcons) nativeNotices.Remove(icon);
            }
        }

        // The native recipe row resolves the effective hate output first. After
        // the stack changes, give that exact result the captured old unique item
        // identity. This reuses its source-specific red icon/art and name.
        private static void BeforeCraft(out CraftSnapshot __state)
        {
            // With no player the state stays null, and AfterCraft does nothing.
            __state = null;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Inventory inventory = player.GetInventory();
            __state = new CraftSnapshot { Inventory = inventory };
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Every item present before crafting is recorded so AfterCraft can tell which
                // items the craft added.
                __state.Items.Add(item);
                // Only non-variant "JRM_" items are cloned, with their stack at that moment, as
                // possible sources.
                if (item.m_dropPrefab && item.m_dropPrefab.name.StartsWith("JRM_", StringComparison.Ordinal) && !JormungandrHateContent.Variant(item.m_dropPrefab.name))
                    __state.Before.Add((item, item.Clone(), item.m_stack));
            }
        }

        /// <summary>
        /// For each added hate variant, strips the 5-character "_Hass" suffix to get the source
        /// name and copies quality, custom data and crafter from the first snapshot of that source
        /// that left the inventory or lost stack. Example: a new "JRM_Speer_Hass" takes these from
        /// a consumed "JRM_Speer".
        /// </summary>
        private static void AfterCraft(CraftSnapshot __state)
        {
            if (__state == null) return;
            var after = __state.Inventory.GetAllItems();
            foreach (ItemDrop.ItemData item in after)
            {
                if (__state.Items.Contains(item) || !item.m_dropPrefab || !JormungandrHateContent.Variant(item.m_dropPrefab.name)) continue;
                string source = item.m_dropPrefab.name.Substring(0, item.m_dropPrefab.name.Length - "_Hass".Length);
                foreach (var old in __state.Before)
                {
                    // A source still present with its full stack was not consumed by this craft
                    // and is skipped.
                    if (old.clone.m_dropPrefab.name != source || (after.Contains(old.item) && old.item.m_stack >= old.amount)) continue;
                    item.m_quality = old.clone.m_quality;
                    // A fresh dictionary keeps the new item from sharing custom data with the
                    // snapshot clone.
                    item.m_customData = old.clone.m_customData == null ? new Dictionary<string, string>() : new Dictionary<string, string>(old.clone.m_customData);
                    item.m_crafterID = old.clone.m_crafterID;
                    item.m_crafterName = old.clone.m_crafterName;
                    // One source per new item; later matching sources are left for other new
                    // items.
                    break;
                }
            }
        }

        /// <summary>
        /// Carries the inventory, the items present before crafting and the cloned source
        /// candidates from BeforeCraft to AfterCraft through Harmony's __state.
        /// </summary>
        internal sealed class CraftSnapshot
        {
            internal Inventory Inventory;
            internal readonly List<(ItemDrop.ItemData item, ItemDrop.ItemData clone, int amount)> Before = new List<(ItemDrop.ItemData, ItemDrop.ItemData, int)>();
            internal readonly HashSet<ItemDrop.ItemData> Items = new HashSet<ItemDrop.ItemData>();
        }
    }
}
