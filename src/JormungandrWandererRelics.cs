/*
 * Registers a stackable kit item cloned from LinenThread and a hammer-built banner piece cloned
 * from the vanilla piece_banner01 through Jotunn's item and piece managers, and on clients
 * replaces both prefabs' vanilla visuals with procedural art. Register runs the whole sequence
 * once: it checks the templates, configures the kit, builds the art and icons unless headless,
 * adds the kit and the piece, and only then sets Ready and hands the piece to the decor catalog.
 * Load turns headerless raw RGBA32 embedded resources into textures for icons and cloth. BuildKit
 * and BuildBanner hide the vanilla mesh renderers and add child primitives through Shape, which
 * strips their colliders.
 */
using System;
using System.IO;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
namespace JormungandrWorldSerpent
{
    internal static class JormungandrWandererRelics
    {
        internal const string Kit = "Jormungandr_WorldSerpentBannerKit", Prefab = "Jormungandr_WorldSerpentBanner", KitName = "Bannerbündel der Weltenschlange", BannerName = "Banner der Weltenschlange", KitDescription = "Ein altes Bannerbündel. Beim Wanderer gegen das dauerhafte Baurezept eintauschbar.", BannerDescription = "Die Schlange umschließt die Grenze. Das Muster erinnert an einen vergessenen Bund.";
        internal const int Price = 1;
        /// <summary>
        /// Set first to the kit icon and then overwritten with the banner piece icon, so after a
        /// client Register, Icon returns the banner icon; it stays null on headless runs.
        /// </summary>
        static Sprite kitIcon;
        /// <summary>
        /// Set only after the kit and the piece were both accepted; if any step throws it stays
        /// false, so a later Register call runs the whole sequence again.
        /// </summary>
        internal static bool Ready { get; private set; }
        internal static Sprite Icon => kitIcon;
        internal static void Register()
        {
            if (Ready) return;
            // The donor banner is checked before anything is created, so a missing prefab fails
            // before the kit is built.
            if (!PrefabManager.Instance.GetPrefab("piece_banner01")) throw new InvalidOperationException("Missing vanilla banner piece_banner01");
            var kit = new CustomItem(Kit, "LinenThread", new ItemConfig { Name = KitName, Description = KitDescription, StackSize = 20 });
            if (!kit.ItemDrop) throw new InvalidOperationException("Missing banner kit item template");
            // The kit is a weightless-value material; m_dropPrefab points at the kit's own object
            // so drops spawn the kit rather than the LinenThread template.
            var item = kit.ItemDrop; var shared = item.m_itemData.m_shared; shared.m_itemType = ItemDrop.ItemData.ItemType.Material; shared.m_weight = .8f; shared.m_value = 0; shared.m_useDurability = false; item.m_autoDestroy = false; item.m_itemData.m_dropPrefab = item.gameObject;
            // Headless servers skip icons, textures and meshes; only the item data and piece setup
            // are needed there.
            if (!JormungandrNetworkSession.Headless)
            {
                kitIcon = LoadIcon("Jormungandr.WandererBannerKitIcon", "World serpent banner kit"); shared.m_icons = [kitIcon];
                // Kit art failure only logs a warning, and the kit is still registered with
                // whatever visuals exist at that point.
                try { BuildKit(item); } catch (Exception exception) { Debug.LogWarning("[Jormungandr/Wanderer] Banner kit art fallback: " + exception.Message); }
            }
            if (!ItemManager.Instance.AddItem(kit)) throw new InvalidOperationException("Banner kit rejected");
            JormungandrLocalization.RegisterItem(item);
            // Built with the hammer near a workbench; the third AddRequirement argument is the
            // recover flag the log reports as recover=True.
            var config = new PieceConfig { Name = BannerName, Description = BannerDescription, PieceTable = PieceTables.Hammer, Category = "Furniture", CraftingStation = "piece_workbench" };
            config.AddRequirement("JuteRed", 4, true); config.AddRequirement("Wood", 3, true);
            var custom = new CustomPiece(Prefab, "piece_banner01", config); var banner = custom.Piece.gameObject;
            // Unlike the kit art, a BuildBanner exception here is not caught and aborts
            // registration before the piece is added.
            if (!JormungandrNetworkSession.Headless) { BuildBanner(banner); custom.Piece.m_icon = LoadIcon("Jormungandr.WandererBannerIcon", "World serpent banner"); kitIcon = custom.Piece.m_icon; }
            JormungandrLocalization.RegisterNative(BannerName); JormungandrLocalization.RegisterNative(BannerDescription);
            JormungandrWandererBuildingKnowledge.Install(custom.Piece, Prefab);
            if (!PieceManager.Instance.AddPiece(custom)) throw new InvalidOperationException("Banner piece rejected");
            // Recipes[0] receives the piece only after AddPiece succeeded.
            Ready = true; JormungandrWandererDecorCatalog.Recipes[0].Piece = custom.Piece;
            Debug.Log("[Jormungandr/Wanderer] WANDERER_RELIC_REGISTER: kit=" + Kit + " piece=" + Prefab + " price=" + Price + " chapter=3 permanentRecipe=True jute=4 wood=3 nativePlacement=True recover=True headless=" + JormungandrNetworkSession.Headless);
        }
        /// <summary>
        /// Reads exactly w*h*4 bytes with no header, for example 256*256*4 = 262144 for an icon; a
        /// shorter stream throws and any bytes past that are ignored.
        /// </summary>
        internal static Texture2D Load(string resource, string name, int w, int h, bool mip)
        {
            using var stream = typeof(JormungandrWandererRelics).Assembly.GetManifestResourceStream(resource) ?? throw new IOException("Missing " + resource);
            using var reader = new BinaryReader(stream);
            var bytes = reader.ReadBytes(w * h * 4); if (bytes.Length != w * h * 4) throw new IOException("Invalid " + resource);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, mip) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = mip ? FilterMode.Trilinear : FilterMode.Bilinear };
            // With mips the bytes go through Color32 and SetPixels32 so Apply can build the mip
            // chain; without mips the raw bytes are uploaded directly.
            if (mip) { var colors = new Color32[w * h]; for (var i = 0; i < colors.Length; i++) { var o = i * 4; colors[i] = new Color32(bytes[o], bytes[o + 1], bytes[o + 2], bytes[o + 3]); } tex.SetPixels32(colors); } else tex.LoadRawTextureData(bytes);
            // Apply's second argument makes the texture no longer readable, dropping the CPU copy
            // once uploaded.
            tex.Apply(mip, true); return tex;
        }
        /// <summary>
        /// Icons are 256x256 without mips and pivot at the centre.
        /// </summary>
        static Sprite LoadIcon(string resource, string name) => Sprite.Create(Load(resource, name, 256, 256, false), new Rect(0, 0, 256, 256), new Vector2(.5f, .5f));
        static void BuildKit(ItemDrop item)
        {
            // Art is attached under the "attach" child when present, otherwise under the item
            // root.
            var attach = item.transform.Find("attach") ?? item.transform;
            // Captured before the new shapes are added, so the hiding loop below never touches the
            // new art.
            var vanillaRenderers = attach.GetComponentsInChildren<Renderer>(true);
            // If neither shader is usable the method returns before hiding anything, leaving the
            // vanilla visuals intact.
            var shader = Shader.Find("Standard"); if (!shader || !shader.isSupported) shader = Shader.Find("Custom/Piece"); if (!shader || !shader.isSupported) { return; }
            var cloth = new Material(shader) { name = "Folded banner cloth" }; var texture = Load("Jormungandr.WandererBannerCloth", "Folded banner cloth", 512, 1024, true);
            // Both _MainTex and _BaseMap are set so the texture applies under either property
            // naming.
            if (cloth.HasProperty("_MainTex")) cloth.SetTexture("_MainTex", texture); if (cloth.HasProperty("_BaseMap")) cloth.SetTexture("_BaseMap", texture);
            if (cloth.HasProperty("_Color")) cloth.SetColor("_Color", Color.white); if (cloth.HasProperty("_Glossiness")) cloth.SetFloat("_Glossiness", .02f);
            var binding = new Material(shader) { name = "Aged bronze binding" }; if (binding.HasProperty("_Color")) binding.SetColor("_Color", new Color(.43f, .28f, .12f));
            var group = new GameObject("Folded banner kit") { layer = attach.gameObject.layer }; group.transform.SetParent(attach, false);
            // Three cloth slabs stacked at heights 0, .026 and .052, yawed -3, 0 and 3 degrees to
            // look folded.
            for (var i = 0; i < 3; i++) Shape(group.transform, PrimitiveType.Cube, "Folded layer", new Vector3(0, .026f * i, 0), new Vector3(.29f, .026f, .20f), cloth, Quaternion.Euler(0, (i - 1) * 3, 0));
            // Two bronze straps at x = ±.085, centred on the middle layer's height.
            foreach (var side in new[] { -.085f, .085f }) Shape(group.transform, PrimitiveType.Cube, "Binding", new Vector3(side, .026f, 0), new Vector3(.023f, .085f, .207f), binding, Quaternion.identity);
            foreach (var renderer in vanillaRenderers)
            {
                // Only mesh renderers with a mesh filter are hidden; particle and other renderer
                // types are left alone.
                if (renderer is not MeshRenderer || !renderer.GetComponent<MeshFilter>()) continue;
                // The id joins the renderer name and its shader name in lower case, so a keyword
                // in either, such as "glow", keeps that renderer visible.
                var id = (renderer.name + " " + (renderer.sharedMaterial && renderer.sharedMaterial.shader ? renderer.sharedMaterial.shader.name : "")).ToLowerInvariant();
                if (id.Contains("particle") || id.Contains("glow") || id.Contains("spark") || id.Contains("flare") || id.Contains("effect") || id.Contains("sprite") || id.Contains("additive") || id.Contains("shine")) continue;
                renderer.enabled = false; renderer.forceRenderingOff = true;
            }
            // Particle renderers are counted by type name; the glint component is added only when
            // there is none.
            var particleCount = 0; foreach (var renderer in item.GetComponentsInChildren<Renderer>(true)) if (renderer.GetType().Name == "ParticleSystemRenderer") particleCount++;
            if (particleCount == 0) item.gameObject.AddComponent<JormungandrWandererDropGlint>();
        }
        static void BuildBanner(GameObject root)
        {
            // Collected before the art is added, so the final hiding pass affects only the
            // original renderers.
            var vanilla = root.GetComponentsInChildren<Renderer>(true);
            var donor = new Bounds(); var found = false; Shader shader = null;
            foreach (var renderer in vanilla)
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                // The first mesh renderer with a material supplies a fallback shader.
                if (!shader && renderer.sharedMaterial) shader = renderer.sharedMaterial.shader;
                // Near-zero bounds are skipped so empty meshes don't pull the donor box toward the
                // origin.
                var local = renderer.localBounds; if (local.size.sqrMagnitude < .0001f) continue;
                for (var c = 0; c < 8; c++)
                {
                    // The three low bits of c pick the sign per axis, for example c = 5 (binary
                    // 101) gives (+x, -y, +z).
                    var corner = local.center + Vector3.Scale(local.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    // Corners go to root-local space, so the donor box is measured in the prefab's
                    // own frame whatever the child transforms are.
                    corner = root.transform.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                    if (!found) { donor = new Bounds(corner, Vector3.zero); found = true; } else donor.Encapsulate(corner);
                }
            }
            // A box under .30 tall or .20 wide is replaced by one centred at y -.7 sized .14 by
            // 1.65 by 1, whose width runs along Z.
            if (!found || donor.size.y < .30f || Mathf.Max(donor.size.x, donor.size.z) < .20f) donor = new Bounds(new Vector3(0, -.7f, 0), new Vector3(.14f, 1.65f, 1));
            // The longer horizontal side is taken as the banner width; the fallback box gives
            // acrossZ true with across 1.
            var acrossZ = donor.size.z > donor.size.x; var across = acrossZ ? donor.size.z : donor.size.x;
            // Custom/Piece is preferred, then the donor shader, then Standard; with none found
            // registration throws.
            var piece = Shader.Find("Custom/Piece"); if (piece && piece.isSupported) shader = piece; if (!shader || !shader.isSupported) shader = Shader.Find("Standard");
            if (!shader) throw new InvalidOperationException("No banner shader");
            var cloth = new Material(shader) { name = "World serpent woven cloth" }; var texture = Load("Jormungandr.WandererBannerCloth", "World serpent woven cloth", 512, 1024, true);
            if (cloth.HasProperty("_MainTex")) cloth.SetTexture("_MainTex", texture); if (cloth.HasProperty("_BaseMap")) cloth.SetTexture("_BaseMap", texture);
            if (cloth.HasProperty("_Color")) cloth.SetColor("_Color", Color.white); if (cloth.HasProperty("_BaseColor")) cloth.SetColor("_BaseColor", Color.white);
            if (cloth.HasProperty("_Glossiness")) cloth.SetFloat("_Glossiness", .02f); if (cloth.HasProperty("_Metallic")) cloth.SetFloat("_Metallic", 0);
            var bronze = new Material(shader) { name = "Aged banner bronze" }; if (bronze.HasProperty("_Color")) bronze.SetColor("_Color", new Color(.38f, .23f, .09f));
            if (bronze.HasProperty("_Metallic")) bronze.SetFloat("_Metallic", .45f); if (bronze.HasProperty("_Glossiness")) bronze.SetFloat("_Glossiness", .21f);
            var art = new GameObject("WorldSerpentBannerArt") { layer = root.layer }; art.transform.SetParent(root.transform, false);
            art.transform.localPosition = new Vector3(donor.center.x, 0, donor.center.z);
            // Yawing -90 makes the art's local X run along the root's Z when the donor is wider in
            // Z.
            art.transform.localRotation = acrossZ ? Quaternion.Euler(0, -90, 0) : Quaternion.identity;
            // With the fallback box: width .79, height 1.65*.86 = 1.419, and yTop = .125 - .07425
            // = .05075.
            var width = across * .79f; var height = donor.size.y * .86f; var yTop = donor.max.y - donor.size.y * .045f;
            // A 33 by 25 vertex grid gives 825 vertices per side and 1650 in all.
            const int segments = 32, bands = 24, perSide = (segments + 1) * (bands + 1);
            var vertices = new Vector3[perSide * 2]; var uv = new Vector2[perSide * 2]; var triangles = new System.Collections.Generic.List<int>();
            for (var x = 0; x <= segments; x++) for (var y = 0; y <= bands; y++)
            {
                // u runs across the banner from the inner index y, and v runs downward from the
                // outer index x.
                var u = y / (float)bands; var v = x / (float)segments;
                // The lower edge sags most at the middle (u = .5), by .065 of the height, and not
                // at the sides.
                var drop = (1 - Mathf.Abs(u * 2 - 1)) * .065f * height;
                // Seven half-waves of sine across the width, with depth growing from .016 to .031
                // of the width toward the bottom.
                var wave = Mathf.Sin(u * Mathf.PI * 7 + .18f * v) * (.016f + .015f*v) * width;
                var i = x * (bands + 1) + y;
                vertices[i] = new Vector3(((u - .5f) * width), yTop - v * (height + drop), wave);
                // The back side duplicates every position with its own UVs, so each side gets
                // separate normals; v is flipped so the texture's top sits at the rod.
                vertices[i + perSide] = vertices[i]; uv[i] = uv[i + perSide] = new Vector2(u, 1 - v);
                // The last row and column only supply vertices; quads start from the other
                // corners.
                if (y == bands || x == segments) continue;
                var a = i; var b = i + 1; var c = i + (bands + 1); var d = c + 1;
                // The front pair and the back pair use opposite winding, so one side faces each
                // way under back-face culling.
                triangles.AddRange([a, c, b, b, c, d, a + perSide, b + perSide, c + perSide, b + perSide, d + perSide, c + perSide]);
            }
            var mesh = new Mesh { name = "Woven double-sided banner", vertices = vertices, uv = uv, triangles = triangles.ToArray() };
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var clothObject = new GameObject("Woven cloth") { layer = root.layer }; clothObject.transform.SetParent(art.transform, false);
            clothObject.AddComponent<MeshFilter>().sharedMesh = mesh; clothObject.AddComponent<MeshRenderer>().sharedMaterial = cloth;
            clothObject.AddComponent<JormungandrBannerMotion>();
            // A real rod gives the banner suspension; finials make its natural width readable.
            Shape(art.transform, PrimitiveType.Cylinder, "Bronze hanging rod", new Vector3(0, yTop + .025f * height, 0), new Vector3(.045f * width, .52f * across, .045f * width), bronze, Quaternion.Euler(0, 0, 90));
            // The rod cylinder, two units tall and scaled .52*across, spans ±.52*across, so
            // finials at ±.49*across sit just inside its ends.
            foreach (var side in new[] { -1f, 1f }) Shape(art.transform, PrimitiveType.Sphere, "Bronze finial", new Vector3(side * .49f * across, yTop + .025f * height, 0), Vector3.one * .070f * width, bronze, Quaternion.identity);
            // Only vanilla renderers are disabled; native colliders stay, and the log reports
            // their count.
            foreach (var renderer in vanilla) if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) { renderer.enabled = false; renderer.forceRenderingOff = true; }
            Debug.Log("[Jormungandr/Wanderer] WANDERER_BANNER_ART: width=" + width + " height=" + height + " vertices=" + vertices.Length + " donorSize=" + donor.size + " widthAxis=" + (acrossZ ? "Z" : "X") + " artYaw=" + (acrossZ ? -90 : 0) + " nativeColliders=" + root.GetComponentsInChildren<Collider>(true).Length);
        }
        /// <summary>
        /// Each primitive loses its default collider at once, is parented with local values kept,
        /// and shares the given material.
        /// </summary>
        static void Shape(Transform parent, PrimitiveType type, string name, Vector3 pos, Vector3 scale, Material material, Quaternion rotation)
        { var g = GameObject.CreatePrimitive(type); g.name = name; g.layer = parent.gameObject.layer; var c = g.GetComponent<Collider>(); if (c) UnityEngine.Object.DestroyImmediate(c); var t = g.transform; t.SetParent(parent, false); t.localPosition = pos; t.localScale = scale; t.localRotation = rotation; g.GetComponent<Renderer>().sharedMaterial = material; }
    }
}
