// Stand-in for Jotunn's entities (Jotunn can't be had here): custom prefabs, items, pieces, recipes and status effects.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomPrefab
    {
        /// <summary>
        /// fixReference is ignored in this stub. When it is true, Jotunn resolves the mock
        /// references in the prefab at runtime.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }

        public GameObject Prefab { get; }
    }

    public partial class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (!ItemDrop) return;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            itemConfig.Apply(ItemPrefab);
            RecipeConfig recipe = itemConfig.GetRecipeConfig(name);
            if (recipe != null) Recipe = new CustomRecipe(recipe);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
    }

    public partial class CustomPiece
    {
        internal readonly PieceConfig Config;

        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            Config = pieceConfig;
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab ? PiecePrefab.GetComponent<Piece>() : null;
            if (Piece) pieceConfig.Apply(PiecePrefab);
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable => Config.PieceTable;
    }

    public partial class CustomRecipe
    {
        internal readonly RecipeConfig Config;

        public CustomRecipe(RecipeConfig recipeConfig)
        {
            Config = recipeConfig;
            Recipe = recipeConfig.CreateRecipe();
        }

        public Recipe Recipe { get; }
    }

    public partial class CustomStatusEffect
    {
        /// <summary>
        /// fixReference is ignored here too, so no mock references are resolved.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public StatusEffect StatusEffect { get; }
    }
}
