/*
 * Keeps a list of renderers inside one room's trigger volume, starting with the room's own mesh,
 * and switches all of them on or off together when HideRoom or RevealRoom is called. Enemies,
 * interactables and players are recognised by layer, and each kind has its own way of finding the
 * renderer to track. Destroyed entries are dropped every frame, so toggling never touches a
 * destroyed renderer.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Handles the hiding and unhiding of the mesh when entering rooms, handles logic for searching for room renderers when entering a trigger collider.
/// </summary>
public class RoomHandler : NetworkBehaviour
{
    [Header("Room Layermasks")]
    [SerializeField] private LayerMask playerMask;
    [SerializeField] private LayerMask enemyHipsMask;
    [SerializeField] private LayerMask interactableMask;

    public List<Renderer> meshesInRoom = new List<Renderer>();
    public MeshRenderer meshRenderer;

    private void Awake()
    {
        // The first MeshRenderer on this object or its children becomes the room mesh; if none
        // exists, a null entry is added and then removed on the next Update.
        meshRenderer = GetComponentInChildren<MeshRenderer>();
        meshesInRoom.Add(meshRenderer);
    }

    private void Update()
    {
        // Unity's == null is true for destroyed objects, so this drops renderers of things
        // destroyed while inside the room.
        meshesInRoom.RemoveAll(item => item == null);
    }

    public void HideRoom()
    {
        foreach (Renderer mesh in meshesInRoom)
        {
            mesh.enabled = false;
        }
    }
    
    public void RevealRoom()
    {
        foreach (Renderer mesh in meshesInRoom)
        {
            mesh.enabled = true;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        Renderer meshToAdd = IdentifyMeshFromCollider(other);
        
        
        if (meshToAdd)
        {
            // A collider entering twice without leaving, or two colliders sharing one renderer,
            // add duplicates; Remove on exit drops only one of them.
            meshesInRoom.Add(meshToAdd);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        Renderer meshToRemove = IdentifyMeshFromCollider(other);
        
        if (meshToRemove)
        {
            meshesInRoom.Remove(meshToRemove);
        }
    }

    private Renderer IdentifyMeshFromCollider(Collider other)
    {
        // Checks run in the order enemy, interactable, player; a layer found in several masks
        // falls through to the next check when an earlier lookup finds nothing.
        if ((enemyHipsMask.value & (1 << other.gameObject.layer)) != 0)
        {
            // The search starts at the collider's parent, so it finds the first renderer anywhere
            // under that parent.
            Renderer mesh = other.transform.parent.GetComponentInChildren<Renderer>();

            if (mesh)
            {
                return mesh;
            }
        }

        if ((interactableMask.value & (1 << other.gameObject.layer)) != 0)
        {
            Renderer mesh = other.transform.GetComponent<Renderer>();

            if (mesh)
            {
                return mesh;
            }
        }

        if ((playerMask.value & (1 << other.gameObject.layer)) != 0)
        {
            // Players are tracked by a SkinnedMeshRenderer on or below the collider.
            var mesh = other.transform.GetComponentInChildren<SkinnedMeshRenderer>();

            if (mesh)
            {
                return mesh;
            }
        }

        return null;
    }
}
