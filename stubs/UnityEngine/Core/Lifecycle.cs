// Stand-in for Unity (UnityEngine): sends the script messages (Awake, OnEnable, Start, Update, ...) by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static MethodInfo Find(Type type, string name)
        {
            var key = (type, name);
            if (cache.TryGetValue(key, out var m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (var mi in t.GetMethods(Flags))
                    if (mi.Name == name && !mi.IsGenericMethodDefinition && mi.GetParameters().Length <= 1) { m = mi; break; }
                if (m != null) break;
            }
            cache[key] = m;
            return m;
        }

        internal static object Call(Object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try
            {
                var ps = m.GetParameters();
                object r = m.Invoke(target, ps.Length == 0 ? null : new[] { arg ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) });
                // Any message that returns an IEnumerator is started as a coroutine here, Awake
                // and Update included; Unity does this only for some messages, such as Start.
                if (r is IEnumerator routine && target is MonoBehaviour mb && !mb.destroyed) Coroutines.Start(mb, routine);
                return r;
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            catch (Exception e) { Debug.LogException(e, target); }
            return null;
        }

        internal static bool Has(Object target, string name) { return Find(target.GetType(), name) != null; }

        internal static bool CallByName(MonoBehaviour mb, string name, object value)
        {
            if (!Has(mb, name)) return false;
            Call(mb, name, value);
            return true;
        }

        static IEnumerable<GameObject> Subtree(GameObject go, bool activeOnly)
        {
            var stack = new Stack<GameObject>();
            stack.Push(go);
            while (stack.Count > 0)
            {
                var g = stack.Pop();
                if (g.destroyed || (activeOnly && !g.activeSelfFlag)) continue;
                yield return g;
                var ch = g.transform.ChildList;
                for (int i = ch.Count - 1; i >= 0; i--) stack.Push(ch[i].gameObject);
            }
        }

        // A component was added to a live object.
        internal static void Added(Component c)
        {
            if (c is Behaviour b) Wake(b);
        }

        static void Wake(Behaviour b)
        {
            if (b.destroyed || !b.gameObject.Live) return;
            if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
            if (!b.destroyed && b.enabled && !b.enabledCalled && b.gameObject.Live) { b.enabledCalled = true; Call(b, "OnEnable"); }
        }

        // The object became active in the scene: Awake (first time) and OnEnable for what it holds.
        internal static void Activate(GameObject go)
        {
            if (!go.Live) return;
            foreach (var g in Subtree(go, true))
            {
                if (!g.Live) continue;
                foreach (var c in g.components.ToArray()) if (c is Behaviour b) Wake(b);
            }
        }

        // The object left the active scene: OnDisable, coroutines stop.
        internal static void Deactivate(GameObject go)
        {
            foreach (var g in Subtree(go, false))
            {
                if (g.Live) continue;
                foreach (var c in g.components.ToArray())
                {
                    if (c is Behaviour b && b.enabledCalled) { b.enabledCalled = false; Call(b, "OnDisable"); }
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                }
            }
        }

        internal static void Enable(Behaviour b) { Wake(b); }
        internal static void Disable(Behaviour b)
        {
            if (b.enabledCalled) { b.enabledCalled = false; Call(b, "OnDisable"); }
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Transform) { DestroyGameObject(c.gameObject); return; }
            if (c is Behaviour b)
            {
                if (b.enabledCalled) { b.enabledCalled = false; Call(b, "OnDisable"); }
                if (b.awoken) Call(b, "OnDestroy");
            }
            if (c is MonoBehaviour mb) { Coroutines.StopAll(mb); Coroutines.CancelInvokes(mb); }
            c.destroyed = true;
            c.gameObject?.components.Remove(c);
        }

        static bool Under(GameObject g, GameObject root)
        {
            for (Transform t = g.transform; t != null; t = t.parent) if (t.gameObject == root) return true;
            return false;
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.destroyed) return;
            var all = new List<GameObject>(Subtree(go, false));
            foreach (var g in all)
                foreach (var c in g.components.ToArray())
                {
                    if (c is Behaviour b && b.enabledCalled) { b.enabledCalled = false; Call(b, "OnDisable"); }
                    if (c is MonoBehaviour mb) { Coroutines.StopAll(mb); Coroutines.CancelInvokes(mb); }
                }
            // What an OnDestroy moved out of the hierarchy (e.g. back into a pool) is not destroyed with it.
            foreach (var g in all)
                if (Under(g, go))
                    foreach (var c in g.components.ToArray())
                        if (c is Behaviour b && b.awoken && !b.destroyed) Call(b, "OnDestroy");
            foreach (var g in all)
            {
                if (!Under(g, go)) continue;
                foreach (var c in g.components) c.destroyed = true;
                g.destroyed = true;
                Engine.Unregister(g);
            }
            go.transform.DetachQuiet();
        }

        internal static void SwapToRect(GameObject go)
        {
            var old = go.transform;
            var rt = new RectTransform();
            rt.TakeOver(old);
            go.ReplaceTransform(rt);
            rt.Attach(go);
            go.components.Remove(rt);
            go.components.Insert(0, rt);
            old.destroyed = true;
        }
    }
}
