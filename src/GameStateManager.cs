/*
 * Holds the game's phase, Lobby or InGame, as a synced value on a single persistent instance. Only
 * the server changes it, and every change is logged through the hook.
 */
using Mirror;
using UnityEngine;

public class GameStateManager : NetworkBehaviour
{
    public enum GameState
    {
        Lobby,
        InGame,
    }

    /// <summary>
    /// An unset field holds Lobby, the enum's first and zero value.
    /// </summary>
    [SyncVar(hook = nameof(OnGameStateChanged))]
    public GameState CurrentGameState;

    // Singleton instance
    public static GameStateManager Instance { get; private set; }

    void Awake()
    {
        // The first instance survives scene loads, and any later one destroys its own GameObject,
        // leaving Instance unchanged.
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    [Server]
    public void SetGameState(GameState newState)
    {
        CurrentGameState = newState;
    }

    // Client-side reaction to state changes
    private void OnGameStateChanged(GameState oldState, GameState newState)
    {
        Debug.Log($"Game state changed from {oldState} to {newState}");
    }
}
