/*
 * Lets four registered bows and crossbows fire their own matching projectile without using
 * inventory ammunition. Install checks that the needed private members of Attack exist with the
 * expected shapes, then adds prefixes to UseAmmo and FireProjectileBurst; the ready flag gates
 * everything else. EnableRegisteredWeapons must run after the items are registered. It copies each
 * ammo template's projectile onto its weapon and clears the weapon's ammo type, which is the
 * marker IsInnate looks for later. During an attack, the prefixes put a one-item clone of the
 * template in place as the attack's ammo item.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace JormungandrWorldSerpent;

internal static class JormungandrInnateAmmo
{
    private static readonly FieldInfo Weapon = AccessTools.Field(typeof(Attack), "m_weapon");
    private static readonly FieldInfo Ammo = AccessTools.Field(typeof(Attack), "m_ammoItem");
    private static Harmony patches;
    private static bool ready;

    internal static void Install()
    {
        try
        {
            var useAmmo = AccessTools.Method(typeof(Attack), "UseAmmo");
            var fire = AccessTools.Method(typeof(Attack), "FireProjectileBurst");
            // Any mismatch applies no patch and leaves ready false, so the game's own ammo
            // handling stays in effect.
            if (Weapon?.FieldType != typeof(ItemDrop.ItemData) || Ammo?.FieldType != typeof(ItemDrop.ItemData) || useAmmo == null || useAmmo.IsStatic || useAmmo.ReturnType != typeof(bool) || fire == null || fire.IsStatic)
            {
                Debug.LogWarning("[JRM Ammo] Native binding unavailable; inventory ammunition retained.");
                return;
            }
            patches = new Harmony("custom.jormungandr.worldserpent.innate_ammo");
            patches.Patch(useAmmo, prefix: new HarmonyMethod(typeof(JormungandrInnateAmmo), nameof(UseAmmo)));
            patches.Patch(fire, prefix: new HarmonyMethod(typeof(JormungandrInnateAmmo), nameof(PrepareBurst)));
            ready = true;
        }
        catch (Exception exception)
        {
            // Rolls back whichever patch was applied before the failure, so a partial install is
            // undone.
            patches?.UnpatchSelf();
            patches = null;
            Debug.LogWarning("[JRM Ammo] " + exception);
        }
    }

    internal static void Uninstall()
    {
        ready = false;
        patches?.UnpatchSelf();
        patches = null;
    }

    private static string AmmoName(string weapon)
    {
        return weapon switch
        {
            "JRM_Bogen" => "JRM_Pfeil",
            "JRM_Bogen_Hass" => "JRM_Pfeil_Hass",
            "JRM_Armbrust" => "JRM_Bolzen",
            "JRM_Armbrust_Hass" => "JRM_Bolzen_Hass",
            _ => null
        };
    }

    private static ItemDrop.ItemData Template(string name)
    {
        if (name == null) return null;
        ItemDrop drop = ItemManager.Instance.GetItem(name)?.ItemDrop;
        // Falls back to the raw prefab when ItemManager does not know the item; a template counts
        // only if its attack has a projectile.
        if (!drop) { var prefab = PrefabManager.Instance.GetPrefab(name); drop = prefab ? prefab.GetComponent<ItemDrop>() : null; }
        return drop && drop.m_itemData.m_shared.m_attack.m_attackProjectile ? drop.m_itemData : null;
    }

    internal static void EnableRegisteredWeapons()
    {
        if (!ready) return;
        foreach (string weaponName in new[] { "JRM_Bogen", "JRM_Bogen_Hass", "JRM_Armbrust", "JRM_Armbrust_Hass" })
        {
            ItemDrop weapon = ItemManager.Instance.GetItem(weaponName)?.ItemDrop;
            if (!weapon) { var prefab = PrefabManager.Instance.GetPrefab(weaponName); weapon = prefab ? prefab.GetComponent<ItemDrop>() : null; }
            ItemDrop.ItemData projectile = Template(AmmoName(weaponName));
            if (!weapon || projectile == null) { Debug.LogWarning("[JRM Ammo] Incomplete registration: " + weaponName); continue; }
            ItemDrop.ItemData.SharedData shared = weapon.m_itemData.m_shared;
            shared.m_attack.m_attackProjectile = projectile.m_shared.m_attack.m_attackProjectile;
            // This empty ammo type is the marker that IsInnate checks for.
            shared.m_ammoType = string.Empty;
            shared.m_description += "\nKeine Munition erforderlich. Verschießt eigene Schlangenmunition.";
            JormungandrDiagnostics.Event("EQUIPMENT_INNATE_AMMO", "weapon=" + weaponName + " ammo=" + AmmoName(weaponName) + " projectile=" + shared.m_attack.m_attackProjectile.name);
        }
    }

    private static bool IsInnate(ItemDrop.ItemData weapon)
    {
        // True only while installed, and only for one of the four mapped weapon prefabs whose ammo
        // type has been cleared.
        return ready && weapon?.m_dropPrefab && string.IsNullOrEmpty(weapon.m_shared.m_ammoType) && AmmoName(weapon.m_dropPrefab.name) != null;
    }

    private static ItemDrop.ItemData VirtualAmmo(ItemDrop.ItemData weapon)
    {
        if (!IsInnate(weapon)) return null;
        ItemDrop.ItemData projectile = Template(AmmoName(weapon.m_dropPrefab.name));
        if (projectile == null) return null;
        // Each call makes a fresh clone with stack and quality of 1, used in place of an inventory
        // item.
        var virtualAmmo = projectile.Clone();
        virtualAmmo.m_stack = 1;
        virtualAmmo.m_quality = 1;
        return virtualAmmo;
    }

    private static bool UseAmmo(Attack __instance, object[] __args, ref bool __result)
    {
        ItemDrop.ItemData supplied = null;
        // The first argument that is one of the mapped weapons wins; if there is none, the
        // attack's m_weapon field is used.
        foreach (object argument in __args)
        {
            if (argument is ItemDrop.ItemData item && item.m_dropPrefab && AmmoName(item.m_dropPrefab.name) != null) { supplied = item; break; }
        }
        supplied ??= Weapon.GetValue(__instance) as ItemDrop.ItemData;
        // Returning true lets the original UseAmmo run for every weapon that is not innate.
        if (!IsInnate(supplied)) return true;
        ItemDrop.ItemData projectile = VirtualAmmo(supplied);
        if (projectile != null) Ammo.SetValue(__instance, projectile);
        // Skipping the original means no inventory item is used up, and the result reports whether
        // a virtual round was set.
        __result = projectile != null;
        return false;
    }

    private static bool PrepareBurst(Attack __instance)
    {
        ItemDrop.ItemData weapon = Weapon.GetValue(__instance) as ItemDrop.ItemData;
        if (!IsInnate(weapon)) return true;
        ItemDrop.ItemData projectile = VirtualAmmo(weapon);
        // If the template is missing, the whole burst is skipped.
        if (projectile == null) return false;
        Ammo.SetValue(__instance, projectile);
        JormungandrDiagnostics.Event("EQUIPMENT_INNATE_BURST", "weapon=" + weapon.m_dropPrefab.name + " ammo=" + AmmoName(weapon.m_dropPrefab.name) + " projectile=" + projectile.m_shared.m_attack.m_attackProjectile.name + " nativeBurstInput=true");
        return true;
    }
}
