// Stand-in for Unity's RenderTexture: a GPU target with a size and format (nothing is drawn into it here).
using System.Collections.Generic;

namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();

        public RenderTexture(RenderTextureDescriptor desc)
        {
            descriptor = desc;
            width = desc.width;
            height = desc.height;
        }

        public RenderTextureDescriptor descriptor { get; }
        public RenderBuffer colorBuffer => new RenderBuffer { owner = this };
        public RenderBuffer depthBuffer => new RenderBuffer { owner = this };

        public static RenderTexture active { get; set; }

        // Reuses a released texture of the same size and format, as Unity's temporary pool does.
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            for (int i = 0; i < pool.Count; i++)
            {
                var d = pool[i].descriptor;
                if (d.width == desc.width && d.height == desc.height && d.colorFormat == desc.colorFormat && d.depthBufferBits == desc.depthBufferBits)
                {
                    var found = pool[i];
                    pool.RemoveAt(i);
                    return found;
                }
            }
            return new RenderTexture(desc);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !pool.Contains(temp)) pool.Add(temp);
        }
    }
}
