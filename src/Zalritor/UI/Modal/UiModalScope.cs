using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalritor.UI.Modal
{
    /// <summary>
    /// One open modal panel. Opening it makes the canvas groups under it stop taking input; closing
    /// it gives each group back the state it had. While a scope that blocks gameplay input is open,
    /// GameplayInputGate reports gameplay keys as blocked.
    /// </summary>
    public sealed class UiModalScope
    {
        private static int _openBlockingScopes;

        private readonly GameObject _panel;
        private readonly CanvasGroup[] _underlying;
        private readonly bool[] _wasInteractable;
        private readonly bool[] _wasBlockingRaycasts;
        private readonly Action _onClosed;
        private readonly bool _blocksGameplayInput;

        public bool IsClosed { get; private set; }

        internal static bool AnyBlockingGameplayInput => _openBlockingScopes > 0;

        private UiModalScope(GameObject panel, CanvasGroup[] underlying, Action onClosed, bool blocksGameplayInput)
        {
            _panel = panel;
            _underlying = underlying ?? new CanvasGroup[0];
            _wasInteractable = new bool[_underlying.Length];
            _wasBlockingRaycasts = new bool[_underlying.Length];
            _onClosed = onClosed;
            _blocksGameplayInput = blocksGameplayInput;
        }

        /// <summary>Shows the panel and takes input away from the underlying groups.</summary>
        public static UiModalScope Open(GameObject panel, CanvasGroup[] underlying, Action onClosed, bool blocksGameplayInput)
        {
            var scope = new UiModalScope(panel, underlying, onClosed, blocksGameplayInput);
            for (int i = 0; i < scope._underlying.Length; i++)
            {
                var group = scope._underlying[i];
                if (group == null) { continue; }
                scope._wasInteractable[i] = group.interactable;
                scope._wasBlockingRaycasts[i] = group.blocksRaycasts;
                group.interactable = false;
                group.blocksRaycasts = false;
            }
            if (panel != null) { panel.SetActive(true); }
            if (blocksGameplayInput) { _openBlockingScopes++; }
            return scope;
        }

        /// <summary>
        /// The enabled canvas groups of the scene that take input, other than the panel's own
        /// (on the panel, its children or its parents).
        /// </summary>
        public static CanvasGroup[] FindUnderlyingCanvasGroups(GameObject panel)
        {
            var found = new List<CanvasGroup>();
            foreach (var group in UnityEngine.Object.FindObjectsOfType<CanvasGroup>())
            {
                if (group == null || !group.enabled || !group.interactable) { continue; }
                if (panel != null)
                {
                    var t = group.transform;
                    if (t == panel.transform || t.IsChildOf(panel.transform) || panel.transform.IsChildOf(t)) { continue; }
                }
                found.Add(group);
            }
            return found.ToArray();
        }

        /// <summary>True when this call closed the scope; false when it was already closed.</summary>
        public bool Close()
        {
            if (IsClosed) { return false; }
            IsClosed = true;
            for (int i = 0; i < _underlying.Length; i++)
            {
                var group = _underlying[i];
                if (group == null) { continue; }
                group.interactable = _wasInteractable[i];
                group.blocksRaycasts = _wasBlockingRaycasts[i];
            }
            if (_panel != null) { _panel.SetActive(false); }
            if (_blocksGameplayInput) { _openBlockingScopes--; }
            _onClosed?.Invoke();
            return true;
        }
    }
}
