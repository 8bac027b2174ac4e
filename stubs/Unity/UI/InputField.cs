// Stand-in for Unity UI's InputField (only the members the plugins use).
namespace UnityEngine.UI
{
    public partial class InputField : Behaviour
    {
    }
}
