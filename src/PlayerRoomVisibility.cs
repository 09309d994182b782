/*
 * Keeps, for the local player only, a list of rooms whose colliders the player is touching, and
 * each frame asks the dungeon handler to hide every other room and show these ones.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class PlayerRoomVisibility : NetworkBehaviour
{
    public List<RoomHandler> currentRooms;
    
    private DungeonHandler _dungeonHandler;

    private void Start()
    {
        _dungeonHandler = FindFirstObjectByType<DungeonHandler>();
    }

    private void Update()
    {
        if (!isLocalPlayer) return;
        
        // With no rooms recorded nothing is called, so the last hidden or revealed state stays as
        // it was.
        if (_dungeonHandler && currentRooms.Count > 0)
        {
            _dungeonHandler.HideAllButCurrentRooms(currentRooms);
            _dungeonHandler.RevealCurrentRooms(currentRooms);
        }
    }
    
    private void OnCollisionEnter(Collision other)
    {
        var roomHandler = other.gameObject.GetComponentInParent<RoomHandler>();
        // Each collision adds one entry, so a room touched through two colliders appears twice;
        // each exit removes only one entry.
        if (roomHandler) currentRooms.Add(roomHandler);
    }
    
    private void OnCollisionExit(Collision other)
    {
        var roomHandler = other.gameObject.GetComponentInParent<RoomHandler>();
        currentRooms.Remove(roomHandler);
    }
}
