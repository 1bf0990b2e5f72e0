using System;
using UnityEngine;

namespace Zalritor.Net.Colyseus
{
    /// <summary>
    /// Builds the Colyseus provider from the configured assets and makes it the current provider.
    /// The endpoint and room name are StringVar assets under Resources/Net/ that the network
    /// configuration fills in; the prefab registry and the send rate are assets beside them.
    /// </summary>
    public static class ColyseusBootstrap
    {
        public const string EndpointAsset = "Net/ZalritorRtEndpoint";
        public const string RoomNameAsset = "Net/ZalritorRtRoomName";
        public const string PrefabRegistryAsset = "Net/NetworkPrefabRegistry";
        public const string SendRateAsset = "Net/SendRate";

        /// <summary>The configured room-server endpoint, or null when the asset is missing.</summary>
        public static string ResolveEndpoint()
        {
            var endpoint = Resources.Load<SOA.StringVar>(EndpointAsset);
            return endpoint != null ? endpoint.Value : null;
        }

        /// <summary>
        /// The shared matchmaking room: the configured name when set, otherwise the game's
        /// namespace for this version (e.g. "zalritor").
        /// </summary>
        public static string ResolveRoomName(string gameVersion)
        {
            var roomName = Resources.Load<SOA.StringVar>(RoomNameAsset);
            if (roomName != null && !string.IsNullOrWhiteSpace(roomName.Value)) return roomName.Value.Trim();
            return RoomNamespace.ForGameVersion(gameVersion);
        }

        /// <summary>
        /// Keeps the current provider when it already matches the configuration; otherwise disposes
        /// it and installs a new ColyseusProvider. Without an endpoint nothing changes.
        /// </summary>
        public static void Init()
        {
            string endpoint = ResolveEndpoint();
            if (string.IsNullOrEmpty(endpoint))
            {
                Debug.LogWarning("[ColyseusBootstrap] no endpoint configured under Resources/" + EndpointAsset);
                return;
            }
            var prefabs = Resources.Load<NetworkPrefabRegistry>(PrefabRegistryAsset);
            var sendRate = Resources.Load<SOA.IntVar>(SendRateAsset);
            if (NetworkProvider.Current is ColyseusProvider current && current.MatchesConfiguration(endpoint, prefabs, sendRate))
                return;
            (NetworkProvider.Current as IDisposable)?.Dispose();
            NetworkProvider.Current = new ColyseusProvider(endpoint, prefabs, sendRate);
        }
    }
}
