/*
 * Holds the FMOD event references for ambience, player, enemy and item sounds, set in the
 * inspector, and exposes them through a static Instance. Awake keeps the first instance and
 * destroys the object of any later one, so other code reads these references through
 * FMODEvents.Instance.
 */
using FMOD.Studio;
using UnityEngine;

public class FMODEvents : MonoBehaviour {
 /// <summary>
 /// The field: target puts Header and SerializeField on each auto-property's backing field, which
 /// Unity can serialize, while the private setter keeps other code from reassigning it.
 /// </summary>
 [field: Header("Dungeon Ambience")] 
 [field: SerializeField] public FMODUnity.EventReference dungeonAmbience { get; private set; }
 
 [field: Header("Player SFX")] 
 [field: SerializeField] public FMODUnity.EventReference playerFootsteps { get; private set; }

 [field: Header("Enemy SFX")]
 [field: SerializeField] public FMODUnity.EventReference enemyFootsteps { get; private set; }
 [field: SerializeField] public FMODUnity.EventReference enemyNoiseHeard { get; private set; }
 [field: SerializeField] public FMODUnity.EventReference enemyChaseStarted { get; private set; }

 [field: Header("Item SFX")]
 [field: SerializeField] public FMODUnity.EventReference itemPickUp { get; private set; }
 [field: SerializeField] public FMODUnity.EventReference weaponHit { get; private set; }
 [field: SerializeField] public FMODUnity.EventReference crateBreak { get; private set; }
 [field: SerializeField] public FMODUnity.EventReference itemImpact { get; private set; }
 
 public static FMODEvents Instance { get; private set; }

 private void Awake() {
  if (Instance != null) {
   Destroy(gameObject);
   Debug.LogError("Found more than one FMOD Events instance in the scene.");
   return;
  }

  Instance = this;
 }
}
