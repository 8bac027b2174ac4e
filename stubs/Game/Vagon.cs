// Stand-in for the game's Vagon (only the members the plugins use).
using UnityEngine;

public partial class Vagon : MonoBehaviour
{
}
