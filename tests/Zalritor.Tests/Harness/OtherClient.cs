using Colyseus;
using Newtonsoft.Json.Linq;
using Zalritor.Net;
using Zalritor.Net.Colyseus;

namespace Zalritor.Tests.Harness;

using Game = global::Zalritor.Game;

/// <summary>
/// Another game's client on the room server, speaking what a peer game sends: it hosts a room as a
/// host's GameManager lists one, or joins the game's room; it publishes its player properties,
/// spawns its network player and sends RPCs from it. It keeps the roster size, the RPCs and the
/// room properties the room sends it.
/// </summary>
public sealed class OtherClient : IDisposable
{
    readonly ColyseusRoom<NoState> room;
    public readonly string Login;
    public int ActorId, ViewId, PlayerCount;
    public JObject RoomProps = new JObject();
    public readonly List<(string Method, JArray Args)> Rpcs = new List<(string, JArray)>();
    public readonly HashSet<int> Views = new HashSet<int>();

    OtherClient(string login, Task<ColyseusRoom<NoState>> join)
    {
        Login = login;
        Frames.Until(() => join.IsCompleted, "the other client's room");
        room = join.Result;
        room.OnMessage<JObject>("spawn", m => { Views.Add((int)m["viewId"]); if ((int)m["ownerActorId"] == ActorId && ActorId > 0) ViewId = (int)m["viewId"]; });
        room.OnMessage<JObject>("rpc", m => Rpcs.Add(((string)m["methodName"], (JArray)m["args"])));
        room.OnMessage<JObject>("roomState", m => RoomProps = (JObject)m["props"]);
        room.OnMessage<JObject>("roster", m => PlayerCount = (int)m["playerCount"]);
        room.OnMessage<JObject>("welcome", m =>
        {
            ActorId = (int)m["actorNumber"];
            RoomProps = (JObject)m["roomProps"];
            foreach (var view in m["viewBacklog"]) Views.Add((int)view["viewId"]);
        });
        Frames.Until(() => ActorId > 0, "the other client's welcome");
    }

    public string RoomId => room.RoomId;

    /// <summary>This game's copy of the other client's player.</summary>
    public Player Player => Game.s.getPlayerWithActorID(ActorId);

    static Dictionary<string, object> Options(string login) => new Dictionary<string, object>
    {
        ["nickname"] = login, ["login"] = login, ["game"] = RoomNamespace.ForGameVersion(Game.gameVersion), ["gameVersion"] = Game.gameVersion,
    };

    /// <summary>Joins the game's room.</summary>
    public static OtherClient Join(GameHarness game, string login)
        => new OtherClient(login, new ColyseusClient(game.Servers.BaseUrl).JoinById<NoState>(NetworkSession.Room.Name, Options(login)));

    /// <summary>
    /// Hosts "Room <paramref name="displayId"/>" with the properties a host game lists
    /// (GameManager.connectToRoom), its round running; <paramref name="props"/> add to or replace them.
    /// </summary>
    public static OtherClient Host(GameHarness game, string login, string map = "Arena", int displayId = 500, int maxPlayers = 10, params (string key, object value)[] props)
    {
        var listed = new Dictionary<string, object>
        {
            ["levelName"] = map, ["displayId"] = displayId, ["minLevel"] = 0, ["maxLevel"] = -1, ["roomNicknames"] = login, ["roomLogins"] = login,
            ["netVersion"] = 1, ["curGameState"] = (int)GameState.Battle, ["curTimeLeft"] = 299.5,
            ["blueKills"] = 0, ["redKills"] = 0, ["blueFlags"] = 0, ["redFlags"] = 0, ["flagOwner_red"] = "", ["flagOwner_blue"] = "",
            ["basePosNum_red"] = 1, ["basePosNum_blue"] = 1, ["flagPosNum_red"] = 1, ["flagPosNum_blue"] = 1,
        };
        foreach (var p in props) listed[p.key] = p.value;
        var options = Options(login);
        options["maxClients"] = maxPlayers;
        options["roomProps"] = listed;
        return new OtherClient(login, new ColyseusClient(game.Servers.BaseUrl).Create<NoState>("Room " + displayId, options));
    }

    /// <summary>The player properties a game publishes as it spawns (GameManager.startClient), then the spawn.</summary>
    public void Spawn(string team)
    {
        SetProps(new Dictionary<string, string>
        {
            ["teamName"] = team, ["xpEarned"] = "0", ["killsWon"] = "0", ["deathsDone"] = "0", ["goalsWon"] = "0", ["flagsWon"] = "0",
            ["xp"] = "0", ["login"] = Login, ["nickname"] = Login, ["upgrades"] = "0.0.0.0.0.0.0.", ["drivingCarID"] = "0",
            ["chosenCarNum"] = "1", ["isBot"] = "0",
        });
        room.Send("instantiate", new { prefabName = Zalritor.Start.GameAssets.NetPlayerName, position = new { x = 0, y = 2, z = 140 }, rotation = new { x = 0, y = 0, z = 0, w = 1 } });
        Frames.Until(() => ViewId > 0, "the other client's spawn echo");
    }

    public void SetProps(object props) => room.Send("setPlayerProps", new { actorId = ActorId, props });

    public void SetRoomProps(object props) => room.Send("setRoomProps", new { props });

    /// <summary>An RPC from the other client's network player (RpcTarget.All: everyone else gets it).</summary>
    public void Rpc(string method, RpcTarget target, params object[] args)
        => room.Send("rpc", new { viewId = ViewId, methodName = method, target = target.ToString(), args });

    /// <summary>An RPC on view <paramref name="viewId"/> to actor <paramref name="actorId"/> alone.</summary>
    public void RpcTo(int actorId, int viewId, string method, params object[] args)
        => room.Send("rpc", new { viewId, methodName = method, target = "TargetActor", targetActorId = actorId, args });

    public JArray LastRpc(string method) => Rpcs.LastOrDefault(r => r.Method == method).Args;

    public void Dispose() => room.Leave();
}
