// Stand-in for Valheim's creature AI (BaseAI, MonsterAI; the game can't be had here): senses, picks and attacks enemies in plain steps.
using System.Collections.Generic;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_passiveAggresive;

    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_aggravated;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Here any two different factions are enemies unless both are on the player side. Valheim's
    /// BaseAI.IsEnemy also lets some monster factions spare each other; for example, the Boss
    /// faction fights only the player side.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b)
        {
            return false;
        }
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (fa == fb)
        {
            return false;
        }
        bool friendlyA = fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned;
        bool friendlyB = fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned;
        return !(friendlyA && friendlyB);
    }

    public bool CanSenseTarget(Character target)
    {
        return CanSenseTarget(target, m_passiveAggresive);
    }

    public bool CanSenseTarget(Character target, bool passiveAggresive)
    {
        if (!target || !m_character || target.IsDead() || target.InGhostMode())
        {
            return false;
        }
        float distance = Vector3.Distance(target.transform.position, transform.position);
        if (distance > Mathf.Max(m_viewRange, m_hearRange))
        {
            return false;
        }
        // Here anything within m_hearRange is sensed whatever its noise, angle or cover, so with
        // the default 9999 every target in range counts. Valheim hears a target only inside that
        // target's noise range and sees only along a clear line of sight.
        if (distance <= m_hearRange || passiveAggresive && m_aggravated)
        {
            return true;
        }
        Vector3 to = target.GetCenterPoint() - m_character.GetEyePoint();
        return Vector3.Angle(transform.forward, to) <= m_viewAngle / 2f;
    }

    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || !IsEnemy(m_character, c) || !CanSenseTarget(c))
            {
                continue;
            }
            float distance = Vector3.Distance(c.transform.position, transform.position);
            if (distance < bestDistance)
            {
                best = c;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Here the creature walks in a straight line at the point and snaps to face it. Valheim's
    /// BaseAI finds a path around obstacles.
    /// </summary>
    protected void MoveTowards(Vector3 point, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        m_character.SetMoveDir(to.magnitude > 0.5f ? to.normalized : Vector3.zero);
        m_character.SetRun(run);
        m_character.SetWalk(!run);
        if (to.sqrMagnitude > 0.01f)
        {
            transform.rotation = Quaternion.LookRotation(to);
        }
    }

    protected void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
    }
}

public partial class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public float m_attackInterval = 2f;

    private Character m_targetCreature;
    private float m_timeSinceAttacking;
    private float m_updateTargetTimer;

    public void SetTarget(Character attacker)
    {
        if (attacker && !attacker.IsDead() && IsEnemy(m_character, attacker))
        {
            m_targetCreature = attacker;
            m_aggravated = true;
        }
    }

    private void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f && !m_character.IsTamed())
        {
            m_updateTargetTimer = 2f;
            Character enemy = FindEnemy();
            if (enemy)
            {
                m_targetCreature = enemy;
            }
        }
        if (m_targetCreature && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature)))
        {
            m_targetCreature = null;
        }
        canHearTarget = m_targetCreature && CanSenseTarget(m_targetCreature, true);
        canSeeTarget = canHearTarget;
    }

    private bool DoAttack(Character target, bool isFriend)
    {
        Humanoid humanoid = m_character as Humanoid;
        if (!humanoid || isFriend)
        {
            return false;
        }
        if (target)
        {
            Vector3 to = target.transform.position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.LookRotation(to);
            }
        }
        bool started = humanoid.StartAttack(target, false);
        if (started)
        {
            m_timeSinceAttacking = 0f;
        }
        return started;
    }

    private void FixedUpdate()
    {
        m_character = m_character ? m_character : GetComponent<Character>();
        if (!m_character || m_character.IsDead())
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_timeSinceAttacking += dt;
        UpdateTarget(m_character as Humanoid, dt, out bool canHear, out bool canSee);
        if (!m_targetCreature || !canHear && !canSee)
        {
            StopMoving();
            return;
        }
        Humanoid humanoid = m_character as Humanoid;
        ItemDrop.ItemData weapon = humanoid ? humanoid.GetCurrentWeapon() : null;
        float range = weapon != null && weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.m_attackRange : 1.5f;
        if (Vector3.Distance(m_targetCreature.transform.position, transform.position) > range)
        {
            MoveTowards(m_targetCreature.transform.position, true);
            return;
        }
        StopMoving();
        if (m_timeSinceAttacking >= m_attackInterval)
        {
            DoAttack(m_targetCreature, false);
        }
    }
}
