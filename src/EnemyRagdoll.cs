/*
 * Switches an enemy between animation and physics-driven ragdoll through the synced flag
 * isRagdollEnabled, whose hook applies the change on each instance. The server knocks the enemy
 * down, makes it drop any key it holds, and after knockoutTime asks EnemyAI to stand it up.
 * Turning the ragdoll off moves the root under the lying hips before animation resumes. Rigidbody
 * kinematic changes go through a command that applies them on the server and broadcasts them to
 * clients. isKnockedDown keeps a second knockdown from starting while one is in progress.
 */
using System;
using System.Collections;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

public class EnemyRagdoll : NetworkBehaviour
{
    [Header("Ragdoll Variables")]
    [SerializeField] private float knockoutTime = 5f;

    [Header("Stunned Variables")]
    [SerializeField] private float stunTime = 3f;

    private Transform _hipsBone;
    private Animator _anim;
    private NavMeshAgent _agent;
    private EnemyAI _enemyAI;
    private EnemyKeyHolder _enemyKeyHolder;
    /// <summary>
    /// Made kinematic in Awake so the enemy starts fully animated.
    /// </summary>
    [SerializeField] private Rigidbody[] ragdollRigidbodies;

    /// <summary>
    /// Snapshot of one bone's position and rotation.
    /// </summary>
    private class BoneTransform
    {
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; }
    }

    private BoneTransform[] standUpBoneTransforms;
    private BoneTransform[] ragdollBoneTransforms;

    private Transform[] bones;

    [SerializeField] private float timeToResetBones;

    /// <summary>
    /// Set when a knockdown starts and cleared only by ServerDisableRagdoll.
    /// </summary>
    private bool isKnockedDown;
    private float elapsedResetBonesTime;

    /// <summary>
    /// Mirror runs the hook on clients when the value changes, so every instance swaps between
    /// animation and physics.
    /// </summary>
    [SyncVar(hook = nameof(OnRagdollStateChanged))]
    public bool isRagdollEnabled = false;

    private void Awake()
    {
        _anim = GetComponentInChildren<Animator>();
        _agent = GetComponent<NavMeshAgent>();
        _hipsBone = _anim.GetBoneTransform(HumanBodyBones.Hips);
        _enemyAI = GetComponent<EnemyAI>();
        _enemyKeyHolder = GetComponent<EnemyKeyHolder>();

        // GetComponentsInChildren includes the hips themselves as element 0, which is why index 0
        // of the bone arrays refers to the hips.
        bones = _hipsBone.GetComponentsInChildren<Transform>();

        standUpBoneTransforms = new BoneTransform[bones.Length];
        ragdollBoneTransforms = new BoneTransform[bones.Length];

        for (var boneIndex = 0; boneIndex < bones.Length; boneIndex++)
        {
            standUpBoneTransforms[boneIndex] = new BoneTransform();
            ragdollBoneTransforms[boneIndex] = new BoneTransform();
        }

        foreach (var rb in ragdollRigidbodies)
        {
            rb.isKinematic = true;
        }
    }

    private void Start()
    {
        isKnockedDown = false;
    }

    private void OnRagdollStateChanged(bool oldState, bool newState)
    {
        if (newState)
        {
            // Enable ragdoll physics on this instance (local or remote)
            EnableRagdollPhysics();

            // Disable Animator and NavMeshAgent to prevent conflicts
            _anim.enabled = false;
            // With the agent off, it no longer drives the root while the bodies fall.
            _agent.enabled = false;
        }
        else
        {
            // The bodies stay non-kinematic for 0.1 seconds while the Animator is already enabled
            // again.
            StartCoroutine(DisableRagdollPhysics());

            // Re-enable Animator and NavMeshAgent
            _anim.enabled = true;
            _agent.enabled = true;
        }
    }

    private void EnableRagdollPhysics()
    {
        // Goes through a command so any instance, with or without authority, can request the
        // change.
        CmdSetRagdollKinematic(false);
    }

    private IEnumerator DisableRagdollPhysics()
    {
        yield return new WaitForSeconds(0.1f);
        CmdSetRagdollKinematic(true);
    }

    [Command(requiresAuthority = false)]
    private void CmdSetRagdollKinematic(bool kinematic)
    {
        RpcSetRagdollKinematic(kinematic);
        // The server applies the change directly, and the RPC covers the pure clients.
        SetRagdollKinematic(kinematic);
    }

    [ClientRpc]
    private void RpcSetRagdollKinematic(bool kinematic)
    {
        // On a host the server and client are one instance, which CmdSetRagdollKinematic has
        // already updated.
        if (isServer) return; // Server already executed

        SetRagdollKinematic(kinematic);
    }

    private void SetRagdollKinematic(bool kinematic)
    {
        foreach (var rb in ragdollRigidbodies)
        {
            rb.isKinematic = kinematic;
        }
    }

    // Server functions to enable/disable ragdoll
    [Server]
    public void ServerEnableRagdoll()
    {
        // Hits during a knockdown neither drop the key again nor restart the timer.
        if (isKnockedDown) return;

        isRagdollEnabled = true;

        if (_enemyKeyHolder.hasKey)
        {
            // Drop the key that the enemy holds
            _enemyKeyHolder.DropKey();
        }

        // Start knockout coroutine
        isKnockedDown = true;
        // The stand-up request fires knockoutTime seconds from now, 5 by default.
        StartCoroutine(GetUpAfterDelay());
    }

    [Server]
    public void ServerDisableRagdoll()
    {
        // Clearing the guard allows the next ServerEnableRagdoll to knock the enemy down again.
        isKnockedDown = false;
        isRagdollEnabled = false;

        // Rotation must come first, because AlignPositionToHips rotates its offset by
        // transform.rotation.
        AlignRotationToHips();
        AlignPositionToHips();
    }

    [Server]
    private IEnumerator GetUpAfterDelay()
    {
        yield return new WaitForSeconds(knockoutTime);

        // Tell AI to do the stand-up transition
        _enemyAI.CmdTriggerStandup();
    }

    private void AlignPositionToHips()
    {
        // Moving the root drags its children, so the hips' world position is saved and restored at
        // the end.
        var originalHipsPosition = _hipsBone.position;
        transform.position = _hipsBone.position;

        // The hips' stand-up offset, flattened and turned into world space. For example, with an
        // identity rotation an offset of (0, 1, 0.2) becomes (0, 0, 0.2), and the root ends 0.2
        // behind the hips on z.
        Vector3 positionOffset = standUpBoneTransforms[0].Position;
        positionOffset.y = 0;
        positionOffset = transform.rotation * positionOffset;
        transform.position -= positionOffset;

        // Drops the root onto whatever the downward ray hits first. With no hit, the height stays
        // at the hips' level.
        if (Physics.Raycast(transform.position, Vector3.down, out RaycastHit hitInfo))
        {
            transform.position = new Vector3(transform.position.x, hitInfo.point.y, transform.position.z);
        }

        _hipsBone.position = originalHipsPosition;
    }

    private void AlignRotationToHips()
    {
        var originalHipsPosition = _hipsBone.position;
        var originalHipsRotation = _hipsBone.rotation;

        // Takes the hips' down axis, flattened to the ground plane, as the facing. For example, a
        // hips up of (0, 0, -1) gives a facing of (0, 0, 1).
        Vector3 originalHipsDirection = _hipsBone.up * -1;
        originalHipsDirection.y = 0;
        originalHipsDirection.Normalize();

        var fromToRotation = Quaternion.FromToRotation(transform.forward, originalHipsDirection);
        transform.rotation *= fromToRotation;

        // Restoring the hips keeps the lying pose where it was while the root turns beneath it.
        _hipsBone.position = originalHipsPosition;
        _hipsBone.rotation = originalHipsRotation;
    }
}
