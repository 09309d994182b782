/*
 * Tracks lobby readiness per player. In the lobby state, the local player toggles it with Y
 * through a server command, which stores it in a SyncVar and reports it to the network manager.
 * Returning to the lobby scene, or the server calling OnServerSceneLoaded, resets it to false.
 */
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

public class PlayerNetwork : NetworkBehaviour
{
    [SyncVar] private bool isReady;

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (isLocalPlayer)
        {
            // Subscribed only for the local player, matching the removal in OnStopClient.
            SceneManager.activeSceneChanged += OnSceneChanged;
        }
    }

    private void OnSceneChanged(Scene oldScene, Scene newScene)
    {
        if (!isLocalPlayer) return;

        if (newScene.path != CustomNetworkManager.Instance.lobbyScene) return;
    
        if (isServer)
        {
            // A host player is already the server, so it writes the SyncVar directly; this branch
            // does not notify the manager.
            isReady = false;
        }
        else
        {
            CmdSetReady(false);
        }
    }

    private void Update()
    {
        if (!isLocalPlayer) return;

        if (GameStateManager.Instance.CurrentGameState != GameStateManager.GameState.Lobby) return;

        if (Input.GetKeyDown(KeyCode.Y))
        {
            CmdSetReady(!isReady);
        }
    }

    [Command]
    private void CmdSetReady(bool readyState)
    {
        isReady = readyState;

        CustomNetworkManager.Instance.SetPlayerReady(connectionToClient, readyState);    
    }

    [Server]
    public void OnServerSceneLoaded()
    {
        isReady = false;
        CustomNetworkManager.Instance.SetPlayerReady(connectionToClient, false);
        Debug.Log("Reset player ready state");
    }

    public override void OnStopClient()
    {
        if (isLocalPlayer)
        {
            SceneManager.activeSceneChanged -= OnSceneChanged;
        }

        base.OnStopClient();
    }
    
}
