// Stand-in for Valheim's attacks, projectiles, area hits and effect lists (the game can't be had here): real damage through HitData.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class Attack
{
    public enum AttackType
    {
        Horizontal, Vertical, Projectile, None, Area, TriggerProjectile
    }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public float m_reloadStaminaDrain;
    public float m_drawDurationMin;
    public float m_drawStaminaDrain;
    public float m_drawEitrDrain;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackAngle = 90f;
    public float m_maxYAngle = 45f;
    public float m_attackDuration = 0.6f;
    public float m_attackHitTime = 0.3f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileAccuracy = 10f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public bool m_useCharacterFacing = true;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammoItem;
    private float m_time;
    private bool m_triggered;
    private float m_attackDrawPercentage;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        Player player = character as Player;
        if (player)
        {
            if (m_attackStamina > 0f && !player.HaveStamina(m_attackStamina * 0.1f))
            {
                return false;
            }
            if (m_attackEitr > 0f && !player.HaveEitr(m_attackEitr * 0.1f))
            {
                return false;
            }
        }
        if (weapon != null && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType) && !UseAmmo(out m_ammoItem))
        {
            return false;
        }
        if (player)
        {
            player.UseStamina(m_attackStamina);
            player.UseEitr(m_attackEitr);
            if (m_requiresReload)
            {
                player.ResetLoadedWeapon();
            }
        }
        if (zanim && !string.IsNullOrEmpty(m_attackAnimation))
        {
            zanim.SetTrigger(m_attackAnimation);
        }
        m_time = 0f;
        m_triggered = false;
        return true;
    }

    public bool IsDone()
    {
        return m_time >= m_attackDuration;
    }

    public void Update(float dt)
    {
        m_time += dt;
        if (m_triggered || m_time < m_attackHitTime)
        {
            return;
        }
        m_triggered = true;
        if (m_attackProjectile || m_ammoItem != null && m_ammoItem.m_shared.m_attack != null && m_ammoItem.m_shared.m_attack.m_attackProjectile)
        {
            for (int i = 0; i < Mathf.Max(1, m_projectileBursts); i++)
            {
                FireProjectileBurst();
            }
        }
        else
        {
            DoMeleeAttack();
        }
    }

    private bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        string ammoType = m_weapon.m_shared.m_ammoType;
        ItemDrop.ItemData equipped = m_character.GetAmmoItem();
        if (equipped != null && m_character.GetInventory().ContainsItem(equipped) && equipped.m_shared.m_ammoType == ammoType)
        {
            ammoItem = equipped;
        }
        else
        {
            foreach (ItemDrop.ItemData item in m_character.GetInventory().GetAllItems())
            {
                if ((item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                    && item.m_shared.m_ammoType == ammoType)
                {
                    ammoItem = item;
                    break;
                }
            }
        }
        if (ammoItem == null)
        {
            m_character.Message(MessageHud.MessageType.Center, "$msg_outof " + ammoType, 0, null);
            return false;
        }
        m_ammoItem = ammoItem;
        m_character.GetInventory().RemoveItem(ammoItem, 1);
        return true;
    }

    private HitData MakeHit()
    {
        HitData hit = new HitData { m_blockable = true, m_dodgeable = true };
        if (m_weapon != null)
        {
            hit.m_damage = ItemDamage(m_weapon);
            hit.m_skill = m_weapon.m_shared.m_skillType;
            hit.m_pushForce = m_weapon.m_shared.m_attackForce;
            hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
            StatusEffect effect = m_weapon.m_shared.m_attackStatusEffect;
            if (effect && UnityEngine.Random.value < m_weapon.m_shared.m_attackStatusEffectChance)
            {
                hit.m_statusEffectHash = effect.NameHash();
            }
        }
        if (m_ammoItem != null)
        {
            hit.m_damage.Add(ItemDamage(m_ammoItem), 1);
        }
        SEMan seman = m_character.GetSEMan();
        seman?.ModifyAttack(hit.m_skill, ref hit);
        hit.SetAttacker(m_character);
        return hit;
    }

    private static HitData.DamageTypes ItemDamage(ItemDrop.ItemData item)
    {
        HitData.DamageTypes damage = item.m_shared.m_damages;
        damage.Add(item.m_shared.m_damagesPerLevel, System.Math.Max(0, item.m_quality - 1));
        return damage;
    }

    // Hits the nearest creature or destructible thing in front of the attacker within reach, along its look tilted by
    // at most m_maxYAngle.
    private void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        Vector3 origin = t.position + Vector3.up * m_attackHeight;
        Vector3 look = m_character.GetLookDir();
        float tilt = Vector3.Angle(t.forward, look);
        Vector3 dir = tilt > m_maxYAngle ? Vector3.Slerp(t.forward, look, m_maxYAngle / tilt) : look;
        HitData hit = MakeHit();
        hit.m_dir = dir;
        IDestructible target = null;
        float best = m_attackRange + 0.5f;
        // This stub hits at most one target, the nearest one in the arc, while Valheim's melee
        // attack can hit several targets in one swing.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c == m_character || c.IsDead())
            {
                continue;
            }
            Vector3 to = c.GetCenterPoint() - origin;
            float angle = Vector3.Angle(t.forward, new Vector3(to.x, 0f, to.z));
            if (to.magnitude < best && angle <= m_attackAngle / 2f)
            {
                best = to.magnitude;
                target = c;
                hit.m_point = c.GetCenterPoint();
            }
        }
        if (target == null)
        {
            foreach (RaycastHit ray in Physics.RaycastAll(origin, dir, m_attackRange))
            {
                IDestructible d = ray.collider ? ray.collider.GetComponentInParent<IDestructible>() : null;
                if (d != null && !(d is Character c && c == m_character) && ray.distance < best)
                {
                    best = ray.distance;
                    target = d;
                    hit.m_point = ray.point;
                    hit.m_hitCollider = ray.collider;
                }
            }
        }
        if (target == null)
        {
            return;
        }
        target.Damage(hit);
        if (target is Character && m_character is Player player)
        {
            player.RaiseSkill(hit.m_skill, 1f);
        }
    }

    private void FireProjectileBurst()
    {
        GameObject prefab = m_ammoItem != null && m_ammoItem.m_shared.m_attack != null && m_ammoItem.m_shared.m_attack.m_attackProjectile
            ? m_ammoItem.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (!prefab)
        {
            return;
        }
        Transform t = m_character.transform;
        Vector3 dir = m_character is Player && Camera.main ? Camera.main.transform.forward : t.forward;
        Vector3 spawn = t.position + Vector3.up * 1.5f + t.forward * 0.5f;
        float speed = m_projectileVel * Mathf.Max(0.1f, m_attackDrawPercentage);
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, spawn, Quaternion.LookRotation(dir));
            HitData hit = MakeHit();
            hit.m_dir = dir;
            hit.m_ranged = true;
            Projectile projectile = go.GetComponent<Projectile>();
            if (projectile)
            {
                projectile.Setup(m_character, dir * speed, 10f, hit, m_weapon, m_ammoItem);
            }
        }
    }
}

// A flying shot: gravity and drag move it each physics step; it hits what its path crosses, or the water.
public partial class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_gravity;
    public float m_drag;
    public float m_ttl = 4f;
    public bool m_canHitWater;
    public float m_rayRadius;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public GameObject m_spawnOnHit;

    private Vector3 m_vel = Vector3.zero;
    private Character m_owner;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private bool m_didHit;

    /// <summary>
    /// The hitNoise argument is ignored in this stub, while Valheim's projectile keeps it as the
    /// noise its hit makes for nearby creatures.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (hitData != null)
        {
            m_damage.Add(hitData.m_damage, 1);
        }
        if (velocity.sqrMagnitude > 0f)
        {
            transform.rotation = Quaternion.LookRotation(velocity);
        }
    }

    public Vector3 GetVelocity()
    {
        return m_vel;
    }

    private void FixedUpdate()
    {
        if (m_didHit)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        m_vel -= m_vel * Mathf.Clamp01(m_drag * dt);
        Vector3 to = from + m_vel * dt;
        Vector3 step = to - from;
        RaycastHit nearest = default;
        bool found = false;
        foreach (RaycastHit hit in Physics.RaycastAll(from, step.normalized, step.magnitude))
        {
            bool water = hit.collider && hit.collider.gameObject.layer == Physics.WaterLayer;
            if (hit.collider && !hit.collider.isTrigger && (!water || m_canHitWater) && (!m_owner || !hit.collider.transform.IsChildOf(m_owner.transform))
                && (!found || hit.distance < nearest.distance))
            {
                nearest = hit;
                found = true;
            }
        }
        if (found)
        {
            bool water = nearest.collider.gameObject.layer == Physics.WaterLayer;
            OnHit(water ? null : nearest.collider, nearest.point, water, nearest.normal);
            return;
        }
        transform.position = to;
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            Finish();
        }
    }

    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        transform.position = hitPoint;
        IDestructible target = collider ? collider.GetComponentInParent<IDestructible>() : null;
        if (target != null && !(target is Character c && c == m_owner))
        {
            HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData();
            hit.m_damage = m_damage;
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            hit.m_hitCollider = collider;
            hit.m_ranged = true;
            if (m_owner)
            {
                hit.SetAttacker(m_owner);
            }
            target.Damage(hit);
            if (target is Character && m_owner is Player player)
            {
                player.RaiseSkill(hit.m_skill, 1f);
            }
        }
        (water ? m_hitWaterEffects : m_hitEffects)?.Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit)
        {
            UnityEngine.Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        }
        Finish();
    }

    private void Finish()
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}

// An area hit: once it starts, everything living within its radius takes its damage once.
public partial class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public bool m_hitOwner;
    public EffectList m_hitEffects = new EffectList();

    private Character m_owner;
    private readonly List<GameObject> m_hitList = new List<GameObject>();

    /// <summary>
    /// This stub ignores the velocity, hitNoise, item and ammo arguments and only adds the hit's
    /// damage to the area's own.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        if (hitData != null)
        {
            m_damage.Add(hitData.m_damage, 1);
        }
    }

    private void Start()
    {
        // This stub only gathers characters, by the distance of their centre point, and hits them
        // once at Start, while Valheim's Aoe finds colliders in its volume and can also damage
        // structures and other destructibles.
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c && Vector3.Distance(c.GetCenterPoint(), transform.position) <= m_radius)
            {
                OnHit(c.GetComponentInChildren<Collider>(), c.GetCenterPoint());
            }
        }
    }

    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        if (!collider)
        {
            return false;
        }
        GameObject root = collider.attachedRigidbody ? collider.attachedRigidbody.gameObject : collider.gameObject;
        if (m_hitList.Contains(root))
        {
            return false;
        }
        IDestructible target = collider.GetComponentInParent<IDestructible>();
        if (target == null || !m_hitOwner && target is Character c && c == m_owner)
        {
            return false;
        }
        m_hitList.Add(root);
        HitData hit = new HitData();
        hit.m_damage = m_damage;
        hit.m_point = hitPoint;
        hit.m_dir = (hitPoint - transform.position).normalized;
        hit.m_hitCollider = collider;
        if (m_owner)
        {
            hit.SetAttacker(m_owner);
        }
        target.Damage(hit);
        m_hitEffects?.Create(hitPoint, Quaternion.identity);
        return true;
    }
}

[Serializable]
public partial class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect.m_enabled && effect.m_prefab)
            {
                return true;
            }
        }
        return false;
    }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || !effect.m_prefab || variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant)
            {
                continue;
            }
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent)
            {
                go.transform.SetParent(baseParent);
            }
            if (effect.m_scale)
            {
                go.transform.localScale = Vector3.one * scale;
            }
            created.Add(go);
        }
        return created.ToArray();
    }
}
