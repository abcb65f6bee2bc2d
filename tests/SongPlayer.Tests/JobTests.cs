/*
 * Drives the Song Player plug-in the way a player would. Each test builds a Game, optionally from
 * config text, writes tunes into its songs folder, and equips or unequips an instrument. It then
 * advances time with Wait and checks four things: the drawn screen text, the keys played, the
 * saved config file and the log. SongWindow.Instance, SongWindow.Music and Plugin.Settings are
 * static, so each test makes its own Game in a using block to have it disposed before the next
 * test builds one.
 */
using System.IO;
using System.Linq;
using OnTogetherMods.Shared;
using Xunit;

namespace SongPlayer.Tests
{
    /// <summary>One test a job of shared/JOBS.md, through the plug-in as the host loads it.</summary>
    public class JobTests
    {
        /// <summary>
        /// The first key event of a tune written by WriteTune once it is moved onto the piano:
        /// pitch 72 lands on key 0.
        /// </summary>
        private const string Piano = "play Piano key 0 (pitch 72)";

        [Fact]
        public void PluginLoads()
        {
            using Game game = new Game("MaxNotesAtOnce = 4\n");
            string config = File.ReadAllText(game.ConfigPath);
            // Each Bind in the config stub rewrites the file, so once the plug-in has loaded, the
            // file holds all five settings with their current values.
            foreach (string line in new[] { "Enabled = true", "SongFolder = " + game.Songs, "MaxNotesAtOnce = 4", "VisibleRows = 6", "ShowIcon = true" })
                Assert.Contains(line, config);
            Assert.Equal("SongPlayer", SongWindow.Instance.gameObject.name);
            // This is the command that Command and Complete drive in SongCommand below.
            Assert.Contains("song", ShellLink.Table().Keys.Cast<string>());
            Assert.Contains("Song Player 0.2.5 loaded. Sit at an instrument to open the song list. Songs folder: " + game.Songs, game.Log);
            game.Music.EquipInstrument(InstrumentType.Piano);
            // Equipping an instrument hands this test's MusicManager to SongWindow's static Music.
            Assert.Same(game.Music, SongWindow.Music);
        }

        [Fact]
        public void WindowOpensAtAnInstrument()
        {
            using Game game = new Game("[Display]\nVisibleRows = 3\n");
            // The tunes are written out of order. The list shows them sorted by name, and with
            // VisibleRows at 3 it shows A, B and C, leaving D as "1 more".
            foreach (string name in new[] { "D", "B", "A", "C" }) game.WriteTune(name);
            Assert.DoesNotContain("window", game.Wait(20));
            game.Music.EquipInstrument(InstrumentType.Piano);
            Assert.Contains("  [A]\n  [B]\n  [C]\n  (1 more: scroll)", game.Wait(20));
            game.Music.UnequipInstrument();
            Assert.DoesNotContain("window", game.Wait(20));

            // With the folder emptied, the next opening shows the empty-folder message, so the
            // list from the first opening is not reused.
            foreach (string file in Directory.GetFiles(game.Songs)) File.Delete(file);
            game.Music.EquipInstrument(InstrumentType.Piano);
            Assert.Contains("No songs yet. Put .mid files in " + game.Songs + ".", game.Wait(20));
        }

        [Fact]
        public void SongPlaysOnTheInstrument()
        {
            using Game game = new Game();
            game.WriteTune("Tune");
            game.Music.EquipInstrument(InstrumentType.Piano);
            game.Wait(20);
            // Clicking a song lists the part choices with All parts selected: All parts, then
            // Melody only, then each part by name.
            Assert.Contains("(x) All parts\n  ( ) Melody only\n  ( ) Lead\n  ( ) Acoustic Bass\n  [Stop]", game.Click("Tune"));
            // 1200 ms covers the whole tune, so the key list below holds every note of it.
            game.Wait(1200);
            // Moved up an octave, where the lead fits; the bass folds onto the same keys.
            Assert.Equal(new[] { Piano, "stop Piano key 0 (pitch 72)", Piano, "play Piano key 2 (pitch 74)",
                "stop Piano key 0 (pitch 72)", "stop Piano key 2 (pitch 74)", "play Piano key 4 (pitch 76)", "play Piano key 7 (pitch 79)" },
                game.Keys());

            game.Click("Melody only");
            Assert.DoesNotContain("Playing:", game.Wait(1000));
            // The held keys are let go and the melody goes on from the same point, to its end.
            Assert.Equal(new[] { "stop Piano key 4 (pitch 76)", "stop Piano key 7 (pitch 79)", "play Piano key 5 (pitch 77)", "stop Piano key 5 (pitch 77)" },
                game.Keys());
        }

        [Fact]
        public void IconSwitchesTheModOnAndOff()
        {
            using Game game = new Game();
            game.WriteTune("Tune");
            game.Music.EquipInstrument(InstrumentType.Piano);
            game.Wait(20);
            game.Click("Tune");
            game.Wait(100);
            // This call discards the keys played so far, so the check after the icon click sees
            // only the stop of the held key.
            game.Keys();

            // Clicking the icon switches the mod off. The window and the green dot go, the held
            // key is let go, and Enabled is saved as false.
            string screen = game.Click("Song Player");
            Assert.DoesNotContain("window", screen);
            Assert.DoesNotContain("green dot", screen);
            Assert.Equal(new[] { "stop Piano key 0 (pitch 72)" }, game.Keys());
            // The stub's Value setter saves the file at once, which is why the new value can be
            // read back straight away.
            Assert.Contains("Enabled = false", File.ReadAllText(game.ConfigPath));

            screen = game.Click("Song Player");
            Assert.Contains("window", screen);
            Assert.Contains("green dot", screen);
            Assert.Contains("Enabled = true", File.ReadAllText(game.ConfigPath));
        }

        [Fact]
        public void ClicksOnTheWindowStayOffTheGame()
        {
            using Game game = new Game();
            game.Music.EquipInstrument(InstrumentType.Piano);
            Assert.Contains("window \"Song Player\" at 1580,80 320x", game.Wait(20));
            // Press tells whether the press reaches the game. The point 1700,100 lies inside the
            // window (x from 1580 to 1900), so it is kept from the game, while 100,100 lies
            // outside it.
            Assert.False(game.Press(1700, 100));
            Assert.True(game.Press(100, 100));
            game.Music.UnequipInstrument();
            game.Wait(20);
            // Once the window is closed, the same point reaches the game again.
            Assert.True(game.Press(1700, 100));
        }

        [Fact]
        public void SongCommand()
        {
            using Game game = new Game();
            game.WriteTune("Tune");
            Assert.Equal("! Sit at an instrument first.", game.Command("Tune"));
            game.Music.EquipInstrument(InstrumentType.Piano);
            game.Wait(20);
            // At the first word, completion offers the subcommands followed by the song names.
            // After "play", it offers only the song names.
            Assert.Equal(new[] { "play", "stop", "list", "Tune" }, game.Complete(0, ""));
            Assert.Equal(new[] { "Tune" }, game.Complete(1, "play", ""));

            // The lower-case "tune" still finds the song Tune.
            Assert.Equal("Playing Tune.", game.Command("play", "tune"));
            game.Wait(20);
            Assert.Contains(Piano, game.Keys());
            // With no arguments, the command lists the songs by number and ends with what is
            // playing.
            Assert.EndsWith("   1  Tune\n~ Playing: Tune. song stop stops it.", game.Command());
            Assert.Equal("Stopped.", game.Command("stop"));
            Assert.Equal(new[] { "stop Piano key 0 (pitch 72)" }, game.Keys());
            Assert.Equal("~ Nothing's playing.", game.Command("stop"));

            // Switching the mod off through its setting, with no icon click, also makes the
            // command refuse.
            Plugin.Settings.Enabled.Value = false;
            Assert.StartsWith("! Song Player is switched off.", game.Command("1"));
        }
    }
}
