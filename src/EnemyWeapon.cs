/*
 * Passes every trigger contact on the weapon to EnemyAttack, which decides whether it is a hit.
 */
using UnityEngine;

public class EnemyWeapon : MonoBehaviour
{
    [SerializeField] private EnemyAttack _enemyAttack;

    private void OnTriggerEnter(Collider other)
    {
        _enemyAttack.HandleWeaponAttack(other);
    }
}
