// Stand-in for Unity's UnityEventBase: the listener list shared by every UnityEvent.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    [Serializable]
    public abstract class UnityEventBase
    {
        readonly List<Delegate> listeners = new List<Delegate>();

        protected void Add(Delegate listener)
        {
            if (listener != null) listeners.Add(listener);
        }

        // Removes every registration of the listener, as Unity does.
        protected void Remove(Delegate listener) => listeners.RemoveAll(l => Equals(l, listener));

        public void RemoveAllListeners() => listeners.Clear();

        // A snapshot, so a listener may add or remove listeners while the event runs.
        protected Delegate[] Snapshot() => listeners.ToArray();
    }
}
