// Stand-in for the Unity engine (UnityEngine): only what the plugin and the example call.
// Engine.Step is the frame loop; IMGUI is a text renderer that prints each frame's window when it changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", x, y, z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    /// <summary>Holds a scale only, which is all the plugin puts into GUI.matrix.</summary>
    public struct Matrix4x4
    {
        public float m00;
        /// <summary>
        /// Only the x scale is kept; Unity's TRS builds the full matrix from position, rotation and
        /// scale.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { m00 = s.x };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
    }

    public enum KeyCode { None, End = 279 }

    public enum HideFlags { None, HideAndDontSave = 61 }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;

        /// <summary>A copy of the original, as Unity's Instantiate makes one.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // A shallow copy of the fields, made without running a constructor, so a copied
            // behaviour is not added to the frame loop; Unity's Instantiate clones the whole
            // GameObject with its components and calls their Awake.
            return (T)original.MemberwiseClone();
        }

        /// <summary>Takes a behaviour out of the frame loop and calls its OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            // Destroys at once and only behaviours; Unity destroys any object, at the end of the
            // frame.
            if (obj is MonoBehaviour b && Engine.Live.Remove(b)) Engine.Call(b, "OnDestroy");
        }
    }

    public class GameObject : Object
    {
        public bool activeInHierarchy => true;
    }

    public class Component : Object
    {
        private GameObject m_gameObject;
        private Transform m_transform;
        /// <summary>
        /// Each component gets a GameObject of its own, unlike Unity, where the components on one
        /// object share it.
        /// </summary>
        public GameObject gameObject => m_gameObject ??= new GameObject();
        public Transform transform => m_transform ??= this as Transform ?? new Transform();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public class RectTransform : Transform { }

    /// <summary>A behaviour is in the frame loop from its creation until it is destroyed.</summary>
    public class MonoBehaviour : Component
    {
        internal bool m_started;
        public MonoBehaviour() { Engine.Live.Add(this); }
    }

    public class Sprite : Object { }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point }
    public enum TextureWrapMode { Clamp = 1 }

    public class Texture2D : Object
    {
        private Color[] m_pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { m_pixels = new Color[width * height]; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public void SetPixels(Color[] colors) { m_pixels = (Color[])colors.Clone(); }
        public void Apply() { }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here; in Unity these are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>Keys the host queued go down on the next frame and are down for that frame only.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_queued = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        public static void QueueKeyDown(KeyCode key) => s_queued.Add(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        internal static void NextFrame()
        {
            s_down.Clear();
            s_down.UnionWith(s_queued);
            s_queued.Clear();
        }
    }

    /// <summary>The engine's frame loop: Start once, then Update, then OnGUI on every live behaviour.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        /// <summary>A new scene: no behaviours, the clock at zero, nothing on screen.</summary>
        public static void Reset()
        {
            Live.Clear();
            Time.time = 0f;
            Time.frameCount = 0;
            GUI.Reset();
        }

        public static void Step(float seconds)
        {
            Time.frameCount++;
            Time.time += seconds;
            Input.NextFrame();
            foreach (var b in Live.ToArray())
                if (!b.m_started) { b.m_started = true; Call(b, "Start"); }
            foreach (var b in Live.ToArray()) Call(b, "Update");
            // As in IMGUI, a click is an input event that OnGUI handles before the frame is drawn.
            if (GUI.BeginInput()) foreach (var b in Live.ToArray()) Call(b, "OnGUI");
            GUI.BeginFrame();
            foreach (var b in Live.ToArray()) Call(b, "OnGUI");
            GUI.EndFrame();
        }

        /// <summary>Calls a message method (Awake, Start, Update, ...) the way Unity does: whatever its access.</summary>
        public static void Call(object target, string name)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) { System.Console.WriteLine($"Exception in {t.Name}.{name}: {e.InnerException}"); }
                return;
            }
        }
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperCenter }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border, padding;
        public Vector2 contentOffset;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText, wordWrap;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            border = other.border; padding = other.padding; contentOffset = other.contentOffset; fontSize = other.fontSize;
            fontStyle = other.fontStyle; alignment = other.alignment; richText = other.richText; wordWrap = other.wordWrap;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle window = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(), toggle = new GUIStyle();
    }

    public class GUILayoutOption { }

    /// <summary>IMGUI drawn as text: each frame's lines are printed when they differ from the last frame printed.</summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Matrix4x4 matrix { get; set; }
        public static GUISkin skin { get; set; }

        /// <summary>What the last frame drew, one line an element; empty when nothing is on screen.</summary>
        public static string Drawn { get; private set; } = "";

        private static readonly StringBuilder s_frame = new StringBuilder();
        private static StringBuilder s_row;
        private static string s_click, s_clickNow;

        /// <summary>The host clicks the button with this text; the button takes the click on the next frame.</summary>
        public static void Click(string text) => s_click = text;

        /// <summary>
        /// Does nothing, unlike Unity, where it lets the player drag the window with the mouse.
        /// </summary>
        public static void DragWindow() { }

        internal static void Reset()
        {
            matrix = new Matrix4x4 { m00 = 1f };
            skin = new GUISkin();
            Drawn = "";
            s_click = null;
        }

        internal static bool BeginInput()
        {
            s_clickNow = s_click;
            s_click = null;
            return s_clickNow != null;
        }

        internal static void BeginFrame()
        {
            s_frame.Clear();
            s_clickNow = null;
        }

        internal static void EndFrame()
        {
            string frame = s_frame.ToString();
            if (frame == Drawn) return;
            System.Console.Write(frame.Length > 0 ? frame : "(nothing on screen)\n");
            Drawn = frame;
        }

        internal static void Put(string text)
        {
            if (s_row != null) s_row.Append(s_row.Length > 0 ? "  " : "").Append(text);
            else s_frame.Append(text).Append('\n');
        }

        internal static void BeginRow() => s_row = new StringBuilder();

        internal static void EndRow()
        {
            StringBuilder row = s_row;
            s_row = null;
            Put(row.ToString());
        }

        internal static bool Clicked(string text)
        {
            // A click goes to the first button drawn with that text; Unity tells buttons apart by
            // control id and mouse position.
            if (s_clickNow != text) return false;
            s_clickNow = null;
            return true;
        }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string text, GUIStyle style)
        {
            GUI.Put(string.Format(CultureInfo.InvariantCulture, "=== {0} === at {1:0},{2:0}, {3:0}x{4:0}, scale {5:0.00}",
                text, rect.x, rect.y, rect.width, rect.height, GUI.matrix.m00));
            func(id);
            // The rect comes back unchanged; Unity's returns the window's rect after layout and
            // dragging.
            return rect;
        }

        /// <summary>
        /// The style is ignored here, as is the size option of Button below.
        /// </summary>
        public static void Label(string text, GUIStyle style) => GUI.Put(text);

        public static bool Button(string text, GUILayoutOption option)
        {
            GUI.Put("[" + text + "]");
            return GUI.Clicked(text);
        }

        public static void Space(float pixels) { }
        public static void BeginHorizontal() => GUI.BeginRow();
        public static void EndHorizontal() => GUI.EndRow();
        public static Vector2 BeginScrollView(Vector2 scroll, GUILayoutOption option) => scroll;
        public static void EndScrollView() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
    }
}
