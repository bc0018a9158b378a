// Stand-in for the host game: ZNetView, the component that ties a game object to its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public static ZDO m_initZDO;
    public static bool m_ghostInit;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    public ZDO m_zdo;

    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Awake()
    {
        if (m_forceDisableInit) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            // A new ZDO gets prefab hash 0 here, whereas the game uses the hash of the prefab
            // name. Such a ZDO is therefore not found again by prefab. m_ghostInit is never read.
            m_zdo = ZDOMan.instance != null ? ZDOMan.instance.CreateNewZDO(transform.position, 0) : new ZDO(ZDOID.None, transform.position);
        }
        m_zdo.Persistent = m_persistent;
        m_zdo.Distant = m_distant;
        m_zdo.Type = m_type;
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public static void StartGhostInit() => m_ghostInit = true;
    public static void FinishGhostInit() => m_ghostInit = false;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() { if (m_zdo != null && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public void SetLocalScale(Vector3 scale) => transform.localScale = scale;

    public void Destroy()
    {
        ZNetScene.instance?.Destroy(gameObject);
    }

    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());
    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    [System.Runtime.CompilerServices.OverloadResolutionPriority(1)] // a lambda takes the Action form
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, RoutedMethod<T, U, V, B>.Method f) => Add(name, f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => Add(name, f);
    public void Register<T, U, V, B, K, M>(string name, Action<long, T, U, V, B, K, M> f) => Add(name, f);

    /// <summary>
    /// Nothing is sent over a network. The call runs on this object only when the target is
    /// everybody, this session or the ZDO's owner, and any other target drops it silently.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (targetID == Everybody || targetID == ZDOMan.GetSessionID() || targetID == m_zdo?.GetOwner()) HandleRPC(method, ZDOMan.GetSessionID(), parameters);
    }

    public void InvokeRPC(string method, params object[] parameters) => HandleRPC(method, ZDOMan.GetSessionID(), parameters);

    internal void HandleRPC(string method, long sender, object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        var args = new object[(parameters?.Length ?? 0) + 1];
        args[0] = sender;
        for (int i = 1; i < args.Length; i++)
            args[i] = parameters[i - 1] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : parameters[i - 1];
        try { f.DynamicInvoke(args); }
        catch (Exception e) { System.Console.WriteLine("RPC " + method + " failed: " + (e.InnerException ?? e)); }
    }
}
