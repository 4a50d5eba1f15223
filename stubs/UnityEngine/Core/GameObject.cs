// Stand-in for Unity (UnityEngine): GameObject, a named node of the scene that holds components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal bool asset;       // a prefab kept aside (not in the scene): its scripts get no messages
        internal bool keepOnLoad;  // DontDestroyOnLoad
        Transform tr;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            tr = new Transform();
            tr.Attach(this);
            Engine.Register(this);
            if (components != null) foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, bool rect, bool asset = false)
        {
            this.name = name;
            this.asset = asset;
            tr = rect ? new RectTransform() : new Transform();
            tr.Attach(this);
            Engine.Register(this);
        }

        public Transform transform { get { return tr; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any string is accepted as a tag in this stub; Unity throws when the tag is not defined
        /// in the tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// The stub stores any number, while Unity only accepts layers from 0 to 31 and reports an
        /// error for other values.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public bool activeSelf { get { return activeSelfFlag; } }
        public bool activeInHierarchy { get { return activeSelfFlag && (tr.parent == null || tr.parent.gameObject.activeInHierarchy); } }
        internal bool InScene { get { return !destroyed && !tr.root.gameObject.asset; } }
        internal bool Live { get { return InScene && activeInHierarchy; } }
        public bool CompareTag(string t) { return tag == t; }

        internal void ReplaceTransform(Transform t) { components.Remove(tr); tr = t; }

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool wasLive = Live;
            activeSelfFlag = value;
            bool live = Live;
            if (wasLive && !live) Lifecycle.Deactivate(this);
            else if (!wasLive && live) Lifecycle.Activate(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return tr;
            if (type == typeof(RectTransform))
            {
                if (tr is RectTransform) return tr;
                Lifecycle.SwapToRect(this);
                return tr;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.name = name;
            c.Attach(this);
            foreach (var req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type rt in ((RequireComponent)req).Types)
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            if (Live) Lifecycle.Added(c);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        internal List<Component> GetComponents(Type type)
        {
            var l = new List<Component>();
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) l.Add(c);
            return l;
        }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            var c = GetComponent(type);
            if (c != null) return c;
            foreach (Transform ch in tr.ChildList)
            {
                c = ch.gameObject.GetComponentInChildren(type, includeInactive);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, l);
            return l.ConvertAll(c => (T)(object)c).ToArray();
        }
        internal void CollectInChildren(Type type, bool includeInactive, List<Component> l)
        {
            if (!includeInactive && !activeInHierarchy) return;
            l.AddRange(GetComponents(type));
            foreach (Transform ch in tr.ChildList) ch.gameObject.CollectInChildren(type, includeInactive, l);
        }

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                int i = path.IndexOf('/');
                string head = i < 0 ? path : path.Substring(0, i);
                foreach (var root in Engine.Roots())
                    if (root.name == head && root.activeInHierarchy)
                    {
                        if (i < 0) return root;
                        var t = root.transform.Find(path.Substring(i + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                // A relative path ("Panel/Title") may start at any object, not only at a root.
                if (!name.StartsWith("/") && i > 0)
                    foreach (var go in Engine.AllObjects())
                        if (go.name == head && go.Live && go.activeInHierarchy)
                        {
                            var t = go.transform.Find(path.Substring(i + 1));
                            if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                        }
                return null;
            }
            foreach (var go in Engine.AllObjects())
                if (go.name == name && go.Live) return go;
            return null;
        }
        /// <summary>
        /// A tag that is not defined just gives an empty array here, unlike Unity, which throws for
        /// an unknown tag.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var l = new List<GameObject>();
            foreach (var go in Engine.AllObjects()) if (go.tag == tag && go.Live) l.Add(go);
            return l.ToArray();
        }
    }
}
