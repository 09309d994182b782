// Stand-in for the Steam client's engine component (SteamManager): created on first use, kept
// across scenes, and runs Steam's callbacks each frame. The stand-in client is always running.
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    private static SteamManager _instance;

    public static bool Initialized
    {
        get
        {
            if (!_instance) _instance = new GameObject("SteamManager").AddComponent<SteamManager>();
            return true;
        }
    }

    private void Awake() => DontDestroyOnLoad(gameObject);

    private void Update() => SteamAPI.RunCallbacks();
}
