// Stand-in for UnityEngine's input: Input (polled), Event (IMGUI events), KeyCode, EventType; fed by the start through StandIn.Engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Ignore = 11, Used = 12,
        mouseDown = 0, mouseUp = 1, layout = 8,
    }

    public sealed class Event
    {
        public EventType type;
        internal Vector2 screenMouse;
        // Inside OnGUI the position is in the current GUI space: GUI.matrix undone, relative to the open group.
        public Vector2 mousePosition => this == current ? GUI.ToGuiSpace(screenMouse) : screenMouse;
        public Vector2 delta;
        public int button;
        public KeyCode keyCode;
        public char character;

        public static Event current { get; internal set; }
        public void Use() { type = EventType.Used; }
        internal Event Copy() => (Event)MemberwiseClone();
    }

    public static class Input
    {
        // Fed state (between frames) and the state seen by the current frame.
        static Vector2 feedMouse;
        static readonly HashSet<KeyCode> feedKeys = new HashSet<KeyCode>();
        static readonly List<Event> queue = new List<Event>();

        static Vector2 mouse;
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static float scroll;
        internal static List<Event> FrameEvents = new List<Event>();

        static KeyCode Mouse(int button) => KeyCode.Mouse0 + button;

        static void Queue(EventType type, Action<Event> setup)
        {
            var e = new Event { type = type, screenMouse = feedMouse };
            setup?.Invoke(e);
            queue.Add(e);
        }

        internal static void FeedMouseMove(float x, float y)
        {
            var p = new Vector2(x, y);
            if (p == feedMouse) return;
            feedMouse = p;
            bool dragging = feedKeys.Contains(KeyCode.Mouse0) || feedKeys.Contains(KeyCode.Mouse1) || feedKeys.Contains(KeyCode.Mouse2);
            Queue(dragging ? EventType.MouseDrag : EventType.MouseMove, null);
        }
        internal static void FeedMouseButton(int button, bool pressed)
        {
            if (pressed) feedKeys.Add(Mouse(button)); else feedKeys.Remove(Mouse(button));
            Queue(pressed ? EventType.MouseDown : EventType.MouseUp, e => e.button = button);
        }
        internal static void FeedKey(KeyCode key, bool pressed, char character)
        {
            if (pressed) feedKeys.Add(key); else feedKeys.Remove(key);
            Queue(pressed ? EventType.KeyDown : EventType.KeyUp, e => { e.keyCode = key; e.character = pressed ? character : '\0'; });
        }
        internal static void FeedScroll(float notches) => Queue(EventType.ScrollWheel, e => e.delta = new Vector2(0, -3f * notches));

        internal static KeyCode KeyFor(char c)
        {
            if (c >= 'a' && c <= 'z') return KeyCode.A + (c - 'a');
            if (c >= 'A' && c <= 'Z') return KeyCode.A + (c - 'A');
            if (c == '\n' || c == '\r') return KeyCode.Return;
            if (c == '\b') return KeyCode.Backspace;
            if (c < 128 && Enum.IsDefined(typeof(KeyCode), (int)c)) return (KeyCode)c;
            return KeyCode.None;
        }

        // Applies what was fed since the last frame to the polled state.
        internal static void BeginFrame()
        {
            FrameEvents = new List<Event>(queue);
            queue.Clear();
            foreach (var e in FrameEvents)
            {
                switch (e.type)
                {
                    case EventType.MouseDown: Press(Mouse(e.button)); break;
                    case EventType.MouseUp: Release(Mouse(e.button)); break;
                    case EventType.KeyDown: Press(e.keyCode); break;
                    case EventType.KeyUp: Release(e.keyCode); break;
                    case EventType.ScrollWheel: scroll += -e.delta.y / 30f; break;
                }
            }
            mouse = feedMouse;
        }
        static void Press(KeyCode k) { if (k == KeyCode.None) return; if (held.Add(k)) down.Add(k); }
        static void Release(KeyCode k) { if (k == KeyCode.None) return; held.Remove(k); up.Add(k); }

        internal static void EndFrame()
        {
            down.Clear(); up.Clear(); scroll = 0;
        }

        internal static void Reset()
        {
            feedMouse = mouse = Vector2.zero;
            feedKeys.Clear(); queue.Clear(); held.Clear(); FrameEvents = new List<Event>();
            EndFrame();
        }

        internal static Vector2 GuiMouse => mouse;

        public static Vector3 mousePosition => new Vector3(mouse.x, Screen.height - mouse.y, 0);
        public static bool GetMouseButton(int button) => held.Contains(Mouse(button)) || down.Contains(Mouse(button));
        public static bool GetMouseButtonDown(int button) => down.Contains(Mouse(button));
        public static bool GetMouseButtonUp(int button) => up.Contains(Mouse(button));
        public static bool GetKey(KeyCode key) => held.Contains(key) || down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);

        // Only the wheel is an axis here: a notch is 0.1, positive away from the user.
        public static float GetAxis(string axis) => axis == "Mouse ScrollWheel" ? scroll : 0f;
    }
}
