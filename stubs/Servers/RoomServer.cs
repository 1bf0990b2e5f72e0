// Stands in for the game's Colyseus room server: the room list, matchmaking and the rooms' WebSockets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Servers
{
    /// <summary>
    /// <c>GET /rooms?roomName=…&amp;gameVersion=…</c> lists the rooms of that name or of that game
    /// namespace (the clients' "game" option: hosts create rooms under names of their own) and version;
    /// <c>POST /matchmake/{create|joinById|joinOrCreate}/{name}</c> with the join options reserves a
    /// seat and answers <c>{roomId, sessionId}</c>; <c>/room/{roomId}?sessionId=…</c> is the room's
    /// WebSocket, frames <c>{"type":…, "message":…}</c> both ways.
    /// </summary>
    public sealed class RoomServer
    {
        readonly object _gate = new object();
        readonly Dictionary<string, RelayRoom> _rooms = new Dictionary<string, RelayRoom>();

        public void Map(WebApplication app)
        {
            app.MapGet("/rooms", (HttpContext ctx) => Json(ctx, 200, ListRooms(ctx.Request.Query["roomName"], ctx.Request.Query["gameVersion"])));
            app.MapPost("/matchmake/{method}/{name}", Matchmake);
            app.Map("/room/{roomId}", Connect);
        }

        JsonArray ListRooms(string roomName, string gameVersion)
        {
            lock (_gate)
            {
                DropEmptyRooms();
                return new JsonArray(_rooms.Values
                    .Where(r => string.IsNullOrEmpty(roomName) || r.Name == roomName || r.Game == roomName)
                    .Where(r => string.IsNullOrEmpty(gameVersion) || r.GameVersion == gameVersion)
                    .Select(r => (JsonNode)r.Listing())
                    .ToArray());
            }
        }

        async Task Matchmake(HttpContext ctx, string method, string name)
        {
            JsonObject options;
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
            {
                string body = await reader.ReadToEndAsync();
                try { options = JsonNode.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body) as JsonObject ?? new JsonObject(); }
                catch (JsonException) { await Json(ctx, 400, Error("options are not a JSON object")); return; }
            }
            RelayRoom room;
            string sessionId;
            lock (_gate)
            {
                DropEmptyRooms();
                switch (method)
                {
                    case "create":
                        room = NewRoom(name, options);
                        break;
                    case "joinById":
                        if (!_rooms.TryGetValue(name, out room)) { room = null; break; }
                        break;
                    case "joinOrCreate":
                        room = _rooms.Values.FirstOrDefault(r => r.Name == name && !r.Locked
                                   && r.Matches((string)options["game"], (string)options["gameVersion"]))
                               ?? NewRoom(name, options);
                        break;
                    default:
                        room = null;
                        break;
                }
                sessionId = room?.Reserve(options);
            }
            if (room == null) { await Json(ctx, 404, Error(method == "joinById" ? $"room '{name}' not found" : $"unknown method '{method}'")); return; }
            if (sessionId == null) { await Json(ctx, 409, Error($"room '{room.Id}' is full")); return; }
            await Json(ctx, 200, new JsonObject { ["roomId"] = room.Id, ["sessionId"] = sessionId });
        }

        async Task Connect(HttpContext ctx, string roomId)
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            RelayRoom room;
            lock (_gate) _rooms.TryGetValue(roomId, out room);
            using (var socket = await ctx.WebSockets.AcceptWebSocketAsync())
            {
                var client = room?.Join(ctx.Request.Query["sessionId"], socket);
                if (client == null)
                {
                    await socket.CloseAsync((WebSocketCloseStatus)4002, "no seat reserved", CancellationToken.None);
                    return;
                }
                var writer = client.WriteLoop(WebSocketCloseStatus.NormalClosure);
                try
                {
                    await ReceiveLoop(socket, room, client);
                }
                finally
                {
                    room.Leave(client);
                    client.Complete();
                    await writer;
                    lock (_gate) DropEmptyRooms();
                }
            }
        }

        /// <summary>
        /// Each complete message is parsed as a JSON frame with a type and a message object, and
        /// any other message is dropped; Colyseus itself exchanges binary msgpack-encoded messages.
        /// </summary>
        static async Task ReceiveLoop(WebSocket socket, RelayRoom room, RelayClient client)
        {
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    JsonObject frame = null;
                    try { frame = JsonNode.Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length)) as JsonObject; }
                    catch (JsonException) { /* not a frame: ignored */ }
                    message.SetLength(0);
                    if (frame != null && frame["type"] is JsonValue type && type.TryGetValue(out string typeName))
                        room.Handle(client, typeName, frame["message"] as JsonObject);
                }
            }
            catch (WebSocketException)
            {
                // Connection dropped: treated as a leave.
            }
        }

        RelayRoom NewRoom(string name, JsonObject options)
        {
            string id;
            do id = Guid.NewGuid().ToString("N").Substring(0, 9); while (_rooms.ContainsKey(id));
            var room = new RelayRoom(id, name, options);
            _rooms[id] = room;
            return room;
        }

        void DropEmptyRooms()
        {
            foreach (var id in _rooms.Where(r => r.Value.Empty).Select(r => r.Key).ToList())
                _rooms.Remove(id);
        }

        static JsonObject Error(string message) => new JsonObject { ["error"] = message };

        static Task Json(HttpContext ctx, int status, JsonNode body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            return ctx.Response.WriteAsync(body.ToJsonString());
        }
    }
}
