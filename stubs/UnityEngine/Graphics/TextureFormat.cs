// Stand-in for Unity's TextureFormat.
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
        RFloat = 18
    }
}
