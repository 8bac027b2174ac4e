// Stand-in for Unity's LineRenderer (only the members the plugins use): its points and look, nothing drawn.
namespace UnityEngine
{
    public partial class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get { return m_positions.Length; }
            set { System.Array.Resize(ref m_positions, value); }
        }

        public void SetPositions(Vector3[] positions)
        {
            System.Array.Copy(positions, m_positions, Mathf.Min(positions.Length, m_positions.Length));
        }
    }
}
