/*
 * Binds the mod's config entries under the Songs and Display sections and works out which folder
 * songs are read from. MaxNotesAtOnce is capped at Performer.KeyCount, so the setting can never
 * ask for more keys at once than an instrument has.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace SongPlayer
{
    internal sealed class Settings
    {
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<string> SongFolder;
        public readonly ConfigEntry<int> MaxNotesAtOnce;
        public readonly ConfigEntry<int> VisibleRows;
        public readonly ConfigEntry<bool> ShowIcon;

        public Settings(ConfigFile config)
        {
            Enabled = config.Bind("Songs", "Enabled", true,
                "Show the song window when you sit at an instrument. The mod's icon at the bottom-right switches this on and off, and it's remembered between games. Switching it off stops a song that's playing.");
            SongFolder = config.Bind("Songs", "SongFolder", "",
                "Folder the song list reads .mid files from. Leave empty to use Music\\On-Together.");
            // The allowed range is 1 to 13 keys. The performer stops pressing new keys once this
            // many are down, but a note that falls on a key already held is always replayed.
            MaxNotesAtOnce = config.Bind("Songs", "MaxNotesAtOnce", 6, new ConfigDescription(
                "The most keys held down at the same time. Extra notes in big chords are skipped, which keeps busy songs from sounding muddy.",
                new AcceptableValueRange<int>(1, Performer.KeyCount)));
            VisibleRows = config.Bind("Display", "VisibleRows", 6, new ConfigDescription(
                "How many songs the window shows before it scrolls.",
                new AcceptableValueRange<int>(3, 15)));
            ShowIcon = config.Bind("Display", "ShowIcon", true,
                "Show a music notes icon in the row of mod icons at the bottom-right, with a green dot while Enabled is on. Clicking it switches Enabled.");
        }

        /// <summary>The folder songs are read from: the configured one, or
        /// On-Together in the user's Music folder.</summary>
        public string Folder()
        {
            string folder = SongFolder.Value;
            // A value of only spaces counts as empty, so it falls back to the default folder
            // instead of being used as a path.
            if (string.IsNullOrWhiteSpace(folder))
            {
                string music = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                // If the system reports no Music folder, Unity's persistent data path takes its
                // place, so the default is always some folder named On-Together.
                if (string.IsNullOrEmpty(music)) music = Application.persistentDataPath;
                folder = Path.Combine(music, "On-Together");
            }
            return folder;
        }
    }
}
