// Stand-in for Unity's ParticleSystemRenderer (only the members the plugins use).
namespace UnityEngine
{
    public sealed partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }
}
