// Stand-in for UnityEngine.YieldInstruction (base of the things a coroutine can yield).
namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }
}
