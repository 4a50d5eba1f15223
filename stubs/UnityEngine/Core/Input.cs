// Stand-in for Unity (UnityEngine): Input, whose state the host or a test sets through Engine (SetKey, SetMouseButton,
// MousePosition); the Down/Up queries compare with the previous frame.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only a handful of Unity's key codes exist here, though they keep Unity's numeric values.
    /// </summary>
    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325 }

    public struct Touch { public float pressure; public float maximumPossiblePressure; }

    public static class Input
    {
        static readonly HashSet<int> held = new HashSet<int>(), last = new HashSet<int>(), down = new HashSet<int>(), up = new HashSet<int>();
        internal static Vector3 mouse;
        const int MouseBase = (int)KeyCode.Mouse0;

        internal static void Set(int code, bool pressed) { if (pressed) held.Add(code); else held.Remove(code); }
        internal static void BeginFrame()
        {
            down.Clear(); up.Clear();
            foreach (int c in held) if (!last.Contains(c)) down.Add(c);
            foreach (int c in last) if (!held.Contains(c)) up.Add(c);
            last.Clear(); last.UnionWith(held);
        }
        internal static void Reset() { held.Clear(); last.Clear(); down.Clear(); up.Clear(); mouse = Vector3.zero; }

        public static Vector3 mousePosition { get { return mouse; } }
        // No touch screen here: no touches and no pressure.
        public static bool touchPressureSupported { get { return false; } }
        public static int touchCount { get { return 0; } }
        public static Touch GetTouch(int index) { throw new System.ArgumentOutOfRangeException(nameof(index)); }
        public static bool GetKeyUp(KeyCode key) { return up.Contains((int)key); }
        public static bool GetMouseButton(int button) { return held.Contains(MouseBase + button); }
        public static bool GetMouseButtonDown(int button) { return down.Contains(MouseBase + button); }
        public static bool GetMouseButtonUp(int button) { return up.Contains(MouseBase + button); }
    }
}
