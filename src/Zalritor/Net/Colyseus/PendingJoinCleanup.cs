/*
 * Awaits a join task and passes a non-null room to the leave delegate. Exceptions from either step
 * are swallowed, so the returned task never faults.
 */
using System;
using Colyseus;
using Colyseus.Schema;
using System.Threading.Tasks;

namespace Zalritor.Net.Colyseus
{
    internal static class PendingJoinCleanup
    {
        public static async Task Reap<T>(Task<T> pendingJoin, Func<T, Task> leave) where T : class
        {
            try
            {
                T room = await pendingJoin;
                if (room != null) await leave(room);
            }
            catch (Exception)
            {
                return;
            }
        }
    }
}
