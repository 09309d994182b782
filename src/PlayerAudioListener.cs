/*
 * Enables the FMOD StudioListener only on the local player's object, so each client hears from its
 * own player.
 */
using FMODUnity;
using Mirror;
using UnityEngine;

public class PlayerAudioListener : NetworkBehaviour
{
    [SerializeField] private StudioListener audioListener;
    
    private void Awake()
    {
        audioListener = GetComponent<StudioListener>();
    }
    
    private void Start()
    {
        audioListener.enabled = isLocalPlayer;
    }
}
