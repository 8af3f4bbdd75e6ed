/*
 * Shows a modal IMGUI popup where the player types a save name, then passes the trimmed name to a
 * callback supplied by the caller. Open stores the default name, the callback and the current
 * cursor lock and visibility, switches off every enabled Input System action, and marks the popup
 * open. Draw then handles keys, drawing and the SAVE button during GUI events, and Tick keeps the
 * cursor free and cancels the popup after 300 unscaled seconds. Every way out goes through Close,
 * which re-enables the suspended actions and restores the cursor state saved by Open. All state is
 * static, so only one popup exists at a time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GarreLor;

internal static class ManualSavePrompt
{
    /// <summary>
    /// SetNextControlName, FocusControl and GetNameOfFocusedControl must all use this same string,
    /// or the field is never focused and the caret is never placed.
    /// </summary>
    private const string FieldName = "ESM_ManualSaveName";

    private static bool open;
    private static string text = "";
    private static string defaultText = "";
    /// <summary>
    /// Cleared in Close, so a closed popup never invokes a callback it was given earlier.
    /// </summary>
    private static Action<string> onSave;

    /// <summary>
    /// Keyboard focus is requested on every Draw until the field reports that it holds it.
    /// </summary>
    private static bool focusPending;
    private static bool caretPending;
    /// <summary>
    /// Unscaled time, so the timeout keeps counting even when Time.timeScale is zero.
    /// </summary>
    private static float openedAt;

    /// <summary>
    /// Captured once in Open and written back in Close, so the game gets back the cursor it had
    /// before the popup appeared.
    /// </summary>
    private static CursorLockMode previousLock;
    private static bool previousVisible;

    internal static bool IsOpen => open;

    private static void Log(string message)
    {
        SaveManagerPlugin.LogInfoIfEnabled("[ManualSave] " + message);
    }

    internal static void Open(string defaultName, Action<string> save)
    {
        // A second Open is ignored while the popup is shown, which keeps the first callback and
        // stops the already unlocked cursor being saved as the state to restore.
        if (open) return;
        defaultText = defaultName ?? string.Empty;
        text = defaultText;
        onSave = save;
        focusPending = true;
        caretPending = true;
        openedAt = Time.unscaledTime;
        previousLock = Cursor.lockState;
        previousVisible = Cursor.visible;
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
        SuspendGameInput();
        open = true;
    }

    private static void Close()
    {
        open = false;
        onSave = null;
        ResumeGameInput();
        Cursor.lockState = previousLock;
        Cursor.visible = previousVisible;
    }

    private static void Cancel()
    {
        Close();
    }

    /// <summary>
    /// Example: "  Summit  " is saved as "Summit", while "   " trims to empty and falls back to the
    /// default name. The callback is copied before Close clears onSave, and it runs after Close, so
    /// input and cursor are already restored and the callback can open the popup again.
    /// </summary>
    private static void Confirm()
    {
        string value = (text ?? string.Empty).Trim();
        if (value.Length == 0) value = defaultText;
        Action<string> save = onSave;
        Close();
        save?.Invoke(value);
    }

    internal static void Tick()
    {
        if (!open) return;
        // Forced on every tick, so anything that locks or hides the cursor during the frame is
        // overridden while the popup is open.
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
        // A popup left open for 300 unscaled seconds is cancelled, so nothing is saved.
        if (Time.unscaledTime - openedAt > 300f)
            Cancel();
    }

    /// <summary>
    /// Held as plain objects because the Input System is reached only through reflection; filled by
    /// SuspendGameInput and emptied by ResumeGameInput.
    /// </summary>
    private static readonly List<object> suspendedActions = new List<object>();

    // While the popup is open every enabled Input System action is switched off, so
    // typing does not also move the character. The actions are remembered and switched
    // back on when the popup closes.
    private static Type FindType(string fullName)
    {
        // Searches every loaded assembly and returns null if none defines the type, so the Input
        // System package is not needed at compile time; an assembly that throws is skipped.
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                Type type = assembly.GetType(fullName, false);
                if (type != null) return type;
            }
            catch (Exception) { }
        }
        return null;
    }

    private static void SuspendGameInput()
    {
        suspendedActions.Clear();
        try
        {
            Type inputSystem = FindType("UnityEngine.InputSystem.InputSystem");
            // Any missing link (type, method or result) leaves a null, which ends in the log
            // message below rather than an exception.
            MethodInfo listEnabled = inputSystem?.GetMethod("ListEnabledActions", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
            object listResult = listEnabled?.Invoke(null, null);
            if (!(listResult is System.Collections.IEnumerable enabled))
            {
                Log("Could not reach the Input System - typing in the popup may also move the character.");
                return;
            }
            // Every action is copied before any is disabled, so the later re-enable covers exactly
            // this set.
            foreach (object action in enabled)
                suspendedActions.Add(action);
            foreach (object action in suspendedActions)
            {
                MethodInfo disable = action.GetType().GetMethod("Disable", Type.EmptyTypes);
                disable?.Invoke(action, null);
            }
            Log("Game input switched off while the popup is open (" + suspendedActions.Count + " actions).");
        }
        catch (Exception ex)
        {
            // If disabling fails partway, the actions already collected stay in the list, so
            // ResumeGameInput still switches them back on.
            Log("Could not switch off the game input: " + ex.Message);
        }
    }

    private static void ResumeGameInput()
    {
        try
        {
            foreach (object action in suspendedActions)
            {
                MethodInfo enable = action.GetType().GetMethod("Enable", Type.EmptyTypes);
                enable?.Invoke(action, null);
            }
            if (suspendedActions.Count > 0)
                Log("Game input switched back on (" + suspendedActions.Count + " actions).");
        }
        catch (Exception ex)
        {
            Log("Could not switch the game input back on: " + ex.Message);
        }
        // Emptied outside the try, so the list is empty for the next Open even if re-enabling
        // threw.
        suspendedActions.Clear();
    }

    // ---------------- styles ----------------

    private static bool stylesReady;
    private static GUIStyle titleStyle;
    private static GUIStyle fieldStyle;
    private static GUIStyle buttonTextStyle;
    private static GUIStyle hintStyle;
    private static Texture2D solidWhite;
    private static Texture2D boxTexture;

    /// <summary>
    /// A 1x1 texture that DrawTexture stretches and tints; HideAndDontSave keeps it out of the
    /// hierarchy and out of automatic unloading.
    /// </summary>
    private static Texture2D Solid(Color color)
    {
        Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        texture.SetPixel(0, 0, color);
        texture.Apply();
        texture.hideFlags = HideFlags.HideAndDontSave;
        return texture;
    }

    private const float CornerRadius = 14f;

    /// <summary>
    /// Builds a square texture with rounded corners in its alpha channel. Example with size 32 and
    /// radius 10: pixel (0,0) has dx = dy = 10, distance 14.1 and coverage 0; pixel (3,3) has dx =
    /// dy = 7, distance 9.9 and coverage 0.6; pixels inside the inner square have distance 0 and
    /// are fully opaque.
    /// </summary>
    private static Texture2D Rounded(Color fill, int size, int radius)
    {
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Bilinear;
        texture.hideFlags = HideFlags.HideAndDontSave;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Distance beyond the inner square on x: radius - x on the left side, x - (size -
                // 1 - radius) on the right, and 0 between them.
                float dx = Mathf.Max(Mathf.Max(radius - x, 0), x - (size - 1 - radius));
                float dy = Mathf.Max(Mathf.Max(radius - y, 0), y - (size - 1 - radius));
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                // One-pixel soft edge, so the corners are smooth rather than staircased.
                float coverage = Mathf.Clamp01(radius - distance + 0.5f);
                texture.SetPixel(x, y, new Color(fill.r, fill.g, fill.b, fill.a * coverage));
            }
        }
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// Built lazily from inside Draw because GUI.skin is only usable during an OnGUI call; the flag
    /// is set first, so styles are built only once.
    /// </summary>
    private static void EnsureStyles()
    {
        if (stylesReady) return;
        stylesReady = true;

        solidWhite = Solid(Color.white);
        boxTexture = Solid(new Color(0.07f, 0.07f, 0.08f, 0.96f));

        titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        titleStyle.normal.textColor = new Color(0.72f, 0.59f, 0.33f, 1f);

        Texture2D fieldTexture = Rounded(new Color(0.16f, 0.16f, 0.18f, 1f), 32, 10);
        fieldStyle = new GUIStyle(GUI.skin.textField) { fontSize = 22, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
        fieldStyle.normal.background = fieldTexture;
        fieldStyle.hover.background = fieldTexture;
        fieldStyle.focused.background = fieldTexture;
        fieldStyle.active.background = fieldTexture;
        // The border equals the 10-pixel corner radius of the texture, so the corners are not
        // stretched when the field is resized.
        fieldStyle.border = new RectOffset(10, 10, 10, 10);
        fieldStyle.padding = new RectOffset(14, 14, 6, 6);
        fieldStyle.normal.textColor = Color.white;
        fieldStyle.focused.textColor = Color.white;

        buttonTextStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        buttonTextStyle.normal.textColor = Color.black;

        hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleLeft };
        hintStyle.normal.textColor = new Color(0.7f, 0.7f, 0.7f, 1f);
    }

    /// <summary>
    /// Enter and Escape are handled before the text field is drawn, so the field never receives
    /// them. The method returns at once after Confirm or Cancel, because the popup is then closed.
    /// </summary>
    internal static void Draw()
    {
        if (!open) return;

        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;

        EnsureStyles();

        Event current = Event.current;
        if (current.type == EventType.KeyDown)
        {
            if (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)
            {
                current.Use();
                Confirm();
                return;
            }
            if (current.keyCode == KeyCode.Escape)
            {
                current.Use();
                Cancel();
                return;
            }
        }

        // The width is capped at 680 and keeps a 20-pixel margin on each side of narrow screens;
        // on a 1920-wide screen the panel starts at x = 620. The top edge sits at 32% of the
        // screen height.
        float width = Mathf.Min(680f, Screen.width - 40f);
        const float height = 168f;
        float x = (Screen.width - width) / 2f;
        float y = Screen.height * 0.32f;
        Rect panelRect = new Rect(x, y, width, height);

        // Drawn only on Repaint; layout and input events need no drawing.
        if (current.type == EventType.Repaint)
            GUI.DrawTexture(panelRect, boxTexture, ScaleMode.StretchToFill, true, 0f, Color.white, 0f, CornerRadius);

        const float pad = 22f;
        GUI.Label(new Rect(panelRect.x + pad, panelRect.y + 12f, width - pad * 2f, 36f), "SAVE NAME", titleStyle);

        GUI.SetNextControlName(FieldName);
        // The field is limited to 100 characters and returns the edited text on every event, so
        // text always holds the latest input.
        text = GUI.TextField(new Rect(panelRect.x + pad, panelRect.y + 56f, width - pad * 2f, 44f), text ?? string.Empty, 100, fieldStyle);

        // Focus may not take on the first event, so it is requested again on each Draw until it is
        // confirmed.
        if (focusPending)
        {
            GUI.FocusControl(FieldName);
            if (GUI.GetNameOfFocusedControl() == FieldName)
                focusPending = false;
        }

        // The cursor is moved to the end of the text once, on the first repaint after
        // the field is focused.
        if (caretPending && current.type == EventType.Repaint && GUI.GetNameOfFocusedControl() == FieldName)
        {
            // The TextEditor stored for the focused control holds its caret; making both indices
            // equal leaves no selection, so typing appends to the default name.
            TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
            if (editor != null)
            {
                editor.cursorIndex = (text ?? string.Empty).Length;
                editor.selectIndex = editor.cursorIndex;
                caretPending = false;
            }
        }

        // The width leaves room on the right for the SAVE button.
        GUI.Label(new Rect(panelRect.x + pad, panelRect.y + 114f, width - 200f, 40f), "Enter or click SAVE     Esc: cancel", hintStyle);

        Rect saveRect = new Rect(panelRect.xMax - pad - 140f, panelRect.y + 112f, 140f, 42f);
        if (current.type == EventType.Repaint)
        {
            bool hover = saveRect.Contains(current.mousePosition);
            GUI.DrawTexture(saveRect, solidWhite, ScaleMode.StretchToFill, true, 0f, hover
                ? new Color(0.62f, 0.95f, 0.62f, 1f)
                : new Color(0.45f, 0.82f, 0.45f, 1f), 0f, 12f);
        }
        // The label draws the text, and an invisible button over the same rect takes the click, so
        // the look comes only from the texture and label.
        GUI.Label(saveRect, "SAVE", buttonTextStyle);
        if (GUI.Button(saveRect, GUIContent.none, GUIStyle.none))
            Confirm();
    }
}
