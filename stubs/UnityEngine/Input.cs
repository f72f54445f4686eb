// Stand-in for Unity's input and immediate-mode GUI (Input, KeyCode, GUI, GUIStyle, GUISkin, Screen); engine stand-in, not the real engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        static HashSet<KeyCode> pending = new HashSet<KeyCode>();
        static HashSet<KeyCode> down = new HashSet<KeyCode>();
        // Not Unity API: the key is down during the next frame only.
        public static void Press(KeyCode key) => pending.Add(key);
        internal static void BeginFrame() { down = pending; pending = new HashSet<KeyCode>(); }
        internal static void EndFrame() => down.Clear();
        internal static void Clear() { pending.Clear(); down.Clear(); }
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>
        /// Here GetKey is true only in the frame after Press, just like GetKeyDown; in Unity it
        /// stays true every frame while the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => down.Contains(key);
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 in this stub; Unity reports the real size of the screen or window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState { public Color textColor = Color.black; }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    public static class GUI
    {
        // Not Unity API: what GUI.Box drew this frame.
        public static readonly List<(Rect rect, string text)> Drawn = new List<(Rect rect, string text)>();
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static void Box(Rect position, string text) => Drawn.Add((position, text));
        /// <summary>
        /// The style argument is ignored in this stub.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) => Drawn.Add((position, text));
    }
}
