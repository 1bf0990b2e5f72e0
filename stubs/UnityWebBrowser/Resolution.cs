// Stands in for the web browser package's shared Resolution: a width and height in pixels.
namespace VoltstroStudios.UnityWebBrowser.Shared
{
    public struct Resolution
    {
        public uint Width;
        public uint Height;

        public Resolution(uint width, uint height)
        {
            Width = width;
            Height = height;
        }

        public override string ToString() => Width + "x" + Height;
    }
}
