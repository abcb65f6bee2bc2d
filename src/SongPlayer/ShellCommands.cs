/*
 * Registers the song console command in the shared shell table and answers it. Run sends the first
 * word to list, stop or play. Playing resolves the rest of the words to a file through Find, and
 * every result is a one-line reply. Success replies are plain text, problems start with "!" and
 * hints start with "~". Complete offers subcommands and song names for tab completion, using the
 * same file list the window reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using OnTogetherMods.Shared;

namespace SongPlayer
{
    /// <summary>
    /// The "song" console command: lists the songs, plays one by name or
    /// number, and stops it.
    /// </summary>
    internal static class ShellCommands
    {
        public static void Register()
        {
            // The name is lower-cased by ShellLink, so "Song" and "song" reach the same entry.
            ShellLink.Add("song", Plugin.PluginName, "song [name | play <name> | stop]",
                "song lists the songs in your songs folder. song <name> (or song play <name>, or its number) plays one on the instrument you're sitting at; song stop stops it. Others hear it too.",
                Run, Complete);
        }

        private static string Run(string[] args)
        {
            SongWindow window = SongWindow.Instance;
            if (window == null) return "! Song Player isn't ready yet.";

            List<string> files = window.SongFiles();
            // With no words, or with "list", the command lists the songs. This works whether or
            // not the player is seated.
            if (args.Length == 0 || Is(args[0], "list")) return List(window, files);

            // Stop is handled before the seat check, so a song can be stopped after getting up.
            if (Is(args[0], "stop"))
                return window.CommandStop() ? "Stopped." : "~ Nothing's playing.";

            // AtInstrument is false both when the mod is switched off and when nobody is seated,
            // so Enabled is checked again to pick the right hint.
            if (!window.AtInstrument)
                return Plugin.Settings.Enabled.Value
                    ? "! Sit at an instrument first."
                    : "! Song Player is switched off. Click its icon (or open songplayer) to switch it on.";

            // Words are joined back with single spaces, so names with spaces work: "song play my
            // tune" looks up "my tune". "song play" on its own gives an empty name, and Find
            // answers "Which song?".
            IEnumerable<string> words = Is(args[0], "play") ? args.Skip(1) : args;
            string typed = string.Join(" ", words);
            string file = Find(files, typed, out string why);
            if (file == null) return "! " + why;

            string error = window.CommandPlay(file);
            // The error is trimmed of its trailing dots before one is added, so "x has no notes."
            // isn't shown with two full stops.
            if (error != null) return "! " + error.TrimEnd('.') + ".";
            return "Playing " + Path.GetFileNameWithoutExtension(file) + ".";
        }

        private static string List(SongWindow window, List<string> files)
        {
            if (files.Count == 0)
                return "~ No songs yet. Put .mid files in " + Plugin.Settings.Folder() + ".";

            StringBuilder text = new StringBuilder("Your songs:");
            // Numbers start at 1 and follow the same name order as SongFiles. Find maps typed "3"
            // back to files[2].
            for (int i = 0; i < files.Count; i++)
                text.Append('\n').Append(string.Format("  {0,2}  {1}", i + 1, Path.GetFileNameWithoutExtension(files[i])));

            string playing = window.PlayingName;
            text.Append(playing != null
                ? "\n~ Playing: " + playing + ". song stop stops it."
                : "\n~ song <name> plays one, sitting at an instrument.");
            return text.ToString();
        }

        /// <summary>The song a typed number or name picks: an exact name first,
        /// then the start of a name, then any part of one.</summary>
        private static string Find(List<string> files, string typed, out string why)
        {
            why = null;
            if (files.Count == 0)
            {
                why = "No songs yet. Put .mid files in " + Plugin.Settings.Folder() + ".";
                return null;
            }
            if (string.IsNullOrWhiteSpace(typed))
            {
                why = "Which song? song lists them.";
                return null;
            }
            // A name made only of digits is always read as a number. With 5 files, "7" gives "Pick
            // a song from 1 to 5." even if a song is called "7".
            if (int.TryParse(typed, out int number))
            {
                if (number >= 1 && number <= files.Count) return files[number - 1];
                why = string.Format("Pick a song from 1 to {0}.", files.Count);
                return null;
            }

            // The rules are tried from strictest to loosest, and the first one with any match
            // decides. With files "Rain" and "Rainbow", typing "rain" finds exactly one exact
            // match, Rain, even though both start with it.
            Func<string, bool>[] rules =
            {
                name => string.Equals(name, typed, StringComparison.OrdinalIgnoreCase),
                name => name.StartsWith(typed, StringComparison.OrdinalIgnoreCase),
                name => name.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0
            };
            foreach (Func<string, bool> rule in rules)
            {
                List<string> matches = files.Where(f => rule(Path.GetFileNameWithoutExtension(f))).ToList();
                if (matches.Count == 1) return matches[0];
                // A rule that matches several songs stops the search at once, so a looser rule
                // never gets the chance to pick one of them.
                if (matches.Count > 1)
                {
                    why = string.Format("{0} songs match {1}. Type more of the name, or use its number.", matches.Count, typed);
                    return null;
                }
            }

            why = "No song called " + typed + ". song lists them.";
            return null;
        }

        private static bool Is(string word, string expected) =>
            string.Equals(word, expected, StringComparison.OrdinalIgnoreCase);

        private static string[] Complete(string[] args, int index)
        {
            SongWindow window = SongWindow.Instance;
            IEnumerable<string> names = window != null
                ? window.SongFiles().Select(f => Path.GetFileNameWithoutExtension(f))
                : Enumerable.Empty<string>();

            // The first word gets the subcommands followed by every song name. Song names are also
            // offered here because a bare name plays the song.
            if (index == 0) return new[] { "play", "stop", "list" }.Concat(names).ToArray();
            // Only the word after "play" gets song names. Later words, or words after other
            // subcommands, get no suggestions.
            if (index != 1 || args.Length == 0 || !Is(args[0], "play")) return null;
            return names.ToArray();
        }
    }
}
