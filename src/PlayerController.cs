/*
 * Drives a networked player character: the owning client reads keyboard and mouse input each
 * frame, pushes a Rigidbody with forces in FixedUpdate and turns the model toward movement, or
 * toward the mouse while aiming. Behaviour is split into three coroutine state machines for
 * posture, movement mode and action, each with a Transition method that stops the running
 * coroutine and starts the one for the new state. The coroutines poll the input flags set in
 * GetPlayerInput and switch states themselves, while ragdoll and stand-up are entered from outside
 * through TriggerRagdoll and TriggerStandUp. Speed, collider shape, animator parameters and
 * canMove are shared state written by several coroutines, so the state entered last decides them.
 */
using System.Collections;
using Cinemachine;
using FMODUnity;
using Mirror;
using UnityEngine;

public class PlayerController : NetworkBehaviour
{
    [Header("Player Movement Settings")]
    [SerializeField] private float walkSpeed;
    [SerializeField] private float aimSpeed;
    [SerializeField] private float crouchSpeed;
    [SerializeField] private float animationRotationOffset;
    /// <summary>
    /// Multiplied by Time.deltaTime to form the Slerp factor, not an angle per second.
    /// </summary>
    [SerializeField] private float rotationSpeed = 0.005f; // For improving rotation towards desired direction.
    
    [Header("Collider Settings")]
    [SerializeField] private float crouchColliderHeight = 0.3f;
    [SerializeField] private float crouchColliderCenterY = 1.75f;
    [SerializeField] private float standingColliderHeight = 2.7f;
    [SerializeField] private float standingColliderCenterY = 1.32f;

    [Header("References")]
    [SerializeField] private Transform orientation;
    [SerializeField] private Transform player;
    [SerializeField] private Transform playerModel;

    /// <summary>
    /// Cleared by the ragdoll state and set again when the action state returns to Idle; while
    /// false, movement axes read as zero and the model is not turned.
    /// </summary>
    public bool canMove;


    // MOVEMENT AND SPEED RELATED VARIABLES
    private float _horizontalInput;
    private float _verticalInput;
    private Vector3 _moveDirection;
    
    private Animator _anim;
    private Rigidbody _rb;
    private CapsuleCollider _capsuleCollider;
    private Camera _cam;
    
    private PlayerRagdoll _playerRagdoll;
    private PlayerAnimationEvents _playerAnimationEvents;
    
    private float _currentSpeed;
    private Quaternion _defaultRotation;
    private Quaternion _animationRotationOffset;
    
    [SerializeField] private bool _isCrouching;
    [SerializeField] private bool _isAiming;
    
    /// <summary>
    /// Horizontal speed as a fraction of _currentSpeed in the 0..1 range, fed to the MoveSpeed
    /// animator parameter.
    /// </summary>
    private float _normalizedMoveSpeed;
    
    /// <summary>
    /// Rough time in seconds for the strafe blend values to catch up with input; see HandleAiming.
    /// </summary>
    private float _strafeSmoothTime = 0.1f;
    private float _currentStrafeX;
    private float _currentStrafeZ;

    /// <summary>
    /// Handles of the running state coroutines, kept so a transition can stop the previous one
    /// before starting the next.
    /// </summary>
    private Coroutine _postureStateCoroutine;
    private Coroutine _moveStateCoroutine;
    private Coroutine _actionStateCoroutine;
    
    public PostureState CurrentPostureState;
    public MoveState CurrentMoveState;
    public ActionState CurrentActionState;
    
    private void Awake()
    {
        _anim = GetComponentInChildren<Animator>();
        _rb = GetComponentInChildren<Rigidbody>();
        _capsuleCollider = GetComponent<CapsuleCollider>();
        _cam = FindFirstObjectByType<Camera>();
        
        _playerRagdoll = GetComponentInChildren<PlayerRagdoll>();
        _playerAnimationEvents = GetComponentInChildren<PlayerAnimationEvents>();
        
        // Starting every machine at None keeps the first transitions in OnStartClient from being
        // rejected as already current.
        CurrentPostureState = PostureState.None;
        CurrentMoveState = MoveState.None;
        CurrentActionState = ActionState.None;
    }

    private void Start()
    {
        _defaultRotation = playerModel.localRotation;
        _animationRotationOffset = Quaternion.Euler(0, animationRotationOffset, 0); // Model rotation offset for keeping them facing same direction as camera. Cus, animations.
        _playerRagdoll.CmdEnableRagdoll();
        
    }

    private void Update()
    {
        // Input, rotation and movement run only on the owning client's instance, so remote copies
        // never read this machine's keyboard or mouse.
        if (!isLocalPlayer)
        {
            return;
        }

        GetPlayerInput();
        
        if(canMove) RotatePlayer();
        
        
    }

    private void FixedUpdate()
    {
        if (!isLocalPlayer)
        {
            return;
        }
           
        MovePlayer();
        SpeedControl();
        
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        Debug.Log("Starting Server For Player!");
        
        
        // OnStartClient runs on every client's copy of every player, so these coroutines also run
        // for remote players, where the input flags keep their starting values because
        // GetPlayerInput runs only for the local player.
        TransitionToPostureState(PostureState.Standing);
        TransitionToMoveState(MoveState.Free); 
        TransitionToActionState(ActionState.Idle);
    }
    

    #region States

    private void TransitionToPostureState(PostureState newState)//This function is for switching between the different posture states, where it also handles it with its specific states
    {
        // Requesting the current state does nothing, so a repeated request never reruns the entry
        // logic of the running state.
        if (CurrentPostureState == newState)
        {
            return;
        }
        
        if (_postureStateCoroutine != null)
        {
            StopCoroutine(_postureStateCoroutine);
        }

        // The field is set before StartCoroutine because the new coroutine runs up to its first
        // yield at once, and its while loop would exit immediately if the field still held the old
        // state; it also makes the old coroutine's loop condition false.
        CurrentPostureState = newState;

        // None has no case: the old coroutine is stopped and nothing replaces it, which is how
        // RagdollState suspends posture handling.
        switch (newState)
        {
            case PostureState.Standing:
                _postureStateCoroutine = StartCoroutine(StandingState());
                break;
            
            case PostureState.Crouching:
                _postureStateCoroutine = StartCoroutine(CrouchingState());
                break;
        }
    }

    private void TransitionToMoveState(MoveState newState)//Same as transitioning between the different posture states, but for the movement states instead.
    {
        if (CurrentMoveState == newState)
        {
            return;
        }

        if (_moveStateCoroutine != null)
        {
            StopCoroutine(_moveStateCoroutine);
        }

        CurrentMoveState = newState;

        switch (newState)
        {
            case MoveState.Free:
                _moveStateCoroutine = StartCoroutine(FreeState());
                break;
                
            case MoveState.Aiming:
                _moveStateCoroutine = StartCoroutine(AimingState());
                break;
        }
    }

    private void TransitionToActionState(ActionState newState)//Same as transitioning between the different posture states, but for the action states instead.
    {
        if (CurrentActionState == newState)
        {
            return;
        }

        if (_actionStateCoroutine != null)
        {
            StopCoroutine(_actionStateCoroutine);
        }

        CurrentActionState = newState;

        // Throw, Kick and StandUp return to Idle by themselves after their clip length; Ragdoll
        // lasts until TriggerStandUp.
        switch (newState)
        {
            case ActionState.Idle:
                _actionStateCoroutine = StartCoroutine(ActionIdleState());
                break;

            case ActionState.Throw:
                _actionStateCoroutine = StartCoroutine(ThrowState());
                break;
                
            case ActionState.Kick:
                _actionStateCoroutine = StartCoroutine(KickState());
                break;
                
            case ActionState.Ragdoll:
                _actionStateCoroutine = StartCoroutine(RagdollState());
                break;
            
            case ActionState.StandUp:
                _actionStateCoroutine = StartCoroutine(StandUpState());
                break;

        }
    }



    private IEnumerator StandingState()
    {
        //ENTER
        _anim.SetBool("isCrouching", false);
        _currentSpeed = walkSpeed;
        _capsuleCollider.height = standingColliderHeight;
        _capsuleCollider.center = new Vector3(_capsuleCollider.center.x, standingColliderCenterY, _capsuleCollider.center.z);
        
        //UPDATE
        while (CurrentPostureState == PostureState.Standing)
        {
            if (_isCrouching)
            {
                TransitionToPostureState(PostureState.Crouching);
            }
            
            yield return null;
        }
    }

    private IEnumerator CrouchingState()
    {
        //ENTER
        _anim.SetBool("isCrouching", true);
        _currentSpeed = crouchSpeed;
        float deltaColliderHeight = standingColliderHeight - crouchColliderHeight; // Find the difference to make sure the collider is not floating.
        _capsuleCollider.height = crouchColliderHeight;
        // The center drops by half the height difference so the capsule's bottom stays put. With
        // the defaults: delta = 2.7 - 0.3 = 2.4, center = 1.32 - 1.2 = 0.12, bottom = 0.12 - 0.15
        // = -0.03, the same as the standing bottom 1.32 - 1.35 = -0.03.
        _capsuleCollider.center = new Vector3(_capsuleCollider.center.x, standingColliderCenterY - (deltaColliderHeight * 0.5f), _capsuleCollider.center.z);
        
        //UPDATE
        while (CurrentPostureState == PostureState.Crouching)
        {
            if (!_isCrouching)
            {
                TransitionToPostureState(PostureState.Standing);
            }
            
            yield return null;
        }
    }


    private IEnumerator FreeState()
    {
        //ENTER
        _anim.SetBool("isAiming", false);
        
        //UPDATE
        while (CurrentMoveState == MoveState.Free)
        {
            if (_isAiming)
            {
                TransitionToMoveState(MoveState.Aiming);
            }
            
            yield return null;
        }
    }
    
    private IEnumerator AimingState()
    {
        //ENTER
        _anim.SetBool("isAiming", true);

        //UPDATE
        while (CurrentMoveState == MoveState.Aiming)
        {
            // Coroutines resume after Update, so the rotation set here overrides the one
            // RotatePlayer set earlier in the same frame.
            HandleAiming();
            
            if (!_isAiming)
            {
                TransitionToMoveState(MoveState.Free);
            }
            
            yield return null;
        }
    }


    private IEnumerator ActionIdleState()
    {
        canMove = true;
        // Restores a speed zeroed by KickState, since when posture is already Standing the
        // transition below does nothing and would not reset it.
        _currentSpeed = CurrentPostureState == PostureState.Standing ? walkSpeed : crouchSpeed;
        // After a ragdoll, where posture and movement were None, these calls restart their
        // coroutines and restore the standing collider.
        TransitionToPostureState(PostureState.Standing); 
        TransitionToMoveState(MoveState.Free);

        // Layers 1 and 2 are the ones ThrowState, KickState and StandUpState raise to full weight;
        // zeroing them lets the base layer show again.
        _anim.SetLayerWeight(1, 0);
        _anim.SetLayerWeight(2, 0);
        
        _anim.SetBool("isThrowing", false);
        _anim.SetBool("isKicking", false);
        _anim.SetBool("isStandingUp", false);

        while (CurrentActionState == ActionState.Idle)
        {
            if (CurrentMoveState == MoveState.Aiming)
            {
                if (Input.GetKeyDown(KeyCode.Mouse0))
                {
                    TransitionToActionState(ActionState.Throw);
                }

                if (Input.GetKeyDown(KeyCode.Space))
                {
                    TransitionToActionState(ActionState.Kick);
                }
            }

            yield return null;
        }
        
    }

    private IEnumerator ThrowState()
    {
        _anim.SetLayerWeight(1, 1);
        
        _anim.SetBool("isThrowing", true);
        // If the clip is not found the length is 0 and the throw ends after about one frame.
        float throwAnimationDuration = _playerAnimationEvents.GetAnimationClipLength("StandingThrow");
        yield return new WaitForSeconds(throwAnimationDuration);

        TransitionToActionState(ActionState.Idle);
    }
    
    private IEnumerator KickState()
    {
        // With speed 0, MovePlayer adds no force and SpeedControl zeroes any horizontal velocity,
        // so the player stops for the kick.
        _currentSpeed = 0;
        _anim.SetLayerWeight(2, 1);
        
        _anim.SetBool("isKicking", true);
        float kickAnimationDuration = _playerAnimationEvents.GetAnimationClipLength("playerKicking");
        yield return new WaitForSeconds(kickAnimationDuration);
        
        TransitionToActionState(ActionState.Idle);
    }
    
    
    private IEnumerator RagdollState()
    {
        _currentSpeed = 0;
        canMove = false;
        // Moving posture and movement to None stops their coroutines, so crouch and aim input are
        // not acted on while ragdolled.
        TransitionToPostureState(PostureState.None);
        TransitionToMoveState(MoveState.None);
        
        _anim.SetLayerWeight(1, 0);
        _anim.SetBool("isKicking", false);
        _anim.SetBool("isThrowing", false);
        // Disabling the Animator stops it writing to the model's transforms until StandUpState
        // enables it again.
        _anim.enabled = false;
        
        // The loop only keeps the coroutine alive; leaving ragdoll goes through TriggerStandUp.
        while (CurrentActionState == ActionState.Ragdoll)
        {
            yield return null;
        }
        
    }
    

    private IEnumerator StandUpState()
    {
        _anim.SetBool("isStandingUp", true);
        _anim.SetLayerWeight(2, 1);
        _playerRagdoll.CmdDisableRagdoll();
        _anim.enabled = true;
        // Plays the stand-up clip on layer 2 from normalized time 0, so it always starts from the
        // beginning.
        _anim.Play("playerStandUp", 2, 0);

        float standUpAnimationDuration = _playerAnimationEvents.GetAnimationClipLength("playerStandUp");
        yield return new WaitForSeconds(standUpAnimationDuration);
        
        // Idle then clears isStandingUp and the layer 2 weight and sets canMove back to true.
        TransitionToActionState(ActionState.Idle);
    }

    #endregion

    private void GetPlayerInput()
    {
        if (canMove)
        {
            _horizontalInput = Input.GetAxisRaw("Horizontal");
            _verticalInput = Input.GetAxisRaw("Vertical");

            _isCrouching = Input.GetKey(KeyCode.LeftShift);
            _isAiming = Input.GetKey(KeyCode.Mouse1);
        }
        else
        {
            // Only the axes are cleared when movement is blocked; the crouch and aim flags keep
            // their last values.
            _horizontalInput = 0;
            _verticalInput = 0;
        }
    }

    private void MovePlayer()
    {
        _moveDirection = orientation.forward * _verticalInput + orientation.right * _horizontalInput;
        // The direction is normalized so diagonal input pushes no harder than straight input; zero
        // input gives a zero vector and no force.
        _rb.AddForce(_moveDirection.normalized * (_currentSpeed * 10f), ForceMode.Force);

        Vector3 planedSpeed = new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z);
        // Example: at _currentSpeed 4 and horizontal speed 2 the value is 0.5; a speed of 0 yields
        // 0 instead of dividing by zero.
        _normalizedMoveSpeed = _currentSpeed > 0 ? Mathf.Clamp01(planedSpeed.magnitude / _currentSpeed) : 0;
        
        _anim.SetFloat("MoveSpeed", _normalizedMoveSpeed);
    }

    private void SpeedControl()
    {
        Vector3 planedMoveSpeed = new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z);
        
        // Only horizontal speed is capped and Y is kept. Example: velocity (3, -2, 4) has
        // horizontal magnitude 5; with _currentSpeed 2.5 it becomes (1.5, -2, 2).
        if (planedMoveSpeed.magnitude > _currentSpeed)
        {
            Vector3 limitedSpeed = planedMoveSpeed.normalized * _currentSpeed;
            _rb.linearVelocity = new Vector3(limitedSpeed.x, _rb.linearVelocity.y, limitedSpeed.z);
        }
    }

    private void RotatePlayer()
    {
        // Set orientation rotation to face the same way as the camera
        Vector3 directionToLook = player.position - new Vector3(transform.position.x, player.position.y, transform.position.z);

        // The direction is the horizontal vector from this object to the player transform; the
        // check avoids normalizing a zero vector when both share X and Z.
        if (directionToLook != Vector3.zero)
        {
            orientation.forward = directionToLook.normalized;    
        }
        
        // This raycast only draws a debug line in the Scene view when something lies within 100
        // units; its hit is not used otherwise.
        if (Physics.Raycast(orientation.position, orientation.TransformDirection(Vector3.forward), out RaycastHit hit, 100f))
        {
            Debug.DrawRay(orientation.position, orientation.TransformDirection(Vector3.forward) * hit.distance, Color.green);
        }
        Vector3 moveInput = orientation.forward * _verticalInput + orientation.right * _horizontalInput;
        
        
        // With no input the model keeps its rotation, so it stays facing the last movement
        // direction.
        if (moveInput != Vector3.zero)
        {
            Quaternion moveDirection = Quaternion.LookRotation(moveInput);
            moveDirection *= Quaternion.Euler(0, animationRotationOffset, 0); // Rotation offset so playerModel faces forward.
            playerModel.rotation = Quaternion.Slerp(playerModel.rotation, moveDirection, Time.deltaTime * rotationSpeed); // Rotate player model slowly towards orientation and directionalInput.
        }
    }

    private void HandleAiming()
    {
        if (!_isAiming) return;

        // Rotate towards camera based on mouse movement
        Plane playerPlane = new Plane(Vector3.up, player.position);
        Ray camRay = _cam.ScreenPointToRay(Input.mousePosition);

        // The mouse ray is intersected with a horizontal plane at the player's height; if the ray
        // misses the plane, the model keeps its rotation.
        if (playerPlane.Raycast(camRay, out float distanceToPlane))
        {
            Vector3 targetPoint = camRay.GetPoint(distanceToPlane);
            
            Vector3 directionToLook = targetPoint - player.position;
            directionToLook.y = 0; // Keep it looking forward horizontally

            if (directionToLook != Vector3.zero)
            {
                playerModel.rotation = Quaternion.LookRotation(directionToLook);
            }
        }

        Vector3 moveInput = orientation.forward * _verticalInput + orientation.right * _horizontalInput;
        // Expressing movement in the model's local space turns it into strafe values: X is
        // sideways and Z forward relative to where the model faces.
        Vector3 localMoveDirection = playerModel.InverseTransformDirection(moveInput);

        float deadzone = 0.1f;
        
        if (Mathf.Abs(localMoveDirection.x) < deadzone) localMoveDirection.x = 0;
        if (Mathf.Abs(localMoveDirection.z) < deadzone) localMoveDirection.z = 0;

        // Diagonal input such as local (1, 0, 1) has magnitude about 1.41 and becomes about (0.71,
        // 0, 0.71).
        if (localMoveDirection.magnitude > 1f)
        {
            localMoveDirection.Normalize();
        }
        
        // The Lerp factor is deltaTime / 0.1, so at 60 frames per second each frame closes about
        // 17% of the gap; Lerp clamps the factor, so a frame of 0.1 seconds or longer jumps
        // straight to the target.
        _currentStrafeX = Mathf.Lerp(_currentStrafeX, localMoveDirection.x, Time.deltaTime / _strafeSmoothTime);
        _currentStrafeZ = Mathf.Lerp(_currentStrafeZ, localMoveDirection.z, Time.deltaTime / _strafeSmoothTime);

        _anim.SetFloat("StrafeX", _currentStrafeX);
        _anim.SetFloat("StrafeZ", _currentStrafeZ);
    }

    private void FreezePlayer()
    {
        _currentSpeed = 0;
    }
    
    public void TriggerRagdoll()
    {
        // Calls while already ragdolled are ignored by the transition's equality check.
        TransitionToActionState(ActionState.Ragdoll);
    }

    public void TriggerStandUp()
    {
        TransitionToActionState(ActionState.StandUp);
    }

    #region State Types

    /// <summary>
    /// None means no coroutine runs for that machine: the value before OnStartClient and, for
    /// posture and movement, during ragdoll.
    /// </summary>
    public enum PostureState
    {
        None,
        Standing,
        Crouching,
    }

    public enum MoveState
    {
        None,
        Free,
        Aiming,
    }

    public enum ActionState
    {
        None,
        Idle,
        Throw,
        Kick,
        Ragdoll,
        StandUp,
    }
    #endregion
}
