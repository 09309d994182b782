/*
 * Carries out throws and kicks at moments triggered from animation events. A throw copies the
 * first inventory item into the world at the hand, carries its durability over, spawns it on the
 * network, launches it forward and then asks the server to drop it from the inventory. A kick
 * pushes the large item held by PlayerInteraction away from the player and sets a cooldown flag
 * that a coroutine clears.
 */
using System.Collections;
using Mirror;
using UnityEngine;

public class PlayerThrowing : NetworkBehaviour
{
    [Header("Throw Settings")]
    public Transform playerHand;
    public float throwStrength;

    [Header("Kick Settings")] 
    [SerializeField] private float kickCooldown = .5f;
    [SerializeField] private float upwardKickForce;
    [SerializeField] private float kickForce;
    
    
    
    /// <summary>
    /// Set on a successful kick and cleared after kickCooldown seconds; this class only writes it.
    /// </summary>
    public bool isOnCooldown;
    
    private Inventory _inventory;
    private Animator _anim;
    private PlayerController _playerController;
    private PlayerInteraction _playerInteraction;

    private void Awake()
    {
        _inventory = GetComponentInParent<Inventory>();
        _anim = GetComponent<Animator>();
        _playerController = GetComponentInParent<PlayerController>();
        _playerInteraction = GetComponent<PlayerInteraction>();
    }

    private void Update()
    {
        if (!isLocalPlayer) return;

        CheckForThrowInput();
    }

    private void CheckForThrowInput()
    {
    }
    
    [Command]
    public void ThrowSmallObjectFromAnim()
    {
        if (_inventory.GetFirstGameObjectInInventory() == null) return;
        
        GameObject spawnedItem = Instantiate(_inventory.GetFirstGameObjectInInventory(), playerHand.position, Quaternion.identity);

        SmallItem smallItem = spawnedItem.GetComponent<SmallItem>();
        
        // Durability is read before the inventory changes, so the spawned copy starts from the
        // stored value rather than its prefab default; a copy without SmallItem on its root skips
        // the copy step.
        int durability = _inventory.GetDurabilityOfFirstInventoryObject();
        
        if (smallItem)
        {
            smallItem.durability = durability;
        }
        
        NetworkServer.Spawn(spawnedItem);

        // Launches along the player's facing, scaled by throwStrength.
        spawnedItem.GetComponentInChildren<SmallItem>().ThrowItem(transform.forward, throwStrength);
        
        // Removal comes last, after the first slot has been read twice above, so both reads see
        // the same item.
        _inventory.CmdRemoveFirstItem();
    }

    public void FinishThrowFromAnim()
    {
        _anim.SetBool("isThrowing", false);
        // A weight of 0 stops animator layer 2 from affecting the pose.
        _anim.SetLayerWeight(2, 0);
    }

    public void StartKickAnimation()
    {
        _anim.SetBool("isKicking", true);

        // A weight of 1 gives animator layer 3 full influence while kicking.
        _anim.SetLayerWeight(3, 1);
    }

    public void KickLargeObjectFromAnim()
    {
        // Uses whatever target PlayerInteraction holds right now; null means there is nothing to
        // kick.
        Transform targetToKick = _playerInteraction.closestTarget;

        if (targetToKick == null)
            return;

        if (targetToKick.GetComponent<LargeItem>() != null)
        {
            // Unit vector from the player to the item, e.g. an offset of (3,0,4) gives
            // (0.6,0,0.8); the force amounts are passed separately.
            Vector3 direction = (targetToKick.position - transform.position).normalized;

            targetToKick.GetComponent<LargeItem>().KickItem(direction, upwardKickForce, kickForce);

            // The cooldown starts only when a large item was actually kicked; a target without
            // LargeItem leaves it off.
            isOnCooldown = true;
            
            StartCoroutine(WaitForKickCooldown(kickCooldown));
        }
    }

    public void FinishKickFromAnim()
    {
        
    }

    private IEnumerator WaitForKickCooldown(float cooldown)
    {
        yield return new WaitForSeconds(cooldown);
        isOnCooldown = false;
    }
}
