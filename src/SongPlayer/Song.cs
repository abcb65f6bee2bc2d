using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MidiPlayerTK;

namespace SongPlayer
{
    /// <summary>One note of a tune: when it starts and ends, in milliseconds, its MIDI pitch and
    /// its channel (counted from 0).</summary>
    internal struct SongNote
    {
        public float Start;
        public float End;
        public int Pitch;
        public int Channel;
    }

    /// <summary>
    /// One part of a tune: the tracks merged into one sequence of notes, which is
    /// what goes on one instrument.
    /// </summary>
    internal sealed class SongPart
    {
        /// <summary>Shown in the part list. Mostly the tracks' own names.</summary>
        public string Label;
        /// <summary>
        /// Always ordered by Start, since every part is filtered from the list sorted in Load.
        /// Performer and Melody both walk the notes in that order.
        /// </summary>
        public List<SongNote> Notes;
    }

    /// <summary>
    /// A tune, split into the parts it can be played with.
    ///
    /// The channels a song marks as drums are set aside for a drum machine. The
    /// rest become the melodic parts: all of them together, the melody alone
    /// (the highest note at any moment), and each channel on its own.
    /// </summary>
    internal sealed class Song
    {
        /// <summary>The channel General MIDI reserves for drum kits (channel 10 counting from 1).</summary>
        public const int DrumChannel = 9;

        /// <summary>The shortest a note lasts. A few files have notes with no length at all, and one that lasts no time at all can't be played.</summary>
        private const float MinNoteMs = 60f;

        /// <summary>
        /// Notes sounded together within this much of each other are read as one
        /// chord rather than two lines.
        /// </summary>
        private const float ChordMs = 30f;

        public string Name;
        /// <summary>
        /// Measured from the first note's start to the latest note end. For example, a first note
        /// at 500 and a last end at 4500 give 4000.
        /// </summary>
        public float LengthMs;

        /// <summary>The notes for the drum machine. Null if the song doesn't mark any as drums.</summary>
        public SongPart DrumPart;

        /// <summary>The parts that are played as melody, in the order they came out of the file.</summary>
        public List<SongPart> MelodicParts = new List<SongPart>();

        /// <summary>
        /// Returns null with error set when the bytes aren't a readable MIDI file or hold no notes.
        /// A path File.ReadAllBytes can't open throws instead.
        /// </summary>
        public static Song Load(string path, out string error)
        {
            error = null;
            MidiLoad midi = new MidiLoad();
            if (!midi.MPTK_Load(File.ReadAllBytes(path), false) || midi.MPTK_MidiEvents == null)
            {
                error = "isn't a MIDI file the game can read";
                return null;
            }

            List<SongNote> notes = new List<SongNote>();
            // The track of the first note seen on each channel. Later tracks that use the same
            // channel don't change it, and that track's name labels the channel's part.
            Dictionary<int, long> trackOf = new Dictionary<int, long>();
            Dictionary<long, string> trackNames = new Dictionary<long, string>();
            // Only the first patch change on each channel is kept. Later program changes don't
            // affect the part name.
            Dictionary<int, int> programs = new Dictionary<int, int>();

            foreach (MPTKEvent ev in midi.MPTK_MidiEvents)
            {
                // A NoteOn with velocity 0 ends a note in MIDI, so it isn't added as one.
                if (ev.Command == MPTKCommand.NoteOn && ev.Velocity > 0)
                {
                    // A note with no length at RealTime 1000 ends at 1060.
                    notes.Add(new SongNote
                    {
                        Start   = ev.RealTime,
                        // A few files have notes with no length at all.
                        End     = ev.RealTime + Math.Max(ev.Duration, MinNoteMs),
                        Pitch   = ev.Value,
                        Channel = ev.Channel
                    });
                    if (!trackOf.ContainsKey(ev.Channel))
                        trackOf[ev.Channel] = ev.Track;
                }
                else if (ev.Command == MPTKCommand.MetaEvent
                      && ev.Meta == MPTKMeta.SequenceTrackName
                      && !string.IsNullOrWhiteSpace(ev.Info)
                      && !trackNames.ContainsKey(ev.Track))
                {
                    trackNames[ev.Track] = ev.Info.Trim();
                }
                else if (ev.Command == MPTKCommand.PatchChange && !programs.ContainsKey(ev.Channel))
                {
                    programs[ev.Channel] = ev.Value;
                }
            }

            if (notes.Count == 0) { error = "has no notes"; return null; }

            // RealTime is already in milliseconds; put the first note at zero.
            notes.Sort((a, b) => a.Start.CompareTo(b.Start));
            // notes has at least one entry here, because the empty case returned above.
            float first = notes[0].Start;
            float length = 0;
            for (int i = 0; i < notes.Count; i++)
            {
                SongNote n = notes[i];
                n.Start -= first; n.End -= first;
                notes[i] = n;
                length = Math.Max(length, n.End);
            }

            Song song = new Song { Name = Path.GetFileNameWithoutExtension(path), LengthMs = length };

            // Where keeps the sorted order, so the drum and melodic lists stay ordered by Start.
            List<SongNote> drums = notes.Where(n => n.Channel == DrumChannel).ToList();
            if (drums.Count > 0)
                song.DrumPart = new SongPart { Label = "Drums", Notes = drums };

            List<SongNote> melodic = notes.Where(n => n.Channel != DrumChannel).ToList();
            if (melodic.Count > 0)
            {
                song.MelodicParts.Add(new SongPart { Label = "All parts", Notes = melodic });
                song.MelodicParts.Add(new SongPart { Label = "Melody only", Notes = Melody(melodic) });

                // Each channel on its own, for trying one voice at a time. Only
                // worth listing when there are several.
                List<int> channels = melodic.Select(n => n.Channel).Distinct().OrderBy(c => c).ToList();
                // With one channel, its own part would hold exactly the same notes as "All parts".
                if (channels.Count > 1)
                    foreach (int channel in channels)
                        song.MelodicParts.Add(new SongPart
                        {
                            Label = PartName(channel, trackOf, trackNames, programs),
                            Notes = melodic.Where(n => n.Channel == channel).ToList()
                        });
            }

            return song;
        }

        /// <summary>
        /// One note per moment - the top note of each chord, with each note
        /// cut off where the next one starts (but never shorter than the
        /// shortest note).
        /// </summary>
        private static List<SongNote> Melody(List<SongNote> notes)
        {
            // Collapse each chord to its top note.
            List<SongNote> melody = new List<SongNote>();
            for (int i = 0; i < notes.Count;)
            {
                SongNote top = notes[i];
                int next = i + 1;
                // The window is measured from the group's first note, not the previous one. Notes
                // at 0, 20 and 40 make a chord of 0 and 20, and 40 starts a new group.
                while (next < notes.Count && notes[next].Start - notes[i].Start <= ChordMs)
                {
                    // Strictly higher, so when pitches are equal the earliest note in the group is
                    // kept.
                    if (notes[next].Pitch > top.Pitch) top = notes[next];
                    next++;
                }
                melody.Add(top);
                i = next;
            }

            for (int i = 0; i + 1 < melody.Count; i++)
            {
                SongNote n = melody[i];
                // Example: a note from 0 to 500 followed by one at 300 ends at 300. If the next
                // note starts at 40 instead, the end is held at 60. The last note keeps its own
                // end.
                n.End = Math.Max(n.Start + MinNoteMs, Math.Min(n.End, melody[i + 1].Start));
                melody[i] = n;
            }
            return melody;
        }

        private static string PartName(int channel, Dictionary<int, long> trackOf,
                                       Dictionary<long, string> trackNames, Dictionary<int, int> programs)
        {
            // Track name first, then the General MIDI patch name, then the channel number counted
            // from 1.
            if (trackOf.TryGetValue(channel, out long track) && trackNames.TryGetValue(track, out string name))
                return name;
            if (programs.TryGetValue(channel, out int patch))
                try { return MPTK.NAudio.Midi.PatchChangeEvent.GetPatchName(patch); } catch (Exception) { }
            return "Channel " + (channel + 1);
        }
    }
}
