using UnityEngine;

public class EnemyFOV : FOV
{
    private void Start()
    {
        StartCoroutine(FindTargetsWithDelay());
    }

    /// <summary>
    /// Override to also track the Key that the enemy spotted.
    /// </summary>
    protected override void FindVisibleTargets()
    {
        DeHighlightTarget(closestTarget);
        ClearVisibleTargetsShader();

        closestTarget = null;
        visibleTargets.Clear();
        Vector3 rayOrigin = transform.position + Vector3.up * heightOffset;

        // Detect all colliders in the target mask within view radius
        var detectedTargets = Physics.OverlapSphere(rayOrigin, viewRadius, targetMask);
        foreach (var detectedTarget in detectedTargets)
        {
            var target = detectedTarget.transform;
            var directionToTarget = (target.position - rayOrigin).normalized;
            // Check if the target is within the view angle
            if (Vector3.Angle(transform.forward, directionToTarget) < viewAngle / 2)
            {
                float distanceToTarget = Vector3.Distance(rayOrigin, target.position);
                // Check if there are no obstacles between the enemy and the target
                if (!Physics.Raycast(rayOrigin, directionToTarget, distanceToTarget, obstacleMask))
                {
                    visibleTargets.Add(target);
                }
            }
        }

        CheckKeyInVisibleTargets();
    }

    private void CheckKeyInVisibleTargets()
    {
        foreach (var target in visibleTargets)
        {
            if (target.GetComponent<Key>())
            {
                closestTarget = target;
                return;
            }
        }

        FindClosestTarget();
    }
}
