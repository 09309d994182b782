/*
 * Runs a server-side state machine for a networked enemy. TransitionToState stops the running
 * state coroutine, writes the synced CurrentState, refreshes the animator and starts the next
 * state's coroutine. Patrol and Investigate poll the FOV target every frame and switch to
 * CollectKey or Chase. Chase switches to Attack within 2 units, and Attack, CollectKey, StandUp
 * and Idle fall back to Patrol when they finish. Ragdoll and StandUp are entered only through
 * commands, and noise arrives through HandleNoiseDetected. Clients mirror animation flags and
 * one-shot sounds through ClientRpc calls, which the host skips because it has already run them.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using FMODUnity;

public class EnemyAI : NetworkBehaviour
{
    /// <summary>
    /// Ragdoll is the only state without a coroutine of its own.
    /// </summary>
    public enum EnemyState
    {
        Idle,
        Patrol,
        Chase,
        CollectKey,
        Investigate,
        Attack,
        Ragdoll,
        StandUp
    }

    [Header("Movement Settings")]
    [SerializeField] private float patrolSpeed;
    [SerializeField] private float chaseSpeed;
    [SerializeField] private float idleWaitTime;
    [SerializeField] private LayerMask destinationLayerMask;
    [SerializeField] private float destinationSearchRadius = 10f;

    [Header("Animation States")]
    [SerializeField] private List<EnemyState> isWalkingStates;
    [SerializeField] private List<EnemyState> isAttackingStates;
    [SerializeField] private List<EnemyState> isStandingUpStates;

    private NavMeshAgent _agent;
    private Animator _anim;
    private EnemyRagdoll _enemyRagdoll;
    private EnemyFOV _enemyFOV;
    private EnemyAttack _enemyAttack;
    private EnemyKeyHolder _enemyKeyHolder;
    private EnemyNoiseListener _noiseListener;
    private EnemyAnimationEvents _enemyAnimationEvents;
    /// <summary>
    /// Kept separately from the target so Attack can keep steering toward the last seen spot after
    /// the target goes null.
    /// </summary>
    private Vector3 _lastKnownTargetPosition;
    /// <summary>
    /// Written by CheckForTarget from the FOV and read by the Chase, CollectKey and Attack
    /// coroutines.
    /// </summary>
    private Transform _currentTarget;
    /// <summary>
    /// Lets the next transition stop the state that is running now.
    /// </summary>
    private Coroutine _stateCoroutine;
    /// <summary>
    /// Clients run OnStateChanged through the hook when the new value arrives; the server calls it
    /// directly in TransitionToState.
    /// </summary>
    [SyncVar(hook = nameof(OnStateChanged))]
    public EnemyState CurrentState;

    private void Awake()
    {
        _agent = GetComponent<NavMeshAgent>();
        _anim = GetComponentInChildren<Animator>();
        _enemyRagdoll = GetComponent<EnemyRagdoll>();
        _enemyFOV = GetComponent<EnemyFOV>();
        _enemyAttack = GetComponent<EnemyAttack>();
        _enemyKeyHolder = GetComponent<EnemyKeyHolder>();
        _noiseListener = GetComponent<EnemyNoiseListener>();
        _enemyAnimationEvents = GetComponentInChildren<EnemyAnimationEvents>();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        TransitionToState(EnemyState.Patrol);
    }

    [Server]
    private void TransitionToState(EnemyState newState)
    {
        // CurrentState starts at Idle, the first enum member, so OnStartServer's Patrol request
        // passes this check. A repeated request for the current state does nothing, so a new noise
        // during Investigate does not retarget the agent.
        if (CurrentState == newState) return;

        //Cleanup previous state
        if (_stateCoroutine != null)
        {
            // Transitions are usually requested from inside the running coroutine, so it halts at
            // its next yield, and each state loop also rechecks CurrentState.
            StopCoroutine(_stateCoroutine);
        }

        // Update networked state
        CurrentState = newState;
        // Local host callback
        OnStateChanged(CurrentState, newState);

        switch (newState)
        {
            case EnemyState.Idle:
                _stateCoroutine = StartCoroutine(IdleState());
                break;
            case EnemyState.Patrol:
                _stateCoroutine = StartCoroutine(PatrolState());
                break;
            case EnemyState.Chase:
                _stateCoroutine = StartCoroutine(ChaseState());
                break;
            case EnemyState.CollectKey:
                _stateCoroutine = StartCoroutine(CollectKeyState());
                break;
            case EnemyState.Investigate:
                _stateCoroutine = StartCoroutine(InvestigateState());
                break;
            case EnemyState.Attack:
                _stateCoroutine = StartCoroutine(AttackState());
                break;
            case EnemyState.Ragdoll:
                // Ragdoll runs synchronously and starts no coroutine, so _stateCoroutine still
                // holds the stopped handle of the previous state.
                RagdollState();
                break;
            case EnemyState.StandUp:
                _stateCoroutine = StartCoroutine(StandUpState());
                break;
        }
    }

    private void OnStateChanged(EnemyState oldState, EnemyState newState)
    {
        UpdateAnimations(newState);

        //Server
        if (isServer)
            RpcUpdateVisualState(newState);
    }

    [ClientRpc]
    private void RpcUpdateVisualState(EnemyState state)
    {
        // Only run for clients (host will skip to avoid double update)
        if (isServer) return;
        // Clients can get both this RPC and the SyncVar hook for the same change; setting the same
        // flags twice gives the same result.
        UpdateAnimations(state);
    }

    private void UpdateAnimations(EnemyState state)
    {
        // Animator Controller - Set which states have which animations (booleans)
        _anim.SetBool("isWalking", isWalkingStates.Contains(state));
        _anim.SetBool("isAttacking", isAttackingStates.Contains(state));
        _anim.SetBool("isStandingUp", isStandingUpStates.Contains(state));

        //Making sure that "isAttacking" doesn't affect the whole body, but only affects the attack layer
        _anim.SetLayerWeight(1, state == EnemyState.Attack ? 1 : 0);
    }

    [Server]
    private IEnumerator IdleState()
    {
        // Setting the destination to its own position halts the agent.
        _agent.SetDestination(transform.position);
        ChangeSpeed(patrolSpeed);

        yield return new WaitForSeconds(idleWaitTime);

        //Idle can get interrupted by things like CollectKey and joining the game
        if (CurrentState == EnemyState.Idle)
            TransitionToState(EnemyState.Patrol);
    }

    [Server]
    private IEnumerator PatrolState()
    {
        // Clearing the path here means the first loop pass sees a remaining distance under 0.5 and
        // picks a fresh destination.
        _agent.SetDestination(transform.position);
        ChangeSpeed(patrolSpeed);

        while (CurrentState == EnemyState.Patrol)
        {
            // If FindNewDestination finds no colliders, the agent keeps its current path and the
            // check runs again next frame.
            if (!_agent.hasPath || _agent.remainingDistance < 0.5f)
                FindNewDestination();

            CheckForTarget();
            yield return null;
        }
    }

    [Server]
    private IEnumerator ChaseState()
    {
        ChangeSpeed(chaseSpeed);

        PlayGlobalSoundThroughAudioManager(FMODEvents.Instance.enemyChaseStarted, transform.position);

        while (CurrentState == EnemyState.Chase)
        {
            // Chase never asks the FOV again; it follows the same transform until that transform
            // is null, which includes a destroyed object.
            if (_currentTarget == null)
            {
                TransitionToState(EnemyState.Patrol);
                yield break;
            }

            _lastKnownTargetPosition = _currentTarget.position;
            _agent.SetDestination(_lastKnownTargetPosition);

            // For example, a target 1.5 units away starts Attack, while one 2.5 units away keeps
            // the chase going.
            if (Vector3.Distance(transform.position, _lastKnownTargetPosition) < 2.0f)
                TransitionToState(EnemyState.Attack);

            yield return null;
        }
    }

    [Server]
    private IEnumerator CollectKeyState()
    {
        ChangeSpeed(chaseSpeed);
        while (CurrentState == EnemyState.CollectKey)
        {
            if (_currentTarget == null)
            {
                TransitionToState(EnemyState.Patrol);
                yield break;
            }

            _lastKnownTargetPosition = _currentTarget.position;
            _agent.SetDestination(_lastKnownTargetPosition);

            // Within 1 unit the key is picked up and the target cleared, and after a 0.5 s pause
            // the enemy returns to Patrol.
            if (Vector3.Distance(transform.position, _lastKnownTargetPosition) < 1f)
            {
                _enemyKeyHolder.PickupKeyFromWorld(_currentTarget.gameObject);
                _currentTarget = null;

                yield return new WaitForSeconds(.5f);

                TransitionToState(EnemyState.Patrol);
            }

            yield return null;
        }
    }

    [Server]
    private IEnumerator InvestigateState()
    {
        ChangeSpeed(chaseSpeed);

        PlayGlobalSoundThroughAudioManager(FMODEvents.Instance.enemyNoiseHeard, transform.position);

        _agent.SetDestination(_noiseListener.lastHeardPosition);
        while (CurrentState == EnemyState.Investigate)
        {
            // While the path is still pending, remainingDistance does not describe the new path
            // yet, so arrival is tested only after the path is computed.
            if (!_agent.pathPending && _agent.remainingDistance < 0.5f)
                TransitionToState(EnemyState.Patrol);
            CheckForTarget();
            yield return null;
        }
    }

    [Server]
    private IEnumerator AttackState()
    {
        // The swing restarts from time 0 on layer 1, and the clip length decides how long Attack
        // lasts.
        _anim.Play("enemySwingMelee", 1, 0);
        float attackDuration = _enemyAnimationEvents.GetAnimationClipLength("enemySwingMelee");
        float timer = 0f;

        while (timer < attackDuration)
        {
            if(_currentTarget != null)
                _lastKnownTargetPosition = _currentTarget.position;

            _agent.SetDestination(_lastKnownTargetPosition);
            // The frame time is added on each frame, so the wait follows scaled game time.
            timer += Time.deltaTime;
            yield return null;
        }

        TransitionToState(EnemyState.Patrol);
    }

    [Server]
    private void RagdollState()
    {
        // The agent and animator are turned off so they stop driving the body while the ragdoll
        // physics are active.
        _agent.enabled = false;
        _anim.enabled = false;
        _enemyRagdoll.ServerEnableRagdoll();
    }

    [Server]
    private IEnumerator StandUpState()
    {
        _agent.enabled = true;
        _anim.enabled = true;
        _enemyRagdoll.ServerDisableRagdoll();

        // Unlike the attack swing, the stand-up clip plays on base layer 0 from its start.
        _anim.Play("enemyStandUpB",  0, 0);


        float standUpDuration = _enemyAnimationEvents.GetAnimationClipLength("enemyStandUpB");

        yield return new WaitForSeconds(standUpDuration);

        TransitionToState(EnemyState.Patrol);
    }

    [Server]
    private void FindNewDestination()
    {
        // The next waypoint is a random collider on the mask within the radius, so patrol routes
        // are built from nearby marker objects.
        Collider[] colliders = Physics.OverlapSphere(transform.position, destinationSearchRadius, destinationLayerMask);

        if (colliders.Length == 0) return;

        Transform randomTarget = colliders[Random.Range(0, colliders.Length)].transform;
        _agent.SetDestination(randomTarget.position);
    }

    [Server]
    private void CheckForTarget()
    {
        // This overwrites the target each call, setting it to null when the FOV sees nothing.
        _currentTarget = _enemyFOV.closestTarget;

        if (_currentTarget == null) return;

        // Keys take priority over players. A dead or ragdolled player changes no state but stays
        // stored as _currentTarget.
        if (IsTargetKey(_currentTarget))
        {
            TransitionToState(EnemyState.CollectKey);
        }
        else if (!IsTargetDeadOrRagdoll(_currentTarget)) //Don't chase dead or ragdolled players
        {
            TransitionToState(EnemyState.Chase);
        }
    }

    [Server]
    private bool IsTargetKey(Transform target)
    {
        // The Unity object converts to bool, so a missing Key component gives false.
        return target.GetComponent<Key>();
    }

    [Server]
    private bool IsTargetDeadOrRagdoll(Transform target)
    {
        PlayerController playerController = target.GetComponentInParent<PlayerController>();

        // A target without a PlayerController in its parents returns false and is therefore
        // chased.
        return playerController && (playerController.CurrentActionState == PlayerController.ActionState.Ragdoll
                                    || playerController.GetComponent<PlayerHealth>().isDead);
    }

    [Server]
    private void ChangeSpeed(float newSpeed)
    {
        _agent.speed = newSpeed;
    }

    #region Audio
    [Server]
    private void PlayGlobalSoundThroughAudioManager(EventReference soundEvent, Vector3 position)
    {
        AudioManager.Instance.PlayOneShot(soundEvent, position);
        // Only the event GUID is sent over the network, and clients resolve the sound from it.
        RpcPlayGlobalSoundThroughAudioManager(soundEvent.Guid, position);
    }

    [ClientRpc]
    private void RpcPlayGlobalSoundThroughAudioManager(FMOD.GUID soundGuid, Vector3 position)
    {
        if (isServer) return;

        AudioManager.Instance.PlayOneShot(soundGuid, position);
    }
    #endregion

    private void OnDrawGizmos()
    {
        //Draw destinationSearch Sphere
        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(transform.position, destinationSearchRadius);
    }

    [Server]
    public void HandleNoiseDetected(Vector3 noisePosition)
    {
        // Noise is ignored while down, standing up, idle, chasing or attacking, but it can
        // interrupt Patrol or CollectKey.
        if (CurrentState == EnemyState.Ragdoll || CurrentState == EnemyState.StandUp || CurrentState == EnemyState.Idle)
            return; 

        if (CurrentState == EnemyState.Chase || CurrentState == EnemyState.Attack)
            return;

        TransitionToState(EnemyState.Investigate);
    }

    /// <summary>
    /// With requiresAuthority false, any client may request this, and it runs on the server.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdTriggerRagdoll()
    {
        TransitionToState(EnemyState.Ragdoll);
    }

    [Command(requiresAuthority = false)]
    public void CmdTriggerStandup()
    {
        TransitionToState(EnemyState.StandUp);
    }
}
