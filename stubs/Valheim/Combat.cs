// Stand-in for Valheim's hits and damage (HitData, DamageTypes), Projectile's hit lookup, the
// Attack, Piece and TimedDestruction components, and the game's stable string hash. Own code
// written from the plug-in's calls.
using System;
using UnityEngine;

public partial class HitData
{
    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    /// <summary>Remembers the attacker by its network id.</summary>
    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null)
        {
            return null;
        }

        GameObject instance = ZNetScene.instance.FindInstance(m_attacker);
        return instance != null ? instance.GetComponent<Character>() : null;
    }

    public partial struct DamageTypes
    {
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

        /// <summary>Damage that hurts creatures: everything but chop and pickaxe (which work on trees and rocks).</summary>
        public float GetTotalDamage() =>
            m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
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
    }
}

public partial class Projectile : MonoBehaviour
{
    /// <summary>The object a collider belongs to: its networked object when it has one.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null)
        {
            return null;
        }

        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view != null ? view.gameObject : collider.gameObject;
    }
}

public partial class Attack
{
}

public partial class Piece : MonoBehaviour
{
}

/// <summary>Destroys its object (with the engine's plain Destroy) after m_timeout seconds while enabled.</summary>
public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    private float m_elapsed;

    private void Update()
    {
        m_elapsed += Time.deltaTime;
        if (m_elapsed >= m_timeout)
        {
            enabled = false;
            Destroy(gameObject);
        }
    }
}

public static partial class StringExtensionMethods
{
    /// <summary>A hash of a string that is the same in every run (string.GetHashCode is not).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str ?? string.Empty)
            {
                hash = (hash ^ c) * 16777619;
            }

            return (int)hash;
        }
    }
}
