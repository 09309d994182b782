/*
 * Shared base for networked throwable items. Durability counts down on each impact, with an impact
 * sound per hit until it reaches zero. At zero the item plays a break sound and is destroyed on
 * the server. Sounds play on the server and are repeated on the other clients through RPCs. The
 * in-motion flag, which any client can set, gates collision handling in subclasses.
 */
using System.Collections;
using Mirror;
using UnityEngine;

public abstract class Item : NetworkBehaviour
{
    public int durability;
    [field: Header("Item Settings")]
    [field: SerializeField] public bool isInMotion { get; private set; }
    
    [Command(requiresAuthority = false)]
    protected void CmdChangeIsInMotion(bool newValue)
    {
        isInMotion = newValue;
    }

    [Server]
    private void PlayGlobalImpactSound()
    {
        AudioManager.Instance.PlayOneShot(FMODEvents.Instance.itemImpact, transform.position);
        RpcPlayImpactSound();
    }
    [Server]
    private void PlayGlobalBreakSound()
    {
        AudioManager.Instance.PlayOneShot(FMODEvents.Instance.crateBreak, transform.position);
        RpcPlayBreakSound();
    }
    [ClientRpc]
    private void RpcPlayImpactSound()
    {
        // The server already played this sound in the matching server method, so a host skips the
        // RPC copy and the sound is not heard twice.
        if (isServer) return;
        
        AudioManager.Instance.PlayOneShot(FMODEvents.Instance.itemImpact, transform.position);
    }
    [ClientRpc]
    private void RpcPlayBreakSound()
    {
        if (isServer) return;
        
        AudioManager.Instance.PlayOneShot(FMODEvents.Instance.crateBreak, transform.position);
    }

    [Server]
    protected virtual void BreakItem()
    {
        PlayGlobalBreakSound();

        StartCoroutine(DelayedDestroy());
    }

    [Server]
    private IEnumerator DelayedDestroy()
    {
        // Destruction is deferred by one frame after BreakItem starts this coroutine.
        yield return null;
        
        NetworkServer.Destroy(gameObject);
        Destroy(gameObject);
    }

    [Server]
    protected void ImpactItem()
    {
        // Example: with durability 2, the first impact leaves 1 and plays the impact sound, and
        // the second leaves 0 and breaks the item. A durability of 0 or less breaks on the first
        // impact.
        durability--;
        if (durability > 0)
        {
            PlayGlobalImpactSound();
        }
        else
        {
            BreakItem();
        }
    }
}
