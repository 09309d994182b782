using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class NoiseEmitter : NetworkBehaviour
{
    public float currentNoise;
    
    private const float NOISE_HOLD_DURATION = 0.2f; 
    
    public void EmitSound(float noiseAmount)
    {
        if(!isLocalPlayer) return;

        CmdEmitSound(noiseAmount);
    }

    [Command]
    private void CmdEmitSound(float noiseAmount)
    {
        currentNoise = noiseAmount; //used by traps to check if player is too loud
        StartCoroutine(HoldCurrentNoise(NOISE_HOLD_DURATION));
        
        Collider[] colliders = Physics.OverlapSphere(transform.position , currentNoise);

        foreach (Collider col in colliders)
        {
            if (col.TryGetComponent(out NoiseListener noiseListener))
            {
                //trigger enemies to widen their perception
                noiseListener.DetectNoise(transform.position);//it uses this position, but we dont want it to be stopped by walls (requires raycast check)
            }
        }
    }
    


    IEnumerator HoldCurrentNoise(float delay)
    {
        yield return new WaitForSeconds(delay);
        //hold until next check to allow for detection by traps
        
        //reset noise to allow for checks by idle enemies
        currentNoise = 0;
    }


}
