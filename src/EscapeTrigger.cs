/*
 * On the server only, a collider on a playerMask layer entering this trigger starts a one-second
 * delay, after which the network manager sends everyone back to the player hub.
 */
using System.Collections;
using Mirror;
using UnityEngine;

public class EscapeTrigger : NetworkBehaviour
{
    [SerializeField] private LayerMask playerMask;
    
    private void OnTriggerEnter(Collider other)
    {
        if (!isServer) return;
        
        // Layer 8, for example, gives 1 << 8 = 256, which matches if bit 8 of playerMask is set.
        if ((playerMask.value & (1 << other.gameObject.layer)) != 0)
        {
            // Each qualifying entry starts its own coroutine, so several entries within the second
            // each trigger a return.
            StartCoroutine(ReturnToLobby());
        }
    }

    [Server]
    private IEnumerator ReturnToLobby()
    {
        Debug.Log("Player reached escape trigger. Returning to lobby...");
        
        yield return new WaitForSeconds(1f);
        
        CustomNetworkManager.Instance.ReturnToPlayerHub();
    }
}
