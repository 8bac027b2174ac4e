// Stand-in for the game's ZNetView (only the members the plugins use).
using System;
using System.Collections.Generic;
using UnityEngine;

// A networked object's view: its Awake gives it a fresh ZDO owned here; RPCs run here at once.
public partial class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private static uint s_lastId;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit)
        {
            return;
        }
        long uid = ZNet.instance != null ? ZNet.instance.GetUID() : 0L;
        m_zdo = new ZDO(new ZDOID(uid, ++s_lastId), uid);
    }

    private void OnDestroy()
    {
        m_zdo = null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.GetOwner() == (ZNet.instance != null ? ZNet.instance.GetUID() : 0L);
    }

    public void ClaimOwnership()
    {
        if (m_zdo != null)
        {
            m_zdo.SetOwner(ZNet.instance != null ? ZNet.instance.GetUID() : 0L);
        }
    }

    public void Register(string name, Action<long> f) { m_functions[name] = f; }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = f; }

    /// <summary>
    /// The game's ZNetView routes this call to the owner of the object's ZDO, possibly another
    /// peer; this stub always runs the local handler instead.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Delegate f))
        {
            ZRoutedRpc.Call(f, parameters);
        }
    }
}
