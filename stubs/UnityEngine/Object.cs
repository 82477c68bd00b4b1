// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour): a plain engine, nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // A private field Instantiate copies (public fields are copied anyway).
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int nextId;
        internal string _name = "";
        internal bool _destroyed;
        internal bool _dying;
        internal int _id = ++nextId;

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";
        public override string ToString() => _destroyed ? "null" : $"{name} ({GetType().FullName})";

        // Unity's "fake null": a destroyed object compares equal to null and converts to false.
        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (a is null && b is null) return true;
            if (b is null) return a._destroyed;
            if (a is null) return b._destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other)
        {
            if (other == null) return _destroyed;
            return ReferenceEquals(this, other);
        }
        public override int GetHashCode() => _id;
        public int GetInstanceID() => _id;

        // A copy of an asset-like object (Mesh, Material, ...): fields copied, containers duplicated.
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++nextId;
            copy._destroyed = false;
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, true, position, rotation);

        // Destroy acts at once here (detach, OnDestroy, then destroyed), not at the end of the frame.
        public static void Destroy(Object obj) => Engine.DestroyNow(obj);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        // The live objects of the type on active objects.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in Engine.LiveObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T self) found.Add(self);
                foreach (var c in go._components)
                    if (!c._destroyed && c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        readonly Transform _transform;

        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            _name = name ?? "";
            _transform = new Transform();
            _transform._gameObject = this;
            _components.Add(_transform);
            Engine.Register(this);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        /// <summary>
        /// Any int is stored as the layer in this stub, with no range check, unlike Unity, which
        /// logs an error when a layer outside 0 to 31 is set.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = _transform; t != null; t = t._parent)
                    if (!t._gameObject._activeSelf) return false;
                return !_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            // A destroyed object silently ignores SetActive in this stub, unlike Unity, which
            // throws a MissingReferenceException when a destroyed GameObject is used.
            if (_destroyed || _activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            Engine.ActiveChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return null;
            var c = AddRaw(componentType);
            if (activeInHierarchy) Engine.WakeComponent(c);
            return c;
        }

        // Adds the component without waking it (Instantiate wakes the whole copy afterwards).
        internal Component AddRaw(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._gameObject = this;
            _components.Add(c);
            Engine.Register(c);
            return c;
        }

        // --- Component queries (the generic and Type forms), shared with Component ---

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in _components)
                if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => _components.Where(c => !c._destroyed && type.IsInstanceOfType(c)).ToArray();

        // Inactive objects are skipped unless includeInactive; the activity counted is that of the object and its
        // ancestors up to the one asked (so a prefab kept under an inactive holder still answers like an asset).
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            Collect(this, type, includeInactive, found);
            return found.ToArray();
        }
        static void Collect(GameObject go, Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !go._activeSelf) return;
            foreach (var c in go._components)
                if (!c._destroyed && type.IsInstanceOfType(c)) found.Add(c);
            foreach (var child in go._transform._children.ToArray())
                Collect(child._gameObject, type, includeInactive, found);
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component GetComponentInChildren(Type type, bool includeInactive) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            for (var t = _transform; t != null; t = t._parent)
            {
                var go = t._gameObject;
                if (!includeInactive && !go._activeSelf) continue;
                foreach (var c in go._components)
                    if (!c._destroyed && type.IsInstanceOfType(c)) found.Add(c);
            }
            return found.ToArray();
        }
        public Component GetComponentInParent(Type type, bool includeInactive) => GetComponentsInParent(type, includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _awoken;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        internal override string GetName() => _gameObject != null ? _gameObject.name : _name;
        internal override void SetName(string value) { if (_gameObject != null) _gameObject.name = value; else _name = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        internal bool _enableSent;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                Engine.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => !_destroyed && _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    // Game data assets (Recipe, StatusEffect, ...): made with CreateInstance, copied by Instantiate field by field.
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so._name = "";
            return so;
        }
        internal override Object CloneAsset()
        {
            var copy = CreateInstance(GetType());
            Cloner.CopySerialized(this, copy);
            return copy;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal double m_resumeAt;
        internal Coroutine m_waitFor;
        internal int m_frame;
        internal bool m_done;
        internal Coroutine() { }
    }
}
