// Stand-in for the game's TimedDestruction (only the members the plugins use: the type itself).
using UnityEngine;

public partial class TimedDestruction : MonoBehaviour
{
}
