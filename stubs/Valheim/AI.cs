// Stand-in for Valheim's creature AI (BaseAI, MonsterAI) and taming (Tameable). Own code: a
// creature keeps a target while it is an enemy, otherwise picks the nearest enemy in view, walks
// to it and hits it through Character.Damage at a fixed interval; tamed creatures follow their
// follow target when they have nothing to fight.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    /// <summary>How far a creature notices enemies on its own.</summary>
    public float m_viewRange = 10f;

    protected Character m_character;
    protected ZNetView m_nview;
    protected Character m_targetCreature;
    protected Piece m_targetStatic;
    protected bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Players and tamed creatures stand on one side, every other creature on the other; two
    /// characters are enemies when they stand on different sides.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }

        return IsOnPlayersSide(a) != IsOnPlayersSide(b);
    }

    private static bool IsOnPlayersSide(Character character) =>
        character.GetFaction() == Character.Faction.Players || character.IsTamed();

    public Character GetTargetCreature() => m_targetCreature != null ? m_targetCreature : null;

    public void StopMoving()
    {
        if (m_character != null)
        {
            m_character.SetMoveDir(Vector3.zero);
            m_character.SetRun(false);
        }
    }

    protected void MoveTowards(Vector3 point, bool run)
    {
        Vector3 direction = Vector3.ProjectOnPlane(point - transform.position, Vector3.up);
        if (direction.sqrMagnitude <= 0.0001f)
        {
            StopMoving();
            return;
        }

        direction.Normalize();
        transform.rotation = Quaternion.LookRotation(direction);
        m_character.SetMoveDir(direction);
        m_character.SetRun(run);
    }

    protected Character FindClosestEnemy(float range)
    {
        Character best = null;
        float bestDistance = range * range;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == m_character || other.IsDead() || !IsEnemy(m_character, other))
            {
                continue;
            }

            float distance = (other.transform.position - transform.position).sqrMagnitude;
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = other;
            }
        }

        return best;
    }
}

public partial class MonsterAI : BaseAI
{
    public float m_attackRange = 2.5f;
    public float m_attackInterval = 2f;
    public float m_attackDamage = 10f;

    /// <summary>How close a follower stays to what it follows.</summary>
    public float m_followDistance = 3f;

    private GameObject m_follow;
    private float m_attackTimer;

    public void SetTarget(Character attacker)
    {
        m_targetCreature = attacker;
        if (attacker != null)
        {
            m_targetStatic = null;
            m_alerted = true;
        }
    }

    public void MakeTame()
    {
        if (m_character != null)
        {
            m_character.SetTamed(true);
        }
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public GameObject GetFollowTarget() => m_follow != null ? m_follow : null;

    private void Update()
    {
        if (m_character == null || m_character.IsDead())
        {
            return;
        }

        m_attackTimer -= Time.deltaTime;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature)))
        {
            m_targetCreature = null;
        }

        if (m_targetCreature == null)
        {
            m_targetCreature = FindClosestEnemy(m_viewRange);
            m_alerted = m_targetCreature != null;
        }

        if (m_targetCreature != null)
        {
            UpdateAttack(m_targetCreature);
            return;
        }

        GameObject follow = GetFollowTarget();
        if (follow != null && (follow.transform.position - transform.position).magnitude > m_followDistance)
        {
            MoveTowards(follow.transform.position, true);
        }
        else
        {
            StopMoving();
        }
    }

    private void UpdateAttack(Character target)
    {
        float distance = (target.transform.position - transform.position).magnitude;
        if (distance > m_attackRange)
        {
            MoveTowards(target.transform.position, true);
            return;
        }

        StopMoving();
        if (m_attackTimer > 0f || m_character.IsStaggering())
        {
            return;
        }

        // The hit is built and applied at once with fixed slash damage, unlike Valheim, where a
        // monster starts an attack with one of its equipped attack items and the attack's
        // animation lands the hit.
        m_attackTimer = m_attackInterval;
        HitData hit = new HitData();
        hit.m_damage.m_slash = m_attackDamage;
        hit.m_point = target.GetCenterPoint();
        hit.m_dir = (target.GetCenterPoint() - m_character.GetCenterPoint()).normalized;
        hit.m_blockable = true;
        hit.m_dodgeable = true;
        hit.SetAttacker(m_character);
        target.Damage(hit);
    }
}

public partial class Tameable : MonoBehaviour
{
    /// <summary>
    /// This stub reads no field here except m_startsTamed; in Valheim a creature becomes tame over
    /// time while it is fed, and commandable tames can be told to follow a player.
    /// </summary>
    public bool m_commandable;
    public bool m_startsTamed;
    public float m_fedDuration = 30f;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;

    private Character m_character;
    private MonsterAI m_monsterAI;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_startsTamed)
        {
            Tame();
        }
    }

    public void Tame()
    {
        if (m_character == null)
        {
            return;
        }

        m_character.SetTamed(true);
        if (m_monsterAI != null)
        {
            m_monsterAI.MakeTame();
        }
    }
}
