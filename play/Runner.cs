// Plays typed lines as the player's keyboard, mouse, screen clicks and Steam overlay, and runs the
// frames between them: in real time for play, as fast as possible for the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class Runner
{
    /// <summary>
    /// The fixed game time per frame when not running in real time, which is 50 frames per
    /// simulated second.
    /// </summary>
    private const float Step = 0.02f;
    private readonly bool _realTime;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// The clock reading, in seconds, at the end of the last real-time frame. It starts at 0, so
    /// the first real-time step is cut to 0.1 s.
    /// </summary>
    private double _last;
    /// <summary>
    /// Keys pressed by a hold line, each mapped to the game time at which it is released.
    /// </summary>
    private readonly Dictionary<KeyCode, float> _held = new Dictionary<KeyCode, float>();

    public Runner(bool realTime)
    {
        _realTime = realTime;
        Scenes.Register();
        SceneManager.LoadScene(Scenes.MainMenu);
        Frame();
        Frame();
    }

    public void Frame()
    {
        // Releases every held key whose release time has come, with 1e-4 of slack for float
        // rounding. The keys are copied to a list first because the dictionary changes inside the
        // loop.
        foreach (var key in _held.Where(h => h.Value <= Time.time + 1e-4f).Select(h => h.Key).ToList())
        {
            Input.Hold(key, false);
            _held.Remove(key);
        }
        if (!_realTime)
        {
            Engine.Step(Step);
            return;
        }
        // Sleeps until 1/60 s after the last frame. For example, last = 1.000 s and now 1.005 s
        // gives about 11 ms. A late frame gives a negative wait, which is clamped to 0.
        Thread.Sleep(Math.Max(0, (int)((_last + 1.0 / 60 - _clock.Elapsed.TotalSeconds) * 1000)));
        double now = _clock.Elapsed.TotalSeconds;
        // Passes on the real elapsed time, capped at 0.1 s so that a stall does not become one
        // huge step.
        Engine.Step((float)Math.Min(now - _last, 0.1));
        _last = now;
    }

    public void Wait(float seconds)
    {
        // Runs whole frames until game time reaches the end. With 0.02 s frames, 0.5 s takes 25
        // frames, and the 1e-4 slack stops rounding from adding a 26th. A quit ends the wait
        // early.
        float end = Time.time + seconds;
        while (Time.time < end - 1e-4f && !Engine.quitRequested) Frame();
    }

    /// <summary>Carries out one typed line; a wrong line prints why and is skipped.</summary>
    public void Execute(string line)
    {
        // Runs of spaces count as one separator. An empty line, or one whose first word starts
        // with #, does nothing.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0 || w[0].StartsWith("#")) return;
        try
        {
            switch (w[0])
            {
                // wait returns at once because it has already run its own frames. The commands
                // that break out of the switch get one Frame at the end so their effect is
                // processed.
                case "wait": Wait(Number(w, 1)); return;
                case "press": Input.Press(Key(w)); break;
                case "hold":
                    // The key and duration are both parsed before the key goes down, so a missing
                    // duration skips the line with nothing held. For example, "hold W 1.5" at time
                    // 3 releases W in the first frame at 4.5 or later. Holding the same key again
                    // replaces its release time.
                    _held[Key(w)] = Time.time + Number(w, 2);
                    Input.Hold(Key(w), true);
                    break;
                case "mouse": Input.mousePosition = new Vector3(Number(w, 1), Number(w, 2), 0); break;
                case "scroll": Input.Scroll(Number(w, 1)); break;
                case "click":
                    var button = Named<Button>(w);
                    if (button == null) { Console.WriteLine($"There is no button {w[1]}."); return; }
                    button.onClick.Invoke();
                    break;
                case "slide":
                    var slider = Named<Slider>(w);
                    if (slider == null) { Console.WriteLine($"There is no slider {w[1]}."); return; }
                    slider.value = Number(w, 2);
                    break;
                case "invite":
                    if (!SteamOverlay.AcceptInvite(w.Length > 1 ? w[1] : null)) { Console.WriteLine("There is no open lobby to join."); return; }
                    break;
                case "dump": Dump(); return;
                case "inspect": Inspect(w); return;
                // Only sets the flag. Main's loop and Wait check it and stop.
                case "quit": Engine.quitRequested = true; return;
                default: Console.WriteLine($"Unknown command '{w[0]}'. Commands: wait, press, hold, mouse, scroll, click, slide, invite, dump, inspect, quit."); return;
            }
        }
        catch (ArgumentException e)
        {
            // Only ArgumentException is caught, which Number, Key, Named and Inspect throw for bad
            // arguments. A skipped line runs no frame. Other exceptions propagate to the caller.
            Console.WriteLine($"Skipped '{line}': {e.Message}");
            return;
        }
        Frame();
    }

    private static float Number(string[] w, int i)
    {
        // Parses with the invariant culture, so the decimal separator is always '.' whatever the
        // machine's locale.
        if (w.Length <= i || !float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            throw new ArgumentException($"'{w[0]}' needs a number as argument {i}.");
        return value;
    }

    private static KeyCode Key(string[] w)
    {
        // Enum.TryParse also accepts numbers such as 32, so the int check turns numeric input
        // away. Names must match case exactly.
        if (w.Length < 2 || !Enum.TryParse(w[1], out KeyCode key) || int.TryParse(w[1], out _))
            throw new ArgumentException($"'{(w.Length < 2 ? "" : w[1])}' is not a key name (e.g. W, Space, LeftShift, Mouse0, Escape).");
        return key;
    }

    private static T Named<T>(string[] w) where T : Component
    {
        if (w.Length < 2) throw new ArgumentException($"'{w[0]}' needs an object name.");
        // Matches the exact object name. If several match, the first one the search returns is
        // used; if none match, the result is null.
        return Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => c.name == w[1]);
    }

    private static void Dump()
    {
        foreach (var go in Engine.Objects.Where(g => g.activeInHierarchy))
        {
            var renderers = go.GetComponents<Renderer>().Select(r => $"{r.GetType().Name} {(r.enabled ? "on" : "off")}");
            // When an object has no renderers the line ends in "active ", and TrimEnd removes the
            // trailing space.
            Console.WriteLine($"{Path(go.transform)} {go.transform.position} active {string.Join(", ", renderers)}".TrimEnd());
        }
    }

    /// <summary>
    /// Recurses up to the root and builds the path downward, e.g. Player/PlayerModel/Hips.
    /// </summary>
    private static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;

    private static void Inspect(string[] w)
    {
        if (w.Length < 2) throw new ArgumentException("'inspect' needs an object name.");
        var go = Engine.Objects.FirstOrDefault(g => g.name == w[1]);
        if (go == null) { Console.WriteLine($"There is no object {w[1]}."); return; }
        Console.WriteLine($"{Path(go.transform)} layer {go.layer} {(go.activeInHierarchy ? "active" : "inactive")}");
        foreach (var c in go.GetComponents<Component>())
        {
            Console.WriteLine($"  {c.GetType().Name}");
            // Walks from the component's own class up to Component, so fields declared in every
            // class in between are listed too.
            for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField)) || f.Name.StartsWith("_"))
                        Console.WriteLine($"    {f.Name.Replace("k__BackingField", "").Trim('<', '>')}: {Show(f.GetValue(c))}");
        }
    }

    /// <summary>
    /// Strings are matched before IEnumerable so they are not split into characters. Lists and
    /// arrays print their items recursively. A destroyed Unity object tests false and prints null.
    /// </summary>
    private static string Show(object value) => value switch
    {
        null => "null",
        Object o => o ? o.name : "null",
        string s => s,
        IEnumerable e => "[" + string.Join(", ", e.Cast<object>().Select(Show)) + "]",
        _ => value.ToString()
    };
}
