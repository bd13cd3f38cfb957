// Stand-in for the game's network and world objects (ZNet, ZRoutedRpc, ZPackage, ZDO, ZDOMan), as a host:
// server and client in one process, so every routed call is delivered to this process's own handlers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        // FNV-1a, not the game's own string hash, so hashes made here differ from the game's
        // values for the same text.
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public class ZNet
{
    public static ZNet instance;
    public ZNet() { instance = this; }
    /// <summary>
    /// Fixed true: this stub is always the server, while the game's ZNet answers false on a client.
    /// </summary>
    public bool IsServer() => true;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly long m_id;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc(long peerID) { instance = this; m_id = peerID; }

    /// <summary>This process is the server.</summary>
    public long GetServerPeerID() => m_id;

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, args) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);

    /// <summary>To the server.</summary>
    public void InvokeRoutedRPC(string method, params object[] parameters) => InvokeRoutedRPC(m_id, method, parameters);

    /// <summary>To one peer, or to everybody with target 0; each handler gets a fresh copy of a package.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters)
    {
        // Only this process's handlers are ever reached: a call for another peer is dropped, where
        // the game would send it over the network.
        if (targetPeerID != 0L && targetPeerID != m_id) return;
        if (m_functions.TryGetValue(method, out var f))
            f(m_id, parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p).ToArray());
    }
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
        m_stream.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();
    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;

    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public int CompareTo(ZDOID other) => UserID != other.UserID ? UserID.CompareTo(other.UserID) : ID.CompareTo(other.ID);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
}

/// <summary>A world object's data: its prefab, place and values by key.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private readonly int m_prefab;
    private readonly Vector3 m_position;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    internal bool m_valid = true;

    public ZDO(ZDOID uid, int prefab, Vector3 position) { m_uid = uid; m_prefab = prefab; m_position = position; }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void Set(int key, string value) => m_values[key] = value;
    public void Set(int key, long value) => m_values[key] = value;
    public string GetString(int key, string defaultValue) => m_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
    public long GetLong(int key, long defaultValue) => m_values.TryGetValue(key, out object v) && v is long l ? l : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextUid;
    private readonly List<ZDO> m_objects = new List<ZDO>();

    public ZDOMan(long sessionID) { instance = this; m_sessionID = sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, ++m_nextUid), prefabHash, position);
        m_objects.Add(zdo);
        return zdo;
    }

    /// <summary>The object is gone from the world; whoever still holds it finds it invalid.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objects.Remove(zdo);
    }

    /// <summary>Adds the objects of a prefab from index on; true once all are examined.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        for (; index < m_objects.Count; index++)
            if (m_objects[index].GetPrefab() == hash) zdos.Add(m_objects[index]);
        // Always finishes in one call; the game's version may return false and need to be called
        // again until it returns true.
        return true;
    }
}
