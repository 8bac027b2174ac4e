// Stand-in for UnityEngine.WaitForSeconds: a coroutine resumes once this much game time has passed.
namespace UnityEngine
{
    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }
}
