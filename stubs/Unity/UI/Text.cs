// Stand-in for Unity UI's Text (only the members the plugins use).
namespace UnityEngine.UI
{
    public partial class Text : Graphic
    {
        public string text { get; set; } = "";
    }
}
