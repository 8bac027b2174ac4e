// Stand-in for the game's Skills, a player's skill levels (only the members the plugins use).
using System.Collections.Generic;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Cooking = 105,
        Farming = 106,
        Crafting = 107,
        Ride = 110,
        All = 999
    }

    public partial class SkillDef
    {
        public SkillType m_skill;
        public float m_increseStep = 1f;
    }

    // One skill: its level (0..100) and the progress towards the next level.
    public partial class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        // Each level needs one point more than the level it comes from; returns true on a level-up.
        public bool Raise(float factor)
        {
            if (m_level >= 100f)
            {
                return false;
            }
            m_accumulator += m_info.m_increseStep * factor;
            float need = GetNextLevelRequirement();
            if (m_accumulator < need)
            {
                return false;
            }
            m_accumulator -= need;
            m_level = Mathf.Min(m_level + 1f, 100f);
            return true;
        }

        /// <summary>
        /// This stub needs the floored level plus one point per level, so the cost grows linearly;
        /// the game's requirement grows faster than linear, as a power of the next level.
        /// </summary>
        public float GetNextLevelRequirement()
        {
            return (float)System.Math.Floor(m_level) + 1f;
        }
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Player m_player;

    private void Awake()
    {
        m_player = GetComponent<Player>();
    }

    public List<Skill> GetSkillList()
    {
        return new List<Skill>(m_skillData.Values);
    }

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            skill = new Skill(new SkillDef { m_skill = skillType });
            m_skillData[skillType] = skill;
        }
        return skill;
    }

    // The learned level plus what the status effects add.
    public float GetSkillLevel(SkillType skillType)
    {
        float level = m_skillData.TryGetValue(skillType, out Skill skill) ? skill.m_level : 0f;
        if (m_player != null && m_player.GetSEMan() != null)
        {
            m_player.GetSEMan().ModifySkillLevel(skillType, ref level);
        }
        return level;
    }

    public float GetSkillFactor(SkillType skillType)
    {
        return Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None)
        {
            return;
        }
        Skill skill = GetSkill(skillType);
        if (skill.Raise(factor) && m_player != null)
        {
            m_player.OnSkillLevelup(skillType, skill.m_level);
        }
    }
}
