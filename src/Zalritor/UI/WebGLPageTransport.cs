using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Zalritor.UI
{
    /// <summary>
    /// Carries UI traffic between the bridges and the page. Outbound, each bridge's changed keys
    /// are merged and sent once per frame as
    /// {"method":"unity.ui.frame","params":{"sessionId":…,"state":{key:value,…}}}.
    /// Inbound, page commands arriving over the loopback relay go to the live bridges'
    /// HandleCommand on the main thread. A newly connected page gets every key again. The relay
    /// outlives scene changes, so the page keeps one connection while scenes come and go.
    /// </summary>
    public class WebGLPageTransport : MonoBehaviour
    {
        public static WebGLPageTransport s;

        private static EditorUiWsRelay _relay;
        private int _seenConnections;
        private readonly Dictionary<string, Dictionary<string, string>> _pending = new Dictionary<string, Dictionary<string, string>>();
        private readonly Dictionary<string, List<string>> _pendingOrder = new Dictionary<string, List<string>>();
        private readonly List<string> _pendingSessions = new List<string>();

        /// <summary>Loopback port of the WebSocket relay the page connects to; null while unbound.</summary>
        public int? RelayPort => _relay != null ? _relay.Port : (int?)null;

        private void Awake()
        {
            s = this;
            if (_relay != null) { return; }
            _relay = EditorUiWsRelay.Start();
            if (_relay == null) { Debug.LogWarning("[WebGLPageTransport] the UI relay could not bind a loopback port."); }
        }

        private void OnDestroy()
        {
            if (s == this) { s = null; }
        }

        /// <summary>Queues a bridge's changed keys; they go out with this frame's batch.</summary>
        internal void Enqueue(string sessionId, List<KeyValuePair<string, string>> changed)
        {
            sessionId = sessionId ?? "";
            if (!_pending.TryGetValue(sessionId, out var values))
            {
                values = new Dictionary<string, string>();
                _pending[sessionId] = values;
                _pendingOrder[sessionId] = new List<string>();
                _pendingSessions.Add(sessionId);
            }
            var order = _pendingOrder[sessionId];
            foreach (var pair in changed)
            {
                if (!values.ContainsKey(pair.Key)) { order.Add(pair.Key); }
                values[pair.Key] = pair.Value;
            }
        }

        /// <summary>Sends one message to every connected page; paramsJson is JSON object text.</summary>
        public void Send(string method, string paramsJson)
        {
            _relay?.Broadcast("{\"method\":" + SimpleJson.Quote(method) + ",\"params\":" + (paramsJson ?? "{}") + "}");
        }

        private void Update()
        {
            if (_relay == null) { return; }
            // A page that connected since the last frame has missed earlier frames: every bridge
            // sends its whole state on its next flush.
            var connections = _relay.ConnectionsOpened;
            if (connections != _seenConnections)
            {
                _seenConnections = connections;
                foreach (var bridge in UiBridgeBase.Live)
                {
                    if (bridge != null) { bridge.ResendAll(); }
                }
            }
            while (_relay.TryReceive(out var message))
            {
                Dispatch(message);
            }
        }

        private void LateUpdate()
        {
            foreach (var session in _pendingSessions)
            {
                var values = _pending[session];
                var sb = new StringBuilder();
                sb.Append("{\"sessionId\":").Append(SimpleJson.Quote(session)).Append(",\"state\":{");
                var first = true;
                foreach (var key in _pendingOrder[session])
                {
                    if (!first) { sb.Append(','); }
                    first = false;
                    sb.Append(SimpleJson.Quote(key)).Append(':').Append(values[key]);
                }
                sb.Append("}}");
                Send("unity.ui.frame", sb.ToString());
            }
            _pending.Clear();
            _pendingOrder.Clear();
            _pendingSessions.Clear();
        }

        /// <summary>Hands one page message to each live, enabled bridge's HandleCommand.</summary>
        private static void Dispatch(string json)
        {
            foreach (var bridge in UiBridgeBase.Live.ToArray())
            {
                if (bridge == null || !bridge.isActiveAndEnabled) { continue; }
                var handler = bridge.GetType().GetMethod("HandleCommand", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
                if (handler == null) { continue; }
                try
                {
                    handler.Invoke(bridge, new object[] { json });
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError("[WebGLPageTransport] " + bridge.GetType().Name + ".HandleCommand failed: " + e.InnerException?.Message);
                }
            }
        }
    }
}
