/*
 * Plays player footsteps through FMOD and shares them over the network, emits footstep noise and
 * reports clip lengths that PlayerController uses to time its action states.
 */
using FMODUnity;
using Mirror;
using UnityEngine;

public class PlayerAnimationEvents : NetworkBehaviour
{
    private PlayerController _playerController;
    private NoiseEmitter _noiseEmitter;
    private Animator _anim;

    private void Awake()
    {
        _playerController = GetComponentInParent<PlayerController>();
        _noiseEmitter = GetComponent<NoiseEmitter>();
        _anim = GetComponent<Animator>();
    }

    private void GetUpAnimationFinished()
    {
    }
    
    private void PlayFootstepSound()
    {
        // Only the owning client starts a footstep, so each step reaches the server once.
        if (!isLocalPlayer) return;

        AudioManager.Instance.PlayOneShot(FMODEvents.Instance.playerFootsteps, transform.position);
        CmdPlayFootstepSound(transform.position);
    }

    private void EmitFootstepFromNoiseEmitter()
    {
        _noiseEmitter.EmitSound(10f);
    }

    [Command(requiresAuthority = false)] // Client calls it, server executes it
    private void CmdPlayFootstepSound(Vector3 footstepPosition)
    {
        RpcPlayFootstepSound(footstepPosition);
    }
    
    [ClientRpc] // Server tells all clients to do it
    private void RpcPlayFootstepSound(Vector3 footstepPosition)
    {
        // The local player already heard this step before sending the command, so it skips it here
        // to avoid a double sound.
        if (!isLocalPlayer)
        {
            AudioManager.Instance.PlayOneShot(FMODEvents.Instance.playerFootsteps, footstepPosition);
        }
    }

    public float GetAnimationClipLength(string clipName)
    {
        if (_anim == null) return 0;
        
        // Linear search over the controller's clips; the first exact name match wins.
        foreach (AnimationClip clip in _anim.runtimeAnimatorController.animationClips)
        {
            if (clip.name == clipName)
            {
                return clip.length;
            }
        }
        // Returning 0 here or without an Animator makes a caller's WaitForSeconds end almost at
        // once.
        Debug.LogWarning($"Animation clip {clipName} not found.");
        return 0;
    }
}
