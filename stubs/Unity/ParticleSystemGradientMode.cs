// Stand-in for Unity's ParticleSystemGradientMode (only the members the plugins use).
namespace UnityEngine
{
    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients
    }
}
