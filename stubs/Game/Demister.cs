// Stand-in for the game's Demister, which clears mist within a force field's range (only the members the plugins use).
using UnityEngine;

public partial class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;
    public float m_disableForcefieldDelay;
}
