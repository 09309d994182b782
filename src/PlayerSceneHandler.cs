/*
 * On the local player's client, polls every frame until the active scene is the network manager's
 * game scene and then starts the dungeon ambience; GoToMainMenu stops the ambience before loading
 * the menu scene.
 */
using System.Collections;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

public class PlayerSceneHandler : NetworkBehaviour
{ 
    [Scene] public string mainmenu;
    
    public override void OnStartClient()
    {
        base.OnStartClient();

        if (isLocalPlayer)
        {
            StartCoroutine(WaitForGameSceneLoad());
        }
    }

    public void GoToMainMenu()
    {
        AudioManager.Instance.DestroyAmbience();
        SceneManager.LoadScene(mainmenu);
    }
    
    private IEnumerator WaitForGameSceneLoad()
    {
        // Compares scene paths, so the loop only ends when gameScene holds the asset path Unity
        // reports; a bare scene name never matches.
        while (SceneManager.GetActiveScene().path != CustomNetworkManager.Instance.gameScene)
        {
            yield return null;
        }

        AudioManager.Instance.InitializeAmbience(FMODEvents.Instance.dungeonAmbience);
    }
}
