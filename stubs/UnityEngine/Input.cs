// Stand-in for the Unity engine's Input, fed by the start (PressKey, SetKey, SetMouse, SetScroll, SetTouches).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TouchPhase
    {
        Began = 0,
        Moved = 1,
        Stationary = 2,
        Ended = 3,
        Canceled = 4
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 rawPosition { get; set; }
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
        public float pressure { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> release = new HashSet<KeyCode>();
        static Vector3 lastMouse;
        static Touch[] m_Touches = new Touch[0];
        static readonly Dictionary<string, KeyCode> names = new Dictionary<string, KeyCode>
        {
            { "left shift", KeyCode.LeftShift }, { "right shift", KeyCode.RightShift }, { "left ctrl", KeyCode.LeftControl },
            { "right ctrl", KeyCode.RightControl }, { "left alt", KeyCode.LeftAlt }, { "right alt", KeyCode.RightAlt },
            { "left cmd", KeyCode.LeftCommand }, { "right cmd", KeyCode.RightCommand }, { "up", KeyCode.UpArrow },
            { "down", KeyCode.DownArrow }, { "left", KeyCode.LeftArrow }, { "right", KeyCode.RightArrow }, { "enter", KeyCode.KeypadEnter },
            { "page up", KeyCode.PageUp }, { "page down", KeyCode.PageDown }, { "caps lock", KeyCode.CapsLock }
        };

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        public static string inputString { get; private set; } = "";
        public static bool multiTouchEnabled { get; set; } = true;
        public static bool touchSupported { get { return false; } }
        public static bool mousePresent { get { return true; } }
        public static bool simulateMouseWithTouches { get; set; } = true;
        public static Touch[] touches { get { return (Touch[])m_Touches.Clone(); } }
        public static int touchCount { get { return m_Touches.Length; } }
        public static bool anyKey { get { return held.Count > 0; } }
        public static bool anyKeyDown { get { return down.Count > 0; } }
        public static Touch GetTouch(int index) { return m_Touches[index]; }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return up.Contains(key); }
        public static bool GetKey(string name) { return GetKey(ToKey(name)); }
        public static bool GetKeyDown(string name) { return GetKeyDown(ToKey(name)); }
        public static bool GetKeyUp(string name) { return GetKeyUp(ToKey(name)); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }
        public static bool GetButton(string buttonName) { return false; }
        public static bool GetButtonDown(string buttonName) { return false; }
        public static bool GetButtonUp(string buttonName) { return false; }

        public static float GetAxis(string axisName) { return GetAxisRaw(axisName); }
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return (mousePosition.x - lastMouse.x) * 0.1f;
                case "Mouse Y": return (mousePosition.y - lastMouse.y) * 0.1f;
                case "Mouse ScrollWheel": return mouseScrollDelta.y * 0.1f;
                case "Horizontal": return Axis(KeyCode.RightArrow, KeyCode.D) - Axis(KeyCode.LeftArrow, KeyCode.A);
                case "Vertical": return Axis(KeyCode.UpArrow, KeyCode.W) - Axis(KeyCode.DownArrow, KeyCode.S);
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        static float Axis(KeyCode a, KeyCode b) { return held.Contains(a) || held.Contains(b) ? 1f : 0f; }

        static KeyCode ToKey(string name)
        {
            string n = name.ToLowerInvariant();
            KeyCode k;
            if (names.TryGetValue(n, out k)) return k;
            if (n.Length == 1 && n[0] >= '0' && n[0] <= '9') return KeyCode.Alpha0 + (n[0] - '0');
            if (n.Length == 3 && n[0] == '[' && n[2] == ']' && char.IsDigit(n[1])) return KeyCode.Keypad0 + (n[1] - '0');
            if (n.StartsWith("mouse ")) return KeyCode.Mouse0 + int.Parse(n.Substring(6));
            if (Enum.TryParse(n.Replace(" ", ""), true, out k)) return k;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }

        public static void PressKey(KeyCode key)
        {
            if (held.Add(key)) down.Add(key);
            release.Add(key);
            if (key >= KeyCode.A && key <= KeyCode.Z) inputString += (char)(held.Contains(KeyCode.LeftShift) || held.Contains(KeyCode.RightShift) ? key - 32 : key);
            else if (key >= KeyCode.Space && key <= KeyCode.At) inputString += (char)key;
            else if (key == KeyCode.Backspace) inputString += "\b";
            else if (key == KeyCode.Return || key == KeyCode.KeypadEnter) inputString += "\n";
        }

        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed)
            {
                if (held.Add(key)) down.Add(key);
                release.Remove(key);
            }
            else if (held.Remove(key)) up.Add(key);
        }

        public static void SetMouse(Vector2 position, int button, bool pressed)
        {
            mousePosition = position;
            SetKey(KeyCode.Mouse0 + button, pressed);
        }

        public static void SetScroll(float delta) { mouseScrollDelta = new Vector2(0f, delta); }
        public static void SetTouches(params Touch[] list) { m_Touches = list ?? new Touch[0]; }

        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            foreach (KeyCode k in release)
                if (held.Remove(k)) up.Add(k);
            release.Clear();
            inputString = "";
            mouseScrollDelta = Vector2.zero;
            lastMouse = mousePosition;
        }

        internal static void ResetInput()
        {
            held.Clear();
            down.Clear();
            up.Clear();
            release.Clear();
            inputString = "";
            mousePosition = lastMouse = Vector3.zero;
            mouseScrollDelta = Vector2.zero;
            m_Touches = new Touch[0];
        }
    }
}
