// Stand-in for Unity's player loop (messages, coroutines, destruction), plus Time and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The engine's loop. The host calls <see cref="Frame"/> once per frame; nothing else runs on its own.
    /// Messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are found by
    /// reflection at any access level, as Unity does. An exception in a message is logged and kept in
    /// <see cref="Errors"/>, and the loop goes on, as in Unity.
    /// </summary>
    public static class Engine
    {
        internal static double Now;
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> Colliders = new List<Collider>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Exceptions thrown by messages and coroutines, in order (Unity would log them).</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>One frame: the clock moves by dt, then Update and LateUpdate run on every live, awake,
        /// active-and-enabled MonoBehaviour (Start first, once), then the coroutines that are due.</summary>
        public static void Frame(float dt)
        {
            Now += dt;
            // Time.deltaTime is set to the host's dt exactly as given; Unity scales it by
            // Time.timeScale and caps it with Time.maximumDeltaTime, and neither is done here.
            Time.deltaTime = dt;
            Time.frameCount++;

            behaviours.RemoveAll(b => b._destroyed);
            objects.RemoveAll(o => o._destroyed);
            Colliders.RemoveAll(c => c._destroyed);
            var snapshot = behaviours.ToArray();

            foreach (var mb in snapshot)
            {
                if (mb._started || !mb._awoken || !mb.isActiveAndEnabled) continue;
                mb._started = true;
                var result = Call(mb, "Start");
                if (result is IEnumerator routine && mb.isActiveAndEnabled) StartCoroutine(mb, routine);
            }
            Run(snapshot, "Update");
            Run(snapshot, "LateUpdate");

            // Coroutines resume here, after LateUpdate. Unity resumes coroutines that yielded null
            // or WaitForSeconds after Update and before LateUpdate, so a coroutine sees that
            // frame's LateUpdate changes here but not in Unity.
            foreach (var co in coroutines.ToArray())
            {
                if (co.m_done || co.m_frame == Time.frameCount) continue;
                if (co.m_owner._destroyed) { Finish(co); continue; }
                if (co.m_waitFor != null && !co.m_waitFor.m_done) continue;
                if (Now + 1e-9 < co.m_resumeAt) continue;
                co.m_waitFor = null;
                Step(co);
            }
        }

        static void Run(MonoBehaviour[] snapshot, string message)
        {
            foreach (var mb in snapshot)
                if (mb._started && !mb._destroyed && mb.isActiveAndEnabled) Call(mb, message);
        }

        internal static void Register(Object o)
        {
            if (o is GameObject go) objects.Add(go);
            if (o is MonoBehaviour mb) behaviours.Add(mb);
            if (o is Collider c) Colliders.Add(c);
        }

        internal static IEnumerable<GameObject> LiveObjects() => objects.Where(o => !o._destroyed).ToArray();

        // --- messages ---

        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            methods[(type, name)] = found;
            return found;
        }

        internal static object Call(MonoBehaviour mb, string name)
        {
            var m = Find(mb.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
            return null;
        }

        static void Report(Exception e)
        {
            Errors.Add(e);
            Debug.LogException(e);
        }

        // --- waking and sleeping ---

        internal static void WakeComponent(Component c)
        {
            if (c._destroyed) return;
            if (!c._awoken)
            {
                c._awoken = true;
                if (c is MonoBehaviour awake) Call(awake, "Awake");
            }
            if (c is Behaviour b && !b._destroyed && b._enabled && !b._enableSent && b._gameObject.activeInHierarchy)
            {
                b._enableSent = true;
                if (b is MonoBehaviour mb) Call(mb, "OnEnable");
            }
        }

        internal static void ActiveChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (!was && now) WakeTree(go);
            else if (was && !now) SleepTree(go);
        }

        // Awake (once) and OnEnable down the newly active part of the hierarchy, object by object.
        internal static void WakeTree(GameObject go)
        {
            if (go._destroyed || !go._activeSelf) return;
            foreach (var c in go._components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                WakeComponent(c);
            }
            foreach (var child in go.transform._children.ToArray())
                if (go.activeInHierarchy) WakeTree(child._gameObject);
        }

        static void SleepTree(GameObject go)
        {
            foreach (var c in go._components.ToArray())
            {
                if (c is Behaviour b && b._enableSent)
                {
                    b._enableSent = false;
                    if (b is MonoBehaviour mb) Call(mb, "OnDisable");
                }
                if (c is MonoBehaviour owner) StopAllCoroutines(owner);
            }
            foreach (var child in go.transform._children.ToArray())
                SleepTree(child._gameObject);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b._awoken || b._destroyed || !b._gameObject.activeInHierarchy) return;
            if (b._enabled && !b._enableSent)
            {
                b._enableSent = true;
                if (b is MonoBehaviour mb) Call(mb, "OnEnable");
            }
            else if (!b._enabled && b._enableSent)
            {
                b._enableSent = false;
                if (b is MonoBehaviour mb) Call(mb, "OnDisable");
            }
        }

        // --- destruction ---

        // Detaches at once, runs OnDisable/OnDestroy on the components that woke (as Unity does), then marks
        // everything destroyed (== null, false). A GameObject takes its whole hierarchy along.
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go._dying) return;
                    var tree = new List<GameObject>();
                    Gather(go, tree);
                    foreach (var g in tree) g._dying = true;
                    go.transform.Detach();
                    foreach (var g in tree)
                        foreach (var c in g._components.ToArray()) Farewell(c);
                    foreach (var g in tree)
                    {
                        foreach (var c in g._components) Bury(c);
                        g._destroyed = true;
                    }
                    break;
                case Transform _:
                    Debug.LogError("Can't destroy Transform component; destroy the GameObject instead.");
                    break;
                case Component comp:
                    if (comp._dying) return;
                    comp._dying = true;
                    Farewell(comp);
                    comp._gameObject?._components.Remove(comp);
                    Bury(comp);
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        static void Gather(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (var child in go.transform._children) Gather(child._gameObject, tree);
        }

        static void Farewell(Component c)
        {
            if (!(c is MonoBehaviour mb) || !mb._awoken || mb._destroyed) return;
            if (mb._enableSent)
            {
                mb._enableSent = false;
                Call(mb, "OnDisable");
            }
            Call(mb, "OnDestroy");
        }

        static void Bury(Component c)
        {
            c._destroyed = true;
            if (c is MonoBehaviour mb) StopAllCoroutines(mb);
        }

        // --- coroutines ---

        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (mb._destroyed || !mb._gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{mb.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { m_owner = mb, m_frame = Time.frameCount };
            co.m_stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        // Runs the routine up to its next yield: null (and anything unknown) waits a frame, WaitForSeconds waits
        // on the clock, a yielded Coroutine waits for that one to end, an IEnumerator runs nested.
        static void Step(Coroutine co)
        {
            while (!co.m_done)
            {
                if (co.m_stack.Count == 0) { Finish(co); return; }
                var top = co.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Report(e); Finish(co); return; }
                if (!more) { co.m_stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        co.m_resumeAt = Now + w.m_Seconds;
                        co.m_frame = Time.frameCount;
                        return;
                    case Coroutine other:
                        co.m_waitFor = other;
                        co.m_frame = Time.frameCount;
                        return;
                    case IEnumerator nested:
                        co.m_stack.Push(nested);
                        continue;
                    default:
                        co.m_resumeAt = Now;
                        co.m_frame = Time.frameCount;
                        return;
                }
            }
        }

        static void Finish(Coroutine co)
        {
            co.m_done = true;
            coroutines.Remove(co);
        }

        internal static void StopAllCoroutines(MonoBehaviour mb)
        {
            foreach (var co in coroutines.Where(c => ReferenceEquals(c.m_owner, mb)).ToList()) Finish(co);
        }

    }

    public static class Time
    {
        public static float time => (float)Engine.Now;
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// This is internal here, so game code cannot read it; Unity's Time.frameCount is a public
        /// read-only property.
        /// </summary>
        internal static int frameCount;
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
