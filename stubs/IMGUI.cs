// Stand-in for Unity's IMGUI (GUI, GUILayout): only the calls the mod makes. Nothing is drawn:
// each control becomes a line of the screen's text, and a button, toggle or icon reports a click
// when the host has clicked the control with that text or tooltip (Engine.Click).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GUIContent
    {
        public readonly Texture image;
        public readonly string tooltip;
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip; }
    }

    public sealed class GUILayoutOption
    {
        internal readonly float Height;
        internal GUILayoutOption(float height) { Height = height; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        internal static readonly List<string> Lines = new List<string>();
        internal static string Clicking;

        public static bool Button(Rect position, GUIContent content)
        {
            Lines.Add($"[{content.tooltip}] icon at {position}");
            return Clicked(content.tooltip);
        }

        public static void DrawTexture(Rect position, Texture image) => Lines.Add($"  {image.name} at {position}");

        internal static bool Clicked(string text)
        {
            if (Clicking == null || !string.Equals(Clicking, text, StringComparison.OrdinalIgnoreCase)) return false;
            Clicking = null;
            return true;
        }
    }

    /// <summary>Lays controls out down the window: each is as high as its Height option, else
    /// LineHeight. A scroll view shows the controls that fit in its height from its position.</summary>
    public static class GUILayout
    {
        private const float LineHeight = 22f;
        private const float TitleHeight = 20f;
        private const float Padding = 6f;

        /// <summary>How far down the window the layout has come.</summary>
        private static float _y;
        private static ScrollView _view;

        private sealed class ScrollView
        {
            public float Top, Height, Y;
            public int Hidden;
        }

        public static GUILayoutOption Height(float height) => new GUILayoutOption(height);

        /// <summary>The window grows to what is laid out in it, as in Unity.</summary>
        public static Rect Window(int id, Rect clientRect, GUI.WindowFunction func, string text)
        {
            int title = GUI.Lines.Count;
            GUI.Lines.Add(null);
            _y = TitleHeight;
            func(id);
            clientRect.height = Math.Max(clientRect.height, _y + Padding);
            GUI.Lines[title] = $"window \"{text}\" at {clientRect}";
            return clientRect;
        }

        public static void Label(string text, params GUILayoutOption[] options) => Place(text, null, options);

        public static bool Button(string text, params GUILayoutOption[] options) => Place($"[{text}]", text, options);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) =>
            Place($"({(value ? "x" : " ")}) {text}", text, options) ? !value : value;

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            _view = new ScrollView { Top = scrollPosition.y, Height = HeightOf(options) };
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (_view.Hidden > 0) GUI.Lines.Add($"  ({_view.Hidden} more: scroll)");
            _y += _view.Height;
            _view = null;
        }

        private static float HeightOf(GUILayoutOption[] options) => options.Select(o => o.Height).DefaultIfEmpty(LineHeight).Last();

        private static bool Place(string line, string clickText, GUILayoutOption[] options)
        {
            float height = HeightOf(options);
            if (_view == null) _y += height;
            else
            {
                bool inView = _view.Y >= _view.Top && _view.Y + height <= _view.Top + _view.Height;
                _view.Y += height;
                if (!inView) { _view.Hidden++; return false; }
            }
            GUI.Lines.Add("  " + line);
            return clickText != null && GUI.Clicked(clickText);
        }
    }
}
