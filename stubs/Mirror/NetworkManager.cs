// Stand-in for the network library's manager (Mirror.NetworkManager): starts and stops the host
// and the client, registers the spawnable prefabs, changes scenes for everyone and calls the
// virtuals that the game's manager overrides. Its LateUpdate runs the network each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror;

public class NetworkManager : MonoBehaviour
{
    public GameObject playerPrefab;
    public List<GameObject> spawnPrefabs = new();
    public int maxConnections = 4;
    public string networkAddress = "localhost";

    internal static NetworkManager current;
    internal static readonly List<GameObject> prefabs = new();
    private static bool listening;
    private int startIndex;

    public int numPlayers => NetworkServer.connections.Values.Count(c => c.identity != null);

    public void StartHost()
    {
        Init();
        NetworkServer.Listen();
        Engine.Invoke(OnStartServer);
        var local = new NetworkConnectionToClient();
        NetworkServer.connections[0] = local;
        NetworkClient.connection = local;
        NetworkClient.active = NetworkClient.connected = true;
        Engine.Invoke(() => OnServerConnect(local));
        Engine.Invoke(OnClientConnect);
        foreach (var id in NetworkServer.spawned.Values.ToList()) if (!id.clientStarted) id.StartClient();
    }

    // Connects to the host whose Steam ID is networkAddress.
    public void StartClient()
    {
        Init();
        int port = SteamRelay.Resolve(networkAddress);
        var tcp = new TcpClient();
        try { tcp.Connect(IPAddress.Loopback, port); } // port -1 (unknown address) throws too
        catch (Exception e)
        {
            Debug.LogError("Client could not connect to " + networkAddress + ": " + e.Message);
            tcp.Dispose();
            Engine.Invoke(OnClientDisconnect);
            return;
        }
        NetworkClient.connection = new NetworkConnection();
        NetworkClient.connection.Open(tcp);
        NetworkClient.active = true;
        NetworkClient.connected = false;
    }

    // Ends the host's client, then the server: remote clients are dropped, spawned prefabs destroyed.
    public void StopHost()
    {
        NetworkClient.Stop();
        NetworkServer.Stop();
    }

    // Loads the scene on the server, then on every client.
    public virtual void ServerChangeScene(string newSceneName)
    {
        if (!NetworkServer.active) { Debug.LogWarning("ServerChangeScene called when server was not active"); return; }
        foreach (var c in NetworkServer.connections.Values) c.isReady = false;
        NetworkServer.sceneName = NetworkServer.loading = newSceneName;
        SceneManager.LoadScene(newSceneName);
    }

    // The NetworkStartPositions of the scene in turn; null if there is none.
    public Transform GetStartPosition()
    {
        var starts = FindObjectsByType<NetworkStartPosition>(FindObjectsSortMode.None);
        return starts.Length == 0 ? null : starts[startIndex++ % starts.Length].transform;
    }

    public virtual void OnStartServer() { }
    public virtual void OnServerConnect(NetworkConnectionToClient conn) { }
    public virtual void OnClientConnect() => NetworkClient.Ready();
    public virtual void OnServerSceneChanged(string sceneName) { }
    public virtual void OnClientDisconnect() { }

    public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        Transform start = GetStartPosition();
        var player = start != null ? Instantiate(playerPrefab, start.position, start.rotation) : Instantiate(playerPrefab);
        NetworkServer.AddPlayerForConnection(conn, player);
    }

    public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        if (conn.identity != null) NetworkServer.Destroy(conn.identity.gameObject);
    }

    // Gives each registered prefab's NetworkIdentity its index, which copies carry.
    private void Init()
    {
        current = this;
        if (!listening) SceneManager.sceneLoaded += (scene, mode) => Engine.Invoke(() => current.SceneLoaded(scene.path));
        listening = true;
        prefabs.Clear();
        prefabs.Add(playerPrefab);
        prefabs.AddRange(spawnPrefabs);
        for (int i = 0; i < prefabs.Count; i++)
            if (prefabs[i] != null && prefabs[i].GetComponent<NetworkIdentity>() is { } id) id.assetId = i;
    }

    private void SceneLoaded(string path)
    {
        if (NetworkServer.active && path == NetworkServer.loading)
        {
            NetworkServer.loading = null;
            int index = 0;
            foreach (var id in SceneIdentities())
            {
                id.sceneIndex = index++;
                NetworkServer.Spawn(id.gameObject);
            }
            Engine.Invoke(() => OnServerSceneChanged(path));
            if (NetworkClient.active) NetworkClient.connection.isReady = true;
            var message = Wire.Pack(Msg.Scene, w => w.Write(path));
            foreach (var c in NetworkServer.connections.Values) c.Send(message);
        }
        else if (NetworkClient.active && !NetworkServer.active && path == NetworkClient.loading)
        {
            NetworkClient.loading = null;
            NetworkClient.sceneObjects = SceneIdentities();
            if (NetworkClient.connected) NetworkClient.Ready();
            else { NetworkClient.connected = true; OnClientConnect(); }
        }
    }

    // The networked objects of the loaded scene, in creation order.
    private static List<NetworkIdentity> SceneIdentities() => Engine.Objects
        .Where(g => !g.transform.root.gameObject.keepOnLoad)
        .SelectMany(g => g.components.OfType<NetworkIdentity>()).ToList();

    private void LateUpdate()
    {
        if (current != this) return;
        if (NetworkServer.active) NetworkServer.Update();
        else if (NetworkClient.active) NetworkClient.Update();
    }
}
