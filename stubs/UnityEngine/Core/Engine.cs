// Stand-in for the Unity engine's player loop: lifecycle messages, coroutines, destruction and cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Stub-only: drives frames for the player and the tests.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object target, double at)> pendingDestroy = new List<(Object, double)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double realTime, unscaledTime, scaledTime;
        internal static float unscaledDelta = 1 / 60f;
        internal static int frameCount;
        static double lastReal;

        /// <summary>Root objects of the scene in sibling order.</summary>
        public static IReadOnlyList<GameObject> Roots => roots.Where(g => g).ToList();

        /// <summary>Runs one frame. Time advances by the real time since the last frame, at least 1/60 s.</summary>
        public static void Frame()
        {
            var now = clock.Elapsed.TotalSeconds;
            // The delta is the real time since the last call, but at least 1/60 s, so frames run
            // faster than that still advance time by 1/60 s. Unity reports the measured time,
            // capped by Time.maximumDeltaTime.
            unscaledDelta = (float)Math.Max(now - lastReal, 1 / 60.0);
            lastReal = now;
            realTime += unscaledDelta; unscaledTime += unscaledDelta;
            // Scaled time advances by the full unscaled delta. Unity multiplies it by
            // Time.timeScale.
            scaledTime += unscaledDelta;
            frameCount++;
            Input.BeginFrame();

            // Each frame runs only Start, Update, coroutines, LateUpdate, end-of-frame coroutines
            // and due destroys. Unlike Unity's player loop, there is no FixedUpdate, physics step
            // or rendering.
            foreach (var b in behaviours.ToList()) if (!b.started && b.enabledCalled && !b.destroyed) { b.started = true; Call(b, "Start"); }
            foreach (var b in behaviours.ToList()) if (b.started && b.enabledCalled && !b.destroyed) Call(b, "Update");
            RunCoroutines(false);
            foreach (var b in behaviours.ToList()) if (b.started && b.enabledCalled && !b.destroyed) Call(b, "LateUpdate");
            RunCoroutines(true);
            foreach (var d in pendingDestroy.ToList()) if (d.at <= scaledTime) { pendingDestroy.Remove(d); DestroyNow(d.target); }
            Input.EndFrame();
        }

        /// <summary>Sends OnApplicationQuit, then destroys the scene.</summary>
        public static void Quit()
        {
            foreach (var b in behaviours.ToList()) if (!b.destroyed) Call(b, "OnApplicationQuit");
            foreach (var g in roots.ToList()) DestroyNow(g);
            coroutines.Clear(); pendingDestroy.Clear();
        }

        /// <summary>
        /// Exceptions thrown by messages and coroutines are written to standard error here, not
        /// routed through Debug.LogException as in Unity.
        /// </summary>
        internal static void Log(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Console.Error.WriteLine(e);
        }

        internal static MethodInfo Find(Type type, string name)
        {
            lock (methods)
            {
                if (methods.TryGetValue((type, name), out var m)) return m;
                for (var t = type; t != null && t != typeof(Object) && m == null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                         .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsAbstract);
                return methods[(type, name)] = m;
            }
        }

        internal static void Call(object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try
            {
                var ps = m.GetParameters();
                var result = m.Invoke(target, ps.Length == 0 ? null : new[] { arg ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) });
                if (result is IEnumerator e && target is MonoBehaviour mb && name == "Start") StartCoroutine(mb, e);
            }
            catch (Exception e) { Log(e); }
        }

        internal static object Construct(Type type) => Activator.CreateInstance(type, true);

        internal static void Added(Component c)
        {
            if (c is Behaviour b) behaviours.Add(b);
            var go = c.gameObject;
            if (!go.activeInHierarchy) return;
            Wake(c);
        }

        static void Wake(Component c)
        {
            if (c is Behaviour b)
            {
                if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
                if (b.enabled && !b.enabledCalled && !b.destroyed && b.gameObject.activeInHierarchy) { b.enabledCalled = true; Call(b, "OnEnable"); }
            }
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.components.ToList()) if (!c.destroyed) Wake(c);
            foreach (var child in go.transform.children.ToList()) if (child.gameObject.active) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToList())
                if (c is Behaviour b && b.enabledCalled) { b.enabledCalled = false; Call(b, "OnDisable"); }
            foreach (var co in coroutines.ToList()) if (co.owner != null && co.owner.gameObject == go) { co.done = true; coroutines.Remove(co); }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.gameObject == null || !b.gameObject.activeInHierarchy || b.destroyed) return;
            if (b.enabled) Wake(b);
            else if (b.enabledCalled) { b.enabledCalled = false; Call(b, "OnDisable"); }
        }

        internal static void QueueDestroy(Object o, float delay) => pendingDestroy.Add((o, scaledTime + delay));

        internal static void DestroyNow(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                if (go.activeInHierarchy) Deactivate(go);
                foreach (var c in go.components.ToList()) DestroyComponent(c, true);
                go.destroyed = true;
                var p = go.transform.parentT;
                if (p != null) p.children.Remove(go.transform); else roots.Remove(go);
            }
            else if (o is Transform t) DestroyNow(t.gameObject);
            else if (o is Component c) { DestroyComponent(c, false); c.gameObject.components.Remove(c); }
            else { Call(o, "OnDisable"); Call(o, "OnDestroy"); o.destroyed = true; }
        }

        static void DestroyComponent(Component c, bool whole)
        {
            if (c.destroyed) return;
            if (c is Behaviour b)
            {
                if (b.enabledCalled) { b.enabledCalled = false; Call(b, "OnDisable"); }
                if (b.awoken) Call(b, "OnDestroy");
                behaviours.Remove(b);
                foreach (var co in coroutines.ToList()) if (co.owner == b) { co.done = true; coroutines.Remove(co); }
            }
            c.destroyed = true;
        }

        internal static IEnumerable<T> Live<T>(bool includeInactive) where T : Object
        {
            foreach (var g in roots.ToList())
                foreach (var t in g.transform.SelfAndDescendants())
                {
                    if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                    if (t.gameObject is T gt) yield return gt;
                    foreach (var c in t.gameObject.components.ToList())
                        if (c is T ct && !c.destroyed && (includeInactive || !(c is Behaviour b) || b.enabled)) yield return ct;
                }
        }

        // ---------- coroutines ----------
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner?.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine, IEnumerator e)
        {
            foreach (var co in coroutines.ToList())
                if (co.owner == owner && (routine == null && e == null || co == routine || co.stack.Contains(e))) { co.done = true; coroutines.Remove(co); }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToList())
            {
                if (co.done) continue;
                if (co.endOfFrame != endOfFrame && co.waiting is WaitForEndOfFrame) continue;
                Step(co);
            }
        }

        static bool Ready(Coroutine co)
        {
            switch (co.waiting)
            {
                case null: return frameCount > co.yieldFrame;
                case WaitForEndOfFrame _: return co.endOfFrame;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                default: return frameCount > co.yieldFrame;
            }
        }

        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0) { co.done = true; coroutines.Remove(co); return; }
                if (co.yieldFrame != 0 || co.waiting != null)
                {
                    bool ready;
                    try { ready = Ready(co); } catch (Exception ex) { Log(ex); ready = true; }
                    if (!ready) return;
                }
                co.waiting = null; co.yieldFrame = 0;
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Log(ex); co.done = true; coroutines.Remove(co); return; }
                if (co.done) return;
                if (!more) { co.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.waiting = y; co.yieldFrame = frameCount;
                co.endOfFrame = false;
                if (y is WaitForEndOfFrame) co.endOfFrame = true;
                if (y == null) return;
            }
        }

        // ---------- Instantiate ----------
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original is GameObject go) return CloneTree(go, parent, worldPositionStays);
            if (original is Component c)
            {
                var copy = CloneTree(c.gameObject, parent, worldPositionStays);
                int i = c.gameObject.components.IndexOf(c);
                return copy.components[i];
            }
            var o = (Object)Construct(original.GetType());
            CopyFields(original, o, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            o.name = original.name + "(Clone)";
            return o;
        }

        static GameObject CloneTree(GameObject source, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            var root = Shell(source, map, pairs);
            root.name = source.name + "(Clone)";
            roots.Add(root);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            if (root.activeInHierarchy) Activate(root);
            return root;
        }

        // Builds the object tree inactive (no lifecycle yet), so fields are copied before Awake runs.
        static GameObject Shell(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            roots.Remove(go);
            go.active = source.active;
            map[source] = go;
            var st = source.transform; var tt = go.transform;
            map[st] = tt;
            tt.CopyFrom(st); tt.children.Clear(); tt.parentT = null;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Construct(c.GetType());
                copy.Attach(go);
                go.components.Add(copy);
                if (copy is Behaviour b) { behaviours.Add(b); b.on = ((Behaviour)c).on; }
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in st.children)
            {
                var cg = Shell(child.gameObject, map, pairs);
                cg.transform.parentT = tt; tt.children.Add(cg.transform);
            }
            return go;
        }

        /// <summary>
        /// Every instance field is copied here, private and non-serialized ones included, and
        /// delegate fields are left unset. Unity's Instantiate copies only serialized fields.
        /// </summary>
        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(Behaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsValueType) { f.SetValue(to, f.GetValue(from)); continue; }
                    var v = f.GetValue(from);
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    // Each UnityEvent becomes a new empty one, so the clone has no listeners.
                    // Unity's Instantiate keeps the persistent listeners of a serialized
                    // UnityEvent.
                    if (v is Events.UnityEventBase) { f.SetValue(to, Activator.CreateInstance(v.GetType())); continue; }
                    f.SetValue(to, Remap(v, map));
                }
        }

        static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (map.TryGetValue(v, out var m)) return m;
            if (v is Array a && !a.GetType().GetElementType().IsValueType)
            {
                var copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (var item in list) copy.Add(Remap(item, map));
                return copy;
            }
            // References outside the cloned tree are shared with the original rather than copied.
            // This includes arrays of value types and collections other than List<T>. Unity
            // serializes such fields and rebuilds them for the clone.
            return v;
        }
    }
}
