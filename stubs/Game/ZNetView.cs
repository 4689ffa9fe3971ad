// Stand-in for the game's ZNetView class (host): binds a GameObject to its ZDO and delivers RPCs locally.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public static ZDO m_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            if (m_syncInitialScale) transform.localScale = m_zdo.GetVec3(ZDOVars.s_scaleHash, transform.localScale);
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        cut = name.IndexOf(" (", StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        return name.TrimEnd();
    }

    public string GetPrefabName() => GetPrefabName(gameObject);
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public void ResetZDO() => m_zdo = null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void SetPersistent(bool persistent) { m_persistent = persistent; if (m_zdo != null) m_zdo.Persistent = persistent; }

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (IsValid() && IsOwner()) m_zdo.Set(ZDOVars.s_scaleHash, scale);
    }

    public void Destroy() => ZNetScene.instance?.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    // Single player: every RPC is handled by this view at once, sent by this session.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(0L, method, parameters);
    /// <summary>
    /// The target argument is ignored: the registered handler always runs right here on this view.
    /// The game instead sends the call over the network to the given target.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out var f)) return;
        var args = new object[(parameters?.Length ?? 0) + 1];
        args[0] = ZDOMan.GetSessionID();
        parameters?.CopyTo(args, 1);
        f.DynamicInvoke(args);
    }
}
