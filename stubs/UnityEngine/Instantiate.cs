// Stand-in for UnityEngine's Object.Instantiate: a deep copy of a hierarchy, each component copied field by field.
#pragma warning disable SYSLIB0050 // Unity's serializer rules use the [Serializable]/[NonSerialized] flags
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    // How a copy is made:
    // - every GameObject of the hierarchy gets a copy (name, activeSelf, layer, local transform);
    // - every component a new instance of its type (Activator, so field initializers and the constructor run),
    //   then its serialized fields are copied: for the game's and mod's types the public and [SerializeField]
    //   ones (not readonly, not [NonSerialized]); for the engine's own components all their data;
    // - values: Object references into the copied hierarchy point at the copies, others are kept; arrays and
    //   List<T> are new containers with the elements copied the same way; [Serializable] class instances are
    //   copied deeply the same way (up to 10 levels); delegates and System collections other than List<T>
    //   keep the new instance's own value; any other class instance is shared;
    // - the root is named "<name>(Clone)", placed, attached, and woken (Awake, OnEnable) when it is active.
    internal static class Cloner
    {
        sealed class ByReference : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => RuntimeHelpers.GetHashCode(o);
        }

        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }

            var map = new Dictionary<Object, Object>(new ByReference());
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CopyTree(source, map, pairs);
            root._name = source.name + "(Clone)";
            foreach (var pair in pairs) CopyComponent(pair.Key, pair.Value, map);

            Transform t = root.transform, st = source.transform;
            if (parent != null)
            {
                t._parent = parent;
                parent._children.Add(t);
            }
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent == null)
            {
                t.localPosition = st.position;
                t.localRotation = st.rotation;
            }
            else if (worldSpace)
            {
                t.position = st.position;
                t.rotation = st.rotation;
                Vector3 s = st.lossyScale, ps = parent.lossyScale;
                t.localScale = new Vector3(ps.x == 0f ? 0f : s.x / ps.x, ps.y == 0f ? 0f : s.y / ps.y, ps.z == 0f ? 0f : s.z / ps.z);
            }

            if (root.activeInHierarchy) Engine.WakeTree(root);
            return original is GameObject ? root : map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(source.name) { layer = source.layer };
            go._activeSelf = source._activeSelf;
            Transform t = go.transform, st = source.transform;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            map[source] = go;
            map[st] = t;
            foreach (var c in source._components.ToArray())
            {
                if (c is Transform || c._destroyed) continue;
                var copy = go.AddRaw(c.GetType());
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (var child in st._children.ToArray())
            {
                if (child._destroyed) continue;
                var ct = CopyTree(child._gameObject, map, pairs).transform;
                ct._parent = t;
                t._children.Add(ct);
            }
            return go;
        }

        static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly && t.Namespace != null && t.Namespace.StartsWith("UnityEngine");

        static void CopyComponent(Component source, Component copy, Dictionary<Object, Object> map)
        {
            if (source is Behaviour b) ((Behaviour)copy)._enabled = b._enabled;
            for (var t = source.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool engine = IsEngineType(t);
                foreach (var f in t.GetFields(Fields))
                {
                    if (!engine && !Serialized(f)) continue;
                    if (TryCopy(f.GetValue(source), map, 0, out var value)) f.SetValue(copy, value);
                }
            }
        }

        static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();

        // A value type holding no references anywhere (Vector3, Color, int...): copied as it is.
        static bool IsPlain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return true;
            if (!t.IsValueType) return false;
            if (plain.TryGetValue(t, out var known)) return known;
            plain[t] = true;
            bool all = true;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!IsPlain(f.FieldType)) { all = false; break; }
            return plain[t] = all;
        }

        // A ScriptableObject's copy: its serialized fields, references kept, containers and [Serializable] data duplicated.
        internal static void CopySerialized(ScriptableObject source, ScriptableObject copy)
        {
            for (var t = source.GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    if (!Serialized(f)) continue;
                    if (TryCopy(f.GetValue(source), null, 0, out var value)) f.SetValue(copy, value);
                }
        }

        static bool Serialized(FieldInfo f) =>
            !f.IsInitOnly && !f.IsLiteral && (f.Attributes & FieldAttributes.NotSerialized) == 0 && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        // Copies one value the way Unity's serializer would; false means "not serialized, leave the field alone".
        internal static bool TryCopy(object value, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = value;
            if (value == null) return true;
            if (value is Object uo)
            {
                result = map != null && map.TryGetValue(uo, out var mapped) ? mapped : uo;
                return true;
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal) return true;
            if (value is Delegate) return false;
            if (value is Array array)
            {
                var et = type.GetElementType();
                if (IsPlain(et))
                {
                    result = array.Clone();
                    return true;
                }
                var copy = Array.CreateInstance(et, array.Length);
                for (int i = 0; i < array.Length; i++)
                    if (TryCopy(array.GetValue(i), map, depth, out var e)) copy.SetValue(e, i);
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value)
                    list.Add(TryCopy(item, map, depth, out var e) ? e : null);
                result = list;
                return true;
            }
            if (type.IsValueType)
            {
                if (IsPlain(type) || type.Namespace?.StartsWith("System") == true) return true;
                if (depth < 10) CopyFields(value, value, type, map, depth + 1, IsEngineType(type)); // value is a fresh box
                return true;
            }
            if (type.Namespace?.StartsWith("System") == true) return false;
            if ((type.Attributes & TypeAttributes.Serializable) != 0)
            {
                if (depth >= 10) return true;
                object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true)
                    : FormatterServices.GetUninitializedObject(type);
                CopyFields(value, copy, type, map, depth + 1, false);
                result = copy;
                return true;
            }
            return true;
        }

        static void CopyFields(object source, object copy, Type type, Dictionary<Object, Object> map, int depth, bool engine)
        {
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    if (!engine && !Serialized(f)) continue;
                    if (TryCopy(f.GetValue(source), map, depth, out var value)) f.SetValue(copy, value);
                }
        }
    }
}
