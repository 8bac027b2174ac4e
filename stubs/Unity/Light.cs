// Stand-in for Unity's Light (only the members the plugins use).
namespace UnityEngine
{
    public partial class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }
}
