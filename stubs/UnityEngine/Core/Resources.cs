// Stand-in for Unity (UnityEngine): Resources: text assets from the output's Resources folder, prefabs that the host
// registered (Engine.CreatePrefab), and blank placeholders for art.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        static string Root { get { return Path.Combine(AppContext.BaseDirectory, "Resources"); } }

        static string FindFile(string path)
        {
            string root = Root;
            if (!Directory.Exists(root)) return null;
            string full = Path.Combine(root, path.Replace('\\', '/').Trim('/'));
            string dir = Path.GetDirectoryName(full), stem = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return null;
            foreach (string f in Directory.GetFiles(dir))
                if (Path.GetFileNameWithoutExtension(f) == stem && !f.EndsWith(".meta")) return f;
            return File.Exists(full) ? full : null;
        }

        static Object Placeholder(Type type, string path)
        {
            if (type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null) return null;
            var o = (Object)Activator.CreateInstance(type);
            o.name = Path.GetFileName(path);
            return o;
        }

        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            Type type = systemTypeInstance ?? typeof(Object);
            if (type.IsAssignableFrom(typeof(GameObject)) || typeof(Component).IsAssignableFrom(type))
            {
                var prefab = Engine.Prefab(path);
                if (prefab != null)
                {
                    if (type.IsAssignableFrom(typeof(GameObject))) return prefab;
                    return prefab.GetComponent(type);
                }
            }
            if (type.IsAssignableFrom(typeof(TextAsset)))
            {
                string file = FindFile(path);
                if (file != null) return new TextAsset(File.ReadAllBytes(file), Path.GetFileNameWithoutExtension(file));
            }
            if (type == typeof(Object) || type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                // Unity returns null here without logging anything, whereas this stub logs a
                // warning.
                Debug.LogWarning("Resources.Load: nothing at '" + path + "' (no prefab registered with Engine.CreatePrefab, no file).");
                return null;
            }
            if (type == typeof(TextAsset)) return null;
            // For any other type that has a public parameterless constructor, a fresh blank object
            // comes back even when nothing exists at the path, whereas Unity returns null.
            return Placeholder(type, path);
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object { return LoadAsync(path, typeof(T)); }
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            // The load runs at once and the request is already done when it is returned; in Unity
            // it may finish on a later frame.
            return new ResourceRequest { asset = Load(path, type), done = true };
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var l = new List<T>();
            foreach (Object o in LoadAll(path, typeof(T))) l.Add((T)o);
            return l.ToArray();
        }
        public static Object[] LoadAll(string path, Type type)
        {
            var l = new List<Object>();
            if (type.IsAssignableFrom(typeof(GameObject))) l.AddRange(Engine.PrefabsUnder(path));
            if (type.IsAssignableFrom(typeof(TextAsset)))
            {
                string dir = Path.Combine(Root, (path ?? "").Trim('/'));
                if (Directory.Exists(dir))
                    foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                        if (!f.EndsWith(".meta")) l.Add(new TextAsset(File.ReadAllBytes(f), Path.GetFileNameWithoutExtension(f)));
            }
            return l.ToArray();
        }
    }
}
