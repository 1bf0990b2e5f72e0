// Stand-in for Unity's IndexFormat: 16- or 32-bit mesh indices.
namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}
