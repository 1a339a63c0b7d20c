// Stand-in for Valheim's Inventory, ObjectDB and ZNetScene: a grid of item records and the prefab registers, which really store and look up.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    public Action m_onChanged;
    private string m_name;
    private Sprite m_bkg;
    private int m_width;
    private int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public float GetTotalWeight() => m_totalWeight;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (var item in m_inventory) if (item.m_equipped) list.Add(item);
        return list;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var item in m_inventory) if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    private int FreeStackSpace(string name, int quality)
    {
        int free = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality) free += item.m_shared.m_maxStackSize - item.m_stack;
        return free;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int perSlot = Math.Max(1, item.m_shared.m_maxStackSize);
        int rest = stack - FreeStackSpace(item.m_shared.m_name, item.m_quality);
        return rest <= 0 || (rest + perSlot - 1) / perSlot <= GetEmptySlots();
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0 || !CanAddItem(drop.m_itemData, amount)) return false;
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
            item.m_durability = item.GetMaxDurability();
            amount -= item.m_stack;
            if (!AddItem(item)) return false;
        }
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (var other in m_inventory)
            {
                if (left <= 0) break;
                if (other == item || other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality) continue;
                int move = Math.Min(other.m_shared.m_maxStackSize - other.m_stack, left);
                other.m_stack += move;
                left -= move;
            }
        }
        // The record itself takes the first free slot; any overflow past a full stack goes to copies.
        ItemDrop.ItemData next = item;
        while (left > 0)
        {
            Vector2i slot = FindEmptySlot(true);
            if (slot.x < 0) break;
            next.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            next.m_gridPos = slot;
            m_inventory.Add(next);
            left -= next.m_stack;
            next = item.Clone();
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || !m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var item in m_inventory)
        {
            string key = isPrefabName ? item.m_dropPrefab?.name : item.m_shared.m_name;
            if (key == name && (quality < 0 || item.m_quality == quality)) return item;
        }
        return null;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void Changed() => Changed(true, false);

    private void Changed(bool updateWeight, bool saveToZDO)
    {
        m_totalWeight = 0f;
        foreach (var item in m_inventory) m_totalWeight += item.GetWeight();
        m_onChanged?.Invoke();
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());

    /// <summary>
    /// In the game a hash not in m_itemByHash just gives null. Here a miss, or a cached prefab no
    /// longer listed in m_items, also rebuilds the register and looks again.
    /// </summary>
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null && m_items.Contains(item)) return item;
        // Items added to m_items since the last register update are picked up here.
        UpdateRegisters();
        return m_itemByHash.TryGetValue(hash, out item) ? item : null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null && se.name.GetStableHashCode() == nameHash) return se;
        return null;
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        UpdateNamedPrefabs();
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void UpdateNamedPrefabs()
    {
        m_namedPrefabs.Clear();
        foreach (GameObject prefab in m_prefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetPrefab(name.GetStableHashCode());

    /// <summary>
    /// A miss here rebuilds m_namedPrefabs from both prefab lists before giving null, whereas the
    /// game's lookup gives null straight away.
    /// </summary>
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        UpdateNamedPrefabs();
        return m_namedPrefabs.TryGetValue(hash, out prefab) ? prefab : null;
    }

    public List<string> GetPrefabNames()
    {
        var names = new List<string>();
        foreach (GameObject prefab in m_prefabs) if (prefab != null) names.Add(prefab.name);
        foreach (GameObject prefab in m_nonNetViewPrefabs) if (prefab != null) names.Add(prefab.name);
        return names;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) { if (zdo != null) m_instances[zdo] = view; }
    internal void RemoveInstance(ZDO zdo) { if (zdo != null) m_instances.Remove(zdo); }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    /// <summary>
    /// Here the ZDO is only reset and its m_instances entry stays; the game's version also removes
    /// that entry and, when this peer owns the ZDO, has ZDOMan destroy it.
    /// </summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null) view.ResetZDO();
        UnityEngine.Object.Destroy(go);
    }
}
