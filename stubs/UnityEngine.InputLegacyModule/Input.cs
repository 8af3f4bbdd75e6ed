// Stand-in for Unity's legacy input module (UnityEngine.Input): reads the key state that StandInHost keeps (see README.md, "Stand-ins").
using System;

namespace UnityEngine
{
    public static class Input
    {
        // Unity's key names: "a", "1", "[1]" (keypad), "left shift", "enter", "up", "escape", "mouse 0"...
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
            }
            // Keypad names other than digits, such as "[+]", and names like "left ctrl" or "right
            // ctrl" find no match and throw here, though Unity accepts them.
            if (Enum.TryParse(n.Replace(" ", ""), true, out KeyCode k)) return k;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }
        public static bool GetKeyDown(KeyCode key) => StandInHost.IsKeyDownThisFrame(key);
        public static bool GetKeyDown(string name) => GetKeyDown(Parse(name));
        public static bool GetKey(KeyCode key) => StandInHost.IsKeyHeld(key);
        public static bool GetKey(string name) => GetKey(Parse(name));
        public static bool GetKeyUp(KeyCode key) => StandInHost.IsKeyUpThisFrame(key);
        public static bool GetKeyUp(string name) => GetKeyUp(Parse(name));
    }
}
