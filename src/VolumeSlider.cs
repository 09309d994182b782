/*
 * Binds a UI slider to one volume field of the AudioManager singleton. On Awake it copies the
 * stored volume into the slider, then writes every slider change back to the same field. Each
 * instance picks its channel in the inspector.
 */
using UnityEngine;
using UnityEngine.UI;

public class VolumeSlider : MonoBehaviour
{
    [Header("Type")]
    [SerializeField] private VolumeType volumeType;

    private Slider _volumeSlider;

    private enum VolumeType { MASTER, MUSIC, AMBIENCE, SFX }
    
    private void Awake()
    {
        // The Slider may sit on this object or a child, and the first one found is used.
        _volumeSlider = GetComponentInChildren<Slider>();

        // The value is set before the listener is added, so this first assignment is not written
        // back into AudioManager.
        switch (volumeType)
        {
            case VolumeType.MASTER:
                _volumeSlider.value = AudioManager.Instance.masterVolume;
                break;
            case VolumeType.AMBIENCE:
                _volumeSlider.value = AudioManager.Instance.ambienceVolume;
                break;
            case VolumeType.SFX:
                _volumeSlider.value = AudioManager.Instance.sfxVolume;
                break;
            case VolumeType.MUSIC:
                break;
            default:
                Debug.LogError("Cannot find volume type for volume slider.");
                break;
        }
        
        _volumeSlider.onValueChanged.AddListener(OnSliderValueChanged);
    }

    /// <summary>
    /// Values pass through unchanged, so the slider's range decides the range of volumes stored in
    /// AudioManager.
    /// </summary>
    private void OnSliderValueChanged(float value)
    {
        switch (volumeType)
        {
            case VolumeType.MASTER:
                AudioManager.Instance.masterVolume = value;
                break;
            case VolumeType.AMBIENCE:
                AudioManager.Instance.ambienceVolume = value;
                break;
            case VolumeType.SFX:
                AudioManager.Instance.sfxVolume = value;
                break;
            case VolumeType.MUSIC:
                break;
            default:
                Debug.LogError("Cannot find volume type for volume slider.");
                break;
        }
    }
}
