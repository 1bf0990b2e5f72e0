// Stand-in for Unity's Texture2D: a texture with real pixels that can be written and sampled on the CPU.
using System;

namespace UnityEngine
{
    public class Texture2D : Texture
    {
        static Texture2D white;
        Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and mipChain arguments are ignored here. Unity stores pixels in the given
        /// format and adds mip levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public bool isReadable => true;

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    var all = new Color[16];
                    for (int i = 0; i < all.Length; i++) all[i] = Color.white;
                    white.SetPixels(all);
                }
                return white;
            }
        }

        internal void Resize(int width, int height)
        {
            base.width = Math.Max(1, width);
            base.height = Math.Max(1, height);
            pixels = new Color[base.width * base.height];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels needs " + pixels.Length + " colors for a " + width + "x" + height + " texture.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color GetPixel(int x, int y) => pixels[Wrap(y, height, wrapModeV) * width + Wrap(x, width, wrapModeU)];

        // Bilinear sample at normalized coordinates, wrapping or clamping as the texture's wrap modes say.
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float tx = x - x0, ty = y - y0;
            var low = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            var high = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(low, high, ty);
        }

        // Pixels live on the CPU only, so there is nothing to upload.
        public void Apply() { }

        static int Wrap(int i, int size, TextureWrapMode mode)
        {
            // Mirror and MirrorOnce clamp here, unlike Unity, which mirrors the texture.
            if (mode == TextureWrapMode.Repeat) return ((i % size) + size) % size;
            return i < 0 ? 0 : i >= size ? size - 1 : i;
        }
    }
}
