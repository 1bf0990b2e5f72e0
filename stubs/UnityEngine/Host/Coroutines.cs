// Stand-in for Unity's coroutine scheduler: runs each coroutine to its first yield at once, then resumes it at Unity's points of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    static class Coroutines
    {
        internal enum Wait { None, NextFrame, Seconds, FixedUpdate, EndOfFrame, Routine, Operation }

        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static void Reset() => running.Clear();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var c = new Coroutine(owner, routine, methodName);
            running.Add(c);
            Advance(c);
            return c;
        }

        internal static void Stop(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (var c in running.ToArray())
                if (c.Owner == owner && match(c)) { c.Stopped = true; running.Remove(c); }
        }

        /// <summary>Runs the coroutine until its next yield (nested enumerators run inside it).</summary>
        static void Advance(Coroutine c)
        {
            c.Waiting = Wait.None;
            for (var steps = 0; ; steps++)
            {
                if (c.Stopped) return;
                // A routine that runs 100000 steps without a real yield is parked until the next
                // frame here; Unity would keep running it within the frame and freeze.
                if (steps > 100000) { Yield(c, Wait.NextFrame); return; }
                var top = c.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex)
                {
                    Debug.LogException(ex, c.Owner);
                    Finish(c);
                    return;
                }
                if (c.Stopped) return;
                if (!moved)
                {
                    c.Stack.Pop();
                    if (c.Stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        c.ResumeAt = Time.time + w.seconds;
                        Yield(c, Wait.Seconds);
                        return;
                    case WaitForFixedUpdate _:
                        Yield(c, Wait.FixedUpdate);
                        return;
                    case WaitForEndOfFrame _:
                        Yield(c, Wait.EndOfFrame);
                        return;
                    case Coroutine other:
                        if (other.Finished) continue;
                        c.Awaited = other;
                        Yield(c, Wait.Routine);
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        c.Operation = op;
                        Yield(c, Wait.Operation);
                        return;
                    case IEnumerator nested:
                        c.Stack.Push(nested);
                        continue;
                    default:
                        Yield(c, Wait.NextFrame);
                        return;
                }
            }
        }

        static void Yield(Coroutine c, Wait wait)
        {
            c.Waiting = wait;
            c.YieldFrame = Time.frameCount;
            c.Serial++;
        }

        static void Finish(Coroutine c)
        {
            c.Finished = true;
            c.Waiting = Wait.None;
            running.Remove(c);
            foreach (var w in running.ToArray())
                if (w.Waiting == Wait.Routine && w.Awaited == c && !w.Stopped)
                {
                    w.Awaited = null;
                    Advance(w);
                }
        }

        static void ResumeWhere(Func<Coroutine, bool> ready)
        {
            var snapshot = running.Select(c => (c, c.Serial)).ToArray();
            foreach (var (c, serial) in snapshot)
            {
                if (c.Stopped || c.Serial != serial || !ready(c)) continue;
                if (c.Owner == null || c.Owner.destroyed) { c.Stopped = true; running.Remove(c); continue; }
                Advance(c);
            }
        }

        /// <summary>After Update: yield null, WaitForSeconds, AsyncOperation (and custom instructions, which are nested enumerators).</summary>
        internal static void ResumeAfterUpdate() => ResumeWhere(c =>
            (c.Waiting == Wait.NextFrame && Time.frameCount > c.YieldFrame)
            || (c.Waiting == Wait.Seconds && Time.frameCount > c.YieldFrame && Time.time >= c.ResumeAt)
            || (c.Waiting == Wait.Operation && c.Operation.isDone));

        internal static void ResumeAfterFixedUpdate() => ResumeWhere(c => c.Waiting == Wait.FixedUpdate);

        /// <summary>
        /// This runs right after LateUpdate, since nothing is drawn here; in Unity it comes after
        /// the frame is rendered.
        /// </summary>
        internal static void ResumeEndOfFrame() => ResumeWhere(c => c.Waiting == Wait.EndOfFrame);
    }
}
