// Stand-in for Unity UI's Image (only the members the plugins use).
namespace UnityEngine.UI
{
    public partial class Image : Graphic
    {
    }
}
