// Stand-in for Unity's ParticleSystemRenderMode (only the members the plugins use).
namespace UnityEngine
{
    public enum ParticleSystemRenderMode
    {
        Billboard
    }
}
