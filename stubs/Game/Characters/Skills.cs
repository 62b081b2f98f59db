// Stand-in for the game (not the real game): a character's skill levels (Skills).
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Crafting
    }

    public class SkillDef
    {
        public SkillType m_skill;
        // Progress needed per level.
        internal float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        internal float m_accumulator;

        internal Skill(SkillDef info)
        {
            m_info = info;
        }

        // Progress toward the next level, 0 to 1.
        public float GetLevelPercentage()
        {
            if (m_level >= 100f) return 0f;
            return Mathf.Clamp01(m_accumulator / NextLevelRequirement());
        }

        internal float NextLevelRequirement()
        {
            return (m_level + 1f) * m_info.m_increseStep;
        }
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public List<Skill> GetSkillList()
    {
        return new List<Skill>(m_skillData.Values);
    }

    internal float GetSkillLevel(SkillType type)
    {
        return m_skillData.TryGetValue(type, out Skill s) ? s.m_level : 0f;
    }

    // The level as a fraction of the top level (100).
    public float GetSkillFactor(SkillType type)
    {
        return Mathf.Clamp01(GetSkillLevel(type) / 100f);
    }

    internal Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out Skill s))
        {
            s = new Skill(new SkillDef { m_skill = type });
            m_skillData[type] = s;
        }
        return s;
    }

    // Adds progress to a skill; enough progress raises its level by one.
    internal void RaiseSkill(SkillType type, float factor = 1f)
    {
        if (type == SkillType.None) return;
        Skill s = GetSkill(type);
        if (s.m_level >= 100f) return;
        s.m_accumulator += factor;
        if (s.m_accumulator >= s.NextLevelRequirement())
        {
            s.m_accumulator = 0f;
            s.m_level = Mathf.Min(100f, s.m_level + 1f);
        }
    }
}
