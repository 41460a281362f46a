// Stand-in for the game's Skills: a player's skill levels. Raising a skill past a whole level tells
// the player (OnSkillLevelup).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Bows,
        Unarmed,
        Pickaxes,
        WoodCutting,
        Run,
        Jump,
        Swim,
        Sneak,
    }

    public class SkillDef
    {
        public SkillType m_skill;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
    }

    public Player m_player;

    private readonly List<Skill> m_skills = new List<Skill>();

    public Skills(Player player)
    {
        m_player = player;
    }

    public List<Skill> GetSkillList() => m_skills;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillLevel(SkillType skillType) => Find(skillType)?.m_level ?? 0f;

    /// <summary>Raises a skill by <paramref name="levels"/>, up to 100.</summary>
    public void RaiseSkill(SkillType skillType, float levels)
    {
        // The amount is added straight onto the level here. In the game, raising a skill builds
        // progress toward the next whole level, scaled by that skill's learn rate.
        float before = GetSkill(skillType).m_level;
        SetLevel(skillType, before + levels);
        if ((int)GetSkill(skillType).m_level > (int)before) m_player.OnSkillLevelup(skillType, GetSkill(skillType).m_level);
    }

    internal void SetLevel(SkillType skillType, float level) => GetSkill(skillType).m_level = Mathf.Clamp(level, 0f, 100f);

    private Skill GetSkill(SkillType skillType)
    {
        Skill skill = Find(skillType);
        if (skill == null) m_skills.Add(skill = new Skill { m_info = new SkillDef { m_skill = skillType } });
        return skill;
    }

    private Skill Find(SkillType skillType) => m_skills.FirstOrDefault(s => s.m_info.m_skill == skillType);
}
