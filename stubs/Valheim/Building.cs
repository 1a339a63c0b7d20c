// Stand-in for Valheim's building and crafting types (Piece, PieceTable, Recipe, CraftingStation, WearNTear, Destructible, Chair, ItemStand, Plant): they store, look up and take damage for real.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public int m_comfort;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    private long m_creator;

    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public void SetCreator(long uid) => m_creator = uid;

    // Spawns the recoverable build materials where the piece stands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement req in m_resources)
        {
            if (req?.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            ItemDrop.ItemData item = req.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = req.m_resItem.gameObject;
            int left = req.m_amount;
            while (left > 0)
            {
                int stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
                ItemDrop.DropItem(item, stack, transform.position + Vector3.up, Quaternion.identity);
                left -= stack;
            }
        }
    }
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private List<Piece> m_availablePieces = new List<Piece>();
    private List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces = new List<Piece>();
        m_availablePiecesByCategory = new List<List<Piece>>();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePiecesByCategory.Add(new List<Piece>());
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            if (!noPlacementCost && (knownRecipies == null || !knownRecipies.Contains(piece.m_name))) continue;
            m_availablePieces.Add(piece);
            int category = (int)piece.m_category;
            if (category >= 0 && category < m_availablePiecesByCategory.Count) m_availablePiecesByCategory[category].Add(piece);
        }
    }
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
}

public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public Sprite m_icon;
    public bool m_craftRequireRoof = true;
    public float m_useDistance = 2f;

    // No station extensions exist here, so every station is at its base level.
    public int GetLevel(bool checkExtensions = true) => 1;
    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + " ( $msg_stationlevel " + GetLevel() + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        // This stub never reads m_craftRequireRoof, so the station opens with or without a roof.
        // Valheim refuses to open a station that needs a roof when it has none.
        if (repeat || !(user is Player player) || !InUseDistance(user)) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance?.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class EffectArea : MonoBehaviour
{
}

public partial class Ladder : MonoBehaviour
{
}

public partial class WearNTear : MonoBehaviour, IDestructible
{
    public Action m_onDestroyed;
    public Action m_onDamaged;
    /// <summary>
    /// None of these wear flags are read, because this stub computes no structural support or
    /// weather wear. Pieces here lose health only from hits, unlike Valheim's WearNTear, which also
    /// weakens unsupported pieces.
    /// </summary>
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_burnable = true;
    public bool m_ashDamageImmune;
    public bool m_snowDamageImmune;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_WNTDamage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_WNTDamage", hit);
        else RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        ApplyDamage(Resistance.Damage(hit, m_damages), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (damage <= 0f) return false;
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        float health = (zdo != null ? zdo.GetFloat(ZDOVars.s_health, m_health) : m_health) - damage;
        if (zdo != null) zdo.Set(ZDOVars.s_health, health);
        else m_health = health;
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hitData);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_onDestroyed?.Invoke();
        if (!blockDrop && m_piece != null) m_piece.DropResources();
        Debug.Log("WearNTear: " + gameObject.name + " destroyed");
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public void Remove(bool blockDrop = false) => Destroy(null, blockDrop);
}

// The damage a hit deals after the target's resistances.
internal static class Resistance
{
    internal static float Damage(HitData hit, HitData.DamageModifiers m)
    {
        HitData.DamageTypes d = hit.m_damage;
        return d.m_damage + d.m_blunt * F(m.m_blunt) + d.m_slash * F(m.m_slash) + d.m_pierce * F(m.m_pierce) + d.m_chop * F(m.m_chop)
            + d.m_pickaxe * F(m.m_pickaxe) + d.m_fire * F(m.m_fire) + d.m_frost * F(m.m_frost) + d.m_lightning * F(m.m_lightning)
            + d.m_poison * F(m.m_poison) + d.m_spirit * F(m.m_spirit);
    }

    private static float F(HitData.DamageModifier mod) => HitData.DamageTypes.Factor(mod);
}

public partial class Destructible : MonoBehaviour, IDestructible
{
    public Action m_onDestroyed;
    public Action m_onDamaged;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public float m_minDamageTreshold;
    public float m_ttl;
    public GameObject m_spawnWhenDestroyed;
    private ZNetView m_nview;
    private bool m_destroyed;
    private float m_spawnTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_spawnTime = Time.time;
    }

    private void Update()
    {
        if (m_ttl > 0f && Time.time - m_spawnTime > m_ttl) DestroyNow();
    }

    public DestructibleType GetDestructibleType() => m_destructibleType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_destroyed) return;
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_destroyed || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())) return;
        float damage = Resistance.Damage(hit, m_damages);
        if (damage <= m_minDamageTreshold) return;
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        float health = (zdo != null ? zdo.GetFloat(ZDOVars.s_health, m_health) : m_health) - damage;
        if (zdo != null) zdo.Set(ZDOVars.s_health, health);
        else m_health = health;
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hit = null)
    {
        if (m_destroyed) return;
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        m_onDestroyed?.Invoke();
        DestroyNow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyNow()
    {
        if (m_destroyed) return;
        m_destroyed = true;
        Debug.Log("Destructible: " + gameObject.name + " destroyed");
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public partial class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;
    private Player m_user;

    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player) || IsInUse() || player.IsAttached()) return false;
        if (Vector3.Distance(human.transform.position, m_attachPoint != null ? m_attachPoint.position : transform.position) > m_useDistance) return false;
        player.AttachStart(m_attachPoint, null, false, false, m_inShip, m_attachAnimation, m_detachOffset, null);
        m_user = player;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    private bool IsInUse() => m_user != null && m_user.IsAttached();
}

public partial class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public Transform m_attachPoint;
    public bool m_canBeRemoved = true;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_unsupportedItems = new List<ItemDrop>();
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    private ItemDrop.ItemData m_item;
    private GameObject m_visualItem;

    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + (m_item != null ? " ( " + m_item.m_shared.m_name + " )" : " ( $piece_itemstand_empty )"));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAttach(ItemDrop.ItemData item)
    {
        if (item?.m_dropPrefab == null) return false;
        ItemDrop drop = item.m_dropPrefab.GetComponent<ItemDrop>();
        if (m_unsupportedItems.Contains(drop)) return false;
        if (m_supportedItems.Count > 0 && !m_supportedItems.Contains(drop)) return false;
        return m_supportedTypes.Count == 0 || m_supportedTypes.Contains(item.m_shared.m_itemType);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_item == null || !m_canBeRemoved || !(user is Player player)) return false;
        if (!player.GetInventory().AddItem(m_item)) return false;
        m_item = null;
        if (m_visualItem != null) Destroy(m_visualItem);
        m_visualItem = null;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_item != null || !CanAttach(item) || !(user is Player player)) return false;
        ItemDrop.ItemData one = item.Clone();
        one.m_stack = 1;
        if (!player.GetInventory().RemoveItem(item, 1)) return false;
        m_item = one;
        // The shown item is an empty, named GameObject with no model. Valheim shows the item's own
        // model on the stand.
        m_visualItem = new GameObject(item.m_dropPrefab.name);
        m_visualItem.transform.SetParent(m_attachPoint != null ? m_attachPoint : transform, false);
        return true;
    }
}

public partial class Plant : MonoBehaviour, Hoverable
{
    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public Heightmap.Biome m_biome;
    private Status m_status;
    private ZNetView m_nview;
    private static readonly int s_plantTime = "plantTime".GetStableHashCode();

    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NotCultivated, TooHot, TooCold }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(s_plantTime, 0L) == 0L)
            m_nview.GetZDO().Set(s_plantTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
    }

    public string GetHoverName() => m_name;
    /// <summary>
    /// This prints the raw enum name, such as NoSun. Valheim shows a localized status text for each
    /// state.
    /// </summary>
    public string GetHoverText() => Localization.instance.Localize(m_name + " ( " + m_status + " )");

    private double TimeSincePlanted()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return 0.0;
        DateTime planted = new DateTime(m_nview.GetZDO().GetLong(s_plantTime, ZNet.instance.GetTime().Ticks));
        return (ZNet.instance.GetTime() - planted).TotalSeconds;
    }

    // The grow time lies between m_growTime and m_growTimeMax, fixed per plant by its position.
    private float GetGrowTime()
    {
        int seed = (int)(transform.position.x * 1000f) ^ (int)(transform.position.z * 1000f);
        float t = (seed & 0x7fffffff) % 1000 / 1000f;
        return Mathf.Lerp(m_growTime, m_growTimeMax, t);
    }

    private void UpdateHealth(double timeSincePlanted)
    {
        // Only biome and water level are checked here, so NoSun, NotCultivated, TooHot and TooCold
        // are never set. Valheim's Plant also checks sunlight, free space around the plant and
        // cultivated ground.
        if (timeSincePlanted < 10.0) { m_status = Status.Healthy; return; }
        Heightmap.Biome biome = Heightmap.FindBiome(transform.position);
        if (m_biome != Heightmap.Biome.None && (m_biome & biome) == 0) m_status = Status.WrongBiome;
        else if (transform.position.y < ZoneSystem.WaterLevel) m_status = Status.NotEnoughSpace;
        else m_status = Status.Healthy;
    }

    private Status GetStatus() => m_status;

    private GameObject Grow()
    {
        if (m_grownPrefabs == null || m_grownPrefabs.Length == 0) return null;
        GameObject prefab = m_grownPrefabs[Mathf.Abs(GetInstanceID()) % m_grownPrefabs.Length];
        GameObject grown = Instantiate(prefab, transform.position, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
        return grown;
    }
}
