// Stand-in for Unity's RenderTextureFormat.
namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        ARGBHalf = 2,
        RFloat = 14
    }
}
