/*
 * Keeps a hit-point counter on each instance and asks the server to set the synced isDead flag
 * once damage brings it to zero or below. Only isDead is synced; Health is not.
 */
using Mirror;
using UnityEngine;

public class PlayerHealth : NetworkBehaviour
{
    [Header("Health Settings")]
    public int Health;
    [SerializeField] private int maxHealth;

    [SyncVar(hook = nameof(OnIsDeadChanged))] public bool isDead;

    private PlayerController _playerController;
    
    private void Awake()
    {
        _playerController = GetComponent<PlayerController>();
    }

    private void Start()
    {
        Health = maxHealth;
    }

    private void OnIsDeadChanged(bool oldValue, bool newValue)
    {
    }

    [Command(requiresAuthority = false)]
    private void CmdPlayerDie()
    {
        isDead = true;
    }

    public void TakeDamage(int damage)
    {
        Health -= damage;
        
        Debug.Log($"Damage Take {damage}. Current Health {Health}");
        
        // Any hit taken at or below zero sends the command again.
        if (Health <= 0)
        {
            CmdPlayerDie();
        }
    }

    public void GiveHealth(int health)
    {
        Health += health;
        
        // Healing clamps at maxHealth: with a max of 100, 90 plus 30 ends at 100.
        if (Health > maxHealth)
        {
            Health = maxHealth;
        }
    }
}
