// Stand-in for UnityEngine.Font (only the members the plugins use).
namespace UnityEngine
{
    public partial class Font : Object
    {
    }
}
