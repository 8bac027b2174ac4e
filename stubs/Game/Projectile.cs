// Stand-in for the game's Projectile, a shot in flight (only the members the plugins use).
using UnityEngine;

public partial class Projectile : MonoBehaviour
{
    public EffectList m_hitEffects = new EffectList();
}
