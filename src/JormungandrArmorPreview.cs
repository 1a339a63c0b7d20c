/*
 * Registers four armour items, each in a plain and a "_Hass" hatred variant, once vanilla prefabs
 * exist, and gives each an icon cut from one model in an embedded asset bundle. At runtime a
 * non-network instance polls the local player's equipped slots and keeps two bit masks, one bit
 * per slot, for which pieces are worn and which are the hatred variant. When either mask or the
 * wearer changes, the old fitting is torn down and the bundle's skinned meshes are rebound to the
 * player's own skeleton. The same instance spawns one child worker per remote player, which reads
 * that player's visual equipment instead.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JormungandrWorldSerpent
{
    /// <summary>
    /// The type serves three roles: a disabled holder of icon materials on item prefabs, the local
    /// player's fitter, and a per-peer network worker.
    /// </summary>
    internal sealed class JormungandrArmorPreview : MonoBehaviour
    {
        /// <summary>
        /// Bundle model instantiated under the wearer by Fit; ClearPreview destroys it.
        /// </summary>
        private GameObject fitting;
        private AssetBundle bundle;
        private Texture2D atlas;
        /// <summary>
        /// Bits 0 to 3 all set, so every slot is shown: helm 1, chest 2, legs 4, cape 8.
        /// </summary>
        private const int AllSlots = 15;
        /// <summary>
        /// Loaded at most once and shared by every instance, including icon holders and network
        /// workers.
        /// </summary>
        private static AssetBundle sharedBundle;
        /// <summary>
        /// The masks last fitted; Update compares against them so a refit happens only when
        /// something changes.
        /// </summary>
        private int equippedMask;
        private int equippedWineMask;
        private bool preview;
        private Player wearer;
        private float nextUpdate;
        /// <summary>
        /// Mesh clones with rebound bindposes, created by Fit and destroyed by ClearPreview.
        /// </summary>
        private readonly List<Mesh> ownedMeshes = new List<Mesh>();
        /// <summary>
        /// Cache of converted materials keyed by source material, hatred flag and the helm-crest
        /// case, so renderers sharing a source share one converted material.
        /// </summary>
        private readonly Dictionary<(Material Source, bool Hatred, bool Teeth), Material>
            previewMaterials = new Dictionary<(Material Source, bool Hatred, bool Teeth), Material>();
        /// <summary>
        /// Filled only on the non-network instance; maps each remote player to its child worker.
        /// </summary>
        private readonly Dictionary<Player, JormungandrArmorPreview> networkWorkers =
            new Dictionary<Player, JormungandrArmorPreview>();
        private Player networkWearer;
        private bool networkWorker;

        /// <summary>
        /// Ids, Names, GlowBones, Templates and Slots are parallel arrays; index i is bit 1
        /// &lt;&lt; i in every mask and in SlotFor.
        /// </summary>
        private static readonly string[] Ids = { "JRM_Helm", "JRM_Brustpanzer", "JRM_Beinschutz", "JRM_Umhang" };
        private static readonly string[] Names = { "Helm", "Brustpanzer", "Beinschutz", "Umhang" };
        // The bone that carries each slot's glow node; the cape's sits at its left clasp.
        private static readonly string[] GlowBones = { "Head", "Spine2", "Hips", "LeftShoulder" };
        private static readonly string[] Templates = { "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeWolf" };
        private static readonly string[] Slots = { "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem" };
        /// <summary>
        /// Per-slot accessors into Humanoid's equipment fields, built once from Slots; index order
        /// matches Ids.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>[] Equipment =
            Array.ConvertAll(Slots, field => AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(field));
        private static readonly string[] VisualSlots = { "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem" };
        /// <summary>
        /// Hash fields read when a peer's item-name field does not hold the plain id or the "_Hass"
        /// id.
        /// </summary>
        private static readonly string[] VisualHashes = { "m_currentHelmetItemHash", "m_currentChestItemHash",
            "m_currentLegItemHash", "m_currentShoulderItemHash" };

        /// <summary>
        /// Gives each remote player lacking a worker a child object with its own instance, which
        /// then fits armour to that peer in its own Update.
        /// </summary>
        private void RefreshNetworkWearers()
        {
            foreach (Player peer in Player.GetAllPlayers())
            {
                if (peer == null || peer == Player.m_localPlayer || networkWorkers.ContainsKey(peer))
                    continue;
                GameObject child = new GameObject(
                    "Jormungandr Ausrüstung – Mitspieler");
                child.transform.SetParent(peer.transform, false);
                JormungandrArmorPreview preview = child.AddComponent<JormungandrArmorPreview>();
                preview.networkWorker = true; preview.networkWearer = peer;
                networkWorkers.Add(peer, preview);
            }
            // Stale entries are gathered first because removing from a dictionary while
            // enumerating it throws.
            List<Player> removed = new List<Player>();
            foreach (KeyValuePair<Player, JormungandrArmorPreview> entry
                in networkWorkers)
            {
                // Unity's null check also catches destroyed players and workers, so despawned
                // peers drop out here.
                if (entry.Key == null || entry.Value == null) removed.Add(entry.Key);
            }
            foreach (Player peer in removed) networkWorkers.Remove(peer);
        }

        /// <summary>
        /// Checks the item-name field first and then the hash; either the plain or the "_Hass" id
        /// counts as worn. A field lookup that fails yields null and ends in false.
        /// </summary>
        private static bool HasNetworkArmor(Player peer, int slot)
        {
            VisEquipment visual = peer.GetComponentInChildren<VisEquipment>(true);
            if (visual == null) return false;
            string item = AccessTools.Field(typeof(VisEquipment), VisualSlots[slot])?
                .GetValue(visual) as string;
            if (item != null && item == Ids[slot]) return true;
            object hash = AccessTools.Field(typeof(VisEquipment), VisualHashes[slot])?
                .GetValue(visual);
            return hash is int value && (value == JormungandrEmotes.StableHash(Ids[slot])
                || value == JormungandrEmotes.StableHash(Ids[slot] + "_Hass"));
        }

        /// <summary>
        /// Same lookup as HasNetworkArmor but true only for the "_Hass" variant, giving the peer's
        /// hatred bit.
        /// </summary>
        private static bool NetworkWine(Player peer, int slot)
        {
            VisEquipment visual = peer.GetComponentInChildren<VisEquipment>(true);
            if (visual == null) return false;
            string item = AccessTools.Field(typeof(VisEquipment), VisualSlots[slot])?
                .GetValue(visual) as string;
            if (item != null && item == Ids[slot] + "_Hass") return true;
            object hash = AccessTools.Field(typeof(VisEquipment), VisualHashes[slot])?
                .GetValue(visual);
            return hash is int value && value ==
                JormungandrEmotes.StableHash(Ids[slot] + "_Hass");
        }

        /// <summary>
        /// Register unsubscribes itself on its first run, so items are added once per process.
        /// </summary>
        internal static void Install()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        /// <summary>
        /// Copies the embedded resource into memory and loads the bundle from those bytes; returns
        /// null when the resource is absent, leaving the cache empty for a later retry.
        /// </summary>
        private static AssetBundle LoadBundle()
        {
            if (sharedBundle) return sharedBundle;
            using Stream asset = typeof(JormungandrArmorPreview).Assembly
                .GetManifestResourceStream("Jormungandr.ArmorPreviewBundle");
            if (asset == null) return null;
            using MemoryStream memory = new MemoryStream();
            asset.CopyTo(memory);
            sharedBundle = AssetBundle.LoadFromMemory(memory.ToArray());
            return sharedBundle;
        }

        /// <summary>
        /// A headless server never loads the bundle; items still get stats and an icon call with no
        /// model.
        /// </summary>
        private static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            AssetBundle asset = JormungandrNetworkSession.Headless ? null : LoadBundle();
            GameObject visual = asset ? asset.LoadAsset<GameObject>("Ruestungstest") : null;
            if (!visual && !JormungandrNetworkSession.Headless)
            {
                Debug.LogError("[Jormungandr] Ausrüstungsmodell fehlt.");
                return;
            }
            // Builds eight items: four slots times plain and hatred, with the hatred one suffixed
            // "_Hass".
            for (int index = 0; index < Ids.Length; index++)
                foreach (bool hatred in new[] { false, true })
            {
                // Each item is wrapped on its own, so one failure is logged and the remaining
                // items are still registered.
                try
                {
                    // The per-slot amount is 5 for the cape (index 3), 12 for the chest (index 1)
                    // and 8 for helm and legs; the next argument is 6 for the chest, else 4.
                    ItemConfig recipe = JormungandrWorldForge.Craftable("Jörmungandr – "
                        + Names[index],
                        "Rüstung der Weltenschlange aus der Weltenschmiede.",
                        index == 3 ? 5 : index == 1 ? 12 : 8,
                        index == 1 ? 6 : 4, "LeatherScraps", 6, 1);
                    // The hatred variant replaces the recipe but reuses the same per-slot amount.
                    if (hatred) recipe = JormungandrHateContent.Recipe(Ids[index], Names[index],
                        1, index == 3 ? 5 : index == 1 ? 12 : 8);
                    CustomItem item = new CustomItem(Ids[index] + (hatred ? "_Hass" : ""), Templates[index], recipe);
                    JormungandrEquipmentStats.ConfigureArmor(item.ItemDrop, index, hatred);
                    if (JormungandrNetworkSession.Headless)
                    {
                        ItemManager.Instance.AddItem(item);
                        JormungandrWorldForge.ApplyModelIcon(item.ItemDrop, null);
                        JormungandrDiagnostics.Event("ARMOR_ITEM_REGISTERED",
                            "prefab=" + Ids[index] + " slot=" + index + " headless=true");
                        continue;
                    }
                    // The whole model is instantiated under a mount, then cut down to this slot's
                    // renderers.
                    GameObject root = item.ItemDrop.gameObject;
                    GameObject mount = new GameObject("JRM_" + Names[index] + "_Icon");
                    mount.transform.SetParent(root.transform, false);
                    GameObject icon = Object.Instantiate(visual, mount.transform, false);
                    // Added disabled so its Update never runs on the prefab; it only holds the
                    // atlas and material cache for the icon's materials.
                    JormungandrArmorPreview preview = root.AddComponent<JormungandrArmorPreview>();
                    preview.enabled = false; preview.atlas = asset.LoadAsset<Texture2D>("V38_Albedo");
                    Shader shader = FindArmorShader();
                    foreach (Renderer renderer in icon.GetComponentsInChildren<Renderer>(true))
                    {
                        // Keeps only skinned renderers whose SlotFor bit matches this slot; for
                        // legs (index 2) only names giving 4 stay visible.
                        renderer.enabled = renderer is SkinnedMeshRenderer && (SlotFor(renderer.name) & (1 << index)) != 0;
                        if (shader && renderer.enabled)
                            preview.ApplyPreviewMaterials(renderer, shader, hatred);
                    }
                    // Hides the cloned template's own renderers so only the bundle model remains.
                    foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                        if (!renderer.transform.IsChildOf(mount.transform)) renderer.enabled = false;
                    ItemManager.Instance.AddItem(item);
                    JormungandrWorldForge.ApplyModelIcon(item.ItemDrop, icon);
                    mount.transform.localScale = Vector3.one * 0.35f;
                    JormungandrDiagnostics.Event("ARMOR_ITEM_REGISTERED", "prefab="
                        + Ids[index] + " slot=" + index);
                }
                catch (Exception exception)
                {
                    Debug.LogError("[Jormungandr] " + Names[index] + ": " + exception);
                }
            }
        }

        /// <summary>
        /// Maps a renderer name to one slot bit; anything not matched falls to the chest. For
        /// example a name starting "Stiefel" gives 4, and "Schulter" gives 2.
        /// </summary>
        private static int SlotFor(string name)
        {
            // Helm is tested first, so a helm piece never counts as any other slot.
            if (name.StartsWith("Helm", StringComparison.Ordinal)) return 1;
            if (name.StartsWith("Umhang", StringComparison.Ordinal) ||
                name.StartsWith("Spange", StringComparison.Ordinal)) return 8;
            return name.StartsWith("Beinschiene", StringComparison.Ordinal)
                || name.StartsWith("Stiefel", StringComparison.Ordinal)
                || name.StartsWith("Hüfte", StringComparison.Ordinal)
                || name.Contains("Gürtel") || name.EndsWith("Hose", StringComparison.Ordinal) ? 4 : 2;
        }

        /// <summary>
        /// Prefers the game's supported "Custom/Piece" shader found on any loaded material;
        /// otherwise Standard, which Shader.Find returns as null when unavailable, a case Fit
        /// checks.
        /// </summary>
        private static Shader FindArmorShader()
        {
            foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
                if (material && material.shader && material.shader.isSupported &&
                    material.shader.name == "Custom/Piece") return material.shader;
            return Shader.Find("Standard");
        }

        /// <summary>
        /// Does nothing on a headless server. Network discovery runs every frame, ahead of the
        /// throttle.
        /// </summary>
        private void Update()
        {
            if (JormungandrNetworkSession.Headless) return;
            if (!networkWorker) RefreshNetworkWearers();
            // Preview is forced off whenever development tools are disabled.
            if (!Plugin.DevelopmentToolsEnabled) preview = false;
            // An F11 toggle skips the 0.2-second throttle so it applies in the same frame; every
            // other frame waits for nextUpdate in unscaled time.
            if (!networkWorker && Plugin.DevelopmentToolsEnabled && Input.GetKeyDown(KeyCode.F11) &&
                LocalShortcutGuard.CanUseShortcuts())
                preview = !preview;
            else if (Time.unscaledTime < nextUpdate) return;
            nextUpdate = Time.unscaledTime + .2f;
            Player player = networkWorker ? networkWearer : Player.m_localPlayer;
            int slots = 0; int set = 0; int wineMask = 0;
            // A missing or dead player leaves every mask at 0, which clears the fitting below.
            if (player && !player.IsDead())
                for (int index = 0; index < Equipment.Length; index++)
                    if (networkWorker ? HasNetworkArmor(player, index)
                        : JormungandrHateContent.Armor(Equipment[index](player)?.m_dropPrefab?.name, Ids[index]))
                    {
                        slots |= 1 << index;
                        if (networkWorker ? NetworkWine(player, index)
                            : JormungandrHateContent.Variant(Equipment[index](player)?.m_dropPrefab?.name))
                            wineMask |= 1 << index;
                        set++;
                    }
            // Only the local instance reports the worn-piece count, which is 0 when the player is
            // missing or dead.
            if (!networkWorker) JormungandrEquipmentStats.UpdateSetEffects(player, set);
            // Preview shows all four slots with plain materials; otherwise the real masks are
            // used.
            int wanted = player && !player.IsDead() && preview ? AllSlots : slots;
            int wantedWine = preview ? 0 : wineMask;
            // A new wearer object, such as a respawned local player, forces a refit even with
            // unchanged masks.
            if (wearer == player && equippedMask == wanted &&
                equippedWineMask == wantedWine) return;
            // Clearing first also drops cached materials, so Fit rebuilds them with the current
            // hatred flags.
            ClearPreview(); wearer = player; equippedMask = wanted;
            equippedWineMask = wantedWine;
            if (wanted != 0) Fit(player, wanted, wantedWine);
        }
        /// <summary>
        /// Binds each wanted armour renderer to the player's bones by name, reusing the player
        /// mesh's bindposes so the armour deforms with the body.
        /// </summary>
        private void Fit(Player player, int slots, int wineMask)
        {
            Dictionary<string, Transform> skeleton = new Dictionary<string, Transform>();
            SkinnedMeshRenderer playerMesh = null;
            // Picks the active body mesh rooted at Hips, outside cloth-motion objects, with the
            // most bones.
            foreach (SkinnedMeshRenderer renderer in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer.gameObject.activeInHierarchy &&
                    !renderer.GetComponentInParent<JormungandrClothMotion>() &&
                    renderer.rootBone && renderer.rootBone.name == "Hips" && renderer.sharedMesh
                    && (!playerMesh || renderer.bones.Length > playerMesh.bones.Length))
                    playerMesh = renderer;
            if (playerMesh)
            {
                SkinnedMeshRenderer riggedMesh = playerMesh;
                // The name-to-bone map covers the root bone's descendants plus its ancestors up
                // to, but not including, the player; the first bone seen keeps a repeated name.
                foreach (Transform bone in riggedMesh.rootBone.GetComponentsInChildren<Transform>(true))
                    if (!skeleton.ContainsKey(bone.name)) skeleton.Add(bone.name, bone);
                for (Transform parent = riggedMesh.rootBone.parent;
                    parent && parent != player.transform; parent = parent.parent)
                    if (!skeleton.ContainsKey(parent.name)) skeleton.Add(parent.name, parent);
            }
            // Spine2 can only be present once a body mesh was found, so playerMesh is set from
            // here on.
            if (!skeleton.ContainsKey("Spine2"))
            {
                Debug.LogWarning("[Jormungandr] Valheim-Spielerskelett für die Anprobe nicht gefunden.");
                return;
            }
            bundle = LoadBundle();
            GameObject mesh = bundle ? bundle.LoadAsset<GameObject>("Ruestungstest") : null;
            if (!mesh) return;
            atlas = bundle.LoadAsset<Texture2D>("V38_Albedo");
            Shader shader = FindArmorShader();
            if (!shader || !shader.isSupported) return;
            // Maps each player bone to its bindpose, which is the inverse of that bone's world
            // matrix at bind time.
            Dictionary<Transform, Matrix4x4> poses = new Dictionary<Transform, Matrix4x4>();
            Transform[] sourceBones = playerMesh.bones;
            Matrix4x4[] sourceBindposes = playerMesh.sharedMesh.bindposes;
            for (int index = 0; index < sourceBones.Length && index < sourceBindposes.Length; index++)
                if (sourceBones[index]) poses[sourceBones[index]] = sourceBindposes[index];
            Transform hips = skeleton["Hips"];
            // Hips' parent has no bindpose of its own, so one is derived: inverse parent world =
            // hips' current local TRS times the hips bindpose. Armour bones named "Armature" bind
            // to that parent.
            if (hips.parent && poses.TryGetValue(hips, out Matrix4x4 hipsPose) && !poses.ContainsKey(hips.parent))
                poses[hips.parent] = Matrix4x4.TRS(hips.localPosition, hips.localRotation, hips.localScale) * hipsPose;
            fitting = Object.Instantiate(mesh, player.transform, false);
            int bound = 0, attempted = 0; HashSet<string> missing = new HashSet<string>();
            foreach (SkinnedMeshRenderer renderer in fitting.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Pieces for unworn slots are hidden and never counted as attempted.
                if ((SlotFor(renderer.name) & slots) == 0) { renderer.enabled = false; continue; }
                attempted++;
                Transform[] meshBones = renderer.bones;
                Mesh sourceMesh = renderer.sharedMesh;
                // A renderer with no mesh, no bones or a bone/bindpose count mismatch cannot be
                // remapped and is hidden.
                if (!sourceMesh || meshBones.Length == 0 || sourceMesh.bindposes.Length != meshBones.Length)
                { renderer.enabled = false; continue; }
                // Mesh.bindposes returns a copy, so edits below leave the source mesh untouched
                // until assigned to the clone.
                Matrix4x4[] bindposes = sourceMesh.bindposes;
                // Maps the armour renderer's space into the player mesh's space. Each new bindpose
                // below then uses the player's own bone pose, so the armour deforms as if
                // authored on the player rig.
                Matrix4x4 source = playerMesh.transform.worldToLocalMatrix *
                    renderer.transform.localToWorldMatrix;
                bool complete = true;
                for (int index = 0; index < meshBones.Length; index++)
                {
                    Transform bone = meshBones[index];
                    string name = bone ? bone.name : "<null>";
                    // Strips any prefix up to the last colon, so "Rig:Spine2" looks up "Spine2".
                    int separator = name.LastIndexOf(':');
                    if (separator >= 0) name = name.Substring(separator + 1);
                    if (!skeleton.TryGetValue(name, out Transform target) && name == "Armature")
                        target = skeleton["Hips"].parent;
                    // Any unresolved bone marks the whole renderer incomplete; the names are
                    // collected for the log.
                    if (!target) { missing.Add(name); complete = false; continue; }
                    if (!poses.TryGetValue(target, out Matrix4x4 playerPose))
                    { missing.Add(name + " (Bind-Pose)"); complete = false; continue; }
                    bindposes[index] = playerPose * source;
                    meshBones[index] = target;
                }
                // A partly bound renderer stays hidden rather than deforming with wrong bones.
                renderer.enabled = complete;
                if (complete)
                {
                    // The mesh is cloned so the bundle asset is not changed; the clone is tracked
                    // for ClearPreview.
                    Mesh boundMesh = Object.Instantiate(sourceMesh);
                    ownedMeshes.Add(boundMesh);
                    boundMesh.bindposes = bindposes;
                    renderer.sharedMesh = boundMesh;
                    renderer.bones = meshBones;
                    // The hatred flag is taken per piece from this renderer's slot bit.
                    if (shader) ApplyPreviewMaterials(renderer, shader,
                        (wineMask & SlotFor(renderer.name)) != 0);
                    renderer.rootBone = skeleton["Hips"];
                    // Keeps skinning and bounds updated while off-screen, so the armour follows
                    // the animated body.
                    renderer.updateWhenOffscreen = true;
                    bound++;
                }
            }
            // Plain mesh renderers in the model are never shown on the player.
            foreach (Renderer renderer in fitting.GetComponentsInChildren<MeshRenderer>(true))
                renderer.enabled = false;
            Debug.Log("[Jormungandr] Anprobe-Bindung: " + bound + "/" + attempted +
                "; fehlende Knochen: " + string.Join(", ", missing));
            // If nothing bound, the half-built fitting is destroyed and the masks stay as set, so
            // the next tick does not retry.
            if (bound == 0) { ClearPreview(); Debug.LogWarning("[Jormungandr] Keine Rüstungsteile konnten ans Spielerskelett gebunden werden."); return; }
            // Cloth motion is enabled for the cape only when the cape (bit 8) is worn and is not
            // the hatred variant.
            JormungandrClothMotion.Attach(fitting, player, skeleton,
                (slots & 8) != 0 && (wineMask & 8) == 0);
            // A worn hatred piece glows red; an unset tint falls back to the orbit's base tint.
            Transform[] glowBones = new Transform[GlowBones.Length]; Color[] glowTints = new Color[GlowBones.Length];
            // Entries stay null when the slot is not worn or its bone is missing; the tint stays
            // default unless the slot is also hatred.
            for (int index = 0; index < GlowBones.Length; index++)
                if ((slots & 1 << index) != 0 && skeleton.TryGetValue(GlowBones[index], out glowBones[index]) && (wineMask & 1 << index) != 0)
                    glowTints[index] = new Color(1f, .1f, .2f);
            fitting.AddComponent<JormPolishOrbit>().ConfigureArmor(glowBones, glowTints);
            Debug.Log("[Jormungandr] Rüstungsanprobe: " + bound + " gebundene Meshes.");
        }

        /// <summary>
        /// Swaps every material for a cached converted copy using the given shader and the atlas,
        /// then writes the array back, since sharedMaterials returns a copy.
        /// </summary>
        private void ApplyPreviewMaterials(Renderer renderer, Shader shader, bool hatred = false)
        {
            Material[] materials = renderer.sharedMaterials;
            for (int index = 0; index < materials.Length; index++)
            {
                Material source = materials[index];
                if (source)
                {
                    // The crest renderers on the helm are keyed and tinted separately from the
                    // rest of the helm.
                    bool teeth = renderer.name.StartsWith("Helm", StringComparison.Ordinal)
                        && renderer.name.Contains("Scheitelgrat");
                    if (!previewMaterials.TryGetValue((source, hatred, teeth), out Material armor))
                    {
                        armor = new Material(shader) { name = source.name + " (Anprobe)" };
                        // The base colour comes from "_BaseColor", then "_Color", then gray; crest
                        // and hatred overrides follow in that order, so hatred tints the crest
                        // colour too.
                        Color fallback = source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor")
                            : source.HasProperty("_Color") ? source.GetColor("_Color") : Color.gray;
                        if (teeth) fallback = new Color(0.100f, 0.280f, 0.270f);
                        if (hatred) fallback = JormungandrHateContent.Wine(fallback);
                        if (armor.HasProperty("_Color")) armor.SetColor("_Color", fallback);
                        if (armor.HasProperty("_MainTex")) armor.SetTexture("_MainTex", atlas ? atlas : Texture2D.whiteTexture);
                        JormungandrWeaponTest.ApplySurfaceFinish(armor, source.name);
                        JormungandrEquipmentArt.Surface(armor,
                            teeth ? "Petrol Scheitelgrat" : source.name, hatred);
                        // Any wetness property is set to 0 on the converted material.
                        foreach (string property in new[] { "_Wet", "_Wetness" })
                            if (armor.HasProperty(property)) armor.SetFloat(property, 0f);
                        previewMaterials.Add((source, hatred, teeth), armor);
                    }
                    materials[index] = armor;
                }
            }
            renderer.sharedMaterials = materials;
        }

        /// <summary>
        /// Deactivates before Destroy because Destroy only takes effect at the end of the frame;
        /// also destroys the owned meshes and cached materials.
        /// </summary>
        private void ClearPreview()
        {
            if (fitting) { fitting.SetActive(false); Destroy(fitting); }
            fitting = null;
            foreach (Mesh mesh in ownedMeshes) Destroy(mesh);
            ownedMeshes.Clear();
            foreach (Material material in previewMaterials.Values) Destroy(material);
            previewMaterials.Clear();
        }
        /// <summary>
        /// Destroying the component releases its fitting, mesh clones and materials.
        /// </summary>
        private void OnDestroy() { ClearPreview(); }
    }
}
