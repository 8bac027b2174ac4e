// Stand-in for Unity's ParticleSystemShapeType (only the members the plugins use).
namespace UnityEngine
{
    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        Circle = 10,
        MeshRenderer = 13,
        SkinnedMeshRenderer = 14
    }
}
