/*
 * Tracks which socket is open and keeps one room presence update on hold until it can be sent.
 */
namespace Zalritor.Net.Nakama
{
    internal sealed class SocialSocketGate
    {
        private object _openSocket;
        private bool _hasDeferredRoomPresence;
        private string _deferredRoomId;
        private string _deferredMapName;

        internal bool CanSend(object socket)
        {
            // A null socket can never send, and any socket other than the one last marked open is
            // refused, even after a reconnect.
            return socket != null && socket == _openSocket;
        }

        internal void MarkOpen(object socket)
        {
            _openSocket = socket;
        }

        /// <summary>
        /// Only the latest request is kept; a later call overwrites an earlier pending one.
        /// </summary>
        internal void DeferRoomPresence(string roomId, string mapName)
        {
            _hasDeferredRoomPresence = true;
            _deferredRoomId = roomId;
            _deferredMapName = mapName;
        }

        /// <summary>
        /// Reads and clears in one step, so a second call returns false with null values until
        /// DeferRoomPresence is called again.
        /// </summary>
        internal bool TryTakeDeferredRoomPresence(out string roomId, out string mapName)
        {
            var hasDeferred = _hasDeferredRoomPresence;
            roomId = _deferredRoomId;
            mapName = _deferredMapName;
            _hasDeferredRoomPresence = false;
            _deferredRoomId = null;
            _deferredMapName = null;
            return hasDeferred;
        }

        /// <summary>
        /// Forgets both the open socket and any pending presence, so CanSend is false until
        /// MarkOpen is called again.
        /// </summary>
        internal void Reset()
        {
            _openSocket = null;
            _hasDeferredRoomPresence = false;
            _deferredRoomId = null;
            _deferredMapName = null;
        }
    }
}
