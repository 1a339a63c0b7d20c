/*
 * Registers the event's content once the game's own prefabs exist, and installs Harmony hooks that
 * change how the game treats that content. The content is a floating seed item and a cloned
 * longship turned into a serpent vessel with rebuilt seats, plus a second variant. Install creates
 * the hook set and subscribes Register, and Shutdown undoes both and ends any running event.
 * BeginDrop and EndDrop share a depth counter so that PlayerDropped reacts only to drops made
 * inside the local player's DropItem call. Other hooks protect vessel parts from damage, route
 * seat clicks, replace sail force and raise waves while an event runs.
 */
namespace JormungandrWorldSerpent;

using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

internal static class JormungandrRagnarokContent
{
    /// <summary>
    /// Prefab name of the seed item; BeginDrop also matches dropped prefabs against it.
    /// </summary>
    internal const string Seed = "Jormungandr_Sturmsaat";
    internal const string Vessel = "Jormungandr_Schlangenboot";
    /// <summary>
    /// Custom-data key on an item; PlayerDropped reads its value as the item id that it hands to
    /// the active event.
    /// </summary>
    internal const string Token = "jorm_ragnarok_token";
    /// <summary>
    /// Reads EnvMan's private m_forceEnv through reflection and yields "" when the field can't be
    /// found or holds no string.
    /// </summary>
    internal static string ForcedEnvironment(EnvMan env) => ForceEnv?.GetValue(env) as string ?? "";
    /// <summary>
    /// Number of open DropItem calls in which the local player drops the seed or the rune;
    /// BeginDrop raises it and EndDrop lowers it.
    /// </summary>
    private static int inventoryDropDepth;
    private static readonly System.Reflection.FieldInfo ForceEnv = AccessTools.Field(typeof(EnvMan), "m_forceEnv");
    /// <summary>
    /// Null means the hooks aren't installed; Install uses this as its guard and Shutdown resets
    /// it.
    /// </summary>
    private static HarmonyLib.Harmony patches;

    internal static void Install()
    {
        // A second call does nothing until Shutdown has cleared the instance.
        if (patches != null) return;
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        patches = new HarmonyLib.Harmony("custom.jormungandr.worldserpent.ragnarok");
        // Each external installer sits in its own try, so one failure is logged and the rest,
        // including the hooks below, still go in.
        try
        {
            JormungandrDiagnostics.InstallCombatDamageHooks(patches);
        }
        catch (Exception error)
        {
            UnityEngine.Debug.LogWarning("[Jörmungandr Kampfdiagnose] Hook: " + error);
        }
        try
        {
            JormungandrCombatRunes.Install(patches);
        }
        catch (Exception error)
        {
            UnityEngine.Debug.LogWarning("[Jörmungandr Runen] Hook: " + error);
        }
        try
        {
            JormungandrVesselWhistle.Install(patches);
        }
        catch (Exception error)
        {
            UnityEngine.Debug.LogWarning("[Rufpfeife] Hook: " + error);
        }
        // DropItem gets a prefix and a finalizer; the finalizer runs even when the original
        // throws, so the depth counter stays balanced.
        Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.DropItem),
            new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) }), nameof(BeginDrop), null, nameof(EndDrop));
        Patch(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.OnPlayerDrop)), null, nameof(PlayerDropped));
        Patch(AccessTools.Method(typeof(Ship), nameof(Ship.GetSailForce)), nameof(SailForce));
        // All four Destructible damage and destroy paths share one prefix, so no route can break a
        // vessel part.
        Patch(AccessTools.Method(typeof(Destructible), nameof(Destructible.Damage), new[] { typeof(HitData) }), nameof(AllowVesselDamage));
        Patch(AccessTools.Method(typeof(Destructible), nameof(Destructible.RPC_Damage), new[] { typeof(long), typeof(HitData) }), nameof(AllowVesselDamage));
        Patch(AccessTools.Method(typeof(Destructible), nameof(Destructible.Destroy), new[] { typeof(HitData) }), nameof(AllowVesselDamage));
        Patch(AccessTools.Method(typeof(Destructible), nameof(Destructible.DestroyNow), Type.EmptyTypes), nameof(AllowVesselDamage));
        Patch(AccessTools.Method(typeof(WearNTear), nameof(WearNTear.Damage), new[] { typeof(HitData) }), nameof(AllowVesselWear));
        Patch(AccessTools.Method(typeof(WearNTear), nameof(WearNTear.RPC_Damage), new[] { typeof(long), typeof(HitData) }), nameof(AllowVesselWear));
        // ApplyDamage is looked up by string and returns a bool, so it needs its own prefix that
        // also sets the result.
        Patch(AccessTools.Method(typeof(WearNTear), "ApplyDamage", new[] { typeof(float), typeof(HitData) }), nameof(AllowVesselWearApply));
        Patch(
            AccessTools.Method(typeof(WearNTear), nameof(WearNTear.Destroy),
                new[] { typeof(HitData), typeof(bool) }), nameof(AllowVesselWear));
        Patch(
            AccessTools.Method(typeof(Chair), nameof(Chair.Interact),
                new[] { typeof(Humanoid), typeof(bool), typeof(bool) }), nameof(BoardFromDeck));
        Patch(
            AccessTools.Method(typeof(ShipControlls), nameof(ShipControlls.Interact),
                new[] { typeof(Humanoid), typeof(bool), typeof(bool) }), nameof(BoardFromDeck));
        JormVesselCombatInput.Install(patches);
        Patch(
            AccessTools.Method(typeof(Ship), nameof(Ship.IsPlayerInBoat), new[] { typeof(long) }), null,
            nameof(AllowHelmBoarding));
        Patch(
            AccessTools.Method(typeof(WaterVolume), nameof(WaterVolume.CalcWave),
                new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) }), null,
            nameof(Swell));
    }

    /// <summary>
    /// Hook names are resolved as methods of this class, and a null name leaves that slot empty. A
    /// missing original or a Harmony error is only logged, so Install never stops halfway through
    /// the list.
    /// </summary>
    private static void Patch(System.Reflection.MethodBase original, string prefix = null, string postfix = null, string finalizer = null)
    {
        static HarmonyLib.HarmonyMethod Hook(string name) =>
            name == null ? null : new HarmonyLib.HarmonyMethod(typeof(JormungandrRagnarokContent), name);
        if (original == null)
        {
            UnityEngine.Debug.LogWarning("[Ragnarök] Missing hook: " + (prefix ?? postfix));
            return;
        }
        try
        {
            patches.Patch(original, Hook(prefix), Hook(postfix), null, Hook(finalizer));
        }
        catch (Exception error)
        {
            UnityEngine.Debug.LogWarning("[Ragnarök] Hook failed: " + error);
        }
    }

    /// <summary>
    /// Reverses Install. Clearing the instance lets Install run again, and Finish(true) ends any
    /// running event.
    /// </summary>
    internal static void Shutdown()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        patches?.UnpatchSelf();
        patches = null;
        JormGreatDarkness.Stop();
        JormungandrRagnarok.Active?.Finish(true);
    }

    private static void Register()
    {
        // Unsubscribes first, so content is registered once per Install even if the event fires
        // again.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        try
        {
            JormungandrVesselWhistle.Register();
        }
        catch (Exception error)
        {
            UnityEngine.Debug.LogError("[Rufpfeife] Registrierung: " + error);
        }
        try
        {
            JormungandrScaleVeins.Register();
        }
        catch (Exception error)
        {
            UnityEngine.Debug.LogError("[Jörmungandr-Schuppen] Registrierung fehlgeschlagen: " + error);
        }
        try
        {
            JormungandrRagnarokEpilogue.RegisterScale();
        }
        catch (Exception error)
        {
            UnityEngine.Debug.LogError("[Ragnarök-Tiefenschuppe] Registrierung: " + error);
        }
        try
        {
            JormungandrSerpentHeart.Register();
        }
        catch (Exception error)
        {
            UnityEngine.Debug.LogError("[Jormungandr/Wanderer] Heart registration: " + error);
        }
        try
        {
            JormungandrTrophy.Register();
        }
        catch (Exception error)
        {
            UnityEngine.Debug.LogError("[Jörmungandr-Trophäe] Registrierung fehlgeschlagen: " + error);
        }

        try
        {
            // The seed is cloned from SerpentScale and does not stack.
            var item = new CustomItem(Seed, "SerpentScale", new ItemConfig
            {
                Name = "Sturmsaat",
                Description = "Während Ragnarok sehnt es sich nach dem Meer",
                StackSize = 1
            });
            // Keeps a dropped seed from despawning; Floating is added only when the clone lacks
            // it, which avoids a second component.
            item.ItemDrop.m_autoDestroy = false;
            if (item.ItemDrop.GetComponent<Floating>() == null)
            {
                item.ItemDrop.gameObject.AddComponent<Floating>();
            }
            item.ItemDrop.gameObject.AddComponent<JormungandrSurfaceLoot>();
            ItemManager.Instance.AddItem(item);
            JormungandrWorldForge.ApplyModelIcon(item.ItemDrop);
            // Off after ApplyModelIcon, which turns it on, so the seed floats until taken.
            item.ItemDrop.m_autoPickup = false;

            // The vessel is a clone of VikingShip, reworked below before it is registered.
            var ship = PrefabManager.Instance.CreateClonedPrefab(Vessel, "VikingShip");
            // Breakable parts of the vessel spawn nothing when destroyed.
            foreach (var destructible in ship.GetComponentsInChildren<Destructible>(true))
            {
                destructible.m_spawnWhenDestroyed = null;
                destructible.m_ttl = 0f;
            }
            // Ladders are removed. Colliders are disabled only on ladder child objects, because
            // disabling them on the root would switch off every collider of the ship.
            foreach (var ladder in ship.GetComponentsInChildren<Ladder>(true))
            {
                if (ladder.transform != ship.transform)
                {
                    foreach (var collider in ladder.GetComponentsInChildren<Collider>(true))
                    {
                        collider.enabled = false;
                    }
                }
                UnityEngine.Object.DestroyImmediate(ladder);
            }
            // Every Chair component is removed, but the helm object keeps its collider so it can
            // still be clicked.
            foreach (var chair in ship.GetComponentsInChildren<Chair>(true))
            {
                if (chair.GetComponent<ShipControlls>() == null)
                {
                    var collider = chair.GetComponent<Collider>();
                    if (collider != null)
                    {
                        collider.enabled = false;
                    }
                }
                UnityEngine.Object.DestroyImmediate(chair);
            }
            // Throwing here skips the rest of the vessel and variant registration and lands in the
            // catch; the seed is already added by then.
            var controls = ship.GetComponentInChildren<ShipControlls>(true);
            if (controls == null)
            {
                throw new InvalidOperationException("Schiffssteuerung fehlt");
            }
            controls.m_hoverText = "Schlangenboot steuern";
            controls.m_attachAnimation = "attach_chair";
            // Only a child helm is moved, since moving the root would move the whole ship.
            if (controls.transform != ship.transform)
            {
                controls.transform.position = ship.transform.TransformPoint(new Vector3(0.42f, 1.30f, 2.20f));
            }
            // The attach point sits 0.39 below the helm's new position, at the same x and z.
            controls.m_attachPoint = SeatAnchor(ship.transform, "Steuerplatz", new Vector3(0.42f, 0.91f, 2.20f));

            // The passenger seat sits at the stern, z = -2.20, opposite the helm at +2.20, and its
            // attach point is 0.37 below it.
            var passengerSeat = new GameObject("Mitfahrersitz");
            passengerSeat.transform.SetParent(ship.transform, false);
            passengerSeat.transform.localPosition = new Vector3(0.05f, 1.36f, -2.20f);
            passengerSeat.AddComponent<BoxCollider>().size = new Vector3(1.15f, 0.65f, 1.15f);
            var seat = passengerSeat.AddComponent<Chair>();
            seat.m_name = "Mitfahren";
            seat.m_attachPoint = SeatAnchor(ship.transform, "Sitzposition", new Vector3(0.05f, 0.99f, -2.20f));
            seat.m_attachAnimation = "attach_chair";
            seat.m_inShip = true;

            // The variant is cloned from the finished vessel, so it inherits the seats and is then
            // reconfigured with true.
            ship.AddComponent<JormungandrSerpentVessel>().ConfigureVariant(false);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(ship, false));
            var variant = PrefabManager.Instance.CreateClonedPrefab("Jormungandr_HassSchlangenboot", Vessel);
            variant.GetComponent<JormungandrSerpentVessel>().ConfigureVariant(true);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(variant, false));
            JormungandrDiagnostics.Event("RAGNAROK_CONTENT", "seed=registered ship=registered seats=2");
        }
        catch (Exception error)
        {
            UnityEngine.Debug.LogError("[Ragnarök] Content registration failed: " + error);
        }
    }

    private static Transform SeatAnchor(Transform parent, string name, Vector3 position)
    {
        var anchor = new GameObject(name).transform;
        anchor.SetParent(parent, false);
        anchor.localPosition = position;
        return anchor;
    }

    /// <summary>
    /// __state is true only when the local player drops a prefab named like the seed or
    /// "Jormungandr_HassRune". Harmony hands that flag to EndDrop.
    /// </summary>
    private static void BeginDrop(Humanoid __instance, ItemDrop.ItemData item, out bool __state)
    {
        __state = __instance == Player.m_localPlayer && item?.m_dropPrefab is GameObject dropped && dropped != null &&
                  (dropped.name == Seed || dropped.name == "Jormungandr_HassRune");
        if (__state)
        {
            inventoryDropDepth++;
        }
    }

    /// <summary>
    /// Returning __exception unchanged lets any error from DropItem propagate as before.
    /// </summary>
    private static Exception EndDrop(Exception __exception, bool __state)
    {
        if (__state)
        {
            inventoryDropDepth--;
        }
        return __exception;
    }

    private static void PlayerDropped(ItemDrop __instance)
    {
        // StartsWith is used because Unity gives spawned copies a suffixed name such as "(Clone)".
        // A rune is only armed, and no throw is watched.
        if (inventoryDropDepth > 0 && __instance.gameObject.name.StartsWith("Jormungandr_HassRune", StringComparison.Ordinal))
        {
            __instance.GetComponent<JormungandrHateRuneThrow>()?.Arm();
            return;
        }
        // The seed check goes by the Token in the item's custom data, not by name, and passes the
        // stored id to the active event.
        if (inventoryDropDepth > 0 && __instance.m_itemData.m_customData.TryGetValue(Token, out string itemId))
        {
            JormungandrRagnarok.Active?.WatchThrow(__instance, itemId);
        }
    }

    /// <summary>
    /// A prefix returning false skips the original, so any Destructible under a serpent vessel
    /// ignores damage and destruction.
    /// </summary>
    private static bool AllowVesselDamage(Destructible __instance) =>
        __instance.GetComponentInParent<JormungandrSerpentVessel>() == null;

    private static bool AllowVesselWear(WearNTear __instance) =>
        __instance.GetComponentInParent<JormungandrSerpentVessel>() == null;

    /// <summary>
    /// Sets the result to false and skips the original, so vessel parts report that no damage was
    /// applied.
    /// </summary>
    private static bool AllowVesselWearApply(WearNTear __instance, ref bool __result)
    {
        if (AllowVesselWear(__instance))
        {
            return true;
        }
        __result = false;
        return false;
    }
    /// <summary>
    /// __0 is the interacting character, and __1 and __2 are Interact's two bool flags. Only a
    /// plain click by the local player on a vessel whose seats are ready is taken over: a Chair
    /// asks for seat 1 and the helm for seat 0.
    /// </summary>
    private static bool BoardFromDeck(Component __instance, Humanoid __0, bool __1, bool __2, ref bool __result)
    {
        var vessel = __instance.GetComponentInParent<JormungandrSerpentVessel>();
        if (vessel == null || __0 != Player.m_localPlayer || !vessel.SeatsReady)
        {
            return true;
        }
        if (__1 || __2)
        {
            return true;
        }
        __result = vessel.RequestSeat(Player.m_localPlayer, __instance is Chair ? 1 : 0);
        return false;
    }

    /// <summary>
    /// Only turns a false result into true, when the vessel reports that this player id is boarding
    /// the helm.
    /// </summary>
    private static void AllowHelmBoarding(Ship __instance, long __0, ref bool __result)
    {
        if (!__result && __instance.TryGetComponent<JormungandrSerpentVessel>(out var vessel))
        {
            __result = vessel.IsBoardingHelm(__0);
        }
    }

    /// <summary>
    /// For serpent vessels the original is skipped. Slow, Half and Full all give the same force
    /// along the bow, forward times m_sailForceFactor, with no wind involved, and any other setting
    /// gives zero. The setting is compared by enum name.
    /// </summary>
    private static bool SailForce(Ship __instance, ref Vector3 __result)
    {
        if (__instance.GetComponent<JormungandrSerpentVessel>() == null)
        {
            return true;
        }
        string speed = __instance.GetSpeedSetting().ToString();
        __result = speed == "Slow" || speed == "Half" || speed == "Full"
            ? __instance.transform.forward * __instance.m_sailForceFactor
            : Vector3.zero;
        return false;
    }

    /// <summary>
    /// The wave height is scaled while an event runs; with Strength 0.4 the factor is 1 + 1.25 ×
    /// 0.4 = 1.5, and with Strength 1 it is 2.25.
    /// </summary>
    private static void Swell(ref float __result)
    {
        var ragnarok = JormungandrRagnarok.Active;
        if (ragnarok != null && ragnarok.Running)
        {
            __result *= 1f + 1.25f * ragnarok.Strength;
        }
    }
}
