// Stand-in for Unity's IMGUI (GUI, GUILayout, GUIStyle, Event...): draws nothing; buttons answer host clicks, text fields take StandInHost.TypedText (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextClipping { Overflow = 0, Clip = 1, Ellipsis = 2 }
    public enum ImagePosition { ImageLeft = 0, ImageAbove = 1, ImageOnly = 2, TextOnly = 3 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum FocusType { Passive = 2, Keyboard = 1 }
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
        DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16,
        MouseEnterWindow = 20, MouseLeaveWindow = 21, TouchDown = 30, TouchUp = 31, TouchMove = 32
    }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public EventType rawType { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public string commandName { get; set; } = "";
        public bool shift { get => (modifiers & EventModifiers.Shift) != 0; set => modifiers = value ? modifiers | EventModifiers.Shift : modifiers & ~EventModifiers.Shift; }
        public bool control { get => (modifiers & EventModifiers.Control) != 0; set => modifiers = value ? modifiers | EventModifiers.Control : modifiers & ~EventModifiers.Control; }
        public bool alt { get => (modifiers & EventModifiers.Alt) != 0; set => modifiers = value ? modifiers | EventModifiers.Alt : modifiers & ~EventModifiers.Alt; }
        public bool command { get => (modifiers & EventModifiers.Command) != 0; set => modifiers = value ? modifiers | EventModifiers.Command : modifiers & ~EventModifiers.Command; }
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public bool isScrollWheel => type == EventType.ScrollWheel;
        public Event() { }
        public Event(Event other) { type = other.type; rawType = other.rawType; keyCode = other.keyCode; character = other.character; modifiers = other.modifiers; mousePosition = other.mousePosition; button = other.button; }
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
        public EventType GetTypeForControl(int controlID) => type;
        public static Event KeyboardEvent(string key) => new Event { type = EventType.KeyDown, keyCode = Enum.TryParse(key, true, out KeyCode k) ? k : KeyCode.None };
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
        public Rect Add(Rect r) => new Rect(r.x - left, r.y - top, r.width + horizontal, r.height + vertical);
        public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);
        public override string ToString() => "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, scaledBackgrounds = scaledBackgrounds, textColor = textColor };
    }

    public sealed class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public static GUIContent none => new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
    }

    public sealed class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; }
        public bool stretchHeight { get; set; }
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;
        public static GUIStyle none => new GUIStyle();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);
        public Vector2 CalcSize(GUIContent content)
        {
            float fs = fontSize > 0 ? fontSize : 13;
            string t = content?.text ?? "";
            int lines = 1 + t.Count(c => c == '\n');
            int longest = t.Split('\n').Max(l => l.Length);
            return new Vector2(fixedWidth > 0 ? fixedWidth : longest * fs * 0.55f + padding.horizontal, fixedHeight > 0 ? fixedHeight : lines * fs * 1.2f + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            var s = CalcSize(content);
            if (!wordWrap || width <= 0 || s.x <= width) return s.y;
            return s.y * Mathf.Ceil(s.x / width);
        }
        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth) { minWidth = maxWidth = CalcSize(content).x; }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed class GUISettings
    {
        public bool doubleClickSelectsWord { get; set; } = true;
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f);
        public float cursorFlashSpeed { get; set; } = 2f;
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = Named("box", TextAnchor.UpperCenter);
        public GUIStyle label { get; set; } = Named("label", TextAnchor.UpperLeft, true);
        public GUIStyle textField { get; set; } = Named("textfield", TextAnchor.UpperLeft);
        public GUIStyle textArea { get; set; } = Named("textarea", TextAnchor.UpperLeft, true);
        public GUIStyle button { get; set; } = Named("button", TextAnchor.MiddleCenter);
        public GUIStyle toggle { get; set; } = Named("toggle", TextAnchor.UpperLeft);
        public GUIStyle window { get; set; } = Named("window", TextAnchor.UpperCenter);
        public GUIStyle horizontalSlider { get; set; } = Named("horizontalslider", TextAnchor.MiddleLeft);
        public GUIStyle horizontalSliderThumb { get; set; } = Named("horizontalsliderthumb", TextAnchor.MiddleLeft);
        public GUIStyle verticalSlider { get; set; } = Named("verticalslider", TextAnchor.MiddleLeft);
        public GUIStyle verticalSliderThumb { get; set; } = Named("verticalsliderthumb", TextAnchor.MiddleLeft);
        public GUIStyle horizontalScrollbar { get; set; } = Named("horizontalscrollbar", TextAnchor.MiddleLeft);
        public GUIStyle verticalScrollbar { get; set; } = Named("verticalscrollbar", TextAnchor.MiddleLeft);
        public GUIStyle scrollView { get; set; } = Named("scrollview", TextAnchor.UpperLeft);
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        public GUISettings settings { get; } = new GUISettings();
        static GUIStyle Named(string n, TextAnchor a, bool wrap = false)
        {
            var s = new GUIStyle { name = n, alignment = a, wordWrap = wrap, padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 4, 4) };
            s.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            return s;
        }
        IEnumerable<GUIStyle> All() => new[] { box, label, textField, textArea, button, toggle, window, horizontalSlider, horizontalSliderThumb, verticalSlider, verticalSliderThumb, horizontalScrollbar, verticalScrollbar, scrollView }.Concat(customStyles ?? new GUIStyle[0]);
        public GUIStyle FindStyle(string styleName) => All().FirstOrDefault(s => s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase));
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? GUIStyle.none;
    }

    public class TextEditor
    {
        public string text { get; set; } = "";
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public bool multiline { get; set; }
        public Rect position { get; set; }
        public GUIStyle style { get; set; } = GUIStyle.none;
        public int controlID { get; set; }
        public bool hasSelection => cursorIndex != selectIndex;
        public string SelectedText { get { int a = Math.Min(cursorIndex, selectIndex), b = Math.Max(cursorIndex, selectIndex); return text.Substring(a, Math.Min(b, text.Length) - a); } }
        public void SelectAll() { selectIndex = 0; cursorIndex = text.Length; }
        public void SelectNone() { selectIndex = cursorIndex; }
        public void MoveTextEnd() { cursorIndex = selectIndex = text.Length; }
        public void MoveTextStart() { cursorIndex = selectIndex = 0; }
        public void MoveLineEnd() => MoveTextEnd();
        public void Copy() { }
        public bool Paste() => false;
        public bool Cut() => false;
        public void Insert(char c) { DeleteSelection(); text = text.Insert(Math.Min(cursorIndex, text.Length), c.ToString()); cursorIndex++; selectIndex = cursorIndex; }
        public bool DeleteSelection()
        {
            if (!hasSelection) return false;
            int a = Math.Min(cursorIndex, selectIndex), b = Math.Min(Math.Max(cursorIndex, selectIndex), text.Length);
            text = text.Remove(a, b - a); cursorIndex = selectIndex = a; return true;
        }
        public bool Backspace()
        {
            if (DeleteSelection()) return true;
            if (cursorIndex <= 0) return false;
            text = text.Remove(cursorIndex - 1, 1); cursorIndex--; selectIndex = cursorIndex; return true;
        }
    }

    public static class GUIUtility
    {
        internal static readonly Dictionary<int, object> s_state = new Dictionary<int, object>();
        static int s_nextId = 1000;
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }
        public static bool hasModalWindow => false;
        public static string systemCopyBuffer { get; set; } = "";
        public static int GetControlID(FocusType focus) => ++s_nextId;
        public static int GetControlID(int hint, FocusType focus) => ++s_nextId;
        public static int GetControlID(int hint, FocusType focus, Rect position) => ++s_nextId;
        public static object GetStateObject(Type t, int controlID)
        {
            if (!s_state.TryGetValue(controlID, out var o) || o.GetType() != t) s_state[controlID] = o = Activator.CreateInstance(t);
            return o;
        }
        public static object QueryStateObject(Type t, int controlID) => s_state.TryGetValue(controlID, out var o) && t.IsInstanceOfType(o) ? o : null;
        public static Vector2 GUIToScreenPoint(Vector2 p) => p;
        public static Vector2 ScreenToGUIPoint(Vector2 p) => p;
        public static Rect GUIToScreenRect(Rect r) => r;
        public static Rect ScreenToGUIRect(Rect r) => r;
        public static void ExitGUI() => throw new ExitGUIException();
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) { }
    }
    public sealed class ExitGUIException : Exception { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => s_skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // ---- the stand-in's IMGUI pass state ----
        static string s_nextControlName, s_focusName, s_lastLabelText;
        static Rect s_lastLabelRect;
        static bool s_firstFieldSeen;
        static readonly HashSet<string> s_namedControls = new HashSet<string>();
        internal static readonly List<string> s_drawnAll = new List<string>();
        internal static List<string> s_lastAll = new List<string>();
        internal static readonly List<string> s_drawnButtons = new List<string>();
        internal static readonly List<string> s_drawnLabels = new List<string>();
        /// Texts of the IMGUI buttons and labels drawn in the last frame's Repaint pass (for the host's "screen" listing).
        public static IReadOnlyList<string> LastFrameButtons => s_lastButtons;
        public static IReadOnlyList<string> LastFrameLabels => s_lastLabels;
        static List<string> s_lastButtons = new List<string>(), s_lastLabels = new List<string>();

        internal static void RunOnGUI(List<MonoBehaviour> behaviours)
        {
            var events = new List<Event>();
            foreach (var k in StandInHost.s_down)
                events.Add(new Event { type = EventType.KeyDown, rawType = EventType.KeyDown, keyCode = k, character = CharOf(k), mousePosition = MousePos() });
            if (StandInHost.s_guiClicks.Count > 0)
            {
                events.Add(new Event { type = EventType.MouseDown, rawType = EventType.MouseDown, mousePosition = MousePos(), clickCount = 1 });
                events.Add(new Event { type = EventType.MouseUp, rawType = EventType.MouseUp, mousePosition = MousePos(), clickCount = 1 });
            }
            events.Add(new Event { type = EventType.Layout, rawType = EventType.Layout, mousePosition = MousePos() });
            events.Add(new Event { type = EventType.Repaint, rawType = EventType.Repaint, mousePosition = MousePos() });
            foreach (var e in events)
            {
                if (e.type == EventType.Repaint) { s_drawnButtons.Clear(); s_drawnLabels.Clear(); s_drawnAll.Clear(); }
                Event.current = e;
                foreach (var b in behaviours)
                {
                    s_firstFieldSeen = false; s_nextControlName = null;
                    color = Color.white; backgroundColor = Color.white; contentColor = Color.white; enabled = true; changed = false; depth = 0;
                    GUILayout.ResetStack();
                    try { Runtime.OnGUIOf(b); }
                    catch (ExitGUIException) { }
                }
                if (e.type == EventType.Repaint) { s_lastButtons = s_drawnButtons.ToList(); s_lastLabels = s_drawnLabels.ToList(); s_lastAll = s_drawnAll.ToList(); }
            }
            Event.current = null;
        }
        static Vector2 MousePos() => new Vector2(StandInHost.MousePosition.x, Screen.height - StandInHost.MousePosition.y);
        static char CharOf(KeyCode k)
        {
            if (k >= KeyCode.A && k <= KeyCode.Z) return (char)('a' + (k - KeyCode.A));
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return (char)('0' + (k - KeyCode.Alpha0));
            if (k == KeyCode.Space) return ' ';
            if (k == KeyCode.Return || k == KeyCode.KeypadEnter) return '\n';
            return '\0';
        }
        static int IdOf(string name) => name == null ? 0 : (name.GetHashCode() & 0x3fffffff) | 1;

        internal static bool ButtonCore(Rect position, string text)
        {
            var e = Event.current;
            string label = string.IsNullOrEmpty(text) && position == s_lastLabelRect ? s_lastLabelText : text;
            s_nextControlName = null;
            if (e == null) return false;
            if (e.type == EventType.Repaint && !string.IsNullOrEmpty(label)) { s_drawnButtons.Add(label); s_drawnAll.Add("[" + label + "]"); }
            if (!enabled || e.type != EventType.MouseUp) return false;
            int i = StandInHost.s_guiClicks.IndexOf(label);
            if (i < 0) return false;
            StandInHost.s_guiClicks.RemoveAt(i);
            e.Use();
            changed = true;
            return true;
        }
        internal static void LabelCore(Rect position, string text)
        {
            s_lastLabelRect = position; s_lastLabelText = text;
            if (Event.current?.type == EventType.Repaint && !string.IsNullOrEmpty(text)) { s_drawnLabels.Add(text); s_drawnAll.Add(text); }
        }
        internal static string TextFieldCore(string text, int maxLength)
        {
            text ??= "";
            string name = s_nextControlName; s_nextControlName = null;
            if (Event.current?.type == EventType.Repaint) s_drawnAll.Add("<" + text + "|>");
            bool focused = !string.IsNullOrEmpty(s_focusName) ? name == s_focusName : !s_firstFieldSeen;
            s_firstFieldSeen = true;
            if (!focused || !enabled || StandInHost.TypedText == null) return text;
            int id = name != null ? IdOf(name) : 1;
            var ed = GUIUtility.QueryStateObject(typeof(TextEditor), id) as TextEditor ?? new TextEditor { text = text, cursorIndex = text.Length, selectIndex = text.Length };
            if (ed.text != text) { ed.text = text; ed.cursorIndex = Math.Min(ed.cursorIndex, text.Length); ed.selectIndex = Math.Min(ed.selectIndex, text.Length); }
            foreach (char c in StandInHost.TypedText) { if (c == '\b') ed.Backspace(); else ed.Insert(c); }
            StandInHost.TypedText = null;
            string r = ed.text;
            if (maxLength > 0 && r.Length > maxLength) r = r.Substring(0, maxLength);
            ed.text = r; ed.cursorIndex = Math.Min(ed.cursorIndex, r.Length); ed.selectIndex = ed.cursorIndex;
            changed = true;
            return r;
        }

        public static void SetNextControlName(string name) { s_nextControlName = name; if (name != null) s_namedControls.Add(name); }
        public static void FocusControl(string name)
        {
            s_focusName = name;
            GUIUtility.keyboardControl = string.IsNullOrEmpty(name) ? 0 : IdOf(name);
            if (GUIUtility.keyboardControl != 0 && GUIUtility.QueryStateObject(typeof(TextEditor), GUIUtility.keyboardControl) == null)
                GUIUtility.s_state[GUIUtility.keyboardControl] = new TextEditor();
        }
        public static string GetNameOfFocusedControl() => s_focusName != null && s_namedControls.Contains(s_focusName) ? s_focusName : "";
        public static void FocusWindow(int windowID) { }
        public static void BringWindowToFront(int windowID) { }
        public static void UnfocusWindow() { }

        public static void Label(Rect position, string text) => LabelCore(position, text);
        public static void Label(Rect position, string text, GUIStyle style) => LabelCore(position, text);
        public static void Label(Rect position, GUIContent content) => LabelCore(position, content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => LabelCore(position, content?.text);
        public static void Label(Rect position, Texture image) { }
        public static void Box(Rect position, string text) => LabelCore(position, text);
        public static void Box(Rect position, string text, GUIStyle style) => LabelCore(position, text);
        public static void Box(Rect position, GUIContent content) => LabelCore(position, content?.text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => LabelCore(position, content?.text);
        public static void Box(Rect position, Texture image) { }
        public static bool Button(Rect position, string text) => ButtonCore(position, text);
        public static bool Button(Rect position, string text, GUIStyle style) => ButtonCore(position, text);
        public static bool Button(Rect position, GUIContent content) => ButtonCore(position, content?.text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => ButtonCore(position, content?.text);
        public static bool Button(Rect position, Texture image) => ButtonCore(position, null);
        public static bool Button(Rect position, Texture image, GUIStyle style) => ButtonCore(position, null);
        public static bool RepeatButton(Rect position, string text) => ButtonCore(position, text);
        public static bool RepeatButton(Rect position, string text, GUIStyle style) => ButtonCore(position, text);
        public static bool Toggle(Rect position, bool value, string text) => ButtonCore(position, text) ? !value : value;
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => ButtonCore(position, text) ? !value : value;
        public static bool Toggle(Rect position, bool value, GUIContent content) => ButtonCore(position, content?.text) ? !value : value;
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) => ButtonCore(position, content?.text) ? !value : value;
        public static int Toolbar(Rect position, int selected, string[] texts) { for (int i = 0; i < texts.Length; i++) if (ButtonCore(position, texts[i])) return i; return selected; }
        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style) => Toolbar(position, selected, texts);
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount) => Toolbar(position, selected, texts);
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount, GUIStyle style) => Toolbar(position, selected, texts);
        public static string TextField(Rect position, string text) => TextFieldCore(text, -1);
        public static string TextField(Rect position, string text, int maxLength) => TextFieldCore(text, maxLength);
        public static string TextField(Rect position, string text, GUIStyle style) => TextFieldCore(text, -1);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => TextFieldCore(text, maxLength);
        public static string TextArea(Rect position, string text) => TextFieldCore(text, -1);
        public static string TextArea(Rect position, string text, int maxLength) => TextFieldCore(text, maxLength);
        public static string TextArea(Rect position, string text, GUIStyle style) => TextFieldCore(text, -1);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => TextFieldCore(text, maxLength);
        public static string PasswordField(Rect position, string password, char maskChar) => TextFieldCore(password, -1);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength) => TextFieldCore(password, maxLength);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => value;
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) => value;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, float borderRadius) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, Vector4 borderRadiuses) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { LabelCore(clientRect, text); func?.Invoke(id); return clientRect; }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, text);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content?.text);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) => Window(id, clientRect, func, content?.text);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text);
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void BeginGroup(Rect position) { }
        public static void BeginGroup(Rect position, GUIStyle style) { }
        public static void BeginGroup(Rect position, string text) { }
        public static void BeginGroup(Rect position, string text, GUIStyle style) { }
        public static void EndGroup() { }
        public static void BeginClip(Rect position) { }
        public static void EndClip() { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => scrollPosition;
        public static void EndScrollView() { }
        public static void EndScrollView(bool handleScrollWheel) { }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string m_kind; internal readonly float m_value;
        internal GUILayoutOption(string kind, float value) { m_kind = kind; m_value = value; }
    }

    public static class GUILayout
    {
        static float s_y;
        internal static void ResetStack() { s_y = 0; }
        static Rect Next(GUILayoutOption[] options, float h = 20f)
        {
            float w = 100f;
            if (options != null) foreach (var o in options) { if (o.m_kind == "w") w = o.m_value; else if (o.m_kind == "h") h = o.m_value; }
            var r = new Rect(0, s_y, w, h); s_y += h; return r;
        }
        public static GUILayoutOption Width(float width) => new GUILayoutOption("w", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("h", height);
        public static GUILayoutOption MinWidth(float v) => new GUILayoutOption("minw", v);
        public static GUILayoutOption MaxWidth(float v) => new GUILayoutOption("maxw", v);
        public static GUILayoutOption MinHeight(float v) => new GUILayoutOption("minh", v);
        public static GUILayoutOption MaxHeight(float v) => new GUILayoutOption("maxh", v);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ew", expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("eh", expand ? 1 : 0);

        public static void Label(string text, params GUILayoutOption[] options) => GUI.LabelCore(Next(options), text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.LabelCore(Next(options), text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.LabelCore(Next(options), content?.text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.LabelCore(Next(options), content?.text);
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) => GUI.LabelCore(Next(options), text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.LabelCore(Next(options), text);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.LabelCore(Next(options), content?.text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.ButtonCore(Next(options), text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.ButtonCore(Next(options), text);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => GUI.ButtonCore(Next(options), content?.text);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.ButtonCore(Next(options), content?.text);
        public static bool Button(Texture image, params GUILayoutOption[] options) => GUI.ButtonCore(Next(options), null);
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) => GUI.ButtonCore(Next(options), null);
        public static bool RepeatButton(string text, params GUILayoutOption[] options) => GUI.ButtonCore(Next(options), text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.ButtonCore(Next(options), text) ? !value : value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.ButtonCore(Next(options), text) ? !value : value;
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => GUI.ButtonCore(Next(options), content?.text) ? !value : value;
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => GUI.Toolbar(Next(options), selected, texts);
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options) => GUI.Toolbar(Next(options), selected, texts);
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => GUI.Toolbar(Next(options), selected, texts);
        public static string TextField(string text, params GUILayoutOption[] options) { Next(options); return GUI.TextFieldCore(text, -1); }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { Next(options); return GUI.TextFieldCore(text, maxLength); }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) { Next(options); return GUI.TextFieldCore(text, -1); }
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) { Next(options); return GUI.TextFieldCore(text, maxLength); }
        public static string TextArea(string text, params GUILayoutOption[] options) { Next(options); return GUI.TextFieldCore(text, -1); }
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) { Next(options); return GUI.TextFieldCore(text, -1); }
        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options) { Next(options); return GUI.TextFieldCore(password, -1); }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) => value;
        public static void Space(float pixels) { s_y += pixels; }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void BeginArea(Rect screenRect, string text) { }
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) => GUI.Window(id, screenRect, func, text);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Window(id, screenRect, func, text);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, params GUILayoutOption[] options) => GUI.Window(id, screenRect, func, content?.text);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect() => new Rect(0, 0, 100, 20);
        public static Rect GetRect(float width, float height) => new Rect(0, 0, width, height);
        public static Rect GetRect(float width, float height, GUIStyle style) => new Rect(0, 0, width, height);
        public static Rect GetRect(GUIContent content, GUIStyle style) => new Rect(Vector2.zero, style.CalcSize(content));
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => new Rect(Vector2.zero, style.CalcSize(content));
    }
}
