// Stand-in for Jotunn's configs (Jotunn can't be had here): item, piece, recipe and requirement configs that the managers apply.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jotunn.Configs
{
    public static partial class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static partial class PieceCategories
    {
        public const string Crafting = "Crafting";
    }

    public partial class RequirementConfig
    {
        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        // Resolves the required item in ObjectDB (custom items are there by the time this runs).
        internal Piece.Requirement GetRequirement()
        {
            GameObject prefab = StandIn.FindItemPrefab(Item);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                StandIn.Log.LogWarning("Requirement item not found: " + Item);
                return null;
            }
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }

        internal static Piece.Requirement[] Resolve(IEnumerable<RequirementConfig> configs)
        {
            return configs.Select(r => r.GetRequirement()).Where(r => r != null).ToArray();
        }
    }

    public partial class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int? StackSize { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(string item, int amount = 1, int amountPerLevel = 0)
        {
            Requirements = Requirements.Append(new RequirementConfig(item, amount, amountPerLevel, true)).ToArray();
        }

        internal void Apply(GameObject prefab)
        {
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (!string.IsNullOrEmpty(Name)) shared.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) shared.m_description = Description;
            if (StackSize.HasValue) shared.m_maxStackSize = StackSize.Value;
        }

        // An item config without requirements gives no recipe: the item can't be crafted.
        internal RecipeConfig GetRecipeConfig(string item)
        {
            if (Requirements.Length == 0) return null;
            return new RecipeConfig
            {
                Name = "Recipe_" + item, Item = item, Amount = Amount, CraftingStation = CraftingStation,
                RepairStation = RepairStation, MinStationLevel = MinStationLevel, Requirements = Requirements
            };
        }
    }

    public partial class RecipeConfig
    {
        public string Name { get; set; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(string item, int amount = 1, int amountPerLevel = 0)
        {
            Requirements = Requirements.Append(new RequirementConfig(item, amount, amountPerLevel, true)).ToArray();
        }

        internal Recipe CreateRecipe()
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = string.IsNullOrEmpty(Name) ? "Recipe_" + Item : Name;
            recipe.m_amount = Amount;
            recipe.m_enabled = Enabled;
            recipe.m_minStationLevel = MinStationLevel;
            return recipe;
        }

        // Fills the references once the items and stations are registered.
        internal void Resolve(Recipe recipe)
        {
            GameObject item = StandIn.FindItemPrefab(Item);
            recipe.m_item = item ? item.GetComponent<ItemDrop>() : null;
            if (!recipe.m_item) StandIn.Log.LogWarning("Recipe " + recipe.name + ": item not found: " + Item);
            recipe.m_craftingStation = StandIn.FindStation(CraftingStation);
            recipe.m_repairStation = StandIn.FindStation(RepairStation);
            recipe.m_resources = RequirementConfig.Resolve(Requirements);
        }
    }

    public partial class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(string item, int amount = 1, bool recover = false)
        {
            Requirements = Requirements.Append(new RequirementConfig(item, amount, 0, recover)).ToArray();
        }

        internal void Apply(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (!string.IsNullOrEmpty(Name)) piece.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) piece.m_description = Description;
            // A category name that is not a Piece.PieceCategory value is ignored in this stub.
            // Jotunn adds it as a new custom piece category.
            if (!string.IsNullOrEmpty(Category) && Enum.TryParse(Category, true, out Piece.PieceCategory category)) piece.m_category = category;
        }

        internal void Resolve(Piece piece)
        {
            if (!string.IsNullOrEmpty(CraftingStation)) piece.m_craftingStation = StandIn.FindStation(CraftingStation);
            piece.m_resources = RequirementConfig.Resolve(Requirements);
        }
    }
}
