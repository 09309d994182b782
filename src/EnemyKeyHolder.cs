/*
 * Tracks, on the server, whether an enemy carries a key, as a bool synced to clients. Picking a
 * key up from the world sets the flag, plays a pickup sound on every client and destroys the world
 * object. Being handed one only sets the flag. Dropping spawns a networked key three units above
 * the enemy, kicks it upward, and clears the flag.
 */
using Mirror;
using UnityEngine;

public class EnemyKeyHolder: NetworkBehaviour
{
    [SerializeField] private GameObject keyPrefab;

    [SyncVar(hook = nameof(OnKeySlotChanged))]
    public bool hasKey;

    /// <summary>
    /// Enemy picks up a key from the world.
    /// </summary>
    [Server]
    public void PickupKeyFromWorld(GameObject keyFromWorld)
    {
        // Repeats on the server the check the [Server] attribute expresses, so the method returns
        // without effect on a client.
        if (!isServer) return;

        hasKey = true;

        // Uses an RPC because a sound played on the server alone would not be heard on the
        // clients.
        RpcPlayPickupSound();
        NetworkServer.Destroy(keyFromWorld);
        Destroy(keyFromWorld);
    }

    [ClientRpc]
    private void RpcPlayPickupSound()
    {
        AudioManager.Instance.PlayOneShot(FMODEvents.Instance.itemPickUp, transform.position);
    }

    [Server]
    public void ReceiveKeyFromServer()
    {
        if (!isServer) return;

        hasKey = true;
    }

    [Server]
    public void DropKey()
    {
        // Without a key this does nothing, so a key must be picked up or received before each drop
        // spawns one.
        if (hasKey)
        {
            var droppedKey = Instantiate(keyPrefab, transform.position + Vector3.up * 3, Quaternion.identity);
            NetworkServer.Spawn(droppedKey);

            var rb = droppedKey.GetComponent<Rigidbody>();
            if (rb)
            {
                rb.AddForce(Vector3.up * 5f, ForceMode.Impulse);
            }
            
            // Cleared after spawning, so the synced flag turns false once the key already exists
            // in the world.
            hasKey = false;
            Debug.Log("Enemy dropped key.");
        }
    }
    
    // Client-side update when the SyncVar changes
    private void OnKeySlotChanged(bool oldValue, bool newValue)
    {
        hasKey = newValue;
    }
}
