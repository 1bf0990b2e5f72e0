using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Zalritor.Net;

namespace Zalritor.Tests.Match;

using Game = global::Zalritor.Game;

/// <summary>
/// A match scene built by hand on a fresh engine: GameData with default settings, Game, the HUD
/// canvas and a <see cref="FakeNet"/> room in which the local player is master. Players are
/// spawned as the network spawns them: one object with the player, its net player, view and car.
/// </summary>
sealed class MatchRig : IDisposable
{
    public readonly FakeNet Net = new FakeNet();
    public readonly Game Game;
    public readonly GameSettings Settings;

    public MatchRig()
    {
        Engine.Boot();
        Game.isSinglePlayer = false;
        Game.netOff = false;
        Game.xpCoef = 1f;
        Game.chosenPhase = Game.kPhaseRace;
        phpLogin.formLogin = "me";
        phpLogin.chatBanned = false;
        phpLogin.blockedLogins.Clear();
        NetworkProvider.Current = Net;

        Settings = ScriptableObject.CreateInstance<GameSettings>();
        var map = ScriptableObject.CreateInstance<MapInfo>();
        map.name = "Arena";
        Settings.maps = new[] { map };
        Settings.title = "test";
        var data = new GameObject("GameData").AddComponent<GameData>();
        data.settings = Settings;
        data.choices = new Choices();
        Game = new GameObject("Game").AddComponent<Game>();
        var canvas = new GameObject("CanvasGame").AddComponent<CanvasGame>();
        canvas.tXPmsg = new GameObject("XP").AddComponent<Text>();
        canvas.tInform = new GameObject("Inform").AddComponent<Text>();
    }

    /// <summary>A manager as the map scene holds it; its Start (room connection) never runs unless a test steps frames.</summary>
    public T AddManager<T>() where T : GameManager
    {
        var manager = new GameObject("GameManager").AddComponent<T>();
        manager.myProps = new NetworkProperties();
        return manager;
    }

    /// <summary>
    /// A player as spawned for actor <paramref name="actorId"/> (view id actorId*1000+1). The
    /// local player is the client; a bot joins BotManager's list; others join the room roster
    /// with the given properties.
    /// </summary>
    public Player AddPlayer(int actorId, string team, bool isClient = false, NetworkProperties props = null, bool isBot = false)
    {
        var go = new GameObject("Player" + actorId);
        var view = go.AddComponent<NetworkView>();
        view.ViewId = actorId * 1000 + 1;
        view.OwnerId = actorId;
        go.AddComponent<mgCar>();
        go.AddComponent<mgNetPlayer>();
        var player = go.GetComponent<Player>();
        player.nickname = "p" + actorId;
        player.isBot = isBot;
        player.init(isClient, view.ViewId, actorId, team, 1, true);
        if (isClient) return player;
        if (isBot) { BotManager.s.bots.Add(player); return player; }
        Game.addOtherPlayer(player);
        var netPlayer = new NetworkPlayer(actorId, player.nickname, false);
        if (props != null) netPlayer.CustomProperties = props;
        Net.Others.Add(netPlayer);
        return player;
    }

    public static T Add<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    /// <summary>Delivers an RPC to a script as the provider does: by name, a trailing NetworkMessageInfo filled in.</summary>
    public static void Rpc(MonoBehaviour target, string method, params object[] args)
    {
        var m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .First(x => x.Name == method && x.GetParameters().Length >= args.Length);
        if (m.GetParameters().Length > args.Length)
            args = args.Append(new NetworkMessageInfo(null, 0, target.GetComponent<NetworkView>())).ToArray();
        m.Invoke(target, args);
    }

    public static object Call(object target, string method, params object[] args)
        => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);

    public void Dispose()
    {
        NetworkProvider.Current = null;
        NetworkSession.CallbackTargets = null;
        Game.isSinglePlayer = false;
        Game.xpCoef = 1f;
        Game.chosenPhase = Game.kPhaseRace;
        phpLogin.blockedLogins.Clear();
        phpLogin.chatBanned = false;
        phpLogin.curXP = phpLogin.xp = 0;
        phpLogin.formLogin = phpLogin.formNickname = "";
        Engine.Boot();
    }
}
