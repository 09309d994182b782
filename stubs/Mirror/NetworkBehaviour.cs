// Stand-in for the network library's object side (Mirror): the attributes, the runtime hooks that
// stubs/Weaver puts into [Command], [ClientRpc] and [Server] methods, NetworkIdentity,
// NetworkBehaviour, SyncList, NetworkTransform and NetworkStartPosition.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Mirror;

public class CommandAttribute : Attribute { public bool requiresAuthority = true; }
public class ClientRpcAttribute : Attribute { }
public class ServerAttribute : Attribute { }
public class SyncVarAttribute : Attribute { public string hook; }
public class SceneAttribute : Attribute { }

// Called by woven methods first; true means the method body runs here.
public static class Weaving
{
    // Set while the network layer invokes a received call; the woven prologue consumes it.
    private static bool invoking;

    public static bool Command(NetworkBehaviour nb, string method, object[] args)
    {
        if (Consume() || NetworkServer.active) return true;
        if (NetworkClient.active) NetworkClient.connection?.Send(Wire.Call(Msg.Command, nb, method, args));
        else Debug.LogWarning("Command " + method + " called when client was not active");
        return false;
    }

    public static bool ClientRpc(NetworkBehaviour nb, string method, object[] args)
    {
        if (Consume()) return true;
        if (!NetworkServer.active) { Debug.LogWarning("ClientRpc " + method + " called when server was not active"); return false; }
        NetworkServer.Broadcast(Wire.Call(Msg.Rpc, nb, method, args));
        return NetworkClient.active;
    }

    public static bool Server(string method)
    {
        if (NetworkServer.active) return true;
        Debug.LogWarning("[Server] function '" + method + "' called when server was not active");
        return false;
    }

    private static bool Consume()
    {
        bool was = invoking;
        invoking = false;
        return was;
    }

    internal static void Invoke(NetworkBehaviour nb, MethodInfo method, object[] args)
    {
        invoking = true;
        Engine.Invoke(() => method.Invoke(nb, args));
        invoking = false;
    }
}

public class NetworkIdentity : MonoBehaviour
{
    [SerializeField] internal int assetId = -1; // index among the manager's prefabs
    internal int sceneIndex = -1;               // order among the scene's identities (scene objects)
    internal NetworkBehaviour[] behaviours;
    internal bool clientStarted;

    public uint netId { get; internal set; }
    public bool isLocalPlayer { get; internal set; }
    public bool isServer => netId != 0 && NetworkServer.active;
    public bool isClient => netId != 0 && NetworkClient.active;
    public NetworkConnectionToClient connectionToClient { get; internal set; }
    public NetworkConnection connectionToServer { get; internal set; }

    internal void Setup(uint id)
    {
        netId = id;
        behaviours = GetComponentsInChildren<NetworkBehaviour>(true);
    }

    internal void StartClient()
    {
        clientStarted = true;
        foreach (var b in behaviours) Engine.Invoke(b.OnStartClient);
    }

    private void OnDestroy()
    {
        if (clientStarted)
        {
            clientStarted = false;
            foreach (var b in behaviours) Engine.Invoke(b.OnStopClient);
        }
        NetworkServer.Forget(this);
        NetworkClient.Forget(this);
    }
}

public class NetworkBehaviour : MonoBehaviour
{
    internal NetworkIdentity identity;
    internal object[] synced; // SyncVar values as last sent (server)

    public NetworkIdentity netIdentity => identity ??= GetComponentInParent<NetworkIdentity>();
    public uint netId => netIdentity is { } i ? i.netId : 0;
    public bool isServer => netIdentity is { } i && i.isServer;
    public bool isClient => netIdentity is { } i && i.isClient;
    public bool isLocalPlayer => netIdentity is { } i && i.isLocalPlayer;
    public NetworkConnectionToClient connectionToClient => netIdentity?.connectionToClient;

    public virtual void OnStartServer() { }
    public virtual void OnStartClient() { }
    public virtual void OnStopClient() { }
}

// Syncs its object's position and rotation: the owner's client sends them, the server
// sends the others to every client but the owner.
public class NetworkTransform : NetworkBehaviour
{
    private Vector3 sentPosition;
    private Quaternion sentRotation;

    internal bool Moved()
    {
        Vector3 p = transform.position;
        Quaternion r = transform.rotation;
        if (p.Equals(sentPosition) && r.Equals(sentRotation)) return false;
        (sentPosition, sentRotation) = (p, r);
        return true;
    }
}

public class NetworkStartPosition : MonoBehaviour { }

public abstract class SyncObject
{
    public enum Operation { OP_ADD, OP_CLEAR, OP_INSERT, OP_REMOVEAT, OP_SET }
    internal readonly List<(Operation op, int index, object item)> changes = new();
    internal abstract Type ItemType { get; }
    internal abstract IList Items { get; }
    internal abstract void Apply(Operation op, int index, object item);
}

// A list the server keeps in sync on clients; Callback runs for every change.
public class SyncList<T> : SyncObject, IEnumerable<T>
{
    public delegate void SyncListChanged(Operation op, int index, T oldItem, T newItem);
    public event SyncListChanged Callback;
    private readonly List<T> items = new();

    public int Count => items.Count;
    public void Add(T item) => Change(Operation.OP_ADD, items.Count, item);

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    internal override Type ItemType => typeof(T);
    internal override IList Items => items;

    private void Change(Operation op, int index, T item)
    {
        if (NetworkServer.active) changes.Add((op, index, item));
        Apply(op, index, item);
    }

    internal override void Apply(Operation op, int index, object value)
    {
        T item = value is T t ? t : default;
        items.Add(item); // OP_ADD, the only change made
        Callback?.Invoke(op, index, default, item);
    }
}
