// Stand-in for the game's network layer, written for this project from what src/ and the Jotunn
// stand-in call. The world is single-player, so this game is its own server: routed calls to
// the server or to everybody run here, and what is sent to a remote player (a ZNetPeer that the
// host adds) is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>A binary writer and reader.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(byte v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }

    public byte ReadByte() => m_reader.ReadByte();
    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) => m_stream.Position = pos;

    internal void WriteValue(object v)
    {
        switch (v)
        {
            case byte b: Write(b); break;
            case bool b: Write(b); break;
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case string s: Write(s); break;
            case byte[] a: Write(a); break;
            case Vector3 p: Write(p); break;
            default: throw new ArgumentException("Cannot write " + v?.GetType());
        }
    }

    internal object ReadValue(Type t)
    {
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(ZPackage)) return new ZPackage(ReadByteArray());
        throw new ArgumentException("Cannot read " + t);
    }

    /// <summary>Packs call arguments the way the RPC layers send them.</summary>
    internal static ZPackage Pack(object[] args)
    {
        var pkg = new ZPackage();
        foreach (object a in args) pkg.WriteValue(a is ZPackage z ? z.GetArray() : a);
        pkg.SetPos(0);
        return pkg;
    }

    /// <summary>Calls a registered handler (sender first) with the arguments read from the package.</summary>
    internal static void Call(Delegate handler, long sender, ZPackage pkg)
    {
        ParameterInfo[] ps = handler.Method.GetParameters();
        var args = new object[ps.Length];
        args[0] = sender;
        for (int i = 1; i < ps.Length; i++) args[i] = pkg.ReadValue(ps[i].ParameterType);
        handler.DynamicInvoke(args);
    }
}

/// <summary>A remote player that the host added; what reaches it is printed.</summary>
public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;

    public ZNetPeer(long uid) { m_uid = uid; m_playerName = "Peer" + uid; }

    /// <summary>Prints a package as: [to uid] rpc, then its values (a byte array as its length).</summary>
    internal void Receive(string rpc, ZPackage pkg)
    {
        var line = "[to " + m_uid + "] " + rpc;
        byte[] data = pkg.GetArray();
        var r = new BinaryReader(new MemoryStream(data));
        try
        {
            line += " " + r.ReadByte() + " " + r.ReadString();
            if (r.BaseStream.Position < data.Length) line += " " + r.ReadBytes(r.ReadInt32()).Length;
        }
        catch (EndOfStreamException) { line += " (" + data.Length + " bytes)"; }
        System.Console.WriteLine(line);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly long s_uid = 7735411L;
    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public string m_worldName = "Midgard";
    public long m_worldUID = 1234567890L;

    private void Awake() { instance = this; }

    public static long GetUID() => s_uid;
    public bool IsServer() => true;
    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUID;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public void AddPeer(ZNetPeer peer) => m_peers.Add(peer);
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRoutedRpc() { instance = this; }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public long GetServerPeerID() => ZNet.GetUID();

    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        ZPackage pkg = ZPackage.Pack(args);
        if (target == Everybody || target == ZNet.GetUID()) Deliver(ZNet.GetUID(), method, pkg);
        if (!ZNet.instance) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (target == Everybody || target == peer.m_uid)
            {
                if (args.Length == 1 && args[0] is ZPackage z) peer.Receive(method, z);
                else System.Console.WriteLine("[to " + peer.m_uid + "] " + method + " " + string.Join(" ", args));
            }
    }

    /// <summary>Runs the handler registered under method, as if the package came from sender.</summary>
    public void Deliver(long sender, string method, ZPackage pkg)
    {
        if (!m_functions.TryGetValue(method, out Delegate f)) return;
        try { ZPackage.Call(f, sender, pkg); }
        catch (Exception e) { Engine.Report(e); }
    }
}

/// <summary>The network state of one object: holds its ZDO and delivers its RPCs here (this game owns it).</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_functions;

    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = new ZDO();
        m_functions = new Dictionary<string, Delegate>();
        if (ZNetScene.instance) ZNetScene.instance.m_instances.Add(this);
    }

    private void OnDestroy() { if (ZNetScene.instance) ZNetScene.instance.m_instances.Remove(this); }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => true;

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => m_functions[name] = f;

    /// <summary>To the owner, which is this game.</summary>
    public void InvokeRPC(string method, params object[] args) => InvokeRPC(ZNet.GetUID(), method, args);

    public void InvokeRPC(long target, string method, params object[] args)
    {
        if (!IsValid() || !m_functions.TryGetValue(method, out Delegate f)) return;
        if (target != Everybody && target != ZNet.GetUID()) return;
        try { ZPackage.Call(f, ZNet.GetUID(), ZPackage.Pack(args)); }
        catch (Exception e) { Engine.Report(e); }
    }
}

/// <summary>An object's stored values, by key hash.</summary>
public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public void Set(int hash, string v) => m_values[hash] = v;
    public void Set(int hash, bool v) => m_values[hash] = v;
    public void Set(int hash, int v) => m_values[hash] = v;

    private T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out object v) && v is T t ? t : def;
    public string GetString(int hash, string def = "") => Get(hash, def);
    public bool GetBool(int hash, bool def = false) => Get(hash, def);
    public int GetInt(int hash, int def = 0) => Get(hash, def);
}

/// <summary>The game's prefab registry and its live network objects.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly List<ZNetView> m_instances = new List<ZNetView>();

    private void Awake() { instance = this; }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p && p.name == name);

    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (32-bit FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}
