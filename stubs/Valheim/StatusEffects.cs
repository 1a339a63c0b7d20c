// Stand-in for Valheim's status effects (SEMan, StatusEffect, SE_Stats, SE_Poison, SE_Burning; the game can't be had here): real timing and stat changes.
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public float m_ttl;
    public float m_cooldown;
    public float m_time;

    protected Character m_character;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            m_nameHash = name.GetStableHashCode();
        }
        return m_nameHash;
    }

    public StatusEffect Clone()
    {
        StatusEffect clone = Instantiate(this);
        clone.name = name;
        clone.m_nameHash = 0;
        return clone;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage))
        {
            character.Message(MessageHud.MessageType.Center, m_startMessage, 0, null);
        }
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public virtual void Stop()
    {
        if (m_character && !string.IsNullOrEmpty(m_stopMessage))
        {
            m_character.Message(MessageHud.MessageType.Center, m_stopMessage, 0, null);
        }
    }

    public virtual string GetTooltipString()
    {
        return m_tooltip;
    }

    public virtual string GetTooltip()
    {
        return GetTooltipString();
    }

    public Sprite GetIcon()
    {
        return m_icon;
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyEitrRegen(ref float eitrRegen)
    {
    }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed)
    {
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void ModifyDamageMods(List<HitData.DamageModPair> mods)
    {
    }

    public virtual void ModifyFallDamage(float baseDamage, ref float damage)
    {
    }

    public virtual float MaxFallSpeed()
    {
        return 0f;
    }
}

public partial class SE_Stats : StatusEffect
{
    public float m_tickInterval;
    public float m_healthPerTick;
    public float m_healthOverTime;
    public float m_staminaRegenMultiplier = 1f;
    public float m_healthRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_armorMultiplier;
    public float m_speedModifier;
    public float m_swimStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_fallDamageModifier;
    public float m_maxMaxFallSpeed;
    public float m_addMaxCarryWeight;
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    private float m_tickTimer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_tickInterval <= 0f || m_healthPerTick == 0f || !m_character)
        {
            return;
        }
        m_tickTimer += dt;
        if (m_tickTimer < m_tickInterval)
        {
            return;
        }
        m_tickTimer = 0f;
        if (m_healthPerTick > 0f)
        {
            m_character.Heal(m_healthPerTick, true);
        }
        else
        {
            HitData hit = new HitData();
            hit.m_damage.m_damage = -m_healthPerTick;
            hit.m_point = m_character.GetTopPoint();
            m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        }
    }

    public override string GetTooltip()
    {
        return m_tooltip;
    }

    public override void ModifyHealthRegen(ref float regenMultiplier)
    {
        regenMultiplier *= m_healthRegenMultiplier;
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        staminaRegen *= m_staminaRegenMultiplier;
    }

    public override void ModifyEitrRegen(ref float eitrRegen)
    {
        eitrRegen *= m_eitrRegenMultiplier;
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        limit += m_addMaxCarryWeight;
    }

    public override void ModifySpeed(float baseSpeed, ref float speed)
    {
        speed += baseSpeed * m_speedModifier;
    }

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (skill == m_modifyAttackSkill || m_modifyAttackSkill == Skills.SkillType.All)
        {
            hitData.m_damage.Modify(m_damageModifier);
        }
    }

    public override void ModifyDamageMods(List<HitData.DamageModPair> mods)
    {
        if (m_mods != null)
        {
            mods.AddRange(m_mods);
        }
    }

    public override void ModifyFallDamage(float baseDamage, ref float damage)
    {
        damage = Mathf.Max(0f, damage + baseDamage * m_fallDamageModifier);
    }

    public override float MaxFallSpeed()
    {
        return m_maxMaxFallSpeed;
    }
}

// Poison: the damage is spread over the effect's time, a tick a second.
public partial class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_baseTTL = 2f;
    public float m_TTLPerDamagePlayer = 2f;
    public float m_TTLPerDamage = 2f;
    public float m_TTLPower = 0.5f;

    private float m_timer;
    private float m_damageLeft;
    private float m_damagePerHit;

    public void AddDamage(float damage)
    {
        if (damage < m_damageLeft)
        {
            return;
        }
        m_damageLeft = damage;
        float perDamage = m_character && m_character.IsPlayer() ? m_TTLPerDamagePlayer : m_TTLPerDamage;
        m_ttl = m_baseTTL + Mathf.Pow(damage * perDamage, m_TTLPower);
        int hits = System.Math.Max(1, (int)(m_ttl / m_damageInterval));
        m_damagePerHit = m_damageLeft / hits;
        m_timer = 0f;
        m_time = 0f;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer > 0f || m_damageLeft <= 0f || !m_character)
        {
            return;
        }
        m_timer = m_damageInterval;
        HitData hit = new HitData();
        hit.m_damage.m_poison = Mathf.Min(m_damagePerHit, m_damageLeft);
        hit.m_point = m_character.GetCenterPoint();
        m_damageLeft -= hit.m_damage.m_poison;
        m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
    }
}

// Burning: the fire damage is dealt over the effect's time, a tick a second.
public partial class SE_Burning : SE_Stats
{
    public float m_damageInterval = 1f;

    private float m_timer;
    private float m_totalDamage;
    private float m_damagePerHit;

    public bool AddFireDamage(float damage)
    {
        m_totalDamage = Mathf.Max(m_totalDamage, damage);
        m_damagePerHit = m_totalDamage / System.Math.Max(1, (int)(m_ttl / m_damageInterval));
        ResetTime();
        return true;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer > 0f || !m_character)
        {
            return;
        }
        m_timer = m_damageInterval;
        HitData hit = new HitData();
        hit.m_damage.m_fire = m_damagePerHit;
        hit.m_point = m_character.GetCenterPoint();
        m_character.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
    }
}

// The character's running status effects, keyed by the stable hash of each effect's name.
public partial class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly List<StatusEffect> m_removeStatusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    /// <summary>
    /// Stored but never read in this stub, so effects live only on this instance; the game's SEMan
    /// uses its view to keep effects in step across the network.
    /// </summary>
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (nameHash == 0 || ObjectDB.instance == null)
        {
            return null;
        }
        StatusEffect template = ObjectDB.instance.GetStatusEffect(nameHash);
        return template ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (!statusEffect || m_character.IsDead())
        {
            return null;
        }
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing)
        {
            if (resetTime)
            {
                existing.ResetTime();
                existing.SetLevel(itemLevel, skillLevel);
            }
            return null;
        }
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        clone.SetLevel(itemLevel, skillLevel);
        if (m_character == Player.m_localPlayer) Debug.Log("SEMan: + " + statusEffect.name);
        return clone;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        return se && RemoveStatusEffect(se.NameHash(), quiet);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            if (m_statusEffects[i].NameHash() == nameHash)
            {
                StatusEffect se = m_statusEffects[i];
                m_statusEffects.RemoveAt(i);
                if (m_character == Player.m_localPlayer) Debug.Log("SEMan: - " + se.name);
                if (!quiet)
                {
                    se.Stop();
                }
                return true;
            }
        }
        return false;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public bool HaveStatusEffect(string name)
    {
        return HaveStatusEffect(name.GetStableHashCode());
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se && se.NameHash() == nameHash)
            {
                return se;
            }
        }
        return null;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    public void Update(float dt)
    {
        m_removeStatusEffects.Clear();
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                m_removeStatusEffects.Add(se);
            }
        }
        foreach (StatusEffect se in m_removeStatusEffects)
        {
            se.Stop();
            m_statusEffects.Remove(se);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyHealthRegen(ref regenMultiplier);
        }
    }

    public void ModifyStaminaRegen(ref float staminaRegen)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyStaminaRegen(ref staminaRegen);
        }
    }

    public void ModifyEitrRegen(ref float eitrRegen)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyEitrRegen(ref eitrRegen);
        }
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyMaxCarryWeight(baseLimit, ref limit);
        }
    }

    public void ModifySpeed(float baseSpeed, ref float speed)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifySpeed(baseSpeed, ref speed);
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyAttack(skill, ref hitData);
        }
    }

    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyFallDamage(baseDamage, ref damage);
        }
    }

    // The lowest fall speed cap of the running effects (a feather cape's), 0 when none caps it.
    public float GetMaxFallSpeed()
    {
        float cap = 0f;
        foreach (StatusEffect se in m_statusEffects)
        {
            float c = se.MaxFallSpeed();
            if (c > 0f && (cap <= 0f || c < cap))
            {
                cap = c;
            }
        }
        return cap;
    }

    public void ApplyDamageModifiers(List<HitData.DamageModPair> mods)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyDamageMods(mods);
        }
    }
}
