// Stand-in for the game's creature AI (BaseAI, MonsterAI): plain walking, wandering, following, targets and eating.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Walking and wandering. The patrol point lives on the ZDO (s_patrol, s_patrolPoint).</summary>
public class BaseAI : MonoBehaviour
{
    public float m_randomMoveRange = 4f;
    public float m_randomMoveInterval = 5f;
    public float m_viewRange = 20f;
    public float m_hearRange = 10f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;

    protected ZNetView m_nview;
    protected Character m_character;
    protected Vector3 m_spawnPoint;

    float m_randomMoveTimer;
    bool m_hasRandomTarget;
    Vector3 m_randomMoveTarget;
    readonly List<Vector3> m_path = new List<Vector3>();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_spawnPoint = transform.position;
    }

    protected ZDO Zdo() => m_nview ? m_nview.GetZDO() : null;

    public void SetPatrolPoint()
    {
        ZDO zdo = Zdo();
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_patrol, true);
        zdo.Set(ZDOVars.s_patrolPoint, transform.position);
    }

    public void ResetPatrolPoint() => Zdo()?.Set(ZDOVars.s_patrol, false);

    public bool GetPatrolPoint(out Vector3 point)
    {
        ZDO zdo = Zdo();
        point = zdo != null ? zdo.GetVec3(ZDOVars.s_patrolPoint, transform.position) : transform.position;
        return zdo != null && zdo.GetBool(ZDOVars.s_patrol);
    }

    /// <summary>
    /// One step towards the point along the route Pathfinding gives (straight, stopped short of pieces in the way),
    /// at walking or running speed; true once within dist of it, measured flat.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Utils.DistanceXZ(point, transform.position) <= dist) return true;
        Vector3 next = point;
        if (Pathfinding.instance && Pathfinding.instance.GetPath(transform.position, point, m_path, m_pathAgentType) && m_path.Count > 1)
            next = m_path[1];
        Vector3 way = next - transform.position;
        way.y = 0f;
        float length = way.magnitude;
        if (length > 0.001f)
        {
            float speed = m_character ? (run ? m_character.m_runSpeed : m_character.m_walkSpeed) : 2f;
            transform.position += way / length * Mathf.Min(length, speed * dt);
            transform.rotation = Quaternion.LookRotation(way / length);
        }
        return Utils.DistanceXZ(point, transform.position) <= dist;
    }

    protected bool Walk(float dt, Vector3 point, float dist, bool run) => MoveTo(dt, point, dist, run);

    /// <summary>Every m_randomMoveInterval seconds (or when its goal is out of range) it picks a spot within m_randomMoveRange of the centre and walks there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RandomMovement(float dt, Vector3 centerPoint)
    {
        m_randomMoveTimer -= dt;
        if (m_randomMoveTimer <= 0f || (m_hasRandomTarget && Utils.DistanceXZ(m_randomMoveTarget, centerPoint) > m_randomMoveRange + 0.01f))
        {
            m_randomMoveTimer = m_randomMoveInterval;
            float range = Random.Range(0f, Mathf.Max(0f, m_randomMoveRange));
            m_randomMoveTarget = centerPoint + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * range;
            m_hasRandomTarget = true;
        }
        if (m_hasRandomTarget && MoveTo(dt, m_randomMoveTarget, 0.25f, false)) m_hasRandomTarget = false;
    }

    /// <summary>Keeps within 3 m of what it follows, running when it is over 10 m away.</summary>
    protected void Follow(GameObject go, float dt)
    {
        Vector3 at = go.transform.position;
        MoveTo(dt, at, 3f, Utils.DistanceXZ(at, transform.position) > 10f);
    }

    /// <summary>A tamed creature sides with the players; the peaceful animals are nobody's enemy.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        Character.Faction sa = Side(a), sb = Side(b);
        return sa != sb && sa != Character.Faction.AnimalsVeg && sb != Character.Faction.AnimalsVeg;
    }

    static Character.Faction Side(Character c) => c.IsTamed() ? Character.Faction.Players : c.m_faction;
}

/// <summary>
/// A creature's mind, each frame on its owner: it picks the nearest enemy in sight, eats when hungry (search on a
/// timer, walk to the food, eat it), else follows its leader, else wanders round its patrol point or spawn point.
/// </summary>
public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 10f;
    public float m_consumeSearchInterval = 10f;
    public float m_attackRange = 1.5f;

    private float m_consumeSearchTimer;
    private ItemDrop m_consumeTarget;
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private GameObject m_follow;

    static int s_itemMask, s_pieceMask;

    protected override void Awake()
    {
        base.Awake();
        // Loaded again while following: the leader is found by the name kept on the ZDO.
        string leader = Zdo()?.GetString(ZDOVars.s_follow, "") ?? "";
        if (leader.Length == 0) return;
        foreach (Character c in Character.GetAllCharacters())
            if (c is Player player && player && player.GetPlayerName() == leader) m_follow = player.gameObject;
    }

    public void SetFollowTarget(GameObject go) => m_follow = go;

    public GameObject GetFollowTarget() => m_follow ? m_follow : null;

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_character || m_character.IsDead()) return;
        float dt = Time.deltaTime;
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        if (m_targetCreature && (canHearTarget || canSeeTarget))
        {
            Walk(dt, m_targetCreature.transform.position, m_attackRange, true);
            return;
        }
        if (m_targetStatic)
        {
            Walk(dt, m_targetStatic.transform.position, m_attackRange, true);
            return;
        }
        Tameable tame = GetComponent<Tameable>();
        if (tame && tame.IsHungry() && UpdateConsumeItem(humanoid, dt)) return;
        if (m_follow)
        {
            Follow(m_follow, dt);
            return;
        }
        RandomMovement(dt, GetPatrolPoint(out Vector3 patrol) ? patrol : m_spawnPoint);
    }

    /// <summary>The nearest live enemy within view range; pieces only for the aggressive ones, when no creature is near.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = canSeeTarget = false;
        m_targetCreature = null;
        float best = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (!other || other == m_character || other.IsDead() || !IsEnemy(m_character, other)) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance > best) continue;
            best = distance;
            m_targetCreature = other;
        }
        if (m_targetCreature)
        {
            canSeeTarget = best <= m_viewRange;
            canHearTarget = best <= m_hearRange;
            m_targetStatic = null;
            return;
        }
        bool aggressive = !m_character.IsTamed() && m_character.m_faction != Character.Faction.AnimalsVeg && m_character.m_faction != Character.Faction.Players;
        m_targetStatic = aggressive ? NearestStatic() : null;
    }

    StaticTarget NearestStatic()
    {
        if (s_pieceMask == 0) s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
        StaticTarget nearest = null;
        float best = float.MaxValue;
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_viewRange, s_pieceMask))
        {
            StaticTarget target = collider ? collider.GetComponentInParent<StaticTarget>() : null;
            if (!target) continue;
            float distance = Vector3.Distance(target.transform.position, transform.position);
            if (distance >= best) continue;
            best = distance;
            nearest = target;
        }
        return nearest;
    }

    /// <summary>
    /// Searches every m_consumeSearchInterval seconds while it has no food in view, walks to what it found and eats
    /// one of it there. True while it is busy with food.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        if (!Edible(m_consumeTarget))
        {
            m_consumeTarget = null;
            m_consumeSearchTimer += dt;
            if (m_consumeSearchTimer > m_consumeSearchInterval)
            {
                m_consumeSearchTimer = 0f;
                ItemDrop found = FindClosestConsumableItem(m_consumeSearchRange);
                m_consumeTarget = Edible(found) ? found : null;
            }
        }
        if (!m_consumeTarget) return false;
        if (Walk(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            Eat(m_consumeTarget);
            m_consumeTarget = null;
        }
        return true;
    }

    static bool Edible(ItemDrop item)
    {
        ZNetView view = item ? item.GetComponent<ZNetView>() : null;
        return view && view.IsValid();
    }

    void Eat(ItemDrop item)
    {
        Tameable tame = GetComponent<Tameable>();
        if (tame) tame.OnConsumedItem(item);
        ZNetView view = item.GetComponent<ZNetView>();
        if (!view.IsOwner()) item.RequestOwn();
        if (item.m_itemData.m_stack > 1) item.SetStack(item.m_itemData.m_stack - 1);
        else view.Destroy();
    }

    /// <summary>The nearest live item on the ground within range that it eats.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private ItemDrop FindClosestConsumableItem(float maxRange)
    {
        if (s_itemMask == 0) s_itemMask = LayerMask.GetMask("item");
        ItemDrop nearest = null;
        float best = float.MaxValue;
        foreach (Collider collider in Physics.OverlapSphere(transform.position, maxRange, s_itemMask))
        {
            ItemDrop item = collider && collider.attachedRigidbody ? collider.attachedRigidbody.GetComponent<ItemDrop>() : null;
            if (!Edible(item) || !CanConsume(item.m_itemData)) continue;
            float distance = Vector3.Distance(item.transform.position, transform.position);
            if (distance >= best) continue;
            best = distance;
            nearest = item;
        }
        return nearest;
    }

    /// <summary>Whether it eats this: an item named like one of its m_consumeItems.</summary>
    private bool CanConsume(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null || m_consumeItems == null) return false;
        foreach (ItemDrop food in m_consumeItems)
            if (food && food.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return false;
    }
}
