// Stand-in for the game's ZSyncTransform (only the members the plugins use).
using UnityEngine;

// Keeps a networked object's transform in step with its owner; nothing to sync in one process.
public partial class ZSyncTransform : MonoBehaviour
{
}
