// Stand-in for the Unity engine (not the engine): coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f;
                return false;
            }
        }

        public override void Reset() => until = -1f;
    }

    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool done;
        internal bool completedSent;
        public bool isDone => done;
        /// <summary>
        /// Progress here jumps from 0 to 1 when the operation is done, while Unity's operations,
        /// such as scene loads, also report values in between.
        /// </summary>
        public virtual float progress => done ? 1f : 0f;
        public event Action<AsyncOperation> completed
        {
            // Unity calls a handler at once when it is added to an operation that is already done.
            // This stub does so only after SendCompleted has run, so a handler added after done is
            // set but before that call waits and is invoked by SendCompleted.
            add { if (completedSent) value(this); else completedHandlers += value; }
            remove => completedHandlers -= value;
        }
        Action<AsyncOperation> completedHandlers;

        internal void SendCompleted()
        {
            if (completedSent || !done) return;
            completedSent = true;
            try { completedHandlers?.Invoke(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        // what the routine waits for
        internal int resumeFrame;          // earliest frame to resume in
        internal float resumeTime = float.NegativeInfinity;
        internal bool atEndOfFrame;
        internal Coroutine waitRoutine;
        internal AsyncOperation waitOperation;
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.go == null || !owner.go.Live)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            (owner.coroutines ??= new List<Coroutine>()).Add(co);
            running.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            if (co == null) return;
            co.done = true;
            co.stack.Clear();
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            if (owner.coroutines == null) return;
            foreach (var co in owner.coroutines) Stop(co);
            owner.coroutines.Clear();
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            if (co.atEndOfFrame != endOfFrame) return false;
            if (Time.frameCount < co.resumeFrame) return false;
            if (Time.time < co.resumeTime) return false;
            if (co.waitRoutine != null && !co.waitRoutine.done) return false;
            if (co.waitOperation != null && !co.waitOperation.isDone) return false;
            return true;
        }

        internal static void Tick(bool endOfFrame)
        {
            var pass = running.ToArray();
            for (int round = 0; round < 64 && pass.Length > 0; round++)
            {
                var resumed = new List<Coroutine>();
                foreach (var co in pass)
                {
                    if (co.done) continue;
                    if (!co.owner.go.Live || co.owner.destroyed) { Stop(co); continue; }
                    if (Ready(co, endOfFrame)) { Advance(co); resumed.Add(co); }
                }
                // a routine that waits for one which just ended resumes in the same frame
                pass = running.FindAll(c => !c.done && c.waitRoutine != null && c.waitRoutine.done && !resumed.Contains(c)).ToArray();
            }
            running.RemoveAll(c => c.done);
        }

        static void Advance(Coroutine co)
        {
            co.waitRoutine = null; co.waitOperation = null; co.atEndOfFrame = false;
            co.resumeTime = float.NegativeInfinity;
            co.resumeFrame = Time.frameCount + 1;
            while (!co.done)
            {
                if (co.stack.Count == 0) { Finish(co); return; }
                IEnumerator top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, co.owner);
                    Finish(co);
                    return;
                }
                if (co.done) return;
                if (!moved) { co.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case null: return;
                    case WaitForSeconds w:
                        co.resumeTime = Time.time + w.seconds;
                        return;
                    case WaitForEndOfFrame _:
                        co.atEndOfFrame = true;
                        co.resumeFrame = Time.frameCount;
                        return;
                    case Coroutine c:
                        if (c.done) continue;
                        co.waitRoutine = c;
                        co.resumeFrame = Time.frameCount;
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        co.waitOperation = op;
                        co.resumeFrame = Time.frameCount;
                        return;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    default: return;
                }
            }
        }

        static void Finish(Coroutine co)
        {
            co.done = true;
            co.stack.Clear();
            co.owner.coroutines?.Remove(co);
        }

        internal static void Clear() => running.Clear();
    }
}
