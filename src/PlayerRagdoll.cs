/*
 * Switches the character between animation and a physics ragdoll across the network. A server
 * command reads the health component to choose a death ragdoll or a timed knockdown, applies it on
 * the server and relays it by RPC. The RPCs skip the server so a host does not apply it twice. A
 * knockdown starts a timer, after which the controller stands up and the root is turned and moved
 * to where the hips landed. isKnockedDown stops either ragdoll from restarting while one is
 * active.
 */
using System.Collections;
using Mirror;
using UnityEngine;

public class PlayerRagdoll : NetworkBehaviour
{
    private PlayerController _playerController;
    private PlayerHealth _playerHealth;
    
    // Armature > Hips
    [SerializeField] private Transform hipsBone;
    [SerializeField] private Transform feetPosition;
    
    private Animator _anim;
    
    public Rigidbody[] ragdollRigidbodies;
    [SerializeField] private Collider[] ragdollColliders;

    /// <summary>
    /// One entry per Transform under the hips, the hips included, because GetComponentsInChildren
    /// also returns the root.
    /// </summary>
    private BoneTransform[] standUpBoneTransforms;
    private BoneTransform[] ragdollBoneTransforms;
    private Transform[] bones;
    
    private class BoneTransform
    {
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; }
    }

    [Header("Ragdoll Variables")]
    [SerializeField] private float timeToResetBones;

    [SerializeField] private float knockoutTime = 5.0f;

    private bool isKnockedDown;
    
    private float elapsedResetBonesTime;
    
    [Header("Stunned Variables")]
    [SerializeField] private float stunTime = 3.0f;

    private void Awake()
    {
        _anim = GetComponent<Animator>();
        _playerController = GetComponentInParent<PlayerController>();
        _playerHealth = GetComponentInParent<PlayerHealth>();
        
        // Replaces the serialized value with the Animator's hips bone, so the Animator must be
        // humanoid.
        hipsBone = _anim.GetBoneTransform(HumanBodyBones.Hips);
        
        bones = hipsBone.GetComponentsInChildren<Transform>();
        standUpBoneTransforms = new BoneTransform[bones.Length];
        ragdollBoneTransforms = new BoneTransform[bones.Length];

        for (int i = 0; i < bones.Length; i++)
        {
            standUpBoneTransforms[i] = new BoneTransform();
            ragdollBoneTransforms[i] = new BoneTransform();
        }

        foreach (Collider col in ragdollColliders)
        {
            col.enabled = true;
        }

        foreach (Rigidbody rigidbody in ragdollRigidbodies)
        {
            // Kinematic bodies follow the animation until a ragdoll is enabled; the colliders stay
            // on throughout.
            rigidbody.isKinematic = true;
        }
    }

    void Start()
    {
        isKnockedDown = false;
    }

    void Update()
    {
        if (!isLocalPlayer) return;
        
        // Temporary testing
        if (Input.GetKeyDown(KeyCode.R) && !isKnockedDown)
        {
            CmdEnableRagdoll();
        }
    }

    #region CMDs
    
    [Command(requiresAuthority = false)]
    public void CmdEnableRagdoll()
    {
        _playerController.TriggerRagdoll();

        // Death is decided from isDead at command time, and a death ragdoll has no get-up timer.
        if (_playerHealth.isDead)
        {
            EnableDeathRagdoll();
            RpcEnableDeathRagdoll();
        }
        else
        {
            EnableRagdoll();
            RpcEnableRagdoll();
        }
    }
    
    [Command(requiresAuthority = false)]
    public void CmdDisableRagdoll()
    {
        RpcDisableRagdoll();
        DisableRagdoll();
    }
    
    #endregion

    #region RPCs

    [ClientRpc]
    private void RpcEnableRagdoll()
    {
        // The host already ran this inside the command.
        if (isServer) return;
        EnableRagdoll();
    }

    [ClientRpc]
    private void RpcEnableDeathRagdoll()
    {
        if (isServer) return;
        EnableDeathRagdoll();
    }

    [ClientRpc]
    private void RpcDisableRagdoll()
    {
        if (isServer) return;
        DisableRagdoll();
    }
    
    #endregion

    #region Server Functions
    
    private void EnableRagdoll()
    {
        if (isKnockedDown) return;
        
        _playerController.TriggerRagdoll();
        
        isKnockedDown = true;

        foreach (Rigidbody rigidbody in ragdollRigidbodies)
        {
            rigidbody.isKinematic = false;
        }

        // Only the knockdown path schedules getting up.
        StartCoroutine(GetUpAfterDelay());
    }

    private void EnableDeathRagdoll()
    {
        if (isKnockedDown) return;
        
        isKnockedDown = true;

        foreach (Rigidbody rigidbody in ragdollRigidbodies)
        {
            rigidbody.isKinematic = false;
        }
    }

    private void DisableRagdoll()
    {
        isKnockedDown = false;

        foreach (Rigidbody rigidbody in ragdollRigidbodies)
        {
            rigidbody.isKinematic = true;
        }
    }

    private IEnumerator GetUpAfterDelay()
    {
        yield return new WaitForSeconds(knockoutTime);
        
        _playerController.TriggerStandUp();

        // Rotation is set before position because AlignPositionToHips rotates its offset by the
        // new facing.
        AlignRotationToHips();
        AlignPositionToHips();
    }

    private void AlignPositionToHips()
    {
        Vector3 originalHipsPosition = hipsBone.position;
        // Moving this transform can carry the hips with it, so the hips' world position is saved
        // here and restored below.
        transform.position = hipsBone.position;

        Vector3 positionOffset = standUpBoneTransforms[0].Position;
        positionOffset.y = 0;
        positionOffset = transform.rotation * positionOffset;
        transform.position -= positionOffset;

        // Drops the root onto the first surface straight below. With no hit, it stays at hips
        // height.
        if (Physics.Raycast(transform.position, Vector3.down, out RaycastHit hitInfo))
        {
            transform.position = new Vector3(transform.position.x, hitInfo.point.y, transform.position.z);
        }

        hipsBone.position = originalHipsPosition;

        AlignMainTransformToRagdollPosition(transform.position);
    }

    private void AlignMainTransformToRagdollPosition(Vector3 ragdollPosition)
    {
        // The parent takes the final position and this transform is reset onto it, leaving no
        // offset between them.
        transform.parent.position = ragdollPosition;
        transform.position = transform.parent.position;
    }

    private void AlignRotationToHips()
    {
        Vector3 originalHipsPosition = hipsBone.position;
        Quaternion originalHipsRotation = hipsBone.rotation;
        
        // Facing is the hips' up axis flattened to horizontal. For example, hips up of (0, 0.6,
        // 0.8) gives (0, -0.6, -0.8), then (0, 0, -0.8) once flattened and (0, 0, -1) once
        // normalized. Negating that gives a facing of +z.
        Vector3 desiredDirection = hipsBone.up * -1;
        desiredDirection.y = 0;
        desiredDirection.Normalize();

        Quaternion fromToRotation = Quaternion.LookRotation(desiredDirection * -1, Vector3.up);
        transform.rotation = fromToRotation;

        hipsBone.position = originalHipsPosition;
        hipsBone.rotation = originalHipsRotation;
    }
    
    #endregion
}
