// Stand-in for UnityEngine.Coroutine: a running IEnumerator stepped by Engine.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal float m_resumeAt;
        internal Coroutine m_waitFor;
        internal bool m_done;
    }
}
