/*
 * Base for noise reactors: emitters call DetectNoise with the source position.
 */
using Mirror;
using UnityEngine;
using UnityEngine.AI;

public abstract class NoiseListener : NetworkBehaviour
{
    public Vector3 lastHeardPosition;
    public abstract void DetectNoise(Vector3 noisePosition);
}
