using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Zalritor.Net;
using Zalritor.Net.Colyseus;
using Zalritor.Net.Colyseus.Wire;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Net
{
    /// <summary>
    /// Network sync between clients: providers in one process against the stand-in room server,
    /// driven through the NetworkSession facade and the provider as the game drives them.
    /// </summary>
    [Collection("Engine")]
    public class NetworkSessionTests
    {
        [Fact]
        public void ConnectListsTheRoomsOfTheSharedRoomName()
        {
            using var rig = new NetRig();
            var host = rig.NewProvider();
            host.Connect("1.0");
            host.JoinRandomRoom();
            // The host must already be in a room, or the list polled below would stay empty;
            // Frames.Until steps frames until the condition holds, and the text names what is
            // awaited.
            Frames.Until(() => host.LocalPlayer != null, "the host in its room");

            // A second provider becomes current, so the facade calls below act for a lister that
            // is not in any room.
            NetworkProvider.Current = rig.NewProvider();
            NetworkSession.Connect("1.0");
            Assert.True(NetworkSession.IsConnected);
            // Checked with no frames stepped, so the callback is expected during Connect itself.
            Assert.Contains("OnConnectedToMaster", rig.Recorder.Calls);
            Frames.Until(() => NetworkSession.GetRoomList().Length == 1, "the room list");

            var listed = NetworkSession.GetRoomList()[0];
            Assert.Equal(host.CurrentRoom.Name, listed.Name);
            Assert.Equal(1, listed.PlayerCount);
            // The host joined at random and gave no options, so 16 is the size such a room is
            // expected to get.
            Assert.Equal(16, listed.MaxPlayers);
            Assert.True(listed.IsOpen);
        }

        [Fact]
        public void CreateJoinAndJoinAgainAfterLeaving()
        {
            using var rig = new NetRig();
            var host = rig.NewProvider();
            NetworkProvider.Current = host;
            // The level name rides in the room's custom properties, and the guest is later
            // expected to read it back along with the cap of 4.
            var options = new RoomOptions { MaxPlayers = 4, CustomRoomProperties = new NetworkProperties { { "levelName", "Map1" } } };
            Assert.True(NetworkSession.CreateRoom("Room 4242", options, TypedLobby.Default));
            Frames.Until(() => NetworkSession.LocalPlayer != null, "the created room");
            Assert.True(NetworkSession.IsMasterClient);
            Assert.Equal("Map1", NetworkSession.Room.CustomProperties["levelName"]);
            string roomId = NetworkSession.Room.Name;
            Assert.False(string.IsNullOrEmpty(roomId));

            // The identity delegate is set before the guest provider is created, and the host is
            // expected to show the guest's NickName as Ann.
            ColyseusProvider.SetLocalIdentityProvider(() => ("Ann", "ann", false));
            var guest = rig.NewProvider();
            guest.JoinRoom(roomId);
            // Both sides are awaited: the guest sees itself, and the host's roster has grown to
            // two.
            Frames.Until(() => guest.LocalPlayer != null && host.Players.Length == 2, "the guest in the room");
            Assert.Equal(roomId, guest.CurrentRoom.Name);
            Assert.Equal("Map1", guest.CurrentRoom.CustomProperties["levelName"]);
            Assert.Equal(4, guest.CurrentRoom.MaxPlayers);
            Assert.False(guest.IsMasterClient);
            Assert.Equal("Ann", host.GetPlayerById(guest.LocalPlayer.ActorId).NickName);

            guest.LeaveRoom();
            // The host's roster must drop to one before the rejoin, so the second join goes
            // through the same room id after a real leave.
            Frames.Until(() => host.Players.Length == 1, "the guest gone from the roster");
            guest.JoinRoom(roomId);
            Frames.Until(() => guest.InRoom && guest.LocalPlayer != null && host.Players.Length == 2, "the second join");
        }

        [Fact]
        public void AFailedJoinReportsAndLetsTheNextJoinThrough()
        {
            using var rig = new NetRig();
            var (host, _) = rig.TwoInRoom();
            var late = rig.NewProvider();
            late.JoinRoom("no-such-room");
            // The failure shows up only as a recorded callback, so the test polls the recorder
            // rather than the provider.
            Frames.Until(() => rig.Recorder.Calls.Contains("OnJoinRoomFailed 0"), "the failed join");
            Assert.False(late.InRoom);

            // The same provider then joins a real room, showing that the failed attempt leaves it
            // able to join; the host's roster reaches three.
            late.JoinRoom(host.CurrentRoom.Name);
            Frames.Until(() => late.LocalPlayer != null && host.Players.Length == 3, "the join after the failure");
        }

        [Fact]
        public void InstantiateRebindsToTheServerIdAndSpawnsForTheOther()
        {
            using var rig = new NetRig();
            var (host, guest) = rig.TwoInRoom();

            var mine = NetworkSession.Instantiate("Tank", new Vector3(1, 2, 3), Quaternion.identity, 0);
            var view = mine.GetNetworkView();
            // The object exists locally at once, but the view keeps -1 until the server echoes the
            // spawn.
            Assert.Equal(-1, view.ViewId);
            Frames.Until(() => view.ViewId > 0, "the spawn echo");
            // TestTank records the id it was rebound to, which must match the view's new positive
            // id.
            Assert.Equal(view.ViewId, mine.GetComponent<TestTank>().ReboundTo);

            TestTank theirs = null;
            // The lambda assigns theirs as it polls, so the copy found on the last poll is the one
            // the asserts use.
            Frames.Until(() => (theirs = NetRig.CopyOf(view.ViewId, mine)) != null, "the guest's copy");
            Assert.Equal(host.LocalPlayer.ActorId, theirs.NetworkView.OwnerId);
            Assert.Equal(new Vector3(1, 2, 3), theirs.transform.position);
            Assert.Equal(1, guest.SpawnedViewCount);
        }

        [Fact]
        public void RpcToAllRunsEverywhereOnceAndToAPlayerOnlyThere()
        {
            using var rig = new NetRig();
            var (host, guest) = rig.TwoInRoom();
            var (mine, view, theirs) = NetRig.SpawnSeenByOther();
            var myTank = mine.GetComponent<TestTank>();
            int hostActor = host.LocalPlayer.ActorId;

            // A send to All runs on the sender at once (asserted without stepping), and on the
            // guest only after frames; both record the host's actor id as sender.
            view.SendRpc("Hit", RpcTarget.All, 7);
            Assert.Equal(new[] { "Hit 7 from " + hostActor }, myTank.Rpcs);
            Frames.Until(() => theirs.Rpcs.Count == 1, "the guest's RPC");
            Assert.Equal("Hit 7 from " + hostActor, theirs.Rpcs[0]);

            view.SendRpc("Hit", host.GetPlayerById(guest.LocalPlayer.ActorId), 9);
            Frames.Until(() => theirs.Rpcs.Count == 2, "the RPC to the guest");
            Assert.Equal("Hit 9 from " + hostActor, theirs.Rpcs[1]);
            // Ten more frames pass before checking that the host still holds one entry, so the
            // targeted call never came back to the sender.
            Engine.Step(10);
            Assert.Single(myTank.Rpcs);
        }

        [Fact]
        public void OwnerStreamsItsObservedState()
        {
            using var rig = new NetRig();
            rig.TwoInRoom();
            var mine = NetworkSession.Instantiate("Tank", Vector3.zero, Quaternion.identity, 0);
            // The values are set before any frame runs, so the first serialize after the spawn
            // already writes them.
            mine.GetComponent<TestTank>().ToStream = new object[] { new Vector3(4, 5, 6), Quaternion.identity, 2.5f, true };
            var view = mine.GetNetworkView();
            TestTank theirs = null;
            Frames.Until(() => view.ViewId > 0 && (theirs = NetRig.CopyOf(view.ViewId, mine)) != null && theirs.Streamed != null, "a stream");
            // Order and types must survive the wire: a Vector3, a Quaternion, a float and a bool.
            Assert.Equal(new object[] { new Vector3(4, 5, 6), Quaternion.identity, 2.5f, true }, theirs.Streamed);
        }

        [Fact]
        public void RoomAndPlayerPropertiesReachTheOther()
        {
            using var rig = new NetRig();
            var (host, guest) = rig.TwoInRoom();

            NetworkSession.Room.SetCustomProperties(new NetworkProperties { { "levelName", "Map1" }, { "blueKills", 3 } });
            // The guest's copy is read only after the room-properties callback has been recorded.
            Frames.Until(() => rig.Recorder.Calls.Contains("OnRoomPropertiesChanged"), "the room state");
            Assert.Equal("Map1", guest.CurrentRoom.CustomProperties["levelName"]);
            Assert.Equal(3, guest.CurrentRoom.CustomProperties["blueKills"]);

            // Switching Current makes the facade's LocalPlayer the guest's; its own property is
            // visible at once, the host's view only after frames.
            NetworkProvider.Current = guest;
            NetworkSession.LocalPlayer.SetCustomProperties(new NetworkProperties { { "teamName", "red" } });
            Assert.Equal("red", NetworkSession.LocalPlayer.CustomProperties["teamName"]);
            int guestActor = guest.LocalPlayer.ActorId;
            // The null-conditional makes the whole lookup null while the host does not yet know
            // the player, so the wait keeps polling instead of throwing.
            Frames.Until(() => "red".Equals(host.GetPlayerById(guestActor)?.CustomProperties["teamName"]), "the guest's property at the host");
        }

        [Fact]
        public void MasterLeavingHandsTheRoomOver()
        {
            using var rig = new NetRig();
            var (host, guest) = rig.TwoInRoom();
            var (mine, view, theirs) = NetRig.SpawnSeenByOther();
            int guestActor = guest.LocalPlayer.ActorId;

            // With the host gone, the guest is expected to become master, hold a roster of one,
            // and lose the host's spawned copy within two frames.
            host.LeaveRoom();
            Frames.Until(() => guest.IsMasterClient, "the handover");
            Assert.Contains("OnMasterClientSwitched " + guestActor, rig.Recorder.Calls);
            Assert.Single(guest.Players);
            Engine.Step(2);
            Assert.True(theirs == null, "the leaver's view is despawned");
        }

        [Fact]
        public void ARosterNamingAnotherMasterPassesThatPlayer()
        {
            using var rig = new NetRig();
            var (host, guest) = rig.TwoInRoom();
            int hostActor = host.LocalPlayer.ActorId, guestActor = guest.LocalPlayer.ActorId;

            // The room handed over through the roster alone, without a masterSwitched message.
            var roster = new Dictionary<string, object>
            {
                ["players"] = new[] { new RosterEntry { actorId = hostActor }, new RosterEntry { actorId = guestActor } },
                ["master"] = guestActor,
            };
            // OnRoster is private, so it is called through reflection with a roster naming the
            // guest as master; the host must give up master status and raise the switch callback
            // from this alone.
            typeof(ColyseusProvider).GetMethod("OnRoster", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(host, new object[] { roster });
            Assert.False(host.IsMasterClient);
            Assert.Contains("OnMasterClientSwitched " + guestActor, rig.Recorder.Calls);
        }

        [Fact]
        public void RaisedEventReachesEveryoneAsCodeSenderContent()
        {
            using var rig = new NetRig();
            var (host, guest) = rig.TwoInRoom();
            int hostActor = host.LocalPlayer.ActorId, guestActor = guest.LocalPlayer.ActorId;

            // Each recorded event is the array code, sender, content; a count of two means both
            // clients got it, and the content is converted because its number type after the wire
            // is not pinned.
            NetworkProvider.Current.RaiseEvent(198, guestActor, RaiseEventTarget.All, false);
            Frames.Until(() => rig.Recorder.Events.Count == 2, "the event at both clients");
            foreach (var args in rig.Recorder.Events)
            {
                Assert.Equal((byte)198, args[0]);
                Assert.Equal(hostActor, args[1]);
                Assert.Equal(guestActor, Convert.ToInt32(args[2]));
            }

            // The last argument true caches this event: four recorded means both clients got it
            // live, and after clearing, the late joiner must receive only this replay and not the
            // earlier uncached 198.
            host.RaiseEvent(5, "kept", RaiseEventTarget.All, true);
            Frames.Until(() => rig.Recorder.Events.Count == 4, "the cached event, live");
            rig.Recorder.Events.Clear();
            var late = rig.NewProvider();
            late.JoinRandomRoom();
            Frames.Until(() => late.LocalPlayer != null, "the late joiner");
            var replayed = Assert.Single(rig.Recorder.Events);
            Assert.Equal(new object[] { (byte)5, hostActor, "kept" }, replayed);
        }

        [Fact]
        public void PingIsMeasuredFromThePong()
        {
            using var rig = new NetRig();
            var host = rig.NewProvider();
            NetworkProvider.Current = host;
            // The ping stays 0 until a pong has come back, which joining a room is expected to
            // bring.
            Assert.Equal(0, NetworkSession.GetPing());
            host.JoinRandomRoom();
            Frames.Until(() => NetworkSession.GetPing() > 0, "a pong");
        }
    }
}
