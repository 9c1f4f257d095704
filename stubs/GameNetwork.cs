// Stand-in for the game's networking and object store: ZNet, ZNetPeer, ZRoutedRpc, ZPackage, ZDO,
// ZDOMan, ZDOVars, ZNetScene, ZNetView and Vector2i. Nothing goes over a wire: calls for other peers
// are kept for the host to read, and the host hands in calls from peers.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// The same value on every run and machine (string.GetHashCode is not).
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char character in text)
            {
                hash = hash * 33 ^ character;
            }
            return hash;
        }
    }
}

public readonly record struct Vector2i(int x, int y);

public sealed class ZNetPeer
{
    public long m_uid;

    public ZNetPeer(long uid)
    {
        m_uid = uid;
    }
}

public sealed class ZNet
{
    public static ZNet instance;
    private readonly bool isServer;
    private readonly long uid;
    private readonly long worldUid;
    private readonly ZNetPeer serverPeer;

    /// <summary>
    /// A client names its server peer; a server has none.
    /// </summary>
    public ZNet(long uid, long worldUid, ZNetPeer serverPeer)
    {
        isServer = serverPeer == null;
        this.uid = uid;
        this.worldUid = worldUid;
        this.serverPeer = serverPeer;
        instance = this;
    }

    public Vector3 ReferencePosition { get; private set; }

    public bool IsServer() => isServer;

    public long GetUID() => uid;

    public long GetWorldUID() => worldUid;

    public ZNetPeer GetServerPeer() => serverPeer;

    public void SetReferencePosition(Vector3 position)
    {
        ReferencePosition = position;
    }
}

public sealed class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object[]>> handlers = new();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public Action<long> m_onNewPeer;

    /// <summary>
    /// The calls for other peers (Everybody included), in the order sent.
    /// </summary>
    public List<(long Target, string Method, object[] Parameters)> Sent { get; } = new();

    public void Register(string name, Action<long> handler)
    {
        handlers[name] = (sender, parameters) => handler(sender);
    }

    public void Register<T>(string name, Action<long, T> handler)
    {
        handlers[name] = (sender, parameters) => handler(sender, (T)parameters[0]);
    }

    /// <summary>
    /// Without a target the call goes to the server peer, which is this peer on a server.
    /// </summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(ZNet.instance.GetServerPeer()?.m_uid ?? ZNet.instance.GetUID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZNet.instance.GetUID();
        if (targetPeerID != self)
        {
            Sent.Add((targetPeerID, methodName, parameters));
        }
        if (targetPeerID == self || targetPeerID == Everybody)
        {
            HandleRoutedRPC(self, methodName, parameters);
        }
    }

    /// <summary>
    /// Runs the handler for a call from the sender; a package arrives as a fresh copy read from its
    /// start, as it would over the wire.
    /// </summary>
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (handlers.TryGetValue(methodName, out Action<long, object[]> handler))
        {
            handler(sender, Array.ConvertAll(parameters, p => p is ZPackage package ? new ZPackage(package.GetArray()) : p));
        }
    }
}

public sealed class ZPackage
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public ZPackage(byte[] data) : this()
    {
        stream.Write(data);
        stream.Position = 0;
    }

    public byte[] GetArray() => stream.ToArray();

    public int Size() => (int)stream.Length;

    public int GetPos() => (int)stream.Position;

    public void Write(int value) => writer.Write(value);

    public void Write(long value) => writer.Write(value);

    public void Write(float value) => writer.Write(value);

    public void Write(Vector3 value)
    {
        writer.Write(value.x);
        writer.Write(value.y);
        writer.Write(value.z);
    }

    public int ReadInt() => reader.ReadInt32();

    public long ReadLong() => reader.ReadInt64();

    public float ReadSingle() => reader.ReadSingle();

    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}

public sealed class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    private readonly Dictionary<int, object> values = new();
    private readonly Vector3 position;
    private readonly long owner;

    public ZDO(Vector3 position, long owner)
    {
        this.position = position;
        this.owner = owner;
    }

    public bool Persistent { get; set; }

    public ObjectType Type { get; set; }

    public bool Distant { get; set; }

    public int Prefab { get; private set; }

    public Quaternion Rotation { get; private set; }

    public Vector3 GetPosition() => position;

    public long GetOwner() => owner;

    public void SetPrefab(int prefab) => Prefab = prefab;

    public void SetRotation(Quaternion rotation) => Rotation = rotation;

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    public void Set<T>(int hash, T value) => values[hash] = value;

    public bool GetBool(string name, bool defaultValue) => GetBool(name.GetStableHashCode(), defaultValue);

    public bool GetBool(int hash, bool defaultValue) => Get(hash, defaultValue);

    public int GetInt(int hash, int defaultValue) => Get(hash, defaultValue);

    public long GetLong(int hash, long defaultValue) => Get(hash, defaultValue);

    public string GetString(int hash, string defaultValue) => Get(hash, defaultValue);

    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);

    private T Get<T>(int hash, T defaultValue)
    {
        return values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
    }
}

public static class ZDOVars
{
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<Vector2i, List<ZDO>> sectors = new();

    public ZDOMan()
    {
        instance = this;
    }

    /// <summary>
    /// The new object is owned by this peer and stored under its zone.
    /// </summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new(position, ZNet.instance.GetUID());
        zdo.SetPrefab(prefabHash);
        Vector2i zone = ZoneSystem.GetZone(position);
        if (!sectors.TryGetValue(zone, out List<ZDO> objects))
        {
            sectors[zone] = objects = new List<ZDO>();
        }
        objects.Add(zdo);
        return zdo;
    }

    /// <summary>
    /// Adds the objects of every zone within area zones of the given one.
    /// </summary>
    public void FindSectorObjects(Vector2i sector, int area, int distantArea, List<ZDO> sectorObjects)
    {
        for (int x = sector.x - area; x <= sector.x + area; x++)
        {
            for (int y = sector.y - area; y <= sector.y + area; y++)
            {
                if (sectors.TryGetValue(new Vector2i(x, y), out List<ZDO> objects))
                {
                    sectorObjects.AddRange(objects);
                }
            }
        }
    }
}

public sealed class ZNetScene
{
    public static ZNetScene instance;

    public ZNetScene(params GameObject[] prefabs)
    {
        Prefabs = new List<GameObject>(prefabs);
        instance = this;
    }

    public List<GameObject> Prefabs { get; }

    public GameObject GetPrefab(string name) => Prefabs.Find(prefab => prefab.name == name);

    public int GetPrefabHash(GameObject prefab) => prefab.name.GetStableHashCode();

    /// <summary>
    /// Every area counts as loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
}

public class ZNetView : MonoBehaviour
{
    public ZDO.ObjectType m_type;
    public bool m_distant;

    /// <summary>
    /// Set by the host before the object's other components wake.
    /// </summary>
    public ZDO Zdo { get; set; }

    public ZDO GetZDO() => Zdo;

    public bool IsOwner() => Zdo != null && Zdo.GetOwner() == ZNet.instance.GetUID();
}
