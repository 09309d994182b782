/*
 * Connects Steam lobbies to Mirror networking. HostLobby asks Steam for a friends-only lobby. When
 * the lobby is created, the callback starts the Mirror host, loads the lobby scene and publishes
 * the host's Steam ID as lobby data. A player who accepts an invite joins the lobby. On entering
 * it, they read that ID and start a Mirror client against it. currentLobbyId records the lobby so
 * LeaveLobby can leave it.
 */
using Steamworks;
using Mirror;
using UnityEngine;


public class SteamScript : MonoBehaviour
{
    private CustomNetworkManager networkManager;
    private CSteamID currentLobbyId = CSteamID.Nil;
    /// <summary>
    /// The callback objects are kept in fields because Steamworks.NET unregisters a callback once
    /// its object is garbage collected.
    /// </summary>
    protected Callback<LobbyCreated_t> lobbyCreated;
    protected Callback<GameLobbyJoinRequested_t> gameLobbyJoinRequested;
    protected Callback<LobbyEnter_t> lobbyEntered;
    private const string HostAddressKey = "HostAddress";
    private void Start()
    {
        networkManager = GetComponent<CustomNetworkManager>();

        // Without an initialized Steam client no callbacks are registered, so lobby creation and
        // entry results are never handled.
        if (!SteamManager.Initialized)
            return;

        lobbyCreated = Callback<LobbyCreated_t>.Create(OnLobbyCreated);
        gameLobbyJoinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnGameLobbyJoinRequested);
        lobbyEntered = Callback<LobbyEnter_t>.Create(OnLobbyEntered);
    }

    public void HostLobby()
    {
        // Lobby capacity follows Mirror's connection limit, and the result arrives later through
        // OnLobbyCreated.
        SteamMatchmaking.CreateLobby(
        ELobbyType.k_ELobbyTypeFriendsOnly, networkManager.maxConnections);
    }

    public void LeaveLobby()
    {
        if (currentLobbyId.IsValid())
        {
            Debug.Log($"Leaving lobby with Lobby ID: {currentLobbyId}");
            SteamMatchmaking.LeaveLobby(currentLobbyId);
            // Resetting to Nil makes a second call do nothing.
            currentLobbyId = CSteamID.Nil;
        }
    }

    private void OnLobbyCreated(LobbyCreated_t callback)
    {
        // On failure no host is started and currentLobbyId keeps its previous value.
        if (callback.m_eResult != EResult.k_EResultOK)
            return;
        
        networkManager.StartHost();

        networkManager.ServerChangeScene(networkManager.lobbyScene);

        // The host's Steam ID is published rather than an IP, and OnLobbyEntered reads it under
        // the same key as the client's network address.
        SteamMatchmaking.SetLobbyData(
            new CSteamID(callback.m_ulSteamIDLobby),
            HostAddressKey,
            SteamUser.GetSteamID().ToString());
        
        currentLobbyId = (CSteamID)callback.m_ulSteamIDLobby;
        Debug.Log($"Lobby created with Lobby ID: {currentLobbyId}");
    }

    private void OnGameLobbyJoinRequested(GameLobbyJoinRequested_t callback)
    {
        SteamMatchmaking.JoinLobby(callback.m_steamIDLobby);
    }

    private void OnLobbyEntered(LobbyEnter_t callback)
    {
        // The lobby creator also gets this callback, and the server check keeps the host from
        // starting a second client connection.
        if (NetworkServer.active) return;

        // Store the lobby ID when entering the lobby
        currentLobbyId = new CSteamID(callback.m_ulSteamIDLobby);

        string hostAddress = SteamMatchmaking.GetLobbyData(
            currentLobbyId,
            HostAddressKey);

        Debug.Log("Host Address: " + hostAddress);
        
        Debug.Log($"Joining Lobby id: {currentLobbyId}");
        networkManager.networkAddress = hostAddress;
        networkManager.StartClient();
    }
}
