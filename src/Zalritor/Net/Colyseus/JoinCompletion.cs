/*
 * Runs a callback with a join task's result once the task finishes: at once if it is already done,
 * otherwise through the awaiter's continuation. An exception from the callback goes to the
 * optional fault handler.
 */
using System;
using Colyseus;
using Colyseus.Schema;
using System.Threading.Tasks;

namespace Zalritor.Net.Colyseus
{
    internal static class JoinCompletion
    {
        public static void Observe<T>(Task<T> pendingJoin, Action<T> onJoined, Action<Exception> onFault = null) where T : class
        {
            if (pendingJoin == null || onJoined == null) return;

            if (pendingJoin.IsCompleted)
            {
                Complete(pendingJoin, onJoined, onFault);
                return;
            }

            pendingJoin.GetAwaiter().OnCompleted(() => Complete(pendingJoin, onJoined, onFault));
        }

        private static void Complete<T>(Task<T> pendingJoin, Action<T> onJoined, Action<Exception> onFault) where T : class
        {
            // Faulted or cancelled joins and a null room reach neither callback, so onFault only
            // ever sees errors thrown by onJoined.
            if (pendingJoin.Status != TaskStatus.RanToCompletion) return;
            T room = pendingJoin.Result;
            if (room == null) return;
            try
            {
                onJoined(room);
            }
            catch (Exception ex)
            {
                try { onFault?.Invoke(ex); }
                catch (Exception) { }
            }
        }
    }
}
