/*
 * On the server, records where a noise was heard and hands that position to EnemyAI to react to.
 */
using Mirror;
using UnityEngine;

public class EnemyNoiseListener : NoiseListener
{
    private EnemyAI _enemyAI;
    private void Start()
    {
        // Fetched in Start, so DetectNoise depends on Start having already run for this enemy.
        _enemyAI = GetComponent<EnemyAI>();
    }

    [Server]
    public override void DetectNoise(Vector3 noisePosition)
    {
        if (!isServer) return;

        lastHeardPosition = noisePosition;

        _enemyAI.HandleNoiseDetected(lastHeardPosition);
    }
}
