using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn.Servers;
using UnityEngine;
using UnityEngine.StandIn;
using Zalritor.Net;
using Zalritor.Net.Colyseus;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Net
{
    /// <summary>
    /// A booted engine, the stand-in servers on a free loopback port, a "Tank" prefab in the
    /// registry, a callback recorder, and the providers a test makes (disposed at the end).
    /// </summary>
    sealed class NetRig : IDisposable
    {
        readonly List<ColyseusProvider> _providers = new List<ColyseusProvider>();

        public NetRig()
        {
            Engine.Boot();
            Servers = StandInServers.Start("http://127.0.0.1:0");
            var prefab = Engine.BuildPrefab(() =>
            {
                var go = new GameObject("Tank");
                go.AddComponent<TestTank>();
                return go;
            });
            Registry = ScriptableObject.CreateInstance<NetworkPrefabRegistry>();
            typeof(NetworkPrefabRegistry).GetField("_entries", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(Registry, new[] { new NetworkPrefabRegistry.Entry { name = "Tank", prefab = prefab } });
            Recorder = new GameObject("Callbacks").AddComponent<CallbackRecorder>();
            NetworkSession.CallbackTargets = new HashSet<GameObject> { Recorder.gameObject };
            ColyseusProvider.SetLocalIdentityProvider(null);
        }

        public StandInServers Servers { get; }
        public NetworkPrefabRegistry Registry { get; }
        public CallbackRecorder Recorder { get; }

        public ColyseusProvider NewProvider()
        {
            var provider = new ColyseusProvider(Servers.BaseUrl, Registry, null);
            _providers.Add(provider);
            return provider;
        }

        /// <summary>Two providers in the shared room: the first is master. The first becomes Current.</summary>
        public (ColyseusProvider host, ColyseusProvider guest) TwoInRoom()
        {
            var host = NewProvider();
            var guest = NewProvider();
            NetworkProvider.Current = host;
            host.JoinRandomRoom();
            Frames.Until(() => host.LocalPlayer != null, "the host's welcome");
            guest.JoinRandomRoom();
            Frames.Until(() => guest.LocalPlayer != null && host.Players.Length == 2, "the guest in the host's roster");
            return (host, guest);
        }

        /// <summary>Spawns a tank through the facade and waits until the other client holds its copy.</summary>
        public static (GameObject mine, NetworkView view, TestTank theirs) SpawnSeenByOther()
        {
            var mine = NetworkSession.Instantiate("Tank", Vector3.zero, Quaternion.identity, 0);
            var view = mine.GetNetworkView();
            TestTank theirs = null;
            Frames.Until(() => view.ViewId > 0 && (theirs = CopyOf(view.ViewId, mine)) != null, "the other client's copy");
            return (mine, view, theirs);
        }

        /// <summary>The other client's copy of a view (not the given object).</summary>
        public static TestTank CopyOf(int viewId, GameObject except)
            => UnityEngine.Object.FindObjectsByType<TestTank>(FindObjectsSortMode.None)
                .FirstOrDefault(t => t.gameObject != except && t.NetworkView != null && t.NetworkView.ViewId == viewId);

        public void Dispose()
        {
            foreach (var provider in _providers) provider.Dispose();
            NetworkProvider.Current = null;
            NetworkSession.CallbackTargets = null;
            ColyseusProvider.SetLocalIdentityProvider(null);
            Servers.Dispose();
        }
    }
}
