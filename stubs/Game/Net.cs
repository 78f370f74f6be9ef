// Stand-in for the game (Valheim's assembly): ZNet, ZNetPeer, ZPackage, ZRoutedRpc, SimulationDistance, string hashing, Utils
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Hashes names for prefab and RPC lookups and serializes values into a ZPackage byte stream.
/// Routed RPCs run only inside this process: InvokeRoutedRPC writes its arguments into a package,
/// and the typed handler registered under the name's hash reads them back in the same order. ZNet
/// always acts as the server under a fixed uid. It creates a ZDOMan and a ZRoutedRpc in Awake and
/// releases them when it is destroyed.
/// </summary>
public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same string gives the same hash in every process.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own GetStableHashCode is a different function, so a hash computed here
            // does not match one the game computes or has stored.
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ (byte)c) * 16777619u;
                hash = (hash ^ (byte)(c >> 8)) * 16777619u;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    // "Rock_3(Clone)" and "Rock_3 (1)" are both instances of "Rock_3".
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return cut >= 0 ? name.Substring(0, cut).TrimEnd() : name;
    }

    public static Camera GetMainCamera() => Camera.main;
}

public struct SimulationDistance
{
    private readonly int m_near;
    private readonly int m_distant;
    private readonly bool m_classic;

    public SimulationDistance(int nearSimulationDistance, int distantSimulationDistance, bool isClassic)
    {
        m_near = nearSimulationDistance;
        m_distant = distantSimulationDistance;
        m_classic = isClassic;
    }

    public int NearSimulationDistance => m_near;
    public int DistantSimulationDistance => m_distant;
    public int TotalSimulationDistance => m_near + m_distant;
    public bool IsClassic => m_classic;
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int p) => m_stream.Position = p;
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(), w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            default: throw new ArgumentException("ZPackage cannot carry a " + (o == null ? "null" : o.GetType().Name));
        }
    }

    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("ZPackage cannot carry a " + t.Name);
    }
}

// A registered RPC handler: reads its arguments back out of the package in declaration order.
internal abstract class ZRpcHandler
{
    public abstract void Invoke(long sender, ZPackage pkg);
}

internal sealed class ZRpcHandler0 : ZRpcHandler
{
    private readonly Action<long> m_f;
    public ZRpcHandler0(Action<long> f) { m_f = f; }
    public override void Invoke(long sender, ZPackage pkg) => m_f(sender);
}

internal sealed class ZRpcHandler1<T> : ZRpcHandler
{
    private readonly Action<long, T> m_f;
    public ZRpcHandler1(Action<long, T> f) { m_f = f; }
    public override void Invoke(long sender, ZPackage pkg) => m_f(sender, (T)pkg.ReadObject(typeof(T)));
}

internal sealed class ZRpcHandler2<T, U> : ZRpcHandler
{
    private readonly Action<long, T, U> m_f;
    public ZRpcHandler2(Action<long, T, U> f) { m_f = f; }

    public override void Invoke(long sender, ZPackage pkg)
    {
        T a = (T)pkg.ReadObject(typeof(T));
        U b = (U)pkg.ReadObject(typeof(U));
        m_f(sender, a, b);
    }
}

internal sealed class ZRpcHandler3<T, U, V> : ZRpcHandler
{
    private readonly Action<long, T, U, V> m_f;
    public ZRpcHandler3(Action<long, T, U, V> f) { m_f = f; }

    public override void Invoke(long sender, ZPackage pkg)
    {
        T a = (T)pkg.ReadObject(typeof(T));
        U b = (U)pkg.ReadObject(typeof(U));
        V c = (V)pkg.ReadObject(typeof(V));
        m_f(sender, a, b, c);
    }
}

public class ZRoutedRpc
{
    public static long Everybody = 0L;

    public static ZRoutedRpc instance { get; internal set; }

    private readonly long m_id;
    private readonly Dictionary<int, ZRpcHandler> m_functions = new Dictionary<int, ZRpcHandler>();

    internal ZRoutedRpc(long id)
    {
        m_id = id;
        instance = this;
    }

    public void Register(string name, Action<long> f) => Add(name, new ZRpcHandler0(f));
    public void Register<T>(string name, Action<long, T> f) => Add(name, new ZRpcHandler1<T>(f));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, new ZRpcHandler2<T, U>(f));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, new ZRpcHandler3<T, U, V>(f));

    private void Add(string name, ZRpcHandler handler)
    {
        int hash = name.GetStableHashCode();
        if (m_functions.ContainsKey(hash))
        {
            throw new ArgumentException("Routed RPC '" + name + "' is already registered");
        }
        m_functions.Add(hash, handler);
    }

    // With no target the call goes to the server, which is this process.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        Route(m_id, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Route(targetPeerID, ZDOID.None, methodName, parameters);
    }

    // A request as a connected peer's machine sends it to this server: the handler sees that peer as the sender.
    internal void InvokeAsPeer(long sender, string methodName, params object[] parameters) =>
        Route(m_id, ZDOID.None, methodName, parameters, sender);

    // Delivers to this process when it is addressed (everybody, or its own uid); a peer listed in
    // ZNet has no process here, so what is addressed to it alone goes nowhere.
    internal void Route(long target, ZDOID targetZDO, string methodName, object[] parameters, long? sender = null)
    {
        ZPackage pkg = new ZPackage();
        if (parameters != null)
        {
            foreach (object p in parameters) pkg.WriteObject(p);
        }
        if (target != Everybody && target != m_id) return;
        pkg.SetPos(0);
        int hash = methodName.GetStableHashCode();
        try
        {
            if (targetZDO.IsNone())
            {
                if (m_functions.TryGetValue(hash, out ZRpcHandler handler)) handler.Invoke(sender ?? m_id, pkg);
            }
            else if (ZNetScene.instance != null && ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(targetZDO);
                ZNetView view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
                if (view != null) view.HandleRPC(sender ?? m_id, hash, pkg);
            }
        }
        catch (Exception e)
        {
            System.Console.WriteLine("[ZRoutedRpc] error in handler for " + methodName + ": " + e);
        }
    }
}

// The connection to a peer; here only the host name the admin list is matched against.
public interface ISocket
{
    string GetHostName();
}

internal sealed class ZSocketStandIn : ISocket
{
    private readonly string m_host;
    public ZSocketStandIn(string host) { m_host = host; }
    public string GetHostName() => m_host;
}

public class ZNetPeer
{
    public ISocket m_socket;
    public long m_uid;
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed,
    }

    // The uid this process plays under, as server and as its own player's peer.
    internal const long LocalSessionID = 2718281828459L;

    public static ZNet instance { get; internal set; }

    private bool m_isServer = true;
    private bool m_isDedicated;
    private string m_worldName = "avalor_world";
    private Vector3 m_referencePosition = Vector3.zero;
    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    internal readonly List<string> m_adminList = new List<string>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;

    private void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan(LocalSessionID);
        m_routedRpc = new ZRoutedRpc(LocalSessionID);
    }

    private void Update()
    {
        if (m_zdoMan != null) m_zdoMan.SendDestroyed();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (m_zdoMan != null) m_zdoMan.Shutdown();
    }

    internal void SetDedicated(bool dedicated) => m_isDedicated = dedicated;

    /// <summary>
    /// This is always true here, whereas in the game a client that has joined another host gets
    /// false.
    /// </summary>
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetUID() => LocalSessionID;

    /// <summary>
    /// This starts as a fixed name until SetWorldName is called, whereas the game's version gives
    /// the name of the loaded world.
    /// </summary>
    public string GetWorldName() => m_worldName;
    public void SetWorldName(string name) => m_worldName = name;

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_uid == uid) return peer;
        }
        return null;
    }

    public List<ZDO> GetAllCharacterZDOS()
    {
        List<ZDO> result = new List<ZDO>();
        if (Player.m_localPlayer != null)
        {
            ZNetView view = Player.m_localPlayer.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo != null) result.Add(zdo);
        }
        if (ZDOMan.instance != null)
        {
            foreach (ZNetPeer peer in m_peers)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null) result.Add(zdo);
            }
        }
        return result;
    }

    public Vector3 GetReferencePosition()
    {
        if (Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
        return m_referencePosition;
    }

    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    public SimulationDistance GetSyncedSimulationDistance()
    {
        int near = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        int distant = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeDistantArea : 2;
        return new SimulationDistance(near, distant, false);
    }

    public static ConnectionStatus GetConnectionStatus()
    {
        return instance != null ? ConnectionStatus.Connected : ConnectionStatus.None;
    }
}
