// Stand-in for Unity's FindObjectsSortMode enum.
namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
}
