// Stand-in for Unity's Space enum.
namespace UnityEngine
{
    public enum Space { World, Self }
}
