// Stand-in for Valheim's Skills (the game can't be had here): skill levels that rise with use and drop on death.
using System.Collections.Generic;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Dodge = 108, Ride = 110, All = 999
    }

    public class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;

        public float GetNextLevelRequirement()
        {
            return Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
        }

        public bool Raise(float factor)
        {
            if (m_level >= 100f)
            {
                return false;
            }
            m_accumulator += factor;
            float required = GetNextLevelRequirement();
            if (m_accumulator < required)
            {
                return false;
            }
            m_level = Mathf.Min(m_level + 1f, 100f);
            m_accumulator = 0f;
            return true;
        }
    }

    public float m_DeathLowerFactor = 0.05f;
    public bool m_useSkillCap;

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            skill = new Skill { m_type = skillType };
            m_skillData.Add(skillType, skill);
        }
        return skill;
    }

    /// <summary>
    /// The factor is added as given; the game also scales it by the skill's increase step and by
    /// status effects that raise skills.
    /// </summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None)
        {
            return;
        }
        Skill skill = GetSkill(skillType);
        if (skill.Raise(factor))
        {
            Player player = GetComponent<Player>();
            if (player)
            {
                player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)skill.m_level, 0, null);
            }
        }
    }

    public float GetSkillLevel(SkillType skillType)
    {
        return m_skillData.TryGetValue(skillType, out Skill skill) ? skill.m_level : 0f;
    }

    public float GetSkillFactor(SkillType skillType)
    {
        return Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    }

    public void OnDeath()
    {
        LowerAllSkills(m_DeathLowerFactor);
    }

    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
        Player player = GetComponent<Player>();
        if (player)
        {
            player.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered", 0, null);
        }
    }
}
