// Stand-in for Valheim's network layer (ZNet, ZNetPeer, ZNetView, ZDO, ZDOID, ZDOMan, ZDOVars, ZRoutedRpc, ZPackage): a local singleplayer server that keeps data and delivers RPCs in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static World m_world = new World("StandInWorld", 1L);
    private static bool m_openServer;
    private List<string> m_adminList = new List<string>();
    private List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private static readonly DateTime m_startTime = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan();
        if (ZRoutedRpc.instance == null) new ZRoutedRpc();
    }

    // Leaving the world ends its session: the next ZNet starts with no objects and no RPC handlers.
    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    // The host names the world before the ZNet object is created; it is a local server, open to others only when asked.
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        // Only the world and the open flag are kept here; server, publicServer, serverName and
        // password are ignored, while the game stores them to host or join a world.
        m_world = world ?? m_world;
        m_openServer = openServer;
    }

    /// <summary>
    /// Always true here and never dedicated, so this process always acts as the host; in the game a
    /// client gets false.
    /// </summary>
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public static bool IsOpenServer() => m_openServer;
    public long GetWorldUID() => m_world.m_uid;
    public string GetWorldName() => m_world.m_name;
    /// <summary>
    /// This stub always returns one; the game counts the players connected to the world.
    /// </summary>
    public int GetNrOfPlayers() => 1;
    /// <summary>
    /// This list is never filled, so no peers are ever reported; in the game it holds every
    /// connected peer.
    /// </summary>
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => null;
    /// <summary>
    /// Time is a fixed start plus Unity's time since startup, so it starts over on each run; in the
    /// game it carries on from the world's saved network time.
    /// </summary>
    public DateTime GetTime() => m_startTime.AddSeconds(Time.timeAsDouble);
    public double GetTimeSeconds() => GetTime().Ticks / 10000000.0;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() { Debug.Log("ZNet: shutdown"); }
}

public partial class World
{
    public string m_name;
    public long m_uid;

    public World(string name, long uid)
    {
        m_name = name;
        m_uid = uid;
    }
}

public partial class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool IsReady() => true;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

public partial class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    public bool Persistent = true;

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;
    public void Set(int hash, Quaternion value) => m_values[hash] = value;
    public void Set(int hash, byte[] value) => m_values[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>
    /// This ID is the same on every run, while the game picks a new random session ID each time, so
    /// object IDs here repeat across runs.
    /// </summary>
    private static readonly long s_sessionID = "local-session".GetStableHashCode() & 0x7fffffffL;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan() { instance = this; }
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefab);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objectsByID.Remove(zdo.m_uid); }

    // Adds every ZDO of the prefab to the list in one pass, so the search is always complete.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        index = 0;
        return true;
    }
}

public partial class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public ZDO.ObjectType m_type;
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    // Prefabs built while m_forceDisableInit is set get no ZDO; every live instance gets its own.
    private void Awake()
    {
        if (m_forceDisableInit) return;
        if (ZDOMan.instance == null) new ZDOMan();
        string prefab = gameObject.name.EndsWith("(Clone)", StringComparison.Ordinal) ? gameObject.name.Substring(0, gameObject.name.Length - 7) : gameObject.name;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }
    private void OnDestroy() { ResetZDO(); }

    // The owner keeps the ZDO at the object's pose, as the game's transform sync does.
    private void LateUpdate()
    {
        if (m_zdo == null || !m_zdo.IsOwner()) return;
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ResetZDO()
    {
        if (m_zdo == null) return;
        ZNetScene.instance?.RemoveInstance(m_zdo);
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }
    public void Destroy() { ResetZDO(); UnityEngine.Object.Destroy(gameObject); }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    // Singleplayer: every target is this process, so the handler runs at once with the local peer as sender.
    public void InvokeRPC(long targetID, string method, params object[] parameters) => InvokeRPC(method, parameters);

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) ZRoutedRpc.Deliver(method, f, parameters);
    }
}

public partial class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc() { instance = this; }
    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);
    /// <summary>
    /// targetPeerID is ignored, so a registered handler always runs here at once; the game routes
    /// the call to the named peer.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f)) Deliver(methodName, f, parameters);
    }

    // Each argument makes a round trip through a package as the handler's parameter type, as it would over the wire;
    // the sender is the local peer.
    internal static void Deliver(string name, Delegate f, object[] parameters)
    {
        ParameterInfo[] info = f.Method.GetParameters();
        if (parameters.Length != info.Length - 1)
        {
            Debug.LogWarning("RPC " + name + ": " + parameters.Length + " arguments for " + (info.Length - 1) + " parameters");
            return;
        }
        object[] args = new object[info.Length];
        args[0] = ZDOMan.GetSessionID();
        try
        {
            var pkg = new ZPackage();
            for (int i = 1; i < info.Length; i++)
            {
                object p = parameters[i - 1];
                Type t = info[i].ParameterType;
                pkg.WriteObject(p is IConvertible && !t.IsInstanceOfType(p) ? Convert.ChangeType(p, t) : p);
            }
            pkg.SetPos(0);
            for (int i = 1; i < info.Length; i++) args[i] = pkg.ReadObject(info[i].ParameterType);
        }
        catch (Exception e) when (e is ArgumentException || e is InvalidCastException || e is FormatException)
        {
            Debug.LogWarning("RPC " + name + ": bad arguments: " + e.Message);
            return;
        }
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { Debug.LogError("RPC " + name + " failed: " + e.InnerException); }
    }
}

public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }
    public int Size() => (int)m_stream.Length;
    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(ulong v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(byte v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }
    public void Write(ZPackage v) => Write(v.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case byte v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            case ZPackage v: Write(v); break;
            case HitData v: { ZPackage self = this; v.Serialize(ref self); break; }
            default: throw new ArgumentException("ZPackage can't write " + (o == null ? "null" : o.GetType().Name));
        }
    }

    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(ulong)) return ReadULong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(HitData)) { var hit = new HitData(); ZPackage self = this; hit.Deserialize(ref self); return hit; }
        throw new ArgumentException("ZPackage can't read " + t.Name);
    }
}
