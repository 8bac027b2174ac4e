// Stand-in for UnityEngine.GUIContent (only the members the plugins use).
namespace UnityEngine
{
    public partial class GUIContent
    {
        public string text = "";

        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text ?? "";
        }

        public static GUIContent none => new GUIContent("");
    }
}
