// Stand-in for Unity's UnityEvent (only the members the plugins use): listeners run in order on Invoke.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public partial class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            m_listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction a in m_listeners.ToArray())
            {
                a();
            }
        }
    }
}
