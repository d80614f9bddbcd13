// Stand-in for Valheim's ZNetView: binds a GameObject to its ZDO and carries the object's own RPCs.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = ZRoutedRpc.Everybody;

    /// <summary>Set by whoever instantiates an object for an existing ZDO (the scene): the next Awake takes it.</summary>
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;
    /// <summary>While set, waking views get no ZDO (prefabs being built).</summary>
    public static bool m_forceDisableInit;

    static readonly Dictionary<ZDOID, ZNetView> views = new Dictionary<ZDOID, ZNetView>();

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    ZDO m_zdo;
    readonly Dictionary<int, RpcMethod<long>> m_functions = new Dictionary<int, RpcMethod<long>>();

    /// <summary>The live view bound to <paramref name="id"/>, if any.</summary>
    public static ZNetView Find(ZDOID id) => views.TryGetValue(id, out ZNetView view) && view ? view : null;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Awake()
    {
        // Without a ZDOMan, or while prefabs are being built, the view here simply stays without a
        // ZDO. Valheim destroys the ZNetView component in that case.
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_useInitZDO)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            m_useInitZDO = false;
            if (m_zdo != null)
            {
                transform.position = m_zdo.GetPosition();
                transform.rotation = m_zdo.GetRotation();
            }
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set("scale", transform.localScale);
        }
        if (m_zdo == null) return;
        views[m_zdo.m_uid] = this;
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null && views.TryGetValue(m_zdo.m_uid, out ZNetView view) && view == this) views.Remove(m_zdo.m_uid);
        if (m_zdo != null && ZNetScene.instance && ZNetScene.instance.FindInstance(m_zdo) == this) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public void ResetZDO() { if (m_zdo != null) views.Remove(m_zdo.m_uid); m_zdo = null; }
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void SetPersistent(bool persistent) { m_persistent = persistent; if (IsValid()) m_zdo.Persistent = persistent; }
    public void SetLocalScale(Vector3 scale) { transform.localScale = scale; if (IsValid()) m_zdo.Set("scale", scale); }
    public bool IsDistant() => m_distant;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Calls <paramref name="method"/> on the owner's copy of this object.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid() && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out RpcMethod<long> method)) method.Invoke(data.m_senderPeerID, data.m_parameters);
    }
}
