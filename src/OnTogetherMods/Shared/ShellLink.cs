using System;
using System.Collections;

namespace OnTogetherMods.Shared
{
    /// <summary>
    /// How a mod's commands get into the shell.
    ///
    /// Entries go into an AppDomain-wide table keyed by their (lower-case) name,
    /// so no mod needs a reference to another's assembly.
    /// </summary>
    internal static class ShellLink
    {
        /// <summary>
        /// Every mod sharing the table must use this exact key. A different key gives a separate
        /// table.
        /// </summary>
        public const string CommandsKey = "OnTogetherMods.BubbleShell.Commands";

        /// <summary>Positions in each entry: (Mod, Usage, Help, Run, Complete).</summary>
        public const int ModIndex = 0;
        public const int UsageIndex = 1;
        public const int HelpIndex = 2;
        public const int RunIndex = 3;
        public const int CompleteIndex = 4;
        /// <summary>
        /// The length of each entry array. The positions above must match the order Add builds.
        /// </summary>
        public const int Size = 5;

        /// <summary>The AppDomain slot holding the hand-back count.</summary>
        public const string HandBackKey = "OnTogetherMods.BubbleShell.HandBack";

        /// <summary>The AppDomain slot holding the frame the console was last
        /// typed into.</summary>
        public const string TypingKey = "OnTogetherMods.BubbleShell.TypingFrame";

        /// <summary>How many hand-backs have been counted so far.</summary>
        public static int HandBackCount => AppDomain.CurrentDomain.GetData(HandBackKey) is int count ? count : 0;

        /// <summary>Whether the console's input was typed into this frame or
        /// the one before.</summary>
        public static bool ConsoleTyping =>
            AppDomain.CurrentDomain.GetData(TypingKey) is int frame && UnityEngine.Time.frameCount - frame <= 1;

        /// <summary>Records this frame as one the console was typed into.</summary>
        public static void MarkConsoleTyping()
        {
            AppDomain.CurrentDomain.SetData(TypingKey, UnityEngine.Time.frameCount);
        }

        /// <summary>Registers (or replaces) a command.</summary>
        public static void Add(string name, string mod, string usage, string help, Func<string[], string> run,
                               Func<string[], int, string[]> complete = null)
        {
            // Entries are plain object arrays, so any assembly can read them without shared types.
            // A second command with the same name, in any case, replaces the first. complete may
            // be null.
            Table()[name.ToLowerInvariant()] = new object[] { mod, usage, help, run, complete };
        }

        /// <summary>Adds one to the hand-back count.</summary>
        public static void HandBackKeys()
        {
            int count = AppDomain.CurrentDomain.GetData(HandBackKey) is int current ? current : 0;
            AppDomain.CurrentDomain.SetData(HandBackKey, count + 1);
        }

        /// <summary>The shared command table, created on first use.</summary>
        public static Hashtable Table()
        {
            // Anything under the key that isn't a Hashtable is replaced by a new, empty table.
            Hashtable table = AppDomain.CurrentDomain.GetData(CommandsKey) as Hashtable;
            if (table == null)
            {
                table = new Hashtable();
                AppDomain.CurrentDomain.SetData(CommandsKey, table);
            }
            return table;
        }
    }
}
