// Stand-in for Unity's ParticleSystemForceField (only the members the plugins use): its settings only.
namespace UnityEngine
{
    public sealed partial class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape { get; set; }
        public float startRange { get; set; }
        public float endRange { get; set; } = 1f;
        public float gravity { get; set; }
        public float directionX { get; set; }
        public float directionY { get; set; }
        public float directionZ { get; set; }
    }
}
