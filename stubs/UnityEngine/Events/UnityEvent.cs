// Stand-in for Unity's UnityEvent: a list of argument-less listeners that Invoke runs in order.
using System;

namespace UnityEngine.Events
{
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);

        public void Invoke()
        {
            foreach (var listener in Snapshot()) ((UnityAction)listener)();
        }
    }
}
