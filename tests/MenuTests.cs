/*
 * Clicks buttons by object name and presses keys through World.Run to check the main menu
 * (options, quit, hosting into the lobby) and the player's pause menu (pausing, panel switching,
 * resuming, disconnecting). Results are read from the log, Engine flags, the scene path and
 * network state.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

public class MenuTests
{
    [Fact]
    public void OptionsButtonLogsAndQuitButtonEndsTheGame()
    {
        using var world = new World();
        // A click on a name with no button logs a message instead of failing the run. Quitting is
        // checked false first, so the flag is set by the quit click itself.
        world.Run("click OptionsButton", "click Nowhere");
        Assert.Contains("Options button clicked.", world.Log);
        Assert.Contains("There is no button Nowhere.", world.Log);
        Assert.False(Engine.quitRequested);
        world.Run("click QuitButton");
        Assert.Contains("Exiting Game.", world.Log);
        Assert.True(Engine.quitRequested);
    }

    [Fact]
    public void HostButtonPutsTheHostsPlayerInTheLobby()
    {
        using var world = new World();
        world.Run("click HostButton", "wait 2");
        Assert.Contains("Lobby created with Lobby ID:", world.Log);
        Assert.Equal(Scenes.Lobby, UnityEngine.SceneManagement.SceneManager.GetActiveScene().path);
        Assert.NotNull(World.Find<GameStateManager>());
        Assert.Single(World.FindAll<PlayerController>());
        Assert.True(NetworkClient.localPlayer.isLocalPlayer);
    }
}

public class PauseMenuTests
{
    [Fact]
    public void PauseMenuTogglesSwapsPanelsAndDisconnectsTheHost()
    {
        using var world = new World();
        world.Run("click HostButton", "wait 9", "hold W 0.6", "wait 0.3", "press Escape", "wait 1");
        var canvas = world.Player.GetComponentInChildren<PauseMenu>().canvas.gameObject;
        Assert.True(canvas.activeSelf);
        Assert.False(world.Player.GetComponent<PlayerController>().canMove);
        // Although W was held just before the pause, the paused player must not drift more than
        // 0.05 units or log footsteps over a whole second.
        Vector3 paused = world.Player.transform.position;
        int footsteps = world.Count("playerFootsteps");
        world.Run("wait 1");
        Assert.True(Vector3.Distance(paused, world.Player.transform.position) < 0.05f);
        Assert.Equal(footsteps, world.Count("playerFootsteps"));
        world.Run("click ResumeButton");
        Assert.False(canvas.activeSelf);
        Assert.True(world.Player.GetComponent<PlayerController>().canMove);
        world.Run("hold W 0.6", "wait 0.6");
        // After Resume, the same hold must carry the player more than a unit forward in z.
        Assert.True(world.Player.transform.position.z > paused.z + 1);

        world.Run("press Escape", "click AudioButton");
        Assert.False(GameObjectNamed("PausePanel").activeSelf);
        Assert.True(GameObjectNamed("AudioPanel").activeSelf);
        // Back returns to the pause panel, and the Quality and Input clicks log their names while
        // that panel stays active.
        world.Run("click BackButton", "click QualityButton", "click InputButton");
        Assert.True(GameObjectNamed("PausePanel").activeSelf);
        Assert.Contains("Quality Button", world.Log);
        Assert.Contains("Input Button", world.Log);

        world.Run("click DisconnectButton", "wait 0.5");
        Assert.False(NetworkServer.active);
        Assert.Contains("Leaving lobby with Lobby ID:", world.Log);
        Assert.Equal(Scenes.MainMenu, UnityEngine.SceneManagement.SceneManager.GetActiveScene().path);

        // Hosting again after the disconnect must create a second lobby holding one player, with
        // none left from the first session.
        world.Run("click HostButton", "wait 2");
        Assert.Equal(2, world.Count("Lobby created with Lobby ID:"));
        Assert.Single(World.FindAll<PlayerController>());
    }

    /// <summary>
    /// First throws when no object has the name. The panels are read while hidden, so
    /// Engine.Objects must include inactive objects.
    /// </summary>
    private static GameObject GameObjectNamed(string name) => Engine.Objects.First(g => g.name == name);
}
