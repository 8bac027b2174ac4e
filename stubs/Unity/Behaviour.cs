// Stand-in for UnityEngine.Behaviour (only the members the plugins use).
namespace UnityEngine
{
    public partial class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set { m_enabled = value; }
        }

        public bool isActiveAndEnabled
        {
            get { return this && m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy; }
        }
    }
}
