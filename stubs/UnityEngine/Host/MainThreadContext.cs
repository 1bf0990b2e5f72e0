// Stand-in for Unity's main-thread SynchronizationContext: work posted from any thread runs on the frame loop's thread, once a frame.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine.StandIn
{
    sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback callback, object state, ManualResetEventSlim done)> queue
            = new ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)>();
        int threadId = Environment.CurrentManagedThreadId;

        internal bool IsMainThread => Environment.CurrentManagedThreadId == threadId;

        /// <summary>Makes the calling thread the main thread and drops work posted before (engine reset).</summary>
        internal void Rebind()
        {
            threadId = Environment.CurrentManagedThreadId;
            while (queue.TryDequeue(out var item)) item.done?.Set();
        }

        public override SynchronizationContext CreateCopy() => this;

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state, null));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsMainThread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                queue.Enqueue((d, state, done));
                done.Wait();
            }
        }

        /// <summary>Runs what was posted before this call (work posted while running waits for the next pump).</summary>
        internal void Pump()
        {
            for (var n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
            {
                try { item.callback(item.state); }
                catch (Exception ex) { Debug.LogException(ex); }
                finally { item.done?.Set(); }
            }
        }
    }
}
