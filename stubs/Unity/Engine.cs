// Stand-in for the Unity player loop: the lifecycle messages (Awake, OnEnable, Start, Update,
// LateUpdate, OnDisable, OnDestroy, OnApplicationFocus) in script execution order, coroutines and
// their yield instructions, Destroy at the end of the frame, scene loads through registered scene
// builders, the scene's blank placeholders, Instantiate's cloning, and a SynchronizationContext on
// the main loop. PlayerLoop is what the start (player/) and the tests drive.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The start's handle on the engine: scenes, execution order, frames.</summary>
    public static class PlayerLoop
    {
        public static bool QuitRequested => Engine.s_quit;

        /// <summary>Unity keeps this in the project settings: lower runs first, default 0.</summary>
        public static void SetExecutionOrder(Type type, int order) => Engine.s_orders[type] = order;

        public static void RegisterScene(string name, Action build) => Engine.s_scene_builders[name] = build;

        /// <summary>Loads a scene now (a start-up load; the game's own loads wait for the frame's end).</summary>
        public static void LoadScene(string name) => Engine.DoLoadScene(name);

        /// <summary>While the returned scope is open, new GameObjects are prefab assets: never awake, not in a scene.</summary>
        public static IDisposable BuildingAssets() => new AssetScope();

        /// <summary>Gives each unset serialized reference below root a blank placeholder.</summary>
        public static void FillPlaceholders(GameObject root) => Placeholders.Fill(root);

        /// <summary>A new child object, a UI object (with a RectTransform) under a UI object.</summary>
        public static GameObject NewChild(GameObject parent, string name) => Placeholders.Child(parent, name);

        public static void RunFrame() => Engine.RunFrame();

        /// <summary>Runs frames (about 60 a second) until the condition holds or the time runs out.</summary>
        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            var end = Time.realtimeSinceStartup + seconds;
            while (!condition())
            {
                if (Time.realtimeSinceStartup > end || Engine.s_quit) return false;
                RunFrame();
                Thread.Sleep(15);
            }
            return true;
        }

        public static void RunFor(float seconds) => RunUntil(() => false, seconds);

        /// <summary>Ends every object and all engine state, as a fresh start of the player.</summary>
        public static void Reset() => Engine.Reset();

        public static void Quit() => Engine.s_quit = true;

        public static IEnumerable<GameObject> RootObjects() => Engine.SceneObjects().Where(g => g.transform.parent == null);

        sealed class AssetScope : IDisposable
        {
            readonly bool m_was = Engine.s_building_assets;
            public AssetScope() { Engine.s_building_assets = true; }
            public void Dispose() { Engine.s_building_assets = m_was; }
        }
    }

    internal static class Engine
    {
        internal static readonly Dictionary<Type, int> s_orders = new Dictionary<Type, int>();
        internal static readonly Dictionary<string, Action> s_scene_builders = new Dictionary<string, Action>();
        internal static List<GameObject> s_objects = new List<GameObject>();
        internal static List<Behaviour> s_behaviours = new List<Behaviour>();
        internal static List<Coroutine> s_coroutines = new List<Coroutine>();
        static List<(Object obj, float time)> s_destroy_queue = new List<(Object, float)>();
        internal static bool s_building_assets, s_deferred, s_quit;
        internal static string s_pending_scene;
        internal static Action s_scene_loaded;
        internal static string s_active_scene = "";
        static long s_sequence;
        static readonly MainLoopContext s_context = new MainLoopContext();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => s_objects.Add(go);

        internal static IEnumerable<GameObject> SceneObjects() => s_objects.Where(g => g.IsLive).ToList();

        internal static int RootIndex(Transform t) => SceneObjects().Where(g => g.transform.parent == null).ToList().IndexOf(t.gameObject);

        internal static IEnumerable<Behaviour> SortedBehaviours() =>
            s_behaviours.Where(b => !b.m_destroyed && b.gameObject.IsLive).OrderBy(b => b.m_order).ThenBy(b => b.m_sequence).ToList();

        static int OrderOf(Type t)
        {
            for (; t != null; t = t.BaseType) if (s_orders.TryGetValue(t, out var o)) return o;
            return 0;
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name);
            return s_methods[(type, name)] = m;
        }

        /// <summary>Calls a message by name, as Unity does: private methods too; an IEnumerator result runs as a coroutine.</summary>
        internal static void Call(Behaviour b, string name, object arg = null)
        {
            var m = FindMethod(b.GetType(), name);
            if (m == null) return;
            try
            {
                var ps = m.GetParameters();
                var result = m.Invoke(b, ps.Length == 0 ? null : new[] { arg ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) });
                // Here any message that returns an IEnumerator starts a coroutine. Unity allows
                // that for Start and some event messages, but reports an error for Awake, Update
                // and LateUpdate.
                if (result is IEnumerator e && b is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void ComponentAdded(Component c)
        {
            if (!(c is Behaviour b)) return;
            b.m_order = OrderOf(b.GetType());
            b.m_sequence = s_sequence++;
            s_behaviours.Add(b);
            if (!s_deferred && b.gameObject.IsLive && b.gameObject.activeInHierarchy) Wake(b);
        }

        static void Wake(Behaviour b)
        {
            if (!b.m_awoken) { b.m_awoken = true; Call(b, "Awake"); }
            if (!b.m_destroyed && b.m_Enabled && !b.m_on_enable_called && b.gameObject.activeInHierarchy)
            {
                b.m_on_enable_called = true;
                Call(b, "OnEnable");
            }
        }

        static void Sleep(Behaviour b)
        {
            if (b.m_on_enable_called) { b.m_on_enable_called = false; Call(b, "OnDisable"); }
        }

        static IEnumerable<Behaviour> BehavioursBelow(GameObject go) =>
            go.GetComponentsInChildren<Behaviour>(true).OrderBy(b => b.m_order).ThenBy(b => b.m_sequence).ToList();

        internal static void ActivationChanged(GameObject go, bool active)
        {
            if (s_deferred || !go.IsLive) return;
            foreach (var b in BehavioursBelow(go))
            {
                if (b.m_destroyed || b.gameObject.activeInHierarchy != active) continue;
                if (active) Wake(b);
                else
                {
                    Sleep(b);
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (s_deferred || !b.gameObject.IsLive || !b.gameObject.activeInHierarchy) return;
            if (b.m_Enabled) Wake(b); else Sleep(b);
        }

        internal static void DestroyLater(Object obj, float t) => s_destroy_queue.Add((obj, Time.time + t));

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj)) return;
            if (obj is GameObject go)
            {
                foreach (var b in BehavioursBelow(go)) { if (!b.m_destroyed) EndBehaviour(b); }
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.transform.m_parent = null;
                MarkDestroyed(go);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c)
            {
                if (c is Behaviour b) EndBehaviour(b);
                c.gameObject.m_components.Remove(c);
                c.m_destroyed = true;
            }
            else obj.m_destroyed = true;
        }

        static void EndBehaviour(Behaviour b)
        {
            if (b.gameObject.IsLive)
            {
                if (b.gameObject.activeInHierarchy) Sleep(b);
                if (b.m_awoken) Call(b, "OnDestroy");
            }
            if (b is MonoBehaviour mb) mb.StopAllCoroutines();
            b.m_destroyed = true;
            s_behaviours.Remove(b);
        }

        static void MarkDestroyed(GameObject go)
        {
            foreach (var ch in go.transform.m_children.ToArray()) MarkDestroyed(ch.gameObject);
            foreach (var c in go.m_components) c.m_destroyed = true;
            go.m_destroyed = true;
            s_objects.Remove(go);
        }

        internal static void DoLoadScene(string name)
        {
            if (!s_scene_builders.TryGetValue(name, out var build))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            foreach (var go in SceneObjects().Where(g => g.transform.parent == null && !g.m_dont_destroy).ToList()) DestroyNow(go);
            s_active_scene = name;
            var before = new HashSet<GameObject>(s_objects);
            s_deferred = true;
            try
            {
                build();
                foreach (var go in s_objects.Where(g => !before.Contains(g) && g.IsLive && g.transform.parent == null).ToList())
                    Placeholders.Fill(go);
            }
            finally { s_deferred = false; }
            foreach (var b in SortedBehaviours().Where(b => !b.m_awoken && b.gameObject.activeInHierarchy)) if (!b.m_destroyed) Wake(b);
            var loaded = s_scene_loaded;
            s_scene_loaded = null;
            loaded?.Invoke();
        }

        internal static void RunFrame()
        {
            SynchronizationContext.SetSynchronizationContext(s_context);
            Time.NextFrame();
            Input.NextFrame();
            // This coroutine step runs exactly once per frame, and no behaviour's FixedUpdate
            // message is ever called. Unity calls FixedUpdate on a fixed timestep, so it may run
            // zero, one or several times in a frame.
            StepCoroutines(Coroutine.Phase.FixedUpdate);
            foreach (var b in SortedBehaviours())
                if (!b.m_started && b.m_awoken && b.isActiveAndEnabled && !b.m_destroyed) { b.m_started = true; Call(b, "Start"); }
            foreach (var b in SortedBehaviours())
                if (b.m_started && b.isActiveAndEnabled && !b.m_destroyed) Call(b, "Update");
            StepCoroutines(Coroutine.Phase.Update);
            s_context.RunPosted();
            foreach (var b in SortedBehaviours())
                if (b.m_started && b.isActiveAndEnabled && !b.m_destroyed) Call(b, "LateUpdate");
            StepCoroutines(Coroutine.Phase.EndOfFrame);
            foreach (var item in s_destroy_queue.Where(d => d.time <= Time.time).ToList())
            {
                s_destroy_queue.Remove(item);
                DestroyNow(item.obj);
            }
            if (s_pending_scene != null)
            {
                var name = s_pending_scene;
                s_pending_scene = null;
                DoLoadScene(name);
            }
        }

        static void StepCoroutines(Coroutine.Phase phase)
        {
            foreach (var c in s_coroutines.ToList())
            {
                if (c.m_done) continue;
                if (Object.IsNull(c.m_owner) || !c.m_owner.gameObject.activeInHierarchy) { c.Stop(); continue; }
                if (c.Ready(phase)) c.Step();
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        internal static void Reset()
        {
            foreach (var go in s_objects.Where(g => g.transform.parent == null).ToList())
            {
                if (go.IsLive) DestroyNow(go); else MarkDestroyed(go);
            }
            s_objects.Clear();
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_destroy_queue.Clear();
            s_pending_scene = null;
            s_quit = false;
            s_context.Clear();
            Time.Reset();
            Input.Reset();
        }

        sealed class MainLoopContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> m_queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => m_queue.Enqueue((d, state));
            /// <summary>
            /// Send always runs the callback at once on the calling thread. Unity's main-thread
            /// context, called from another thread, queues the callback and blocks until the main
            /// loop has run it.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
            internal void Clear() { while (m_queue.TryDequeue(out _)) { } }
            internal void RunPosted()
            {
                // What the callbacks post again waits for the next frame.
                for (int n = m_queue.Count; n > 0 && m_queue.TryDequeue(out var item); n--)
                {
                    try { item.cb(item.state); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => m_predicate();
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
        /// <summary>
        /// A handler added after Complete is never called in this stub. Unity calls a handler that
        /// is registered after the operation has already completed right away.
        /// </summary>
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, EndOfFrame, FixedUpdate }

        internal MonoBehaviour m_owner;
        internal IEnumerator m_root;
        internal string m_method_name;
        internal bool m_done;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        object m_wait;
        float m_wait_until;
        int m_yield_frame;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string method_name)
        {
            var c = new Coroutine { m_owner = owner, m_root = routine, m_method_name = method_name };
            c.m_stack.Push(routine);
            owner.m_coroutines.Add(c);
            Engine.s_coroutines.Add(c);
            c.Step();
            return c;
        }

        internal void Stop()
        {
            m_done = true;
            m_owner?.m_coroutines.Remove(this);
        }

        internal bool Ready(Phase phase)
        {
            switch (m_wait)
            {
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case WaitForFixedUpdate _: return phase == Phase.FixedUpdate && Time.frameCount > m_yield_frame;
                case WaitForSeconds _: return phase == Phase.Update && Time.time >= m_wait_until;
                case Coroutine c: return phase == Phase.Update && c.m_done;
                case AsyncOperation op: return phase == Phase.Update && op.isDone;
                default: return phase == Phase.Update && Time.frameCount > m_yield_frame;
            }
        }

        internal void Step()
        {
            while (!m_done)
            {
                var top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (m_done) return;
                if (!more)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0) { Stop(); return; }
                    continue;
                }
                var current = top.Current;
                m_yield_frame = Time.frameCount;
                m_wait = current;
                if (current is IEnumerator nested) { m_stack.Push(nested); m_wait = null; continue; }
                if (current is WaitForSeconds w) m_wait_until = Time.time + w.m_seconds;
                return;
            }
        }
    }

    /// <summary>The scene stand-in: blank placeholders for unset serialized references.</summary>
    internal static class Placeholders
    {
        internal static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null);

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f)) yield return f;
        }

        internal static void Fill(GameObject root)
        {
            foreach (var c in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (c.GetType().Assembly != typeof(Object).Assembly) FillObject(c, c.gameObject, 0);
        }

        static void FillObject(object target, GameObject owner, int depth)
        {
            foreach (var f in SerializedFields(target.GetType()))
            {
                var value = f.GetValue(target);
                var filled = FillValue(f.FieldType, value, f.Name, owner, depth);
                if (!ReferenceEquals(filled, value) || f.FieldType.IsValueType) f.SetValue(target, filled);
            }
        }

        static object FillValue(Type type, object value, string name, GameObject owner, int depth)
        {
            if (type == typeof(string)) return value ?? "";
            if (typeof(Object).IsAssignableFrom(type))
                return value is Object o && !Object.IsNull(o) ? value : Blank(type, name, owner, depth);
            if (type.IsArray)
            {
                var et = type.GetElementType();
                var arr = value as Array ?? Array.CreateInstance(et, 0);
                if (typeof(Object).IsAssignableFrom(et) || IsSerializableClass(et))
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(FillValue(et, arr.GetValue(i), name + "_" + i, owner, depth), i);
                return arr;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return value ?? Activator.CreateInstance(type);
            if (IsSerializableClass(type) && depth < 4)
            {
                value ??= Activator.CreateInstance(type, true);
                FillObject(value, owner, depth + 1);
                return value;
            }
            return value;
        }

        static bool IsSerializableClass(Type t) =>
            t.IsSerializable && !t.IsPrimitive && !t.IsEnum && t != typeof(string) && t.Namespace != "System" && !typeof(Delegate).IsAssignableFrom(t)
            && !(t.IsGenericType);

        /// <summary>A blank child of owner; under a UI object it is a UI object too.</summary>
        internal static GameObject Child(GameObject owner, string name)
        {
            var go = new GameObject(name);
            if (owner.transform is RectTransform) go.AddComponent<RectTransform>();
            go.transform.SetParent(owner.transform, false);
            return go;
        }

        static Object Blank(Type type, string name, GameObject owner, int depth)
        {
            if (type == typeof(GameObject) || type == typeof(Object)) return Child(owner, name);
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (type.IsAbstract || type.IsInterface || depth > 3) return null;
                var go = Child(owner, name);
                var c = go.AddComponent(type);
                foreach (var mb in go.GetComponents<MonoBehaviour>())
                    if (mb.GetType().Assembly != typeof(Object).Assembly) FillObject(mb, go, depth + 1);
                return c;
            }
            if (type.IsAbstract) return null;
            var asset = (Object)Activator.CreateInstance(type, true);
            asset.name = name;
            return asset;
        }
    }

    /// <summary>Instantiate: clones a hierarchy with its components' serialized fields; references inside the clone point into the clone.</summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool world_stays, Vector3? position, Quaternion? rotation)
        {
            if (original is GameObject go) return CloneRoot(go, parent, world_stays, position, rotation);
            if (original is Component c) return CloneRoot(c.gameObject, parent, world_stays, position, rotation).GetComponents<Component>()[c.gameObject.m_components.IndexOf(c)];
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<Object, Object>());
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static GameObject CloneRoot(GameObject original, Transform parent, bool world_stays, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            var was_deferred = Engine.s_deferred;
            var was_assets = Engine.s_building_assets;
            Engine.s_deferred = true;
            Engine.s_building_assets = false;
            GameObject copy;
            try
            {
                copy = CloneTree(original, map);
                copy.name = original.name + "(Clone)";
                foreach (var pair in map.Where(p => p.Key is Component).ToList())
                    CopyFields(pair.Key, pair.Value, map);
                var t = copy.transform;
                if (position.HasValue) { t.m_local_position = position.Value; t.m_local_rotation = rotation.Value; }
                else if (world_stays) { t.m_local_position = original.transform.position; t.m_local_rotation = original.transform.rotation; t.m_local_scale = original.transform.lossyScale; }
                if (parent != null) t.SetParent(parent, world_stays || position.HasValue);
            }
            finally { Engine.s_deferred = was_deferred; Engine.s_building_assets = was_assets; }
            if (!was_deferred) Engine.ActivationChanged(copy, copy.activeInHierarchy);
            return copy;
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name) { tag = src.tag, layer = src.layer, hideFlags = src.hideFlags };
            dst.m_active_self = src.m_active_self;
            map[src] = dst;
            foreach (var c in src.m_components)
            {
                if (c.m_destroyed) continue;
                Component dc;
                if (c is Transform st)
                {
                    if (st is RectTransform sr) { var dr = dst.AddComponent<RectTransform>(); dr.anchorMin = sr.anchorMin; dr.anchorMax = sr.anchorMax; dr.pivot = sr.pivot; dr.sizeDelta = sr.sizeDelta; }
                    dc = dst.transform;
                    dc.transform.m_local_position = st.m_local_position;
                    dc.transform.m_local_rotation = st.m_local_rotation;
                    dc.transform.m_local_scale = st.m_local_scale;
                }
                else
                {
                    dc = (Component)Activator.CreateInstance(c.GetType(), true);
                    dc.m_game_object = dst;
                    dst.m_components.Add(dc);
                    Engine.ComponentAdded(dc);
                }
                map[c] = dc;
            }
            foreach (var ch in src.transform.m_children)
            {
                if (ch.m_destroyed) continue;
                var cc = CloneTree(ch.gameObject, map);
                cc.transform.m_parent = dst.transform;
                dst.transform.m_children.Add(cc.transform);
            }
            return dst;
        }

        static IEnumerable<FieldInfo> CopiedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Placeholders.IsSerialized(f) || (t.Assembly == typeof(Object).Assembly && !f.IsInitOnly && f.Name != "m_coroutines"
                        && f.Name != "m_awoken" && f.Name != "m_started" && f.Name != "m_on_enable_called" && f.Name != "m_order" && f.Name != "m_sequence"))
                        yield return f;
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            if (src is Transform) return;
            foreach (var f in CopiedFields(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return value;
                case Array arr:
                    var copy = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length);
                    for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var nl = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) nl.Add(CopyValue(item, map));
                    return nl;
                case Events.UnityEventBase ev: return ev.CloneWith(o => map.TryGetValue(o, out var r) ? r : o);
            }
            var type = value.GetType();
            if ((type.IsClass || !type.IsPrimitive && !type.IsEnum) && type.IsSerializable && !typeof(Delegate).IsAssignableFrom(type) && type.Namespace != "System")
            {
                var copy = Activator.CreateInstance(type, true);
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(copy, CopyValue(f.GetValue(value), map));
                return copy;
            }
            return value;
        }
    }
}
