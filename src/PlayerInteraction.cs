/*
 * On the local player, turns the Space key into actions on the closest target found by the FOV
 * base class. While moving freely, it adds small items to the inventory through a server command
 * and plays a pickup sound. While aiming, it draws a two-point line from this object to whatever
 * its forward ray hits. Target search runs in a coroutine started in Start.
 */
using UnityEngine;

public class PlayerInteraction : FOV
{
    private Inventory _inventory;
    private PlayerController _playerController;
    private PlayerDragController _playerDragController;
    private PlayerThrowing _playerThrowing;
    private LineRenderer _lineRenderer;
    
    private void Awake()
    {
        _inventory = GetComponentInParent<Inventory>();
        _playerController = GetComponentInParent<PlayerController>();
        _playerDragController = GetComponentInParent<PlayerDragController>();
        _playerThrowing = GetComponent<PlayerThrowing>();
        _lineRenderer = GetComponent<LineRenderer>();
    }

    private void Start()
    {
        StartCoroutine(FindTargetsWithDelay());
    }

    private void Update()
    {
        // Remote copies skip both input and the aim line, so their line renderer keeps whatever
        // state it had.
        if (!isLocalPlayer) return;
        
        HandleInteractions();

        if (_playerController.CurrentMoveState == PlayerController.MoveState.Aiming)
        {
            DisplayThrowLine(); 
        }
        else
        {
            // Leaving the aiming state hides the line on every frame.
            _lineRenderer.enabled = false;
        }
    }

    private void HandleInteractions()
    {
        switch (_playerController.CurrentMoveState)
        {
            case PlayerController.MoveState.Free:

                if (Input.GetKeyDown(KeyCode.Space) && closestTarget != null)
                {
                    if (closestTarget.GetComponent<SmallItem>() != null)
                    {
                        PickUpSmallObject(closestTarget.gameObject);
                    }
                }
                
                break;
            case PlayerController.MoveState.Aiming:

                if (Input.GetKeyDown(KeyCode.Space) && closestTarget != null)
                {
                    if (_playerThrowing.isOnCooldown) return;
                }
                
                break;
        }
    }
    
    private void PickUpSmallObject(GameObject obj)
    {
        // Check small item
        SmallItem smallItem = obj.GetComponent<SmallItem>();
        
        // Checks for SmallItem again because this method accepts any object.
        if (smallItem)
        {
            _inventory.CmdAddItem(obj);
            AudioManager.Instance.PlayOneShot(FMODEvents.Instance.itemPickUp, obj.transform.position);
        }
    }

    private void DisplayThrowLine()
    {
        RaycastHit hit;
        
        // The ray has unlimited length. When it hits nothing, the line is hidden rather than drawn
        // to a far point.
        if (Physics.Raycast(transform.position, transform.forward, out hit, Mathf.Infinity))
        {
            _lineRenderer.SetPosition(0, transform.position);
            _lineRenderer.SetPosition(1, hit.point);
            _lineRenderer.enabled = true;
        }
        else
        {
            _lineRenderer.enabled = false;            
        }
    }
}
