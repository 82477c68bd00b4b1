// Stand-in for the game's places (EffectArea, Cover, PrivateArea, Pathfinding, StaticTarget): computed from live colliders.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>An area with an effect (a fire's heat...): a sphere given by the SphereCollider on its object.</summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1 }

    public Type m_type = Type.None;

    static readonly List<EffectArea> s_all = new List<EffectArea>();

    void Awake() => s_all.Add(this);

    void OnDestroy() => s_all.Remove(this);

    /// <summary>Whether a sphere of the radius round the point touches a live area of the type.</summary>
    public static bool IsPointInsideArea(Vector3 point, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_all)
        {
            if (!area || !area.enabled || !area.gameObject.activeInHierarchy || (area.m_type & type) == 0) continue;
            SphereCollider sphere = area.GetComponent<SphereCollider>();
            if (!sphere || !sphere.enabled) continue;
            Vector3 scale = area.transform.lossyScale;
            float reach = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            if (Vector3.Distance(point, area.transform.TransformPoint(sphere.center)) <= reach + radius) return true;
        }
        return false;
    }
}

/// <summary>The solid pieces around a spot, and where a line first runs into one.</summary>
internal static class Solid
{
    static int s_mask;

    /// <summary>The live, solid colliders on the "piece" layer whose objects lie within the radius.</summary>
    internal static Collider[] Pieces(Vector3 center, float radius)
    {
        if (s_mask == 0) s_mask = LayerMask.GetMask("piece");
        return Array.FindAll(Physics.OverlapSphere(center, radius, s_mask), c => c && !c.isTrigger);
    }

    /// <summary>
    /// Where along a→b (0..1) the line first enters the collider: a box as the turned box it is, others by their
    /// bounds. A line that starts inside is not stopped by it.
    /// </summary>
    internal static bool Enters(Collider collider, Vector3 a, Vector3 b, out float t)
    {
        if (collider is BoxCollider box)
        {
            Matrix4x4 local = box.transform.worldToLocalMatrix;
            return Slab(local.MultiplyPoint3x4(a), local.MultiplyPoint3x4(b), box.center - box.size * 0.5f, box.center + box.size * 0.5f, out t);
        }
        Bounds bounds = collider.bounds;
        return Slab(a, b, bounds.min, bounds.max, out t);
    }

    static bool Slab(Vector3 a, Vector3 b, Vector3 min, Vector3 max, out float t)
    {
        float enter = 0f, exit = 1f;
        Vector3 d = b - a;
        t = 0f;
        for (int i = 0; i < 3; i++)
        {
            if (Mathf.Abs(d[i]) < 1e-7f)
            {
                if (a[i] < min[i] || a[i] > max[i]) return false;
                continue;
            }
            float t0 = (min[i] - a[i]) / d[i], t1 = (max[i] - a[i]) / d[i];
            enter = Mathf.Max(enter, Mathf.Min(t0, t1));
            exit = Mathf.Min(exit, Mathf.Max(t0, t1));
            if (enter > exit) return false;
        }
        t = enter;
        return enter > 0f;
    }

    /// <summary>The nearest entry along a→b into any of the colliders, or -1.</summary>
    internal static float First(Collider[] colliders, Vector3 a, Vector3 b)
    {
        float first = -1f;
        foreach (Collider collider in colliders)
            if (Enters(collider, a, b, out float t) && (first < 0f || t < first)) first = t;
        return first;
    }
}

/// <summary>How much of the sky above a point is hidden by pieces.</summary>
public static class Cover
{
    /// <summary>How far above a point a piece still covers it.</summary>
    const float Reach = 10f;

    static readonly Vector3[] Rays = MakeRays();

    // Straight up, then rings of eight at 15, 30, 45 and 60 degrees from the vertical.
    static Vector3[] MakeRays()
    {
        var rays = new List<Vector3> { Vector3.up };
        for (int ring = 1; ring <= 4; ring++)
            for (int i = 0; i < 8; i++)
                rays.Add(Quaternion.Euler(0f, i * 45f + ring * 11.25f, 0f) * (Quaternion.Euler(ring * 15f, 0f, 0f) * Vector3.up));
        return rays.ToArray();
    }

    /// <summary>
    /// coverPercentage: the share of the rays going up from the point (lifted by offset) that meet a solid piece
    /// within Reach metres; underRoof: the ray straight up does.
    /// </summary>
    public static void GetCoverForPoint(Vector3 point, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        Vector3 from = point + Vector3.up * offset;
        Collider[] pieces = Solid.Pieces(from, Reach + 30f);
        int covered = 0;
        underRoof = false;
        for (int i = 0; i < Rays.Length; i++)
        {
            if (Solid.First(pieces, from, from + Rays[i] * Reach) < 0f) continue;
            covered++;
            if (i == 0) underRoof = true;
        }
        coverPercentage = covered / (float)Rays.Length;
    }
}

/// <summary>A ward: inside its radius only its creator has access.</summary>
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    /// <summary>The player id of who placed it.</summary>
    public long m_creator;

    static readonly List<PrivateArea> s_all = new List<PrivateArea>();

    void Awake() => s_all.Add(this);

    void OnDestroy() => s_all.Remove(this);

    bool Permits(Player player) => player && player.GetPlayerID() == m_creator;

    /// <summary>False when the point (or a sphere of the radius round it) is inside a live ward that doesn't permit the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in s_all)
        {
            if (!area || !area.enabled || !area.gameObject.activeInHierarchy) continue;
            if (Vector3.Distance(area.transform.position, point) <= area.m_radius + radius && !area.Permits(Player.m_localPlayer)) return false;
        }
        return true;
    }
}

/// <summary>Routes for walking agents: a straight line, cut short before the first solid piece in the way.</summary>
public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1 }

    public static Pathfinding instance;

    /// <summary>Pieces lower than this are stepped over; the route stops this far short of a piece in the way.</summary>
    const float Step = 0.5f, Clearance = 0.5f;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Fills path with the route's corners (from, then where it ends). With requireFullPath a blocked route is no
    /// route (false).
    /// </summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        Vector3 a = from + Vector3.up * Step, b = to + Vector3.up * Step;
        float length = Vector3.Distance(from, to);
        float blocked = Solid.First(Solid.Pieces((a + b) * 0.5f, length * 0.5f + 30f), a, b);
        if (blocked >= 0f && requireFullPath) return false;
        path.Add(from);
        path.Add(blocked < 0f ? to : Vector3.Lerp(from, to, Mathf.Max(0f, blocked - (length > 0f ? Clearance / length : 0f))));
        return true;
    }
}

/// <summary>Something that can be attacked but doesn't move (a piece).</summary>
public class StaticTarget : MonoBehaviour
{
}
