// Stand-in for TextMeshPro's TMP_InputField (only the members the plugins use).
namespace TMPro
{
    public partial class TMP_InputField : UnityEngine.Behaviour
    {
    }
}
