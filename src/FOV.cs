/*
 * Finds targets within a radius and view cone that no obstacle blocks, then picks the nearest one,
 * on a repeating timer that a subclass must start through the protected FindTargetsWithDelay. Each
 * search first turns off the outlines on the previous closest target and on all previously visible
 * targets, then rebuilds the list and the closest target from scratch. It can optionally enable
 * the Outline on the new closest target. DirFromAngle turns a yaw angle into a flat direction.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Handles Enemy Visibility and Interaction Logic.
/// </summary>
public class FOV : NetworkBehaviour
{
    [Header("Interaction Targets")]
    public Transform closestTarget;
    [SerializeField] protected LayerMask targetMask;
    [SerializeField] protected LayerMask obstacleMask;
    /// <summary>
    /// Rebuilt on every search; it holds only targets that pass both the angle test and the
    /// line-of-sight test.
    /// </summary>
    [SerializeField] protected List<Transform> visibleTargets = new List<Transform>();
    
    [Header("Interaction Settings")]
    public float viewRadius;
    [Range(0, 360)]
    public float viewAngle;
    public float heightOffset;
    /// <summary>
    /// Seconds between searches; even at 0, WaitForSeconds still yields, so the search runs about
    /// once per frame.
    /// </summary>
    [SerializeField] private float searchDelay;
    [SerializeField] private bool isClosestTargetHighlighted;

    protected IEnumerator FindTargetsWithDelay()
    {
        // Runs until the coroutine is stopped or its GameObject is deactivated or destroyed.
        while (true)
        {
            yield return new WaitForSeconds(searchDelay);
            FindVisibleTargets();
        }
    }

    protected virtual void FindVisibleTargets()
    {
        // Outlines are cleared before the list and the closest target are reset, because after
        // that the old targets are no longer known.
        DeHighlightTarget(closestTarget);
            
        ClearVisibleTargetsShader();

        closestTarget = null;

        visibleTargets.Clear();
        
        // The search point is raised by heightOffset; both the sphere and the rays start from it.
        Vector3 position = transform.position + Vector3.up * heightOffset;

        Collider[] targetsInViewRadius = Physics.OverlapSphere(position, viewRadius, targetMask);

        for (var i = 0; i < targetsInViewRadius.Length; i++)
        {
            var target = targetsInViewRadius[i].transform;

            Vector3 dirToTarget = (target.position - position).normalized;

            // A half-angle test: with viewAngle 90, a target is kept when its direction is less
            // than 45 degrees from forward, measured in 3D including height.
            if (Vector3.Angle(transform.forward, dirToTarget) < viewAngle / 2)
            {
                float distToTarget = Vector3.Distance(position, target.position);

                // Any obstacleMask hit before the target's pivot hides it; the target's own
                // collider blocks only if its layer is also in obstacleMask.
                if (!Physics.Raycast(position, dirToTarget, distToTarget, obstacleMask))
                {
                    visibleTargets.Add(target);
                }
            }
        }

        FindClosestTarget();
    }

    protected void FindClosestTarget()
    {
        float shortestDistance = 99999;

        for (var i = 0; i < visibleTargets.Count; i++)
        {
            Transform target = visibleTargets[i];

            // The distance is measured from the unraised transform position, not from the search
            // point.
            float dist = Vector3.Distance(transform.position, target.position);

            // Because the test is <=, the later of two equally distant targets wins; with no
            // visible targets closestTarget stays null.
            if (dist <= shortestDistance)
            {
                shortestDistance = dist;
                closestTarget = target;
            }
        }

        if (isClosestTargetHighlighted)
        {
            HighlightTarget(closestTarget);
        }
    }
    
    private void HighlightTarget(Transform target)
    {
        if (target == null) return;

        Outline outline = target.gameObject.GetComponent<Outline>();

        if (outline != null)
        {
            outline.enabled = true;
        }
    }

    protected void DeHighlightTarget(Transform target)
    {
        if (target == null) return;
            
        Outline outline = target.gameObject.GetComponent<Outline>();

        if (outline != null)
        {
            outline.enabled = false;
        }
    }

    protected void ClearVisibleTargetsShader()
    {
        for (int i = 0; i < visibleTargets.Count; i++)
        {
            Transform target = visibleTargets[i];

            if (target == null) return;
                    
            Outline outline = target.gameObject.GetComponent<Outline>();

            if (outline != null)
            {
                outline.enabled = false;
            }
        }
    }

    public Vector3 DirFromAngle(float angleInDegrees, bool angleIsGlobal)
    {
        if (!angleIsGlobal)
        {
            // Local angles are offset by the current yaw, so 0 means the object's own forward.
            angleInDegrees += transform.eulerAngles.y;
        }

        // Sin for x and Cos for z map 0 degrees to +z and 90 to +x, e.g. 90 gives (1,0,0); y is
        // always 0.
        return new Vector3(Mathf.Sin(angleInDegrees * Mathf.Deg2Rad), 0.0f, 
            Mathf.Cos(angleInDegrees * Mathf.Deg2Rad));
    }
}
