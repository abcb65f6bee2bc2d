using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Midi;
using OnTogetherMods.Shared;
using SongPlayer;
using UnityEngine;
using Xunit;

// Harmony's patches, the AppDomain command table and SongWindow.Instance are shared by the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SongPlayer.Tests
{
    /// <summary>The plug-in loaded as the example host loads it, in a folder of its own whose
    /// config file points SongFolder at its songs folder.</summary>
    internal sealed class Game : IDisposable
    {
        private readonly string _home = Environment.CurrentDirectory;
        private readonly TextWriter _stdout = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private readonly GameObject _manager, _player;
        public readonly string Folder = Directory.CreateTempSubdirectory("songplayer").FullName;
        public readonly MusicManager Music;
        public readonly InputManager Input;

        public Game(string config = "")
        {
            Directory.CreateDirectory(Songs);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[Songs]\nSongFolder = " + Songs + "\n" + config);
            Environment.CurrentDirectory = Folder;
            Console.SetOut(_log);
            _manager = new GameObject("BepInEx_Manager");
            _manager.AddComponent<Plugin>();
            _player = new GameObject("Player");
            Music = _player.AddComponent<MusicManager>();
            Input = _player.AddComponent<InputManager>();
        }

        public string Songs => Path.Combine(Folder, "songs");
        public string ConfigPath => Path.Combine(Folder, "BepInEx", "config", Plugin.PluginGuid + ".cfg");
        public string Log => _log.ToString();

        /// <summary>Runs frames of 1/60 s for ms of game time, and gives the screen's text.</summary>
        public string Wait(double ms)
        {
            for (double t = 0; t < ms; t += 1000d / 60d) Engine.Frame(1d / 60d);
            return Engine.ScreenText;
        }

        /// <summary>Clicks the control on screen with that text, and gives the next frame's screen.</summary>
        public string Click(string text)
        {
            Engine.Click(text);
            Wait(1);
            Assert.Null(Engine.Unclicked());
            return Wait(1);
        }

        /// <summary>The "song" entry, read from the AppDomain table as the console shell reads it.</summary>
        private static object[] Entry => (object[])((Hashtable)AppDomain.CurrentDomain.GetData(ShellLink.CommandsKey))["song"];

        /// <summary>Types "song" and the words into the console.</summary>
        public string Command(params string[] words) => ((Func<string[], string>)Entry[ShellLink.RunIndex])(words);

        /// <summary>The console's completions for the word at index.</summary>
        public string[] Complete(int index, params string[] words) =>
            ((Func<string[], int, string[]>)Entry[ShellLink.CompleteIndex])(words, index);

        /// <summary>Presses the left button at x, y (from the top-left); whether the game got it.</summary>
        public bool Press(float x, float y)
        {
            Engine.MoveMouse(x, y);
            Engine.Press();
            Wait(1);
            return Input.IsMouseButton0Down;
        }

        /// <summary>The keys played since the last call.</summary>
        public List<string> Keys()
        {
            List<string> keys = Music.KeysPlayed.ToList();
            Music.KeysPlayed.Clear();
            return keys;
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(_manager);
            UnityEngine.Object.Destroy(_player);
            Console.SetOut(_stdout);
            Environment.CurrentDirectory = _home;
            Directory.Delete(Folder, true);
        }

        /// <summary>A tune of three channels: a named lead, a bass known by its patch (Acoustic
        /// Bass) and drums.</summary>
        public void WriteTune(string name) => WriteSong(Path.Combine(Songs, name + ".mid"),
            (0, "Lead", -1, new[] { (72, 0, 400), (74, 500, 400), (76, 1000, 400), (77, 1500, 400) }),
            (1, null, 32, new[] { (48, 0, 900), (43, 1000, 900) }),
            (9, null, -1, new[] { (36, 0, 100), (38, 1000, 100) }));

        /// <summary>500 ticks a beat at the default 120 beats a minute: a tick is a millisecond.
        /// Each track: its channel from 0, its name or null, its patch or -1, its notes as
        /// (pitch, start, length).</summary>
        public static void WriteSong(string path, params (int Channel, string Name, int Patch, (int, int, int)[] Notes)[] tracks)
        {
            MidiEventCollection midi = new MidiEventCollection(1, 500);
            foreach (var track in tracks)
            {
                IList<MidiEvent> events = midi.AddTrack();
                if (track.Name != null) events.Add(new TextEvent(track.Name, MetaEventType.SequenceTrackName, 0));
                if (track.Patch >= 0) events.Add(new PatchChangeEvent(0, track.Channel + 1, track.Patch));
                foreach ((int pitch, int start, int length) in track.Notes)
                {
                    NoteOnEvent on = new NoteOnEvent(start, track.Channel + 1, pitch, 100, length);
                    events.Add(on);
                    events.Add(on.OffEvent);
                }
                events.Add(new MetaEvent(MetaEventType.EndTrack, 0, events.Max(e => e.AbsoluteTime)));
            }
            midi.PrepareForExport();
            MidiFile.Export(path, midi);
        }
    }
}
