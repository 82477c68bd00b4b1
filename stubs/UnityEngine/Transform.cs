// Stand-in for UnityEngine's Transform: a real hierarchy with local and world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        Vector3 m_localPosition = Vector3.zero;
        Quaternion m_localRotation = Quaternion.identity;
        Vector3 m_localScale = Vector3.one;

        internal Transform() { }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => _parent == null ? m_localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition);
            set => m_localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? m_localRotation : _parent.rotation * m_localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        // The product of the scales down the chain (exact when no parent is both turned and unevenly scaled).
        public Vector3 lossyScale => _parent == null ? m_localScale : Vector3.Scale(_parent.lossyScale, m_localScale);

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        // --- hierarchy ---

        public Transform parent => _parent;
        /// <summary>
        /// Walks a copy of the child list taken at the start, so children reparented or destroyed
        /// during the loop are still visited; Unity's enumerator reads the live children by index,
        /// where such changes shift or skip them.
        /// </summary>
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent) if (t == parent) return true;
            return false;
        }

        // A direct child by name, or a path of names "a/b/c".
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t._children)
                    if (!c._destroyed && c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == _parent || _destroyed) return;
            if (parent != null && parent.IsChildOf(this)) return;
            bool was = _gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = parent == null ? Vector3.one : parent.lossyScale;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Engine.ActiveChanged(_gameObject, was);
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        // Used by Destroy: leaves the parent without any activation change.
        internal void Detach()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }
    }
}
