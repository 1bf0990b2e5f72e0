// Stand-in for Unity's RenderBuffer: a handle to a render texture's colour or depth buffer.
namespace UnityEngine
{
    public struct RenderBuffer
    {
        internal RenderTexture owner;
    }
}
