using System.Collections.Generic;
using UnityEngine;

namespace Zalritor.UI
{
    /// <summary>
    /// Base of the UI bridges. Each frame it runs BeforePublishTick and PublishFrame. A publish
    /// stages key/value pairs (values are JSON text) between BeginFrame and FlushFrame; the flush
    /// hands the transport only the keys whose value changed since the last flush, and the
    /// transport sends them to the page as one batch per frame.
    /// </summary>
    public abstract class UiBridgeBase : MonoBehaviour
    {
        /// <summary>Bridges alive in any scene; the transport routes page commands to them.</summary>
        internal static readonly List<UiBridgeBase> Live = new List<UiBridgeBase>();

        private readonly Dictionary<string, string> _published = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _staged = new Dictionary<string, string>();
        private readonly List<string> _stagedOrder = new List<string>();
        private bool _publishing;
        private bool _publishAgain;

        /// <summary>Null until the bridge's Start picks it up; nothing is sent while it is null.</summary>
        protected WebGLPageTransport Transport { get; set; }

        /// <summary>Carried by every frame this bridge sends, so the page knows which screen it feeds.</summary>
        protected abstract string SessionId { get; }

        protected abstract void PublishFrame();

        protected virtual void BeforePublishTick() { }

        protected virtual void Awake()
        {
            Live.RemoveAll(b => b == null);
            if (!Live.Contains(this)) { Live.Add(this); }
        }

        protected virtual void Update()
        {
            BeforePublishTick();
            PublishNow();
        }

        /// <summary>
        /// Publishes at once. A call made while a publish is running (from inside PublishFrame)
        /// is run again right after it, so no change is lost.
        /// </summary>
        public void PublishNow()
        {
            if (_publishing)
            {
                _publishAgain = true;
                return;
            }
            _publishing = true;
            try
            {
                do
                {
                    _publishAgain = false;
                    PublishFrame();
                } while (_publishAgain);
            }
            finally
            {
                _publishing = false;
            }
        }

        protected void BeginFrame()
        {
            _staged.Clear();
            _stagedOrder.Clear();
        }

        /// <summary>A key staged twice in one frame keeps its last value.</summary>
        protected void Stage(string key, string json)
        {
            if (key == null) { return; }
            if (!_staged.ContainsKey(key)) { _stagedOrder.Add(key); }
            _staged[key] = json ?? "null";
        }

        protected void FlushFrame()
        {
            if (Transport != null)
            {
                var changed = new List<KeyValuePair<string, string>>();
                foreach (var key in _stagedOrder)
                {
                    var value = _staged[key];
                    if (_published.TryGetValue(key, out var previous) && previous == value) { continue; }
                    changed.Add(new KeyValuePair<string, string>(key, value));
                    _published[key] = value;
                }
                if (changed.Count > 0) { Transport.Enqueue(SessionId, changed); }
            }
            _staged.Clear();
            _stagedOrder.Clear();
        }

        /// <summary>Forgets what was sent, so the next flush sends every staged key again.</summary>
        protected void InvalidatePublishedState()
        {
            _published.Clear();
        }

        internal void ResendAll()
        {
            InvalidatePublishedState();
        }

        /// <summary>JSON string text for a value; null gives the JSON literal null.</summary>
        protected static string EscapeJson(string value)
        {
            return SimpleJson.Quote(value);
        }
    }
}
