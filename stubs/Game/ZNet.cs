// Stand-in for the game's ZNet (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

// The network host; in this one-process game it is the server and the only peer. Its Awake sets
// the instance and creates ZRoutedRpc.instance; the network time advances with the frames.
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_lastUid = 1000L;
    private long m_uid;
    private double m_netTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_uid = ++s_lastUid;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    public long GetUID()
    {
        return m_uid;
    }

    public bool IsServer()
    {
        return true;
    }

    public bool IsDedicated()
    {
        return false;
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }
}
