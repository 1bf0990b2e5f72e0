// Stand-in for Unity's RenderTextureDescriptor: the size and format a render texture is made with.
namespace UnityEngine
{
    /// <summary>
    /// Only size, formats, mip count and sRGB are kept; Unity's descriptor also carries settings
    /// such as MSAA samples and dimension.
    /// </summary>
    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits, int mipCount)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            this.mipCount = mipCount;
            sRGB = false;
        }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int mipCount { get; set; }
        public bool sRGB { get; set; }
    }
}
