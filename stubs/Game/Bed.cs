// Stand-in for the game's Bed (only the members the plugins use).
using UnityEngine;

public partial class Bed : MonoBehaviour
{
    // The player id of the bed's owner; 0 when nobody owns it.
    public long m_owner;

    private long GetOwner()
    {
        return m_owner;
    }
}
