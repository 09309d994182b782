/*
 * Relays events from the enemy's animated model to the enemy's other components. Weapon-collider
 * toggles go to the EnemyAttack found on this object or a parent. It can also look up a clip's
 * length by name and play an enemy footstep sound where the model stands.
 */
using UnityEngine;

public class EnemyAnimationEvents : MonoBehaviour
{
    private EnemyWeapon _enemyWeapon;
    private EnemyRagdoll _enemyRagdoll;
    private EnemyAI _enemyAI;
    private EnemyAttack _enemyAttack;
    private Animator _anim;

    private void Awake()
    {
        // GetComponentInParent also checks this GameObject itself, so these can sit on the model
        // or on the enemy root above it.
        _enemyRagdoll = GetComponentInParent<EnemyRagdoll>();
        _enemyAI = GetComponentInParent<EnemyAI>();
        _enemyAttack = GetComponentInParent<EnemyAttack>();
        _anim = GetComponent<Animator>();
    }

    private void GetUpAnimationFinished()
    {
    }

    private void AttackAnimationComplete()
    {
    }

    public void DisableWeaponCollider()
    {
        _enemyAttack.DisableWeaponCollider();
    }

    public void EnableWeaponCollider()
    {
        _enemyAttack.EnableWeaponCollider();
    }

    /// <summary>
    /// Scans the Animator's clips in order and returns the first clip whose name matches exactly.
    /// For example, a clip named "Attack" of 1.2 seconds returns 1.2. The result is 0 when there is
    /// no Animator or no match, and only the no-match case logs a warning.
    /// </summary>
    public float GetAnimationClipLength(string clipName)
    {
        if (_anim == null)
        {
            return 0f; 
        }

        foreach (var clip in _anim.runtimeAnimatorController.animationClips)
        {
            if (clip.name == clipName)
            {
                return clip.length; 
            }
        }

        Debug.LogWarning($"Animation clip {clipName} not found.");
        return 0f; 
    }

    private void PlayFootstepSound()
    {
        // Play the enemy's footstep sounds
        AudioManager.Instance.PlayOneShot(FMODEvents.Instance.enemyFootsteps, transform.position);
    }
}
