// Stand-in for the game (Valheim's assembly): BaseAI and MonsterAI (alert state, targeting, chasing and striking players)
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_hearRange = 9999f;
    public float m_randomMoveRange = 4f;

    protected Character m_character;
    protected ZNetView m_nview;
    private bool m_huntPlayer;

    // The spawn point is recorded once in the ZDO, where leashes read it.
    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && !m_nview.GetZDO().GetVec3(ZDOVars.s_spawnPoint, out _))
        {
            m_nview.GetZDO().Set(ZDOVars.s_spawnPoint, transform.position);
        }
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.deltaTime);
    }

    protected virtual void UpdateAI(float dt)
    {
    }

    public bool IsAlerted() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("alert");

    public void Alert()
    {
        SetAlerted(true);
    }

    protected virtual void SetAlerted(bool alert)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("alert", alert);
    }

    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
    }

    public bool HuntPlayer() => m_huntPlayer;

    /// <summary>
    /// Sensing here is distance alone; the game also weighs view angle and line of sight.
    /// </summary>
    public bool CanSenseTarget(Character target)
    {
        if (target == null) return false;
        float distance = Vector3.Distance(transform.position, target.transform.position);
        return distance <= m_viewRange || distance <= m_hearRange;
    }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_fleeIfNotAlerted;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_enableHuntPlayer;
    public float m_maxChaseDistance;
    public float m_attackRange = 2f;
    public float m_attackInterval = 1.5f;
    public float m_attackDamage = 10f;

    private Character m_targetCreature;
    private Component m_targetStatic;
    private float m_updateTargetTimer;
    private float m_attackTimer;

    // Chase the target at run speed and strike it whenever in reach and the swing is ready; with no
    // target, walk back to within the random-move range of the spawn point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void UpdateAI(float dt)
    {
        m_updateTargetTimer -= dt;
        m_attackTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 1f;
            UpdateTarget();
        }
        Character target = m_targetCreature;
        if (target == null || target.IsDead() || (target is Player p && p.IsTeleporting()))
        {
            if (!m_nview.GetZDO().GetVec3(ZDOVars.s_spawnPoint, out Vector3 spawn)) return;
            Vector3 toHome = spawn - transform.position;
            toHome.y = 0f;
            if (toHome.magnitude > m_randomMoveRange) transform.position += toHome.normalized * Mathf.Min(m_character.m_walkSpeed * dt, toHome.magnitude);
            return;
        }
        Vector3 toTarget = target.transform.position - transform.position;
        toTarget.y = 0f;
        if (!IsAlerted() && toTarget.magnitude <= m_alertRange) Alert();
        if (toTarget.magnitude > m_attackRange)
        {
            float step = Mathf.Min(m_character.m_runSpeed * dt, toTarget.magnitude - m_attackRange * 0.5f);
            // The stub moves the transform directly, with no pathfinding or animation as the
            // game's AI uses.
            transform.position += toTarget.normalized * step;
            transform.rotation = Quaternion.LookRotation(toTarget.normalized);
            return;
        }
        if (m_attackTimer > 0f) return;
        m_attackTimer = m_attackInterval;
        Attack(target);
    }

    // The nearest living player: at any distance while hunting, else within sensing range; the leash drops a
    // target beyond m_maxChaseDistance from the spawn point once it can no longer be sensed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget()
    {
        bool hunting = HuntPlayer() || m_enableHuntPlayer;
        Player best = null;
        float bestDistance = float.MaxValue;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead()) continue;
            float distance = Vector3.Distance(transform.position, player.transform.position);
            if (distance >= bestDistance || (!hunting && !CanSenseTarget(player))) continue;
            best = player;
            bestDistance = distance;
        }
        if (best != null && m_maxChaseDistance > 0f && m_nview.GetZDO().GetVec3(ZDOVars.s_spawnPoint, out Vector3 home)
            && Vector3.Distance(home, best.transform.position) > m_maxChaseDistance && !CanSenseTarget(best))
        {
            best = null;
        }
        m_targetCreature = best;
    }

    private void Attack(Character target)
    {
        // Strikes apply damage directly here; the game's MonsterAI instead starts an attack
        // through the creature's weapon items.
        HitData hit = new HitData();
        Humanoid humanoid = m_character as Humanoid;
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        if (weapon != null) hit.m_damage = weapon.GetDamage();
        else hit.m_damage.m_slash = m_attackDamage;
        hit.m_point = target.transform.position;
        hit.m_dir = (target.transform.position - transform.position).normalized;
        hit.SetAttacker(m_character);
        target.Damage(hit);
    }
}
