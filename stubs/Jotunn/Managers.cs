// Stand-in for Jotunn's managers (Jotunn can't be had here): they collect the mod's content and register it when StandIn raises the game's start.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;

        internal readonly Dictionary<string, CustomPrefab> Prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject container;

        public void AddPrefab(CustomPrefab customPrefab)
        {
            GameObject prefab = customPrefab?.Prefab;
            if (!prefab)
            {
                StandIn.Log.LogWarning("AddPrefab: prefab is null");
                return;
            }
            if (Prefabs.ContainsKey(prefab.name))
            {
                StandIn.Log.LogWarning("Prefab " + prefab.name + " already added");
                return;
            }
            Prefabs.Add(prefab.name, customPrefab);
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab) return custom.Prefab;
            // When neither ZNetScene nor ObjectDB has the name, this stub returns null. Jotunn
            // then falls back to searching all loaded GameObject assets.
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!prefab && ObjectDB.instance) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }

        // Clones sit under an inactive asset container, so they stay prefabs: no Awake, no updates, not found in the scene.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source)
            {
                StandIn.Log.LogError("CreateClonedPrefab: base prefab " + baseName + " not found for " + name);
                return null;
            }
            if (!container)
            {
                container = new GameObject("Jotunn_PrefabContainer");
                container.SetActive(false);
                UnityEngine.StandIn.MakeAsset(container);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, container.transform);
            clone.name = name;
            return clone;
        }

        internal static void RaiseVanillaPrefabsAvailable() => StandIn.Raise(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
        internal static void RaisePrefabsRegistered() => StandIn.Raise(OnPrefabsRegistered, nameof(OnPrefabsRegistered));
    }

    public partial class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnVanillaItemsAvailable;
        public static event Action OnItemsRegistered;

        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.ItemPrefab || !customItem.ItemDrop)
            {
                StandIn.Log.LogWarning("AddItem: invalid custom item");
                return false;
            }
            if (Items.Contains(customItem) || GetItem(customItem.ItemPrefab.name) != null)
            {
                StandIn.Log.LogWarning("Item " + customItem.ItemPrefab.name + " already added");
                return false;
            }
            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, true));
            if (customItem.Recipe != null) AddRecipe(customItem.Recipe);
            return true;
        }

        public CustomItem GetItem(string itemName) => Items.FirstOrDefault(i => i.ItemPrefab && i.ItemPrefab.name == itemName);

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe?.Recipe == null || Recipes.Contains(customRecipe) || Recipes.Any(r => r.Recipe.name == customRecipe.Recipe.name))
            {
                StandIn.Log.LogWarning("Recipe " + customRecipe?.Recipe?.name + " rejected: invalid or already added");
                return false;
            }
            Recipes.Add(customRecipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (!customStatusEffect?.StatusEffect || StatusEffects.Contains(customStatusEffect))
            {
                StandIn.Log.LogWarning("Status effect rejected: invalid or already added");
                return false;
            }
            StatusEffects.Add(customStatusEffect);
            return true;
        }

        internal static void RaiseVanillaItemsAvailable() => StandIn.Raise(OnVanillaItemsAvailable, nameof(OnVanillaItemsAvailable));
        internal static void RaiseItemsRegistered() => StandIn.Raise(OnItemsRegistered, nameof(OnItemsRegistered));
    }

    public partial class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        internal readonly List<CustomPiece> Pieces = new List<CustomPiece>();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.PiecePrefab || !customPiece.Piece)
            {
                StandIn.Log.LogWarning("AddPiece: invalid custom piece");
                return false;
            }
            if (Pieces.Any(p => p == customPiece || p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                StandIn.Log.LogWarning("Piece " + customPiece.PiecePrefab.name + " already added");
                return false;
            }
            Pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, true));
            return true;
        }
    }

    public partial class LocalizationManager
    {
    }

    // Nothing is drawn here: Render gives a blank sprite of the requested size, named after the target.
    public partial class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        private readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        public Sprite Render(RenderRequest renderRequest)
        {
            GameObject target = renderRequest?.Target;
            if (!target) return null;
            string key = target.name + ":" + renderRequest.Width + "x" + renderRequest.Height;
            if (renderRequest.UseCache && cache.TryGetValue(key, out Sprite cached) && cached) return cached;
            var texture = new Texture2D(renderRequest.Width, renderRequest.Height, TextureFormat.RGBA32, false) { name = target.name };
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
            sprite.name = target.name;
            if (renderRequest.UseCache) cache[key] = sprite;
            return sprite;
        }

        public partial class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            public GameObject Target { get; }
            /// <summary>
            /// Render never reads Rotation in this stub. Jotunn turns the target by it before
            /// rendering.
            /// </summary>
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public bool UseCache { get; set; } = true;
        }
    }
}
