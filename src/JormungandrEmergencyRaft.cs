/*
 * Adds a craftable, single-use item that spawns a cloned raft on nearby water when the player uses
 * it while swimming, and removes one item from the inventory. Install patches item-use, hotbar,
 * ship and piece methods through Harmony and subscribes Register to the vanilla-prefab event.
 * Register clones the raft, hides its mast and sail parts, measures the visible hull into
 * hullMin/hullMax, sets hull health and adds the item and its recipe. Item use runs through Handle
 * or HandleHotbar into Deploy, which uses FindWater and that measured footprint to pick a spot.
 * The ship patches test IsRaft, so only the clone loses sail force and is held at the Slow speed
 * setting.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent;

/// <summary>Craftable emergency raft that places an oar-only native raft on nearby water and is consumed on use.</summary>
internal static class JormungandrEmergencyRaft
{
    /// <summary>
    /// IsItem compares ItemId with the drop prefab name, and IsRaft looks for RaftId either as it
    /// is or with Unity's "(Clone)" suffix.
    /// </summary>
    internal const string ItemId = "Jormungandr_Rettungsfloss";
    internal const string RaftId = "Jormungandr_Rettungsfloss_Boot";
    /// <summary>
    /// Name is both the item name and the piece name, and it is registered with localization; Tell
    /// sends each message text through JormungandrLocalization.L.
    /// </summary>
    private const string Name = "Rettungsfloß";
    private const string Description = "Ein einfaches Rettungsfloß mit Ruder. Im Wasser benutzen, um es zu platzieren. Wird dabei verbraucht.";
    private const string WaterOnly = "Das Rettungsfloß kann nur im Wasser benutzt werden.";
    private const string NoRoom = "Nicht genug Platz für das Rettungsfloß.";
    private const string Failure = "Rettungsfloß konnte nicht platziert werden.";
    /// <summary>
    /// Register writes this value into every Destructible and WearNTear found on the clone.
    /// </summary>
    private const float HullHealth = 250f;
    private static Harmony? hooks;
    private static bool registered;
    /// <summary>
    /// Deploy returns at once while this is set, so a second use during a deployment does nothing;
    /// its finally block clears the flag.
    /// </summary>
    private static bool deploying;
    /// <summary>
    /// The default footprint is 3 wide and 4 long in the raft's local X/Z. FindWater uses it unless
    /// MeasureHull replaces it with measured bounds.
    /// </summary>
    private static Vector2 hullMin = new Vector2(-1.5f, -2f);
    private static Vector2 hullMax = new Vector2(1.5f, 2f);
    /// <summary>
    /// DeclaredOnly limits each search to members the type declares itself, so an inherited method
    /// is not patched a second time through a subclass.
    /// </summary>
    private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private static readonly System.Reflection.FieldInfo? Speed = ResolveSpeedField();

    /// <summary>
    /// Matches on the shape of the field, not its name: it returns the first instance field of Ship
    /// whose enum type has the names Slow, Half and Full. If there is none it returns null, and
    /// Register then refuses to register the raft.
    /// </summary>
    private static System.Reflection.FieldInfo? ResolveSpeedField()
    {
        foreach (var field in typeof(Ship).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!field.FieldType.IsEnum) continue;
            var names = Enum.GetNames(field.FieldType);
            if (Array.IndexOf(names, "Slow") >= 0 && Array.IndexOf(names, "Half") >= 0
                && Array.IndexOf(names, "Full") >= 0) return field;
        }
        return null;
    }

    internal static void Install()
    {
        // A second call does nothing while hooks exist; Shutdown clears them so Install can run
        // again.
        if (hooks is not null) return;
        hooks = new Harmony("custom.jormungandr.worldserpent.emergencyraft483");
        var carriers = new[] { typeof(Player), typeof(Humanoid), typeof(InventoryGui) };
        foreach (var type in carriers)
            foreach (var method in type.GetMethods(Declared))
            {
                // On InventoryGui the right-click handler is hooked, and on Player and Humanoid
                // the UseItem methods are; in both cases only overloads with an ItemData parameter
                // count.
                bool inventory = type == typeof(InventoryGui);
                if (method.Name != (inventory ? "OnRightClickItem" : "UseItem") ||
                    !Array.Exists(method.GetParameters(), p => p.ParameterType == typeof(ItemDrop.ItemData)))
                    continue;
                // The return type picks the prefix, since a bool method needs __result set when it
                // is skipped. Overloads with any other return type are not patched.
                var mode = method.ReturnType == typeof(bool) ? "UseBool" :
                    method.ReturnType == typeof(void) ? "UseVoid" : null;
                if (mode is not null) Patch(method, mode);
            }
        // Only the UseHotbarItem(int) overload is hooked, because HandleHotbar reads the slot from
        // the single argument __0.
        foreach (var method in typeof(Player).GetMethods(Declared))
        {
            var parameters = method.GetParameters();
            if (method.Name != "UseHotbarItem" || parameters.Length != 1 ||
                parameters[0].ParameterType != typeof(int)) continue;
            var mode = method.ReturnType == typeof(void) ? "HotbarVoid" :
                method.ReturnType == typeof(bool) ? "HotbarBool" : null;
            if (mode is not null) Patch(method, mode);
        }
        // Forward methods get AllowForward before them and LimitSpeed after them. FixedUpdate gets
        // LimitSpeed as a prefix, so the cap is enforced again on each physics tick.
        foreach (var method in typeof(Ship).GetMethods(Declared))
        {
            if (method.Name == "GetSailForce" && method.ReturnType == typeof(Vector3))
                Patch(method, nameof(NoSailForce));
            if (method.Name is "RPC_Forward" or "Forward") Patch(method, nameof(AllowForward), nameof(LimitSpeed));
            if (method.Name == "FixedUpdate") Patch(method, nameof(LimitSpeed));
        }
        foreach (var method in typeof(Piece).GetMethods(Declared))
            if (method.Name == "DropResources" && method.ReturnType == typeof(void))
                Patch(method, nameof(NoResources));
        // Registration waits for this event because it clones a vanilla prefab.
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    private static void Patch(System.Reflection.MethodBase method, string prefix, string? postfix = null)
    {
        // Priority.First lets these prefixes run ahead of other prefixes. A failure is logged for
        // that method alone, and the remaining hooks still get installed.
        try { hooks!.Patch(method, new HarmonyMethod(typeof(JormungandrEmergencyRaft), prefix) { priority = Priority.First },
            postfix is null ? null : new HarmonyMethod(typeof(JormungandrEmergencyRaft), postfix)); }
        catch (Exception ex) { Debug.LogWarning("[Jormungandr/Raft] Hook " + method.Name + ": " + ex); }
    }

    internal static void Shutdown()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        // Both flags are reset so that a later Install and Register can start from scratch.
        hooks?.UnpatchSelf(); hooks = null; registered = deploying = false;
    }

    private static bool IsRaft(Component? component)
    {
        if (!component) return false;
        // Walks from the component up to the scene root, so any child part of a spawned raft
        // counts. The first check uses Unity's null test, so destroyed components return false.
        for (var it = component!.transform; it != null; it = it.parent)
            if (it.name == RaftId || it.name == RaftId + "(Clone)") return true;
        return false;
    }

    private static bool IsItem(ItemDrop.ItemData? item)
    {
        return item?.m_dropPrefab != null && item.m_dropPrefab.name == ItemId;
    }

    /// <summary>
    /// Reads the Ship field by name through reflection and accepts a value that is a GameObject or
    /// any Component. It returns null when the field does not exist.
    /// </summary>
    private static GameObject? FieldObject(Ship ship, string field)
    {
        var value = AccessTools.Field(typeof(Ship), field)?.GetValue(ship);
        return value as GameObject ?? (value as Component)?.gameObject;
    }

    /// <summary>
    /// True when the branch is the steering object itself or one of its ancestors.
    /// </summary>
    private static bool ContainsControl(Transform branch, ShipControlls? steering)
        => steering && (steering!.transform == branch || steering.transform.IsChildOf(branch));

    private static void HideRigBranch(GameObject? rig, Ship ship, ShipControlls? steering)
    {
        // Skips the ship root and any branch that holds the steering, so hiding never makes the
        // steering unusable. Objects stay in the hierarchy and are only disabled, muted and not
        // rendered.
        if (!rig || rig == ship.gameObject || ContainsControl(rig!.transform, steering)) return;
        foreach (var renderer in rig.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false; renderer.forceRenderingOff = true;
        }
        foreach (var collider in rig.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        foreach (var source in rig.GetComponentsInChildren<AudioSource>(true)) source.mute = true;
    }

    private static void StripRig(GameObject raft, Ship ship, ShipControlls? steering)
    {
        // The branches the ship points to are hidden first. After that, any descendant whose
        // lowercased name contains "mast" or "sail" is hidden as well.
        HideRigBranch(FieldObject(ship, "m_sailObject"), ship, steering);
        HideRigBranch(FieldObject(ship, "m_mastObject"), ship, steering);
        foreach (var transform in raft.GetComponentsInChildren<Transform>(true))
        {
            if (transform == raft.transform || transform == ship.transform) continue;
            var key = transform.name.ToLowerInvariant();
            if (key.Contains("mast") || key.Contains("sail")) HideRigBranch(transform.gameObject, ship, steering);
        }
        int chairs = 0, trackedColliders = 0;
        // The Chair component is destroyed in every case. Its colliders are disabled only when the
        // chair is not on the raft root or ship and does not hold the steering; the counter counts
        // just the colliders that were still enabled.
        foreach (var chair in raft.GetComponentsInChildren<Chair>(true))
        {
            if (chair.transform != raft.transform && chair.transform != ship.transform &&
                !ContainsControl(chair.transform, steering))
                foreach (var collider in chair.GetComponentsInChildren<Collider>(true))
                    if (collider.enabled) { collider.enabled = false; trackedColliders++; }
            // DestroyImmediate removes the component from the prefab right away, so later clones
            // never carry it.
            UnityEngine.Object.DestroyImmediate(chair); chairs++;
        }
        Debug.Log("[Jormungandr/Raft] RAFT_RIG_STRIPPED chairs=" + chairs + " holdColliders=" +
            trackedColliders + " steering=" + (steering != null));
    }

    /// <summary>
    /// Must run after StripRig, because it skips disabled or forceRenderingOff renderers; otherwise
    /// hidden mast and sail meshes would enlarge the footprint.
    /// </summary>
    private static void MeasureHull(GameObject raft)
    {
        float minX = float.PositiveInfinity, minZ = float.PositiveInfinity,
            maxX = float.NegativeInfinity, maxZ = float.NegativeInfinity;
        foreach (var filter in raft.GetComponentsInChildren<MeshFilter>(true))
        {
            var renderer = filter.GetComponent<Renderer>();
            if (!filter.sharedMesh || !renderer || !renderer.enabled || renderer.forceRenderingOff) continue;
            bool active = true;
            // A mesh counts only if it and every ancestor below the raft root are active
            // themselves.
            for (var it = filter.transform; it != raft.transform && it != null; it = it.parent)
                if (!it.gameObject.activeSelf) { active = false; break; }
            if (!active) continue;
            var bounds = filter.sharedMesh.bounds;
            var center = bounds.center; var extents = bounds.extents;
            // The loops visit all eight corners of the mesh bounds, with each of x, y and z set to
            // -1 and +1. Each corner goes from mesh space to world space and then into raft-local
            // space.
            for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
            {
                var point = raft.transform.InverseTransformPoint(filter.transform.TransformPoint(center + new Vector3(x * extents.x, y * extents.y, z * extents.z)));
                minX = Mathf.Min(minX, point.x); maxX = Mathf.Max(maxX, point.x);
                minZ = Mathf.Min(minZ, point.z); maxZ = Mathf.Max(maxZ, point.z);
            }
        }
        // The defaults stay when no mesh qualified or when either side is 0.5 or less. For
        // example, measured X from -1.2 to 1.2 and Z from -2.1 to 2.3 give hullMin (-1.2,-2.1) and
        // hullMax (1.2,2.3).
        if (!float.IsInfinity(minX) && !float.IsInfinity(minZ) && maxX - minX > .5f && maxZ - minZ > .5f)
        {
            hullMin = new Vector2(minX, minZ); hullMax = new Vector2(maxX, maxZ);
        }
        Debug.Log("[Jormungandr/Raft] RAFT_FOOTPRINT min=" + hullMin + " max=" + hullMax);
    }

    private static void Register()
    {
        // Unsubscribes first, so the handler runs once per Install. If any step throws, the error
        // is logged and registered stays false, and Deploy then refuses every use.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        if (registered) return;
        try
        {
            // "Raft" is tried first, then "raft".
            string? donor = PrefabManager.Instance.GetPrefab("Raft") ? "Raft" : (PrefabManager.Instance.GetPrefab("raft") ? "raft" : null);
            if (donor is null) throw new InvalidOperationException("Vanilla raft prefab not found (Raft/raft)");
            var raft = PrefabManager.Instance.CreateClonedPrefab(RaftId, donor);
            if (!raft) throw new InvalidOperationException("CreateClonedPrefab returned no raft for " + donor);
            var ship = raft.GetComponentInChildren<Ship>(true);
            var netView = raft.GetComponent<ZNetView>();
            var steering = raft.GetComponentInChildren<ShipControlls>(true);
            var destructibles = raft.GetComponentsInChildren<Destructible>(true);
            var wearNTear = raft.GetComponentsInChildren<WearNTear>(true);
            var pieces = raft.GetComponentsInChildren<Piece>(true);
            Debug.Log("[Jormungandr/Raft] RAFT_LAYOUT donor=" + donor + " ship=" + (ship != null) +
                " rootZNetView=" + (netView != null) +
                " controls=" + (steering != null) + " destructible=" + destructibles.Length +
                " wearNTear=" + wearNTear.Length + " pieces=" + pieces.Length +
                " speedField=" + (Speed?.Name ?? "missing"));
            // Every component the later steps and Deploy depend on is checked before the prefab is
            // changed.
            if (!ship) throw new InvalidOperationException("Raft Ship component missing in hierarchy");
            if (!netView) throw new InvalidOperationException("Raft root ZNetView missing; refusing unsafe network spawn");
            if (!steering) throw new InvalidOperationException("Raft ShipControlls missing in hierarchy");
            if (Speed == null) throw new InvalidOperationException("Native ship speed enum unavailable; cannot enforce oar-only speed");
            if (destructibles.Length == 0 && wearNTear.Length == 0)
                throw new InvalidOperationException("Raft has neither Destructible nor WearNTear in hierarchy");
            StripRig(raft, ship, steering);
            MeasureHull(raft);
            // Sail force is zeroed on the prefab as well as patched out in GetSailForce.
            ship.m_sailForceFactor = 0f;
            // Each destructible gets the fixed health, spawns nothing when destroyed and has its
            // ttl set to 0.
            foreach (var destructible in destructibles) { destructible.m_health = HullHealth; destructible.m_spawnWhenDestroyed = null; destructible.m_ttl = 0f; }
            if (wearNTear.Length > 0)
            {
                // WearNTear health is set through reflection, and only when the field exists and
                // is a float.
                var health = AccessTools.Field(typeof(WearNTear), "m_health");
                if (health == null || health.FieldType != typeof(float)) throw new InvalidOperationException("WearNTear health field unavailable");
                foreach (var item in wearNTear) health.SetValue(item, HullHealth);
            }
            if (pieces.Length > 0)
            {
                var resources = AccessTools.Field(typeof(Piece), "m_resources");
                if (resources == null || !resources.FieldType.IsArray)
                    Debug.LogWarning("[Jormungandr/Raft] Piece resources field unavailable; using scoped DropResources guard");
                foreach (var piece in pieces)
                {
                    // An empty array of the same element type replaces the build cost, so the
                    // piece returns nothing when deconstructed. When the field is unavailable, the
                    // NoResources prefix stands in for this.
                    if (resources != null && resources.FieldType.IsArray)
                        resources.SetValue(piece, Array.CreateInstance(resources.FieldType.GetElementType(), 0));
                    piece.m_name = Name;
                }
            }
            // Matched by type name, so the type itself is never referenced.
            foreach (var behaviour in raft.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour && behaviour.GetType().Name == "DropOnDestroyed") UnityEngine.Object.DestroyImmediate(behaviour);
            JormungandrLocalization.RegisterNative(Name);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(raft, false));
            var item0 = new ItemConfig { Name = Name, Description = Description,
                CraftingStation = "Jormungandr_Weltenschmiede_Rebuilt", MinStationLevel = 1, Amount = 1, StackSize = 1 };
            item0.AddRequirement("Wood", 12); item0.AddRequirement("FineWood", 8); item0.AddRequirement("LeatherScraps", 4);
            // The item is cloned from FineWood and then reshaped as a material that never stacks.
            // Using it reaches Deploy only through the patched use handlers.
            var custom = new CustomItem(ItemId, "FineWood", item0);
            var shared = custom.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material; shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1; shared.m_weight = 5f; shared.m_useDurability = false;
            ItemManager.Instance.AddItem(custom);
            // The inventory icon is rendered from the raft model at a fixed angle.
            JormungandrWorldForge.ApplyModelIcon(custom.ItemDrop, raft, Quaternion.Euler(42f, 35f, 0f));
            // Set only after every step above has succeeded.
            registered = true;
            Debug.Log("[Jormungandr/Raft] RAFT_REGISTERED item=Jormungandr_Rettungsfloss boat=Jormungandr_Rettungsfloss_Boot station=Jormungandr_Weltenschmiede_Rebuilt hp=250 stack=1 recipe=12Wood,8FineWood,4LeatherScraps");
            JormungandrDiagnostics.Event("EMERGENCY_RAFT_REGISTERED", "hp=250 stack=1 paddleOnly=true recipe=12Wood,8FineWood,4LeatherScraps");
        }
        catch (Exception ex) { Debug.LogError("[Jormungandr/Raft] Registration failed: " + ex); }
    }

    /// <summary>
    /// Returning false skips DropResources for raft pieces only.
    /// </summary>
    private static bool NoResources(Piece __instance) => !IsRaft(__instance);
    private static bool NoSailForce(Ship __instance, ref Vector3 __result) { if (!IsRaft(__instance)) return true; __result = Vector3.zero; return false; }
    /// <summary>
    /// When the setting is already Slow, the original method is skipped. Otherwise it runs, and the
    /// LimitSpeed postfix sets any Half or Full result back to Slow.
    /// </summary>
    private static bool AllowForward(Ship __instance) { if (!IsRaft(__instance)) return true; LimitSpeed(__instance); return __instance.GetSpeedSetting().ToString() != "Slow"; }
    private static void LimitSpeed(Ship __instance)
    {
        if (!IsRaft(__instance) || Speed == null) return;
        // The setting is compared by name because the enum type is known only through reflection.
        string setting = __instance.GetSpeedSetting().ToString();
        if (setting == "Half" || setting == "Full") Speed.SetValue(__instance, Enum.Parse(Speed.FieldType, "Slow"));
    }
    /// <summary>
    /// When Handle takes the use, the original is skipped and reports false.
    /// </summary>
    private static bool UseBool(object __instance, object[] __args, ref bool __result) { if (!Handle(__instance, __args)) return true; __result = false; return false; }
    private static bool UseVoid(object __instance, object[] __args) => !Handle(__instance, __args);

    private static bool Handle(object instance, object[] args)
    {
        var player = Player.m_localPlayer;
        // Uses by any Humanoid other than the local player are ignored. An InventoryGui instance
        // is not a Humanoid, so it passes this check.
        if (instance is Humanoid humanoid && humanoid != player) return false;
        // The first raft item among the arguments goes to Deploy. A true return skips the original
        // even when Deploy then declines.
        foreach (var arg in args) if (arg is ItemDrop.ItemData item && IsItem(item)) { Deploy(player, item); return true; }
        return false;
    }

    private static bool HotbarVoid(Player __instance, int __0) => !HandleHotbar(__instance, __0);
    private static bool HotbarBool(Player __instance, int __0, ref bool __result) { if (!HandleHotbar(__instance, __0)) return true; __result = false; return false; }
    private static bool HandleHotbar(Player player, int slot)
    {
        // Slots 1 to 8 map to row 0 of the inventory at column slot-1; for example, slot 3 reads
        // GetItemAt(2, 0).
        if (player != Player.m_localPlayer || slot < 1 || slot > 8) return false;
        var item = player.GetInventory()?.GetItemAt(slot - 1, 0);
        if (!IsItem(item)) return false;
        Deploy(player, item!);
        return true;
    }

    private static void Tell(Player player, string text)
    {
        player.Message(MessageHud.MessageType.Center, JormungandrLocalization.L(text), 0, null);
    }

    private static bool FindWater(Player player, out Vector3 point, out Quaternion rotation)
    {
        point = Vector3.zero; rotation = Quaternion.identity;
        if (ZoneSystem.instance == null) return false;
        var origin = player.transform.position;
        var camera = Camera.main;
        // The camera's view is flattened onto the ground plane, and each fallback in turn covers
        // looking straight up or down.
        var forward = Vector3.ProjectOnPlane(camera ? camera.transform.forward : player.transform.forward, Vector3.up);
        if (forward.sqrMagnitude < .01f) forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
        if (forward.sqrMagnitude < .01f) forward = Vector3.forward;
        forward.Normalize();
        int solidMask = LayerMask.GetMask("terrain", "piece", "piece_nonsolid", "static_solid", "vehicle", "Default");
        // rear is the distance from the raft origin to its back edge, which puts that edge gap
        // metres in front of the player. With the default -2, a gap of 0.65 places the origin 2.65
        // m ahead.
        float rear = Mathf.Max(0f, -hullMin.y);
        var localCenter = new Vector3((hullMin.x + hullMax.x) * .5f, 0f, (hullMin.y + hullMax.y) * .5f);
        var halfExtents = new Vector3((hullMax.x - hullMin.x) * .5f + .05f, .35f, (hullMax.y - hullMin.y) * .5f + .05f);
        // Tries 3 gaps by 5 angles, 15 candidates in all. Gap is the outer loop, so the nearest
        // distance is tried at every angle before the spot moves farther out.
        foreach (float gap in new[] { .65f, .9f, 1.2f })
            foreach (int angle in new[] { 0, 25, -25, 45, -45 })
            {
                var direction = Quaternion.AngleAxis(angle, Vector3.up) * forward;
                var rotated = Quaternion.LookRotation(direction);
                var candidate = origin + direction * (rear + gap);
                // Shifts the candidate sideways so the hull's X center lines up with the search
                // direction.
                candidate -= rotated * new Vector3(localCenter.x, 0f, 0f);
                WaterVolume volume = null!;
                float level = Floating.GetWaterLevel(candidate, ref volume);
                // Rejects a spot with no water volume, a water level that is not a finite number,
                // or water more than 4 m above or below the player.
                if (volume == null || float.IsNaN(level) || float.IsInfinity(level) || Mathf.Abs(level - origin.y) > 4f) continue;
                candidate.y = level + .12f;
                bool valid = true;
                // The center and all four corners need ground at least 0.25 below the water level;
                // otherwise the spot is treated as too shallow.
                Vector3[] corners = {
                    localCenter,
                    new Vector3(hullMin.x, 0f, hullMin.y), new Vector3(hullMax.x, 0f, hullMin.y),
                    new Vector3(hullMin.x, 0f, hullMax.y), new Vector3(hullMax.x, 0f, hullMax.y)
                };
                foreach (var corner in corners)
                    if (ZoneSystem.instance.GetGroundHeight(candidate + rotated * corner) > level - .25f) { valid = false; break; }
                if (!valid) continue;
                // The box is the footprint plus 0.05 on each side, with a half-height of 0.35,
                // lifted 0.25. Any solid collider inside it rejects the spot, and trigger
                // colliders are ignored.
                if (solidMask == 0 || !Physics.CheckBox(candidate + rotated * localCenter + Vector3.up * .25f, halfExtents, rotated, solidMask, QueryTriggerInteraction.Ignore))
                {
                    point = candidate; rotation = rotated;
                    Debug.Log("[Jormungandr/Raft] RAFT_PLACEMENT gap=" + gap + " angle=" + angle + " rear=" + rear);
                    return true;
                }
            }
        return false;
    }

    private static bool PlayerInWater(Player player)
    {
        // If the targeting helper says no, the player still counts as in water when the surface is
        // between 0.05 and 4 m above their position.
        if (JormungandrTargeting.IsInWater(player)) return true;
        var pos = player.transform.position;
        WaterVolume volume = null!;
        float level = Floating.GetWaterLevel(pos, ref volume);
        return volume != null && !float.IsNaN(level) && !float.IsInfinity(level) && level > pos.y + .05f && level < pos.y + 4f;
    }

    private static void Deploy(Player player, ItemDrop.ItemData item)
    {
        if (!registered || deploying || !player || player != Player.m_localPlayer || player.GetHealth() <= 0f) return;
        var inventory = player.GetInventory();
        // The item must still be in the inventory and still be a raft item, which guards against a
        // stale reference.
        if (inventory == null || !inventory.GetAllItems().Contains(item) || !IsItem(item)) return;
        if (!PlayerInWater(player) || player.IsAttached()) { Tell(player, WaterOnly); return; }
        if (!ZNetScene.instance || !JormungandrNetworkSession.CanParticipate) { Tell(player, Failure); return; }
        // The order matters: the raft is spawned and its network view checked before the item is
        // removed, so a failed spawn never uses up the item.
        deploying = true; GameObject? spawned = null; bool consumed = false;
        try
        {
            // Returning here still runs the finally block, which clears deploying.
            if (!FindWater(player, out var point, out var rotation)) { Tell(player, NoRoom); return; }
            var prefab = ZNetScene.instance.GetPrefab(RaftId);
            if (!prefab) throw new InvalidOperationException("Raft prefab is not registered in ZNetScene");
            spawned = UnityEngine.Object.Instantiate(prefab, point, rotation);
            var spawnedNet = spawned.GetComponent<ZNetView>();
            // The spawn counts only when its network view is valid and owned here, and the Ship is
            // present.
            if (!spawnedNet || !spawnedNet.IsValid() || !spawnedNet.IsOwner() ||
                !spawned.GetComponentInChildren<Ship>(true))
                throw new InvalidOperationException("Native ship network spawn failed");
            if (!inventory.RemoveItem(item, 1)) throw new InvalidOperationException("Inventory payment rejected");
            consumed = true;
            Debug.Log("[Jormungandr/Raft] RAFT_DEPLOYED consumed=1 position=" + point);
            JormungandrDiagnostics.Event("EMERGENCY_RAFT_DEPLOY", "player=" + player.GetPlayerID() + " consumed=1 position=" + point);
        }
        catch (Exception ex)
        {
            // Cleanup runs only when the item was not removed. A raft already paid for is kept
            // even if a later logging call throws.
            if (!consumed && spawned)
            {
                var spawnedNet = spawned!.GetComponent<ZNetView>();
                // A registered network object is removed through ZNetScene, and anything else
                // through Unity's Destroy.
                if (spawnedNet && spawnedNet.IsValid()) ZNetScene.instance.Destroy(spawned);
                else UnityEngine.Object.Destroy(spawned);
            }
            Debug.LogError("[Jormungandr/Raft] Deployment: " + ex);
            Tell(player, Failure);
        }
        finally { deploying = false; }
    }
}
