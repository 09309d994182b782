/*
 * Runs server-side dungeon setup when a scene loads in the InGame state and shares the scene's
 * rooms with clients through a synced list. A coroutine chain collects and hides the rooms on
 * server and clients, runs item generation, hands the room count to the enemy spawner, and spawns
 * players last. Clients then hide or reveal rooms by whether they appear in a list passed in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class DungeonHandler : NetworkBehaviour
{
    private RoomHandler[] localRooms;
    private readonly SyncList<RoomHandler> syncedRooms = new SyncList<RoomHandler>();
    
    private EnemySpawnManager _enemySpawnManager;

    private void Awake()
    {
        // The callback only logs each operation on the synced room list.
        syncedRooms.Callback += OnSyncedRoomsUpdated;
        _enemySpawnManager = FindFirstObjectByType<EnemySpawnManager>();
    }

    private void OnSyncedRoomsUpdated(SyncList<RoomHandler>.Operation op, int index, RoomHandler oldItem, RoomHandler newItem)
    {
        Debug.Log($"Rooms list updated: {op} at {index}");
    }
    
    [Server]
    public void OnServerSceneLoaded()
    {
        if (GameStateManager.Instance.CurrentGameState == GameStateManager.GameState.InGame)
            StartCoroutine(GenerateDungeon());
    }
    
    [Server]
    private IEnumerator GenerateDungeon()
    {
        Debug.Log("Starting dungeon generation...");

        // Yielding on each nested coroutine keeps the steps in order, so the room count passed to
        // the spawner is final.
        yield return StartCoroutine(GenerateRooms());
        yield return StartCoroutine(GenerateItems());
        
        if (_enemySpawnManager)
        {
            _enemySpawnManager.InitializeEnemySpawnManager(syncedRooms.Count);
        }
        else
        {
            Debug.LogError("Could not find EnemySpawnManager in the scene.");
        }
        
        // Spawn all the players after map generation.
        Debug.Log("Dungeon Generated. Spawning players...");
        CustomNetworkManager.Instance.SpawnAllPlayers();
    }

    [Server]
    private IEnumerator GenerateRooms()
    {
        localRooms = FindObjectsByType<RoomHandler>(FindObjectsSortMode.None);

        foreach (RoomHandler room in localRooms)
        {
            syncedRooms.Add(room);
            room.HideRoom();
        }
        
        RpcHideAllRooms();
        yield return new WaitForSeconds(0.1f);
    }

    [Server]
    private IEnumerator GenerateItems()
    {
        yield return null;
    }

    [ClientRpc] // Needs to happen for all clients because the grid layout might be synced differently.
    private void RpcHideAllRooms()
    {
        foreach (RoomHandler room in syncedRooms)
        {
            // Entries can be null on a client, so each is checked before hiding.
            if(room != null)
                room.HideRoom();
        }
    }

    public void HideAllButCurrentRooms(List<RoomHandler> currentRooms)
    {
        foreach (RoomHandler room in syncedRooms)
        {
            // Rooms in currentRooms are left as they are rather than revealed; Contains is a
            // linear search, so cost grows with both list sizes.
            if (!currentRooms.Contains(room))
                room.HideRoom();
        }            
    }

    public void RevealCurrentRooms(List<RoomHandler> roomsToReveal)
    {
        foreach (RoomHandler room in syncedRooms)
        {
            if (roomsToReveal.Contains(room))
                room.RevealRoom();
        }
    }
}
