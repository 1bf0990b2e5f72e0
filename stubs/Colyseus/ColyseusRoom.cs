// Stands in for the Colyseus client's room: typed message handlers, sends, leave, and the leave/error events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Colyseus
{
    /// <summary>
    /// A joined room. Frames are JSON <c>{"type":…, "message":…}</c> both ways. Received messages
    /// are handed to the handler registered for their type, in arrival order, on the context that
    /// joined (or on the receiving thread when there was none). Until any handler is registered,
    /// received messages wait.
    /// </summary>
    public class ColyseusRoom<T> where T : Schema.Schema
    {
        static readonly JsonSerializerSettings WireSettings = new JsonSerializerSettings { ContractResolver = new WireContractResolver() };

        readonly WebSocket _socket;
        readonly SynchronizationContext _context;
        readonly Channel<Outgoing> _outgoing = Channel.CreateUnbounded<Outgoing>(new UnboundedChannelOptions { SingleReader = true });
        readonly object _gate = new object();
        readonly Dictionary<string, Action<JToken>> _handlers = new Dictionary<string, Action<JToken>>();
        readonly Queue<Incoming> _incoming = new Queue<Incoming>();
        bool _pumping;

        public string RoomId { get; }

        /// <summary>Raised once the connection has closed, with the close code.</summary>
        public event Action<int> OnLeave;

        /// <summary>Raised when the connection fails, with a code and a message.</summary>
        public event Action<int, string> OnError;

        internal ColyseusRoom(string roomId, WebSocket socket, SynchronizationContext context)
        {
            RoomId = roomId;
            _socket = socket;
            _context = context;
            Task.Run(WriteLoop);
            Task.Run(ReceiveLoop);
        }

        public void OnMessage<TMessage>(string type, Action<TMessage> handler)
        {
            lock (_gate)
                _handlers[type] = token => handler(token == null || token.Type == JTokenType.Null ? default : token.ToObject<TMessage>());
            Schedule();
        }

        /// <summary>Sends one message. The payload is serialized at once; sends go out in call order.</summary>
        public Task Send(string type, object message)
        {
            // Messages go out as JSON text frames, while the Colyseus client sends binary frames
            // made of a protocol code, the type and a MessagePack payload.
            string json = JsonConvert.SerializeObject(new Dictionary<string, object> { ["type"] = type, ["message"] = message }, WireSettings);
            var item = new Outgoing(Encoding.UTF8.GetBytes(json), null);
            return _outgoing.Writer.TryWrite(item) ? item.Done.Task : Task.CompletedTask;
        }

        /// <summary>Closes the connection; OnLeave follows once the server has answered the close.</summary>
        public Task Leave(bool consented = true)
        {
            var item = new Outgoing(null, consented ? WebSocketCloseStatus.NormalClosure : WebSocketCloseStatus.EndpointUnavailable);
            return _outgoing.Writer.TryWrite(item) ? item.Done.Task : Task.CompletedTask;
        }

        async Task WriteLoop()
        {
            await foreach (var item in _outgoing.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                try
                {
                    if (item.Data != null)
                    {
                        if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                            await _socket.SendAsync(new ArraySegment<byte>(item.Data), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
                    }
                    else if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                    {
                        await _socket.CloseOutputAsync(item.Close.Value, "", CancellationToken.None).ConfigureAwait(false);
                    }
                    item.Done.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    item.Done.TrySetException(ex);
                }
            }
        }

        async Task ReceiveLoop()
        {
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            int code = (int)WebSocketCloseStatus.EndpointUnavailable;
            try
            {
                while (true)
                {
                    var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        code = (int)(result.CloseStatus ?? WebSocketCloseStatus.Empty);
                        // Answer a close the server started.
                        if (_socket.State == WebSocketState.CloseReceived)
                            _outgoing.Writer.TryWrite(new Outgoing(null, result.CloseStatus ?? WebSocketCloseStatus.NormalClosure));
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var frame = JObject.Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                    Enqueue(new Incoming((string)frame["type"], frame["message"], null, null));
                }
            }
            catch (Exception ex)
            {
                Enqueue(new Incoming(null, null, null, ex.Message));
            }
            Enqueue(new Incoming(null, null, code, null));
            _outgoing.Writer.TryComplete();
        }

        void Enqueue(Incoming item)
        {
            lock (_gate) _incoming.Enqueue(item);
            Schedule();
        }

        void Schedule()
        {
            if (_context != null) _context.Post(_ => Pump(), null);
            else Pump();
        }

        void Pump()
        {
            lock (_gate)
            {
                if (_pumping) return;
                _pumping = true;
            }
            while (true)
            {
                Incoming item;
                Action<JToken> handler = null;
                lock (_gate)
                {
                    // Nothing is delivered before the first handler is registered.
                    if (_incoming.Count == 0 || _handlers.Count == 0) { _pumping = false; return; }
                    item = _incoming.Dequeue();
                    if (item.Type != null) _handlers.TryGetValue(item.Type, out handler);
                }
                try
                {
                    // The error code here is always 1001, while the Colyseus client passes on the
                    // code the server sends with an error.
                    if (item.Error != null) OnError?.Invoke((int)WebSocketCloseStatus.EndpointUnavailable, item.Error);
                    else if (item.LeaveCode.HasValue) OnLeave?.Invoke(item.LeaveCode.Value);
                    else handler?.Invoke(item.Message);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[Colyseus] handler for '{item.Type ?? "leave"}' threw: {ex}");
                }
            }
        }

        sealed class Outgoing
        {
            public readonly byte[] Data;
            public readonly WebSocketCloseStatus? Close;
            public readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            public Outgoing(byte[] data, WebSocketCloseStatus? close) { Data = data; Close = close; }
        }

        readonly struct Incoming
        {
            public readonly string Type;
            public readonly JToken Message;
            public readonly int? LeaveCode;
            public readonly string Error;
            public Incoming(string type, JToken message, int? leaveCode, string error)
            {
                Type = type; Message = message; LeaveCode = leaveCode; Error = error;
            }
        }
    }
}
