// Stand-in for UnityEngine.Texture (only the members the plugins use): a size and, once touched, its pixels
// (row by row from the bottom, as in Unity).
namespace UnityEngine
{
    public partial class Texture : Object
    {
        private Color[] m_pixels;

        public virtual int width { get; set; }
        public virtual int height { get; set; }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        // The pixels, made clear on first use and remade when the size changed.
        internal Color[] Pixels
        {
            get
            {
                if (m_pixels == null || m_pixels.Length != width * height)
                {
                    m_pixels = new Color[width * height];
                }
                return m_pixels;
            }
        }

        internal Color PixelClamped(int x, int y)
        {
            if (width <= 0 || height <= 0)
            {
                return default;
            }
            return Pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        }
    }
}
