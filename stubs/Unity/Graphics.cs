// Stand-in for Unity's Graphics (only the members the plugins use).
namespace UnityEngine
{
    public static partial class Graphics
    {
        // Copies source into dest: each dest pixel takes the nearest source pixel at uv * scale + offset.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x;
                    float v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    dest.Pixels[y * dest.width + x] = source.PixelClamped((int)(u * source.width), (int)(v * source.height));
                }
            }
        }
    }
}
