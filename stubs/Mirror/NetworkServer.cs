// Stand-in for the network library's connections, server and client (Mirror) with its transport:
// length-prefixed binary messages over TCP on loopback, read by a background thread per socket and
// handled on the main thread by NetworkManager's LateUpdate. Wire packs messages and values.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Mirror;

internal enum Msg : byte { Scene, Ready, Spawn, Destroy, Command, Rpc, Var, List, Transform }

public class NetworkConnection
{
    internal TcpClient tcp; // null for the host's own local connection
    internal bool closed;
    private readonly ConcurrentQueue<byte[]> inbox = new();

    public int connectionId { get; internal set; }
    public NetworkIdentity identity { get; internal set; }
    public bool isReady { get; internal set; }

    // Closes the socket; the host's local connection just stops being ready.
    public void Disconnect()
    {
        isReady = false;
        if (tcp == null) return;
        closed = true;
        tcp.Close();
    }

    internal void Open(TcpClient client)
    {
        tcp = client;
        client.NoDelay = true;
        var reader = new BinaryReader(client.GetStream());
        new Thread(() =>
        {
            try { while (true) inbox.Enqueue(reader.ReadBytes(reader.ReadInt32())); }
            catch (Exception) { }
            inbox.Enqueue(null);
        }) { IsBackground = true }.Start();
    }

    internal void Send(byte[] message)
    {
        if (tcp == null || closed || message == null) return;
        try { tcp.GetStream().Write(message); }
        catch (Exception) { Disconnect(); }
    }

    // Handles what has arrived; false once the connection is closed.
    internal bool Receive(Action<BinaryReader> handle)
    {
        while (!closed && inbox.TryDequeue(out byte[] m))
        {
            if (m == null) Disconnect();
            else Engine.Invoke(() => handle(new BinaryReader(new MemoryStream(m))));
        }
        return !closed;
    }
}

public class NetworkConnectionToClient : NetworkConnection { }

public static class NetworkServer
{
    public static bool active { get; private set; }
    public static Dictionary<int, NetworkConnectionToClient> connections { get; } = new();
    internal static readonly Dictionary<uint, NetworkIdentity> spawned = new();
    internal static string sceneName, loading;
    private static TcpListener listener;
    private static readonly ConcurrentQueue<TcpClient> accepted = new();
    private static uint nextNetId = 1;
    private static int nextConnectionId = 1;
    private static float nextMove;

    /// <summary>
    /// Unlike Mirror's NetworkServer.Listen, which takes the maximum number of connections, this
    /// takes no limit. It listens on a loopback port chosen by the system and publishes that port
    /// through SteamRelay.
    /// </summary>
    internal static void Listen()
    {
        var l = listener = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        SteamRelay.Publish(((IPEndPoint)l.LocalEndpoint).Port);
        accepted.Clear();
        new Thread(() => { try { while (true) accepted.Enqueue(l.AcceptTcpClient()); } catch (Exception) { } }) { IsBackground = true }.Start();
        active = true;
    }

    internal static void Stop()
    {
        if (!active) return;
        active = false;
        listener.Stop();
        while (accepted.TryDequeue(out TcpClient tcp)) tcp.Close();
        foreach (var c in connections.Values) c.Disconnect();
        DestroyPrefabs(spawned);
        spawned.Clear();
        connections.Clear();
        sceneName = loading = null;
    }

    public static void Spawn(GameObject obj)
    {
        if (!active) { Debug.LogWarning("NetworkServer.Spawn called when server was not active"); return; }
        var id = obj.GetComponent<NetworkIdentity>();
        if (id == null) { Debug.LogError(obj.name + " has no NetworkIdentity"); return; }
        if (spawned.TryGetValue(id.netId, out var s) && s == id) return;
        if (id.sceneIndex < 0 && id.assetId < 0) Debug.LogWarning(obj.name + " is not a registered prefab: clients cannot spawn it");
        id.Setup(nextNetId++);
        spawned[id.netId] = id;
        foreach (var b in id.behaviours) Engine.Invoke(b.OnStartServer);
        foreach (var b in id.behaviours)
        {
            var (vars, lists) = Wire.Fields(b.GetType());
            b.synced = vars.Select(f => f.GetValue(b)).ToArray();
            foreach (var f in lists) ((SyncObject)f.GetValue(b)).changes.Clear();
        }
        foreach (var c in connections.Values) if (c.isReady) c.Send(Wire.Spawn(new[] { id }, c));
        if (NetworkClient.active) id.StartClient();
    }

    public static void Destroy(GameObject obj)
    {
        if (!active) { Debug.LogWarning("NetworkServer.Destroy called when server was not active"); return; }
        if (obj == null) return;
        if (obj.GetComponent<NetworkIdentity>() is { } id) Forget(id);
        Object.Destroy(obj);
    }

    /// <summary>
    /// Returns nothing and makes no checks, unlike Mirror, whose version returns a bool and gives
    /// false with an error when the object has no NetworkIdentity. Here such a player throws at
    /// id.connectionToClient.
    /// </summary>
    public static void AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
    {
        var id = player.GetComponent<NetworkIdentity>();
        conn.identity = id;
        id.connectionToClient = conn;
        if (conn.connectionId == 0)
        {
            id.isLocalPlayer = true;
            id.connectionToServer = conn;
            NetworkClient.localPlayer = id;
        }
        Spawn(player);
    }

    // Unspawns an identity that is being destroyed and tells the clients.
    internal static void Forget(NetworkIdentity id)
    {
        foreach (var c in connections.Values) if (ReferenceEquals(c.identity, id)) c.identity = null;
        if (!spawned.TryGetValue(id.netId, out var s) || !ReferenceEquals(s, id)) return;
        spawned.Remove(id.netId);
        Broadcast(Wire.Pack(Msg.Destroy, w => w.Write(id.netId)));
    }

    internal static void Broadcast(byte[] message, NetworkConnection except = null)
    {
        foreach (var c in connections.Values) if (c.isReady && c != except) c.Send(message);
    }

    internal static void Update()
    {
        // Every accepted socket becomes a connection. This stub never compares the count with
        // NetworkManager.maxConnections, whereas Mirror disconnects a client that arrives when the
        // server is full.
        while (active && accepted.TryDequeue(out TcpClient tcp))
        {
            var c = new NetworkConnectionToClient { connectionId = nextConnectionId++ };
            c.Open(tcp);
            connections[c.connectionId] = c;
            c.Send(Wire.Pack(Msg.Scene, w => w.Write(CurrentScene)));
            Engine.Invoke(() => NetworkManager.current.OnServerConnect(c));
        }
        foreach (var c in connections.Values.ToList())
        {
            if (!active || c.tcp == null || c.Receive(r => Handle(c, r))) continue;
            connections.Remove(c.connectionId);
            Engine.Invoke(() => NetworkManager.current.OnServerDisconnect(c));
        }
        Flush();
        SendMoves(ref nextMove, spawned.Values, (id, m) => Broadcast(m, id.connectionToClient));
    }

    // The scene the server is in or loading: the one clients must be ready for.
    private static string CurrentScene => sceneName ?? SceneManager.GetActiveScene().path;

    // Destroys the spawned objects that are not scene objects.
    internal static void DestroyPrefabs(Dictionary<uint, NetworkIdentity> of)
    {
        foreach (var id in of.Values) if (id && id.sceneIndex < 0) Object.Destroy(id.gameObject);
    }

    // Every 0.05 s, sends the pose of each of the objects' NetworkTransforms that moved.
    internal static void SendMoves(ref float next, IEnumerable<NetworkIdentity> ids, Action<NetworkIdentity, byte[]> send)
    {
        if (Time.time < next) return;
        next = Time.time + 0.05f;
        foreach (var id in ids)
            for (int i = 0; id && i < id.behaviours.Length; i++)
                if (id.behaviours[i] is NetworkTransform t && t.Moved()) send(id, Wire.Move(id, i));
    }

    private static void Handle(NetworkConnectionToClient c, BinaryReader r)
    {
        var type = (Msg)r.ReadByte();
        if (type == Msg.Ready)
        {
            if (r.ReadString() != CurrentScene) return; // ready for a scene the server has left
            Flush(); // pending changes go to the others; this one gets the current state
            c.isReady = true;
            c.Send(Wire.Spawn(spawned.Values.Where(i => i).OrderBy(i => i.netId).ToList(), c));
            return;
        }
        if (!spawned.TryGetValue(r.ReadUInt32(), out var target) || !target) return;
        var nb = target.behaviours[r.ReadInt32()];
        if (type == Msg.Transform && target.connectionToClient == c) (nb.transform.position, nb.transform.rotation) = Wire.ReadPose(r);
        if (type != Msg.Command) return;
        var method = Wire.Method(nb.GetType(), r.ReadString());
        var command = method?.GetCustomAttribute<CommandAttribute>();
        if (command == null) return;
        if (command.requiresAuthority && nb.connectionToClient != c)
            Debug.LogWarning($"Command {method.Name} rejected: connection {c.connectionId} does not own {nb.name}");
        else Weaving.Invoke(nb, method, Wire.ReadArgs(r, method));
    }

    // Sends changed SyncVars (running their hooks on the host) and SyncList changes.
    internal static void Flush()
    {
        foreach (var id in spawned.Values.ToList())
            for (int i = 0; id && i < id.behaviours.Length; i++)
            {
                var b = id.behaviours[i];
                var (vars, lists) = Wire.Fields(b.GetType());
                for (int v = 0; v < vars.Length; v++)
                {
                    object old = b.synced[v], now = vars[v].GetValue(b);
                    if (Equals(old, now)) continue;
                    b.synced[v] = now;
                    Broadcast(Wire.Pack(Msg.Var, w => { w.Write(id.netId); w.Write(i); w.Write(v); Wire.Write(w, vars[v].FieldType, now); }));
                    // On the host, the hook runs here at the next Flush, after the change has been
                    // seen. In Mirror, the woven SyncVar setter runs the hook as soon as the field
                    // is set.
                    if (NetworkClient.active) Wire.Hook(b, vars[v], old, now);
                }
                for (int l = 0; l < lists.Length; l++)
                {
                    var list = (SyncObject)lists[l].GetValue(b);
                    foreach (var (op, index, item) in list.changes)
                        Broadcast(Wire.Pack(Msg.List, w =>
                        {
                            w.Write(id.netId); w.Write(i); w.Write(l); w.Write((byte)op); w.Write(index);
                            Wire.Write(w, list.ItemType, item);
                        }));
                    list.changes.Clear();
                }
            }
    }
}

public static class NetworkClient
{
    public static bool active { get; internal set; }
    public static NetworkIdentity localPlayer { get; internal set; }
    public static NetworkConnection connection { get; internal set; }
    internal static readonly Dictionary<uint, NetworkIdentity> spawned = new();
    internal static List<NetworkIdentity> sceneObjects = new();
    internal static string loading;
    internal static bool connected; // OnClientConnect has run
    private static float nextMove;

    /// <summary>
    /// Returns nothing and silently ignores a missing or already ready connection, unlike Mirror's
    /// NetworkClient.Ready, which returns a bool and logs an error in those cases.
    /// </summary>
    internal static void Ready()
    {
        if (connection == null || connection.isReady) return;
        connection.isReady = true;
        connection.Send(Wire.Pack(Msg.Ready, w => w.Write(SceneManager.GetActiveScene().path)));
    }

    internal static void Forget(NetworkIdentity id)
    {
        if (ReferenceEquals(localPlayer, id)) localPlayer = null;
        if (spawned.TryGetValue(id.netId, out var s) && ReferenceEquals(s, id)) spawned.Remove(id.netId);
    }

    // Ends the client: its spawned non-scene objects go, then OnClientDisconnect.
    internal static void Stop()
    {
        if (!active) return;
        if (!NetworkServer.active) NetworkServer.DestroyPrefabs(spawned);
        connection?.Disconnect();
        active = false;
        Engine.Invoke(NetworkManager.current.OnClientDisconnect);
        spawned.Clear();
        (sceneObjects, localPlayer, connection, loading, connected) = (new(), null, null, null, false);
    }

    internal static void Update()
    {
        if (!connection.Receive(Handle)) { Stop(); return; }
        NetworkServer.SendMoves(ref nextMove, new[] { localPlayer }, (id, m) => connection.Send(m));
    }

    private static void Handle(BinaryReader r)
    {
        var type = (Msg)r.ReadByte();
        if (type == Msg.Scene)
        {
            connection.isReady = false;
            SceneManager.LoadScene(loading = r.ReadString());
        }
        if (type == Msg.Spawn) Spawn(r);
        if (type < Msg.Destroy) return;
        uint netId = r.ReadUInt32();
        if (!spawned.TryGetValue(netId, out var id) || !id) return;
        if (type == Msg.Destroy)
        {
            spawned.Remove(netId);
            Object.Destroy(id.gameObject);
            return;
        }
        var b = id.behaviours[r.ReadInt32()];
        var (vars, lists) = Wire.Fields(b.GetType());
        if (type == Msg.Rpc && Wire.Method(b.GetType(), r.ReadString()) is { } method)
            Weaving.Invoke(b, method, Wire.ReadArgs(r, method));
        if (type == Msg.Var && vars[r.ReadInt32()] is var f) Wire.SetVar(b, f, Wire.Read(r, f.FieldType));
        if (type == Msg.List && lists[r.ReadInt32()].GetValue(b) is SyncObject list)
            list.Apply((SyncObject.Operation)r.ReadByte(), r.ReadInt32(), Wire.Read(r, list.ItemType));
        if (type == Msg.Transform) (b.transform.position, b.transform.rotation) = Wire.ReadPose(r);
    }

    // A batch of spawns: every object first, then their states (which may refer to
    // each other), then OnStartClient for the new ones.
    private static void Spawn(BinaryReader r)
    {
        var ids = new NetworkIdentity[r.ReadInt32()];
        for (int n = 0; n < ids.Length; n++)
        {
            uint netId = r.ReadUInt32();
            int asset = r.ReadInt32(), scene = r.ReadInt32();
            bool owner = r.ReadBoolean();
            var (position, rotation) = Wire.ReadPose(r);
            if (!spawned.TryGetValue(netId, out var id) || !id)
            {
                var prefab = NetworkManager.prefabs.ElementAtOrDefault(asset);
                id = scene >= 0 ? sceneObjects.ElementAtOrDefault(scene)
                    : prefab ? Object.Instantiate(prefab, position, rotation).GetComponent<NetworkIdentity>() : null;
                if (!id) { Debug.LogError($"Client cannot spawn object {netId} (scene index {scene}, asset {asset})"); continue; }
                id.sceneIndex = scene;
                id.Setup(netId);
                spawned[netId] = id;
            }
            ids[n] = id;
            (id.transform.position, id.transform.rotation) = (position, rotation);
            if (!owner) continue;
            id.isLocalPlayer = true;
            id.connectionToServer = connection;
            connection.identity = localPlayer = id;
        }
        foreach (var id in ids)
            if (r.ReadBytes(r.ReadInt32()) is var state && id) Wire.ReadState(new BinaryReader(new MemoryStream(state)), id);
        foreach (var id in ids) if (id && !id.clientStarted) id.StartClient();
    }
}

// Packs messages and the values they carry; the receiver knows the types.
internal static class Wire
{
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private static readonly Dictionary<Type, (FieldInfo[], FieldInfo[])> fields = new();

    // A message: its length, type and body.
    internal static byte[] Pack(Msg type, Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0);
        w.Write((byte)type);
        body(w);
        byte[] data = ms.ToArray();
        BitConverter.TryWriteBytes(data, data.Length - 4);
        return data;
    }

    internal static byte[] Call(Msg type, NetworkBehaviour nb, string name, object[] args)
    {
        var id = nb.netIdentity;
        if (id?.behaviours == null) { Debug.LogWarning(name + " called on " + nb.name + ", which is not spawned"); return null; }
        var parameters = Method(nb.GetType(), name).GetParameters();
        return Pack(type, w =>
        {
            w.Write(id.netId); w.Write(Array.IndexOf(id.behaviours, nb)); w.Write(name);
            for (int i = 0; i < parameters.Length; i++) Write(w, parameters[i].ParameterType, args[i]);
        });
    }

    // Spawns for one client: each object, then each one's SyncVars and SyncLists.
    internal static byte[] Spawn(IList<NetworkIdentity> ids, NetworkConnection to) => Pack(Msg.Spawn, w =>
    {
        w.Write(ids.Count);
        foreach (var id in ids)
        {
            w.Write(id.netId); w.Write(id.assetId); w.Write(id.sceneIndex); w.Write(id.connectionToClient == to);
            WritePose(w, id.transform);
        }
        foreach (var id in ids)
        {
            var ms = new MemoryStream();
            var s = new BinaryWriter(ms);
            foreach (var b in id.behaviours)
            {
                var (vars, lists) = Fields(b.GetType());
                foreach (var f in vars) Write(s, f.FieldType, f.GetValue(b));
                foreach (var list in lists.Select(f => (SyncObject)f.GetValue(b)))
                {
                    s.Write(list.Items.Count);
                    foreach (object item in list.Items) Write(s, list.ItemType, item);
                }
            }
            w.Write((int)ms.Length);
            w.Write(ms.ToArray());
        }
    });

    internal static void ReadState(BinaryReader r, NetworkIdentity id)
    {
        foreach (var b in id.behaviours)
        {
            var (vars, lists) = Fields(b.GetType());
            foreach (var f in vars) SetVar(b, f, Read(r, f.FieldType));
            foreach (var list in lists.Select(f => (SyncObject)f.GetValue(b)))
            {
                list.Items.Clear();
                for (int n = r.ReadInt32(); n > 0; n--) list.Items.Add(Read(r, list.ItemType));
            }
        }
    }

    internal static byte[] Move(NetworkIdentity id, int index) =>
        Pack(Msg.Transform, w => { w.Write(id.netId); w.Write(index); WritePose(w, id.behaviours[index].transform); });

    private static void WritePose(BinaryWriter w, Transform t) { Write(w, typeof(Vector3), t.position); Write(w, typeof(Quaternion), t.rotation); }

    internal static (Vector3, Quaternion) ReadPose(BinaryReader r) =>
        ((Vector3)Read(r, typeof(Vector3)), (Quaternion)Read(r, typeof(Quaternion)));

    // A client sets a received SyncVar, then runs its hook if the value changed.
    internal static void SetVar(NetworkBehaviour b, FieldInfo f, object value)
    {
        object old = f.GetValue(b);
        f.SetValue(b, value);
        if (!Equals(old, value)) Hook(b, f, old, value);
    }

    internal static void Hook(NetworkBehaviour b, FieldInfo f, object old, object value)
    {
        string hook = f.GetCustomAttribute<SyncVarAttribute>().hook;
        if (!string.IsNullOrEmpty(hook)) Engine.Send(b, hook, old, value);
    }

    // The [SyncVar] and SyncList fields of a behaviour type, base classes first.
    internal static (FieldInfo[] vars, FieldInfo[] lists) Fields(Type type)
    {
        if (fields.TryGetValue(type, out var found)) return found;
        var all = new List<FieldInfo>();
        for (var t = type; t != typeof(NetworkBehaviour); t = t.BaseType) all.InsertRange(0, t.GetFields(All));
        return fields[type] = (all.Where(f => f.IsDefined(typeof(SyncVarAttribute))).ToArray(),
            all.Where(f => typeof(SyncObject).IsAssignableFrom(f.FieldType)).ToArray());
    }

    internal static MethodInfo Method(Type type, string name)
    {
        MethodInfo m = null;
        for (var t = type; t != null && m == null; t = t.BaseType) m = t.GetMethod(name, All);
        return m;
    }

    internal static object[] ReadArgs(BinaryReader r, MethodInfo m) =>
        m.GetParameters().Select(p => Read(r, p.ParameterType)).ToArray();

    /// <summary>
    /// A null string is written as an empty one, so it arrives as "". Mirror's writer encodes null
    /// apart from empty, so a null stays null there.
    /// </summary>
    internal static void Write(BinaryWriter w, Type t, object v)
    {
        if (v is Vector3 p) { w.Write(p.x); w.Write(p.y); w.Write(p.z); }
        else if (v is Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        else if (t == typeof(bool)) w.Write((bool)v);
        else if (t == typeof(int) || t.IsEnum) w.Write(Convert.ToInt32(v));
        else if (t == typeof(uint)) w.Write((uint)v);
        else if (t == typeof(float)) w.Write((float)v);
        else if (t == typeof(string)) w.Write((string)v ?? "");
        else if (v is FMOD.GUID g) { w.Write(g.Data1); w.Write(g.Data2); w.Write(g.Data3); w.Write(g.Data4); }
        else if (t == typeof(GameObject)) w.Write(v is GameObject go && go && go.GetComponent<NetworkIdentity>() is { } id ? id.netId : 0u);
        else if (typeof(NetworkBehaviour).IsAssignableFrom(t))
        {
            var i = v is NetworkBehaviour b && b ? b.netIdentity : null;
            w.Write(i?.behaviours != null ? i.netId : 0u);
            w.Write(i?.behaviours != null ? Array.IndexOf(i.behaviours, v) : 0);
        }
        else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)v;
            w.Write(list?.Count ?? -1);
            foreach (object item in list ?? Array.Empty<object>()) Write(w, t.GetGenericArguments()[0], item);
        }
        else throw new NotSupportedException("Mirror cannot send a " + t.Name);
    }

    internal static object Read(BinaryReader r, Type t)
    {
        if (t == typeof(bool)) return r.ReadBoolean();
        if (t.IsEnum) return Enum.ToObject(t, r.ReadInt32());
        if (t == typeof(int)) return r.ReadInt32();
        if (t == typeof(uint)) return r.ReadUInt32();
        if (t == typeof(float)) return r.ReadSingle();
        if (t == typeof(string)) return r.ReadString();
        if (t == typeof(Vector3)) return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        if (t == typeof(Quaternion)) return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        if (t == typeof(FMOD.GUID)) return new FMOD.GUID { Data1 = r.ReadInt32(), Data2 = r.ReadInt32(), Data3 = r.ReadInt32(), Data4 = r.ReadInt32() };
        if (t == typeof(GameObject)) return Find(r.ReadUInt32())?.gameObject;
        if (typeof(NetworkBehaviour).IsAssignableFrom(t))
        {
            var id = Find(r.ReadUInt32());
            int index = r.ReadInt32();
            return id != null && index < id.behaviours.Length && t.IsInstanceOfType(id.behaviours[index]) ? id.behaviours[index] : null;
        }
        int count = r.ReadInt32();
        if (count < 0) return null;
        var list = (IList)Activator.CreateInstance(t);
        for (int i = 0; i < count; i++) list.Add(Read(r, t.GetGenericArguments()[0]));
        return list;
    }

    private static NetworkIdentity Find(uint netId) =>
        (NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned).TryGetValue(netId, out var id) && id ? id : null;
}
