// Stand-in for Unity UI's RawImage (only the members the plugins use).
namespace UnityEngine.UI
{
    public partial class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}
