// Stand-in for the game's Trader (only the members the plugins use).
using UnityEngine;

public partial class Trader : MonoBehaviour
{
}
