/*
 * Checks, one at a time, the pieces the jobs rely on. These are Song.Load reading MIDI files
 * written by Game.WriteSong; the Performer driven frame by frame against a bare MusicManager; the
 * window stopping playback; the song command picking a song; the ClickBlocker's placement; and the
 * icon bar. Perform builds its own GameObject and Performer and needs no Game, while the other
 * tests go through Game as JobTests does.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using OnTogetherMods.Shared;
using UnityEngine;
using Xunit;

namespace SongPlayer.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void SongLoadSplitsTheParts()
        {
            string folder = Directory.CreateTempSubdirectory("songs").FullName;
            string path = Path.Combine(folder, "Many.mid");
            // Each tuple gives a channel, a track name, a program (-1 for none) and notes as
            // (pitch, start, length). Channel 9 is the General MIDI drum channel, and program 32
            // is the General MIDI Acoustic Bass.
            Game.WriteSong(path,
                (0, "Lead", -1, new[] { (72, 200, 600), (76, 220, 600), (74, 700, 400) }),
                (1, null, 32, new[] { (48, 200, 900) }),
                (2, null, -1, new[] { (60, 705, 50) }),
                (9, null, -1, new[] { (36, 200, 100) }));
            Song song = Song.Load(path, out string error);
            Assert.Null(error);
            // The expected times are 200 ms earlier than written: the bass starts at 200 and lasts
            // 900, so it ends at 1100, which is 900 after the first note.
            Assert.Equal(900f, song.LengthMs);
            Assert.Equal(new[] { 36 }, song.DrumPart.Notes.Select(n => n.Pitch));
            Assert.Equal(new[] { "All parts", "Melody only", "Lead", "Acoustic Bass", "Channel 3" }, song.MelodicParts.Select(p => p.Label));
            Assert.Equal(new[] { 48, 60, 72, 74, 76 }, song.MelodicParts[0].Notes.Select(n => n.Pitch).OrderBy(p => p));
            // Each chord collapses to its top note, cut off where the next one starts.
            Assert.Equal(new[] { (76, 20f, 500f), (74, 500f, 900f) }, song.MelodicParts[1].Notes.Select(n => (n.Pitch, n.Start, n.End)));

            Game.WriteSong(path, (0, null, -1, new[] { (60, 0, 100) }));
            song = Song.Load(path, out error);
            // When there is a single unnamed channel, no part of its own is listed beside the two
            // general choices.
            Assert.Equal(new[] { "All parts", "Melody only" }, song.MelodicParts.Select(p => p.Label));
            Assert.Null(song.DrumPart);

            Game.WriteSong(path, (0, "Empty", -1, new (int, int, int)[0]));
            Assert.Null(Song.Load(path, out error));
            Assert.Equal("has no notes", error);
            File.WriteAllText(path, "not a tune");
            Assert.Null(Song.Load(path, out error));
            Assert.Equal("isn't a MIDI file the game can read", error);
            Directory.Delete(folder, true);
        }

        /// <summary>Plays the notes (pitch, start, end) to their end and gives the keys played.</summary>
        private static List<string> Perform(InstrumentType instrument, int maxNotesAtOnce, params (int Pitch, float Start, float End)[] notes)
        {
            GameObject game = new GameObject("Game");
            MusicManager music = game.AddComponent<MusicManager>();
            music.EquipInstrument(instrument);
            Performer performer = new Performer();
            performer.Play(music, instrument, notes.Select(n => new SongNote { Pitch = n.Pitch, Start = n.Start, End = n.End }).ToList(), 0f);
            // The loop runs until Tick reports that the performer has stopped, or until 600 frames
            // of 1/60 s (ten seconds) have passed. If the notes run past that, the assertion below
            // fails.
            for (int frame = 0; frame < 600 && performer.Tick(maxNotesAtOnce); frame++) Engine.Frame(1d / 60d);
            Assert.False(performer.IsPlaying);
            // Destroying the GameObject keeps this MusicManager out of later tests.
            Object.Destroy(game);
            return music.KeysPlayed;
        }

        [Fact]
        public void PerformerFoldsNotesOntoTheKeysOfTheBestOctave()
        {
            // Most notes fit from 48, an octave down; 67 and 30 fold in from above and below.
            List<string> keys = Perform(InstrumentType.Piano, 6, (48, 0, 100), (50, 100, 200), (67, 200, 300), (30, 300, 400));
            // Keys count up from the chosen octave's base of 48. So 67 drops an octave to 55,
            // which is key 7, and 30 rises two octaves to 54, which is key 6.
            Assert.Equal(new[] { "play Piano key 0 (pitch 48)", "play Piano key 2 (pitch 50)", "play Piano key 7 (pitch 55)", "play Piano key 6 (pitch 54)" },
                keys.Where(key => key.StartsWith("play")));
        }

        [Fact]
        public void PerformerHoldsAtMostMaxNotesAndStrikesAHeldKeyAgain()
        {
            List<string> keys = Perform(InstrumentType.Piano, 2, (60, 0, 500), (62, 0, 500), (64, 0, 500), (60, 200, 400));
            // With at most two notes held, 64 comes third at time 0 and is never played. At 200
            // the second 60 stops key 0 and strikes it again instead of using another key, and its
            // stop at 400 comes before 62's stop at 500.
            Assert.Equal(new[] { "play Piano key 0 (pitch 60)", "play Piano key 2 (pitch 62)", "stop Piano key 0 (pitch 60)",
                "play Piano key 0 (pitch 60)", "stop Piano key 0 (pitch 60)", "stop Piano key 2 (pitch 62)" }, keys);
        }

        [Fact]
        public void PerformerPlaysDrumsOnTheirKeysOrStandIns()
        {
            // 49 (crash) stands in as 46, 35 as 36; 81 has no key and no stand-in.
            List<string> keys = Perform(InstrumentType.DrumSet, 6, (38, 0, 100), (49, 100, 200), (81, 200, 300), (35, 300, 400));
            Assert.Equal(new[] { "play DrumSet key 2 (pitch 38)", "play DrumSet key 10 (pitch 46)", "play DrumSet key 0 (pitch 36)" },
                keys.Where(key => key.StartsWith("play")));
        }

        [Fact]
        public void WindowStopsOnStopStandingAndTheInstrumentGoingAway()
        {
            using Game game = new Game();
            game.WriteTune("Tune");
            File.WriteAllText(Path.Combine(game.Songs, "Broken.mid"), "not a tune");
            game.Music.EquipInstrument(InstrumentType.DrumSet);
            game.Wait(20);
            Assert.Contains("Broken isn't a MIDI file the game can read.", game.Click("Broken"));
            // On the drum set, the tune offers only its drum part.
            Assert.Contains("Playing: Tune\n  (x) Drums\n  [Stop]", game.Click("Tune"));
            Assert.Equal(new[] { "play DrumSet key 0 (pitch 36)" }, game.Keys());
            Assert.DoesNotContain("Playing:", game.Click("Stop"));
            Assert.Equal(new[] { "stop DrumSet key 0 (pitch 36)" }, game.Keys());

            game.Click("Tune");
            // Unequipping while the tune plays lets go of the held key.
            game.Music.UnequipInstrument();
            game.Wait(20);
            Assert.Equal(new[] { "play DrumSet key 0 (pitch 36)", "stop DrumSet key 0 (pitch 36)" }, game.Keys());

            game.Music.EquipInstrument(InstrumentType.DrumSet);
            game.Wait(20);
            game.Click("Tune");
            Object.Destroy(game.Music);
            game.Wait(20);
            // The MusicManager going away, rather than an unequip, also clears what the window
            // reports as playing.
            Assert.Null(SongWindow.Instance.PlayingName);
        }

        [Fact]
        public void FindPicksNumberThenExactThenStartThenAnyPart()
        {
            using Game game = new Game();
            // The list is sorted by name, so "Other Song" is 1, "Song" is 2 and "Song 2" is 3.
            foreach (string name in new[] { "Song", "Song 2", "Other Song" }) game.WriteTune(name);
            game.Music.EquipInstrument(InstrumentType.Piano);
            game.Wait(20);
            Assert.Equal("Playing Song 2.", game.Command("3"));
            Assert.Equal("Playing Song.", game.Command("song"));
            Assert.Equal("Playing Other Song.", game.Command("oth"));
            // The words are joined into "g 2", which is found only inside "Song 2".
            Assert.Equal("Playing Song 2.", game.Command("g", "2"));
            // "so" starts two names. The start match is taken before the any-part match that would
            // add "Other Song", so two songs match. "ng" falls through to the any-part match and
            // finds all three.
            Assert.Equal("! 2 songs match so. Type more of the name, or use its number.", game.Command("so"));
            Assert.Equal("! 3 songs match ng. Type more of the name, or use its number.", game.Command("ng"));
            Assert.Equal("! Pick a song from 1 to 3.", game.Command("4"));
            Assert.Equal("! No song called zzz. song lists them.", game.Command("zzz"));
            Assert.Equal("! Which song? song lists them.", game.Command("play"));
        }

        [Fact]
        public void ClickBlockerSitsOverTheWindowTurnedRound()
        {
            ClickBlocker blocker = new ClickBlocker("Blocker");
            // The rect uses the GUI's y, which counts down from the top, while the blocker's area
            // counts up from the bottom. For a screen 1080 high, y 100 with height 200 becomes
            // 1080 - 100 - 200 = 780.
            blocker.Update(true, new Rect(50f, 100f, 300f, 200f));
            // The area is private, so it is read by reflection.
            RectTransform area = (RectTransform)typeof(ClickBlocker).GetField("_area", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(blocker);
            Assert.Equal((50f, 780f, 300f, 200f), (area.anchoredPosition.x, area.anchoredPosition.y, area.sizeDelta.x, area.sizeDelta.y));
            Assert.True(area.transform.parent.gameObject.activeSelf);
            blocker.Update(false, new Rect(50f, 100f, 300f, 200f));
            // Hiding deactivates the parent object rather than moving the area, so the last
            // position is kept.
            Assert.False(area.transform.parent.gameObject.activeSelf);
            blocker.Destroy();
        }

        [Fact]
        public void IconBarDrawsNoHiddenIconAndKeepsClicksOnItOffTheGame()
        {
            using (Game game = new Game("[Display]\nShowIcon = false\n"))
            {
                Assert.DoesNotContain("[Song Player] icon", game.Wait(20));
                // With ShowIcon off, nothing is drawn, and a press on the icon's spot reaches the
                // game.
                Assert.True(game.Press(1890f, 1050f));
            }
            using (Game game = new Game())
            {
                Assert.Contains("[Song Player] icon at 1884,1044 32x32", game.Wait(20));
                // The point 1890,1050 lies inside the icon at 1884,1044 (32 by 32), so it is kept
                // from the game.
                Assert.False(game.Press(1890f, 1050f));
            }
        }
    }
}
