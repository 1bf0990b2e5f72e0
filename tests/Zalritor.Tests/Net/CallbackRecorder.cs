/*
 * Logs each network callback it receives into Calls by name, adding the error code for a failed
 * join and the new master's actor id for a master switch. Each OnEvent argument array is kept
 * whole in Events.
 */
using System.Collections.Generic;
using UnityEngine;
using Zalritor.Net;

namespace Zalritor.Tests.Net
{
    /// <summary>A callback target: notes each network callback it receives by name.</summary>
    public class CallbackRecorder : MonoBehaviour
    {
        public readonly List<string> Calls = new List<string>();
        public readonly List<object[]> Events = new List<object[]>();

        void OnConnectedToMaster() => Calls.Add("OnConnectedToMaster");
        void OnJoinedRoom() => Calls.Add("OnJoinedRoom");
        void OnJoinRoomFailed(int code) => Calls.Add("OnJoinRoomFailed " + code);
        void OnReceivedRoomListUpdate() => Calls.Add("OnReceivedRoomListUpdate");
        void OnMasterClientSwitched(NetworkPlayer newMaster) => Calls.Add("OnMasterClientSwitched " + newMaster?.ActorId);
        void OnRoomPropertiesChanged(NetworkProperties props) => Calls.Add("OnRoomPropertiesChanged");
        void OnEvent(object[] args) => Events.Add(args);
    }
}
