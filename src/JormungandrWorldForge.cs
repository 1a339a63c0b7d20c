/*
 * Sets up a custom crafting station and its items, a helper that restarts particle effects, and a
 * clickable boss hitbox. Install subscribes Register to the vanilla-prefabs event and adds Harmony
 * postfixes to Player's recipe methods. When Register fires, it clones the vanilla workbench, puts
 * an asset-bundle model in its place, and registers three items. The recipe postfixes then hide
 * locked or internal recipes everywhere, and at this forge they show only the forge's own recipes.
 * JormungandrPoisonMistEmitter and JormungandrBoneHitbox are components that stand on their own;
 * the hitbox hands damage to the boss.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace JormungandrWorldSerpent {
/// <summary>
/// Each time it is enabled, it finds the ParticleSystem components in its children through
/// reflection, restarts them and logs their state.
/// </summary>
internal sealed class JormungandrPoisonMistEmitter : MonoBehaviour {
    /// <summary>
    /// Cached ParticleSystem components, typed as Component because the type is resolved by
    /// reflection. Null means the next Restart must scan the children again.
    /// </summary>
    private Component[] systems;

    private void OnEnable()
    {
        // Clearing the cache makes every enable scan the children again, so systems added while
        // the object was disabled are also restarted.
        systems = null;
        Restart();
    }
    /// <summary>
    /// OnEnable normally fills systems first. This only retries when that Restart threw before the
    /// cache was assigned, for example because Type.GetType failed.
    /// </summary>
    private void Start() { if (systems == null) Restart(); }
    /// <summary>
    /// Builds a log fragment that starts with a space, so it can be appended straight onto a
    /// message. A missing material gives " material=none". Otherwise the alpha-test keyword comes
    /// first, followed by " name=value" for each listed float property the material has.
    /// </summary>
    internal static string MaterialState(Material material) {
        if (!material) return " material=none";
        string s = " alphaTest=" + material.IsKeywordEnabled("_ALPHATEST_ON");
        foreach (string p in new[] { "_Mode", "_Cutoff", "_SrcBlend", "_DstBlend", "_ZWrite" })
            if (material.HasProperty(p)) s += " " + p + "=" + material.GetFloat(p);
        return s;
    }
    private void Restart() {
        try {
            // throwOnError is true, so a missing particle module throws here and goes to the
            // catch, which logs a warning.
            var type = Type.GetType("UnityEngine.ParticleSystem, UnityEngine.ParticleSystemModule", true);
            // Passing true also finds inactive children. The array is only rebuilt when it was
            // cleared.
            if (systems == null) systems = GetComponentsInChildren(type, true);
            foreach (var system in systems) {
                var sys = system.GetComponent<Renderer>();
                if (sys) sys.enabled = true;
                // Play and Emit(int) are looked up by exact signature. Emit adds three particles
                // at once, on top of normal emission.
                type.GetMethod("Play", Type.EmptyTypes).Invoke(system, null);
                type.GetMethod("Emit", new[] { typeof(int) })
                    .Invoke(system, new object[] { 3 });
            }
            // The first system drives the diagnostic line. With no systems the shader reads "none"
            // and the particle count reads 0.
            var first = systems.FirstOrDefault();
            var renderer = first ? first.GetComponent<Renderer>() : null;
            var shader = renderer && renderer.sharedMaterial
                && renderer.sharedMaterial.shader
                ? renderer.sharedMaterial.shader.name : "none";
            var particles = first
                ? type.GetProperty("particleCount").GetValue(first, null) : 0;
            if (JormungandrDiagnostics.Enabled) Debug.Log("[JRM Weapons] Giftnebel aktiv systems="
                + systems.Length + " particles=" + particles
                + " shader=" + shader + " scale=" + transform.lossyScale
                + " networkScripts=0"
                + MaterialState(renderer ? renderer.sharedMaterial : null));
        } catch (Exception ex) {
            Debug.LogWarning("[JRM Weapons] Giftnebel-Start: " + ex);
        }
    }
}

/// <summary>
/// Collider component for one bone of the boss. It forwards damage to the boss along with its bone
/// index and rune. On the first two bones it also offers a climb-to-head interaction.
/// </summary>
public sealed class JormungandrBoneHitbox : MonoBehaviour, IDestructible, Hoverable, Interactable {
    private JormungandrWorldBoss boss; private int bone;
    internal JormRune Rune { get; set; }
    /// <summary>
    /// Only bones 0 and 1 qualify. The == true comparison turns a null boss or a null RiderDebug
    /// into false.
    /// </summary>
    private bool HeadAscentHover => bone <= 1 && boss?.RiderDebug?.CanNeckTraverse(Player.m_localPlayer) == true;
    public float GetHoverOffset() => 0f;
    /// <summary>
    /// An empty name and text hide the hover prompt whenever climbing is unavailable.
    /// </summary>
    public string GetHoverName() => HeadAscentHover ? "Jörmungandr" : "";
    public string GetHoverText() => HeadAscentHover ? "Jörmungandr\n[E] Zum Kopf klettern" : "";
    /// <summary>
    /// hold must be false, so the climb triggers on a press and not while the key is held. The user
    /// must also be a Player.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => hold is false && user is Player player && HeadAscentHover
        && boss.RiderDebug.TryNeckTraverse(player);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// <summary>
    /// Public overload that attaches no rune.
    /// </summary>
    public void Initialize(JormungandrWorldBoss owner, int boneIndex) => Initialize(owner, boneIndex, JormRune.None);
    internal void Initialize(JormungandrWorldBoss owner, int boneIndex,
        JormRune rune) { boss = owner; bone = boneIndex; Rune = rune; }
    public DestructibleType GetDestructibleType() => DestructibleType.Character;
    /// <summary>
    /// Damage is dropped until Initialize has assigned a boss.
    /// </summary>
    public void Damage(HitData hit) { if (boss != null) boss.Damage(hit, bone, Rune); }

}

internal static class JormungandrWorldForge {
    /// <summary>
    /// Also used as a prefix match against the active station's object name, so instance names that
    /// carry a suffix still count as this forge.
    /// </summary>
    internal const string PrefabName = "Jormungandr_Weltenschmiede_Rebuilt";
    /// <summary>
    /// Multiplier applied to the imported model's local scale.
    /// </summary>
    private const float ForgeScale = 2.5f;
    /// <summary>
    /// Filled only by the non-headless Register path. LoadEffect reads from it, so it must run
    /// after Register.
    /// </summary>
    private static AssetBundle bundle;
    private static Harmony recipeHooks;
    /// <summary>
    /// Reflection handle to Player's private set of known materials. KnowsHatredRune reads it.
    /// </summary>
    private static readonly FieldInfo KnownMaterials = AccessTools.Field(typeof(Player), "m_knownMaterial");
    // Isolate the forge's recipe list after Valheim builds it in every call path.
    internal static void Install() {
        // Register removes itself from the event when it runs, so it runs only once.
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        recipeHooks = new Harmony("custom.jormungandr.worldserpent.forge_recipe_isolation");
        // Scans every instance method, public and non-public, so each overload named
        // GetAvailableRecipes gets the postfix.
        foreach (MethodInfo method in typeof(Player).GetMethods(
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (method.Name == "GetAvailableRecipes") recipeHooks.Patch(method,
                prefix: null, postfix: new HarmonyMethod(typeof(JormungandrWorldForge),
                nameof(FilterRecipes)) { priority = Priority.Last });
            // Hatred-only pieces must not be craftable by merely being near
            // the forge; the hatred rune must be known first.
            else if (method.Name == "HaveRequirements" && method.GetParameters().Length > 0
                && method.GetParameters()[0].ParameterType == typeof(Recipe))
                recipeHooks.Patch(method, prefix: null,
                    postfix: new HarmonyMethod(typeof(JormungandrWorldForge),
                        nameof(GateHatredRequirements)) { priority = Priority.Last });
    }
    /// <summary>
    /// The attribute and the HarmonyMethod priority both place this postfix after other mods'
    /// postfixes.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void FilterRecipes(Player __instance, ref List<Recipe> __0) {
        bool hatredKnown = KnowsHatredRune(__instance);
        // Applies at every station: internal ammo recipes always go, and hatred recipes go until
        // the rune is known.
        __0?.RemoveAll(recipe => InternalAmmoRecipe(recipe)
            || (HatredRecipe(recipe) && !hatredKnown));
        CraftingStation active = __instance.GetCurrentCraftingStation();
        // The remaining steps apply only when the player's current station is this forge.
        if (active == null || !active.gameObject.name.StartsWith(PrefabName, StringComparison.Ordinal)) return;
        // At the forge, only recipes that BossBalance.OwnRecipe accepts for their station and item
        // pair stay in the list. Null or incomplete recipes are dropped.
        __0?.RemoveAll(recipe => !recipe || !recipe.m_item || !recipe.m_craftingStation
            || !BossBalance.OwnRecipe(recipe.m_craftingStation.gameObject.name, recipe.m_item.gameObject.name));
        var result = __0;
        if (result == null || ObjectDB.instance == null) return;
        // Adds the forge's own enabled recipes that the vanilla list left out. Disabled recipes,
        // duplicates and locked hatred recipes are skipped.
        foreach (Recipe recipe in ObjectDB.instance.m_recipes) {
            if (!recipe || !recipe.m_enabled || !recipe.m_item || !recipe.m_craftingStation
                 || !BossBalance.OwnRecipe(recipe.m_craftingStation.gameObject.name, recipe.m_item.gameObject.name)
                 || result.Contains(recipe) || (HatredRecipe(recipe) && !hatredKnown)) continue;
            var shared = recipe.m_item.m_itemData.m_shared;
            // No active craft filters matches everything. Otherwise the recipe is added if any
            // filter is empty or appears case-insensitively in the prefab name or the shared name.
            // For example, the filter "horn" matches the prefab Jormungandr_Sturmhorn.
            bool filterMatch = Player.s_FilterCraft.Count == 0;
            foreach (string filter in Player.s_FilterCraft)
                if (string.IsNullOrEmpty(filter)
                    || recipe.m_item.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                    || shared.m_name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) {
                    filterMatch = true; break;
                }
            if (filterMatch) result.Add(recipe);
        }
    }
    /// <summary>
    /// A null recipe or item yields false, through Unity's object-to-bool check.
    /// </summary>
    private static bool InternalAmmoRecipe(Recipe recipe) => recipe?.m_item
        && BossBalance.InternalAmmo(recipe.m_item.gameObject.name);
    /// <summary>
    /// Hatred recipes are items whose prefab name starts with "JRM_" and that
    /// JormungandrHateContent.Variant reports as a variant.
    /// </summary>
    private static bool HatredRecipe(Recipe recipe) => recipe?.m_item
        && recipe.m_item.gameObject.name.StartsWith("JRM_", StringComparison.Ordinal)
        && JormungandrHateContent.Variant(recipe.m_item.gameObject.name);
    // KnownMaterials is the player's pickup history.
    private static bool KnowsHatredRune(Player player) {
        // Known materials are stored by the item's shared m_name, so the rune prefab's shared name
        // is the value to look for.
        var prefab = ObjectDB.instance?.GetItemPrefab("Jormungandr_HassRune")?.GetComponent<ItemDrop>();
        // Returns false if the player, the rune prefab or the reflected field is missing, or if
        // the field is not a HashSet<string>.
        return player != null && prefab != null
            && KnownMaterials?.GetValue(player) is HashSet<string> known
            && known.Contains(prefab.m_itemData.m_shared.m_name);
    }
    /// <summary>
    /// Can only turn true into false. It never grants requirements the game denied.
    /// </summary>
    private static void GateHatredRequirements(Player __instance, Recipe __0,
        ref bool __result) { if (__result && (InternalAmmoRecipe(__0)
            || (HatredRecipe(__0) && !KnowsHatredRune(__instance)))) __result = false; }

    // Upgrade costs apply only to single-item recipes.
    internal static ItemConfig Craftable(string name, string description,
        int metal, int scales, string secondary, int secondaryAmount, int amount = 1)
    { var cfg = new ItemConfig {
        Name = name, Description = description, Amount = amount,
        CraftingStation = PrefabName, RepairStation = PrefabName, MinStationLevel = 1 };
      // The upgrade cost per level is metal / 3 with a floor of 1. For example, metal 10 gives 3
      // and metal 2 gives 1. Multi-item recipes get 0.
      cfg.AddRequirement("Jormungandr_Schlangenmetall", metal,
          amount == 1 ? Mathf.Max(1, metal / 3) : 0);
      // Scales are optional. They cost 1 per upgrade only on single-item recipes.
      if (scales > 0) cfg.AddRequirement("Jormungandr_Schuppe", scales,
          amount == 1 ? 1 : 0);
      // The secondary material never adds to the upgrade cost.
      if (secondaryAmount > 0)
          cfg.AddRequirement(secondary, secondaryAmount, 0);
      return cfg; }

    /// <summary>
    /// Sets gameplay flags for every item: magnet, auto-pickup, no durability, no break chance, and
    /// upgrades that always succeed. It then tries the icon sources in order, and the first that
    /// succeeds ends the method. Rendering the model is the last fallback.
    /// </summary>
    internal static void ApplyModelIcon(ItemDrop item, GameObject visual = null,
        Quaternion? iconRotation = null) {
        var shared = item.m_itemData.m_shared;
        JormungandrLocalization.RegisterItem(item);
        // Checks first, so a second call does not add a duplicate magnet.
        if (!item.GetComponent<JormungandrItemMagnet>())
            item.gameObject.AddComponent<JormungandrItemMagnet>();
        item.m_autoPickup = true;
        shared.m_useDurability = false;
        shared.m_canBeReparied = false;
        shared.m_breakChance = 0f;
        shared.m_upgradeChance = 1f;
        // A headless host keeps the gameplay flags above but makes no icons.
        if (JormungandrNetworkSession.Headless) return;
        if (JormungandrRelicArt.TryIcon(item)) return;
        if (JormungandrEquipmentArt.Icon(item)) return;
        if (JormungandrInventoryArt.TryIcon(item)) return;
        try {
            // Renders the given visual, or the item itself, at 128x128 with caching off.
            var request = new Jotunn.Managers.RenderManager.RenderRequest(
                visual ? visual : item.gameObject) { Width = 128, Height = 128,
                UseCache = false };
            if (iconRotation.HasValue) request.Rotation = iconRotation.Value;
            Sprite sprite = Jotunn.Managers.RenderManager.Instance.Render(
                request);
            if (item && sprite) {
                shared.m_icons = new[] { sprite };
                // Status effect icons are replaced only for non-hatred items whose effects are
                // named with "JRM_". Other effects keep their own icons.
                if (!JormungandrHateContent.Variant(item.gameObject.name)
                    && shared.m_equipStatusEffect
                    && shared.m_equipStatusEffect.name.StartsWith("JRM_", StringComparison.Ordinal))
                    shared.m_equipStatusEffect.m_icon = sprite;
                if (!JormungandrHateContent.Variant(item.gameObject.name)
                    && shared.m_setStatusEffect
                    && shared.m_setStatusEffect.name.StartsWith("JRM_", StringComparison.Ordinal))
                    shared.m_setStatusEffect.m_icon = sprite;
                JormungandrDiagnostics.Event("ITEM_MODEL_ICON",
                    "prefab=" + item.name);
            }
        } catch (Exception ex) { Debug.LogWarning("[Jormungandr] Modell-Icon für "
            + item.name + ": " + ex.Message); }
    }


    /// <summary>
    /// The path is the resources folder plus the lowercased name, ending in .shader for shaders and
    /// .png for anything else. For example, LoadEffect&lt;Texture2D&gt;("Glow") loads
    /// "assets/weltenschmiede/resources/glow.png".
    /// </summary>
    internal static T LoadEffect<T>(string name) where T : UnityEngine.Object {
        string suffix = typeof(T) == typeof(Shader) ? ".shader" : ".png";
        return bundle.LoadAsset<T>("assets/weltenschmiede/resources/" + name.ToLowerInvariant() + suffix);
    }
    /// <summary>
    /// Rebuilds the model's materials on a shader taken from the workbench. The main texture,
    /// tiling, offset and tint are copied over.
    /// </summary>
    private static void AdaptMaterials(GameObject model, GameObject workbench) {
        Material template = null;
        // The template is the first supported, non-snow, opaque workbench material that has
        // _MainTex. The !template check stops the search at the first match.
        foreach (var renderer in workbench.GetComponentsInChildren<MeshRenderer>(true))
            foreach (var material in renderer.sharedMaterials)
                if (!template && material && material.shader.isSupported && material.shader.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) < 0
                    && material.HasProperty("_MainTex") && material.renderQueue <= (int)UnityEngine.Rendering.RenderQueue.GeometryLast) template = material;
        // Falls back to Custom/Piece when no workbench material qualifies.
        var shader = template ? template.shader : Shader.Find("Custom/Piece");
        // Leaves the model's materials untouched when no usable shader exists.
        if (!shader || !shader.isSupported) { Debug.LogError("[Jormungandr] Kein kompatibler Weltenschmiede-Shader gefunden."); return; }
        var converted = new Dictionary<Material, Material>();
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true)) {
            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++) {
                var source = materials[i];
                if (!source) continue;
                // The dictionary ensures that a source material shared by several renderers maps
                // to a single replacement.
                if (!converted.TryGetValue(source, out var replacement)) {
                    // Prefers _BaseMap and _BaseColor, falling back to _MainTex and _Color. A
                    // missing color becomes white.
                    string map = source.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
                    var texture = source.HasProperty(map) ? source.GetTexture(map) : null;
                    var color = source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor") : (source.HasProperty("_Color") ? source.GetColor("_Color") : Color.white);
                    // Every replacement is placed in the opaque Geometry render queue.
                    replacement = new Material(shader) { name = source.name, renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry };
                    if (replacement.HasProperty("_MainTex")) {
                        // A source without a texture gets Unity's white texture, so the tint alone
                        // sets the look.
                        replacement.SetTexture("_MainTex", texture ? texture : Texture2D.whiteTexture);
                        if (source.HasProperty(map)) { replacement.SetTextureScale("_MainTex", source.GetTextureScale(map)); replacement.SetTextureOffset("_MainTex", source.GetTextureOffset(map)); }
                    }
                    if (replacement.HasProperty("_Color")) replacement.SetColor("_Color", color);
                    converted.Add(source, replacement);
                }
                materials[i] = replacement;
            }
            // The sharedMaterials getter returns a copy of the array, so the edited array has to
            // be assigned back.
            renderer.sharedMaterials = materials;
        }
        JormungandrDiagnostics.Event("FORGE_MATERIALS", "shader=" + shader.name + " materials=" + converted.Count);
    }

    private static void Register() {
        // Unsubscribes first, so any later firing of the event does nothing.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        // Headless hosts take a separate path without bundles or icons.
        if (JormungandrNetworkSession.Headless) { RegisterHeadless(); return; }
        using var stream = typeof(JormungandrWorldForge).Assembly.GetManifestResourceStream("Jormungandr.WorldForgeBundle");
        // Loads the embedded bundle from a byte copy of the manifest resource.
        using var memory = new MemoryStream(); stream.CopyTo(memory); bundle = AssetBundle.LoadFromMemory(memory.ToArray());
        if (!bundle) { Debug.LogError("[Jormungandr] Weltenschmiede-Bundle konnte nicht geladen werden."); return; }
        var exported = bundle.LoadAsset<GameObject>("assets/weltenschmiedeexport.prefab");
        if (!exported) { Debug.LogError("[Jormungandr] WeltenschmiedeExport.prefab fehlt."); return; }

        var config = new PieceConfig();
        config.Name = "Weltenschmiede"; config.Description = "Die Esse der Weltenschlange.";
        config.PieceTable = PieceTables.Hammer; config.Category = PieceCategories.Crafting;
        config.AddRequirement("Stone", 40, true); config.AddRequirement("Iron", 16, true);
        config.AddRequirement("Bronze", 6, true); config.AddRequirement("BoneFragments", 12, true);
        config.AddRequirement("Wood", 10, true); config.AddRequirement("Coal", 8, true);
        // Clones the vanilla workbench so the piece keeps its CraftingStation and other
        // components.
        var piece = new Jotunn.Entities.CustomPiece(PrefabName, "piece_workbench", config);
        var root = piece.Piece.gameObject;
        var station = root.GetComponent<CraftingStation>();
        station.m_name = "Weltenschmiede"; station.m_craftRequireRoof = false; station.m_useDistance = 10f;
        // Removes the cloned effect areas and hides the workbench's renderers and colliders. The
        // imported model becomes the only visual.
        foreach (var area in root.GetComponentsInChildren<EffectArea>(true)) UnityEngine.Object.DestroyImmediate(area);
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        foreach (var collider in root.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        // Instantiated in the root's local space. The model's position is reset to zero below.
        var model = UnityEngine.Object.Instantiate(exported, root.transform, false);
        // The workbench renderers are disabled but still present, so AdaptMaterials can take its
        // template from them.
        AdaptMaterials(model, root);
        model.name = "Weltenschmiede-Modell"; model.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        model.transform.localScale *= ForgeScale;
        // Source planes are coplanar; offset the lava fill slightly downward.
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            if (renderer.name.StartsWith("Lavafüllung", StringComparison.Ordinal))
                renderer.transform.position -= model.transform.TransformVector(Vector3.up * 0.01f);

        // The base plate's world bounds define the placement collider. Without a base plate, the
        // piece is never added.
        var base_ = Array.Find(model.GetComponentsInChildren<MeshRenderer>(true), r => r.name == "Bodenplatte");
        if (!base_) { Debug.LogError("[Jormungandr] Weltenschmiede: Bodenplatte fehlt."); return; }
        var bounds = base_.bounds;
        // A box collider on the piece layer stands in for the disabled workbench colliders. Its
        // center is converted from world space to root-local space.
        var contactRoot = new GameObject("Bauvorschau – Boden") { layer = LayerMask.NameToLayer("piece") };
        contactRoot.transform.SetParent(root.transform, false);
        var contact = contactRoot.AddComponent<BoxCollider>();
        contact.center = root.transform.InverseTransformPoint(bounds.center);
        contact.size = bounds.size;
        // JormungandrForgePlacedContacts receives the model and this collider.
        root.AddComponent<JormungandrForgePlacedContacts>().Initialize(model, contact);

        if (!JormungandrNetworkSession.Headless) {
            using Stream iconStream = typeof(JormungandrWorldForge).Assembly.GetManifestResourceStream("Jormungandr.ForgeIcon");
            using BinaryReader iconReader = new BinaryReader(iconStream);
            var texture = new Texture2D(256, 256, TextureFormat.RGBA32, false) {
                name = "Weltenschmiede – Bauicon", wrapMode = TextureWrapMode.Clamp };
            texture.LoadRawTextureData(iconReader.ReadBytes(256 * 256 * 4));
            // Apply uploads the texture without mipmaps and marks it no longer readable, which
            // frees the CPU copy.
            texture.Apply(false, true);
            piece.Piece.m_icon = Sprite.Create(texture, new Rect(0, 0, 256, 256), new Vector2(.5f, .5f));
        }

        PieceManager.Instance.AddPiece(piece);
        // Item models come from a second embedded bundle.
        using var items = typeof(JormungandrWorldForge).Assembly.GetManifestResourceStream("Jormungandr.ItemModels");
        using var itemMemory = new MemoryStream(); items.CopyTo(itemMemory);
        var itemBundle = AssetBundle.LoadFromMemory(itemMemory.ToArray());
        // Each item clones the named vanilla prefab as its base.
        RegisterItem(itemBundle, root, "Jormungandr_Schlangenerz", "CopperOre", "Schlangenerz", "Erz für das Kohlebecken der Weltenschmiede.");
        RegisterItem(itemBundle, root, "Jormungandr_Schlangenmetall", "Iron", "Schlangenmetall", "In der Weltenschmiede geschmolzenes Metall.");
        RegisterItem(itemBundle, root, "Jormungandr_Sturmhorn", "TankardAnniversary", "Sturmhorn", "Sein Ruf erweckt den Zorn.");
    }
    // A dedicated host has no rendering: register only the forge piece and
    // icon-free items.
    private static void RegisterHeadless() {
        // Repeats the piece setup from Register without the model, collider or icon. The
        // requirements must be kept in step by hand.
        var config = new PieceConfig();
        config.Name = "Weltenschmiede";
        config.Description = "Die Esse der Weltenschlange.";
        config.PieceTable = PieceTables.Hammer;
        config.Category = PieceCategories.Crafting;
        config.AddRequirement("Stone", 40, true);
        config.AddRequirement("Iron", 16, true);
        config.AddRequirement("Bronze", 6, true);
        config.AddRequirement("BoneFragments", 12, true);
        config.AddRequirement("Wood", 10, true);
        config.AddRequirement("Coal", 8, true);
        var piece = new Jotunn.Entities.CustomPiece(PrefabName,
            "piece_workbench", config);
        var station = piece.Piece.GetComponent<CraftingStation>();
        station.m_name = "Weltenschmiede";
        station.m_craftRequireRoof = false;
        station.m_useDistance = 10f;
        PieceManager.Instance.AddPiece(piece);
        // A null bundle makes RegisterItem keep the cloned vanilla meshes.
        RegisterItem(null, piece.Piece.gameObject, "Jormungandr_Schlangenerz",
            "CopperOre", "Schlangenerz",
            "Erz für das Kohlebecken der Weltenschmiede.");
        RegisterItem(null, piece.Piece.gameObject, "Jormungandr_Schlangenmetall",
            "Iron", "Schlangenmetall",
            "In der Weltenschmiede geschmolzenes Metall.");
        RegisterItem(null, piece.Piece.gameObject, "Jormungandr_Sturmhorn",
            "TankardAnniversary", "Sturmhorn",
            "Sein Ruf erweckt den Zorn.");
        JormungandrDiagnostics.Event("FORGE_HEADLESS_REGISTERED",
            "prefab=" + PrefabName);
    }
    /// <summary>
    /// Clones the reference item and swaps in the bundle model named displayName. The model is
    /// scaled so its longest axis matches the original mesh, then centered on it. It then adds the
    /// item and sets its icon.
    /// </summary>
    private static void RegisterItem(AssetBundle items, GameObject shaderSource, string id, string reference, string displayName, string description) {
        var itemConfig = new ItemConfig { Name = displayName, Description = description };
        var item = new Jotunn.Entities.CustomItem(id, reference, itemConfig);
        // Sturmhorn becomes a consumable that does not stack.
        if (id == "Jormungandr_Sturmhorn") {
            item.ItemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            item.ItemDrop.m_itemData.m_shared.m_maxStackSize = 1;
        }
        var root = item.ItemDrop.gameObject;
        // Uses the "attach" child when there is one, otherwise the root.
        var attach = root.transform.Find("attach") ?? root.transform;
        var meshes = attach.GetComponentsInChildren<MeshRenderer>(true);
        var model = items ? items.LoadAsset<GameObject>(displayName) : null;
        if (model && meshes.Length > 0) {
            var bounds = meshes[0].bounds;
            foreach (var mesh in meshes) bounds.Encapsulate(mesh.bounds);
            var instance = UnityEngine.Object.Instantiate(model, attach, false);
            var targets = instance.GetComponentsInChildren<MeshRenderer>();
            // A model without MeshRenderers is discarded and the vanilla mesh stays.
            if (targets.Length == 0) { UnityEngine.Object.Destroy(instance); }
            else {
                var pre = targets[0].bounds;
                foreach (var mesh in targets) pre.Encapsulate(mesh.bounds);
                // For example, an original longest axis of 0.5 and a model longest axis of 2 scale
                // the model by 0.25.
                float longest = LongestAxis(pre.size);
                if (longest > 0.0001f && LongestAxis(bounds.size) > 0.0001f) {
                    instance.transform.localScale *= LongestAxis(bounds.size) / longest;
                    // Bounds are measured again after scaling, so the centering offset uses the
                    // scaled size.
                    pre = targets[0].bounds;
                    foreach (var mesh in targets) pre.Encapsulate(mesh.bounds);
                    instance.transform.position += bounds.center - pre.center;
                    AdaptMaterials(instance, shaderSource);
                    // The original meshes are disabled and destroyed only after the swap succeeds.
                    foreach (var mesh in meshes) { mesh.enabled = false; UnityEngine.Object.Destroy(mesh); }
                } else UnityEngine.Object.Destroy(instance);
            }
        }
        // ApplyModelIcon runs after registration and renders the swapped model.
        ItemManager.Instance.AddItem(item);
        ApplyModelIcon(item.ItemDrop);
    }
    /// <summary>
    /// The largest of the three size components.
    /// </summary>
    private static float LongestAxis(Vector3 size) => Mathf.Max(size.x, Mathf.Max(size.y, size.z));
}
}
