// Stand-in for Unity's ParticleSystemSimulationSpace (only the members the plugins use).
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local,
        World
    }
}
