/*
 * Holds room messages, each paired with its handler, until Open replays them in arrival order.
 * After that, messages go straight through. At most 4096 are held and extras are only counted,
 * while Discard stops all delivery for good.
 */
using System.Collections.Generic;

namespace Zalritor.Net.Colyseus
{
    internal sealed class RoomInbox
    {
        public const int MaxHeld = 4096;

        private readonly struct Held
        {
            public readonly System.Action<Dictionary<string, object>> Handler;
            public readonly Dictionary<string, object> Message;
            public Held(System.Action<Dictionary<string, object>> handler, Dictionary<string, object> message)
            {
                Handler = handler; Message = message;
            }
        }

        private bool _discarded;
        private List<Held> _held = new List<Held>();

        public bool IsOpen { get; private set; }
        public int HeldCount { get { return _held == null ? 0 : _held.Count; } }
        public int DroppedCount { get; private set; }

        public void Deliver(System.Action<Dictionary<string, object>> handler, Dictionary<string, object> message)
        {
            if (handler == null || _discarded) return;
            if (IsOpen)
            {
                handler(message);
                return;
            }
            // While closed, the 4097th message is not stored and only DroppedCount grows.
            if (_held.Count >= MaxHeld) { DroppedCount++; return; }
            _held.Add(new Held(handler, message));
        }

        public void Open(System.Action<System.Exception> onHandlerFault = null)
        {
            if (IsOpen || _discarded) return;

            // The count is reread on each pass, so a message that a handler delivers during the
            // replay is appended and replayed in this same loop.
            for (int i = 0; _held != null && i < _held.Count; i++)
            {
                var h = _held[i];
                // Each handler is isolated, so one that throws does not stop the rest. Without
                // onHandlerFault, its exception is lost.
                try { h.Handler(h.Message); }
                catch (System.Exception ex)
                {
                    if (onHandlerFault != null) onHandlerFault(ex);
                }
            }
            _held = null;
            // If a handler calls Discard during the replay, the inbox stays closed.
            if (!_discarded) IsOpen = true;
        }

        public void Discard()
        {
            _discarded = true;
            IsOpen = false;
            _held?.Clear();
        }
    }
}
