/*
 * Drives the in-game pause overlay for a networked player. Escape on the local player's instance
 * flips the paused state, which freezes movement through the sibling PlayerController and shows
 * the canvas. Inside the canvas the pause and audio panels swap places. Disconnect shuts down the
 * whole host when this process is both server and client, and otherwise drops only its own client
 * connection.
 */
using Mirror;
using UnityEngine;
using UnityEngine.UI;

public class PauseMenu : NetworkBehaviour
{
    #region Inspector

    [Header("Menu Buttons")]
    public Button resumeButton;
    public Button qualityButton;
    public Button audioButton;
    public Button inputButton;
    public Button disconnectButton;

    [Header("Canvas")]
    public RectTransform canvas;

    [Header("Pause Menu")]
    public RectTransform pauseMenuPanel;

    [Header("Audio Menu")]
    public RectTransform audioMenuPanel;
    
    #endregion
    
    private PlayerController _playerController;
    private PlayerInteraction _playerInteraction;
    private PlayerSceneHandler _playerSceneHandler;
    
    private bool _isPaused = false;
    
    private void Awake()
    {
        // Components are found through the parent object, so the menu must be a child of the
        // player hierarchy, and TogglePauseMenu needs PlayerController to be found.
        _playerController = transform.parent.GetComponentInChildren<PlayerController>();
        _playerInteraction = transform.parent.GetComponentInChildren<PlayerInteraction>();
        _playerSceneHandler = GetComponentInParent<PlayerSceneHandler>();
    }

    private void Start()
    {
        // Every instance, remote players' copies included, starts hidden and unpaused.
        TogglePauseMenu(false);
    }

    private void Update()
    {
        // Remote copies of the player never react to this machine's keyboard.
        if (!isLocalPlayer) return;

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            TogglePauseMenu(!_isPaused);
        }
    }

    public void TogglePauseMenu(bool isPaused)
    {
        _isPaused = isPaused;
        
        if (_isPaused)
        {
            _playerController.canMove = false;
            canvas.gameObject.SetActive(true);
        }
        else
        {
            _playerController.canMove = true;
            
            // Panels are reset before the canvas is hidden, so reopening always shows the pause
            // panel even if the audio panel was left open.
            pauseMenuPanel.gameObject.SetActive(true);
            audioMenuPanel.gameObject.SetActive(false);
            
            canvas.gameObject.SetActive(false);
        }
    }

    #region Menu Button Commands

    public void ResumeButton()
    {
        TogglePauseMenu(false);
        Debug.Log("Resume Button");
    }

    public void QualityButton()
    {
        Debug.Log("Quality Button");
    }

    public void AudioButton()
    {
        pauseMenuPanel.gameObject.SetActive(false);
        audioMenuPanel.gameObject.SetActive(true);
    }

    public void InputButton()
    {
        Debug.Log("Input Button");
    }

    public void DisconnectButton()
    {
        if (!isLocalPlayer) return;
        
        Debug.Log("Disconnecting from game via disconnect button");
        // Both flags being true means this process is the host, a server with its own local
        // client.
        if (NetworkServer.active && NetworkClient.active)
        {
            CustomNetworkManager.Instance.DisconnectHost();
        }
        else
        {
            CustomNetworkManager.Instance.DisconnectClient(netIdentity.connectionToServer);
        }
    }

    public void BackToPauseMenu()
    {
        pauseMenuPanel.gameObject.SetActive(true);
        audioMenuPanel.gameObject.SetActive(false);
    }
    
    #endregion
}
