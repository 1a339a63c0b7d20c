/*
 * Registers the serpent heart item with Jotunn by cloning the Stone item and reshaping it into a
 * single-stack, zero-value material. The item weighs 2, floats and is not auto-destroyed, and it
 * carries surface-loot behaviour. Custom art is built only when the session is not headless. The
 * model icon is applied only after the item manager accepts the item.
 */
#nullable disable
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace JormungandrWorldSerpent
{
    internal static class JormungandrSerpentHeart
    {
        internal const string Prefab = "Jormungandr_Schlangenherz";
        internal static void Register()
        {
            // Returning early when the prefab already exists keeps repeated calls from registering
            // the item twice.
            if (ItemManager.Instance.GetItem(Prefab) != null) return;
            CustomItem ci = new CustomItem(Prefab, "Stone", new ItemConfig
            {
                Name = "Schlangenherz",
                Description = "Das Herz der besiegten Weltenschlange. Nur ihre normale Form hinterlässt es. Der Namenlose Wanderer tauscht es gegen das Wissen der vierten Chronik.",
                StackSize = 1
            });
            ItemDrop d = ci.ItemDrop;
            if (!d) throw new System.InvalidOperationException("Heart template missing");
            ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
            s.m_itemType = ItemDrop.ItemData.ItemType.Material; s.m_weight = 2f; s.m_value = 0; s.m_useDurability = false;
            d.m_autoDestroy = false;
            // Sets the drop prefab to this clone's own object so the item data refers back to the
            // heart rather than the template.
            d.m_itemData.m_dropPrefab = d.gameObject;
            if (!d.GetComponent<Floating>()) d.gameObject.AddComponent<Floating>();
            d.gameObject.AddComponent<JormungandrSurfaceLoot>();
            // An art failure is only logged and the template look stays, so registration still
            // goes on.
            if (!JormungandrNetworkSession.Headless) { try { JormungandrWandererArt.BuildHeartArt(d); } catch (System.Exception e) { UnityEngine.Debug.LogWarning("[Jormungandr/Wanderer] Heart art fallback: " + e.Message); } }
            if (!ItemManager.Instance.AddItem(ci)) throw new System.InvalidOperationException("Heart registration rejected");
            JormungandrWorldForge.ApplyModelIcon(d, null, null);
            UnityEngine.Debug.Log("[Jormungandr/Wanderer] SERPENT_HEART_REGISTERED");
        }
    }
}
