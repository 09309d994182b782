// Stand-in for the game engine's runtime (UnityEngine): the frame loop with its lifecycle calls,
// coroutines, prefabs and Instantiate, Destroy, scenes, Time, Input, Debug and Application.
// Engine is the driver that play/ and the tests use to do the engine's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> pending = new List<GameObject>();
        private static readonly List<GameObject> live = new List<GameObject>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly HashSet<Object> toDestroy = new HashSet<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        private static float fixedTime;
        private static bool building;
        public static bool quitRequested;

        public static void RegisterScene(string path, Action build) => scenes[path] = build;

        /// <summary>A template outside every scene, never started or found.</summary>
        public static GameObject Prefab(string name) => new GameObject(name) { isPrefab = true };

        private static long created;

        internal static void Created(GameObject go)
        {
            go.order = ++created;
            if (!building) pending.Add(go);
        }

        public static IEnumerable<GameObject> Objects => live.Where(g => !g.destroyed);

        internal static IEnumerable<T> Find<T>() => live.Where(g => !g.destroyed && g.activeInHierarchy)
            .SelectMany(g => g.components).Where(c => !c.destroyed).OfType<T>();

        /// <summary>Brings objects created since the last call to life (Awake, OnEnable).</summary>
        public static void WakePending()
        {
            while (pending.Count > 0)
            {
                var batch = pending.ToList();
                pending.Clear();
                batch.RemoveAll(g => g.destroyed || g.transform.root.gameObject.isPrefab);
                foreach (var g in batch) { g.alive = true; live.Add(g); }
                live.Sort((a, b) => a.order.CompareTo(b.order));
                foreach (var g in batch) if (g.activeInHierarchy) Wake(g, false);
            }
        }

        internal static void Wake(GameObject go, bool children = true)
        {
            foreach (var c in go.components.ToList().OfType<Behaviour>()) Awaken(c);
            if (children)
                foreach (var child in go.transform.children.ToList())
                    if (child.gameObject.active) Wake(child.gameObject);
        }

        internal static void Awaken(Component c)
        {
            if (c is not Behaviour b) return;
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b.enabled && !b.destroyed) Send(b, "OnEnable");
        }

        /// <summary>Calls a message method found by name at any access level, as the engine does.</summary>
        public static bool Send(Component target, string message, params object[] args)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                messages[(type, message)] = method;
            }
            if (method == null) return false;
            Invoke(() => method.Invoke(target, args));
            return true;
        }

        /// <summary>Runs script code; an exception is printed and the frame goes on, as in the engine.</summary>
        internal static void Invoke(Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                Console.WriteLine($"Exception: {e.GetType().Name}: {e.Message}\n{e.StackTrace?.Split('\n')[0]}");
            }
        }

        private static IEnumerable<Behaviour> Running() =>
            live.ToList().Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<Behaviour>().ToList())
                .Where(b => b.awoken && b.enabled && !b.destroyed && !b.doomed && !Doomed(b.transform) && b.gameObject.activeInHierarchy);

        private static bool Doomed(Transform t) => t != null && (t.gameObject.doomed || Doomed(t.parent));

        /// <summary>One frame of dt seconds: Start, fixed updates and physics, Update, coroutines,
        /// LateUpdate, then destruction and scene loads.</summary>
        public static void Step(float dt)
        {
            WakePending();
            Input.BeginFrame();
            Time.deltaTime = dt;
            foreach (var b in Running().Where(b => !b.started).ToList())
            {
                b.started = true;
                Send(b, "Start");
            }
            fixedTime += dt;
            while (fixedTime >= Time.fixedDeltaTime)
            {
                fixedTime -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                foreach (var b in Running()) if (b.started) Send(b, "FixedUpdate");
                Physics.Simulate();
            }
            Time.time += dt;
            Time.deltaTime = dt;
            foreach (var b in Running()) if (b.started) Send(b, "Update");
            RunCoroutines();
            foreach (var b in Running()) if (b.started) Send(b, "LateUpdate");
            EndFrame();
        }

        private static void EndFrame()
        {
            while (toDestroy.Count > 0)
            {
                var batch = toDestroy.ToList();
                toDestroy.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
            Input.EndFrame();
            SceneManager.LoadPending();
            WakePending();
        }

        internal static void Destroy(Object obj)
        {
            if (obj) { toDestroy.Add(obj); obj.doomed = true; }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList()) DestroyNow(c);
                go.destroyed = true;
                go.transform.parent?.children.Remove(go.transform);
                live.Remove(go);
                pending.Remove(go);
            }
            else if (obj is Component c)
            {
                // Only OnDestroy is sent here; Unity first calls OnDisable on a behaviour that is
                // enabled.
                if (c is Behaviour b && b.awoken) Send(b, "OnDestroy");
                c.destroyed = true;
                c.gameObject.components.Remove(c);
                coroutines.ForEach(r => { if (r.owner == c) r.stopped = true; });
            }
            else obj.destroyed = true;
        }

        /// <summary>Destroys every live object not kept by DontDestroyOnLoad (a scene load).</summary>
        internal static void ClearScene(bool keptToo = false)
        {
            foreach (var g in live.Concat(pending).ToList())
                if (g.transform.parent == null && (keptToo || !g.keepOnLoad)) DestroyNow(g);
        }

        /// <summary>Destroys every object, kept ones included: a fresh world for the next test.</summary>
        public static void Reset()
        {
            ClearScene(keptToo: true);
            coroutines.Clear();
            toDestroy.Clear();
            Input.Clear();
            quitRequested = false;
        }

        internal static void BuildScene(Action build)
        {
            build();
            WakePending();
        }

        #region Coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            if (routine == null) { co.done = true; return co; }
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        private static object Waiting(Coroutine co) => co.stack.Count > 0 ? co.stack.Peek().Current : null;

        private static void RunCoroutines()
        {
            foreach (var co in coroutines.ToList())
            {
                if (co.done || co.stopped) continue;
                if (Waiting(co) is Coroutine other && !other.done && !other.stopped) continue;
                if (co.resumeAt > Time.time + 1e-4f) continue;
                Advance(co);
            }
            coroutines.RemoveAll(c => c.done || c.stopped);
        }

        private static void Advance(Coroutine co)
        {
            while (co.stack.Count > 0 && !co.stopped && co.owner)
            {
                bool moved = false;
                Invoke(() => moved = co.stack.Peek().MoveNext());
                if (co.stopped) return;
                if (!moved) { co.stack.Pop(); continue; }
                object current = co.stack.Peek().Current;
                co.resumeAt = current is WaitForSeconds w ? Time.time + w.seconds : 0;
                if (current is IEnumerator nested) { co.stack.Push(nested); continue; }
                return;
            }
            co.done = true;
        }

        #endregion

        #region Instantiate

        internal static T Clone<T>(T original, Vector3? position, Quaternion? rotation) where T : Object
        {
            var source = original is Component oc ? oc.gameObject : original as GameObject;
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            var copies = new List<(Component from, Component to)>();
            bool wasBuilding = building;
            building = true;
            var root = CopyHierarchy(source, null, map, copies);
            building = wasBuilding;
            root.name = source.name + "(Clone)";
            root.transform.localPosition = position ?? source.transform.position;
            root.transform.localRotation = rotation ?? source.transform.rotation;
            foreach (var (from, to) in copies) CopyFields(from, to, map);
            var all = new List<GameObject>();
            Collect(root, all);
            foreach (var g in all) { g.alive = true; live.Add(g); }
            if (root.activeInHierarchy) Wake(root);
            return (T)map[original];
        }

        private static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (var child in go.transform.children) Collect(child.gameObject, all);
        }

        private static GameObject CopyHierarchy(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> copies)
        {
            var dst = new GameObject(src.name) { tag = src.tag, layer = src.layer, active = src.active };
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.transform.SetParent(parent, false);
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            foreach (var c in src.components.Skip(1))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObject = dst;
                dst.components.Add(copy);
                map[c] = copy;
                copies.Add((c, copy));
            }
            foreach (var child in src.transform.children) CopyHierarchy(child.gameObject, dst.transform, map, copies);
            return dst;
        }

        /// <summary>The fields the engine serializes: public or [SerializeField], of a serializable type.</summary>
        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType))
                        yield return f;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(from.GetType())) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        /// <summary>A new component's serialized lists and arrays are empty, never null.</summary>
        internal static void InitSerialized(Component c)
        {
            foreach (var f in SerializedFields(c.GetType()))
                if (f.GetValue(c) == null && (f.FieldType.IsArray || f.FieldType.IsGenericType))
                    f.SetValue(c, f.FieldType.IsArray ? Array.CreateInstance(f.FieldType.GetElementType(), 0) : Activator.CreateInstance(f.FieldType));
        }

        private static bool Serializable(Type t) => t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || t.IsArray || typeof(UnityEventBase).IsAssignableFrom(t) || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case UnityEventBase e: return e.Copy(o => (Object)Remap(o, map));
                case Array a:
                    var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) array.SetValue(Remap(a.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(Remap(item, map));
                    return newList;
                default: return value;
            }
        }

        #endregion
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        /// <summary>
        /// Fixed at 0.02 with no setter, unlike in Unity, where 0.02 is only the default and
        /// scripts may change it.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
    }

    public static class Application
    {
        /// <summary>
        /// Only raises quitRequested, which the driver reads; nothing stops here, unlike in Unity,
        /// where Quit ends the player.
        /// </summary>
        public static void Quit() => Engine.quitRequested = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which shows the ray in the scene view.
        /// </summary>
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which draws the sphere in the scene view.
        /// </summary>
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    /// <summary>
    /// The values here run from 0 in declaration order, so casting a key to int gives other numbers
    /// than Unity's KeyCode, where A is 97 and Space is 32.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), once = new HashSet<KeyCode>();
        private static HashSet<KeyCode> current = new HashSet<KeyCode>(), previous = new HashSet<KeyCode>();
        private static float scroll, frameScroll;
        /// <summary>
        /// Settable and starting at a fixed point here, whereas Unity's mousePosition is read-only
        /// and follows the pointer.
        /// </summary>
        public static Vector3 mousePosition { get; set; } = new Vector3(960, 540, 0);

        /// <summary>Holds the key down for the next frame only.</summary>
        public static void Press(KeyCode key) => once.Add(key);
        public static void Hold(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
        public static void Scroll(float delta) => scroll += delta;

        internal static void BeginFrame()
        {
            current = new HashSet<KeyCode>(held.Concat(once));
            once.Clear();
            frameScroll = scroll;
            scroll = 0;
        }

        internal static void EndFrame() => previous = current;

        internal static void Clear()
        {
            held.Clear();
            once.Clear();
            current.Clear();
            previous.Clear();
        }

        public static bool GetKey(KeyCode key) => current.Contains(key);
        public static bool GetKeyDown(KeyCode key) => current.Contains(key) && !previous.Contains(key);

        /// <summary>
        /// An unknown axis name gives 0 here, where Unity throws an ArgumentException for an axis
        /// that is not set up; only keyboard keys feed the two axes.
        /// </summary>
        public static float GetAxisRaw(string axisName) => axisName switch
        {
            "Horizontal" => Axis(KeyCode.D, KeyCode.RightArrow) - Axis(KeyCode.A, KeyCode.LeftArrow),
            "Vertical" => Axis(KeyCode.W, KeyCode.UpArrow) - Axis(KeyCode.S, KeyCode.DownArrow),
            _ => 0
        };

        /// <summary>
        /// Horizontal and Vertical give the raw -1, 0 or 1 with no smoothing, unlike Unity's
        /// GetAxis, which eases toward the target value.
        /// </summary>
        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? frameScroll : GetAxisRaw(axisName);

        private static float Axis(KeyCode key, KeyCode alternative) => GetKey(key) || GetKey(alternative) ? 1 : 0;
    }
}
