// Stand-in for the game's TombStone (only the members the plugins use).
using UnityEngine;

public partial class TombStone : MonoBehaviour
{
}
