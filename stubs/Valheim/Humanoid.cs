// Stand-in for Valheim's Humanoid (the game can't be had here): inventory, equipment slots, item use and attacks.
using System.Collections.Generic;
using UnityEngine;

public partial class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected Attack m_currentAttack;
    protected VisEquipment m_visEquipment;
    protected float m_lastCombatTimer = 999f;
    private readonly HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    protected override void CacheComponents()
    {
        base.CacheComponents();
        m_visEquipment = m_visEquipment ? m_visEquipment : GetComponent<VisEquipment>();
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
        {
            return m_leftItem;
        }
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetAmmoItem()
    {
        return m_ammoItem;
    }

    // What a player's use of an item does: food is eaten, equipment is put on or taken off.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (item == null || !inventory.ContainsItem(item))
        {
            return;
        }
        GameObject hover = (this as Player)?.GetHoverObject();
        Interactable target = hover ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item))
        {
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (ConsumeItem(inventory, item))
            {
                Message(MessageHud.MessageType.TopLeft, "$msg_used " + item.m_shared.m_name, 0, null);
            }
            return;
        }
        if (!item.IsEquipable())
        {
            return;
        }
        if (IsItemEquipped(item))
        {
            UnequipItem(item, true);
        }
        else
        {
            EquipItem(item, true);
        }
    }

    /// <summary>
    /// Always returns true here. Only the consume status effect is added and one item removed,
    /// checkWorldLevel is ignored and the food values go nowhere. The game's version first checks
    /// that the item can be consumed and feeds food items to the character.
    /// </summary>
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        if (effect && m_seman != null)
        {
            m_seman.AddStatusEffect(effect, true, 0, 0f);
        }
        inventory.RemoveItem(item, 1);
        return true;
    }

    /// <summary>
    /// triggerEquipEffects is ignored here, as it is in UnequipItem, so no equip effects ever play;
    /// in the game a true value triggers the item's equip effects.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquipped(item) || !m_inventory.ContainsItem(item) || InAttack())
        {
            return false;
        }
        if (IsSwimming() && !IsOnGround() && item.IsWeapon())
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                if (m_leftItem != null && (m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || IsTwoHanded(m_leftItem)))
                {
                    UnequipItem(m_leftItem, false);
                }
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && IsTwoHanded(m_rightItem))
                {
                    UnequipItem(m_rightItem, false);
                }
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, false);
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item)
    {
        return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Attach_Atgeir;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (!IsItemEquipped(item))
        {
            return;
        }
        if (m_rightItem == item) m_rightItem = null;
        else if (m_leftItem == item) m_leftItem = null;
        else if (m_helmetItem == item) m_helmetItem = null;
        else if (m_chestItem == item) m_chestItem = null;
        else if (m_legItem == item) m_legItem = null;
        else if (m_shoulderItem == item) m_shoulderItem = null;
        else if (m_utilityItem == item) m_utilityItem = null;
        else if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public bool IsItemEquipped(ItemDrop.ItemData item)
    {
        return item != null && (m_rightItem == item || m_leftItem == item || m_helmetItem == item || m_chestItem == item
            || m_legItem == item || m_shoulderItem == item || m_utilityItem == item || m_ammoItem == item);
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_ammoItem })
        {
            if (item != null)
            {
                items.Add(item);
            }
        }
        return items;
    }

    public override List<HitData.DamageModPair> GetDamageModifiers()
    {
        List<HitData.DamageModPair> mods = base.GetDamageModifiers();
        foreach (ItemDrop.ItemData item in GetEquippedItems())
        {
            if (item.m_shared.m_damageModifiers != null)
            {
                mods.AddRange(item.m_shared.m_damageModifiers);
            }
        }
        return mods;
    }

    protected virtual void SetupEquipment()
    {
        UpdateEquipmentStatusEffects();
        if (!m_visEquipment)
        {
            return;
        }
        m_visEquipment.SetRightItem(m_rightItem != null && m_rightItem.m_dropPrefab ? m_rightItem.m_dropPrefab.name : "");
        m_visEquipment.SetLeftItem(m_leftItem != null && m_leftItem.m_dropPrefab ? m_leftItem.m_dropPrefab.name : "");
        m_visEquipment.SetHelmetItem(m_helmetItem != null && m_helmetItem.m_dropPrefab ? m_helmetItem.m_dropPrefab.name : "");
        m_visEquipment.SetChestItem(m_chestItem != null && m_chestItem.m_dropPrefab ? m_chestItem.m_dropPrefab.name : "");
        m_visEquipment.SetLegItem(m_legItem != null && m_legItem.m_dropPrefab ? m_legItem.m_dropPrefab.name : "");
        m_visEquipment.SetShoulderItem(m_shoulderItem != null && m_shoulderItem.m_dropPrefab ? m_shoulderItem.m_dropPrefab.name : "");
    }

    // Equipped items grant their equip effect; a full set (m_setSize pieces of one m_setName) grants its set effect.
    private void UpdateEquipmentStatusEffects()
    {
        if (m_seman == null)
        {
            return;
        }
        HashSet<StatusEffect> wanted = new HashSet<StatusEffect>();
        Dictionary<string, int> sets = new Dictionary<string, int>();
        foreach (ItemDrop.ItemData item in GetEquippedItems())
        {
            if (item.m_shared.m_equipStatusEffect)
            {
                wanted.Add(item.m_shared.m_equipStatusEffect);
            }
            if (!string.IsNullOrEmpty(item.m_shared.m_setName))
            {
                sets.TryGetValue(item.m_shared.m_setName, out int count);
                sets[item.m_shared.m_setName] = ++count;
                if (item.m_shared.m_setStatusEffect && count >= item.m_shared.m_setSize)
                {
                    wanted.Add(item.m_shared.m_setStatusEffect);
                }
            }
        }
        foreach (StatusEffect se in new List<StatusEffect>(m_equipmentStatusEffects))
        {
            if (!wanted.Contains(se))
            {
                m_seman.RemoveStatusEffect(se.NameHash(), false);
                m_equipmentStatusEffects.Remove(se);
            }
        }
        foreach (StatusEffect se in wanted)
        {
            if (m_equipmentStatusEffects.Add(se))
            {
                m_seman.AddStatusEffect(se, false, 0, 0f);
            }
        }
    }

    // Puts the hand items away (into the hidden slots); true when something was hidden.
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_leftItem == null && m_rightItem == null)
        {
            return false;
        }
        ItemDrop.ItemData left = m_leftItem;
        ItemDrop.ItemData right = m_rightItem;
        if (!onlyRightHand)
        {
            UnequipItem(left, animation);
            m_hiddenLeftItem = left;
        }
        UnequipItem(right, animation);
        m_hiddenRightItem = right;
        return true;
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData left = m_hiddenLeftItem;
        ItemDrop.ItemData right = m_hiddenRightItem;
        if (left == null && right == null)
        {
            return;
        }
        m_hiddenLeftItem = null;
        m_hiddenRightItem = null;
        if (left != null && !onlyRightHand)
        {
            EquipItem(left, animation);
        }
        if (right != null)
        {
            EquipItem(right, animation);
        }
    }

    // Swimming hides the hands' items, as in the game.
    protected void UpdateEquipment(float dt)
    {
        if (IsSwimming() && !IsOnGround())
        {
            HideHandItems(false, true);
        }
        for (int i = 0; i < m_inventory.GetAllItems().Count; i++)
        {
            ItemDrop.ItemData item = m_inventory.GetAllItems()[i];
            if (item.m_equipped && !IsItemEquipped(item))
            {
                item.m_equipped = false;
            }
        }
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0 || !inventory.ContainsItem(item))
        {
            return false;
        }
        if (IsItemEquipped(item))
        {
            UnequipItem(item, true);
        }
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        amount = System.Math.Min(amount, item.m_stack);
        ItemDrop drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        if (drop)
        {
            drop.OnPlayerDrop();
        }
        return true;
    }

    public override bool InAttack()
    {
        return m_currentAttack != null && !m_currentAttack.IsDone();
    }

    /// <summary>
    /// Here only a running attack, death, a missing weapon or attack, or a failing Attack.Start can
    /// stop an attack; the game also refuses one while dodging, staggering, knocked back or unable
    /// to move.
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null)
        {
            return false;
        }
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null)
        {
            return false;
        }
        attack = attack.Clone();
        if (!attack.Start(this, m_body, m_zanim, null, m_visEquipment, weapon, m_currentAttack, m_lastCombatTimer, GetAttackDrawPercentage()))
        {
            return false;
        }
        m_currentAttack = attack;
        m_lastCombatTimer = 0f;
        return true;
    }

    // A raised shield takes the blow: its block power (with skill) is subtracted from the damage.
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData shield = m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : null;
        if (shield == null || !IsBlocking() || !PayBlockStamina())
        {
            return false;
        }
        float power = shield.GetBaseBlockPower() * (1f + GetSkillFactor(Skills.SkillType.Blocking) * 0.5f);
        float total = hit.m_damage.GetTotalBlockableDamage();
        if (total <= 0f)
        {
            return false;
        }
        float left = Mathf.Max(0f, total - power);
        hit.m_damage.Modify(left / total);
        ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        return true;
    }

    protected virtual bool PayBlockStamina()
    {
        return true;
    }

    /// <summary>
    /// Fixed at 1 here, so every attack counts as fully drawn; the game works this out from how
    /// long a bow has been drawn and gives 0 when none is.
    /// </summary>
    public virtual float GetAttackDrawPercentage()
    {
        return 1f;
    }

    /// <summary>
    /// Always false here, so BlockAttack never blocks; in the game a Humanoid reports whether it is
    /// holding block and not attacking, dodging or staggering.
    /// </summary>
    public virtual bool IsBlocking()
    {
        return false;
    }

    public virtual float GetSkillFactor(Skills.SkillType skill)
    {
        return 0f;
    }

    // A creature's attack runs on in the physics step; the player's runs in its Update.
    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!IsPlayer() && !IsDead())
        {
            UpdateAttack(Time.fixedDeltaTime);
        }
    }

    protected void UpdateAttack(float dt)
    {
        m_lastCombatTimer += dt;
        if (m_currentAttack == null)
        {
            return;
        }
        m_currentAttack.Update(dt);
        if (m_currentAttack.IsDone())
        {
            m_currentAttack = null;
        }
    }
}
