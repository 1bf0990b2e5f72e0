// Stands in for the room server's per-connection state: one joined actor and its ordered outgoing frames.
using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace StandIn.Servers
{
    /// <summary>
    /// One actor in a relay room. Frames queued with <see cref="Send"/> go out in order on one writer.
    /// </summary>
    sealed class RelayClient
    {
        readonly WebSocket _socket;
        readonly Channel<string> _outgoing = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

        public RelayClient(WebSocket socket, int actorId, string sessionId, string nickname)
        {
            _socket = socket;
            ActorId = actorId;
            SessionId = sessionId;
            Nickname = nickname;
        }

        public int ActorId { get; }
        public string SessionId { get; }
        public string Nickname { get; }
        public JsonObject Props { get; } = new JsonObject();

        public void Send(string type, JsonNode message)
        {
            var frame = new JsonObject { ["type"] = type, ["message"] = message?.DeepClone() };
            _outgoing.Writer.TryWrite(frame.ToJsonString());
        }

        /// <summary>No more frames; the writer drains what is queued, then answers the close.</summary>
        public void Complete() => _outgoing.Writer.TryComplete();

        public async Task WriteLoop(WebSocketCloseStatus closeStatus)
        {
            try
            {
                await foreach (var text in _outgoing.Reader.ReadAllAsync())
                {
                    if (_socket.State != WebSocketState.Open && _socket.State != WebSocketState.CloseReceived) continue;
                    await _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                    await _socket.CloseOutputAsync(_socket.CloseStatus ?? closeStatus, "", CancellationToken.None);
            }
            catch (WebSocketException)
            {
                // The peer went away; nothing left to deliver.
            }
        }
    }
}
