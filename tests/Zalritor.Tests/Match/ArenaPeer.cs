using Colyseus;
using Newtonsoft.Json.Linq;
using Zalritor.Net;
using Zalritor.Net.Colyseus;
using Zalritor.Tests.Harness;
using Zalritor.UI;

namespace Zalritor.Tests.Match;

using Game = global::Zalritor.Game;

/// <summary>
/// A second player in the game's room, speaking over the room server what a peer game sends: its
/// player properties, its network player's spawn and RPCs from that player. It keeps the RPCs and
/// room properties the room sends it.
/// </summary>
sealed class ArenaPeer : IDisposable
{
    readonly ColyseusRoom<NoState> room;
    public readonly string Login;
    public int ActorId, ViewId;
    public JObject RoomProps = new JObject();
    public readonly List<(string Method, JArray Args)> Rpcs = new List<(string, JArray)>();
    public readonly HashSet<int> Views = new HashSet<int>();

    ArenaPeer(GameHarness game, string login, Task<ColyseusRoom<NoState>> join)
    {
        Login = login;
        game.Until(() => join.IsCompleted, "the peer's room");
        room = join.Result;
        room.OnMessage<JObject>("spawn", m => { Views.Add((int)m["viewId"]); if ((int)m["ownerActorId"] == ActorId && ActorId > 0) ViewId = (int)m["viewId"]; });
        room.OnMessage<JObject>("rpc", m => Rpcs.Add(((string)m["methodName"], (JArray)m["args"])));
        room.OnMessage<JObject>("roomState", m => RoomProps = (JObject)m["props"]);
        room.OnMessage<JObject>("welcome", m =>
        {
            ActorId = (int)m["actorNumber"];
            RoomProps = (JObject)m["roomProps"];
            foreach (var view in m["viewBacklog"]) Views.Add((int)view["viewId"]);
        });
        game.Until(() => ActorId > 0, "the peer's welcome");
    }

    static Dictionary<string, object> Options(string login) => new Dictionary<string, object>
    {
        ["nickname"] = login, ["login"] = login, ["game"] = RoomNamespace.ForGameVersion(Game.gameVersion), ["gameVersion"] = Game.gameVersion,
    };

    /// <summary>Joins the game's room.</summary>
    public static ArenaPeer Join(GameHarness game, string login)
        => new ArenaPeer(game, login, new ColyseusClient(game.Servers.BaseUrl).JoinById<NoState>(NetworkSession.Room.Name, Options(login)));

    /// <summary>
    /// Hosts an arena room with the properties a host game gives it (GameManager.connectToRoom),
    /// its round already running.
    /// </summary>
    public static ArenaPeer Host(GameHarness game, string login)
    {
        var options = Options(login);
        options["roomProps"] = new Dictionary<string, object>
        {
            ["levelName"] = "Arena", ["displayId"] = 500, ["minLevel"] = 0, ["maxLevel"] = -1, ["roomNicknames"] = "", ["roomLogins"] = "",
            ["netVersion"] = GameData.s.getMapInfo("Arena").GetNetVersion(false), ["curGameState"] = (int)GameState.Battle, ["curTimeLeft"] = 299.5,
            ["blueKills"] = 0, ["redKills"] = 0, ["blueFlags"] = 0, ["redFlags"] = 0, ["flagOwner_red"] = "", ["flagOwner_blue"] = "",
            ["basePosNum_red"] = 1, ["basePosNum_blue"] = 1, ["flagPosNum_red"] = 1, ["flagPosNum_blue"] = 1,
        };
        return new ArenaPeer(game, login, new ColyseusClient(game.Servers.BaseUrl).Create<NoState>(login + "-room", options));
    }

    /// <summary>The player properties a game sets before its spawn (GameManager.startClient), then the spawn.</summary>
    public void Spawn(GameHarness game, string team)
    {
        var props = new Dictionary<string, string>
        {
            ["teamName"] = team, ["xpEarned"] = "0", ["killsWon"] = "0", ["deathsDone"] = "0", ["flagsWon"] = "0",
            ["xp"] = "0", ["login"] = Login, ["nickname"] = Login, ["upgrades"] = "0.0.0.0.0.0.0.", ["drivingCarID"] = "0",
            ["chosenCarNum"] = "1", ["isBot"] = "0",
        };
        SetProps(props);
        room.Send("instantiate", new { prefabName = "NetPlayer", position = new { x = 0, y = 2, z = 140 }, rotation = new { x = 0, y = 0, z = 0, w = 1 } });
        game.Until(() => ViewId > 0, "the peer's spawn echo");
    }

    public void SetProps(object props) => room.Send("setPlayerProps", new { actorId = ActorId, props });

    public void SetRoomProps(object props) => room.Send("setRoomProps", new { props });

    /// <summary>An RPC from the peer's network player (RpcTarget.All: everyone else gets it).</summary>
    public void Rpc(string method, params object[] args)
        => room.Send("rpc", new { viewId = ViewId, methodName = method, target = "All", args });

    public JArray LastRpc(string method) => Rpcs.LastOrDefault(r => r.Method == method).Args;

    /// <summary>
    /// The game as a host: a guest creates a room on the first map, goes from the garage to the
    /// arena and takes <paramref name="team"/> from the team menu.
    /// </summary>
    public static void HostArena(GameHarness game, string team, int roundSeconds = 480)
    {
        Guest(game);
        game.Command("create-room", new { mapIndex = 0 });
        game.Until(() => game.State("garage.phase") != null, "the garage");
        Zalritor.Start.GameAssets.Settings.totalTimePerRound = roundSeconds;
        game.Command("garage-go");
        game.Until(() => CanvasGame.s != null && CanvasGame.s.chooseTeamPanel.activeSelf, "the team menu");
        game.Command("choose-team", new { team });
        game.Until(() => Game.s.hasClient, "the client's spawn");
    }

    /// <summary>Signs in as a guest from the start's login form.</summary>
    public static void Guest(GameHarness game)
    {
        game.OpenPage();
        game.Until(() => game.State("auth.logged") == "false", "the login form");
        game.Command("play-as-guest");
        game.Until(() => game.State("auth.logged") == "true", "guest login");
    }

    public void Dispose() => room.Leave();
}
