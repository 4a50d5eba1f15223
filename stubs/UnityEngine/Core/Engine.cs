// Stand-in for Unity (UnityEngine): the player loop that the host and the tests drive, frame by frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly List<(Object obj, float at)> timedDestroy = new List<(Object, float)>();
        static string pendingScene;
        static readonly Queue<Action> mainThread = new Queue<Action>();

        // Raised once per frame after the Update messages, before LateUpdate, with the frame's deltaTime (tweens).
        public static event Action<float> Updated;
        // Raised after a scene's builder ran (name of the scene).
        public static event Action<string> SceneLoaded;

        // The last URL given to Application.OpenURL.
        public static string LastOpenedURL { get; set; }
        public static bool QuitRequested { get; set; }
        // Screen and network as the game sees them.
        public static int ScreenWidth { get; set; } = 1080;
        public static int ScreenHeight { get; set; } = 1920;
        public static float ScreenDpi { get; set; } = 96f;
        public static NetworkReachability Reachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        // Input state, read by Input (GetKeyUp and GetMouseButtonDown/Up compare with the previous frame).
        public static void SetKey(KeyCode key, bool pressed) { Input.Set((int)key, pressed); }
        public static void SetMouseButton(int button, bool pressed) { Input.Set((int)KeyCode.Mouse0 + button, pressed); }
        public static Vector3 MousePosition { get { return Input.mouse; } set { Input.mouse = value; } }

        public static void RegisterScene(string name, Action builder) { scenes[name] = builder; }

        // Makes an empty prefab root for Resources.Load (kept aside from the start: its scripts get no messages until
        // instantiated) and registers it. Parent children to it before adding their components.
        public static GameObject CreatePrefab(string path, string name = null)
        {
            var go = new GameObject(name ?? System.IO.Path.GetFileName(path), false, true);
            prefabs[Normalize(path)] = go;
            return go;
        }

        internal static GameObject Prefab(string path)
        {
            prefabs.TryGetValue(Normalize(path), out var go);
            return go != null && !go.destroyed ? go : null;
        }
        internal static List<GameObject> PrefabsUnder(string folder)
        {
            var l = new List<GameObject>();
            string f = Normalize(folder);
            foreach (var kv in prefabs)
                if (!kv.Value.destroyed && (f.Length == 0 || kv.Key.StartsWith(f + "/", StringComparison.OrdinalIgnoreCase) || kv.Key.Equals(f, StringComparison.OrdinalIgnoreCase))) l.Add(kv.Value);
            return l;
        }
        static string Normalize(string p) { return (p ?? "").Replace('\\', '/').Trim('/'); }

        // Loads a scene now (outside of a frame): destroys what is not kept and runs the builder.
        public static void LoadScene(string name)
        {
            pendingScene = null;
            foreach (var go in objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.asset && !go.keepOnLoad) Lifecycle.DestroyGameObject(go);
            SceneState.Loaded(name);
            if (scenes.TryGetValue(name, out var builder))
            {
                try { builder(); } catch (Exception e) { Debug.LogException(e); }
            }
            else Debug.LogWarning("Scene '" + name + "' has no builder registered (Engine.RegisterScene).");
            SceneLoaded?.Invoke(name);
        }
        internal static void RequestScene(string name) { pendingScene = name; }

        // Runs an action on the player loop (from another thread): at the start of the next frame.
        public static void Post(Action a) { lock (mainThread) mainThread.Enqueue(a); }

        // One frame of the player loop.
        public static void Tick(float seconds)
        {
            Time.Advance(seconds);
            Input.BeginFrame();
            while (true)
            {
                Action a;
                lock (mainThread) { if (mainThread.Count == 0) break; a = mainThread.Dequeue(); }
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
            // Start before the first Update (a few passes: a Start may add scripts).
            for (int pass = 0; pass < 4; pass++)
            {
                bool any = false;
                foreach (var b in Scripts())
                    if (!b.started && b.awoken && b.enabled && !b.destroyed && b.gameObject.Live)
                    {
                        b.started = true; any = true;
                        Lifecycle.Call(b, "Start");
                    }
                if (!any) break;
            }
            Time.inFixedTimeStep = true;
            // FixedUpdate runs exactly once per Tick, whatever the seconds passed, while Unity
            // runs it once per fixed timestep, so zero or several times in a frame.
            Message("FixedUpdate");
            Time.inFixedTimeStep = false;
            Message("Update");
            try { Updated?.Invoke(Time.deltaTime); } catch (Exception e) { Debug.LogException(e); }
            Coroutines.StepAll(false);
            Coroutines.RunInvokes();
            Message("LateUpdate");
            Coroutines.StepAll(true);
            EndOfFrame();
        }

        static void Message(string name)
        {
            foreach (var b in Scripts())
                if (b.started && b.enabled && !b.destroyed && b.gameObject.Live && Lifecycle.Has(b, name)) Lifecycle.Call(b, name);
        }

        static List<Behaviour> Scripts()
        {
            var l = new List<Behaviour>();
            foreach (var go in objects.ToArray())
                if (!go.destroyed) foreach (var c in go.components) if (c is MonoBehaviour b) l.Add(b);
            return l;
        }

        static void EndOfFrame()
        {
            for (int i = timedDestroy.Count - 1; i >= 0; i--)
                if (timedDestroy[i].at <= Time.time) { pendingDestroy.Add(timedDestroy[i].obj); timedDestroy.RemoveAt(i); }
            while (pendingDestroy.Count > 0)
            {
                var list = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var o in list) DestroyNow(o);
            }
            if (pendingScene != null) LoadScene(pendingScene);
        }

        // Tests: destroy everything, forget scenes, prefabs, coroutines, time, input and a purchase's approval.
        public static void Reset()
        {
            foreach (var go in objects.ToArray())
                if (!go.destroyed && go.transform.parent == null) Lifecycle.DestroyGameObject(go);
            objects.Clear();
            scenes.Clear();
            prefabs.Clear();
            pendingDestroy.Clear();
            timedDestroy.Clear();
            pendingScene = null;
            lock (mainThread) mainThread.Clear();
            Coroutines.Clear();
            Time.Reset();
            Input.Reset();
            Purchasing.TestStore.Reset();
            SceneState.Loaded("");
            PlayerPrefs.Forget();
            LastOpenedURL = null;
            QuitRequested = false;
            ScreenWidth = 1080; ScreenHeight = 1920; ScreenDpi = 96f;
            Reachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            Updated = null;
            SceneLoaded = null;
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if ((object)obj == null) return;
            if (t > 0) timedDestroy.Add((obj, Time.time + t));
            else if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
        }
        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.destroyed) return;
            if (obj is GameObject go) Lifecycle.DestroyGameObject(go);
            else if (obj is Component c) Lifecycle.DestroyComponent(c);
            else obj.destroyed = true;
        }
        internal static void KeepOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        internal static void Register(GameObject go) { objects.Add(go); }
        internal static void Unregister(GameObject go) { objects.Remove(go); }
        internal static IEnumerable<GameObject> AllObjects() { return objects.ToArray(); }
        internal static IEnumerable<GameObject> Roots()
        {
            foreach (var go in objects.ToArray()) if (!go.destroyed && !go.asset && go.transform.parent == null) yield return go;
        }
        internal static List<Object> FindLive(Type type)
        {
            var l = new List<Object>();
            foreach (var go in objects.ToArray())
            {
                if (!go.Live) continue;
                if (type.IsInstanceOfType(go)) l.Add(go);
                else if (typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(Object))
                    foreach (var c in go.components) if (!c.destroyed && type.IsInstanceOfType(c)) l.Add(c);
            }
            return l;
        }
    }
}
