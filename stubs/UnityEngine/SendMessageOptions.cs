// Stand-in for Unity's SendMessageOptions enum.
namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
}
