// Runs the game in the test's process as play/ joins it, frames stepped fast, and records what it
// prints; or starts play/ as a second process for a friend who joins.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Mirror;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class World : IDisposable
{
    private static readonly string SteamFolder = Path.Combine(Path.GetTempPath(), "steam-tests-" + Environment.ProcessId);
    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    public readonly Runner Runner;

    public World()
    {
        Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", SteamFolder);
        if (NetworkServer.active || NetworkClient.active) CustomNetworkManager.Instance.StopHost();
        Engine.Reset();
        UnityEngine.Random.InitState(7);
        Console.SetOut(_log);
        Runner = new Runner(realTime: false);
    }

    public string Log => _log.ToString();

    public void Run(params string[] lines)
    {
        foreach (string line in lines) Runner.Execute(line);
    }

    /// <summary>Hosts, readies up and waits until the player has stood up in the dungeon.</summary>
    public void InDungeon()
    {
        Run("click HostButton", "wait 2", "press Y", "wait 9");
        Assert.Equal(PlayerController.ActionState.Idle, Player.GetComponent<PlayerController>().CurrentActionState);
    }

    public GameObject Player => NetworkClient.localPlayer.gameObject;
    public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();
    public static T[] FindAll<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);

    public int Count(string text) => Log.Split('\n').Count(l => l.Contains(text));

    public void Dispose() => Console.SetOut(_console);
}

/// <summary>play/ in a process of its own, fed line by line, its output read as it comes.</summary>
public class PlayProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringWriter _out = new StringWriter();

    public PlayProcess(string steamFolder)
    {
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Play.dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
        };
        info.Environment["STEAM_STANDIN_DIR"] = steamFolder;
        _process = Process.Start(info);
        _process.OutputDataReceived += (_, e) => { lock (_out) _out.WriteLine(e.Data); };
        _process.BeginOutputReadLine();
    }

    public string Output { get { lock (_out) return _out.ToString(); } }

    public void Send(string line) => _process.StandardInput.WriteLine(line);

    /// <summary>Waits (real time) until the output holds the text count times.</summary>
    public void Expect(string text, int count = 1, int seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (Output.Split('\n').Count(l => l.Contains(text)) < count)
        {
            if (clock.Elapsed.TotalSeconds > seconds) Assert.Fail($"'{text}' x{count} not seen in:\n{Output}");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}
