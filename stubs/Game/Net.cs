// Stand-in for the game's network layer (ZDO, ZDOID, ZDOMan, ZNetView, ZNetScene, ZRoutedRpc):
// every peer lives in this one process, so a routed RPC is handed straight to the ZNetView that
// holds the target ZDO. ZDOMan.SessionID is the peer this process acts as.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID o) => o.UserID == UserID && o.ID == ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOMan
{
    /// <summary>The peer id of this client; a host acting for another peer sets it for the call.</summary>
    public static long SessionID = 1L;
    private static uint nextId;
    public static long GetSessionID() => SessionID;
    public static ZDO CreateNewZDO() => new ZDO(new ZDOID(SessionID, ++nextId), SessionID);
}

public class ZDO
{
    public readonly ZDOID m_uid;
    private long owner;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    public ZDO(ZDOID id, long owner) { m_uid = id; this.owner = owner; }

    public long GetOwner() => owner;
    public void SetOwner(long peer) => owner = peer;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();

    private T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out object v) && v is T t ? t : fallback;
    public void Set(int hash, float value) => values[hash] = value;
    public void Set(int hash, int value) => values[hash] = value;
    public void Set(int hash, long value) => values[hash] = value;
    public void Set(int hash, bool value) => values[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => values[hash] = value;
    public void Set(int hash, Vector3 value) => values[hash] = value;
    public void Set(int hash, Quaternion value) => values[hash] = value;
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID id) { Set((name + "_u").GetStableHashCode(), id.UserID); Set((name + "_i").GetStableHashCode(), (long)id.ID); }
    public float GetFloat(int hash, float fallback = 0f) => Get(hash, fallback);
    public int GetInt(int hash, int fallback = 0) => Get(hash, fallback);
    public long GetLong(int hash, long fallback = 0L) => Get(hash, fallback);
    public bool GetBool(int hash, bool fallback = false) => Get(hash, fallback ? 1 : 0) != 0;
    public string GetString(int hash, string fallback = "") => Get(hash, fallback);
    public Vector3 GetVec3(int hash, Vector3 fallback) => Get(hash, fallback);
    public Quaternion GetQuaternion(int hash, Quaternion fallback) => Get(hash, fallback);
    public float GetFloat(string name, float fallback = 0f) => GetFloat(name.GetStableHashCode(), fallback);
    public int GetInt(string name, int fallback = 0) => GetInt(name.GetStableHashCode(), fallback);
    public string GetString(string name, string fallback = "") => GetString(name.GetStableHashCode(), fallback);
    public ZDOID GetZDOID(string name) =>
        new ZDOID(GetLong((name + "_u").GetStableHashCode()), (uint)GetLong((name + "_i").GetStableHashCode()));
}

public class ZNetView : MonoBehaviour
{
    internal static readonly List<ZNetView> All = new List<ZNetView>();
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> rpcs = new Dictionary<string, Action<long, object[]>>();

    private void Awake() { m_zdo = ZDOMan.CreateNewZDO(); All.Add(this); }
    private void OnDestroy() { All.Remove(this); m_zdo = null; }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;

    public void Register<T>(string name, Action<long, T> f) => rpcs[name] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => rpcs[name] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => rpcs[name] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => rpcs[name] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (B)a[3]);

    /// <summary>Sends to the owner of this object.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    { if (m_zdo != null) ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters); }
    public void InvokeRPC(long target, string method, params object[] parameters)
    { if (m_zdo != null) ZRoutedRpc.instance.InvokeRoutedRPC(target, m_zdo.m_uid, method, parameters); }

    internal void Handle(long sender, string method, object[] parameters)
    {
        if (rpcs.TryGetValue(method, out var f)) f(sender, parameters);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance { get; } = new ZRoutedRpc();

    /// <summary>Delivers at once to the object's view, with this client's session id as the sender.</summary>
    public void InvokeRoutedRPC(long targetPeer, ZDOID targetZDO, string method, params object[] parameters)
    {
        long sender = ZDOMan.GetSessionID();
        // targetPeer is ignored. The call reaches the view holding targetZDO whatever peer it
        // names, including Everybody, and whether or not that peer owns the object. The game's
        // router sends it only to the named peer or to all peers.
        foreach (ZNetView view in ZNetView.All.ToArray())
            if (view && view.IsValid() && view.GetZDO().m_uid == targetZDO) { view.Handle(sender, method, parameters); return; }
    }
}

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene scene;
    public static ZNetScene instance => scene ? scene : scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
    public GameObject FindInstance(ZDOID id)
    {
        foreach (ZNetView view in ZNetView.All) if (view && view.IsValid() && view.GetZDO().m_uid == id) return view.gameObject;
        return null;
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the characters that is the same in every process and run.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

/// <summary>The network session; its clock is the world time, which runs with the game's time.</summary>
public class ZNet
{
    private static readonly DateTime Start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    public static ZNet instance { get; } = new ZNet();
    /// <summary>
    /// World time restarts from a fixed instant each run and follows Time.time. The game, by
    /// contrast, keeps its world time across sessions, and clients take it from the server.
    /// </summary>
    public DateTime GetTime() => Start.AddSeconds(Time.time);
}
