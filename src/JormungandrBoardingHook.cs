/*
 * Registers a grappling-hook item cloned from the game's own hook once vanilla prefabs exist, and
 * patches the game so the local player can equip, reload and fire it while swimming. A hit on one
 * of the boss's physical sections becomes a boarding attempt. There are two firing paths. On land,
 * when the camera ray hits a boss section, HandleAttack swallows the attack input and spawns a
 * JormungandrHookFlight, which sweeps a ray forward each frame and calls TryBoard on first
 * contact. Otherwise the vanilla attack runs: CountVanillaShot reshapes the projectile and records
 * it, and BoardOnVanillaHit attempts boarding on impact. Both paths spend a charge through Spend.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent;

internal static class JormungandrBoardingHook
{
    internal const string Prefab = "Jormungandr_Enterhaken";
    /// <summary>
    /// Charges are kept in the item's custom data as an invariant-culture integer string. A missing
    /// or unparsable value counts as the full 40.
    /// </summary>
    private const string ChargeKey = "jorm_hook_charges";
    private const int MaxCharges = 40;
    private const float Range = 150f;
    internal const float MaxBoardingDistance = 155f;
    /// <summary>
    /// FirstContact reuses this buffer, so each call overwrites the previous hits, and any hits
    /// beyond 48 are dropped.
    /// </summary>
    private static readonly RaycastHit[] Contacts = new RaycastHit[48];
    /// <summary>
    /// These refs read and write the private hand and hidden-hand slots of a Humanoid, for
    /// HideHandsWhileSwimming.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
    private static readonly MethodInfo IsSwimming = AccessTools.Method(typeof(Character), nameof(Character.IsSwimming));
    /// <summary>
    /// Bound by KeepSwimHookEquipped while patching, so it is set before any patched
    /// UpdateEquipment runs. It calls the unreplaced HideHandItems.
    /// </summary>
    private static System.Func<Humanoid, bool, bool, bool> hideHands;
    private static readonly MethodInfo HideHands = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.HideHandItems), new[] { typeof(bool), typeof(bool) });
    private static readonly int InWaterAnimation = Animator.StringToHash("inWater");
    private static readonly int OnGroundAnimation = Animator.StringToHash("onGround");
    private static readonly int FallingAnimation = Animator.StringToHash("falling");
    private static Harmony patches;
    /// <summary>
    /// Set after a land shot takes over the attack, so a held button stops reaching the game until
    /// it is released.
    /// </summary>
    private static bool suppressHold;
    /// <summary>
    /// Earliest time for the next land shot; each shot pushes it 0.55 s ahead.
    /// </summary>
    private static float nextShot;
    /// <summary>
    /// Until this time, ApplySwimHookPose keeps the ground pose while swimming.
    /// </summary>
    private static float swimAttackPoseUntil;
    /// <summary>
    /// Weak keys: an entry never keeps a projectile alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Projectile, Player> NativeShots = new();
    /// <summary>
    /// At most one hook flight exists at a time; HandleAttack refuses a new shot while this is set.
    /// </summary>
    private static JormungandrHookFlight flight;

    internal static void Install()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        patches = new Harmony("custom.jormungandr.worldserpent.boarding_hook");
        Hook(typeof(Humanoid), "EquipItem", null, nameof(TraceSwimEquip), nameof(AllowSwimEquip));
        Hook(typeof(Humanoid), "UpdateEquipment", null, null, nameof(KeepSwimHookEquipped));
        Hook(typeof(Character), "UpdateSwimming", null, nameof(ApplySwimHookPose));
        Hook(typeof(Player), "SetWeaponLoaded", null, nameof(TraceSwimReload));
        Hook(typeof(Humanoid), "StartAttack", null, nameof(TraceSwimAttack));
        Hook(typeof(Player), "SetControls", nameof(HandleAttack), null);
        Hook(typeof(Projectile), "Setup", null, nameof(CountVanillaShot));
        Hook(typeof(Projectile), "OnHit", nameof(BoardOnVanillaHit), null);
    }

    /// <summary>
    /// before names a prefix, after a postfix, and transpiler a transpiler on this class. A missing
    /// method or a failed patch only logs a warning, so the remaining patches still apply.
    /// </summary>
    private static void Hook(System.Type type, string method, string before, string after, string transpiler = null)
    {
        var original = AccessTools.Method(type, method);
        if (original == null) { Debug.LogWarning("[Jörmungandr] Enterhaken: Methode fehlt: " + method); return; }
        try
        {
            patches.Patch(original, prefix: before == null ? null : new HarmonyMethod(typeof(JormungandrBoardingHook), before),
                postfix: after == null ? null : new HarmonyMethod(typeof(JormungandrBoardingHook), after),
                transpiler: transpiler == null ? null : new HarmonyMethod(typeof(JormungandrBoardingHook), transpiler));
        }
        catch (System.Exception error) { Debug.LogWarning("[Jörmungandr] Enterhaken: " + method + " · " + error.Message); }
    }

    /// <summary>
    /// Reverses Install and clears the pose and hold state, and destroys a hook that is still
    /// flying.
    /// </summary>
    internal static void Uninstall()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        patches?.UnpatchSelf();
        patches = null;
        suppressHold = false;
        swimAttackPoseUntil = 0f;
        if (flight != null) UnityEngine.Object.Destroy(flight.gameObject);
    }

    private static void Register()
    {
        // Unsubscribes itself so the item is registered once per Install.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        var config = new ItemConfig
        {
            Name = "Enterhaken der Weltenschlange",
            Description = "40 feste Ladungen. 150 m feste Reichweite an Land und im Wasser. Braucht keine Munition. Lässt sich beim Schwimmen ausrüsten, nachladen und abfeuern. Trifft der Haken Jörmungandrs Flanke, beginnt das Klettern.",
            CraftingStation = "Jormungandr_Weltenschmiede_Rebuilt", Amount = 1, StackSize = 1
        };
        config.AddRequirement("Wood", 4);
        config.AddRequirement("LeatherScraps", 4);
        config.AddRequirement("Bronze");
        var item = new CustomItem(Prefab, "GrapplingHook", config);
        if (item.ItemDrop == null) { Debug.LogWarning("[Jörmungandr] Der native Enterhaken-Prefab fehlt."); return; }
        var shared = item.ItemDrop.m_itemData.m_shared;
        // Durability, repair and ammo type are cleared, so the hook needs no ammunition and wears
        // only through charges.
        shared.m_useDurability = false; shared.m_canBeReparied = false; shared.m_ammoType = "";
        ItemManager.Instance.AddItem(item);
        JormungandrEquipmentRegistration.Attempt(() => JormungandrWeaponTest.ApplyUtilityAppearance(item.ItemDrop),
            error => Debug.LogWarning("[Jörmungandr] Enterhaken-Optik: " + error.Message));
        JormungandrWorldForge.ApplyModelIcon(item.ItemDrop);
        JormungandrDiagnostics.Event("BOARDING_HOOK_PREFAB", "type=" + shared.m_itemType + " reload=" + shared.m_attack.m_requiresReload + " animation=" + shared.m_attack.m_attackAnimation);
    }

    /// <summary>
    /// Matches by drop-prefab name. A null item or prefab gives false.
    /// </summary>
    private static bool IsHook(ItemDrop.ItemData item) => item?.m_dropPrefab != null && item.m_dropPrefab.name == Prefab;

    /// <summary>
    /// Replaces every Character.IsSwimming call in EquipItem. The humanoid is already on the stack
    /// for that call; ldarg.1 adds the item argument, and SwimmingBlocksEquip consumes both. Labels
    /// and exception blocks move to the new first instruction, so jumps that targeted the call
    /// still land there.
    /// </summary>
    private static IEnumerable<CodeInstruction> AllowSwimEquip(IEnumerable<CodeInstruction> instructions)
    {
        var replacement = AccessTools.Method(typeof(JormungandrBoardingHook), nameof(SwimmingBlocksEquip));
        foreach (var instruction in instructions)
        {
            if (!instruction.Calls(IsSwimming)) { yield return instruction; continue; }
            var load = new CodeInstruction(OpCodes.Ldarg_1).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
            yield return load;
            yield return new CodeInstruction(OpCodes.Call, replacement);
        }
    }

    /// <summary>
    /// Returns false only when the local player equips the hook, so swimming no longer blocks that
    /// one case; every other equip keeps the game's swimming check.
    /// </summary>
    private static bool SwimmingBlocksEquip(Humanoid humanoid, ItemDrop.ItemData item) =>
        !(humanoid == Player.m_localPlayer && IsHook(item)) && humanoid.IsSwimming();

    // Vanilla non-local swimming hides the right hand. The hook then belongs to
    // the left-hand slot, so the right branch would wrongly remove it.
    private static IEnumerable<CodeInstruction> KeepSwimHookEquipped(IEnumerable<CodeInstruction> instructions)
    {
        // The replacement has the receiver as its first parameter, so the arguments already on the
        // stack fit it unchanged.
        hideHands = AccessTools.MethodDelegate<System.Func<Humanoid, bool, bool, bool>>(HideHands);
        var replacement = AccessTools.Method(typeof(JormungandrBoardingHook), nameof(HideHandsWhileSwimming));
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(HideHands)) instruction.operand = replacement;
            yield return instruction;
        }
    }

    /// <summary>
    /// Non-local humanoids keep the game's behaviour. With the hook in the left hand, a different
    /// right-hand item is hidden and the hook stays. With the hook in the right hand, the left item
    /// is hidden unless only the right hand was to be hidden or the left is empty. With no hook in
    /// either hand, the game's method runs. True means something was hidden.
    /// </summary>
    private static bool HideHandsWhileSwimming(Humanoid humanoid, bool hideOnlyRight, bool playAnimation)
    {
        if (humanoid != Player.m_localPlayer) return hideHands(humanoid, hideOnlyRight, playAnimation);
        var right = RightItem(humanoid); var left = LeftItem(humanoid);
        if (IsHook(left))
        {
            if (right == null || IsHook(right)) return false;
            humanoid.UnequipItem(right, playAnimation); HiddenRight(humanoid) = right; return true;
        }
        if (!IsHook(right)) return hideHands(humanoid, hideOnlyRight, playAnimation);
        if (hideOnlyRight || left == null) return false;
        humanoid.UnequipItem(left, playAnimation); HiddenLeft(humanoid) = left; return true;
    }

    /// <summary>
    /// Logs only, for a local swimming equip of the hook: whether it succeeded and which slot now
    /// holds it.
    /// </summary>
    private static void TraceSwimEquip(Humanoid __instance, ItemDrop.ItemData __0, bool __result)
    {
        if (__instance is Player player && player == Player.m_localPlayer && IsHook(__0) && player.IsSwimming())
            JormungandrDiagnostics.Event("BOARDING_HOOK_SWIM_EQUIP", "success=" + __result +
                " left=" + (LeftItem(player) == __0) + " right=" + (RightItem(player) == __0) + " current=" + (player.GetCurrentWeapon() == __0));
    }
    private static void TraceSwimReload(Player __instance, ItemDrop.ItemData __0)
    {
        // The reload sound plays on every local hook reload; the diagnostic event is logged only
        // while swimming.
        if (__instance == Player.m_localPlayer && IsHook(__0)) JormungandrAudio.PlayerSound("hook_reload", __instance.transform.position);
        if (__instance == Player.m_localPlayer && IsHook(__0) && __instance.IsSwimming())
            JormungandrDiagnostics.Event("BOARDING_HOOK_SWIM_LOADED", "charges=" + Charges(__0));
    }
    private static void TraceSwimAttack(Humanoid __instance, bool __result)
    {
        if (!__result || __instance is not Player player || player != Player.m_localPlayer || !player.IsSwimming()) return;
        if (!IsHook(player.GetCurrentWeapon())) return;
        // An accepted swimming attack holds the ground pose for 1 s.
        swimAttackPoseUntil = Time.time + 1f;
        JormungandrDiagnostics.Event("BOARDING_HOOK_SWIM_ATTACK", "accepted=true");
    }

    // This is presentation-only.
    private static void ApplySwimHookPose(Character __instance, ZSyncAnimation ___m_zanim)
    {
        if (__instance is not Player player || player != Player.m_localPlayer || !player.IsSwimming() || player.IsOnGround()) return;
        // The pose is forced while the window is open, during an attack, or while the hook is
        // unloaded; it stops only when all three are over.
        if (!IsHook(player.GetCurrentWeapon()) || (Time.time >= swimAttackPoseUntil && !player.InAttack() && player.IsWeaponLoaded())) return;
        ___m_zanim.SetBool(InWaterAnimation, false);
        ___m_zanim.SetBool(OnGroundAnimation, true);
        ___m_zanim.SetBool(FallingAnimation, false);
    }

    /// <summary>
    /// A SetControls prefix; the ref arguments change the input the game then sees. In water the
    /// input is never altered, and pressing with the hook only opens a 0.7 s pose window.
    /// </summary>
    private static void HandleAttack(Player __instance, ref bool attack, ref bool attackHold)
    {
        if (__instance != Player.m_localPlayer) return;
        if (JormungandrTargeting.IsInWater(__instance))
        {
            suppressHold = false;
            var current = __instance.GetCurrentWeapon();
            if ((attack || attackHold) && IsHook(current) && LocalShortcutGuard.CanUseShortcuts())
            {
                swimAttackPoseUntil = Time.time + .7f;
                if (attack) JormungandrDiagnostics.Event("BOARDING_HOOK_SWIM_INPUT", "loaded=" + __instance.IsWeaponLoaded() + " charges=" + Charges(current));
            }
            return;
        }
        // Once a shot has taken over, holding is dropped until the button is released.
        if (!attackHold) suppressHold = false;
        else if (suppressHold) attackHold = false;
        if (__instance.GetHealth() <= 0 || !LocalShortcutGuard.CanUseShortcuts() || !attack) return;
        var item = __instance.GetCurrentWeapon();
        if (!IsHook(item) || !__instance.GetInventory().GetAllItems().Contains(item)) return;
        var camera = Camera.main;
        var boss = Plugin.Instance?.ActiveBoss;
        if (camera == null) return;
        var origin = __instance.GetCenterPoint();
        var forward = camera.transform.forward;
        var target = camera.transform.position + forward * Range;
        // The target defaults to the point 150 m along the view. A camera hit replaces it, and
        // without a hit camera_contact stays default, whose null collider ends the method.
        if (FirstContact(__instance, camera.transform.position, forward, Range, out var camera_contact)) target = camera_contact.point;
        if (camera_contact.collider == null || boss == null || !boss.TryGetPhysicalSection(camera_contact.collider, out _, out _)) return;
        // The input is consumed here, before the cooldown, flight and charge checks, so a press
        // that is then refused fires nothing at all.
        attack = attackHold = false; suppressHold = true;
        if (Time.time < nextShot || flight != null || Charges(item) <= 0) return;
        nextShot = Time.time + .55f;
        var shot = target - origin;
        // Fires from the body centre toward the camera's target. If the target is within 0.1 m of
        // the origin, camera forward is used instead of normalizing a near-zero vector.
        if (shot.sqrMagnitude < .01f) shot = forward;
        var go = new GameObject("Jörmungandr Enterhaken · Schuss");
        flight = go.AddComponent<JormungandrHookFlight>();
        flight.Initialize(__instance, boss, origin, shot.normalized, Range);
        Spend(__instance, item);
    }

    /// <summary>
    /// Postfix on Projectile.Setup for the local player's hook. The velocity is scaled so a whole
    /// number of physics steps covers exactly 150 m. For example, speed 70 with a 0.02 s step moves
    /// 1.4 m per step: 150/1.4 rounds to 107 steps, the velocity is multiplied by 150/149.8 ≈
    /// 1.0013, and the lifetime becomes 106.5 × 0.02 = 2.13 s. Gravity and drag are removed so the
    /// path stays straight, and water hits are disabled.
    /// </summary>
    private static void CountVanillaShot(Projectile __instance, Character owner, ItemDrop.ItemData item, ref Vector3 ___m_vel, ref float ___m_gravity, ref float ___m_drag, ref float ___m_ttl, ref bool ___m_canHitWater)
    {
        if (owner is not Player player || player != Player.m_localPlayer || !IsHook(item)) return;
        ___m_canHitWater = false;
        var step = Time.fixedDeltaTime; var speed = ___m_vel.magnitude;
        if (speed > 0 && step > 0)
        {
            var exactSteps = Mathf.Max(1, Mathf.RoundToInt(Range / (speed * step)));
            ___m_vel *= Range / (exactSteps * step * speed); ___m_gravity = 0; ___m_drag = 0;
            ___m_ttl = (exactSteps - .5f) * step;
        }
        // ConditionalWeakTable.Add throws on an existing key, so any old entry is removed first.
        NativeShots.Remove(__instance); NativeShots.Add(__instance, player); Spend(player, item);
    }

    // Only a fully spawned native projectile uses this second path.
    private static bool BoardOnVanillaHit(Projectile __instance, Collider collider, Vector3 hitPoint)
    {
        // Returning true lets the game's OnHit run. That happens for untracked projectiles and for
        // failed boarding.
        if (!NativeShots.TryGetValue(__instance, out var shooter)) return true;
        // The entry is removed before boarding, so a later hit by the same projectile is handled
        // by the game alone.
        NativeShots.Remove(__instance);
        if (!TryBoard(shooter, Plugin.Instance?.ActiveBoss, collider, hitPoint)) return true;
        // A successful boarding removes the projectile through ZNetScene when it exists, and the
        // false return skips the game's hit.
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(__instance.gameObject);
        else UnityEngine.Object.Destroy(__instance.gameObject);
        return false;
    }

    internal static bool TryBoard(Player player, JormungandrWorldBoss boss, Collider collider, Vector3 point)
    {
        // Short-circuits left to right. The collider must map to a boss section, and the rider
        // component makes the final decision.
        return player != null && collider != null && boss != null && boss.TryGetPhysicalSection(collider, out var section, out _) &&
            boss.RiderDebug != null && boss.RiderDebug.TryHookBoarding(player, section, point, collider);
    }
    /// <summary>
    /// For example, "12" gives 12, "55" is clamped to 40, "-3" to 0, and a missing value gives 40.
    /// </summary>
    private static int Charges(ItemDrop.ItemData item) => item.m_customData.TryGetValue(ChargeKey, out var text) && int.TryParse(text, out var value) ? Mathf.Clamp(value, 0, MaxCharges) : MaxCharges;
    private static void Spend(Player player, ItemDrop.ItemData item)
    {
        var inventory = player.GetInventory();
        // An item no longer in the inventory spends nothing.
        if (!inventory.GetAllItems().Contains(item)) return;
        var left = Mathf.Max(0, Charges(item) - 1);
        item.m_customData[ChargeKey] = left.ToString(CultureInfo.InvariantCulture);
        // The last charge unequips the hook and removes it from the inventory.
        if (left == 0) { player.UnequipItem(item, false); inventory.RemoveItem(item); }
        Prompt(player, left == 0 ? "Der Enterhaken ist zerbrochen." : "Enterhaken · " + left + "/40");
        JormungandrAudio.PlayerSound(left == 0 ? "hook_break" : "hook_fire", player.transform.position);
        JormungandrDiagnostics.Event("BOARDING_HOOK_SHOT", "remaining=" + left);
    }

    internal static bool FirstContact(Player player, Vector3 point, Vector3 direction, float length, out RaycastHit nearest)
    {
        nearest = default;
        // Triggers are ignored and every layer is hit.
        var count = Physics.RaycastNonAlloc(point, direction, Contacts, length, Physics.AllLayers, QueryTriggerInteraction.Ignore);
        var best = float.PositiveInfinity;
        for (var i = 0; i < count; i++)
        {
            var hit = Contacts[i];
            // The returned hits are not sorted, so the nearest is picked by distance, skipping the
            // shooter's own colliders.
            if (hit.collider == null || hit.collider.GetComponentInParent<Player>() == player || hit.distance >= best) continue;
            best = hit.distance; nearest = hit;
        }
        return nearest.collider != null;
    }
    private static void Prompt(Player player, string text) => player.Message(MessageHud.MessageType.TopLeft, JormungandrLocalization.L(text));
}

/// <summary>
/// A visible hook head that travels in a straight line from the shot origin and checks each frame's
/// segment for a hit; it destroys itself on contact, on running out of range, or when its owner is
/// dead or gone.
/// </summary>
internal sealed class JormungandrHookFlight : MonoBehaviour
{
    private Player player;
    private JormungandrWorldBoss boss;
    private Vector3 point;
    private Vector3 direction;
    private float remaining;
    private LineRenderer rope;
    private Material material;

    internal void Initialize(Player owner, JormungandrWorldBoss target, Vector3 origin, Vector3 heading, float range)
    {
        player = owner; boss = target; point = origin; direction = heading; remaining = range;
        var shader = Shader.Find("Sprites/Default");
        // Without the shader no rope is drawn, but the flight still runs because Update checks
        // rope for null.
        if (shader == null) return;
        material = new Material(shader);
        rope = gameObject.AddComponent<LineRenderer>();
        rope.sharedMaterial = material;
        rope.positionCount = 2; rope.widthMultiplier = .06f;
        rope.startColor = new Color(.66f, .51f, .32f); rope.endColor = new Color(.91f, .83f, .6f);
        rope.SetPosition(0, origin); rope.SetPosition(1, origin);
    }

    private void Update()
    {
        if (player == null || player.GetHealth() <= 0) { Destroy(gameObject); return; }
        // Travels 58 m/s, capped by the remaining range, so 150 m takes about 2.6 s, roughly 0.97
        // m per frame at 60 fps.
        var step = Mathf.Min(remaining, Time.deltaTime * 58f);
        // Any contact ends the flight, whether or not boarding succeeds, and the latch sound plays
        // either way.
        if (JormungandrBoardingHook.FirstContact(player, point, direction, step, out var contact))
        {
            var boarded = JormungandrBoardingHook.TryBoard(player, boss, contact.collider, contact.point);
            JormungandrAudio.PlayerSound("hook_latch", player.transform.position);
            JormungandrDiagnostics.Event("BOARDING_HOOK_IMPACT", "climb=" + boarded + " collider=" + contact.collider.name + " swimming=" + JormungandrTargeting.IsInWater(player));
            Destroy(gameObject);
            return;
        }
        point += direction * step; remaining -= step;
        // The rope runs from the player's current centre to the hook head.
        if (rope != null) { rope.SetPosition(0, player.GetCenterPoint()); rope.SetPosition(1, point); }
        if (remaining <= 0) Destroy(gameObject);
    }

    /// <summary>
    /// The material was created with new Material, so it is destroyed explicitly along with the
    /// flight.
    /// </summary>
    private void OnDestroy() { if (material != null) Destroy(material); }
}
