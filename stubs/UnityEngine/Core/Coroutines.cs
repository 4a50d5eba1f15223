// Stand-in for Unity (UnityEngine): coroutines, yield instructions and Invoke timers on the player loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal float waitUntil;
        internal int waitFrame;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new List<Coroutine>();
        class Timer { public MonoBehaviour owner; public string method; public float at; }
        static readonly List<Timer> timers = new List<Timer>();

        internal static Coroutine Start(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null) { Debug.LogError("StartCoroutine: routine is null"); return null; }
            if (mb.destroyed || mb.gameObject == null || !mb.gameObject.Live)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = mb };
            co.stack.Push(routine);
            running.Add(co);
            Advance(co);
            return co;
        }

        static void Advance(Coroutine co)
        {
            co.waiting = null;
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, co.owner);
                    Finish(co);
                    return;
                }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator nested) { co.stack.Push(nested); continue; }
                if (cur is Coroutine other && other.done) cur = null;
                if (cur is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
                if (cur is AsyncOperation op && op.isDone) cur = null;
                co.waiting = cur;
                co.waitFrame = Time.frameCount;
                return;
            }
        }

        static void Finish(Coroutine co)
        {
            co.done = true;
            running.Remove(co);
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            object w = co.waiting;
            if (w is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            switch (w)
            {
                case null: return co.waitFrame < Time.frameCount;
                case WaitForSeconds _: return Time.time >= co.waitUntil;
                case Coroutine c: return c.done;
                case AsyncOperation op: return op.isDone;
                default: return co.waitFrame < Time.frameCount;
            }
        }

        internal static void StepAll(bool endOfFrame)
        {
            foreach (var co in running.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.gameObject.Live) { Finish(co); continue; }
                if (Ready(co, endOfFrame)) Advance(co);
            }
        }

        internal static void StopAll(MonoBehaviour mb)
        {
            foreach (var co in running.ToArray()) if (co.owner == mb) Finish(co);
        }

        internal static void AddInvoke(MonoBehaviour mb, string method, float time)
        {
            timers.Add(new Timer { owner = mb, method = method, at = Time.time + time });
        }
        internal static void CancelInvokes(MonoBehaviour mb)
        {
            timers.RemoveAll(t => t.owner == mb);
        }
        internal static void RunInvokes()
        {
            foreach (var t in timers.ToArray())
            {
                if (!timers.Contains(t) || t.at > Time.time) continue;
                if (t.owner.destroyed) { timers.Remove(t); continue; }
                timers.Remove(t);
                if (!t.owner.gameObject.Live) continue;
                if (!Lifecycle.CallByName(t.owner, t.method, null))
                    Debug.LogError("Trying to Invoke method: " + t.owner.GetType().Name + "." + t.method + " couldn't be called.");
            }
        }

        internal static void Clear() { running.Clear(); timers.Clear(); }
    }
}
