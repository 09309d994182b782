/*
 * Runs two separate game processes, a host and a friend, and checks multiplayer behaviour by
 * writing command lines to their standard input and waiting on their printed output. The
 * constructor gives both processes the same new temporary folder, has the host start a server and
 * the friend join, and returns once the host has spawned the friend's player, so each test starts
 * from a joined lobby. Tests then alternate Send and Expect, where Expect blocks until the text
 * has appeared the given number of times, and Dispose ends both processes.
 */
using System;
using System.IO;
using Xunit;

/// <summary>A host and a friend who joins, each a process of play/.</summary>
public class NetworkTests : IDisposable
{
    private readonly PlayProcess _host, _friend;

    public NetworkTests()
    {
        // A new folder for each instance keeps this pair apart from other tests' processes while
        // the two processes share it.
        string folder = Path.Combine(Path.GetTempPath(), "steam-net-" + Guid.NewGuid().ToString("N"));
        _host = new PlayProcess(folder);
        _friend = new PlayProcess(folder);
        _host.Send("click HostButton");
        // This wait orders the steps, so the friend's invite is sent only after the host has
        // printed that its server started.
        _host.Expect("Starting Server For Player!");
        _friend.Send("invite");
        _friend.Expect("Client has connected.");
        _host.Expect("Spawned player object for connection: 1");
    }

    [Fact]
    public void FriendJoinsReadiesUnreadiesAndLeavesWhileTheHostPlaysOn()
    {
        _friend.Expect("Host Address: ");
        _host.Expect("Confirmed Lobby Scene. Spawning newly joined player.");
        // Expect counts matching lines over the whole output so far, so a count of 2 waits for the
        // second occurrence.
        _friend.Expect("Starting Server For Player!", 2);
        _host.Send("dump");
        _friend.Send("dump");
        _host.Expect("Player(Clone)/PauseMenu", 2);
        _friend.Expect("Player(Clone)/PauseMenu", 2);

        _friend.Send("wait 1");
        _friend.Send("press Y");
        // The first Y readies the friend (1/2), and the second toggles it back (0/2).
        _host.Expect("Waiting for: 1/2");
        _friend.Send("press Y");
        _host.Expect("has unreadied up. Waiting for: 0/2");

        _friend.Send("press Escape");
        _friend.Send("click DisconnectButton");
        _friend.Expect("Client was disconnected");
        _friend.Expect("Leaving lobby with Lobby ID:");
        _host.Expect("Server was disconnected");
        _host.Send("dump");
        // The first dump already gave two matching lines, so a count of 3 needs at least one more
        // from this dump.
        _host.Expect("Player(Clone)/PauseMenu", 3);
        Assert.DoesNotContain("Client was disconnected", _host.Output);

        // The friend comes back while the host plays alone, so it has no player when the host disconnects.
        _host.Send("press Y");
        _host.Expect("Spawned 2 enemies in the scene.");
        _friend.Send("invite");
        _host.Expect("Skipping spawn player.", 2);
        _friend.Expect("[FMOD] play event:/enemyFootsteps");
        _host.Send("press Escape");
        _host.Send("click DisconnectButton");
        // A count of 2 because the friend already printed this once when it left the first time.
        _friend.Expect("Client was disconnected", 2);
        Assert.DoesNotContain("Exception", _host.Output);
    }

    [Fact]
    public void BothReadyLoadTheDungeonWhereTheFriendIsHeardAndTheHostsDisconnectEndsIt()
    {
        _host.Send("wait 1");
        _host.Send("press Y");
        _friend.Send("wait 1");
        _friend.Send("press Y");
        _friend.Expect("Game state changed from Lobby to InGame");
        _host.Expect("Spawned 2 enemies in the scene.");
        _friend.Expect("[FMOD] event:/dungeonAmbience start");
        _friend.Expect("[FMOD] play event:/enemyFootsteps");
        _friend.Send("wait 8");
        foreach (var line in new[] { "press Space", "wait 0.1", "hold Mouse1 1", "wait 0.3", "press Mouse0", "wait 1.2" }) _friend.Send(line);
        _friend.Send("hold W 1");
        // The timeout is raised to 30 seconds because the friend first works through 11.6 seconds
        // of queued waits and holds.
        _friend.Expect("[FMOD] play event:/playerFootsteps", 1, 30);
        _host.Expect("[FMOD] play event:/playerFootsteps");
        // The friend's throw spawns the item it picked up on the server, where its inventory is kept.
        _friend.Expect("[FMOD] play event:/itemPickUp");
        _host.Send("dump");
        _host.Expect("TestItem(Clone)");

        _host.Send("press Escape");
        _host.Send("click DisconnectButton");
        _host.Expect("Host is disconnecting - shutting down server");
        _friend.Expect("Client was disconnected");
        _friend.Send("dump");
        // After the host's disconnect, the friend's scene holds the main menu again.
        _friend.Expect("MainMenu/HostButton");
    }

    public void Dispose()
    {
        _host.Dispose();
        _friend.Dispose();
    }
}
