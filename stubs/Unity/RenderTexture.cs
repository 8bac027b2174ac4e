// Stand-in for Unity's RenderTexture (only the members the plugins use): pixels in memory.
namespace UnityEngine
{
    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite)
        {
            return new RenderTexture { width = width, height = height };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            Destroy(temp);
        }
    }
}
