// Stand-in for Unity's IMGUI (GUI, GUILayout, GUIStyle, Event...): draws nothing; buttons answer host clicks, text fields take StandInHost.TypedText (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        /// <summary>
        /// Repaint and Layout events stay unchanged silently, without the error Unity logs for
        /// them.
        /// </summary>
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public sealed class GUIContent
    {
        public string text { get; set; } = "";
        public static GUIContent none => new GUIContent("");
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public static GUIStyle none => new GUIStyle();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
        }
        // rough text metrics: 0.55 em per character, 1.2 em per line, wrapped to the width when wordWrap is on
        public float CalcHeight(GUIContent content, float width)
        {
            float fs = fontSize > 0 ? fontSize : 13;
            string t = content?.text ?? "";
            float lines = 0;
            foreach (var line in t.Split('\n'))
            {
                float w = line.Length * fs * 0.55f;
                lines += wordWrap && width > padding.horizontal ? Math.Max(1, MathF.Ceiling(w / (width - padding.horizontal))) : 1;
            }
            return lines * fs * 1.2f + padding.vertical;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = Named(TextAnchor.UpperCenter);
        public GUIStyle label { get; set; } = Named(TextAnchor.UpperLeft, true);
        public GUIStyle textField { get; set; } = Named(TextAnchor.UpperLeft);
        public GUIStyle button { get; set; } = Named(TextAnchor.MiddleCenter);
        public GUIStyle window { get; set; } = Named(TextAnchor.UpperCenter);
        static GUIStyle Named(TextAnchor a, bool wrap = false)
        {
            var s = new GUIStyle { alignment = a, wordWrap = wrap, padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 4, 4) };
            s.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            return s;
        }
    }

    // The caret and selection of a text field (GUIUtility.GetStateObject); typed text goes in at the caret.
    public class TextEditor
    {
        public string text { get; set; } = "";
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        internal void Type(string typed)
        {
            foreach (char c in typed)
            {
                int a = Math.Min(Math.Min(cursorIndex, selectIndex), text.Length), b = Math.Min(Math.Max(cursorIndex, selectIndex), text.Length);
                if (a != b) text = text.Remove(a, b - a);
                else if (c == '\b' && a > 0) { text = text.Remove(a - 1, 1); a--; }
                if (c != '\b') { text = text.Insert(a, c.ToString()); a++; }
                cursorIndex = selectIndex = a;
            }
        }
    }

    public static class GUIUtility
    {
        internal static readonly Dictionary<int, object> s_state = new Dictionary<int, object>();
        public static int keyboardControl { get; set; }
        public static object GetStateObject(Type t, int controlID)
        {
            if (!s_state.TryGetValue(controlID, out var o) || o.GetType() != t) s_state[controlID] = o = Activator.CreateInstance(t);
            return o;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => s_skin = value; }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }

        // ---- the stand-in's pass over the OnGUI methods of one frame ----
        static string s_nextControlName, s_focusName, s_lastLabelText;
        static Rect s_lastLabelRect;
        static bool s_firstFieldSeen;
        static readonly HashSet<string> s_namedControls = new HashSet<string>();
        static readonly List<string> s_drawn = new List<string>();
        internal static List<string> s_lastDrawn = new List<string>();

        // events of a frame: a KeyDown per key pressed, MouseDown/MouseUp when the host clicks a button, then Layout and Repaint
        internal static void RunOnGUI(List<MonoBehaviour> behaviours)
        {
            var mouse = new Vector2(StandInHost.MousePosition.x, Screen.height - StandInHost.MousePosition.y);
            var events = new List<Event>();
            foreach (var k in StandInHost.s_down)
                events.Add(new Event { type = EventType.KeyDown, keyCode = k, character = CharOf(k), mousePosition = mouse });
            if (StandInHost.s_guiClicks.Count > 0)
            {
                events.Add(new Event { type = EventType.MouseDown, mousePosition = mouse });
                events.Add(new Event { type = EventType.MouseUp, mousePosition = mouse });
            }
            // Layout comes once per frame, after the input events; Unity sends a Layout pass
            // before each event.
            events.Add(new Event { type = EventType.Layout, mousePosition = mouse });
            events.Add(new Event { type = EventType.Repaint, mousePosition = mouse });
            foreach (var e in events)
            {
                s_drawn.Clear();
                Event.current = e;
                foreach (var b in behaviours)
                {
                    s_firstFieldSeen = false; s_nextControlName = null;
                    color = Color.white; enabled = true; depth = 0;
                    Runtime.OnGUIOf(b);
                }
                if (e.type == EventType.Repaint) s_lastDrawn = s_drawn.ToList();
            }
            Event.current = null;
        }
        static char CharOf(KeyCode k)
        {
            if (k >= KeyCode.A && k <= KeyCode.Z) return (char)('a' + (k - KeyCode.A));
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return (char)('0' + (k - KeyCode.Alpha0));
            if (k == KeyCode.Space) return ' ';
            if (k == KeyCode.Return || k == KeyCode.KeypadEnter) return '\n';
            // Other keys give no character, and shift is never applied, so letters are always
            // lowercase, unlike Unity.
            return '\0';
        }
        /// <summary>
        /// Control ids come from a hash of the control name, not from the order of
        /// GUIUtility.GetControlID calls as in Unity.
        /// </summary>
        static int IdOf(string name) => (name.GetHashCode() & 0x3fffffff) | 1;

        // A button answers true in the MouseUp event of a frame after StandInHost.ClickGuiButton(its text); a button without
        // text takes the text of a label drawn just before over the same rect.
        internal static bool ButtonCore(Rect position, string text)
        {
            var e = Event.current;
            string label = string.IsNullOrEmpty(text) && position == s_lastLabelRect ? s_lastLabelText : text;
            s_nextControlName = null;
            if (e == null) return false;
            if (e.type == EventType.Repaint && !string.IsNullOrEmpty(label)) s_drawn.Add("[" + label + "]");
            if (!enabled || e.type != EventType.MouseUp) return false;
            // Only the label text decides which button takes a click; the rect is not hit-tested
            // against the mouse as in Unity, and of two buttons with the same text the first drawn
            // in the MouseUp pass takes it.
            int i = StandInHost.s_guiClicks.IndexOf(label);
            if (i < 0) return false;
            StandInHost.s_guiClicks.RemoveAt(i);
            e.Use();
            return true;
        }
        internal static void LabelCore(Rect position, string text)
        {
            s_lastLabelRect = position; s_lastLabelText = text;
            if (Event.current?.type == EventType.Repaint && !string.IsNullOrEmpty(text)) s_drawn.Add(text);
        }
        // The focused field (named by FocusControl, else the first one drawn) takes StandInHost.TypedText at its caret
        // ('\b' deletes one character); the TextEditor state of a named field keeps the caret between frames.
        internal static string TextFieldCore(string text, int maxLength)
        {
            text ??= "";
            string name = s_nextControlName; s_nextControlName = null;
            if (Event.current?.type == EventType.Repaint) s_drawn.Add("<" + text + "|>");
            // With no focus name set, the first field drawn takes the typing; Unity gives keyboard
            // focus to no field until one is clicked or focused.
            bool focused = !string.IsNullOrEmpty(s_focusName) ? name == s_focusName : !s_firstFieldSeen;
            s_firstFieldSeen = true;
            if (!focused || !enabled || StandInHost.TypedText == null) return text;
            var ed = name != null && GUIUtility.s_state.TryGetValue(IdOf(name), out var o) && o is TextEditor te ? te : new TextEditor { cursorIndex = text.Length, selectIndex = text.Length };
            if (ed.text != text) { ed.text = text; ed.cursorIndex = Math.Min(ed.cursorIndex, text.Length); ed.selectIndex = Math.Min(ed.selectIndex, text.Length); }
            ed.Type(StandInHost.TypedText);
            StandInHost.TypedText = null;
            if (maxLength > 0 && ed.text.Length > maxLength) ed.text = ed.text.Substring(0, maxLength);
            return ed.text;
        }

        public static void SetNextControlName(string name) { s_nextControlName = name; if (name != null) s_namedControls.Add(name); }
        // focusing a field selects all its text, as in Unity
        public static void FocusControl(string name)
        {
            if (name == s_focusName) return;
            s_focusName = name;
            GUIUtility.keyboardControl = string.IsNullOrEmpty(name) ? 0 : IdOf(name);
            if (GUIUtility.keyboardControl != 0) GUIUtility.s_state[GUIUtility.keyboardControl] = new TextEditor { cursorIndex = int.MaxValue, selectIndex = 0 };
        }
        public static string GetNameOfFocusedControl() => s_focusName != null && s_namedControls.Contains(s_focusName) ? s_focusName : "";

        public static void Label(Rect position, string text, GUIStyle style) => LabelCore(position, text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => ButtonCore(position, content?.text);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => TextFieldCore(text, maxLength);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        /// <summary>
        /// The function runs at once inside the caller's OnGUI, with the title recorded as a label
        /// over clientRect; Unity draws windows after the other controls.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) { LabelCore(clientRect, text); func?.Invoke(id); return clientRect; }
        public static void DragWindow(Rect position) { }
    }

    public sealed class GUILayoutOption { }

    // GUILayout places nothing; its calls go through the same button/label/field logic as GUI's.
    public static class GUILayout
    {
        static readonly Rect s_none = new Rect(-1, -1, 0, 0);
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.LabelCore(s_none, text);
        /// <summary>
        /// Every GUILayout control shares s_none, so a GUILayout button with empty text picks up
        /// the text of the last label drawn with s_none.
        /// </summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.ButtonCore(s_none, text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.TextFieldCore(text, -1);
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }
}
