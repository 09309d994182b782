// The start: registers this game's scenes and prefabs, loads the main menu and runs frames in real
// time while it reads typed lines (standard input, or the file named as the argument).
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        var runner = new Runner(realTime: true);
        TextReader input = args.Length > 0 ? File.OpenText(args[0]) : System.Console.In;
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = input.ReadLine()) != null;) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!Engine.quitRequested && !lines.IsCompleted)
        {
            if (lines.TryTake(out string line)) runner.Execute(line);
            else runner.Frame();
        }
    }
}
