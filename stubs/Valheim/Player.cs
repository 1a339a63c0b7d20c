// Stand-in for Valheim's Player (the game can't be had here): vitals, food, knowledge, seats, emotes, input and the local player.
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild, IsKnown, CanAlmostBuild
    }

    public class MinorActionData
    {
        public enum ActionType
        {
            Equip, Unequip, Reload
        }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public string m_progressText = "";
        public float m_time;
        public float m_duration;
        public string m_animation = "";
        public string m_doneAnimation = "";
        public float m_staminaDrain;
        public float m_eitrDrain;
    }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;
    public static readonly List<string> s_FilterCraft = new List<string>();
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_lastPlayerID = 1000L;

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_eiterRegen = 5f;
    public float m_autoPickupRange = 2f;
    public float m_swimStaminaDrainMinSkill = 5f;
    public float m_swimStaminaDrainMaxSkill = 2f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public PieceTable m_buildPieces;

    private long m_playerID;
    private string m_playerName = "";
    private float m_stamina = 50f;
    private float m_maxStamina = 50f;
    private float m_eitr;
    private float m_maxEitr;
    private float m_staminaRegenTimer;
    private float m_healthRegenTimer;
    private float m_guardianPowerCooldown;
    private string m_guardianPower = "";
    private bool m_enableAutoPickup = true;
    private float m_attackDrawTime;
    private ItemDrop.ItemData m_weaponLoaded;
    private List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    private List<Food> m_foods = new List<Food>();
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private string m_emoteState = "";
    private int m_emoteID;
    private bool m_attached;
    private bool m_attachedToShip;
    private string m_attachAnimation = "";
    private Transform m_attachPoint;
    private ShipControlls m_shipControl;
    private Vector3 m_detachOffset = Vector3.zero;
    private GameObject m_hovering;
    private float m_lookPitch;
    private CraftingStation m_currentStation;
    private Skills m_skills;
    private bool m_godMode;
    private bool m_ghostMode;
    private bool m_debugFly;
    private bool m_attackHold;
    private bool m_blocking;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_playerID = ++s_lastPlayerID;
        m_health = m_baseHP;
        m_maxStamina = m_baseStamina;
        m_stamina = m_baseStamina;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players)
        {
            if (player && Vector3.Distance(player.transform.position, point) < range)
            {
                players.Add(player);
            }
        }
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        m_name = name;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public override string GetHoverName()
    {
        return m_playerName;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
        if (this == m_localPlayer)
        {
            MessageHud.instance?.ShowMessage(type, msg, amount, icon);
        }
    }

    protected override void CacheComponents()
    {
        base.CacheComponents();
        m_skills = m_skills ? m_skills : GetComponent<Skills>();
    }

    public Skills GetSkills()
    {
        return m_skills;
    }

    public override float GetSkillFactor(Skills.SkillType skill)
    {
        return m_skills ? m_skills.GetSkillFactor(skill) : 0f;
    }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_skills?.RaiseSkill(skill, value);
    }

    // Stamina and Eitr.
    public float GetStamina()
    {
        return m_stamina;
    }

    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    /// <summary>
    /// flashBar is ignored here and in SetMaxEitr and SetMaxHealth below; in the game it makes the
    /// HUD flash the bar for the local player.
    /// </summary>
    public void SetMaxStamina(float stamina, bool flashBar)
    {
        m_maxStamina = Mathf.Max(0f, stamina);
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
    }

    public void AddStamina(float v)
    {
        m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    }

    public void UseStamina(float v)
    {
        if (v <= 0f || m_godMode)
        {
            return;
        }
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public bool HaveStamina(float amount = 0f)
    {
        return m_stamina > amount;
    }

    public float GetEitr()
    {
        return m_eitr;
    }

    public float GetMaxEitr()
    {
        return m_maxEitr;
    }

    public void SetMaxEitr(float eitr, bool flashBar)
    {
        m_maxEitr = Mathf.Max(0f, eitr);
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    public void AddEitr(float v)
    {
        m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    }

    public void UseEitr(float v)
    {
        if (v > 0f && !m_godMode)
        {
            m_eitr = Mathf.Max(0f, m_eitr - v);
        }
    }

    public bool HaveEitr(float amount = 0f)
    {
        return m_eitr > amount;
    }

    public void SetMaxHealth(float health, bool flashBar)
    {
        SetMaxHealth(health);
    }

    // Food: each eaten item adds its health, stamina and Eitr to the base values while it lasts.
    public bool EatFood(ItemDrop.ItemData item)
    {
        // A food that is already eaten is refused however little time it has left; in the game it
        // can be eaten again once it runs low.
        foreach (Food food in m_foods)
        {
            if (food.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                return false;
            }
        }
        if (m_foods.Count >= 3)
        {
            return false;
        }
        m_foods.Add(new Food
        {
            m_name = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name,
            m_item = item,
            m_time = item.m_shared.m_foodBurnTime,
            m_health = item.m_shared.m_food,
            m_stamina = item.m_shared.m_foodStamina,
            m_eitr = item.m_shared.m_foodEitr
        });
        UpdateFood(0f, true);
        return true;
    }

    /// <summary>
    /// Each food counts at its full health, stamina and Eitr until its time ends; in the game those
    /// values shrink as the food's time runs down.
    /// </summary>
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    private void UpdateFood(float dt, bool forceUpdate)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= dt;
            if (m_foods[i].m_time <= 0f)
            {
                m_foods.RemoveAt(i);
            }
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp, forceUpdate);
        SetMaxStamina(stamina, forceUpdate);
        SetMaxEitr(eitr, forceUpdate);
    }

    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        if (food && !EatFood(item))
        {
            Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name, 0, null);
            return false;
        }
        return base.ConsumeItem(inventory, item, checkWorldLevel);
    }

    public float GetMaxCarryWeight()
    {
        float weight = m_maxCarryWeight;
        m_seman?.ModifyMaxCarryWeight(m_maxCarryWeight, ref weight);
        return weight;
    }

    public override bool IsEncumbered()
    {
        return m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    }

    // Armour: the sum of the equipped items' armour, scaled by status effects.
    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem })
        {
            if (item != null)
            {
                armor += item.GetArmor();
            }
        }
        float multiplier = 1f;
        foreach (StatusEffect effect in m_seman != null ? m_seman.GetStatusEffects() : new List<StatusEffect>())
        {
            if (effect is SE_Stats stats)
            {
                multiplier += stats.m_armorMultiplier;
            }
        }
        return armor * Mathf.Max(0f, multiplier);
    }

    public void DamageArmorDurability(HitData hit)
    {
        ItemDrop.ItemData[] armor = { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem };
        foreach (ItemDrop.ItemData item in armor)
        {
            if (item != null && item.m_shared.m_useDurability)
            {
                item.m_durability = Mathf.Max(0f, item.m_durability - hit.GetTotalDamage() * 0.1f);
            }
        }
    }

    /// <summary>
    /// No tombstone is made and the inventory stays with the player; in the game death drops the
    /// items into a tombstone and asks for a respawn.
    /// </summary>
    protected override void OnDeath()
    {
        base.OnDeath();
        m_foods.Clear();
        AttachStop();
        StopEmote();
        m_skills?.OnDeath();
        Message(MessageHud.MessageType.Center, "$msg_youdied", 0, null);
    }

    public override bool InGodMode()
    {
        return m_godMode;
    }

    public void SetGodMode(bool godMode)
    {
        m_godMode = godMode;
    }

    public override bool InGhostMode()
    {
        return m_ghostMode;
    }

    public void SetGhostMode(bool ghostmode)
    {
        m_ghostMode = ghostmode;
    }

    public override bool IsDebugFlying()
    {
        return m_debugFly;
    }

    public void SetDebugFly(bool fly)
    {
        m_debugFly = fly;
    }

    // Knowledge of items, materials, recipes and stations.
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item == null || m_knownMaterial.Contains(item.m_shared.m_name))
        {
            return;
        }
        m_knownMaterial.Add(item.m_shared.m_name);
        if (this == m_localPlayer)
        {
            MessageHud.instance?.QueueUnlockMsg(item.GetIcon(), "$msg_newitem", item.m_shared.m_name);
        }
    }

    public bool IsMaterialKnown(string materialName)
    {
        return m_knownMaterial.Contains(materialName);
    }

    public bool IsRecipeKnown(string name)
    {
        return m_knownRecipes.Contains(name);
    }

    public void AddKnownRecipe(Recipe recipe)
    {
        if (recipe && recipe.m_item && m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name) && this == m_localPlayer)
        {
            Message(MessageHud.MessageType.TopLeft, "$msg_newrecipe: " + recipe.m_item.m_itemData.m_shared.m_name, 0, recipe.m_item.m_itemData.GetIcon());
        }
    }

    public void AddKnownPiece(Piece piece)
    {
        if (piece)
        {
            m_knownRecipes.Add(piece.m_name);
        }
    }

    // Learns every enabled recipe whose materials are all known, as the game does.
    public void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null)
        {
            return;
        }
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe && recipe.m_enabled && recipe.m_item && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)
                && HaveRequirements(recipe, true, 0))
            {
                AddKnownRecipe(recipe);
            }
        }
        if (m_buildPieces)
        {
            foreach (GameObject go in m_buildPieces.m_pieces)
            {
                Piece piece = go ? go.GetComponent<Piece>() : null;
                if (piece && !m_knownRecipes.Contains(piece.m_name) && HaveRequirements(piece, RequirementMode.IsKnown))
                {
                    AddKnownPiece(piece);
                }
            }
        }
        UpdateAvailablePiecesList();
    }

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces)
        {
            m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, false);
        }
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe == null || recipe.m_resources == null)
        {
            return false;
        }
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (!req.m_resItem)
            {
                continue;
            }
            string material = req.m_resItem.m_itemData.m_shared.m_name;
            if (discover)
            {
                if (req.m_amount > 0 && !m_knownMaterial.Contains(material))
                {
                    return false;
                }
            }
            else if (m_inventory.CountItems(material) < req.GetAmount(qualityLevel) * amount)
            {
                return false;
            }
        }
        return true;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (!piece)
        {
            return false;
        }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (!req.m_resItem)
            {
                continue;
            }
            string material = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown ? !m_knownMaterial.Contains(material) : m_inventory.CountItems(material) < req.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        if (ObjectDB.instance == null)
        {
            return;
        }
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe && recipe.m_enabled && recipe.m_item && m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)
                && (!recipe.m_craftingStation || m_currentStation && recipe.m_craftingStation.m_name == m_currentStation.m_name))
            {
                available.Add(recipe);
            }
        }
    }

    public bool IsPieceAvailable(Piece piece)
    {
        return piece && m_knownRecipes.Contains(piece.m_name);
    }

    // Places a piece in front of the player, as the hammer does, taking its resources.
    public bool TryPlacePiece(Piece piece)
    {
        // The piece always goes two units ahead of the player at the player's rotation; in the
        // game it goes where the placement ghost stands, after the spot is checked.
        if (!piece || !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            return false;
        }
        Vector3 point = transform.position + transform.forward * 2f;
        GameObject placed = Object.Instantiate(piece.gameObject, point, transform.rotation);
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem)
            {
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
            }
        }
        Piece made = placed.GetComponent<Piece>();
        if (made)
        {
            made.SetCreator(m_playerID);
        }
        return true;
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
    }

    public GameObject GetHoverObject()
    {
        return m_hovering;
    }

    // The mouse look: x turns the player, y tilts the look up or down (to almost straight up or down).
    public void SetMouseLook(Vector2 mouseLook)
    {
        transform.rotation = Quaternion.Euler(0f, mouseLook.x, 0f) * transform.rotation;
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
    }

    public override Vector3 GetLookDir()
    {
        return transform.rotation * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;
    }

    // What the player looks at within reach: the nearest collider ahead that belongs to something hoverable.
    private void UpdateHover()
    {
        m_hovering = null;
        Vector3 eye = GetEyePoint();
        Vector3 look = this == m_localPlayer && Camera.main ? Camera.main.transform.forward : transform.forward;
        float best = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(eye, look, 3.5f))
        {
            if (!hit.collider || hit.collider.transform.IsChildOf(transform) || hit.distance >= best)
            {
                continue;
            }
            best = hit.distance;
            Hoverable hoverable = hit.collider.GetComponentInParent<Hoverable>();
            m_hovering = hoverable != null ? ((Component)hoverable).gameObject : null;
        }
    }

    public bool IsTeleportable(bool checkDistance = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.IsTeleportable())
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The move happens at once and distantTeleport is ignored; in the game a teleport waits for
    /// the area at the target to load before the player is placed.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsDead() || !IsTeleportable())
        {
            return false;
        }
        if (m_attached)
        {
            AttachStop();
        }
        transform.position = pos;
        transform.rotation = rot;
        if (m_body)
        {
            m_body.position = pos;
            m_body.linearVelocity = Vector3.zero;
        }
        m_maxAirAltitude = pos.y;
        return true;
    }

    // Guardian power.
    public void SetGuardianPower(string name)
    {
        m_guardianPower = name;
    }

    public bool StartGuardianPower()
    {
        if (string.IsNullOrEmpty(m_guardianPower))
        {
            return false;
        }
        if (m_guardianPowerCooldown > 0f)
        {
            Message(MessageHud.MessageType.Center, "$hud_powernotready", 0, null);
            return false;
        }
        StatusEffect se = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(m_guardianPower.GetStableHashCode()) : null;
        if (!se)
        {
            return false;
        }
        m_seman.AddStatusEffect(se, true, 0, 0f);
        m_guardianPowerCooldown = se.m_cooldown;
        return true;
    }

    // Seats and other attach points.
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached)
        {
            return;
        }
        m_attached = true;
        m_attachedToShip = onShip;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation ?? "";
        m_zanim?.SetBool(m_attachAnimation, true);
        if (hideWeapons)
        {
            HideHandItems(false, true);
        }
        UpdateAttach();
    }

    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint)
        {
            transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        }
        m_zanim?.SetBool(m_attachAnimation, false);
        StopShipControl();
        m_attached = false;
        m_attachedToShip = false;
        m_attachPoint = null;
        m_attachAnimation = "";
    }

    public bool IsAttached()
    {
        return m_attached;
    }

    private void UpdateAttach()
    {
        if (!m_attached)
        {
            return;
        }
        if (!m_attachPoint)
        {
            AttachStop();
            return;
        }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
        if (m_body)
        {
            m_body.linearVelocity = Vector3.zero;
        }
    }

    // Steering: the movement keys go to the ship.
    public void StartShipControl(ShipControlls shipControl)
    {
        m_shipControl = shipControl;
    }

    public void StopShipControl()
    {
        if (m_shipControl)
        {
            m_shipControl.OnUseStop(this);
            m_shipControl = null;
        }
    }

    public Ship GetControlledShip()
    {
        return m_shipControl ? m_shipControl.GetShip() : null;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem)
            {
                int amount = req.GetAmount(qualityLevel) * multiplier;
                if (amount > 0)
                {
                    m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
                }
            }
        }
    }

    public Ship GetStandingOnShip()
    {
        if (m_attached)
        {
            return m_attachedToShip && m_attachPoint ? m_attachPoint.GetComponentInParent<Ship>() : null;
        }
        return m_groundContact && m_lastGroundCollider ? m_lastGroundCollider.GetComponentInParent<Ship>() : null;
    }

    // Emotes.
    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (IsDead() || InAttack() || IsAttached() && !oneshot)
        {
            return false;
        }
        m_emoteID++;
        m_emoteState = emote;
        m_zanim?.SetInt("emoteID", m_emoteID);
        return true;
    }

    public void StopEmote()
    {
        if (m_emoteState == "")
        {
            return;
        }
        m_emoteState = "";
    }

    public bool InEmote()
    {
        return m_emoteState != "";
    }

    // Input: the PlayerController hands each frame's controls over here.
    public bool TakeInput()
    {
        // Fewer windows block input here than in the game, which also checks others such as the
        // map, the store and text input.
        return !IsDead() && (!Chat.instance || !Chat.instance.HasFocus()) && !Console.IsVisible()
            && (!InventoryGui.instance || !InventoryGui.IsVisible()) && !Menu.IsVisible();
    }

    /// <summary>
    /// autoRun is ignored here, and dodge only breaks an attach or an emote; in the game autoRun
    /// toggles running forward and dodge starts a dodge roll.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        Ship ship = GetControlledShip();
        if (ship && !jump)
        {
            ship.ApplyControlls(Quaternion.Inverse(transform.rotation) * movedir);
            movedir = Vector3.zero;
        }
        if ((movedir.magnitude > 0.05f || jump || dodge || attack || secondaryAttack) && IsAttached())
        {
            AttachStop();
        }
        if (movedir.magnitude > 0.05f || jump || attack || dodge)
        {
            StopEmote();
        }
        m_moveDir = movedir;
        m_run = run;
        if (crouch)
        {
            m_crouchToggled = !m_crouchToggled;
        }
        m_blocking = blockHold;
        if ((attack || secondaryAttack || block) && !IsAttached() && !(IsSwimming() && !IsOnGround()))
        {
            ShowHandItems(false, true);
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        bool drawn = weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_drawDurationMin > 0f;
        if (drawn && m_attackHold && !attackHold && m_attackDrawTime > 0f)
        {
            StartAttack(null, false);
        }
        m_attackHold = attackHold;
        if (attack && !drawn && IsWeaponLoaded())
        {
            StartAttack(null, false);
        }
        else if (secondaryAttack)
        {
            StartAttack(null, true);
        }
        // This jump sets the upward speed straight away and uses no stamina; in the game jumping
        // costs stamina.
        if (jump && IsOnGround() && m_body)
        {
            Vector3 v = m_body.linearVelocity;
            m_body.linearVelocity = new Vector3(v.x, m_jumpForce, v.z);
        }
    }

    // Swimming strokes cost stamina, less with a higher swim skill.
    protected override void OnSwimming(float dt)
    {
        if (m_moveDir.magnitude <= 0.1f)
        {
            return;
        }
        float drain = Mathf.Lerp(m_swimStaminaDrainMinSkill, m_swimStaminaDrainMaxSkill, GetSkillFactor(Skills.SkillType.Swim)) * dt;
        foreach (StatusEffect se in m_seman.GetStatusEffects())
        {
            if (se is SE_Stats stats)
            {
                drain += drain * stats.m_swimStaminaUseModifier;
            }
        }
        UseStamina(Mathf.Max(0f, drain));
    }

    // A block costs 10 stamina, changed by status effects; without it the blow goes through.
    protected override bool PayBlockStamina()
    {
        float cost = 10f;
        foreach (StatusEffect se in m_seman.GetStatusEffects())
        {
            if (se is SE_Stats stats)
            {
                cost += 10f * stats.m_blockStaminaUseModifier;
            }
        }
        cost = Mathf.Max(0f, cost);
        if (!HaveStamina(cost))
        {
            return false;
        }
        UseStamina(cost);
        return true;
    }

    public override bool IsBlocking()
    {
        return m_blocking;
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null)
        {
            UseItem(null, item, false);
        }
    }

    // Bows are drawn while the attack is held; a crossbow is reloaded through the action queue.
    private void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null || weapon.m_shared.m_attack == null || weapon.m_shared.m_attack.m_drawDurationMin <= 0f)
        {
            m_attackDrawTime = 0f;
            return;
        }
        if (!m_attackHold || InAttack())
        {
            m_attackDrawTime = m_attackHold ? m_attackDrawTime : 0f;
            return;
        }
        float drain = weapon.m_shared.m_attack.m_drawStaminaDrain * dt;
        if (m_attackDrawTime < weapon.m_shared.m_attack.m_drawDurationMin && HaveStamina(drain))
        {
            UseStamina(drain);
        }
        m_attackDrawTime += dt;
    }

    public override float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        float min = weapon != null && weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.m_drawDurationMin : 0f;
        return min > 0f ? Mathf.Clamp01(m_attackDrawTime / min) : 1f;
    }

    public bool IsWeaponLoaded()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        return weapon == null || weapon.m_shared.m_attack == null || !weapon.m_shared.m_attack.m_requiresReload || m_weaponLoaded == weapon;
    }

    public void ResetLoadedWeapon()
    {
        m_weaponLoaded = null;
    }

    private void SetWeaponLoaded(ItemDrop.ItemData weapon)
    {
        m_weaponLoaded = weapon;
    }

    // A crossbow that has fired is reloaded by itself through the action queue.
    private void UpdateWeaponLoading(ItemDrop.ItemData weapon)
    {
        if (weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_requiresReload && !IsWeaponLoaded() && !InAttack())
        {
            QueueReloadAction(weapon);
        }
    }

    public void QueueReloadAction(ItemDrop.ItemData weapon)
    {
        foreach (MinorActionData action in m_actionQueue)
        {
            if (action.m_type == MinorActionData.ActionType.Reload)
            {
                return;
            }
        }
        m_actionQueue.Add(new MinorActionData
        {
            m_type = MinorActionData.ActionType.Reload,
            m_item = weapon,
            m_duration = weapon.m_shared.m_attack.m_reloadTime,
            m_staminaDrain = weapon.m_shared.m_attack.m_reloadStaminaDrain,
            m_progressText = "$hud_reloading"
        });
    }

    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0)
        {
            return;
        }
        MinorActionData action = m_actionQueue[0];
        if (action.m_staminaDrain > 0f && action.m_duration > 0f)
        {
            UseStamina(action.m_staminaDrain * dt / action.m_duration);
        }
        action.m_time += dt;
        if (action.m_time < action.m_duration)
        {
            return;
        }
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Reload)
        {
            SetWeaponLoaded(action.m_item);
        }
        else if (action.m_type == MinorActionData.ActionType.Equip)
        {
            EquipItem(action.m_item, true);
        }
        else
        {
            UnequipItem(action.m_item, true);
        }
    }

    // Regeneration of health, stamina and Eitr.
    private void UpdateStats(float dt)
    {
        m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina)
        {
            float regen = m_staminaRegen;
            m_seman?.ModifyStaminaRegen(ref regen);
            AddStamina(regen * dt);
        }
        if (m_maxEitr > 0f && m_eitr < m_maxEitr)
        {
            float regen = m_eiterRegen;
            m_seman?.ModifyEitrRegen(ref regen);
            AddEitr(regen * dt);
        }
        m_healthRegenTimer += dt;
        if (m_healthRegenTimer >= 10f)
        {
            m_healthRegenTimer = 0f;
            float regen = 1f;
            foreach (Food food in m_foods)
            {
                regen += food.m_item.m_shared.m_foodRegen;
            }
            m_seman?.ModifyHealthRegen(ref regen);
            Heal(regen, false);
        }
    }

    // The nearest loose item within range is picked up, as the game's auto pickup does.
    private void AutoPickup(float dt)
    {
        // This picks up at most one item per call, and does so at once; in the game every item in
        // range is first drawn toward the player and then picked up when it comes close.
        if (!m_enableAutoPickup || IsTeleporting())
        {
            return;
        }
        foreach (ItemDrop item in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (!item || !item.m_autoPickup || !item.CanPickup() || item.transform.parent != null
                || Vector3.Distance(item.transform.position, transform.position + Vector3.up) > m_autoPickupRange)
            {
                continue;
            }
            if (m_inventory.CanAddItem(item.m_itemData, -1) && item.Interact(this, false, false))
            {
                AddKnownItem(item.m_itemData);
                break;
            }
        }
    }

    protected void Update()
    {
        if (IsDead())
        {
            return;
        }
        float dt = Time.deltaTime;
        UpdateAttach();
        UpdateHover();
        UpdateAttack(dt);
        UpdateWeaponLoading(GetCurrentWeapon());
        UpdateActionQueue(dt);
        UpdateAttackBowDraw(GetCurrentWeapon(), dt);
        UpdateEquipment(dt);
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (IsDead())
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        UpdateFood(dt, false);
        UpdateStats(dt);
        AutoPickup(dt);
    }
}
