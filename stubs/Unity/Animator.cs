// Stand-in for Unity's Animator (only the members the plugins use).
namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }
}
