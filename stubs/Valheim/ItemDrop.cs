// Stand-in for Valheim's ItemDrop with ItemData and SharedData: item records that really store, clone and save to their ZDO.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    private ZNetView m_nview;
    private float m_spawnTime;

    private static readonly int s_durability = "durability".GetStableHashCode();
    private static readonly int s_stack = "stack".GetStableHashCode();
    private static readonly int s_quality = "quality".GetStableHashCode();
    private static readonly int s_variant = "variant".GetStableHashCode();
    private static readonly int s_crafterID = "crafterID".GetStableHashCode();
    private static readonly int s_crafterName = "crafterName".GetStableHashCode();
    private static readonly int s_dataCount = "dataCount".GetStableHashCode();

    private void Awake()
    {
        // Instances get their own record; the shared data stays shared with the prefab.
        m_itemData = m_itemData.Clone();
        // A copy's reference to its own root points at the copy; the drop prefab is the registered original.
        if (m_itemData.m_dropPrefab == null || m_itemData.m_dropPrefab == gameObject)
        {
            string prefab = GetPrefabName(gameObject.name);
            GameObject registered = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (registered == null && ZNetScene.instance != null) registered = ZNetScene.instance.GetPrefab(prefab);
            if (registered != null) m_itemData.m_dropPrefab = registered;
        }
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) Load();
        m_spawnTime = Time.time;
    }

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_durability, m_itemData.m_durability);
        zdo.Set(s_stack, m_itemData.m_stack);
        zdo.Set(s_quality, m_itemData.m_quality);
        zdo.Set(s_variant, m_itemData.m_variant);
        zdo.Set(s_crafterID, m_itemData.m_crafterID);
        zdo.Set(s_crafterName, m_itemData.m_crafterName ?? "");
        zdo.Set(s_dataCount, m_itemData.m_customData.Count);
        int i = 0;
        foreach (var kv in m_itemData.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i, kv.Value);
            i++;
        }
    }

    private void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_durability = zdo.GetFloat(s_durability, m_itemData.m_durability);
        m_itemData.m_stack = Mathf.Min(zdo.GetInt(s_stack, m_itemData.m_stack), m_itemData.m_shared.m_maxStackSize);
        m_itemData.m_quality = zdo.GetInt(s_quality, m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt(s_variant, m_itemData.m_variant);
        m_itemData.m_crafterID = zdo.GetLong(s_crafterID, m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString(s_crafterName, m_itemData.m_crafterName);
        int count = zdo.GetInt(s_dataCount, -1);
        if (count < 0) return;
        m_itemData.m_customData.Clear();
        for (int i = 0; i < count; i++)
            m_itemData.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDrop() { m_autoPickup = false; }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    public string GetHoverText() => Localization.instance.Localize(m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[E] $inventory_pickup");
    public string GetHoverName() => m_itemData.m_shared.m_name;

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    // A fresh drop waits half a second before it can be picked up automatically.
    public bool CanPickup(bool autoPickupDelay = true) => m_nview == null || !m_nview.IsValid() || (!autoPickupDelay || Time.time - m_spawnTime >= 0.5f) && m_nview.IsOwner();

    // Moves the item into the character's inventory and removes it from the world.
    public void Pickup(Humanoid character)
    {
        if (m_nview != null && !m_nview.IsValid() || !CanPickup(false) || character == null || character.GetInventory() == null) return;
        if (!character.GetInventory().AddItem(m_itemData)) return;
        Debug.Log("ItemDrop: picked up " + m_itemData.m_shared.m_name + " x" + m_itemData.m_stack);
        if (character is Player player) player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + m_itemData.m_shared.m_name, m_itemData.m_stack, m_itemData.GetIcon());
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        Pickup(character);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    [Serializable]
    public partial class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool: case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon: case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow: case ItemType.Shield: case ItemType.Helmet: case ItemType.Chest: case ItemType.Legs:
                case ItemType.Shoulder: case ItemType.Ammo: case ItemType.Torch: case ItemType.Utility: case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetArmor() => GetArmor(m_quality);
        public float GetArmor(int quality) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetNonStackedWeight() => m_shared.m_weight;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public int GetValue() => m_shared.m_value * m_stack;
        public bool IsTeleportable() => m_shared.m_teleportable;

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetName() => Localization.instance.Localize(m_shared.m_name);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        /// <summary>
        /// Only the description, weight, quality, durability, armor and crafter lines are built
        /// here, and crafting, worldLevel and stackOverride are ignored; the game's tooltip also
        /// lists values such as damage, block and food for items that have them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            var inv = CultureInfo.InvariantCulture;
            var text = new System.Text.StringBuilder();
            text.Append(item.m_shared.m_description);
            text.Append("\n\n$item_weight: ").Append(item.GetNonStackedWeight().ToString("0.0", inv));
            if (item.m_shared.m_maxQuality > 1) text.Append("\n$item_quality: ").Append(qualityLevel);
            if (item.m_shared.m_useDurability)
                text.Append("\n$item_durability: ").Append(Mathf.RoundToInt(item.m_durability)).Append('/').Append(Mathf.RoundToInt(item.GetMaxDurability(qualityLevel)));
            if (item.m_shared.m_armor > 0f) text.Append("\n$item_armor: ").Append(item.GetArmor(qualityLevel).ToString("0", inv));
            if (!string.IsNullOrEmpty(item.m_crafterName)) text.Append("\n$item_crafter: ").Append(item.m_crafterName);
            return Localization.instance.Localize(text.ToString());
        }

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public float m_armor = 10f;
            public float m_armorPerLevel = 1f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_timedBlockBonus = 1.5f;
            public float m_movementModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public string m_ammoType = "";
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public StatusEffect m_perfectBlockStatusEffect;
            public PieceTable m_buildPieces;
            public float m_breakChance;
            public float m_upgradeChance;
        }
    }
}

[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 7919 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}
