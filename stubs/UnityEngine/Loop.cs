// Stand-in for UnityEngine's player loop: the scene registry, messages, coroutines, destruction, level loading, Time and Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    using UnityEngine.StandIn;

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt * timeScale;
            time += deltaTime;
            realtimeSinceStartup += dt;
        }
        internal static void Reset() { time = deltaTime = realtimeSinceStartup = 0; frameCount = 0; timeScale = 1f; }
    }

    public static class Application
    {
        internal static int level;
        internal static string levelName = "";
        public static string loadedLevelName => levelName;
        public static void LoadLevel(string name) => Scene.pendingLevel = name;
        public static void Quit() => Scene.quit = true;
        public static bool isEditor => false;
        public static bool runInBackground { set { } }
        public static string dataPath => Settings.DataFolder(true);
        public static string persistentDataPath => Settings.DataFolder(true);
        public static string absoluteURL => "file://" + dataPath + "/";
        public static string srcValue => "spacecom.unity3d";
    }
}

namespace UnityEngine.StandIn
{
    internal static class Scene
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<Object> doomed = new List<Object>();
        internal static readonly List<(string name, Action build)> builders = new List<(string, Action)>();
        internal static string pendingLevel;
        internal static bool quit;
        internal static readonly List<Exception> exceptions = new List<Exception>();

        internal sealed class Messages
        {
            public MethodInfo Awake, Start, Update, LateUpdate, OnGUI, OnEnable, OnDisable, OnDestroy, OnLevelWasLoaded;
        }
        static readonly Dictionary<Type, Messages> messageCache = new Dictionary<Type, Messages>();

        static Messages MessagesOf(Type t)
        {
            if (messageCache.TryGetValue(t, out var m)) return m;
            m = new Messages
            {
                Awake = Find(t, "Awake", null), Start = Find(t, "Start", null), Update = Find(t, "Update", null),
                LateUpdate = Find(t, "LateUpdate", null), OnGUI = Find(t, "OnGUI", null), OnEnable = Find(t, "OnEnable", null),
                OnDisable = Find(t, "OnDisable", null), OnDestroy = Find(t, "OnDestroy", null),
                OnLevelWasLoaded = Find(t, "OnLevelWasLoaded", typeof(int)),
            };
            return messageCache[t] = m;
        }
        static MethodInfo Find(Type t, string name, Type arg)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (mi.Name != name || mi.IsGenericMethodDefinition) continue;
                    var ps = mi.GetParameters();
                    if (arg == null ? ps.Length == 0 : ps.Length == 1 && ps[0].ParameterType == arg) return mi;
                }
            return null;
        }

        internal static void Report(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            exceptions.Add(e);
            Debug.LogException(e);
        }
        static object Call(MonoBehaviour b, MethodInfo m, params object[] args)
        {
            if (m == null) return null;
            try { return m.Invoke(b, args); }
            catch (Exception e) { Report(e); return null; }
        }
        static void Call(Action a)
        {
            try { a(); }
            catch (Exception e) { Report(e); }
        }
        static Action Bind(MonoBehaviour b, MethodInfo m) =>
            m == null ? null : m.ReturnType == typeof(void) ? (Action)m.CreateDelegate(typeof(Action), b) : () => m.Invoke(b, null);

        // ---- components and activation ----
        internal static Component AddComponent(GameObject go, Type type, bool wake)
        {
            if (type == typeof(Transform)) return go.transform;
            if (wake)
                foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                    if (!rc.required.IsAbstract && go.GetComponent(rc.required) == null) AddComponent(go, rc.required, wake);
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = go;
            go.components.Add(c);
            if (c is MonoBehaviour b)
            {
                b.msgs = MessagesOf(type);
                behaviours.Add(b);
            }
            c.Attached();
            if (wake && go.activeInHierarchy) Wake(c);
            return c;
        }

        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour b) || b.awoken || b.dead) return;
            b.awoken = true;
            b.updateFn = Bind(b, b.msgs.Update);
            b.lateFn = Bind(b, b.msgs.LateUpdate);
            b.guiFn = Bind(b, b.msgs.OnGUI);
            Call(b, b.msgs.Awake);
            if (!b.dead && b.go.activeInHierarchy) Call(b, b.msgs.OnEnable);
        }

        internal static bool IsLive(MonoBehaviour b) => !b.dead && b.go != null && b.go.activeInHierarchy && b.awoken;

        static void Subtree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var c in go.transform.children) Subtree(c.gameObject, into);
        }

        // Runs a change that may switch objects on or off, then wakes, enables or disables what changed.
        internal static void ChangeActivation(GameObject go, Action change)
        {
            var all = new List<GameObject>();
            Subtree(go, all);
            var before = all.ConvertAll(g => g.activeInHierarchy);
            change();
            for (int i = 0; i < all.Count; i++)
            {
                bool now = all[i].activeInHierarchy;
                if (now == before[i]) continue;
                foreach (var c in all[i].components.ToArray())
                {
                    if (!(c is MonoBehaviour b) || b.dead) continue;
                    if (now && !b.awoken) Wake(b);
                    else if (b.awoken) Call(b, now ? b.msgs.OnEnable : b.msgs.OnDisable);
                }
            }
        }

        // ---- finding ----
        internal static GameObject Find(string path)
        {
            bool rooted = path.StartsWith("/");
            var parts = path.Trim('/').Split('/');
            string rest = string.Join("/", parts, 1, parts.Length - 1);
            foreach (var g in objects.ToArray())
            {
                if (g.dead || g.name != parts[0] || (rooted && g.transform.parent != null)) continue;
                var t = rest.Length == 0 ? g.transform : g.transform.Find(rest);
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        internal static List<Object> FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (var g in objects)
            {
                if (g.dead || !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) found.Add(g);
                foreach (var c in g.components) if (!c.dead && type.IsInstanceOfType(c)) found.Add(c);
            }
            return found;
        }

        // ---- destruction ----
        internal static void Destroy(Object obj)
        {
            if (!(obj is null) && !obj.dead) doomed.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.dead) return;
            if (obj is GameObject go)
            {
                foreach (var ch in go.transform.children.ToArray()) DestroyNow(ch.gameObject);
                foreach (var c in go.components.ToArray()) if (!(c is Transform)) Kill(c);
                go.transform.SetParentRaw(null);
                go.dead = go.transform.dead = true;
                objects.Remove(go);
            }
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not allowed.");
            else if (obj is Component c) Kill(c);
            else obj.dead = true;
        }

        static void Kill(Component c)
        {
            if (c is MonoBehaviour b && b.awoken)
            {
                if (IsLive(b)) Call(b, b.msgs.OnDisable);
                Call(b, b.msgs.OnDestroy);
            }
            c.Detached();
            c.dead = true;
            c.go.components.Remove(c);
        }

        static void DestroyDue()
        {
            for (int guard = 0; guard < 100 && doomed.Count > 0; guard++)
            {
                var due = doomed.ToArray();
                doomed.Clear();
                foreach (var d in due) DestroyNow(d);
            }
            behaviours.RemoveAll(b => b.dead);
            routines.RemoveAll(r => r.done);
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator e)
        {
            var c = new Coroutine { owner = owner };
            if (e == null) { c.done = true; return c; }
            c.stack.Push(e);
            Step(c);
            if (!c.done) routines.Add(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            c.waitWww = null; c.waitRoutine = null; c.resumeTime = 0; c.resumeFrame = 0; c.lastStep = Time.frameCount;
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Report(e); c.done = true; return; }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count > 0) continue;
                    c.done = true;
                    foreach (var w in routines.ToArray()) if (w.waitRoutine == c && !w.done) Step(w);
                    return;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case WaitForSeconds w: c.resumeTime = Time.time + w.seconds; return;
                    case WWW w: c.waitWww = w; return;
                    case Coroutine other: if (other.done) continue; c.waitRoutine = other; return;
                    default: c.resumeFrame = Time.frameCount + 1; return;
                }
            }
        }

        static void RunRoutines()
        {
            foreach (var c in routines.ToArray())
            {
                if (c.done || c.lastStep == Time.frameCount) continue;
                if (c.owner.dead || !c.owner.go.activeInHierarchy) { c.done = true; continue; }
                bool ready = c.waitWww != null ? c.waitWww.isDone
                    : c.waitRoutine != null ? c.waitRoutine.done
                    : c.resumeFrame > 0 ? Time.frameCount >= c.resumeFrame
                    : Time.time >= c.resumeTime;
                if (ready) Step(c);
            }
            routines.RemoveAll(r => r.done);
        }

        // ---- the frame ----
        internal static void Frame(float dt)
        {
            Time.Advance(dt);
            Input.BeginFrame();
            AudioSource.Tick(dt);
            foreach (var b in behaviours.ToArray())
            {
                if (b.started || !IsLive(b)) continue;
                b.started = true;
                if (Call(b, b.msgs.Start) is IEnumerator e) StartCoroutine(b, e);
            }
            foreach (var b in behaviours.ToArray()) if (b.started && b.updateFn != null && IsLive(b)) Call(b.updateFn);
            RunRoutines();
            foreach (var b in behaviours.ToArray()) if (b.started && b.lateFn != null && IsLive(b)) Call(b.lateFn);
            GUI.RunPasses(behaviours.FindAll(b => b.guiFn != null && b.started && IsLive(b)), Input.FrameEvents);
            DestroyDue();
            if (pendingLevel != null) LoadPending();
            Input.EndFrame();
        }

        internal static void Build(string name)
        {
            int index = builders.FindIndex(b => b.name == name);
            if (index < 0) { Debug.LogError("Level '" + name + "' couldn't be loaded because it is not registered."); return; }
            Application.level = index;
            Application.levelName = name;
            builders[index].build();
        }

        static void LoadPending()
        {
            string name = pendingLevel;
            pendingLevel = null;
            if (builders.FindIndex(b => b.name == name) < 0) { Build(name); return; }
            foreach (var g in objects.ToArray())
                if (!g.dead && !g.asset && g.transform.parent == null && !g.keep) DestroyNow(g);
            behaviours.RemoveAll(b => b.dead);
            routines.RemoveAll(r => r.done || r.owner.dead);
            try { Build(name); }
            catch (Exception e) { Report(e); }
            foreach (var b in behaviours.ToArray())
                if (b.awoken && IsLive(b)) Call(b, b.msgs.OnLevelWasLoaded, Application.level);
        }

        internal static void Reset()
        {
            foreach (var g in objects.ToArray()) DestroyNow(g);
            objects.Clear(); behaviours.Clear(); routines.Clear(); doomed.Clear(); builders.Clear(); exceptions.Clear();
            pendingLevel = null; quit = false;
        }
    }

    // Instantiate: clones a hierarchy, copies the serialized fields and points references inside it at the copies.
    internal static class Cloner
    {
        // The game instantiates prefabs only: GameObjects.
        internal static GameObject Clone(GameObject src)
        {
            if (src is null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            var root = CopyTree(src, null, map, pairs);
            root.name = src.name + "(Clone)";
            root.transform.localPosition = src.transform.position;
            root.transform.localRotation = src.transform.rotation;
            foreach (var (from, to) in pairs) CopyFields(from, to, map, 0);
            var made = new List<GameObject>();
            Collect(root, made);
            foreach (var g in made)
                if (g.activeInHierarchy) foreach (var c in g.components.ToArray()) Scene.Wake(c);
            return root;
        }

        static void Collect(GameObject g, List<GameObject> into)
        {
            into.Add(g);
            foreach (var c in g.transform.children) Collect(c.gameObject, into);
        }

        static GameObject CopyTree(GameObject src, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name) { tag = src.tag, layer = src.layer, activeFlag = src.activeFlag };
            var t = go.transform;
            t.localPosition = src.transform.localPosition; t.localRotation = src.transform.localRotation; t.localScale = src.transform.localScale;
            t.SetParentRaw(parent);
            map[src] = go; map[src.transform] = t;
            foreach (var c in src.components)
            {
                if (c is Transform || c.dead) continue;
                var d = Scene.AddComponent(go, c.GetType(), false);
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (var ch in src.transform.children) CopyTree(ch.gameObject, t, map, pairs);
            return go;
        }

        static readonly Assembly engine = typeof(Object).Assembly;

        static void CopyFields(object from, object to, Dictionary<object, object> map, int depth)
        {
            for (var t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    bool builtIn = t.Assembly == engine;
                    if (!builtIn && !(f.IsPublic || f.IsDefined(typeof(SerializeField), false))) continue;
                    if (!builtIn && !Serializable(f.FieldType)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map, depth));
                }
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]);
            if (t.Assembly == engine) return t.IsValueType;
            if (t.Assembly == typeof(object).Assembly || t.IsAbstract || t.IsInterface) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object Remap(object v, Dictionary<object, object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var r) ? r : o;
                case string _: return v;
                case Array a:
                    var na = (Array)a.Clone();
                    for (int i = 0; i < na.Length; i++) na.SetValue(Remap(na.GetValue(i), map, depth), i);
                    return na;
                case IList list when v.GetType().IsGenericType:
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in list) nl.Add(Remap(item, map, depth));
                    return nl;
            }
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || type.Assembly == engine || depth >= 7) return v;
            object copy;
            try { copy = Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return v; }
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }

    // The settings the stand-in reads (environment variables the start exports).
    internal static class Settings
    {
        internal static string DataFolder(bool create)
        {
            string d = Path.GetFullPath(Environment.GetEnvironmentVariable("SPACECOM_DATA") is string s && s.Length > 0 ? s : "data");
            if (create) Directory.CreateDirectory(d);
            return d;
        }
        internal static string ResourcesFolder =>
            Environment.GetEnvironmentVariable("SPACECOM_RESOURCES") is string s && s.Length > 0 ? Path.GetFullPath(s) : Path.Combine(AppContext.BaseDirectory, "Resources");
        internal static bool DebugBuild =>
            Environment.GetEnvironmentVariable("SPACECOM_DEBUG_BUILD") is string s && (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase));
        internal static string Hosts => Environment.GetEnvironmentVariable("SPACECOM_HOSTS") ?? "";
    }
}
