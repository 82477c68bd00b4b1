// Stand-in for UnityEngine's physics (colliders, Rigidbody, joints, Physics queries, LayerMask): shapes are held and queried, nothing is simulated.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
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

        public static int NameToLayer(string layerName) => System.Array.IndexOf(names, layerName);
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

    public class Collider : Component
    {
        internal bool _enabled = true;
        public bool enabled => _enabled;
        public bool isTrigger { get; set; }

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
        // The world box around the shape, as Unity's Collider.bounds.
        public Bounds bounds => Physics.WorldBox(LocalShape, transform.localToWorldMatrix);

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
        public Vector3 center { get; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalShape => new Bounds(center, Vector3.one * (radius * 2f));
    }

    // Upright (along Y), as Unity's default direction.
    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Bounds LocalShape => new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
    }

    public sealed class MeshCollider : Collider { }

    // Bodies and joints are held, not simulated.
    public sealed class Rigidbody : Component { }

    public class Joint : Component { }

    public static class Physics
    {
        static IEnumerable<Collider> Candidates(int layerMask) =>
            Engine.Colliders.ToArray().Where(c => c.Live && (layerMask & (1 << c.gameObject.layer)) != 0);

        // The live colliders on the masked layers whose object's position lies in the sphere.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            Candidates(layerMask).Where(c => (c.transform.position - position).sqrMagnitude <= radius * radius).ToArray();

        // The live colliders on the masked layers whose object's position lies in the turned box.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask)
        {
            var inverse = Quaternion.Inverse(orientation);
            return Candidates(layerMask).Where(c =>
            {
                var p = inverse * (c.transform.position - center);
                return Mathf.Abs(p.x) <= halfExtents.x && Mathf.Abs(p.y) <= halfExtents.y && Mathf.Abs(p.z) <= halfExtents.z;
            }).ToArray();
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
