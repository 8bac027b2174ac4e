// Stand-in for Unity's Renderer (only the members the plugins use).
namespace UnityEngine
{
    public partial class Renderer : Component
    {
        private Material[] m_materials = new Material[0];

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set { m_materials = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set { m_materials = (Material[])value.Clone(); }
        }
    }
}
