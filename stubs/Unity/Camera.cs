// Stand-in for Unity's Camera (only the members the plugins use): a perspective camera on the stand-in screen.
namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public static Camera main
        {
            get { return Object.FindObjectOfType<Camera>(); }
        }

        // Screen pixels from the bottom left; z is the depth in front of the camera (negative behind it).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float half = Screen.height / 2f;
            float k = local.z != 0f ? half / (local.z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad)) : 0f;
            return new Vector3(Screen.width / 2f + local.x * k, half + local.y * k, local.z);
        }
    }
}
