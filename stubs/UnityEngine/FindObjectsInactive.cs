// Stand-in for Unity's FindObjectsInactive enum.
namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
}
