using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    /// <summary>
    /// The row of mod icons at the bottom-right of the screen. Each mod adds its icon; a click on
    /// one calls the mod's action, and a green dot marks an icon that is on.
    /// </summary>
    internal static class IconBar
    {
        private const float Size = 32f;
        private const float Gap = 4f;

        private static readonly string[] DotPixels = { ".GGGG.", "GGGGGG", "GGGGGG", "GGGGGG", "GGGGGG", ".GGGG." };

        private sealed class Entry
        {
            public string Name;
            public string[] Pixels;
            public Func<bool> Shown;
            public Func<bool> On;
            public Action Click;
            public Texture2D Texture;
        }

        private static readonly List<Entry> Icons = new List<Entry>();
        private static GameObject _host;
        private static Texture2D _dot;
        /// <summary>Where the bar was last drawn, in IMGUI screen pixels.</summary>
        private static Rect _bar;
        private static bool _patched;

        /// <summary>Adds a mod's icon, or replaces the one with the same name. pixels holds one
        /// string a row, top row first, one colour a letter.</summary>
        public static void Add(string name, string[] pixels, Func<bool> shown, Func<bool> on, Action click)
        {
            Icons.RemoveAll(icon => icon.Name == name);
            Icons.Add(new Entry { Name = name, Pixels = pixels, Shown = shown, On = on, Click = click });
            MakeHost();
        }

        /// <summary>Applies the bar's own patch, once however often it is called.</summary>
        public static void Patch()
        {
            if (_patched) return;
            _patched = true;
            new Harmony("OnTogetherMods.Shared.IconBar").Patch(AccessTools.Method(typeof(InputManager), "Update"),
                postfix: new HarmonyMethod(typeof(IconBar), nameof(InputPostfix)));
        }

        /// <summary>Runs after the game's InputManager.Update: makes the bar's host again if it has
        /// gone, and keeps a click on the bar off the game.</summary>
        private static void InputPostfix(InputManager __instance)
        {
            if (Icons.Count > 0) MakeHost();
            if (ClickBlocker.MouseIn(_bar))
                AccessTools.PropertySetter(typeof(InputManager), "IsMouseButton0Down").Invoke(__instance, new object[] { false });
        }

        private static void MakeHost()
        {
            if (_host != null) return;
            _host = new GameObject("OnTogetherMods IconBar");
            _host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.AddComponent<IconBarHost>();
        }

        public static void HostGUI(GameObject host)
        {
            if (host != _host) return;
            List<Entry> shown = Icons.FindAll(icon => icon.Shown());
            float width = shown.Count * (Size + Gap);
            _bar = new Rect(Screen.width - width, Screen.height - Size - Gap, width, Size);
            for (int i = 0; i < shown.Count; i++)
            {
                Entry icon = shown[i];
                Rect place = new Rect(_bar.x + i * (Size + Gap), _bar.y, Size, Size);
                if (icon.Texture == null) icon.Texture = MakeTexture(icon.Name, icon.Pixels);
                if (GUI.Button(place, new GUIContent(icon.Texture, icon.Name))) icon.Click();
                if (!icon.On()) continue;
                if (_dot == null) _dot = MakeTexture("green dot", DotPixels);
                GUI.DrawTexture(new Rect(place.xMax - 9f, place.y + 1f, 8f, 8f), _dot);
            }
        }

        public static void HostDestroyed()
        {
            _host = null;
            _bar = default;
        }

        private static Texture2D MakeTexture(string name, string[] rows)
        {
            Texture2D texture = new Texture2D(rows[0].Length, rows.Length) { name = name, filterMode = FilterMode.Point };
            for (int y = 0; y < rows.Length; y++)
                for (int x = 0; x < rows[y].Length; x++)
                    // Textures count rows from the bottom.
                    texture.SetPixel(x, rows.Length - 1 - y, Colour(rows[y][x]));
            texture.Apply();
            return texture;
        }

        /// <summary>'.' is clear.</summary>
        private static Color Colour(char letter)
        {
            switch (letter)
            {
                case 'K': return new Color(0.1f, 0.1f, 0.1f, 1f);
                case 'W': return Color.white;
                case 'Y': return new Color(1f, 0.84f, 0.2f, 1f);
                case 'y': return new Color(0.78f, 0.58f, 0.1f, 1f);
                case 'G': return new Color(0.2f, 0.85f, 0.3f, 1f);
                default: return Color.clear;
            }
        }
    }
}
