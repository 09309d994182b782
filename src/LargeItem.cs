/*
 * Heavy kickable item that breaks into a random number of smaller items. A kick pushes its
 * rigidbody and marks it as in motion. While it is in motion, collisions are sorted by layer mask.
 * World hits clear the flag, enemy hits ragdoll the enemy and shove it at four times hitForce, and
 * player-ragdoll hits shove the player at hitForce. Each such hit costs one durability through the
 * base class, and breaking spawns the drops.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class LargeItem : Item
{
    [field: Header("Large item Settings")]
    [field: SerializeField] public float hitForce { get; private set; }
    
    [SerializeField] private LayerMask worldLayerMask;
    [SerializeField] private LayerMask enemyLayerMask;
    [SerializeField] private LayerMask playerRagdollLayerMask;
    
    
    [Header("Potential Crate Items")]
    [SerializeField] private List<GameObject> crateItems;
    [SerializeField] private int maxItemSpawn;

    /// <summary>
    /// Applies one impulse that combines a straight-up part with the kick direction. Without a
    /// rigidbody, only the motion flag is set. Any client may call this, since the command does not
    /// require authority.
    /// </summary>
    public void KickItem(Vector3 direction, float upwardKickForce, float kickForce)
    {
        Rigidbody rigidbody = GetComponent<Rigidbody>();
        if (rigidbody)
        {
            rigidbody.AddForce(Vector3.up * upwardKickForce + direction * kickForce, ForceMode.Impulse);
        }
        
        CmdChangeIsInMotion(true);
    }


    [Server]
    protected override void BreakItem()
    {
        base.BreakItem();
        SpawnRandomSmallItem();
    }

    /// <summary>
    /// Random.Range with int bounds excludes the upper bound, hence the +1. With maxItemSpawn 3,
    /// this gives 0 to 3 drops. Each drop is picked uniformly from crateItems, spawned on the
    /// network at this item's position, and popped upward by an impulse of 5.
    /// </summary>
    private void SpawnRandomSmallItem()
    {
        //Spawn objects in a random amount from 0 to a max amount
        int randomItemAmount = UnityEngine.Random.Range(0, maxItemSpawn + 1);
        for (int i = 0; i < randomItemAmount; i++)
        {
            //get random item
            int randomItemIndex = UnityEngine.Random.Range(0, crateItems.Count);
        
            GameObject tempItem = Instantiate(crateItems[randomItemIndex], transform.position, Quaternion.identity);
            NetworkServer.Spawn(tempItem);
            
            Rigidbody rigidbody = tempItem.GetComponent<Rigidbody>();
            if (rigidbody)
            {
                rigidbody.AddForce(Vector3.up * 5, ForceMode.Impulse);
            }
        }
    }

    /// <summary>
    /// Only collisions while the item is in motion count. The mask test shifts 1 by the collider's
    /// layer (for example, layer 8 gives bit 256) and checks it against each mask. The three checks
    /// are independent, so a layer in more than one mask runs each matching branch.
    /// </summary>
    private void OnCollisionEnter(Collision collision)
    {
        if(!isInMotion) return;
        
        Collider collider = collision.collider;
        Vector3 collisionPoint = collision.contacts[0].point;
        
        // Layer based checks for interaction
        // check world layer -> Stop
        if ((worldLayerMask.value & (1 << collider.gameObject.layer)) > 0)
        {
            CmdChangeIsInMotion(false);
            
            //everytime it hits a player / enemy -> damage
            ImpactItem();
        }
        // check enemy layer -> push
        if ((enemyLayerMask.value & (1 << collider.gameObject.layer)) > 0)
        {
            EnemyAI enemyAI = collider.gameObject.GetComponentInParent<EnemyAI>();
            enemyAI.CmdTriggerRagdoll();
            
            // The hit collider must have its own Rigidbody. The push points from the item's centre
            // to the contact point.
            collider.gameObject.GetComponent<Rigidbody>().AddForceAtPosition((collisionPoint - transform.position).normalized * hitForce * 4f, collisionPoint, ForceMode.Impulse);
            CmdChangeIsInMotion(false);
            
            //everytime it hits a player / enemy -> damage
            ImpactItem();
        }
        // check player ragdoll layer -> push
        if ((playerRagdollLayerMask.value & (1 << collider.gameObject.layer)) > 0)
        {
            // Only colliders under a PlayerRagdoll react. Any other collider on this layer leaves
            // the item in motion.
            if (collider.gameObject.GetComponentInParent<PlayerRagdoll>() != null)
            {
                collider.gameObject.GetComponentInParent<PlayerRagdoll>().CmdEnableRagdoll();
            
                collider.gameObject.GetComponent<Rigidbody>().AddForceAtPosition((collisionPoint - transform.position).normalized * hitForce, collisionPoint, ForceMode.Impulse);
                CmdChangeIsInMotion(false);
            
                //everytime it hits a player / enemy -> damage
                ImpactItem();
            }
        }
    }
}
