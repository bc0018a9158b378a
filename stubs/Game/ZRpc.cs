// Stand-in for the host game: ZRpc, named calls over one peer's connection (here: handed to the handlers registered on it).
using System;
using System.Collections.Generic;

public class ZRpc
{

    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = f;

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Calls the handler registered under the name, if any, with the sender and the values (packages are copied so the handler reads them from the start).</summary>
    internal bool Handle(string name, object sender, object[] parameters)
    {
        if (!m_functions.TryGetValue(name.GetStableHashCode(), out Delegate f)) return false;
        var args = new object[(parameters?.Length ?? 0) + 1];
        args[0] = sender;
        for (int i = 1; i < args.Length; i++)
            args[i] = parameters[i - 1] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[i - 1];
        var types = f.Method.GetParameters();
        int offset = types.Length - args.Length;
        for (int i = 1; i < args.Length && i + offset < types.Length; i++)
        {
            var want = types[i + offset].ParameterType;
            if (args[i] != null && !want.IsInstanceOfType(args[i]) && args[i] is IConvertible)
                try { args[i] = Convert.ChangeType(args[i], want); } catch (Exception) { }
        }
        try { f.DynamicInvoke(args); }
        catch (Exception e) { System.Console.WriteLine("RPC " + name + " failed: " + (e.InnerException ?? e)); }
        return true;
    }

    public void Register(string name, Action<ZRpc> f) => Add(name, f);
    public void Register<T1>(string name, Action<ZRpc, T1> f) => Add(name, f);
    public void Register<T1, T2>(string name, Action<ZRpc, T1, T2> f) => Add(name, f);
    public void Register<T1, T2, T3>(string name, Action<ZRpc, T1, T2, T3> f) => Add(name, f);
    public void Register<T1, T2, T3, T4>(string name, Action<ZRpc, T1, T2, T3, T4> f) => Add(name, f);
    public void Register<T1, T2, T3, T4, T5>(string name, Action<ZRpc, T1, T2, T3, T4, T5> f) => Add(name, f);
    public void Register<T1, T2, T3, T4, T5, T6>(string name, Action<ZRpc, T1, T2, T3, T4, T5, T6> f) => Add(name, f);

    public void Invoke(string method, params object[] parameters) => Handle(method, this, parameters);
}
