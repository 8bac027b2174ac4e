// Stand-in for Unity's Collider (only the members the plugins use): a box of `size` centred on its transform.
namespace UnityEngine
{
    public partial class Collider : Component
    {
        // Stand-in only: the extent of the box that Physics tests against.
        public Vector3 size = Vector3.one;

        public bool enabled { get; set; } = true;

        internal Vector3 Min
        {
            get { return transform.position - size / 2f; }
        }

        internal Vector3 Max
        {
            get { return transform.position + size / 2f; }
        }
    }
}
