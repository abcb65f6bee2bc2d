// The start: a console program that does the hosts' part. It loads the plug-in as BepInEx does,
// plays the player, the engine's frames and the console shell mod, and reads one action a line
// from standard input (see the README). It prints the screen's text whenever it changes, each key
// the game plays and lets go, and the log.
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using OnTogetherMods.Shared;
using UnityEngine;

internal static class Program
{
    private const double FrameSeconds = 1d / 60d;

    private static MusicManager _music;
    private static InputManager _input;
    private static string _screen = "";

    private static void Main()
    {
        // BepInEx makes each [BepInPlugin] class of the plug-in's assembly a component of its manager object.
        GameObject manager = new GameObject("BepInEx_Manager");
        foreach (Type type in typeof(SongPlayer.Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin), false)))
            manager.AddComponent(type);

        GameObject player = new GameObject("Player");
        _music = player.AddComponent<MusicManager>();
        _input = player.AddComponent<InputManager>();
        Frame();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            try { Act(line.TrimEnd('\r')); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("? " + e.Message);
            }
        }
    }

    private static void Act(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        switch (words[0].ToLowerInvariant())
        {
            case "sit":
                _music.EquipInstrument(Enum.Parse<InstrumentType>(words[1], true));
                Frame();
                break;
            case "stand":
                _music.UnequipInstrument();
                Frame();
                break;
            case "wait":
                for (double ms = 0; ms < double.Parse(words[1], CultureInfo.InvariantCulture); ms += FrameSeconds * 1000d) Frame();
                break;
            case "click":
                Engine.Click(line.Trim().Substring(words[0].Length).Trim());
                Frame();
                string missed = Engine.Unclicked();
                if (missed != null) Console.WriteLine("Nothing on screen says " + missed + ".");
                // The click is taken while the frame is drawn; the next frame shows what it did.
                Frame();
                break;
            case "mouse":
                Engine.MoveMouse(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
                Frame();
                break;
            case "press":
                Engine.Press();
                Frame();
                Console.WriteLine(_input.IsMouseButton0Down ? "The game got the press." : "The press stayed off the game.");
                break;
            case "tab":
                Console.WriteLine(string.Join("  ", Completions(line.TrimStart().Substring(3).TrimStart())));
                break;
            default:
                object[] entry = Entry(words[0]);
                Console.WriteLine(entry == null
                    ? "Unknown command " + words[0] + "."
                    : ((Func<string[], string>)entry[ShellLink.RunIndex])(words.Skip(1).ToArray()));
                Frame();
                break;
        }
    }

    /// <summary>A command's entry, read through the shell mod's own copy of ShellLink.</summary>
    private static object[] Entry(string name) => ShellLink.Table()[name.ToLowerInvariant()] as object[];

    /// <summary>What the shell offers for the last word of the line: command names for the first
    /// word, else what the command's Complete gives.</summary>
    private static string[] Completions(string line)
    {
        string[] words = line.Split(' ');
        string last = words[^1];
        string[] args = words.Skip(1).ToArray();
        string[] offers = args.Length == 0
            ? ShellLink.Table().Keys.Cast<string>().ToArray()
            : (Entry(words[0])?[ShellLink.CompleteIndex] as Func<string[], int, string[]>)?.Invoke(args, args.Length - 1);
        return (offers ?? new string[0]).Where(o => o.StartsWith(last, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    private static void Frame()
    {
        Engine.Frame(FrameSeconds);
        foreach (string key in _music.KeysPlayed)
            Console.WriteLine($"  {Time.realtimeSinceStartupAsDouble,8:0.000}s  {key}");
        _music.KeysPlayed.Clear();
        if (Engine.ScreenText == _screen) return;
        _screen = Engine.ScreenText;
        Console.WriteLine(_screen.Length == 0 ? "[screen is empty]" : "[screen]\n" + string.Join("\n", _screen.Split('\n').Select(l => "  " + l)));
    }
}
