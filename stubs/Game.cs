// Stand-in for the game's own classes that the mod calls or patches. The player sits at one
// instrument at a time; each of its 13 keys sounds the pitch of the instrument's octave shift plus
// the key. Keys are not heard here: the game records each key pressed and let go, for the host.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum InstrumentType { Piano, Guitar, Bass, DrumSet }

public class MusicManager : MonoBehaviour
{
    // Indexed by (int)InstrumentType: the MIDI pitch that key 0 sounds, and its range.
    private readonly List<int> _octaveShifts = new List<int> { 60, 48, 36, 36 };
    private readonly List<int> _minOctaves = new List<int> { 36, 36, 24, 36 };
    private readonly List<int> _maxOctaves = new List<int> { 84, 72, 48, 36 };

    /// <summary>"play" or "stop", the instrument, the key and the pitch it sounds.</summary>
    public readonly List<string> KeysPlayed = new List<string>();

    public bool IsSitting { get; private set; }
    public InstrumentType CurrentInstrument { get; private set; }

    /// <summary>The player sits down at the instrument.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipInstrument(InstrumentType instrument)
    {
        CurrentInstrument = instrument;
        IsSitting = true;
    }

    /// <summary>The player gets up again.</summary>
    public void UnequipInstrument() => IsSitting = false;

    public void PlayNoteMaster(int key, InstrumentType instrument) => Record("play", key, instrument);

    public void StopNoteMaster(int key, InstrumentType instrument) => Record("stop", key, instrument);

    public void ShiftOctaveUpMaster() => Shift(12);

    public void ShiftOctaveDownMaster() => Shift(-12);

    private void Record(string what, int key, InstrumentType instrument) =>
        KeysPlayed.Add($"{what} {instrument} key {key} (pitch {_octaveShifts[(int)instrument] + key})");

    private void Shift(int by)
    {
        int i = (int)CurrentInstrument;
        _octaveShifts[i] = Math.Min(_maxOctaves[i], Math.Max(_minOctaves[i], _octaveShifts[i] + by));
    }
}

public class InputManager : MonoBehaviour
{
    public bool IsMouseButton0Down { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => IsMouseButton0Down = Input.GetMouseButtonDown(0);
}
