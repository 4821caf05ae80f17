// Stand-in for Valheim's Skills component (skill definitions, per-skill level and progress, the
// console's raise and reset cheats) and the ZPackage it saves to. Own code written from the
// plug-in's calls and its Harmony patches on Awake, Load, GetSkillList, IsSkillValid,
// CheatRaiseSkill, CheatResetSkill and GetSkillFactor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Skills : MonoBehaviour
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
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Pickaxes,
        WoodCutting,
        Crossbows,
        Jump,
        Sneak,
        Run,
        Swim,
    }

    public const float MaxSkillLevel = 100f;

    /// <summary>The skills this character can learn.</summary>
    public List<SkillDef> m_skills = new List<SkillDef>();

    private Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Player m_player;

    /// <summary>Each instance gets its own definition list and skill data; every defined skill starts at 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_player = GetComponent<Player>();
        m_skills = new List<SkillDef>(m_skills ?? new List<SkillDef>());
        m_skillData = new Dictionary<SkillType, Skill>();
        foreach (SkillDef def in m_skills)
        {
            GetSkill(def.m_skill);
        }
    }

    /// <summary>Replaces the skill data with the saved data in the package; skills without a definition are skipped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            SkillType type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float accumulator = pkg.ReadSingle();
            Skill skill = GetSkill(type);
            if (skill != null)
            {
                skill.m_level = level;
                skill.m_accumulator = accumulator;
            }
        }
    }

    /// <summary>The learned skills whose type is valid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Skill> GetSkillList()
    {
        List<Skill> skills = new List<Skill>();
        foreach (KeyValuePair<SkillType, Skill> pair in m_skillData)
        {
            if (IsSkillValid(pair.Key))
            {
                skills.Add(pair.Value);
            }
        }

        return skills;
    }

    /// <summary>A skill type the game knows (one of SkillType's named values other than None).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSkillValid(SkillType type) => type != SkillType.None && Enum.IsDefined(typeof(SkillType), type);

    public SkillDef GetSkillDef(SkillType type) => m_skills.Find(def => def != null && def.m_skill == type);

    /// <summary>The skill's data, made on first use when it has a definition.</summary>
    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill))
        {
            return skill;
        }

        SkillDef def = GetSkillDef(skillType);
        if (def == null)
        {
            return null;
        }

        skill = new Skill(def);
        m_skillData.Add(skillType, skill);
        return skill;
    }

    public float GetSkillLevel(SkillType skillType)
    {
        Skill skill = GetSkill(skillType);
        return skill != null ? skill.m_level : 0f;
    }

    /// <summary>The level as a fraction of the maximum (level / 100).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / MaxSkillLevel;

    /// <summary>Adds progress; when a level is reached the player is told.</summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None)
        {
            return;
        }

        Skill skill = GetSkill(skillType);
        if (skill == null || !skill.Raise(factor))
        {
            return;
        }

        if (m_player != null)
        {
            m_player.Message(
                MessageHud.MessageType.TopLeft,
                "$msg_skillup " + GetSkillDisplayName(skillType) + ": " + (int)skill.m_level,
                0,
                skill.m_info.m_icon);
        }
    }

    /// <summary>The console's raise command: a skill by its SkillType name (any case), or "all".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        if (string.Equals(name, "all", StringComparison.OrdinalIgnoreCase))
        {
            foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
            {
                Skill skill = type == SkillType.None ? null : GetSkill(type);
                if (skill != null)
                {
                    skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, MaxSkillLevel);
                    skill.m_accumulator = 0f;
                }
            }

            Terminal.Log("All skills increased by " + value);
            return;
        }

        if (!TryFindSkillType(name, out SkillType skillType) || GetSkill(skillType) == null)
        {
            Terminal.Log("Skill not found " + name);
            return;
        }

        Skill found = GetSkill(skillType);
        found.m_level = Mathf.Clamp(found.m_level + value, 0f, MaxSkillLevel);
        found.m_accumulator = 0f;
        if (showMessage && m_player != null)
        {
            m_player.Message(MessageHud.MessageType.TopLeft, "Skill increased " + GetSkillDisplayName(skillType) + ": " + (int)found.m_level, 0, found.m_info.m_icon);
        }

        Terminal.Log("Skill " + skillType + " = " + found.m_level);
    }

    /// <summary>The console's reset command: a skill by its SkillType name (any case), or "all".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatResetSkill(string name)
    {
        if (string.Equals(name, "all", StringComparison.OrdinalIgnoreCase))
        {
            foreach (Skill skill in m_skillData.Values)
            {
                skill.m_level = 0f;
                skill.m_accumulator = 0f;
            }

            Terminal.Log("All skills reset");
            return;
        }

        if (!TryFindSkillType(name, out SkillType skillType) || GetSkill(skillType) == null)
        {
            Terminal.Log("Skill not found " + name);
            return;
        }

        Skill found = GetSkill(skillType);
        found.m_level = 0f;
        found.m_accumulator = 0f;
        Terminal.Log("Skill " + skillType + " reset");
    }

    /// <summary>A skill's name in the selected language, from the token "$skill_" + the lower-case type name.</summary>
    public static string GetSkillDisplayName(SkillType type)
    {
        string token = "$skill_" + type.ToString().ToLowerInvariant();
        return Localization.instance != null ? Localization.instance.Localize(token) : token;
    }

    private static bool TryFindSkillType(string name, out SkillType skillType)
    {
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
        {
            if (type != SkillType.None && string.Equals(type.ToString(), name, StringComparison.OrdinalIgnoreCase))
            {
                skillType = type;
                return true;
            }
        }

        skillType = SkillType.None;
        return false;
    }

    public partial class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = string.Empty;

        /// <summary>Progress one raise of factor 1 gives.</summary>
        public float m_increseStep = 1f;
    }

    public partial class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        /// <summary>Progress needed for the next level.</summary>
        public float GetNextLevelRequirement() => 5f + m_level * 2f;

        /// <summary>Adds progress; true when it reached a new level.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= MaxSkillLevel || m_info == null)
            {
                return false;
            }

            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < GetNextLevelRequirement())
            {
                return false;
            }

            m_level = Mathf.Min(MaxSkillLevel, m_level + 1f);
            m_accumulator = 0f;
            return true;
        }
    }
}

/// <summary>Stand-in for Valheim's ZPackage: a byte buffer whose values are read back in order.</summary>
public partial class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryReader m_reader;

    public ZPackage()
        : this(Array.Empty<byte>())
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_reader = new BinaryReader(m_stream);
    }

    public int ReadInt() => m_reader.ReadInt32();

    public float ReadSingle() => m_reader.ReadSingle();
}
