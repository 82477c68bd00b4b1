// Stand-in for UnityEngine's physics (colliders, Rigidbody, joints, Physics queries, LayerMask): shapes are held and queried, nothing is simulated.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public struct LayerMask
    {
        // The fixed layer table of this world (Unity's built-in layers and the game's).
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            names[8] = "effect"; names[9] = "character"; names[10] = "piece"; names[11] = "terrain"; names[12] = "item";
            names[13] = "ghost"; names[14] = "character_trigger"; names[15] = "static_solid"; names[16] = "piece_nonsolid";
            names[17] = "character_ghost"; names[18] = "hitbox"; names[19] = "skybox"; names[20] = "Default_small";
            names[21] = "WaterVolume"; names[22] = "weapon"; names[23] = "blocker"; names[24] = "pathblocker";
            names[25] = "viewblock"; names[26] = "character_net"; names[27] = "character_noenv"; names[28] = "vehicle";
            names[29] = "smoke"; names[31] = "LayerBlocker";
        }

        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
    }

    public class Collider : Component
    {
        internal bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicMaterial material { get; set; }
        public PhysicMaterial sharedMaterial { get => material; set => material = value; }

        // The Rigidbody on this object or the nearest parent that has one.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t._parent)
                {
                    var body = t._gameObject.GetComponent<Rigidbody>();
                    if (body != null) return body;
                }
                return null;
            }
        }

        internal virtual Bounds LocalShape => new Bounds(Vector3.zero, Vector3.zero);
        // The world box of the shape, as Unity's Collider.bounds.
        public Bounds bounds => Physics.WorldBox(LocalShape, transform.localToWorldMatrix);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        internal bool Live => !_destroyed && _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalShape => new Bounds(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalShape => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalShape
        {
            get
            {
                var size = Vector3.one * (radius * 2f);
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalShape => sharedMesh != null ? sharedMesh.bounds : base.LocalShape;
    }

    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        bool m_sleeping;

        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        // Forces change the velocity at once (no time step is simulated).
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            m_sleeping = false;
            switch (mode)
            {
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.VelocityChange: velocity += force; break;
                case ForceMode.Force: velocity += force / mass * Time.fixedDeltaTime; break;
                default: velocity += force * Time.fixedDeltaTime; break;
            }
        }
        public void AddTorque(Vector3 torque) { }
        public void AddTorque(Vector3 torque, ForceMode mode) { }
        public void Sleep() => m_sleeping = true;
        public void WakeUp() => m_sleeping = false;
        public bool IsSleeping() => m_sleeping;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
    }
    public sealed class FixedJoint : Joint { }
    public sealed class HingeJoint : Joint { }
    public sealed class SpringJoint : Joint { }
    public sealed class CharacterJoint : Joint { }
    public sealed class ConfigurableJoint : Joint { }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;
        public const int IgnoreRaycastLayer = 1 << 2;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Engine.Colliders.ToArray().Where(c => c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        // The live colliders on the masked layers whose object's position lies in the sphere.
        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => (c.transform.position - position).sqrMagnitude <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);

        // The live colliders on the masked layers whose object's position lies in the turned box.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation) => OverlapBox(center, halfExtents, orientation, AllLayers, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask) => OverlapBox(center, halfExtents, orientation, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var inverse = Quaternion.Inverse(orientation);
            return Candidates(layerMask, queryTriggerInteraction).Where(c =>
            {
                var p = inverse * (c.transform.position - center);
                return Mathf.Abs(p.x) <= halfExtents.x && Mathf.Abs(p.y) <= halfExtents.y && Mathf.Abs(p.z) <= halfExtents.z;
            }).ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);

        static int Fill(Collider[] found, Collider[] results)
        {
            int n = Mathf.Min(found.Length, results.Length);
            System.Array.Copy(found, results, n);
            return n;
        }

        // Rays meet a collider's world box (its bounds); the nearest hit is answered.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 0.5f) return hits.ToArray();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (RayBox(origin, dir, c.bounds, out float d, out Vector3 n) && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = d, point = origin + dir * d, normal = n });
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }

        static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float dist, out Vector3 normal)
        {
            float tmin = 0f, tmax = float.PositiveInfinity;
            normal = Vector3.zero;
            dist = 0f;
            Vector3 lo = b.min, hi = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                var n = Vector3.zero;
                n[i] = d[i] > 0f ? -1f : 1f;
                if (t1 > t2) { var s = t1; t1 = t2; t2 = s; }
                if (t1 > tmin) { tmin = t1; normal = n; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            dist = tmin;
            return true;
        }

        // The axis-aligned world box around a local box carried by a matrix.
        internal static Bounds WorldBox(Bounds local, Matrix4x4 m)
        {
            Vector3 lo = local.min, hi = local.max;
            var result = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
            return result;
        }
    }
}
