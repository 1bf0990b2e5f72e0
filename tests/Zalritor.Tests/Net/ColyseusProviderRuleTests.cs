using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using UnityEngine;
using Xunit;
using Zalritor.Net;
using Zalritor.Net.Colyseus;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Net
{
    /// <summary>The rules the sync jobs rest on: join options, RPC overloads and arguments, property and list types.</summary>
    [Collection("Engine")]
    public class ColyseusProviderRuleTests
    {
        /// <summary>
        /// A maximum of 0 becomes 16, and a blank nickname or login and an unset ban are left out
        /// of the options. With 8, both names and a ban, all three keys appear and the size is
        /// kept.
        /// </summary>
        [Theory]
        [InlineData(0, "", "", false, 16, false, false, false)]
        [InlineData(8, "Ann", "ann", true, 8, true, true, true)]
        public void JoinOptionsDefaultTheSizeAndOmitBlanks(int maxPlayers, string nickname, string login, bool banned,
            int expectedMax, bool hasNickname, bool hasLogin, bool hasBanned)
        {
            var d = ColyseusProvider.BuildJoinOptionsDict(maxPlayers, nickname, login, banned, "zalritor", "1.0");
            Assert.Equal(expectedMax, d["maxClients"]);
            Assert.Equal(hasNickname, d.ContainsKey("nickname"));
            Assert.Equal(hasLogin, d.ContainsKey("login"));
            Assert.Equal(hasBanned, d.ContainsKey("chatBanned"));
            Assert.Equal("zalritor", d["game"]);
            Assert.Equal("1.0", d["gameVersion"]);
        }

        /// <summary>
        /// Foo has marked overloads of one and three parameters plus an unmarked four-parameter
        /// one; Bar has marked overloads of one and two parameters.
        /// </summary>
        class Overloads
        {
            [NetworkRpc] void Foo(int a) { }
            [NetworkRpc] void Foo(int a, string b, NetworkMessageInfo info) { }
            void Foo(int a, int b, int c, int d) { }
            [NetworkRpc] void Bar(int a) { }
            [NetworkRpc] void Bar(int a, string b) { }
        }

        /// <summary>
        /// Foo with one argument matches exactly. Foo with two has no exact match, so the
        /// three-parameter overload ending in NetworkMessageInfo covers it. Bar with three has no
        /// exact or covering overload, so the largest marked one is picked. The unmarked Foo is not
        /// picked in any case here.
        /// </summary>
        [Theory]
        [InlineData("Foo", 1, 1)]
        [InlineData("Foo", 2, 3)]
        [InlineData("Foo", 0, 1)]
        [InlineData("Bar", 3, 2)]
        public void RpcOverloadIsTheExactThenCoveringThenLargestMarkedMethod(string name, int argCount, int expectedParameters)
        {
            var method = ColyseusProvider.SelectRpcOverload(typeof(Overloads), name, argCount);
            Assert.Equal(expectedParameters, method.GetParameters().Length);
        }

        [Fact]
        public void UnmarkedMethodsAreNeverRpcs()
        {
            // ToString exists on every object but carries no NetworkRpc mark, so no overload is
            // returned.
            Assert.Null(ColyseusProvider.SelectRpcOverload(typeof(Overloads), "ToString", 0));
        }

        [Fact]
        public void RpcArgumentsArriveAsTheParameterTypes()
        {
            using var rig = new NetRig();
            var (host, guest) = rig.TwoInRoom();
            var (mine, view, theirs) = NetRig.SpawnSeenByOther();

            // Four values are sent, yet the receiving copy records five, the last being false. The
            // player argument arrives as a NetworkPlayer, compared by actor id.
            view.SendRpc("Describe", RpcTarget.Others, 3, 1.5f, new Vector3(1, 2, 3), host.LocalPlayer);
            Frames.Until(() => theirs.Typed != null, "the RPC");
            Assert.Equal(3, theirs.Typed[0]);
            Assert.Equal(1.5f, theirs.Typed[1]);
            Assert.Equal(new Vector3(1, 2, 3), theirs.Typed[2]);
            Assert.Equal(host.LocalPlayer.ActorId, ((NetworkPlayer)theirs.Typed[3]).ActorId);
            Assert.Equal(false, theirs.Typed[4]);
        }

        [Fact]
        public void RoomPropertiesKeepTheirKeysTypesAndTheMasterKeepsItsOwn()
        {
            using var rig = new NetRig();
            var (host, guest) = rig.TwoInRoom();
            // The guest's own room already holds speed as a float, so the host's int 2 for that
            // key arrives as 2f.
            guest.CurrentRoom.CustomProperties["speed"] = 1.5f;

            NetworkSession.Room.SetCustomProperties(new NetworkProperties
            {
                { "curTimeLeft", 30 }, { "blueKills", 2.9 }, { "speed", 2 }, { "flagCapturesDropBothFlags", true }, { "levelName", "Map1" },
            });
            Frames.Until(() => guest.CurrentRoom.CustomProperties["levelName"] != null, "the room state");
            var props = guest.CurrentRoom.CustomProperties;
            // curTimeLeft, sent as the int 30, arrives as the double 30.0. blueKills, sent as 2.9,
            // arrives as the int 2. So these keys take a fixed type on arrival whatever was sent.
            Assert.Equal(30.0, props["curTimeLeft"]);
            Assert.Equal(2, props["blueKills"]);
            Assert.Equal(2f, props["speed"]);
            Assert.Equal(true, props["flagCapturesDropBothFlags"]);

            guest.SetRoomProperties(new NetworkProperties { { "blueKills", 5 } });
            Frames.Until(() => 5.Equals(guest.CurrentRoom.CustomProperties["blueKills"]), "the guest's change");
            // The guest's write of 5 shows in its own room, but the host, as master, keeps 2.9.
            Assert.Equal(2.9, host.CurrentRoom.CustomProperties["blueKills"]);
        }

        [Fact]
        public void RoomListHidesEmptyRoomsAndTypesListedValuesLikeTheRoom()
        {
            using var rig = new NetRig();
            // A room whose seat is reserved but never taken has no clients.
            using (var http = new HttpClient())
                http.Send(new HttpRequestMessage(HttpMethod.Post, rig.Servers.BaseUrl + "/matchmake/create/zalritor")
                    { Content = new StringContent("{\"gameVersion\":\"0\"}", Encoding.UTF8, "application/json") }).EnsureSuccessStatusCode();
            var host = rig.NewProvider();
            NetworkProvider.Current = host;
            var options = new RoomOptions
            {
                MaxPlayers = 1,
                CustomRoomProperties = new NetworkProperties
                {
                    { "countdownToRace", 30 }, { "displayId", 7 }, { "levelName", "Race1" }, { "teams", new[] { "red", "blue" } },
                },
            };
            NetworkSession.CreateRoom("Room 4242", options, TypedLobby.Default);
            Frames.Until(() => host.LocalPlayer != null, "the created room");
            Frames.Until(() => NetworkSession.GetRoomList().Length > 0, "the room list");

            // Exactly one room is listed, the host's, so the room reserved over HTTP with no
            // clients is hidden.
            var listed = Assert.Single(NetworkSession.GetRoomList());
            Assert.Equal(host.CurrentRoom.Name, listed.Name);
            Assert.False(listed.IsOpen);
            Assert.Equal(30.0, listed.CustomProperties["countdownToRace"]);
            Assert.Equal(7, listed.CustomProperties["displayId"]);
            Assert.Equal("Race1", listed.CustomProperties["levelName"]);
            Assert.NotNull(listed.CustomProperties["teams"]);
            Assert.NotNull(host.CurrentRoom.CustomProperties["teams"]);
        }

        [Fact]
        public void ListedValuesTakeTheirTypeByNameNotFromTheRoomLastStoodIn()
        {
            using var rig = new NetRig();
            var (host, guest) = rig.TwoInRoom();
            // The master stores the countdown as an int (as the race's setMyRoomProp does), then leaves.
            NetworkSession.Room.SetCustomProperties(new NetworkProperties { { "countdownToRace", 5 } });
            Frames.Until(() => 5.0.Equals(guest.CurrentRoom.CustomProperties["countdownToRace"]), "the countdown in the room");
            host.LeaveRoom();
            Frames.Until(() => host.GetRoomList().Length == 1 && host.GetRoomList()[0].PlayerCount == 1, "the room listed without the host");
            // The host reads the list from outside the room it left, yet countdownToRace comes
            // back as 5.0, a double, not the int it stored.
            Assert.Equal(5.0, host.GetRoomList()[0].CustomProperties["countdownToRace"]);
        }
    }
}
