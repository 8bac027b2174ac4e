// Stand-in for Unity's ParticleSystemStopBehavior (only the members the plugins use).
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }
}
