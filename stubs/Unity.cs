// Stand-in for the Unity engine: only the members the mod, its shared helpers and the example host
// call. Objects, components and frames work for real; nothing is rendered, so IMGUI records each
// frame's controls as lines of text, and a button reports a click when the host has clicked the
// control with that text or tooltip.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum FilterMode { Point }

    public class Object
    {
        private bool _destroyed;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>Unity waits for the end of the frame; here the object goes at once.</summary>
        public static void Destroy(Object obj) { if (Alive(obj)) obj.DestroyNow(); }

        /// <summary>No scene is ever loaded here, so every object outlives scene loads.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() => _destroyed = true;

        private static bool Alive(Object obj) => (object)obj != null && !obj._destroyed;

        /// <summary>Unity's rule: a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            // A Transform type among the components takes the plain Transform's place, as RectTransform does.
            Type place = components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            transform = (Transform)AddComponent(place);
            foreach (Type type in components.Where(type => type != place)) AddComponent(type);
        }

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and runs its Awake.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            _components.Add(component);
            Engine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        internal IEnumerable<MonoBehaviour> Behaviours => _components.OfType<MonoBehaviour>().ToList();

        internal override void DestroyNow()
        {
            Live.Remove(this);
            foreach (Transform child in transform.Children.ToList()) Destroy(child.gameObject);
            foreach (Component component in _components.ToList()) Destroy(component);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal override void DestroyNow()
        {
            Engine.Send(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public class MonoBehaviour : Component { }

    public sealed class Canvas : Component
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);
        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        public override string ToString() => $"{x:0},{y:0} {width:0}x{height:0}";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static int Abs(int value) => Math.Abs(value);
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public readonly int width, height;
        public FilterMode filterMode;
        internal readonly Color[] Pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; Pixels = new Color[width * height]; }
        /// <summary>y counts from the bottom row.</summary>
        public void SetPixel(int x, int y, Color color) => Pixels[y * width + x] = color;
        public void Apply() { }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        internal static int PressFrame = -1;
        /// <summary>From the bottom-left of the screen.</summary>
        public static Vector3 mousePosition { get; internal set; }
        public static bool GetMouseButtonDown(int button) => button == 0 && PressFrame == Time.frameCount;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static double realtimeSinceStartupAsDouble { get; internal set; }
    }

    public static class Application
    {
        public static string persistentDataPath => System.IO.Path.GetFullPath("persistentData");
    }

    /// <summary>What the host does in the engine's place: runs frames, moves the pointer, presses
    /// the left button and clicks IMGUI controls.</summary>
    public static class Engine
    {
        /// <summary>The text of the last frame's IMGUI calls.</summary>
        public static string ScreenText { get; private set; } = "";

        /// <summary>One frame: game time moves on by seconds, then Update and then OnGUI run on the
        /// live behaviours of active objects.</summary>
        public static void Frame(double seconds)
        {
            Time.frameCount++;
            Time.realtimeSinceStartupAsDouble += seconds;
            foreach (MonoBehaviour behaviour in Running()) Send(behaviour, "Update");
            GUI.Lines.Clear();
            foreach (MonoBehaviour behaviour in Running()) Send(behaviour, "OnGUI");
            ScreenText = string.Join("\n", GUI.Lines);
        }

        /// <summary>x and y count from the top-left, as IMGUI does.</summary>
        public static void MoveMouse(float x, float y) => Input.mousePosition = new Vector3(x, Screen.height - y, 0f);

        /// <summary>The left button goes down in the next frame.</summary>
        public static void Press() => Input.PressFrame = Time.frameCount + 1;

        /// <summary>The next frame's control with this text or tooltip is clicked.</summary>
        public static void Click(string text) => GUI.Clicking = text;

        /// <summary>A click that no control took; it's dropped.</summary>
        public static string Unclicked()
        {
            string text = GUI.Clicking;
            GUI.Clicking = null;
            return text;
        }

        private static List<MonoBehaviour> Running() =>
            GameObject.Live.Where(obj => obj.activeInHierarchy).SelectMany(obj => obj.Behaviours).ToList();

        internal static void Send(Component component, string message)
        {
            if (component == null) return;
            for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class GraphicRaycaster : Component { }
    public sealed class CanvasRenderer : Component { }
    public sealed class Image : Component
    {
        public Color color;
    }
}
