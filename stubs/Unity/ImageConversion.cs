// Stand-in for Unity's ImageConversion (only the members the plugins use): reads an image's size from its
// PNG or JPEG header (nothing is decoded: the pixels stay clear).
namespace UnityEngine
{
    public static partial class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (!Size(data, out int w, out int h, out bool alpha))
            {
                return false;
            }
            tex.Resize(w, h, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24);
            tex.isReadable = !markNonReadable;
            return true;
        }

        private static bool Size(byte[] d, out int w, out int h, out bool alpha)
        {
            w = h = 0;
            alpha = false;
            if (d == null)
            {
                return false;
            }
            // PNG: signature, then the IHDR chunk with big-endian width and height and the colour type.
            if (d.Length >= 26 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                w = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
                h = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
                alpha = d[25] == 4 || d[25] == 6;
                return w > 0 && h > 0;
            }
            // JPEG: walk the segments to a start-of-frame marker (C0..CF but C4, C8, CC).
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8)
            {
                return false;
            }
            for (int i = 2; i + 9 < d.Length;)
            {
                if (d[i] != 0xFF)
                {
                    return false;
                }
                int marker = d[i + 1];
                int len = d[i + 2] << 8 | d[i + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    h = d[i + 5] << 8 | d[i + 6];
                    w = d[i + 7] << 8 | d[i + 8];
                    return w > 0 && h > 0;
                }
                i += 2 + len;
            }
            return false;
        }
    }
}
