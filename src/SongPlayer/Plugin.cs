/*
 * Loads the mod. It sets up the shared log and settings, applies every Harmony patch in the
 * assembly, and patches the icon bar. It then creates the object that carries the song window and
 * registers the console command.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using OnTogetherMods.Shared;
using UnityEngine;

namespace SongPlayer
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cylatec.ontogether.songplayer";
        public const string PluginName = "Song Player";
        public const string PluginVersion = "0.2.5";

        internal static ManualLogSource Log;
        internal static Settings Settings;

        private GameObject _host;

        private void Awake()
        {
            // These are static so the window, the performer and the command code can reach them
            // without a reference to the plugin.
            Log = Logger;
            Settings = new Settings(Config);
            new Harmony(PluginGuid).PatchAll();
            IconBar.Patch();

            _host = new GameObject("SongPlayer");
            // DontDestroyOnLoad keeps the window alive across scene changes, so OnDestroy is the
            // only place it is removed.
            _host.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(_host);
            _host.AddComponent<SongWindow>();

            ShellCommands.Register();
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded. Sit at an instrument to open the song list. Songs folder: " + Settings.Folder());
        }

        private void OnDestroy()
        {
            if (_host != null) Object.Destroy(_host);
        }
    }
}
