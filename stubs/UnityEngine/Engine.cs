// Stand-in for Unity's player loop (messages, coroutines, invokes, destruction), plus Time, Debug and Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The engine's loop. The host calls <see cref="Frame"/> once per frame; nothing else runs on its own.
    /// Messages (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy) are found by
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
        static readonly List<Invocation> invokes = new List<Invocation>();
        static readonly List<KeyValuePair<Object, double>> doomed = new List<KeyValuePair<Object, double>>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Exceptions thrown by messages, coroutines and invokes, in order (Unity would log them).</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        sealed class Invocation
        {
            public MonoBehaviour Owner;
            public string Method;
            public double Next;
            public float Rate;
            public bool Cancelled;
        }

        /// <summary>One frame: the clock moves by dt, then FixedUpdate (with fixedDeltaTime = dt), Update and
        /// LateUpdate run on every live, awake, active-and-enabled MonoBehaviour (Start first, once), then
        /// invokes and coroutines that are due.</summary>
        public static void Frame(float dt)
        {
            Now += dt;
            Time.deltaTime = dt;
            Time.fixedDeltaTime = dt;
            Time.frameCount++;

            foreach (var d in doomed.Where(d => d.Value <= Now + 1e-9).ToList())
            {
                doomed.Remove(d);
                DestroyNow(d.Key);
            }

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
            Run(snapshot, "FixedUpdate");
            Run(snapshot, "Update");
            Run(snapshot, "LateUpdate");

            foreach (var inv in invokes.ToArray())
            {
                int guard = 0;
                while (!inv.Cancelled && inv.Next <= Now + 1e-9 && guard++ < 10000)
                {
                    if (inv.Owner._destroyed) { inv.Cancelled = true; break; }
                    if (inv.Rate <= 0f) inv.Cancelled = true;
                    else inv.Next += inv.Rate;
                    Call(inv.Owner, inv.Method);
                }
            }
            invokes.RemoveAll(i => i.Cancelled);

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

        internal static void CallMessage(MonoBehaviour mb, string name, object value)
        {
            for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name) continue;
                    var ps = m.GetParameters();
                    if (ps.Length > 1) continue;
                    try { m.Invoke(mb, ps.Length == 0 ? null : new[] { value }); }
                    catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
                    return;
                }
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
            if (c is MonoBehaviour mb)
            {
                StopAllCoroutines(mb);
                CancelInvoke(mb, null);
            }
        }

        internal static void DestroyLater(Object obj, float t)
        {
            if (!(obj is null)) doomed.Add(new KeyValuePair<Object, double>(obj, Now + t));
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
            var co = new Coroutine { m_owner = mb, m_root = routine, m_frame = Time.frameCount };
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

        internal static void StopCoroutine(MonoBehaviour mb, Coroutine co)
        {
            if (co != null && co.m_owner == mb) Finish(co);
        }

        internal static void StopCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            foreach (var co in coroutines.Where(c => c.m_owner == mb && c.m_root == routine).ToList()) Finish(co);
        }

        internal static void StopAllCoroutines(MonoBehaviour mb)
        {
            foreach (var co in coroutines.Where(c => ReferenceEquals(c.m_owner, mb)).ToList()) Finish(co);
        }

        // --- Invoke / InvokeRepeating ---

        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float rate)
        {
            if (mb._destroyed) return;
            invokes.Add(new Invocation { Owner = mb, Method = method, Next = Now + time, Rate = rate });
        }

        internal static void CancelInvoke(MonoBehaviour mb, string method)
        {
            foreach (var i in invokes)
                if (ReferenceEquals(i.Owner, mb) && (method == null || i.Method == method)) i.Cancelled = true;
        }

        internal static bool IsInvoking(MonoBehaviour mb, string method) =>
            invokes.Any(i => !i.Cancelled && ReferenceEquals(i.Owner, mb) && (method == null || i.Method == method));
    }

    public static class Time
    {
        public static float time => (float)Engine.Now;
        public static double timeAsDouble => Engine.Now;
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => (float)Engine.Now;
        public static float unscaledTime => (float)Engine.Now;
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup => (float)Engine.Now;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void Log(object message, Object context) => Console.WriteLine(message);
        public static void LogFormat(string format, params object[] args) => Console.WriteLine(format, args);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static string version { get; set; } = "0.0.0";
        public static string productName { get; set; } = "Valheim";
        public static string dataPath { get; set; } = System.IO.Directory.GetCurrentDirectory();
        public static string persistentDataPath { get; set; } = System.IO.Directory.GetCurrentDirectory();
        public static void Quit() { }
    }
}
