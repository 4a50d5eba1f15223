// Stand-in for Unity (UnityEngine.Events): UnityAction and UnityEvent: the calls bound in the editor (persistent: kept by
// Instantiate and pointed at the copy's own objects, as the engine does) and the listeners added at run time (not copied).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        [Serializable]
        class PersistentCall
        {
            public Object target;
            public MethodInfo method;
        }

        List<PersistentCall> _persistentCalls = new List<PersistentCall>();

        /// <summary>
        /// A call as the editor binds it: a method of an object of the scene or the prefab.
        /// </summary>
        protected void AddPersistent(Delegate call)
        {
            _persistentCalls.Add(new PersistentCall { target = (Object)call.Target, method = call.Method });
        }

        protected void InvokePersistent(object arg)
        {
            foreach (PersistentCall call in _persistentCalls.ToArray())
                if (call.target != null)
                    call.method.Invoke(call.target, call.method.GetParameters().Length == 0 ? null : new[] { arg });
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] List<UnityAction> _listeners;

        List<UnityAction> Listeners { get { return _listeners ??= new List<UnityAction>(); } }

        public void AddPersistentListener(UnityAction call) { AddPersistent(call); }

        public void AddListener(UnityAction call) { Listeners.Add(call); }

        public void RemoveListener(UnityAction call) { Listeners.Remove(call); }

        public void RemoveAllListeners() { Listeners.Clear(); }

        public void Invoke()
        {
            InvokePersistent(null);
            // A copy, so that a listener may add or remove listeners while the event runs.
            foreach (UnityAction call in Listeners.ToArray())
                call();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] List<UnityAction<T0>> _listeners;

        List<UnityAction<T0>> Listeners { get { return _listeners ??= new List<UnityAction<T0>>(); } }

        public void AddPersistentListener(UnityAction<T0> call) { AddPersistent(call); }

        public void AddListener(UnityAction<T0> call) { Listeners.Add(call); }

        public void Invoke(T0 arg0)
        {
            InvokePersistent(arg0);
            foreach (UnityAction<T0> call in Listeners.ToArray())
                call(arg0);
        }
    }
}
