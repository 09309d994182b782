/*
 * Decides whether a weapon trigger contact counts as a hit on a player. Contacts only count while
 * EnemyAI is in the Attack state and the collider's layer is in the configured mask. A hit plays a
 * sound, deals damage, ragdolls the player, pushes the struck rigidbody away from the enemy, and
 * turns the weapon collider off. EnemyAnimationEvents switches the collider back on and off
 * through the two public toggles.
 */
using Mirror;
using UnityEngine;

public class EnemyAttack : NetworkBehaviour
{
    [Header("Enemy Attack Settings")]
    [SerializeField] private int attackDamage;
    [SerializeField] private float attackForce;
    [SerializeField] private LayerMask playerRigidbodiesLayerMask;

    private EnemyAI _enemyAI;
    private EnemyWeapon _enemyWeapon;

    private void Awake()
    {
        _enemyAI = GetComponent<EnemyAI>();
        _enemyWeapon = GetComponentInChildren<EnemyWeapon>();
    }

    public void HandleWeaponAttack(Collider other)
    {
        // Only process attack if the enemy is in the Attack state
        if (_enemyAI.CurrentState != EnemyAI.EnemyState.Attack)
            return;

        // Layer-mask test: a collider on layer 9 gives 1 << 9 = 512, and the AND is nonzero only
        // when bit 9 is set in the mask.
        if ((playerRigidbodiesLayerMask.value & (1 << other.gameObject.layer)) != 0)
        {
            PlayerRagdoll playerRagdoll = other.gameObject.GetComponentInParent<PlayerRagdoll>();
            PlayerHealth playerHealth = other.gameObject.GetComponentInParent<PlayerHealth>();

            // Both components must exist somewhere above the struck collider, or the contact is
            // ignored with no sound or damage.
            if (playerRagdoll && playerHealth)
            {
                AudioManager.Instance.PlayOneShot(FMODEvents.Instance.weaponHit, other.transform.position);

                // Apply damage to the player
                playerHealth.TakeDamage(attackDamage);

                playerRagdoll.CmdEnableRagdoll();

                // Points from the enemy's origin to the nearest surface point of the struck
                // collider. If the origin lies inside that collider, ClosestPoint returns the
                // origin itself, the vector is zero, and no push results.
                Vector3 forceDirection = (other.ClosestPoint(transform.position) - transform.position).normalized;

                // Apply force to the hit rigidbody
                other.gameObject.GetComponent<Rigidbody>()
                    .AddForce(forceDirection * attackForce, ForceMode.Impulse);

                // Disable the weapon collider to prevent multiple hits from one attack
                DisableWeaponCollider();
            }
        }
    }

    /// <summary>
    /// Does nothing when Awake found no EnemyWeapon among the children.
    /// </summary>
    public void DisableWeaponCollider()
    {
        if (_enemyWeapon)
        {
            _enemyWeapon.GetComponent<Collider>().enabled = false;
        }
    }

    public void EnableWeaponCollider()
    {
        if (_enemyWeapon)
        {
            _enemyWeapon.GetComponent<Collider>().enabled = true;
        }
    }
}
