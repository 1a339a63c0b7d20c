// Stand-in for Valheim's Character (the game can't be had here): health, damage, death and plain motion of every creature.
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_swimSpeed = 2f;
    public float m_swimDepth = 1.4f;
    public float m_jumpForce = 8f;
    public float m_acceleration = 1f;
    public float m_airControl = 0.1f;
    public Transform m_eye;
    public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();

    protected Rigidbody m_body;
    protected Animator m_animator;
    protected ZSyncAnimation m_zanim;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected float m_maxAirAltitude = -10000f;
    protected bool m_groundContact;
    protected Collider m_lastGroundCollider;
    private Rigidbody m_lastAttachBody;
    private Vector3 m_lastAttachPos;
    protected Vector3 m_moveDir = Vector3.zero;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_walk;
    protected bool m_crouchToggled;
    protected bool m_dead;
    private float m_currentHealth = -1f;
    private float m_maxHealth = -1f;

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    protected virtual void Awake()
    {
        s_characters.Add(this);
        CacheComponents();
        m_seman = new SEMan(this, m_nview);
    }

    // Components added after this one are picked up at Start.
    protected virtual void Start()
    {
        CacheComponents();
    }

    protected virtual void CacheComponents()
    {
        m_body = m_body ? m_body : GetComponent<Rigidbody>();
        m_animator = m_animator ? m_animator : GetComponentInChildren<Animator>();
        m_zanim = m_zanim ? m_zanim : GetComponent<ZSyncAnimation>();
        m_nview = m_nview ? m_nview : GetComponent<ZNetView>();
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public ZDOID GetZDOID()
    {
        ZDO zdo = m_nview ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.m_uid : ZDOID.None;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public virtual bool IsTamed()
    {
        return false;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public virtual string GetHoverName()
    {
        return m_name;
    }

    public virtual string GetHoverText()
    {
        return m_name;
    }

    public DestructibleType GetDestructibleType()
    {
        return DestructibleType.Character;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public Vector3 GetCenterPoint()
    {
        // The centre is fixed one metre above the feet in this stub, while Valheim takes the
        // centre of the character's collider bounds, so small and tall creatures are aimed at here
        // at the same height.
        return transform.position + Vector3.up;
    }

    public Vector3 GetEyePoint()
    {
        return m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;
    }

    // Where it looks: along its heading; a player's mouse look tilts it.
    public virtual Vector3 GetLookDir()
    {
        return transform.forward;
    }

    public float GetHealth()
    {
        // Health is held only in this field on the component in this stub, while Valheim keeps it
        // in the character's network data, so nothing here shares it with other clients.
        if (m_currentHealth < 0f)
        {
            m_currentHealth = GetMaxHealth();
        }
        return m_currentHealth;
    }

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_currentHealth <= 0f && !m_dead)
        {
            OnDeath();
        }
    }

    public float GetMaxHealth()
    {
        return m_maxHealth < 0f ? m_health : m_maxHealth;
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_currentHealth > health)
        {
            m_currentHealth = health;
        }
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead())
        {
            return;
        }
        float before = GetHealth();
        m_currentHealth = Mathf.Min(before + hp, GetMaxHealth());
        if (showText && m_currentHealth > before && DamageText.instance)
        {
            DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), m_currentHealth - before, IsPlayer());
        }
    }

    public Vector3 GetTopPoint()
    {
        // The top point is a fixed two metres above the feet in this stub, while Valheim derives
        // it from the collider's height.
        return transform.position + Vector3.up * 2f;
    }

    public virtual bool IsDead()
    {
        return m_dead;
    }

    public void Damage(HitData hit)
    {
        if (hit == null || IsDead())
        {
            return;
        }
        // This stub applies the hit at once with sender 0, while Valheim routes the hit through
        // its network view as an RPC to the character's owner.
        RPC_Damage(0L, hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || IsTeleporting() || InGodMode() || InGhostMode())
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (hit.m_blockable && BlockAttack(hit, attacker))
        {
            return;
        }
        hit.m_damage.ApplyModifiers(GetDamageModifiers());
        hit.ApplyArmor(GetBodyArmor());
        (this as Player)?.DamageArmorDurability(hit);
        if (hit.m_statusEffectHash != 0 && m_seman != null)
        {
            m_seman.AddStatusEffect(hit.m_statusEffectHash, true, 0, 0f);
        }
        AddPoison(hit);
        AddFireDamage(hit);
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
        MonsterAI ai = GetComponent<MonsterAI>();
        if (ai && attacker)
        {
            ai.SetTarget(attacker);
        }
    }

    // Poison is not dealt at once: it becomes the "Poison" effect, which spreads it over time.
    private void AddPoison(HitData hit)
    {
        if (hit.m_damage.m_poison <= 0f || m_seman == null || ObjectDB.instance == null)
        {
            return;
        }
        int hash = "Poison".GetStableHashCode();
        SE_Poison poison = m_seman.GetStatusEffect(hash) as SE_Poison;
        if (!poison && ObjectDB.instance.GetStatusEffect(hash) is SE_Poison)
        {
            m_seman.AddStatusEffect(hash, false, 0, 0f);
            poison = m_seman.GetStatusEffect(hash) as SE_Poison;
        }
        if (poison)
        {
            poison.AddDamage(hit.m_damage.m_poison);
            hit.m_damage.m_poison = 0f;
        }
    }

    // Fire burns on: it becomes the "Burning" effect, which deals it over the effect's time.
    private void AddFireDamage(HitData hit)
    {
        int hash = "Burning".GetStableHashCode();
        if (hit.m_damage.m_fire <= 0f || m_seman == null || ObjectDB.instance == null || !(ObjectDB.instance.GetStatusEffect(hash) is SE_Burning))
        {
            return;
        }
        m_seman.AddStatusEffect(hash, false, 0, 0f);
        if (m_seman.GetStatusEffect(hash) is SE_Burning burning)
        {
            burning.AddFireDamage(hit.m_damage.m_fire);
            hit.m_damage.m_fire = 0f;
        }
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead())
        {
            return;
        }
        float total = hit.GetTotalDamage();
        if (showDamageText && DamageText.instance)
        {
            DamageText.TextType type = mod == HitData.DamageModifier.Immune ? DamageText.TextType.Immune : DamageText.TextType.Normal;
            DamageText.instance.ShowText(type, hit.m_point, total, IsPlayer());
        }
        if (total <= 0f)
        {
            return;
        }
        SetHealth(GetHealth() - total);
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
    }

    public virtual bool BlockAttack(HitData hit, Character attacker)
    {
        return false;
    }

    public virtual float GetBodyArmor()
    {
        return 0f;
    }

    public virtual List<HitData.DamageModPair> GetDamageModifiers()
    {
        List<HitData.DamageModPair> mods = new List<HitData.DamageModPair>(m_damageModifiers);
        m_seman?.ApplyDamageModifiers(mods);
        return mods;
    }

    public float GetWaterLevel()
    {
        WaterVolume volume = null;
        return Floating.GetWaterLevel(transform.position, ref volume);
    }

    public bool InWater()
    {
        return transform.position.y < GetWaterLevel();
    }

    public bool IsSwimming()
    {
        return !m_groundContact && GetWaterLevel() - transform.position.y > m_swimDepth - 0.2f;
    }

    public bool IsOnGround()
    {
        return m_groundContact;
    }

    public bool IsFlying()
    {
        // This always gives false in this stub, while Valheim reports flying creatures as flying.
        return false;
    }

    public virtual bool IsDebugFlying()
    {
        return false;
    }

    public virtual bool IsTeleporting()
    {
        return false;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public virtual bool IsEncumbered()
    {
        return false;
    }

    public virtual bool InGodMode()
    {
        return false;
    }

    public virtual bool InGhostMode()
    {
        return false;
    }

    public bool InInterior()
    {
        return transform.position.y > 3000f;
    }

    public virtual bool IsSleeping()
    {
        return false;
    }

    public bool IsCrouching()
    {
        return m_crouchToggled;
    }

    public Vector3 GetVelocity()
    {
        return m_body ? m_body.linearVelocity : Vector3.zero;
    }

    public Vector3 GetMoveDir()
    {
        return m_moveDir;
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public void SetWalk(bool walk)
    {
        m_walk = walk;
    }

    public void Stagger(Vector3 forceDirection)
    {
        // This stub ignores the force direction and only fires the animation trigger, while
        // Valheim sends the stagger as an RPC with the direction.
        m_zanim?.SetTrigger("stagger");
    }

    protected virtual void FixedUpdate()
    {
        if (IsDead())
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_seman?.Update(dt);
        // A ship's deck carries who stood on it by its actual movement: what it moved since the last step beyond the speed he
        // took from it (set or pushed there) moves him too. The serpent's kinematic skin is left out: the mod carries its riders.
        if (m_lastAttachBody && !m_lastAttachBody.isKinematic)
        {
            transform.position += m_lastAttachBody.position - m_lastAttachPos;
        }
        UpdateGroundContact(dt);
        UpdateMotion(dt);
    }

    // Lands from the highest point of the fall; a drop over 4 m hurts, 100 damage at 20 m.
    private void UpdateGroundContact(float dt)
    {
        Vector3 p = transform.position;
        float ground = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(p) : float.MinValue;
        bool contact = p.y <= ground + 0.1f;
        m_lastGroundCollider = null;
        foreach (RaycastHit hit in Physics.RaycastAll(p + Vector3.up * 0.5f, Vector3.down, 0.65f))
        {
            if (hit.collider && !hit.collider.isTrigger && hit.collider.gameObject.layer != Physics.WaterLayer && !hit.collider.transform.IsChildOf(transform))
            {
                contact = true;
                m_lastGroundCollider = hit.collider;
                break;
            }
        }
        if (!contact)
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, transform.position.y);
        }
        else if (!m_groundContact && m_maxAirAltitude > -10000f)
        {
            float fall = m_maxAirAltitude - transform.position.y;
            m_maxAirAltitude = -10000f;
            if (fall > 4f && !InWater() && !IsDebugFlying())
            {
                HitData hit = new HitData();
                float damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
                m_seman?.ModifyFallDamage(damage, ref damage);
                hit.m_damage.m_damage = damage;
                hit.m_point = transform.position;
                hit.m_dir = Vector3.up;
                Damage(hit);
            }
        }
        if (contact || IsSwimming())
        {
            m_maxAirAltitude = contact ? -10000f : transform.position.y;
        }
        float maxFall = m_seman != null ? m_seman.GetMaxFallSpeed() : 0f;
        if (!contact && maxFall > 0f && m_body && m_body.linearVelocity.y < -maxFall)
        {
            Vector3 v = m_body.linearVelocity;
            m_body.linearVelocity = new Vector3(v.x, -maxFall, v.z);
            m_maxAirAltitude = transform.position.y;
        }
        m_groundContact = contact;
    }

    private void UpdateMotion(float dt)
    {
        if (IsSwimming())
        {
            UpdateSwimming(dt);
        }
        else
        {
            UpdateWalking(dt);
        }
    }

    // A swimmer floats with the head out: the body is held at the swim depth below the surface.
    private void UpdateSwimming(float dt)
    {
        ApplyMove(m_swimSpeed);
        if (m_body)
        {
            m_body.useGravity = false;
            Vector3 v = m_body.linearVelocity;
            float target = GetWaterLevel() - m_swimDepth;
            m_body.linearVelocity = new Vector3(v.x, Mathf.Clamp((target - transform.position.y) * 2f, -3f, 3f), v.z);
        }
        m_zanim?.SetBool("inWater", true);
        m_seman?.AddStatusEffect("Wet".GetStableHashCode(), true, 0, 0f);
        OnSwimming(dt);
    }

    protected virtual void OnSwimming(float dt)
    {
    }

    private void UpdateWalking(float dt)
    {
        float speed = m_crouchToggled ? m_crouchSpeed : m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
        m_seman?.ModifySpeed(speed, ref speed);
        ApplyMove(speed, !m_groundContact);
        if (m_body)
        {
            m_body.useGravity = true;
        }
        m_zanim?.SetBool("inWater", false);
    }

    // The keys set the speed on the ground and in water, on a moving deck on top of its speed; in the air they only steer by
    // the air control share, and without a key the speed is kept.
    private void ApplyMove(float speed, bool inAir = false)
    {
        if (!m_body)
        {
            return;
        }
        Vector3 v = m_body.linearVelocity;
        Vector3 move = m_moveDir * speed;
        Rigidbody deck = m_groundContact && m_lastGroundCollider ? m_lastGroundCollider.attachedRigidbody : null;
        if (deck)
        {
            move += deck.linearVelocity;
        }
        m_lastAttachBody = deck;
        m_lastAttachPos = deck ? deck.position + deck.linearVelocity * Time.fixedDeltaTime : Vector3.zero;
        Vector3 change = new Vector3(move.x - v.x, 0f, move.z - v.z);
        if (inAir)
        {
            change = m_moveDir.magnitude > 0.1f ? change * m_airControl : Vector3.zero;
        }
        m_body.linearVelocity = v + change;
    }
}
