// Stand-in for Unity (UnityEngine.Events): UnityAction and UnityEvent, a plain list of listeners.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { _listeners.Add(call); }

        public void RemoveListener(UnityAction call) { _listeners.Remove(call); }

        public void RemoveAllListeners() { _listeners.Clear(); }

        public void Invoke()
        {
            // A copy, so that a listener may add or remove listeners while the event runs.
            foreach (UnityAction call in _listeners.ToArray())
                call();
        }
    }
}
