// Stand-in for UnityEngine.GUIStyleState (only the members the plugins use).
namespace UnityEngine
{
    public partial class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.white;

        internal GUIStyleState Copy()
        {
            return (GUIStyleState)MemberwiseClone();
        }
    }
}
