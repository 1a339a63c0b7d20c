// Stand-in only (no Jotunn counterpart): the host raises the game's start here, and Jotunn's managers register the mod's content in Jotunn's order.
using System;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static partial class StandIn
    {
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        // Call after ZNetScene.instance and ObjectDB.instance hold the vanilla prefabs and the plug-in is loaded.
        // Order: OnVanillaPrefabsAvailable, OnVanillaItemsAvailable, custom prefabs (items and pieces too) into
        // ZNetScene, OnPrefabsRegistered, items, recipes and status effects into ObjectDB, OnItemsRegistered,
        // pieces into their piece tables. Each step skips what is already registered, so a new world may call it again.
        public static void RaiseGameStart()
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.RaiseVanillaItemsAvailable();
            RegisterPrefabs();
            PrefabManager.RaisePrefabsRegistered();
            RegisterItems();
            ItemManager.RaiseItemsRegistered();
            RegisterPieces();
        }

        internal static void Raise(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Log.LogError("Exception in " + name + " handler " + handler.Method.DeclaringType + "." + handler.Method.Name + ": " + e);
                }
            }
        }

        private static void RegisterPrefabs()
        {
            ZNetScene scene = ZNetScene.instance;
            if (!scene)
            {
                Log.LogWarning("No ZNetScene: custom prefabs not registered");
                return;
            }
            foreach (CustomPrefab custom in PrefabManager.Instance.Prefabs.Values)
            {
                GameObject prefab = custom.Prefab;
                if (!prefab || scene.m_prefabs.Contains(prefab)) continue;
                GameObject existing = scene.GetPrefab(prefab.name);
                if (existing && existing != prefab)
                {
                    Log.LogWarning("Prefab " + prefab.name + " already exists in ZNetScene");
                    continue;
                }
                scene.m_prefabs.Add(prefab);
                scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }

        private static void RegisterItems()
        {
            ObjectDB db = ObjectDB.instance;
            if (!db)
            {
                Log.LogWarning("No ObjectDB: custom items not registered");
                return;
            }
            RegisterPrefabs();
            foreach (CustomItem item in ItemManager.Instance.Items)
            {
                if (!item.ItemPrefab || db.m_items.Contains(item.ItemPrefab)) continue;
                if (db.GetItemPrefab(item.ItemPrefab.name))
                {
                    Log.LogWarning("Item " + item.ItemPrefab.name + " already exists in ObjectDB");
                    continue;
                }
                db.m_items.Add(item.ItemPrefab);
            }
            db.UpdateRegisters();
            foreach (CustomRecipe recipe in ItemManager.Instance.Recipes)
            {
                recipe.Config.Resolve(recipe.Recipe);
                if (recipe.Recipe.m_item && !db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
            }
            foreach (CustomStatusEffect effect in ItemManager.Instance.StatusEffects)
                if (effect.StatusEffect && !db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
            db.UpdateRegisters();
        }

        private static void RegisterPieces()
        {
            RegisterPrefabs();
            foreach (CustomPiece piece in PieceManager.Instance.Pieces)
            {
                if (!piece.Piece) continue;
                piece.Config.Resolve(piece.Piece);
                PieceTable table = FindPieceTable(piece.PieceTable);
                if (!table) Log.LogWarning("Piece table " + piece.PieceTable + " not found for " + piece.PiecePrefab.name);
                else if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            }
        }

        // A piece table is named by its tool item ("Hammer") or by its own name ("_HammerPieceTable").
        internal static PieceTable FindPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name) || !ObjectDB.instance) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable table = item ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
                if (table && (item.name == name || table.name == name)) return table;
            }
            return null;
        }

        internal static GameObject FindItemPrefab(string name)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (!prefab) prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab && prefab.GetComponent<ItemDrop>() ? prefab : null;
        }

        internal static CraftingStation FindStation(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            CraftingStation station = prefab ? prefab.GetComponent<CraftingStation>() : null;
            if (!station) Log.LogWarning("Crafting station not found: " + name);
            return station;
        }
    }
}
