// Stand-in for Unity's coroutines and yield instructions (Unity can't be had here), resumed by StandIn.Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitFor;
        internal double resumeAt;
        internal int yieldedFrame;
        internal bool done;

        internal Coroutine()
        {
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        /// <summary>
        /// Only keepWaiting puts this deadline back to -1. The inherited Reset() is empty, so
        /// calling Reset() during a wait keeps the old deadline in this stub; Unity's
        /// WaitForSecondsRealtime overrides Reset() to clear it.
        /// </summary>
        private double until = -1;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1;
                return false;
            }
        }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }

        public override bool keepWaiting => !predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }

        public override bool keepWaiting => predicate();
    }

    internal static class Coroutines
    {
        internal enum Phase { Update, EndOfFrame }

        private static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            co.stack.Push(routine);
            running.Add(co);
            Step(co);
            return co;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine co, IEnumerator routine)
        {
            foreach (Coroutine c in running)
                if (c.owner == (object)owner && (c == co || routine != null && c.routine == routine)) c.done = true;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in running)
                if (c.owner == (object)owner) c.done = true;
        }

        internal static void Clear() => running.Clear();

        internal static void Resume(Phase phase)
        {
            foreach (Coroutine co in running.ToArray())
            {
                if (co.done || co.owner.destroyed || !Ready(co, phase)) continue;
                Step(co);
            }
            running.RemoveAll(c => c.done);
        }

        private static bool Ready(Coroutine co, Phase phase)
        {
            object w = co.waitFor;
            if (w is WaitForEndOfFrame) return phase == Phase.EndOfFrame;
            if (phase != Phase.Update || Time.frameCount <= co.yieldedFrame) return false;
            if (w is WaitForSeconds) return Time.timeAsDouble + 1e-6 >= co.resumeAt;
            if (w is Coroutine other) return other.done;
            if (w is YieldInstruction)
            {
                PropertyInfo isDone = w.GetType().GetProperty("isDone");
                return isDone == null || (bool)isDone.GetValue(w);
            }
            return true;
        }

        private static void Step(Coroutine co)
        {
            while (!co.done && co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co.owner);
                    co.done = true;
                    return;
                }
                if (!moved)
                {
                    co.stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && !(top is CustomYieldInstruction))
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.waitFor = current;
                co.yieldedFrame = Time.frameCount;
                if (current is WaitForSeconds s) co.resumeAt = Time.timeAsDouble + s.seconds;
                return;
            }
            co.done = true;
            foreach (Coroutine waiting in running.ToArray())
                if (ReferenceEquals(waiting.waitFor, co) && !waiting.done) Step(waiting);
        }
    }
}
