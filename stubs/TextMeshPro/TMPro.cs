// Stand-in for TextMeshPro (TMPro) (see README.md, "Stand-ins"): texts keep their settings and measure with a plain
// fixed-advance model; TMP_InputField keeps text, focus and selection, and takes typed text (StandInTypeIntoFocused).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TMP_FontAsset : ScriptableObject { }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index, lineNumber;
        public bool isVisible;
        public float pointSize, origin, xAdvance, ascender, descender, baseLine;
    }

    public class TMP_TextInfo
    {
        public int characterCount, lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    // Text measurement of the stand-in: every visible character advances 0.5 em, a line is 1.2 em high.
    public abstract class TMP_Text : MaskableGraphic
    {
        const float Advance = 0.5f, LineHeight = 1.2f, Ascent = 0.8f, Descent = -0.2f;
        [SerializeField] protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        float SizeForLayout => enableAutoSizing ? fontSizeMax : fontSize;

        // The characters that show: rich-text tags are dropped (the content of <noparse> is kept as typed).
        internal string VisibleText(string s)
        {
            s = s ?? "";
            if (!richText) return s;
            var sb = new StringBuilder();
            foreach (Match m in Regex.Matches(s, "<noparse>(.*?)</noparse>|<[^<>]*>|[^<]+|<", RegexOptions.Singleline))
                sb.Append(m.Groups[1].Success ? m.Groups[1].Value : (m.Value.Length > 1 && m.Value[0] == '<' ? "" : m.Value));
            var t = sb.ToString();
            if ((fontStyle & FontStyles.UpperCase) != 0) t = t.ToUpperInvariant();
            else if ((fontStyle & FontStyles.LowerCase) != 0) t = t.ToLowerInvariant();
            return t;
        }

        List<string> Lines(string visible, float width)
        {
            float em = SizeForLayout * Advance;
            var lines = new List<string>();
            foreach (var raw in visible.Split('\n'))
            {
                if (textWrappingMode == TextWrappingModes.NoWrap || textWrappingMode == TextWrappingModes.PreserveWhitespaceNoWrap || width <= 0f || em <= 0f)
                { lines.Add(raw); continue; }
                int perLine = Math.Max(1, (int)(width / em));
                string rest = raw;
                while (rest.Length > perLine)
                {
                    int cut = rest.LastIndexOf(' ', perLine);
                    if (cut <= 0) cut = perLine;
                    lines.Add(rest.Substring(0, cut));
                    rest = rest.Substring(cut).TrimStart(' ');
                }
                lines.Add(rest);
            }
            return lines;
        }

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, 0f, 0f);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var m = margin;
            var lines = Lines(VisibleText(text), width > 0f ? width - m.x - m.z : 0f);
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * SizeForLayout * Advance + m.x + m.z, lines.Count * SizeForLayout * LineHeight + m.y + m.w);
        }
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;

        // Fills textInfo: characters left to right from the left margin, one line per '\n'.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            float size = SizeForLayout, x0 = margin.x;
            string visible = VisibleText(m_text);
            var chars = new TMP_CharacterInfo[visible.Length];
            int line = 0; float x = x0;
            for (int i = 0; i < visible.Length; i++)
            {
                char c = visible[i];
                float baseLine = -line * size * LineHeight;
                chars[i] = new TMP_CharacterInfo
                {
                    character = c, index = i, lineNumber = line, isVisible = !char.IsWhiteSpace(c), pointSize = size,
                    origin = x, xAdvance = c == '\n' ? x : x + size * Advance, baseLine = baseLine,
                    ascender = baseLine + size * Ascent, descender = baseLine + size * Descent,
                };
                if (c == '\n') { line++; x = x0; } else x += size * Advance;
            }
            textInfo.characterInfo = chars;
            textInfo.characterCount = chars.Length;
            textInfo.lineCount = visible.Length == 0 ? 0 : line + 1;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        // The focused field (last activated); only one at a time, as in Unity.
        static TMP_InputField s_Focused;

        [SerializeField] string m_Text = "";
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; } = ContentType.Standard;
        public LineType lineType { get; set; } = LineType.SingleLine;
        public bool readOnly { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public bool resetOnDeActivation { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool multiLine => lineType != LineType.SingleLine;

        // Events: a clone (Instantiate copies fields) gets its own, empty events on first use.
        OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        SubmitEvent m_OnEndEdit = new SubmitEvent(), m_OnSubmit = new SubmitEvent();
        SelectionEvent m_OnSelect = new SelectionEvent(), m_OnDeselect = new SelectionEvent();
        object m_EventsOwner;
        protected TMP_InputField() { m_EventsOwner = this; }
        void OwnEvents()
        {
            if (ReferenceEquals(m_EventsOwner, this)) return;
            m_OnValueChanged = new OnChangeEvent(); m_OnEndEdit = new SubmitEvent(); m_OnSubmit = new SubmitEvent();
            m_OnSelect = new SelectionEvent(); m_OnDeselect = new SelectionEvent();
            m_EventsOwner = this;
        }
        public OnChangeEvent onValueChanged { get { OwnEvents(); return m_OnValueChanged; } set { OwnEvents(); m_OnValueChanged = value; } }
        public SubmitEvent onEndEdit { get { OwnEvents(); return m_OnEndEdit; } set { OwnEvents(); m_OnEndEdit = value; } }
        public SubmitEvent onSubmit { get { OwnEvents(); return m_OnSubmit; } set { OwnEvents(); m_OnSubmit = value; } }
        public SelectionEvent onSelect { get { OwnEvents(); return m_OnSelect; } set { OwnEvents(); m_OnSelect = value; } }
        public SelectionEvent onDeselect { get { OwnEvents(); return m_OnDeselect; } set { OwnEvents(); m_OnDeselect = value; } }

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        void SetText(string value, bool sendCallback)
        {
            value = value ?? "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) { UpdateLabel(); return; }
            m_Text = value;
            m_Anchor = Mathf.Min(m_Anchor, value.Length);
            m_Focus = Mathf.Min(m_Focus, value.Length);
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }

        int m_Anchor, m_Focus;
        public int selectionAnchorPosition { get => m_Anchor; set => m_Anchor = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionFocusPosition { get => m_Focus; set => m_Focus = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionStringAnchorPosition { get => selectionAnchorPosition; set => selectionAnchorPosition = value; }
        public int selectionStringFocusPosition { get => selectionFocusPosition; set => selectionFocusPosition = value; }
        public int caretPosition { get => m_Focus; set { selectionAnchorPosition = value; selectionFocusPosition = value; } }
        public int stringPosition { get => caretPosition; set => caretPosition = value; }
        public void MoveTextEnd(bool shift) { m_Focus = m_Text.Length; if (!shift) m_Anchor = m_Focus; }
        public void MoveTextStart(bool shift) { m_Focus = 0; if (!shift) m_Anchor = 0; }

        public bool isFocused => ReferenceEquals(s_Focused, this) && isActiveAndEnabled;

        void UpdateLabel()
        {
            if (textComponent != null)
                textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string('*', m_Text.Length) : m_Text;
            if (placeholder != null) placeholder.enabled = m_Text.Length == 0;
        }

        protected override void OnEnable() { base.OnEnable(); UpdateLabel(); }
        protected override void OnDisable() { DeactivateInputField(); base.OnDisable(); }
        protected override void OnDestroy() { if (ReferenceEquals(s_Focused, this)) s_Focused = null; base.OnDestroy(); }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (ReferenceEquals(s_Focused, this)) return;
            if (s_Focused != null && !ReferenceEquals(s_Focused, this)) s_Focused.DeactivateInputField();
            s_Focused = this;
            if (onFocusSelectAll) { m_Anchor = 0; m_Focus = m_Text.Length; }
            else { m_Anchor = m_Focus = m_Text.Length; }
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!ReferenceEquals(s_Focused, this)) return;
            s_Focused = null;
            if (clearSelection) m_Anchor = m_Focus;
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); onSelect.Invoke(m_Text); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); onDeselect.Invoke(m_Text); }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        bool Accepts(char c, int pos, string current)
        {
            switch (contentType)
            {
                case ContentType.IntegerNumber: return char.IsDigit(c) || (c == '-' && pos == 0 && !current.Contains("-"));
                case ContentType.DecimalNumber: return char.IsDigit(c) || (c == '-' && pos == 0 && !current.Contains("-")) || (c == '.' && !current.Contains("."));
                case ContentType.Pin: return char.IsDigit(c);
                case ContentType.Alphanumeric: return char.IsLetterOrDigit(c);
                default: return true;
            }
        }

        // Types the characters into this field as keyboard input would: replaces the selection, honours characterLimit and
        // contentType, '\b' deletes back, '\n' ends a single-line field (onSubmit, onEndEdit) and stops.
        public void StandInType(string input)
        {
            if (string.IsNullOrEmpty(input) || readOnly) return;
            string before = m_Text;
            foreach (char c in input)
            {
                int start = Math.Min(m_Anchor, m_Focus), end = Math.Max(m_Anchor, m_Focus);
                if (c == '\r' || (c == '\n' && !multiLine))
                {
                    UpdateLabel();
                    if (m_Text != before) onValueChanged.Invoke(m_Text);
                    onSubmit.Invoke(m_Text);
                    DeactivateInputField();
                    return;
                }
                if (c == '\b')
                {
                    if (end > start) m_Text = m_Text.Remove(start, end - start);
                    else if (start > 0) { m_Text = m_Text.Remove(start - 1, 1); start--; }
                    m_Anchor = m_Focus = start;
                    continue;
                }
                string rest = m_Text.Remove(start, end - start);
                if (!Accepts(c, start, rest)) continue;
                if (characterLimit > 0 && rest.Length >= characterLimit) continue;
                m_Text = rest.Insert(start, c.ToString());
                m_Anchor = m_Focus = start + 1;
            }
            UpdateLabel();
            if (m_Text != before) onValueChanged.Invoke(m_Text);
        }

        // Host hook: the focused field (the one last activated, else the EventSystem's selected object if it is an input
        // field) receives the typed text. Returns false when no field is focused.
        public static bool StandInTypeIntoFocused(string input)
        {
            var target = s_Focused != null && s_Focused.isActiveAndEnabled ? s_Focused : null;
            if (target == null)
            {
                var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                target = selected != null ? selected.GetComponent<TMP_InputField>() : null;
                if (target == null || !target.isActiveAndEnabled) return false;
                target.ActivateInputField();
            }
            target.StandInType(input);
            return true;
        }
        public static TMP_InputField StandInFocused => s_Focused != null && s_Focused.isActiveAndEnabled ? s_Focused : null;

        // The focused field also takes StandInHost.TypedText during the frame loop (and clears it).
        protected virtual void LateUpdate()
        {
            if (!ReferenceEquals(s_Focused, this) || string.IsNullOrEmpty(StandInHost.TypedText)) return;
            string typed = StandInHost.TypedText;
            StandInHost.TypedText = null;
            StandInType(typed);
        }
    }

    // Host helpers (not part of TextMeshPro): what the screen shows and a click by label, for the host's "screen" and "click".
    public static class StandInScreen
    {
        public struct Entry { public GameObject gameObject; public string text; public Selectable control; public bool clickable, interactable; }

        static List<int> DrawKey(Transform t)
        {
            var key = new List<int>();
            for (; t != null; t = t.parent) key.Insert(0, t.GetSiblingIndex());
            return key;
        }
        static int Compare(Transform a, Transform b)
        {
            Canvas ca = a.GetComponentInParent<Canvas>(), cb = b.GetComponentInParent<Canvas>();
            int sa = ca != null ? ca.rootCanvas.sortingOrder : 0, sb = cb != null ? cb.rootCanvas.sortingOrder : 0;
            if (sa != sb) return sa.CompareTo(sb);
            if (a.root != b.root) return b.root.gameObject.GetInstanceID().CompareTo(a.root.gameObject.GetInstanceID());
            List<int> ka = DrawKey(a), kb = DrawKey(b);
            for (int i = 0; i < Math.Min(ka.Count, kb.Count); i++) if (ka[i] != kb[i]) return ka[i].CompareTo(kb[i]);
            return ka.Count.CompareTo(kb.Count);
        }

        static Entry Make(GameObject go, string text)
        {
            var control = go.GetComponentInParent<Selectable>();
            bool clickable = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go) != null;
            return new Entry { gameObject = go, text = text, control = control, clickable = clickable, interactable = control == null || control.IsInteractable() };
        }

        // The visible texts (active, enabled, not empty) in drawing order, back to front; a clickable icon without text
        // stands in its place under its object's name.
        public static List<Entry> Texts()
        {
            var list = new List<Entry>();
            foreach (var t in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
                if (t.isActiveAndEnabled && t.VisibleText(t.text).Trim().Length > 0) list.Add(Make(t.gameObject, t.VisibleText(t.text).Trim()));
            foreach (var t in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
                if (t.isActiveAndEnabled && (t.text ?? "").Trim().Length > 0) list.Add(Make(t.gameObject, Regex.Replace(t.text, "<[^<>]*>", "").Trim()));
            var texts = list.ToArray();
            foreach (var b in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (b is IPointerClickHandler && b.isActiveAndEnabled && !texts.Any(e => e.gameObject.transform.IsChildOf(b.transform)))
                    list.Add(Make(b.gameObject, b.gameObject.name));
            list.Sort((a, b) => Compare(a.gameObject.transform, b.gameObject.transform));
            return list;
        }

        // One line per visible text: "[button] QUICK SAVE", "[button, disabled] LOAD", "[input] My save", or the plain text.
        public static string Describe()
        {
            var sb = new StringBuilder();
            foreach (var e in Texts())
            {
                string kind = e.control is TMP_InputField ? "input" : e.clickable ? "button" : null;
                if (kind != null && !e.interactable) kind += ", disabled";
                sb.AppendLine((kind != null ? "[" + kind + "] " : "") + e.text.Replace("\n", " | "));
            }
            return sb.ToString();
        }

        // The front-most object whose text, as Describe prints it, equals label (case-insensitive) and that can be
        // clicked; "LABEL N" picks the Nth of them in screen order. Else the front-most active clickable object of that name.
        public static GameObject Find(string label)
        {
            label = (label ?? "").Trim();
            List<Entry> Matching(string text) => Texts().Where(e => e.clickable && string.Equals(e.text.Replace("\n", " | "), text, StringComparison.OrdinalIgnoreCase)).ToList();
            List<Entry> found = Matching(label);
            if (found.Count > 0) return found[found.Count - 1].gameObject;
            Match nth = Regex.Match(label, @"^(.+?)\s+(\d+)$");
            if (nth.Success && (found = Matching(nth.Groups[1].Value)).Count > 0)
            {
                int n = int.Parse(nth.Groups[2].Value);
                return n >= 1 && n <= found.Count ? found[n - 1].gameObject : null;
            }
            var byName = new List<Transform>();
            foreach (var b in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (b is IPointerClickHandler && b.isActiveAndEnabled && string.Equals(b.gameObject.name, label, StringComparison.OrdinalIgnoreCase)) byName.Add(b.transform);
            byName.Sort(Compare);
            return byName.Count > 0 ? byName[byName.Count - 1].gameObject : null;
        }

        public static bool Click(string label, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var go = Find(label);
            return go != null && EventSystem.StandInClick(go, button) != null;
        }
    }
}
