// Stand-in for the game's ZRoutedRpc (only the members the plugins use).
using System;
using System.Collections.Generic;

// Routed RPCs in a one-process game: an invoke, to everybody or to a peer, runs the handler here at
// once with the local peer id as sender. A ZPackage argument reaches the handler as a fresh copy.
public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = f; }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name] = f; }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Delegate f))
        {
            Call(f, parameters);
        }
    }

    // Runs a handler with the local peer id first, then the arguments converted to its parameter types.
    internal static void Call(Delegate f, object[] parameters)
    {
        Type[] types = f.GetType().GetGenericArguments();
        object[] args = new object[types.Length];
        args[0] = ZNet.instance != null ? ZNet.instance.GetUID() : 0L;
        for (int i = 1; i < types.Length; i++)
        {
            object p = parameters[i - 1];
            args[i] = p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p is IConvertible && types[i] != typeof(string) && !types[i].IsEnum ? Convert.ChangeType(p, types[i]) : p;
        }
        f.DynamicInvoke(args);
    }
}
