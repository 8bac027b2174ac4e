// Stand-in for the game's Ship (only the members the plugins use).
using UnityEngine;

public partial class Ship : MonoBehaviour
{
}
