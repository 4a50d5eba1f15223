// Stand-in for Unity (UnityEngine): Object.Instantiate, a deep copy of a GameObject's hierarchy and components, with
// the references inside the copy pointed at the copy's counterparts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            if ((object)original == null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            var visited = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var kv in map)
                if (kv.Key is Component from && !(from is Transform)) CopyFields(from, (Component)kv.Value, map, visited);

            // Place it at the root: where the original stands in the world, or where asked.
            Transform rt = root.transform;
            rt.localPosition = srcGo.transform.position; rt.localRotation = srcGo.transform.rotation; rt.localScale = srcGo.transform.lossyScale;
            if (position.HasValue) rt.position = position.Value;
            if (rotation.HasValue) rt.rotation = rotation.Value;
            root.asset = false;
            Lifecycle.Activate(root);

            if (original is GameObject) return root;
            return (Object)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform, true);
            go.tag = src.tag; go.layer = src.layer; go.isStatic = src.isStatic;
            go.activeSelfFlag = src.activeSelfFlag;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.CopyPlacement(src.transform);
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var ctor = c.GetType().GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                var copy = ctor != null ? (Component)ctor.Invoke(null) : (Component)RuntimeHelpers.GetUninitializedObject(c.GetType());
                copy.Attach(go);
                map[c] = copy;
            }
            foreach (Transform ch in src.transform.ChildList)
            {
                var chCopy = CopyTree(ch.gameObject, map);
                chCopy.asset = false;
                chCopy.transform.LinkQuiet(go.transform);
            }
            return go;
        }

        static List<FieldInfo> FieldsOf(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var l)) return l;
                l = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(Fields))
                    {
                        if (t == typeof(Behaviour) && f.Name != "enabledFlag") continue;
                        // A script's fields that Unity does not serialize keep the copy's own initial value.
                        if (t.Assembly != typeof(Object).Assembly && (f.IsNotSerialized || !f.IsPublic && !f.IsDefined(typeof(SerializeField)))) continue;
                        l.Add(f);
                    }
                fieldCache[type] = l;
                return l;
            }
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map, Dictionary<object, object> visited)
        {
            foreach (var f in FieldsOf(from.GetType()))
            {
                object v = f.GetValue(from);
                if (!Copyable(f.FieldType, v)) continue;
                f.SetValue(to, Map(v, map, visited));
            }
        }

        // What Unity would not carry over (delegates, dictionaries, sets, objects of non-serializable classes) keeps the
        // copy's own initial value.
        static bool Copyable(Type declared, object v)
        {
            if (v == null) return !typeof(Delegate).IsAssignableFrom(declared);
            Type t = v.GetType();
            if (t.IsValueType || v is string || v is Object || t.IsArray) return true;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return true;
            return IsSerializable(t) && !(v is IEnumerable) && !(v is Delegate);
        }
#pragma warning disable SYSLIB0050
        static bool IsSerializable(Type t) { return t.IsSerializable && t.Assembly != typeof(object).Assembly; }
#pragma warning restore SYSLIB0050

        static object Map(object v, Dictionary<object, object> map, Dictionary<object, object> visited)
        {
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : v;
            if (visited.TryGetValue(v, out var done)) return done;
            Type t = v.GetType();
            if (t.IsArray)
            {
                var a = (Array)v;
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                visited[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(MapElement(a.GetValue(i), map, visited), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                visited[v] = l;
                foreach (var e in (IList)v) l.Add(MapElement(e, map, visited));
                return l;
            }
            if (t.IsValueType)
            {
                if (t.Namespace == "UnityEngine" || !IsSerializable(t)) return v;
                object boxed = RuntimeHelpers.GetUninitializedObject(t);
                CopyPlain(v, boxed, map, visited);
                return boxed;
            }
            // A serializable plain class is copied deeply (as Unity serializes it); other objects are shared.
            if (IsSerializable(t) && !(v is IEnumerable))
            {
                object copy = RuntimeHelpers.GetUninitializedObject(t);
                visited[v] = copy;
                CopyPlain(v, copy, map, visited);
                return copy;
            }
            return v;
        }

        static object MapElement(object e, Dictionary<object, object> map, Dictionary<object, object> visited)
        {
            return e is Delegate ? e : Map(e, map, visited);
        }

        static void CopyPlain(object from, object to, Dictionary<object, object> map, Dictionary<object, object> visited)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    // Inside a nested serializable object this stub copies every field, including
                    // private ones without SerializeField, skips only NonSerialized ones and
                    // shares delegates, while Unity carries over only the fields it serializes
                    // (public or marked SerializeField).
                    if (f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    object v = f.GetValue(from);
                    f.SetValue(to, v is Delegate ? v : Map(v, map, visited));
                }
        }
    }
}
