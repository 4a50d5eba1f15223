// Stand-in for Unity (UnityEngine): Object, the base of every engine object, with Unity's "fake null" once destroyed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        int instanceId = ++nextId;
        string objName = "";
        internal bool destroyed;

        public virtual string name { get { return objName; } set { objName = value ?? ""; } }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object other) { if (other != null && !(other is Object)) return false; return Compare(this, other as Object); }
        public override int GetHashCode() { return instanceId; }

        static bool Compare(Object a, Object b)
        {
            // Only a real null or a destroyed object counts as null here; in Unity an object with
            // no native counterpart, such as a MonoBehaviour made with new, also compares equal to
            // null.
            bool an = (object)a == null || a.destroyed, bn = (object)b == null || b.destroyed;
            if ((object)a == null && (object)b == null) return true;
            if ((object)a == null) return bn;
            if ((object)b == null) return an;
            return ReferenceEquals(a, b);
        }
        public static bool operator ==(Object a, Object b) { return Compare(a, b); }
        public static bool operator !=(Object a, Object b) { return !Compare(a, b); }
        public static implicit operator bool(Object o) { return !Compare(o, null); }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t) { Engine.ScheduleDestroy(obj, t); }
        public static void DontDestroyOnLoad(Object target) { Engine.KeepOnLoad(target); }

        public static Object Instantiate(Object original) { return Cloner.Clone(original, null, null); }
        public static T Instantiate<T>(T original) where T : Object { return (T)Cloner.Clone(original, null, null); }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Cloner.Clone(original, position, rotation); }

        internal Object ShallowCopy()
        {
            var o = (Object)MemberwiseClone();
            o.instanceId = ++nextId;
            o.destroyed = false;
            return o;
        }

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static Object FindObjectOfType(Type type)
        {
            foreach (Object o in Engine.FindLive(type)) return o;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object { return Engine.FindLive(typeof(T)).ConvertAll(o => (T)o).ToArray(); }
    }
}
