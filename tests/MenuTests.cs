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
