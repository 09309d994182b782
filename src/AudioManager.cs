/*
 * Keeps one persistent audio controller that pushes three inspector volume sliders onto FMOD mixer
 * buses and wraps FMOD one-shot playback and event instance creation. Awake claims the static
 * Instance and looks up the buses. Update then reapplies the slider values every frame, so a
 * change made in the inspector or from code is heard on the next frame. A single ambience event
 * instance is held from InitializeAmbience until DestroyAmbience stops and frees it.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance { get; private set; }
    
    [Header("Volume")]
    [Range(0, 1)]
    public float masterVolume = 1;
    [Range(0, 1)]
    public float ambienceVolume = 1;
    [Range(0, 1)]
    public float sfxVolume = 1;
    
    private Bus masterBus;
    private Bus ambienceBus;
    private Bus sfxBus;

    private EventInstance _ambienceEventInstance;

    private void Awake()
    {
        // A second manager destroys its own object and returns before touching Instance or the
        // buses, so the first one keeps control.
        if (Instance != null)
        {
            Destroy(gameObject);
            Debug.LogError("Found more than one audio manager in the scene");
            return;
        }
        Instance = this;

        DontDestroyOnLoad(gameObject);
        
        masterBus = RuntimeManager.GetBus("bus:/");
        ambienceBus = RuntimeManager.GetBus("bus:/Ambience");
        sfxBus = RuntimeManager.GetBus("bus:/SFX");
    }

    private void Update()
    {
        masterBus.setVolume(masterVolume);
        ambienceBus.setVolume(ambienceVolume);
        sfxBus.setVolume(sfxVolume);
    }

    public void PlayOneShot(EventReference sound, Vector3 worldPos)
    {
        RuntimeManager.PlayOneShot(sound, worldPos);
    }
    
    public void PlayOneShot(FMOD.GUID eventGuid, Vector3 worldPos)
    {
        RuntimeManager.PlayOneShot(eventGuid, worldPos);
    }

    public EventInstance CreateEventInstance(EventReference eventReference)
    {
        return RuntimeManager.CreateInstance(eventReference);
    }

    public void InitializeAmbience(EventReference ambienceEventReference)
    {
        // Only the latest instance is kept, and DestroyAmbience acts on this handle alone.
        _ambienceEventInstance = CreateEventInstance(ambienceEventReference);
        _ambienceEventInstance.start();
    }
    
    public void DestroyAmbience()
    {
        // clearHandle makes isValid false, so a repeated call does nothing; ALLOWFADEOUT lets the
        // event fade before release frees it.
        if (_ambienceEventInstance.isValid())
        {
            _ambienceEventInstance.stop(STOP_MODE.ALLOWFADEOUT);
            _ambienceEventInstance.release();
            _ambienceEventInstance.clearHandle();
        }
    }

}
