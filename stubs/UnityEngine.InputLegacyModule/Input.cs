// Stand-in for Unity's legacy input module (UnityEngine.Input): reads the key state that StandInHost keeps (see README.md, "Stand-ins").
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Input
    {
        static KeyCode Parse(string name)
        {
            string n = (name ?? "").Trim().ToLowerInvariant();
            if (n.Length == 1 && n[0] >= '0' && n[0] <= '9') return KeyCode.Alpha0 + (n[0] - '0');
            if (n.Length == 3 && n[0] == '[' && n[2] == ']' && char.IsDigit(n[1])) return KeyCode.Keypad0 + (n[1] - '0');
            switch (n)
            {
                case "enter": return KeyCode.KeypadEnter;
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
                case "esc": return KeyCode.Escape;
            }
            if (n.StartsWith("mouse ")) n = "mouse" + n.Substring(6);
            if (Enum.TryParse(n.Replace(" ", ""), true, out KeyCode k)) return k;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }
        public static bool GetKeyDown(KeyCode key) => StandInHost.IsKeyDownThisFrame(key);
        public static bool GetKeyDown(string name) => GetKeyDown(Parse(name));
        public static bool GetKey(KeyCode key) => StandInHost.IsKeyHeld(key);
        public static bool GetKey(string name) => GetKey(Parse(name));
        public static bool GetKeyUp(KeyCode key) => StandInHost.IsKeyUpThisFrame(key);
        public static bool GetKeyUp(string name) => GetKeyUp(Parse(name));
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey => StandInHost.AnyKeyDownThisFrame;
        public static bool anyKeyDown => StandInHost.AnyKeyDownThisFrame;
        public static string inputString => new string(StandInHost.KeysDownThisFrame.Select(CharOf).Where(c => c != '\0').ToArray());
        static char CharOf(KeyCode k) =>
            k >= KeyCode.A && k <= KeyCode.Z ? (char)('a' + (k - KeyCode.A)) :
            k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9 ? (char)('0' + (k - KeyCode.Alpha0)) :
            k == KeyCode.Space ? ' ' : k == KeyCode.Return ? '\n' : k == KeyCode.Backspace ? '\b' : '\0';
        public static Vector3 mousePosition => StandInHost.MousePosition;
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static bool mousePresent => true;
        public static int touchCount => 0;
        public static bool imeIsSelected => false;
        public static string compositionString => "";
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
        public static void ResetInputAxes() { }
    }
}
