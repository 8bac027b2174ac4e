// Stand-in for TextMeshPro's TMP_Text (only the members the plugins use: its text, set by reflection).
namespace TMPro
{
    public partial class TMP_Text : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
    }
}
