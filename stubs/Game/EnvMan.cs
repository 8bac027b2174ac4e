// Stand-in for the game's EnvMan, the weather and the time of day (only the members the plugins use).
using System.Collections.Generic;
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200L;
    // The weather of the moment, when none is forced.
    public string m_currentEnv = "Clear";
    // The day starts at this fraction of a day (0.25 is morning) when the world starts.
    public float m_startDayFraction = 0.25f;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    private string m_forceEnv = "";

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private EnvSetup GetEnv(string name)
    {
        return m_environments.Find(e => e.m_name == name);
    }

    public EnvSetup GetCurrentEnvironment()
    {
        return GetEnv(string.IsNullOrEmpty(m_forceEnv) ? m_currentEnv : m_forceEnv);
    }

    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
    }

    // The fraction of the day that has passed: 0 is midnight, 0.5 is noon.
    private float GetDayFraction()
    {
        double days = m_startDayFraction + Time.time / (double)m_dayLengthSec;
        return (float)(days - System.Math.Floor(days));
    }

    public static bool IsNight()
    {
        float f = instance != null ? instance.GetDayFraction() : 0.5f;
        return f < 0.25f || f > 0.75f;
    }

    public static bool IsWet()
    {
        EnvSetup env = instance != null ? instance.GetCurrentEnvironment() : null;
        return env != null && env.m_isWet;
    }
}
