// Stand-in for the game's networking, for one machine that hosts its own world (server and client
// in one process): packages really written and read as bytes, ZDOs held by ZDOMan, and routed
// calls delivered to this machine's handlers, with a fresh copy of each package as the network
// would make.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same number for the same text on every run.
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text)
        {
            hash = (hash ^ c) * 16777619;
        }

        return unchecked((int)hash);
    }
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;

    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public bool Equals(ZDOID other) => this == other;

    public override bool Equals(object obj) => obj is ZDOID other && this == other;

    public override int GetHashCode() => HashCode.Combine(UserID, ID);

    public override string ToString() => UserID + ":" + ID;
}

public sealed class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>())
    {
    }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public byte[] GetArray() => stream.ToArray();

    public void Write(int data) => writer.Write(data);

    public void Write(long data) => writer.Write(data);

    public void Write(string data) => writer.Write(data);

    public void Write(bool data) => writer.Write(data);

    public void Write(float data) => writer.Write(data);

    public void Write(ZDOID id)
    {
        writer.Write(id.UserID);
        writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        writer.Write(v.x);
        writer.Write(v.y);
        writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        writer.Write(q.x);
        writer.Write(q.y);
        writer.Write(q.z);
        writer.Write(q.w);
    }

    public int ReadInt() => reader.ReadInt32();

    public long ReadLong() => reader.ReadInt64();

    public string ReadString() => reader.ReadString();

    public bool ReadBool() => reader.ReadBoolean();

    public float ReadSingle() => reader.ReadSingle();

    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());

    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}

public sealed class ZDO
{
    private readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;

    internal ZDO(ZDOID uid, int prefab, Vector3 position)
    {
        m_uid = uid;
        Prefab = prefab;
        this.position = position;
    }

    public ZDOID m_uid { get; }

    internal int Prefab { get; }

    // Valid while ZDOMan still holds it.
    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out string value) ? value : defaultValue;

    /// <summary>
    /// Only the value is stored; the game's ZDO also raises its data revision when a value changes,
    /// so the change goes out to other peers.
    /// </summary>
    public void Set(int hash, string value) => strings[hash] = value;

    public Vector3 GetPosition() => position;

    public Quaternion GetRotation() => rotation;

    public void SetRotation(Quaternion value) => rotation = value;
}

public sealed class ZDOMan
{
    // The prefabs whose objects are portals.
    private static readonly int[] portalPrefabs = { "portal_wood".GetStableHashCode(), "portal_stone".GetStableHashCode() };
    private static long sessionID;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private uint nextID;

    public ZDOMan()
    {
        instance = this;
        sessionID = new System.Random().NextInt64(1L, long.MaxValue);
    }

    public static ZDOMan instance { get; private set; }

    public static long GetSessionID() => sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(sessionID, ++nextID), prefabHash, position);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => objects.Remove(zdo.m_uid);

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public List<ZDO> GetPortalList() => objects.Values.Where(z => portalPrefabs.Contains(z.Prefab)).ToList();

    internal static void Close() => instance = null;
}

public sealed class ZNetPeer
{
    public long m_uid;
    public bool m_server;
}

public sealed class ZNet : MonoBehaviour
{
    // This machine hosts the world; a test may make it a client of a server in m_peers.
    public bool m_isServer = true;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public static ZNet instance { get; private set; }

    private void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        instance = null;
        ZDOMan.Close();
        ZRoutedRpc.instance = null;
    }

    public static long GetUID() => ZDOMan.GetSessionID();

    public bool IsServer() => m_isServer;

    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);
}

public sealed class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    // A new object in the world gets its ZDO, named after its prefab, where it stands.
    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
    }

    public ZDO GetZDO() => m_zdo;
}

public sealed class ZRoutedRpc
{
    // Handlers under the stable hash of their names.
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public static ZRoutedRpc instance { get; internal set; }

    public void Register(string name, Action<long> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, parameters) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, parameters) => f(sender, (T)parameters[0]);
    }

    // To everybody, this machine among them.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        Deliver(methodName, parameters);
    }

    // To one peer; with one machine in the world, that peer is reached on this machine.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Deliver(methodName, parameters);
    }

    private void Deliver(string methodName, object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Action<long, object[]> handler))
        {
            handler(ZNet.GetUID(), parameters.Select(p => p is ZPackage package ? new ZPackage(package.GetArray()) : p).ToArray());
        }
    }
}
