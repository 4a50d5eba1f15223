// Stand-in for Unity (UnityEngine): AsyncOperation, a job that a coroutine can wait on.
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        public bool isDone { get { return done; } }
        public float progress { get { return done ? 1f : 0f; } }
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        internal static AsyncOperation Done() { return new AsyncOperation { done = true }; }
    }
}
