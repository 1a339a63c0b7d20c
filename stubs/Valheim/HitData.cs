// Stand-in for Valheim's HitData (the game can't be had here): a hit's damage, source and direction, with real sums, armour and serialisation.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128,
        Poison = 256, Spirit = 512, Damage = 1024,
        Physical = Blunt | Slash | Pierce | Chop | Pickaxe,
        Elemental = Fire | Frost | Lightning
    }

    public enum DamageModifier
    {
        Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
    }

    [Serializable]
    public partial struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public DamageTypes Clone()
        {
            return this;
        }

        public float GetTotalPhysicalDamage()
        {
            return m_blunt + m_slash + m_pierce;
        }

        public float GetTotalElementalDamage()
        {
            return m_fire + m_frost + m_lightning;
        }

        public float GetTotalDamage()
        {
            return m_damage + GetTotalPhysicalDamage() + GetTotalElementalDamage() + m_poison + m_spirit;
        }

        public float GetTotalBlockableDamage()
        {
            return GetTotalPhysicalDamage() + GetTotalElementalDamage() + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        // Armour takes its value off each blow; against a blow under twice the armour it scales quadratically.
        public static float ApplyArmor(float damage, float armor)
        {
            if (damage <= 0f || armor <= 0f)
            {
                return Math.Max(0f, damage);
            }
            return armor < damage / 2f ? damage - armor : damage * damage / (4f * armor);
        }

        public void ApplyArmor(float armor)
        {
            if (armor <= 0f)
            {
                return;
            }
            float total = GetTotalPhysicalDamage() + GetTotalElementalDamage();
            if (total <= 0f)
            {
                return;
            }
            float factor = ApplyArmor(total, armor) / total;
            m_blunt *= factor;
            m_slash *= factor;
            m_pierce *= factor;
            m_fire *= factor;
            m_frost *= factor;
            m_lightning *= factor;
        }

        public void ApplyModifiers(List<DamageModPair> mods)
        {
            if (mods == null)
            {
                return;
            }
            foreach (DamageModPair pair in mods)
            {
                float f = Factor(pair.m_modifier);
                if ((pair.m_type & DamageType.Blunt) != 0) m_blunt *= f;
                if ((pair.m_type & DamageType.Slash) != 0) m_slash *= f;
                if ((pair.m_type & DamageType.Pierce) != 0) m_pierce *= f;
                if ((pair.m_type & DamageType.Chop) != 0) m_chop *= f;
                if ((pair.m_type & DamageType.Pickaxe) != 0) m_pickaxe *= f;
                if ((pair.m_type & DamageType.Fire) != 0) m_fire *= f;
                if ((pair.m_type & DamageType.Frost) != 0) m_frost *= f;
                if ((pair.m_type & DamageType.Lightning) != 0) m_lightning *= f;
                if ((pair.m_type & DamageType.Poison) != 0) m_poison *= f;
                if ((pair.m_type & DamageType.Spirit) != 0) m_spirit *= f;
            }
        }

        public static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune: return 0f;
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }

        internal void Write(ZPackage pkg)
        {
            pkg.Write(m_damage);
            pkg.Write(m_blunt);
            pkg.Write(m_slash);
            pkg.Write(m_pierce);
            pkg.Write(m_chop);
            pkg.Write(m_pickaxe);
            pkg.Write(m_fire);
            pkg.Write(m_frost);
            pkg.Write(m_lightning);
            pkg.Write(m_poison);
            pkg.Write(m_spirit);
        }

        internal void Read(ZPackage pkg)
        {
            m_damage = pkg.ReadSingle();
            m_blunt = pkg.ReadSingle();
            m_slash = pkg.ReadSingle();
            m_pierce = pkg.ReadSingle();
            m_chop = pkg.ReadSingle();
            m_pickaxe = pkg.ReadSingle();
            m_fire = pkg.ReadSingle();
            m_frost = pkg.ReadSingle();
            m_lightning = pkg.ReadSingle();
            m_poison = pkg.ReadSingle();
            m_spirit = pkg.ReadSingle();
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public Collider m_hitCollider;
    private Character m_attackerCharacter;

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public float GetTotalBlockableDamage()
    {
        return m_damage.GetTotalBlockableDamage();
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    public void ApplyArmor(float armor)
    {
        m_damage.ApplyArmor(armor);
    }

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter)
        {
            return m_attackerCharacter;
        }
        if (m_attacker.IsNone())
        {
            return null;
        }
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c && c.GetZDOID() == m_attacker)
            {
                m_attackerCharacter = c;
                return c;
            }
        }
        return null;
    }

    public void Serialize(ref ZPackage pkg)
    {
        m_damage.Write(pkg);
        pkg.Write((int)m_toolTier);
        pkg.Write(m_pushForce);
        pkg.Write(m_backstabBonus);
        pkg.Write(m_staggerMultiplier);
        pkg.Write(m_dodgeable);
        pkg.Write(m_blockable);
        pkg.Write(m_ranged);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_statusEffectHash);
        pkg.Write(m_attacker);
        pkg.Write((int)m_skill);
        pkg.Write(m_skillRaiseAmount);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.Read(pkg);
        m_toolTier = (short)pkg.ReadInt();
        m_pushForce = pkg.ReadSingle();
        m_backstabBonus = pkg.ReadSingle();
        m_staggerMultiplier = pkg.ReadSingle();
        m_dodgeable = pkg.ReadBool();
        m_blockable = pkg.ReadBool();
        m_ranged = pkg.ReadBool();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_statusEffectHash = pkg.ReadInt();
        m_attacker = pkg.ReadZDOID();
        m_skill = (Skills.SkillType)pkg.ReadInt();
        m_skillRaiseAmount = pkg.ReadSingle();
        m_attackerCharacter = null;
    }
}
