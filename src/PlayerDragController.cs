/*
 * Lets the local player tether nearby draggable objects and pull them along. Key presses on the
 * owning client become server commands. The server edits its dragged list and sends the whole list
 * to every client by RPC, which replaces each client's list and turns the line on or off. Every
 * instance then reads that shared list in FixedUpdate to pull objects and in Update to draw the
 * tether lines. The closest target is read each frame from the sibling PlayerInteraction.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class PlayerDragController : NetworkBehaviour
{
    [Header("Drag Settings")]
    [SerializeField] private float _dragForce = 50f;
    [SerializeField] private float _maxDistance = 5f;

    [SerializeField] private LineRenderer lineRenderer;

    private PlayerInteraction _playerInteraction;
    private PlayerController _playerController;
    private Rigidbody _playerRb;
    private SpringJoint _springJoint;

    private Transform _closestTarget;

    /// <summary>
    /// Replaced wholesale by RpcUpdateDraggedObjects on clients. Entries can become null when an
    /// object is destroyed, so ApplyDragForces skips them and UpdateLineVisual collapses them to
    /// the start point.
    /// </summary>
    private List<GameObject> _currentDraggedObjects = new();
    private List<Vector3> _linePositions = new();

    private void Awake()
    {
        _playerInteraction = GetComponent<PlayerInteraction>();
        _playerController = GetComponentInParent<PlayerController>();

        _playerRb = GetComponentInParent<Rigidbody>();
        
        lineRenderer.enabled = false;
    }

    private void Update()
    { 
        _closestTarget = _playerInteraction.closestTarget;
        
        HandleInput();
        
        UpdateLineVisual();
    }

    private void FixedUpdate()
    {
        if (_currentDraggedObjects.Count > 0)
        {
            ApplyDragForces();
        }
    }

    private void HandleInput()
    {
        // Only the owning client reads keys; the commands below run on the server.
        if (!isLocalPlayer) return;

        // Check if the player is idle to execute actions
        if (_playerController.CurrentActionState != PlayerController.ActionState.Idle) return;

        // G detaches every tether at once, and it is checked before the target test, so it works
        // with nothing in view.
        if (_currentDraggedObjects.Count > 0 && Input.GetKeyDown(KeyCode.G))
        {
            CmdDetachAllObjects();
        }

        if (_closestTarget == null) return;

        DraggableItem draggableItem = _closestTarget.GetComponent<DraggableItem>();

        if (draggableItem != null && Input.GetKeyDown(KeyCode.F))
        {
            CmdAttachObject(draggableItem.gameObject);
        }
    }

    private void ApplyDragForces()
    {
        foreach (GameObject draggableGameObject in _currentDraggedObjects)
        {
            if (draggableGameObject == null)
            {
                continue;
            }

            Rigidbody draggableRigidbody = draggableGameObject.GetComponent<Rigidbody>();

            Vector3 direction = transform.position - draggableGameObject.transform.position;
            float distance = direction.magnitude;

            // Force applies only past 80% of _maxDistance and ramps linearly to full strength over
            // the last 20%. With 5 and 50, a distance of 4.5 gives a factor of (4.5 - 4) / 1 =
            // 0.5, so 25 pulls toward the player; beyond 5 the factor clamps to 1 and gives 50.
            // Inside 4 units nothing pulls.
            if (distance > _maxDistance * 0.8f)
            {
                float maxFactor = Mathf.Clamp01((distance - _maxDistance * 0.8f) / (_maxDistance * 0.2f));
                draggableRigidbody.AddForce(direction.normalized * _dragForce * maxFactor);
            }
        }
    }

    private void UpdateLineVisual()
    {
        if (_currentDraggedObjects.Count == 0)
        {
            return;
        }
        
        int pointsPerObject = 2;
        // Draws all tethers with one LineRenderer as a star: start, object, start, object, start.
        // Two objects give 5 points.
        int positionCount = 1 + _currentDraggedObjects.Count * pointsPerObject;
        Vector3[] positions = new Vector3[positionCount];

        // Set the common start position
        positions[0] = transform.position + Vector3.up * 1.5f;

        for (int i = 0; i < _currentDraggedObjects.Count; i++)
        {
            // Calculate index for each object's end position
            int currentIndex = 1 + i * pointsPerObject;
            positions[currentIndex] = _currentDraggedObjects[i] != null ? _currentDraggedObjects[i].transform.position : positions[0];
            // Return to the start position before the next object
            positions[currentIndex + 1] = positions[0];
        }
        
        lineRenderer.positionCount = positionCount;
        lineRenderer.SetPositions(positions);
    }

    [Command(requiresAuthority = false)]
    private void CmdAttachObject(GameObject draggableGameObject)
    {
        // Repeated attach requests are ignored, so each object appears once.
        if (_currentDraggedObjects.Contains(draggableGameObject)) return;
        _currentDraggedObjects.Add(draggableGameObject);
        RpcUpdateDraggedObjects(_currentDraggedObjects);
    }
    
    [Command(requiresAuthority = false)]
    public void CmdDetachAllObjects()
    {
        _currentDraggedObjects.Clear();
        RpcUpdateDraggedObjects(_currentDraggedObjects);
    }

    [ClientRpc]
    private void RpcUpdateDraggedObjects(List<GameObject> draggableGameObjects)
    {
        _currentDraggedObjects = draggableGameObjects;
        // Line visibility follows the list here, since UpdateLineVisual only returns early when
        // the list is empty and never hides the line itself.
        lineRenderer.enabled = _currentDraggedObjects.Count > 0;
    }
}
