using System;
using UnityEngine;

namespace Zalritor.QA
{
    /// <summary>
    /// Reports the game's milestones (login, connection, room, garage, round, spawn, flag) to a
    /// QA harness: each is logged with a "[QA] event" prefix and raised on <see cref="Raised"/>.
    /// </summary>
    public sealed class GameEventRaiser
    {
        public static readonly GameEventRaiser s = new GameEventRaiser();

        public event Action<string> Raised;

        public void RaiseLoggedIn() { Raise("loggedIn"); }
        public void RaiseConnectedToMaster() { Raise("connectedToMaster"); }
        public void RaiseGarageReady() { Raise("garageReady"); }
        public void RaiseJoinedRoom() { Raise("joinedRoom"); }
        public void RaiseLeftRoom() { Raise("leftRoom"); }
        public void RaiseDisconnected() { Raise("disconnected"); }
        public void RaiseRoundStarted() { Raise("roundStarted"); }
        public void RaiseSpawned() { Raise("spawned"); }
        public void RaiseFlagGrabbed() { Raise("flagGrabbed"); }

        private void Raise(string eventName)
        {
            Debug.Log("[QA] event " + eventName);
            Raised?.Invoke(eventName);
        }
    }
}
