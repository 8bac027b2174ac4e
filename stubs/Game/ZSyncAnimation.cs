// Stand-in for the game's ZSyncAnimation (only the members the plugins use).
using UnityEngine;

// Keeps a networked object's animation in step with its owner; nothing to sync in one process.
public partial class ZSyncAnimation : MonoBehaviour
{
}
