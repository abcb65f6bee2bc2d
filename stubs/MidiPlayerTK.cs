// Stand-in for the MIDI player toolkit the game ships: only the members Song.Load calls. The file
// itself is read by the NAudio.Midi package; this turns its events into the toolkit's, with times
// in milliseconds through the file's tempo changes, channels counted from 0 (drums on 9) and the
// track's index as Track.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Midi;

namespace MidiPlayerTK
{
    public enum MPTKCommand { NoteOn, PatchChange, MetaEvent }
    public enum MPTKMeta { None, SequenceTrackName }

    public class MPTKEvent
    {
        public MPTKCommand Command;
        public MPTKMeta Meta;
        public long Track;
        public int Channel;
        /// <summary>The note's pitch, or the patch's number.</summary>
        public int Value;
        public int Velocity;
        public float RealTime;
        public long Duration;
        public string Info;
    }

    public class MidiLoad
    {
        public List<MPTKEvent> MPTK_MidiEvents;

        /// <summary>False when the bytes aren't a MIDI file.</summary>
        public bool MPTK_Load(byte[] midiBytesToLoad, bool strict)
        {
            MidiFile file;
            try { file = new MidiFile(new MemoryStream(midiBytesToLoad), strict); }
            catch (Exception e) when (e is FormatException || e is InvalidDataException || e is IOException || e is ArgumentException) { return false; }

            List<TempoEvent> tempos = file.Events.SelectMany(track => track).OfType<TempoEvent>()
                .OrderBy(tempo => tempo.AbsoluteTime).ToList();
            double Ms(long tick)
            {
                // 120 beats a minute until the first tempo change.
                double ms = 0, msPerTick = 500d / file.DeltaTicksPerQuarterNote;
                long at = 0;
                foreach (TempoEvent tempo in tempos.TakeWhile(tempo => tempo.AbsoluteTime < tick))
                {
                    ms += (tempo.AbsoluteTime - at) * msPerTick;
                    at = tempo.AbsoluteTime;
                    msPerTick = tempo.MicrosecondsPerQuarterNote / 1000d / file.DeltaTicksPerQuarterNote;
                }
                return ms + (tick - at) * msPerTick;
            }

            MPTK_MidiEvents = new List<MPTKEvent>();
            for (int track = 0; track < file.Tracks; track++)
                foreach (MidiEvent ev in file.Events[track])
                {
                    MPTKEvent mptk = new MPTKEvent { Track = track, Channel = ev.Channel - 1, RealTime = (float)Ms(ev.AbsoluteTime) };
                    if (ev is NoteOnEvent note && ev.CommandCode == MidiCommandCode.NoteOn)
                    {
                        mptk.Command = MPTKCommand.NoteOn;
                        mptk.Value = note.NoteNumber;
                        mptk.Velocity = note.Velocity;
                        if (note.OffEvent != null) mptk.Duration = (long)(Ms(note.OffEvent.AbsoluteTime) - mptk.RealTime);
                    }
                    else if (ev is PatchChangeEvent patch)
                    {
                        mptk.Command = MPTKCommand.PatchChange;
                        mptk.Value = patch.Patch;
                    }
                    else if (ev is TextEvent text && text.MetaEventType == MetaEventType.SequenceTrackName)
                    {
                        mptk.Command = MPTKCommand.MetaEvent;
                        mptk.Meta = MPTKMeta.SequenceTrackName;
                        mptk.Info = text.Text;
                    }
                    else continue;
                    MPTK_MidiEvents.Add(mptk);
                }
            MPTK_MidiEvents = MPTK_MidiEvents.OrderBy(ev => ev.RealTime).ToList();
            return true;
        }
    }
}

namespace MPTK.NAudio.Midi
{
    public static class PatchChangeEvent
    {
        /// <summary>The General MIDI name of a patch (0 to 127).</summary>
        public static string GetPatchName(int patchNumber) => global::NAudio.Midi.PatchChangeEvent.GetPatchName(patchNumber);
    }
}
