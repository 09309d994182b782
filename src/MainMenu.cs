/*
 * Handles main-menu button clicks. Hosting is passed to the scene's SteamScript, which is looked
 * up at Start and replaces any inspector value. Options only logs, and quit closes the
 * application.
 */
using UnityEngine;

public class MainMenu : MonoBehaviour
{
    [SerializeField] private SteamScript _steamScript;

    private void Start()
    {
        _steamScript = FindFirstObjectByType<SteamScript>();
    }

    public void HostGameButtonClick()
    {
        if (_steamScript != null)
        {
            _steamScript.HostLobby();
        }
        else
        {
            Debug.LogError("Can't Find Steam Script.");
        }
    }
    
    public void OptionsButtonClick()
    {
        Debug.Log("Options button clicked.");
    }
    
    public void QuitButtonClick()
    {
        Debug.Log("Exiting Game.");
        Application.Quit();
    }

}
