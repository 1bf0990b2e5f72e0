// Stands in for the Colyseus client: reserves a seat over HTTP, then opens the room's WebSocket.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Colyseus
{
    /// <summary>
    /// Talks to a room server at an http(s) endpoint: <c>POST matchmake/{method}/{name}</c> with the
    /// join options answers <c>{roomId, sessionId}</c>, then <c>ws(s)://…/room/{roomId}?sessionId=…</c>
    /// carries the room's messages.
    /// </summary>
    public class ColyseusClient
    {
        static readonly HttpClient Http = new HttpClient();

        readonly Uri _httpBase;
        readonly Uri _wsBase;

        public ColyseusClient(string endpoint)
        {
            var builder = new UriBuilder(endpoint.TrimEnd('/') + "/");
            if (builder.Scheme == "ws") builder.Scheme = "http";
            else if (builder.Scheme == "wss") builder.Scheme = "https";
            _httpBase = builder.Uri;
            builder.Scheme = builder.Scheme == "https" ? "wss" : "ws";
            _wsBase = builder.Uri;
        }

        public Task<ColyseusRoom<T>> Create<T>(string roomName, Dictionary<string, object> options = null) where T : Schema.Schema
            => Matchmake<T>("create", roomName, options);

        public Task<ColyseusRoom<T>> JoinById<T>(string roomId, Dictionary<string, object> options = null) where T : Schema.Schema
            => Matchmake<T>("joinById", roomId, options);

        public Task<ColyseusRoom<T>> JoinOrCreate<T>(string roomName, Dictionary<string, object> options = null) where T : Schema.Schema
            => Matchmake<T>("joinOrCreate", roomName, options);

        async Task<ColyseusRoom<T>> Matchmake<T>(string method, string name, Dictionary<string, object> options) where T : Schema.Schema
        {
            // Room messages are handed to handlers on the caller's context (the game's main thread).
            var context = SynchronizationContext.Current;
            string body = JsonConvert.SerializeObject(options ?? new Dictionary<string, object>());
            var url = new Uri(_httpBase, "matchmake/" + method + "/" + Uri.EscapeDataString(name ?? ""));
            using (var response = await Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false))
            {
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject reply;
                try { reply = JObject.Parse(text); }
                catch (JsonException) { reply = new JObject(); }
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"{method} '{name}' refused ({(int)response.StatusCode}): {(string)reply["error"] ?? text}");
                // roomId is read from the top level of the reply, while the Colyseus matchmaker
                // puts it inside a room object.
                string roomId = (string)reply["roomId"];
                string sessionId = (string)reply["sessionId"];
                var socket = new ClientWebSocket();
                var wsUrl = new Uri(_wsBase, "room/" + Uri.EscapeDataString(roomId) + "?sessionId=" + Uri.EscapeDataString(sessionId));
                await socket.ConnectAsync(wsUrl, CancellationToken.None).ConfigureAwait(false);
                // The room is returned with no state sync at all, while the Colyseus client also
                // decodes the room's state of type T from the server.
                return new ColyseusRoom<T>(roomId, socket, context);
            }
        }
    }
}
