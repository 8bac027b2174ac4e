// Stand-in for the game's BaseAI, the shared part of creature minds (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    protected Character m_character;
    protected bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    protected virtual void Update()
    {
        UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt)
    {
        return m_character != null && !m_character.IsDead();
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    // Tamed creatures side with players; otherwise different factions are enemies (animals are everyone's prey).
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        return fa != fb;
    }
}
