// Stand-in for UnityEngine.FontStyle (only the members the plugins use).
namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold,
        Italic
    }
}
