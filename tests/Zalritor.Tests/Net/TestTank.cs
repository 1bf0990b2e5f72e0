/*
 * A networked test component that records what reaches it. Hit and Describe store their arguments,
 * the rebind hook stores the new view id, and OnNetworkSerialize writes ToStream when the stream
 * is writing and collects the incoming values into Streamed when reading.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zalritor.Net;

namespace Zalritor.Tests.Net
{
    /// <summary>A networked test object: records its RPCs, its rebound id and what it streams in.</summary>
    public class TestTank : NetworkBehaviour
    {
        [NonSerialized] public List<string> Rpcs = new List<string>();
        [NonSerialized] public object[] Typed;
        [NonSerialized] public int ReboundTo;
        [NonSerialized] public object[] ToStream;
        [NonSerialized] public object[] Streamed;

        [NetworkRpc]
        void Hit(int damage, NetworkMessageInfo info) => Rpcs.Add("Hit " + damage + " from " + info.Sender?.ActorId);

        [NetworkRpc]
        void Describe(int count, float speed, Vector3 where, NetworkPlayer who, bool flag)
            => Typed = new object[] { count, speed, where, who, flag };

        /// <summary>
        /// The instantiate test compares this value with the view's id after the spawn echo.
        /// </summary>
        void OnNetworkViewIdRebound(int newViewId) => ReboundTo = newViewId;

        public override void OnNetworkSerialize(NetworkStream stream, NetworkMessageInfo info)
        {
            if (stream.IsWriting)
            {
                // A null ToStream writes nothing, and the values go out in array order.
                if (ToStream != null) foreach (var value in ToStream) stream.SendNext(value);
                return;
            }
            var read = new List<object>();
            // Reading stops at the first null ReceiveNext returns, so a null among the values
            // would end the read there.
            for (object value; (value = stream.ReceiveNext()) != null;) read.Add(value);
            Streamed = read.ToArray();
        }
    }
}
