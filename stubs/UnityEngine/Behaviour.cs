// Stand-in for Unity's Behaviour: a component that can be enabled and disabled.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                var before = isActiveAndEnabled;
                enabledValue = value;
                if (before != isActiveAndEnabled) Lifecycle.EnabledChanged(this, !before);
            }
        }

        public bool isActiveAndEnabled => enabledValue && !destroyed && gameObjectRef != null && gameObjectRef.activeInHierarchy;
    }
}
