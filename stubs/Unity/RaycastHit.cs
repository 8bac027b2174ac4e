// Stand-in for Unity's RaycastHit (only the members the plugins use).
namespace UnityEngine
{
    public partial struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }
}
