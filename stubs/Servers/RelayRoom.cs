// Stands in for one room on the game's Colyseus room server: seats, roster, master, views, properties and relays.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json.Nodes;

namespace StandIn.Servers
{
    /// <summary>
    /// A relay room. Everything the clients see is computed from what they sent: the roster and
    /// master from joins and leaves, views from instantiate requests, properties from their merges.
    /// </summary>
    sealed class RelayRoom
    {
        static readonly TimeSpan SeatLifetime = TimeSpan.FromSeconds(20);

        readonly object _gate = new object();
        readonly Dictionary<string, (JsonObject options, DateTime reservedAt)> _seats = new Dictionary<string, (JsonObject, DateTime)>();
        readonly List<RelayClient> _clients = new List<RelayClient>();
        readonly JsonObject _props;
        readonly List<JsonObject> _views = new List<JsonObject>();
        readonly List<JsonObject> _cachedEvents = new List<JsonObject>();
        int _nextActor = 1;
        int _nextView = 1;
        int? _master;

        public RelayRoom(string id, string name, JsonObject options)
        {
            Id = id;
            Name = name;
            int maxClients = IntOf(options["maxClients"]);
            MaxClients = maxClients > 0 ? maxClients : 16;
            Game = (string)options["game"] ?? "";
            GameVersion = (string)options["gameVersion"] ?? "";
            _props = options["roomProps"] is JsonObject props ? (JsonObject)props.DeepClone() : new JsonObject();
        }

        public string Id { get; }
        public string Name { get; }
        public int MaxClients { get; }
        public string Game { get; }
        public string GameVersion { get; }

        /// <summary>Full once joined actors and reserved seats fill it.</summary>
        public bool Locked { get { lock (_gate) { DropExpiredSeats(); return _clients.Count + _seats.Count >= MaxClients; } } }

        /// <summary>Nobody joined and nobody on the way: the room can go.</summary>
        public bool Empty { get { lock (_gate) { DropExpiredSeats(); return _clients.Count == 0 && _seats.Count == 0; } } }

        public bool Matches(string game, string gameVersion) => Game == (game ?? "") && GameVersion == (gameVersion ?? "");

        /// <summary>The room-list entry: <c>{roomId, name, clients, maxClients, locked, metadata}</c>.</summary>
        public JsonObject Listing()
        {
            lock (_gate)
            {
                DropExpiredSeats();
                return new JsonObject
                {
                    ["roomId"] = Id,
                    ["name"] = Name,
                    ["clients"] = _clients.Count,
                    ["maxClients"] = MaxClients,
                    ["locked"] = _clients.Count + _seats.Count >= MaxClients,
                    ["metadata"] = _props.DeepClone(),
                };
            }
        }

        /// <summary>Holds a seat for a client about to connect; null when the room is full.</summary>
        public string Reserve(JsonObject options)
        {
            lock (_gate)
            {
                DropExpiredSeats();
                if (_clients.Count + _seats.Count >= MaxClients) return null;
                string sessionId = Guid.NewGuid().ToString("N").Substring(0, 9);
                _seats[sessionId] = (options, DateTime.UtcNow);
                return sessionId;
            }
        }

        /// <summary>
        /// Takes the seat: the joiner gets its actor number and the welcome, then everyone gets the
        /// new roster. Null when the session holds no seat.
        /// </summary>
        public RelayClient Join(string sessionId, WebSocket socket)
        {
            lock (_gate)
            {
                DropExpiredSeats();
                if (sessionId == null || !_seats.Remove(sessionId, out var seat)) return null;
                var client = new RelayClient(socket, _nextActor++, sessionId, (string)seat.options["nickname"] ?? "");
                _clients.Add(client);
                if (_master == null) _master = client.ActorId;
                client.Send("welcome", new JsonObject
                {
                    ["actorNumber"] = client.ActorId,
                    ["isMaster"] = _master == client.ActorId,
                    ["master"] = _master,
                    ["roster"] = Roster(),
                    ["roomProps"] = _props.DeepClone(),
                    ["maxPlayers"] = MaxClients,
                    ["cachedEvents"] = new JsonArray(_cachedEvents.Select(e => (JsonNode)e.DeepClone()).ToArray()),
                    ["viewBacklog"] = new JsonArray(_views.Select(v => (JsonNode)v.DeepClone()).ToArray()),
                });
                BroadcastRoster();
                return client;
            }
        }

        /// <summary>
        /// Removes the actor and its views. A departing master hands over to the longest-joined
        /// actor left (masterSwitched), then everyone gets the new roster.
        /// </summary>
        public void Leave(RelayClient client)
        {
            lock (_gate)
            {
                if (!_clients.Remove(client)) return;
                _views.RemoveAll(v => IntOf(v["ownerActorId"]) == client.ActorId);
                if (_master == client.ActorId)
                {
                    _master = _clients.Count > 0 ? _clients[0].ActorId : (int?)null;
                    if (_master.HasValue)
                        Broadcast("masterSwitched", new JsonObject { ["newMasterActorId"] = _master.Value });
                }
                BroadcastRoster();
            }
        }

        /// <summary>Applies one client message (the wire convention of the game's provider).</summary>
        public void Handle(RelayClient sender, string type, JsonObject message)
        {
            message ??= new JsonObject();
            lock (_gate)
            {
                switch (type)
                {
                    case "instantiate":
                    {
                        var view = new JsonObject
                        {
                            ["viewId"] = _nextView++,
                            ["ownerActorId"] = sender.ActorId,
                            ["prefabName"] = message["prefabName"]?.DeepClone(),
                            ["position"] = message["position"]?.DeepClone(),
                            ["rotation"] = message["rotation"]?.DeepClone(),
                            ["data"] = message["data"]?.DeepClone(),
                        };
                        _views.Add(view);
                        // The owner gets the echo too: it rebinds its placeholder to the real id.
                        Broadcast("spawn", view);
                        break;
                    }
                    case "rpc":
                    {
                        var rpc = new JsonObject
                        {
                            ["viewId"] = message["viewId"]?.DeepClone(),
                            ["methodName"] = message["methodName"]?.DeepClone(),
                            ["args"] = message["args"]?.DeepClone() ?? new JsonArray(),
                            ["senderActorId"] = sender.ActorId,
                        };
                        switch ((string)message["target"])
                        {
                            case "AllViaServer": Broadcast("rpc", rpc); break;
                            case "MasterClient": SendTo(_master, "rpc", rpc); break;
                            case "TargetActor": SendTo(IntOf(message["targetActorId"]), "rpc", rpc); break;
                            // All and Others: the sender already ran an All call itself.
                            default: Broadcast("rpc", rpc, except: sender); break;
                        }
                        break;
                    }
                    case "stream":
                        Broadcast("stream", new JsonObject
                        {
                            ["viewId"] = message["viewId"]?.DeepClone(),
                            ["payload"] = message["payload"]?.DeepClone(),
                            ["senderActorId"] = sender.ActorId,
                        }, except: sender);
                        break;
                    case "raiseEvent":
                    {
                        var ev = new JsonObject
                        {
                            ["code"] = message["code"]?.DeepClone(),
                            ["content"] = message["content"]?.DeepClone(),
                            ["senderActorId"] = sender.ActorId,
                        };
                        if (message["cache"] is JsonValue cache && cache.TryGetValue(out bool cached) && cached)
                            _cachedEvents.Add((JsonObject)ev.DeepClone());
                        switch ((string)message["target"])
                        {
                            case "Others": Broadcast("event", ev, except: sender); break;
                            case "MasterClient": SendTo(_master, "event", ev); break;
                            default: Broadcast("event", ev); break;
                        }
                        break;
                    }
                    case "transferOwnership":
                    {
                        int viewId = IntOf(message["viewId"]);
                        int newOwner = IntOf(message["newOwnerActorId"]);
                        foreach (var view in _views.Where(v => IntOf(v["viewId"]) == viewId))
                            view["ownerActorId"] = newOwner;
                        Broadcast("ownership", new JsonObject { ["viewId"] = viewId, ["newOwnerActorId"] = newOwner });
                        break;
                    }
                    case "setRoomProps":
                        Merge(_props, message["props"] as JsonObject);
                        Broadcast("roomState", new JsonObject { ["props"] = _props.DeepClone() });
                        break;
                    case "setPlayerProps":
                    {
                        int actorId = IntOf(message["actorId"]);
                        var target = _clients.FirstOrDefault(c => c.ActorId == actorId);
                        if (target == null) break;
                        Merge(target.Props, message["props"] as JsonObject);
                        BroadcastRoster();
                        break;
                    }
                    case "ping":
                        sender.Send("pong", new JsonObject());
                        break;
                }
            }
        }

        JsonArray Roster() => new JsonArray(_clients.Select(c => (JsonNode)new JsonObject
        {
            ["actorId"] = c.ActorId,
            ["sessionId"] = c.SessionId,
            ["nickname"] = c.Nickname,
            ["props"] = c.Props.DeepClone(),
        }).ToArray());

        void BroadcastRoster() => Broadcast("roster", new JsonObject
        {
            ["players"] = Roster(),
            ["master"] = _master,
            ["playerCount"] = _clients.Count,
        });

        void Broadcast(string type, JsonNode message, RelayClient except = null)
        {
            foreach (var client in _clients)
                if (client != except) client.Send(type, message);
        }

        void SendTo(int? actorId, string type, JsonNode message)
        {
            var client = _clients.FirstOrDefault(c => c.ActorId == actorId);
            client?.Send(type, message);
        }

        /// <summary>Sets each key; a null value removes it.</summary>
        static void Merge(JsonObject into, JsonObject changes)
        {
            if (changes == null) return;
            foreach (var change in changes)
            {
                if (change.Value == null) into.Remove(change.Key);
                else into[change.Key] = change.Value.DeepClone();
            }
        }

        void DropExpiredSeats()
        {
            var now = DateTime.UtcNow;
            foreach (var expired in _seats.Where(s => now - s.Value.reservedAt > SeatLifetime).Select(s => s.Key).ToList())
                _seats.Remove(expired);
        }

        static int IntOf(JsonNode node)
        {
            if (node is JsonValue value)
            {
                if (value.TryGetValue(out int i)) return i;
                if (value.TryGetValue(out double d)) return (int)d;
                if (value.TryGetValue(out string s) && int.TryParse(s, out i)) return i;
            }
            return 0;
        }
    }
}
