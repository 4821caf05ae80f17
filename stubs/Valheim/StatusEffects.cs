// Stand-in for Valheim's status effects (StatusEffect, SE_Stats) and a character's status effect
// manager (SEMan). Own code: an added effect is a copy of the template, found again by its name
// hash; each frame every effect is updated and the ones whose time to live ran out are removed.
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_name = string.Empty;
    public string m_category = string.Empty;
    public string m_tooltip = string.Empty;
    public Sprite m_icon;
    public bool m_flashIcon;
    public bool m_cooldownIcon;
    public bool m_hidden;

    /// <summary>Seconds the effect lasts; 0 keeps it until it is removed.</summary>
    public float m_ttl;

    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Stop()
    {
    }

    public void ResetTime()
    {
        m_time = 0f;
    }

    public float GetRemainingTime() => Mathf.Max(0f, m_ttl - m_time);

    /// <summary>The text under the icon: the seconds left of a timed effect.</summary>
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(GetRemainingTime()).ToString() + "s" : string.Empty;

    public virtual string GetTooltipString() => m_tooltip;

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public partial class SE_Stats : StatusEffect
{
    /// <summary>Added to the character's speed factor while the effect lasts (-0.5 halves it).</summary>
    public float m_speedModifier;

    public virtual void ModifySpeed(float baseSpeed, ref float speed)
    {
        speed += baseSpeed * m_speedModifier;
    }
}

public partial class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    /// <summary>
    /// Adds a copy of the effect, or returns the one already there with the same name (its time
    /// restarted when resetTime is set).
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = 0)
    {
        if (statusEffect == null)
        {
            return null;
        }

        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }

            return existing;
        }

        StatusEffect added = statusEffect.Clone();
        added.Setup(m_character);
        m_statusEffects.Add(added);
        return added;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect == null)
        {
            return false;
        }

        effect.Stop();
        m_statusEffects.Remove(effect);
        return true;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(effect => effect.NameHash() == nameHash);

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                effect.Stop();
                m_statusEffects.Remove(effect);
            }
        }
    }

    public void ModifySpeed(float baseSpeed, ref float speed)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect is SE_Stats stats)
            {
                stats.ModifySpeed(baseSpeed, ref speed);
            }
        }
    }
}
