// Stand-in for Unity's ColorUtility (only the members the plugins use).
namespace UnityEngine
{
    public static partial class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            return Byte(color.r) + Byte(color.g) + Byte(color.b);
        }

        private static string Byte(float v)
        {
            return Mathf.RoundToInt(Mathf.Clamp01(v) * 255f).ToString("X2");
        }
    }
}
