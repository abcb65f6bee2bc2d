using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using OnTogetherMods.Shared;
using UnityEngine;

namespace SongPlayer
{
    /// <summary>
    /// The mod's icon, one string per row of pixels.
    /// </summary>
    internal static class Icon
    {
        /// <summary>
        /// 16 rows, each 16 characters long.
        /// </summary>
        public static readonly string[] Pixels =
        {
            "................", "................", ".....KKKKKKKKKK.", ".....KYYYYYYYYK.",
            ".....KYYYYYYYYK.", ".....KYKKKKKKYK.", ".....KYK....KYK.",
            ".....KYK....KYK.", ".....KYK....KYK.", ".....KYK....KYK.",
            "..KKKKYK.KKKKYK.", ".KWYYYYKKWYYYYK.", ".KYYYYyKKYYYYyK.",
            "..KKKKK..KKKKK..", "................", "................",
        };
    }

    /// <summary>
    /// The song window. While the player sits at an instrument it lists the songs, plays the one
    /// picked on that instrument through Performer, and keeps clicks on it off the game.
    /// </summary>
    internal sealed class SongWindow : MonoBehaviour
    {
        private const int WindowId = 0x50e6;
        private const float Width = 320f;
        private const float RowHeight = 24f;

        /// <summary>The live window.</summary>
        public static SongWindow Instance { get; private set; }

        /// <summary>The MusicManager of the last EquipInstrument.</summary>
        public static MusicManager Music;

        /// <summary>Whether the pointer is over the open window, whose clicks the game mustn't get.</summary>
        public static bool IsMouseOver => Instance != null && Instance._shown && ClickBlocker.MouseIn(Instance._rect);

        private readonly Performer _performer = new Performer();
        private ClickBlocker _blocker;
        private Rect _rect;
        private Vector2 _scroll;
        private bool _shown;
        /// <summary>The song files, read each time the window opens.</summary>
        private List<string> _files = new List<string>();
        private Song _song;
        /// <summary>The song's parts for the instrument it plays on, and the one picked.</summary>
        private List<SongPart> _parts;
        private int _part;
        private InstrumentType _instrument;
        private string _error;

        public bool AtInstrument => Plugin.Settings.Enabled.Value && Music != null && Music.IsSitting;

        /// <summary>The song that plays, or null.</summary>
        public string PlayingName => _performer.IsPlaying ? _song.Name : null;

        private void Awake()
        {
            Instance = this;
            _blocker = new ClickBlocker("SongPlayer ClickBlocker");
            _rect = new Rect(Screen.width - Width - 20f, 80f, Width, 0f);
            Settings settings = Plugin.Settings;
            IconBar.Add(Plugin.PluginName, Icon.Pixels, () => settings.ShowIcon.Value, () => settings.Enabled.Value,
                () => settings.Enabled.Value = !settings.Enabled.Value);
        }

        private void OnDestroy()
        {
            _performer.Stop();
            _blocker.Destroy();
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            bool at = AtInstrument;
            if (_performer.IsPlaying)
            {
                // With the instrument gone there is nothing to let go of keys on.
                if (Music == null) _performer.Forget();
                else if (!at) _performer.Stop();
                else _performer.Tick(Plugin.Settings.MaxNotesAtOnce.Value);
            }
            if (at && !_shown) _files = SongFiles();
            _shown = at;
            _blocker.Update(_shown, _rect);
        }

        private void OnGUI()
        {
            if (_shown) _rect = GUILayout.Window(WindowId, new Rect(_rect.x, _rect.y, Width, 0f), DrawWindow, Plugin.PluginName);
        }

        private void DrawWindow(int id)
        {
            if (_files.Count == 0)
                GUILayout.Label("No songs yet. Put .mid files in " + Plugin.Settings.Folder() + ".");
            else
            {
                int rows = Mathf.Min(_files.Count, Plugin.Settings.VisibleRows.Value);
                _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(rows * RowHeight));
                foreach (string file in _files)
                    if (GUILayout.Button(Path.GetFileNameWithoutExtension(file), GUILayout.Height(RowHeight)))
                        CommandPlay(file);
                GUILayout.EndScrollView();
            }

            if (PlayingName != null)
            {
                GUILayout.Label("Playing: " + PlayingName);
                for (int i = 0; i < _parts.Count; i++)
                    if (GUILayout.Toggle(i == _part, _parts[i].Label) && i != _part) PickPart(i);
                if (GUILayout.Button("Stop")) _performer.Stop();
            }
            if (_error != null) GUILayout.Label(_error);
        }

        /// <summary>The .mid files in the songs folder, ordered by name.</summary>
        public List<string> SongFiles()
        {
            string folder = Plugin.Settings.Folder();
            if (!Directory.Exists(folder)) return new List<string>();
            return Directory.GetFiles(folder, "*.mid")
                .OrderBy(Path.GetFileNameWithoutExtension, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Plays a song on the instrument being sat at: the drum part on the drum set,
        /// else all the melodic parts until another is picked.</summary>
        /// <returns>Why it can't, or null.</returns>
        public string CommandPlay(string file)
        {
            _performer.Stop();
            string name = Path.GetFileNameWithoutExtension(file);
            Song song = Song.Load(file, out string error);
            if (song == null) return _error = name + " " + error + ".";

            _instrument = Music.CurrentInstrument;
            _parts = _instrument != InstrumentType.DrumSet ? song.MelodicParts
                : song.DrumPart != null ? new List<SongPart> { song.DrumPart } : new List<SongPart>();
            if (_parts.Count == 0) return _error = name + " has no part for the " + _instrument + ".";

            _song = song;
            _part = 0;
            _performer.Play(Music, _instrument, _parts[0].Notes, 0f);
            return _error = null;
        }

        /// <summary>Switches to another part, going on from the same point in the song.</summary>
        private void PickPart(int part)
        {
            _part = part;
            _performer.Play(Music, _instrument, _parts[part].Notes, _performer.PositionMs);
        }

        /// <summary>Whether anything was playing.</summary>
        public bool CommandStop()
        {
            bool playing = _performer.IsPlaying;
            _performer.Stop();
            return playing;
        }
    }

    /// <summary>
    /// Remembers which instrument is being sat at, so the list only appears when
    /// there's somewhere to play it.
    /// </summary>
    [HarmonyPatch(typeof(MusicManager), "EquipInstrument")]
    internal static class EquipInstrumentPatch
    {
        /// <summary>
        /// Runs after the game's EquipInstrument, so the last MusicManager to equip an instrument
        /// is the one songs go to.
        /// </summary>
        private static void Postfix(MusicManager __instance) { SongWindow.Music = __instance; }
    }

    /// <summary>
    /// Keeps a click on the song window from reaching the instrument
    /// underneath it.
    /// </summary>
    [HarmonyPatch(typeof(InputManager), "Update")]
    internal static class InputPatch
    {
        /// <summary>
        /// Runs after the game's own Update has set the mouse state for this frame. Clearing it
        /// here hides the press from whatever reads it later in the frame.
        /// </summary>
        private static void Postfix(InputManager __instance)
        {
            if (SongWindow.IsMouseOver)
                SetMouse0Down(__instance, false);
        }
        /// <summary>
        /// An open-instance delegate built once: the first argument is the InputManager. It is
        /// created when this class is first used, so a setter that isn't found fails then.
        /// </summary>
        private static readonly Action<InputManager, bool> SetMouse0Down =
            (Action<InputManager, bool>)Delegate.CreateDelegate(
                typeof(Action<InputManager, bool>),
                AccessTools.PropertySetter(typeof(InputManager), "IsMouseButton0Down"));
    }

    /// <summary>
    /// Plays a list of notes on the instrument being sat at through the game's
    /// own PlayNoteMaster/StopNoteMaster, so others in the room hear it too,
    /// and holds each key until its note is over.
    /// </summary>
    internal sealed class Performer
    {
        /// <summary>The keys an instrument has.</summary>
        public const int KeyCount = 13;

        private MusicManager _music;
        private InstrumentType _instrument;
        private List<SongNote> _notes;
        private int _next;
        /// <summary>
        /// Realtime seconds at which song position 0 would have been.
        /// </summary>
        private double _startTime;
        /// <summary>
        /// The pitch that sounds on key 0. It is read from the game's octave shift and compared
        /// straight with MIDI pitch numbers.
        /// </summary>
        private int _lowest;

        // When each key is to be let go, in song milliseconds. -1 is up.
        private readonly float[] _heldUntil = new float[KeyCount];

        /// <summary>
        /// Private per-instrument lists in MusicManager, indexed by (int)InstrumentType.
        /// </summary>
        private static readonly AccessTools.FieldRef<MusicManager, List<int>> OctaveShifts =
            AccessTools.FieldRefAccess<MusicManager, List<int>>("_octaveShifts");
        private static readonly AccessTools.FieldRef<MusicManager, List<int>> MinOctaves =
            AccessTools.FieldRefAccess<MusicManager, List<int>>("_minOctaves");
        private static readonly AccessTools.FieldRef<MusicManager, List<int>> MaxOctaves =
            AccessTools.FieldRefAccess<MusicManager, List<int>>("_maxOctaves");

        /// <summary>
        /// General MIDI drum pitches paired with others to try, nearest first,
        /// when the pitch itself falls outside the drum machine's keys.
        /// </summary>
        private static readonly Dictionary<int, int[]> DrumStandIns = new Dictionary<int, int[]>
        {
            { 35, new[] { 36 } }, { 36, new[] { 35 } },
            { 37, new[] { 38, 40 } }, { 38, new[] { 40 } }, { 39, new[] { 38, 40 } }, { 40, new[] { 38 } },
            { 41, new[] { 43, 45 } }, { 43, new[] { 41, 45 } }, { 45, new[] { 47, 43 } },
            { 47, new[] { 45, 48 } }, { 48, new[] { 47, 50 } }, { 50, new[] { 48, 47 } },
            { 42, new[] { 44, 46 } }, { 44, new[] { 42, 46 } }, { 46, new[] { 42, 44 } },
            { 49, new[] { 57, 46, 42 } }, { 57, new[] { 49, 46, 42 } },
            { 52, new[] { 49, 57, 46 } }, { 55, new[] { 49, 57, 46 } },
            { 51, new[] { 59, 53, 42 } }, { 53, new[] { 51, 59, 42 } }, { 59, new[] { 51, 53, 42 } }
        };

        /// <summary>
        /// All keys start up.
        /// </summary>
        public Performer() { ClearKeys(); }

        public bool IsPlaying => _notes != null;

        /// <summary>Where the song is up to, in milliseconds.</summary>
        public float PositionMs => IsPlaying ? (float)((Time.realtimeSinceStartupAsDouble - _startTime) * 1000d) : 0;

        /// <summary>Starts the song fromMs in. Away from the drum machine, the
        /// instrument is first moved to the octave most of the song fits in.</summary>
        public void Play(MusicManager music, InstrumentType instrument, List<SongNote> notes, float fromMs)
        {
            Stop();
            _music = music;
            _instrument = instrument;
            // The drum machine is never moved; the game's current shift is used as it is.
            _lowest = instrument == InstrumentType.DrumSet ? CurrentShift() : MoveToBestOctave(notes);
            _next = 0;
            while (_next < notes.Count && notes[_next].Start < fromMs) _next++;
            _notes = notes;
            // With fromMs 5000, the start is set five seconds in the past, so PositionMs reads
            // 5000 straight away.
            _startTime = Time.realtimeSinceStartupAsDouble - fromMs / 1000d;
        }

        /// <summary>Forgets the song without touching the instrument, for when
        /// the instrument isn't there any more to send anything to.</summary>
        public void Forget()
        {
            ClearKeys();
            _notes = null;
            _music = null;
        }

        /// <summary>Lets go of whatever is still being held and forgets the song.</summary>
        public void Stop()
        {
            // _music is null after Forget, so a second Stop sends nothing to the game.
            if (_music != null)
                for (int key = 0; key < KeyCount; key++)
                    if (_heldUntil[key] >= 0f) _music.StopNoteMaster(key, _instrument);
            Forget();
        }

        /// <summary>Lets go of the keys whose notes are over and plays the notes
        /// that are due.</summary>
        /// <returns>False once the song is finished (nothing left to play).</returns>
        public bool Tick(int maxNotesAtOnce)
        {
            if (!IsPlaying) return false;
            float time = PositionMs;

            // Follow the instrument's octave setting as it changes while the
            // song plays.
            _lowest = CurrentShift();

            // Releases come before new notes. A key that ends and is struck again in the same tick
            // is let go and then pressed.
            for (int key = 0; key < KeyCount; key++)
                if (_heldUntil[key] >= 0f && _heldUntil[key] <= time)
                {
                    _music.StopNoteMaster(key, _instrument);
                    _heldUntil[key] = -1f;
                }

            while (_next < _notes.Count && _notes[_next].Start <= time)
            {
                SongNote n = _notes[_next++];
                // After a long frame, notes that are already over are dropped rather than played
                // late.
                if (n.End <= time) continue;

                int key = KeyFor(n.Pitch);
                if (key < 0) continue;

                // Already down - let go first, so the key sounds again.
                if (_heldUntil[key] >= 0f)
                    _music.StopNoteMaster(key, _instrument);
                else if (HeldCount() >= maxNotesAtOnce)
                    continue;

                // Striking a key that is already held doesn't count against maxNotesAtOnce,
                // because the number held stays the same. Notes folded onto the same key cut each
                // other off.
                _music.PlayNoteMaster(key, _instrument);
                // Replaces any earlier end time on this key, even a later one.
                _heldUntil[key] = n.End;
            }

            // Finished only once every note has started and every key has been let go.
            if (_next >= _notes.Count && HeldCount() == 0)
            {
                Forget();
                return false;
            }
            return true;
        }

        /// <summary>Which of the thirteen keys a note plays on, or -1 for none.
        /// The drum machine takes a pitch only where it has a key for it, trying
        /// its stand-ins (see DrumStandIns) otherwise; other instruments fold the
        /// note into their keys an octave at a time.</summary>
        private int KeyFor(int pitch)
        {
            if (_instrument == InstrumentType.DrumSet)
            {
                int drumKey = pitch - _lowest;
                if (drumKey >= 0 && drumKey < KeyCount) return drumKey;
                if (DrumStandIns.TryGetValue(pitch, out int[] drumAlternatives))
                    foreach (int drumAlternative in drumAlternatives)
                    {
                        drumKey = drumAlternative - _lowest;
                        if (drumKey >= 0 && drumKey < KeyCount) return drumKey;
                    }
                return -1;
            }

            // The result is always 0 to 12, and key 12 is an octave above key 0. With _lowest at
            // 60, pitch 40 folds to 4 and pitch 80 to 8.
            int semitone = pitch - _lowest;
            while (semitone < 0) semitone += 12;
            while (semitone >= KeyCount) semitone -= 12;
            return semitone;
        }

        /// <summary>Picks the octave shift, within the instrument's range, that
        /// most of the song fits in - the one closest to the current shift on a
        /// tie - and moves the instrument there with the game's own octave
        /// buttons.</summary>
        private int MoveToBestOctave(List<SongNote> notes)
        {
            int key = (int)_instrument;
            List<int> shifts = OctaveShifts(_music);
            int current = shifts[key];
            int floor = MinOctaves(_music)[key];
            int ceiling = MaxOctaves(_music)[key];

            // The current shift has distance 0, so it wins every tie. Between two equally distant
            // shifts, the lower one wins because it is considered first and the higher one has to
            // be strictly closer.
            int best = current;
            int bestCount = Fits(notes, current);
            void Consider(int lowest)
            {
                int count = Fits(notes, lowest);
                if (count > bestCount || (count == bestCount && Mathf.Abs(lowest - current) < Mathf.Abs(best - current)))
                {
                    best = lowest;
                    bestCount = count;
                }
            }

            // Down first, then up.
            for (int lowest = current - 12; lowest >= floor; lowest -= 12) Consider(lowest);
            for (int lowest = current + 12; lowest <= ceiling; lowest += 12) Consider(lowest);

            // The game's own buttons are pressed at most ten times each way. The shift they
            // actually reach is the one returned.
            for (int step = 0; step < 10 && shifts[key] < best; step++) _music.ShiftOctaveUpMaster();
            for (int step = 0; step < 10 && shifts[key] > best; step++) _music.ShiftOctaveDownMaster();

            return CurrentShift();
        }

        private int CurrentShift() => OctaveShifts(_music)[(int)_instrument];

        /// <summary>
        /// Counts notes on the 13 keys from lowest. With lowest at 48, that is pitches 48 to 60.
        /// </summary>
        private static int Fits(List<SongNote> notes, int lowest)
        {
            int fits = 0;
            foreach (SongNote n in notes)
                if (n.Pitch >= lowest && n.Pitch < lowest + KeyCount) fits++;
            return fits;
        }

        private int HeldCount()
        {
            int count = 0;
            for (int key = 0; key < KeyCount; key++)
                if (_heldUntil[key] >= 0f) count++;
            return count;
        }

        private void ClearKeys()
        {
            for (int key = 0; key < KeyCount; key++) _heldUntil[key] = -1f;
        }
    }
}
