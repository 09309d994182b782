/*
 * Drives the local player's Cinemachine camera: only the owning client enables its virtual camera,
 * then each frame applies scroll-wheel zoom and Q/E turning when the inspector flags allow.
 * Turning rotates this object about world up and copies its horizontal facing onto
 * playerOrientation, so anything reading that transform follows the camera.
 */
using Cinemachine;
using Mirror;
using UnityEngine;

public class CameraMovement : NetworkBehaviour
{
    [SerializeField] private Transform playerOrientation;
    
    [Header("Camera Settings")]
    [SerializeField] private bool canRotate;
    [SerializeField] private bool canZoom;
    [SerializeField] private float zoomSpeed;
    [SerializeField] private float rotationSpeed;
    
    private CinemachineVirtualCamera _virtualCamera;
    private CinemachineComponentBase _componentBase;

    private void Awake()
    {
        _virtualCamera = GetComponentInChildren<CinemachineVirtualCamera>();
        // The Body stage component is cached once; zoom only works when it is a framing
        // transposer.
        _componentBase = _virtualCamera.GetCinemachineComponent(CinemachineCore.Stage.Body);
    }

    private void Start()
    {
        if (!isLocalPlayer) return;

        if (_virtualCamera != null)
            _virtualCamera.enabled = true;
    }

    private void Update()
    {
        if (!isLocalPlayer) return;

        if (canZoom)
            HandleCameraZoom();
        if (canRotate)
            HandleCameraRotation();
    }

    private void HandleCameraRotation()
    {
        if (Input.GetKey(KeyCode.Q))
        {
            RotateCamera(Vector3.up);
        }
        else if (Input.GetKey(KeyCode.E))
        {
            RotateCamera(Vector3.down);
        }
    }

    private void RotateCamera(Vector3 direction)
    {
        transform.Rotate(direction * rotationSpeed * Time.deltaTime, Space.World);
        // x and z come from this object's forward while y stays playerOrientation's own, so the
        // orientation follows the camera's yaw.
        playerOrientation.forward = new Vector3(transform.forward.x, playerOrientation.forward.y, transform.forward.z);
    }

    private void HandleCameraZoom()
    {
        // Scrolling up gives a positive axis value that the negated speed turns into a shorter
        // distance; 0.1 of scroll with zoomSpeed 10 moves the camera 1 unit closer.
        if(_componentBase is CinemachineFramingTransposer framingTransposer)
            framingTransposer.m_CameraDistance +=
                Input.GetAxis("Mouse ScrollWheel") * -zoomSpeed;
    }
}
