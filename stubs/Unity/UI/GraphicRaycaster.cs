// Stand-in for Unity UI's GraphicRaycaster (only the members the plugins use).
namespace UnityEngine.UI
{
    public partial class GraphicRaycaster : Behaviour
    {
    }
}
