// Stand-in for Unity's Texture2D (only the members the plugins use): pixels kept in memory, nothing uploaded.
using System.Linq;

namespace UnityEngine
{
    public partial class Texture2D : Texture
    {
        private static Texture2D s_white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// mipChain is ignored and no mip levels exist, unlike Unity, which builds a mip chain when
        /// it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        public bool isReadable { get; internal set; } = true;

        public static Texture2D whiteTexture
        {
            get
            {
                if (!s_white)
                {
                    s_white = new Texture2D(4, 4) { name = "UnityWhite" };
                    s_white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return s_white;
            }
        }

        // LoadImage sets the size and format of a texture from an image's header.
        internal void Resize(int w, int h, TextureFormat f)
        {
            width = w;
            height = h;
            format = f;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                Pixels[y * width + x] = color;
            }
        }

        public Color GetPixel(int x, int y)
        {
            return PixelClamped(x, y);
        }

        public void SetPixels(Color[] colors)
        {
            System.Array.Copy(colors, Pixels, Mathf.Min(colors.Length, Pixels.Length));
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++)
                {
                    block[j * blockWidth + i] = PixelClamped(x + i, y + j);
                }
            }
            return block;
        }

        // Copies a block of the active render texture to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active render texture nothing is copied, whereas Unity reads from the
            // screen.
            if (rt == null)
            {
                return;
            }
            for (int j = 0; j < (int)source.height; j++)
            {
                for (int i = 0; i < (int)source.width; i++)
                {
                    SetPixel(destX + i, destY + j, rt.PixelClamped((int)source.x + i, (int)source.y + j));
                }
            }
        }

        public void Apply()
        {
        }
    }
}
