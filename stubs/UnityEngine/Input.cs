// Stand-in for the Unity engine's Input, fed by the start (PressKey, SetKey, SetMouse, SetScroll).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keys, mouse and scroll are fed from outside through PressKey, SetKey, SetMouse and SetScroll
    /// and kept in sets that EndFrame clears at the end of each frame. A key given to PressKey
    /// reads as held and down in that frame, then EndFrame releases it, so GetKeyUp is true in the
    /// next frame.
    /// </summary>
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
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> release = new HashSet<KeyCode>();
        static Vector3 lastMouse;

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        public static string inputString { get; private set; } = "";
        // The start has a mouse and no touch screen.
        public static Touch[] touches { get { return new Touch[0]; } }
        public static int touchCount { get { return 0; } }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return up.Contains(key); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }

        /// <summary>
        /// GetAxis returns the raw value with no smoothing, unlike Unity, where keyboard axes ease
        /// toward -1, 0 or 1 over several frames.
        /// </summary>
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
        }
    }
}
