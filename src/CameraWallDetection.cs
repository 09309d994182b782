/*
 * Each frame casts a ray from the main camera toward the assigned player, limited to the player's
 * distance and to wallLayer, so it only hits walls lying between them.
 */
using UnityEngine;

public class CameraWallDetection : MonoBehaviour
{
    [Header("Wall Detection Settings")]
    [SerializeField] private Transform player;
    [SerializeField] private LayerMask wallLayer;

    private CameraMovement _cameraMovement;

    private void Awake()
    {
        _cameraMovement = GetComponent<CameraMovement>();
    }

    private void Update()
    {
        if (!player)
            return;

        Vector3 toPlayer = player.position - Camera.main.transform.position;
        float distanceToPlayer = toPlayer.magnitude;

        Physics.Raycast(Camera.main.transform.position, toPlayer.normalized, out RaycastHit hit, distanceToPlayer, wallLayer);
    }       
}
