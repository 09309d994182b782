/*
 * Lighter throwable item with the same layer-based collision handling as the large item, but with
 * no drops when it breaks. A throw adds an impulse and flags the item as in motion. While the flag
 * is set, hitting the world, enemy or player-ragdoll layers clears it and costs one durability
 * point. Enemies are ragdolled and shoved at four times hitForce, and players at hitForce.
 */
using UnityEngine;

public class SmallItem : Item
{
    [field: Header("Small item Settings")]
    [field: SerializeField] public string IdentifierName { get; private set; }
    [field: SerializeField] public float hitForce { get; private set; }
    [SerializeField] private LayerMask worldLayerMask;
    [SerializeField] private LayerMask enemyMask;
    [SerializeField] private LayerMask playerRagdollMask;
    
    public void ThrowItem(Vector3 direction, float throwForce)
    {
        // The impulse is Vector3.up plus the direction scaled by throwForce. The upward part stays
        // at 1 while the forward part grows. Example: direction (0,0,1) with throwForce 10 gives
        // (0,1,10).
        Rigidbody rigidbody = GetComponent<Rigidbody>();
        if (rigidbody)
        {
            //adds force into direction + small force up. 
            rigidbody.AddForce(Vector3.up + direction * throwForce, ForceMode.Impulse);
        }

        CmdChangeIsInMotion(true);
    }
    
    private void OnCollisionEnter(Collision collision)
    {
        if(!isInMotion) return;
        
        Collider collider = collision.collider;
        // The first contact point is where the push force is applied in the enemy and player
        // branches.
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
        if ((enemyMask.value & (1 << collider.gameObject.layer)) > 0)
        {
            EnemyAI enemyAI = collider.gameObject.GetComponentInParent<EnemyAI>();
            enemyAI.CmdTriggerRagdoll();
            
            // The push runs from the item's centre to the contact point, scaled to hitForce times
            // 4. For example, hitForce 5 gives an impulse of magnitude 20. The hit collider needs
            // its own Rigidbody.
            collider.gameObject.GetComponent<Rigidbody>().AddForceAtPosition((collisionPoint - transform.position).normalized * hitForce * 4f, collisionPoint, ForceMode.Impulse);
            CmdChangeIsInMotion(false);
            
            //everytime it hits a player / enemy -> damage
            ImpactItem();
        }
        // check player ragdoll layer -> push
        if ((playerRagdollMask.value & (1 << collider.gameObject.layer)) > 0)
        {
            // Colliders on this layer without a PlayerRagdoll parent are ignored, and the item
            // stays in motion.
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
