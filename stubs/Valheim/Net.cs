// Stand-in for Valheim's networking: ZNetView and its ZDO. One process owns every object, so a call is run at once.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // The peer id of this process, the owner of every ZDO it makes.
    private const long LocalPeer = 1L;

    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    // Each object, a clone too, gets its own ZDO and handlers.
    private void Awake()
    {
        m_zdo = new ZDO(LocalPeer);
        m_functions = new Dictionary<string, Delegate>();
    }

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => IsValid() && m_zdo.m_owner == LocalPeer;

    public ZDO GetZDO() => m_zdo;

    // Keeps the handler of an RPC that takes one argument.
    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = f;
    }

    // Runs the named handler at once, sent from this process.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out Delegate f)) return;
        object[] args = new object[parameters.Length + 1];
        args[0] = LocalPeer;
        parameters.CopyTo(args, 1);
        f.DynamicInvoke(args);
    }
}

// A networked object's saved values, by name.
public class ZDO
{
    public long m_owner;

    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

    public ZDO(long owner)
    {
        m_owner = owner;
    }

    public int GetInt(string name, int defaultValue = 0) => m_ints.TryGetValue(name, out int value) ? value : defaultValue;

    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string value) ? value : defaultValue;

    public void Set(string name, int value)
    {
        m_ints[name] = value;
    }

    public void Set(string name, string value)
    {
        m_strings[name] = value;
    }
}
