/*
 * Runs the session flow on top of Mirror's NetworkManager. A single persistent instance spawns the
 * shared game state object when the server starts, records which scene the server has loaded, and
 * moves everyone between the lobby and game scenes. Each lobby load re-initialises player objects
 * and spawns any connection still lacking one, and late joiners in the lobby are spawned after a
 * short delay. Ready flags collected through SetPlayerReady are counted against numPlayers, and
 * once every player is ready the server switches to the game scene. Disconnects on either side
 * send the local player back to the main menu and leave the lobby through the attached
 * SteamScript.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

public class CustomNetworkManager : NetworkManager
{
    /// <summary>
    /// Set by the first instance to wake. Later copies destroy themselves, so this keeps pointing
    /// at the surviving manager across scene loads.
    /// </summary>
    public static CustomNetworkManager Instance { get; private set; }
    
    /// <summary>
    /// Connections that have readied up in the lobby. The list is cleared on each lobby load and
    /// compared against numPlayers to decide when to start the game.
    /// </summary>
    private readonly List<NetworkConnection> readyPlayers = new();
    private readonly Dictionary<uint, bool> clientSceneReadyStates = new Dictionary<uint, bool>();

    [Scene]
    public string lobbyScene;
    [Scene]
    public string gameScene;
    [Scene]
    public string mainMenuScene;

    [SerializeField] private GameStateManager gameStateManagerPrefab;
    
    /// <summary>
    /// Set in OnServerSceneChanged and read by OnServerConnect. While it equals lobbyScene, new
    /// connections get a player spawned. It is unset until the first lobby or game scene change, so
    /// joins before that skip the spawn.
    /// </summary>
    private string _currentLoadedScene;

    //the name of the current loaded scene -> detect if in lobby or not

    private GameStateManager _gameStateManager;
    private SteamScript _steamScript;

    private void Awake()
    {
        _steamScript = GetComponent<SteamScript>();
        
        // The first manager becomes the instance and survives scene loads. Any later one logs an
        // error and destroys its own object.
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        } 
        else
        {
            Debug.LogError("Found more than one Network Manager instance in the scene.");
            Destroy(gameObject);
        }
    }

    #region Game State Manager
    /// <summary>
    /// Spawns the game state object only while no live instance is cached. NetworkServer.Spawn
    /// makes it exist on the clients as well.
    /// </summary>
    [Server]
    private void CreateGameStateManagerObject()
    {
        if (_gameStateManager == null)
        {
            _gameStateManager = Instantiate(gameStateManagerPrefab);
            NetworkServer.Spawn(_gameStateManager.gameObject);
            Debug.Log("Server spawned GameStateManager");
        }
    }
    #endregion
    
    #region Server

    public override void OnStartServer()
    {
        // Runs before the base hook so _gameStateManager is set when OnServerSceneChanged later
        // uses it. Those uses are null-conditional, so a missing object would skip the state
        // change without an error.
        CreateGameStateManagerObject();
        base.OnStartServer();
    }

    public void OnServerInitialized()
    {
        Debug.Log("Server Initialized");
    }

    /// <summary>
    /// Mirror calls this after the server finishes loading a scene requested through
    /// ServerChangeScene. The lobby branch records the scene and starts InitializeLobby. The game
    /// branch hands off to the scene's DungeonHandler. Any other scene leaves _currentLoadedScene
    /// unchanged.
    /// </summary>
    public override void OnServerSceneChanged(string sceneName)
    {
        base.OnServerSceneChanged(sceneName);
        if (sceneName == lobbyScene)
        {
            _gameStateManager?.SetGameState(GameStateManager.GameState.Lobby);
            _currentLoadedScene = lobbyScene;
            StartCoroutine(InitializeLobby());
        } else if (sceneName == gameScene)
        {
            _gameStateManager?.SetGameState(GameStateManager.GameState.InGame);
            _currentLoadedScene = gameScene;
            
            // FindFirstObjectByType returns null when the scene has no DungeonHandler, and the ?.
            // call then skips it.
            DungeonHandler dungeonHandler = FindFirstObjectByType<DungeonHandler>();
            dungeonHandler?.OnServerSceneLoaded();
        }
    }
    
    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        base.OnServerAddPlayer(conn);
        Debug.Log($"SERVER: Player joined with ID: {conn.connectionId}");
    }
    
    /// <summary>
    /// The coroutine starts before the base call but only acts after 0.5 s. Because
    /// DelayedSpawnPlayer checks conn.identity after that wait, a connection that already has a
    /// player by then is left alone.
    /// </summary>
    public override void OnServerConnect(NetworkConnectionToClient conn)
    {
        Debug.Log($"On Server Connect");
        if (_currentLoadedScene == lobbyScene)
        {
            Debug.Log("Confirmed Lobby Scene. Spawning newly joined player.");
            StartCoroutine(DelayedSpawnPlayer(conn, 0.5f));
        }
        else
        {
            Debug.Log("Active scene not lobby or player connected is host. Skipping spawn player.");
        }

        base.OnServerConnect(conn);
    }

    /// <summary>
    /// Drops the connection from ready tracking first, so a leaver no longer counts as ready. The
    /// netId cleanup needs conn.identity, which is why it is guarded.
    /// </summary>
    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        readyPlayers.Remove(conn);
        Debug.Log("Server was disconnected");
        if (conn.identity != null)
        {
            clientSceneReadyStates.Remove(conn.identity.netId);
            DisconnectClient(conn);
        }
            
        base.OnServerDisconnect(conn);
    }

    #endregion
    
    #region Client
    
    /// <summary>
    /// Each client disconnect, including one caused by the host shutting down, sends the local
    /// player back to the main menu before Mirror's own cleanup runs.
    /// </summary>
    public override void OnClientDisconnect()
    {
        Debug.Log("Client was disconnected");
        ReturnToMainMenu();
        base.OnClientDisconnect();
    }

    public override void OnClientConnect()
    {
        Debug.Log("Client has connected.");
        base.OnClientConnect();
    }
    
    /// <summary>
    /// Acts only on the machine running the server. Ready clients are disconnected one at a time,
    /// the host's local player is sent to the menu, the host stops, and then this machine leaves
    /// the lobby.
    /// </summary>
    public void DisconnectHost()
    {
        if (!NetworkServer.active) return;
        
        Debug.Log("Host is disconnecting - shutting down server");
        
        //disconnect all clients first
        foreach (var conn in NetworkServer.connections.Values)
        {
            if (conn != null && conn.isReady)
            { 
                Debug.Log("disconnect client from DisconnectHost");
                DisconnectClient(conn);
            }
        }

        // Return to main menu before stopping host
        ReturnToMainMenu();
        
        //then stop host
        base.StopHost();
        //leave lobby for host specifically because clients handle it in their disconnect func
        _steamScript?.LeaveLobby();
    }
    
    /// <summary>
    /// Does nothing for null or not-ready connections. When the connection's player is the local
    /// one, this machine also leaves the lobby after disconnecting.
    /// </summary>
    public void DisconnectClient(NetworkConnection conn)
    {
        if (conn != null && conn.isReady)
        {
            Debug.Log($"Disconnecting client: {conn.identity?.netId}...");
            conn.Disconnect();
            
            
            if (conn.identity != null && conn.identity.isLocalPlayer)
            {
                _steamScript?.LeaveLobby();
            }
        }
    }

    
    #endregion
    #region Server

    /// <summary>
    /// Runs after each lobby load, with two 0.5 s waits separating the steps. Ready state is reset
    /// so players must ready again, and each existing player object gets OnServerSceneLoaded. Any
    /// connection still without a player is then spawned.
    /// </summary>
    [Server]
    IEnumerator InitializeLobby()
    {
        yield return new WaitForSeconds(0.5f);
        
        readyPlayers.Clear();
        
        foreach (var conn in NetworkServer.connections.Values)
        {
            if (conn != null && conn.identity != null)
            {
                PlayerNetwork playerNetwork = conn.identity.GetComponent<PlayerNetwork>();
                if (playerNetwork != null)
                {
                    playerNetwork.OnServerSceneLoaded();
                }
            }
        }
        
        yield return new WaitForSeconds(0.5f);
        
        SpawnAllPlayers();
    }
    
    /// <summary>
    /// Spawns a player at a start position for each connection that has none. Connections that
    /// already own a player are skipped, so repeated calls do not duplicate players.
    /// </summary>
    [Server]
    public void SpawnAllPlayers()
    {
        foreach (var conn in NetworkServer.connections.Values)
        {
            if (conn.identity == null)
            {
                Transform start = GetStartPosition();
                GameObject player = Instantiate(playerPrefab, start.position, start.rotation);

                NetworkServer.AddPlayerForConnection(conn, player);
            }
        }
    }

    /// <summary>
    /// Performs the same spawn as SpawnAllPlayers for one connection, after delay seconds. The
    /// identity check comes after the wait, so a player added in the meantime is not duplicated.
    /// </summary>
    [Server]
    public IEnumerator DelayedSpawnPlayer(NetworkConnectionToClient conn, float delay)
    {
        yield return new WaitForSeconds(delay);
        
        if (conn.identity == null)
        {
            Transform start = GetStartPosition();
            GameObject player = Instantiate(playerPrefab, start.position, start.rotation);

            NetworkServer.AddPlayerForConnection(conn, player);
            Debug.Log($"Spawned player object for connection: {conn.connectionId}");
        }
    }

    [Server]
    public void ReturnToPlayerHub()
    {
        // Triggers a scene change for the whole server. OnServerSceneChanged then resets the lobby
        // through InitializeLobby.
        ServerChangeScene(lobbyScene);
    }

    /// <summary>
    /// Prefers to let the local player's PlayerSceneHandler handle the move. The menu scene is
    /// loaded directly only when there is no local player. A local player without that component
    /// causes no scene change.
    /// </summary>
    [Server]
    private void ReturnToMainMenu()
    {
        NetworkIdentity localPlayer = NetworkClient.localPlayer;
        if (localPlayer != null)
        {
            PlayerSceneHandler sceneHandler = localPlayer.GetComponent<PlayerSceneHandler>();
            sceneHandler?.GoToMainMenu();
        }
        else
        {
            Debug.Log("Could not find Player Scene Handler");
            SceneManager.LoadScene(mainMenuScene);
        }
    }
    
    /// <summary>
    /// Every call re-runs the all-ready check. The log lines read conn.identity.netId, so the
    /// connection must already own a player.
    /// </summary>
    [Server]
    public void SetPlayerReady(NetworkConnection conn, bool isReady)
    {
        if (isReady)
        {
            readyPlayers.Add(conn);
            Debug.Log($"Player {conn.identity.netId} has readied up. " +
                      $"Waiting for: {readyPlayers.Count}/{numPlayers} players to ready up.");
        }
        else
        {
            readyPlayers.Remove(conn);
            Debug.Log($"Player {conn.identity.netId} has unreadied up. " +
                      $"Waiting for: {readyPlayers.Count}/{numPlayers} players to ready up.");
        }
        CheckAllPlayersReady();

    }
    
    [Server]
    private void CheckAllPlayersReady()
    {
        // Starts the game only when the ready count equals the player count and at least one
        // player is present. Example: with 3 players and 2 ready, the lobby stays. The third ready
        // call makes it 3/3 and loads gameScene.
        if (readyPlayers.Count == numPlayers && numPlayers > 0)
        {
            Debug.Log("All players ready. Loading game scene.");
            ServerChangeScene(gameScene);
        }
    }
    #endregion
}
