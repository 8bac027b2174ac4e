// Stand-in for BepInEx's UnityInput: reads the Unity Input stand-in.
using UnityEngine;

namespace BepInEx
{
    public partial class UnityInput
    {
        public static UnityInput Current { get; } = new UnityInput();

        public bool GetKey(KeyCode key)
        {
            return Input.GetKey(key);
        }
    }
}
