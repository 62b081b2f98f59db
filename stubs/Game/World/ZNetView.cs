// Stand-in for the game (not the real game): the network view on an object: it creates the object's ZDO when the
// object wakes, registers it with ZNetScene, keeps the ZDO's position up to date while this session owns it,
// and runs RPCs as plain local calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // Set around the activation of inert copies (plan previews): views that wake meanwhile get no ZDO.
    public static bool m_forceDisableInit;

    private ZDO m_zdo;
    private Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        // A clone starts with the fields of its original: give it its own.
        m_zdo = null;
        m_functions = new Dictionary<int, Delegate>();
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void Update()
    {
        if (m_zdo != null && m_zdo.IsValid() && m_zdo.IsOwner())
        {
            m_zdo.SetPosition(transform.position);
            m_zdo.SetRotation(transform.rotation);
        }
    }

    // An object that goes away takes its ZDO with it.
    private void OnDestroy()
    {
        ResetZDO(true);
    }

    internal void ResetZDO(bool destroyZDO)
    {
        if (m_zdo == null) return;
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
        if (destroyZDO && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    internal void ClaimOwnership()
    {
        if (IsValid() && ZDOMan.instance != null) m_zdo.SetOwner(ZDOMan.instance.GetSessionID());
    }

    internal void Register(string name, Action<long> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    internal void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    internal void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    internal void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    // Every RPC is delivered at once to this object's handler, with this session as the sender.
    internal void InvokeRPC(string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        object[] args = new object[parameters.Length + 1];
        args[0] = ZDOMan.instance != null ? ZDOMan.instance.GetSessionID() : 0L;
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        f.DynamicInvoke(args);
    }

    internal void InvokeRPC(long target, string method, params object[] parameters)
    {
        InvokeRPC(method, parameters);
    }
}
