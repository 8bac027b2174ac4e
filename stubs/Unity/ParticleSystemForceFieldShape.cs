// Stand-in for Unity's ParticleSystemForceFieldShape (only the members the plugins use).
namespace UnityEngine
{
    public enum ParticleSystemForceFieldShape
    {
        Sphere
    }
}
