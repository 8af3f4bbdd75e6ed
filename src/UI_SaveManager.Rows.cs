/*
 * Builds the save manager page's uGUI controls in code and animates button presses. The row,
 * label, input and scrollbar builders create GameObjects with RectTransform and layout components
 * under a given parent. Buttons are either cloned from templateButton or built from scratch. They
 * then get a per-style ColorBlock, white labels and a click handler that clears UI selection,
 * calls PlayButtonFeedback and then runs the supplied action. When templateButtonText is set,
 * labels and text elements copy its font, material and colour. AnimateButtonPress and
 * StopAllPressAnimations share activePressAnimations, which maps each target RectTransform to its
 * coroutine; a finished animation removes its own entry.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarreLor;

internal sealed partial class SaveManagerPausePage
{
    /// <summary>
    /// Coroutine that shrinks a control to 96.5% on X and Y (Z unchanged) over 0.045 s, then
    /// restores it over 0.08 s. It uses unscaled time, so it still plays while Time.timeScale is
    /// zero. At 60 fps (about 0.0167 s per frame) the press phase sets t to about 0.37, 0.74 and
    /// then 1, so it spans three frames.
    /// </summary>
    private IEnumerator AnimateButtonPress(RectTransform rectTransform)
    {
        // A null target ends the coroutine at once and leaves activePressAnimations untouched.
        if (rectTransform == null)
        {
            yield break;
        }

        // The starting scale is captured, so both phases work relative to it rather than to a
        // fixed size; for example, (2,2,1) is pressed to (1.93,1.93,1).
        var originalScale = rectTransform.localScale;
        var pressedScale = new Vector3(originalScale.x * 0.965f, originalScale.y * 0.965f, originalScale.z);

        var elapsed = 0f;
        // The null check runs every frame, so the loop stops if the control is destroyed
        // mid-animation.
        while (elapsed < 0.045f && rectTransform != null)
        {
            elapsed += Time.unscaledDeltaTime;
            // The clamp keeps the last frame from overshooting, because elapsed can pass 0.045 by
            // up to a frame's worth and LerpUnclamped would extrapolate past the pressed scale.
            var t = Mathf.Clamp01(elapsed / 0.045f);
            rectTransform.localScale = Vector3.LerpUnclamped(originalScale, pressedScale, t);
            yield return null;
        }

        // elapsed is reset so the release phase is timed from zero.
        elapsed = 0f;
        while (elapsed < 0.08f && rectTransform != null)
        {
            elapsed += Time.unscaledDeltaTime;
            var t = Mathf.Clamp01(elapsed / 0.08f);
            rectTransform.localScale = Vector3.LerpUnclamped(pressedScale, originalScale, t);
            yield return null;
        }

        // The final assignment makes the scale exact whatever t the last frame reached. The entry
        // is removed only when the target still exists, so a destroyed target's entry stays until
        // StopAllPressAnimations clears the collection.
        if (rectTransform != null)
        {
            rectTransform.localScale = originalScale;
            activePressAnimations.Remove(rectTransform);
        }
    }

    /// <summary>
    /// Halts every tracked press coroutine and sets each surviving target to unit scale, then
    /// empties the collection. Keys and values are null-checked because a Unity object destroyed in
    /// the meantime compares equal to null.
    /// </summary>
    private void StopAllPressAnimations()
    {
        foreach (var pair in activePressAnimations)
        {
            if (pair.Value != null)
            {
                StopCoroutine(pair.Value);
            }

            if (pair.Key != null)
            {
                pair.Key.localScale = Vector3.one;
            }
        }

        // Cleared after the loop, because removing entries during foreach would invalidate the
        // enumerator.
        activePressAnimations.Clear();
    }

    /// <summary>
    /// Builds a vertical Scrollbar pinned to the parent's right edge. The Scrollbar root carries a
    /// translucent black background, has a full-size Sliding Area child, and holds a Handle inside
    /// that area. It is returned unbound; the caller links it to whatever it scrolls.
    /// </summary>
    private Scrollbar CreateVerticalScrollbar(Transform parent)
    {
        var scrollbarObject = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
        var scrollbarRect = scrollbarObject.GetComponent<RectTransform>();
        scrollbarRect.SetParent(parent, false);
        // The anchors span the full height at x = 1. With offsetMin (-18,10) and offsetMax
        // (-6,-10), the bar is 12 units wide, sits 6 in from the right edge, and is inset 10 at
        // the top and bottom.
        scrollbarRect.anchorMin = new Vector2(1f, 0f);
        scrollbarRect.anchorMax = new Vector2(1f, 1f);
        scrollbarRect.pivot = new Vector2(1f, 0.5f);
        scrollbarRect.offsetMin = new Vector2(-18f, 10f);
        scrollbarRect.offsetMax = new Vector2(-6f, -10f);

        var background = scrollbarObject.GetComponent<Image>();
        background.color = new Color(0f, 0f, 0f, 0.32f);

        var slidingArea = new GameObject("Sliding Area", typeof(RectTransform));
        var slidingAreaRect = slidingArea.GetComponent<RectTransform>();
        slidingAreaRect.SetParent(scrollbarRect, false);
        slidingAreaRect.anchorMin = Vector2.zero;
        slidingAreaRect.anchorMax = Vector2.one;
        slidingAreaRect.offsetMin = Vector2.zero;
        slidingAreaRect.offsetMax = Vector2.zero;

        var handleObject = new GameObject("Handle", typeof(RectTransform), typeof(Image));
        var handleRect = handleObject.GetComponent<RectTransform>();
        handleRect.SetParent(slidingAreaRect, false);
        handleRect.anchorMin = Vector2.zero;
        handleRect.anchorMax = Vector2.one;
        // The handle is inset 1 unit on every side, so the dark track shows as a thin border
        // around it.
        handleRect.offsetMin = new Vector2(1f, 1f);
        handleRect.offsetMax = new Vector2(-1f, -1f);

        var handleImage = handleObject.GetComponent<Image>();
        handleImage.color = new Color(0.92f, 0.92f, 0.92f, 0.95f);

        var scrollbar = scrollbarObject.GetComponent<Scrollbar>();
        // Because the handle is the targetGraphic, the Selectable colour tint affects the handle,
        // not the track.
        scrollbar.targetGraphic = handleImage;
        scrollbar.handleRect = handleRect;
        // With BottomToTop, a value of 0 puts the handle at the bottom and 1 at the top.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        // The initial handle length is 28% of the track, kept until something else sets size.
        scrollbar.size = 0.28f;

        return scrollbar;
    }

    /// <summary>
    /// Children are laid out left to right, 8 units apart, with no padding. The group sizes
    /// children from their own layout values but never stretches them, so spare width goes only to
    /// children with flexibleWidth: labels and the input use 1, buttons use 0. Setting min and
    /// preferred height to the same value gives the row that height in a parent layout that reads
    /// its LayoutElement.
    /// </summary>
    private RectTransform CreateRow(Transform parent, float minHeight)
    {
        var rowObj = new GameObject("Row", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
        var rowRect = rowObj.GetComponent<RectTransform>();
        rowRect.SetParent(parent, false);
        var layout = rowObj.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = 8f;
        layout.padding = new RectOffset(0, 0, 0, 0);
        layout.childControlHeight = true;
        layout.childControlWidth = true;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = false;

        var element = rowObj.GetComponent<LayoutElement>();
        element.minHeight = minHeight;
        element.preferredHeight = minHeight;
        return rowRect;
    }

    /// <summary>
    /// Adds a single-line label to a row; flexibleWidth 1 lets it take the row width left over
    /// beside fixed-width buttons. Font, shared material and colour come from templateButtonText
    /// when it exists; otherwise the text is white in TMP's default font.
    /// </summary>
    private TextMeshProUGUI CreateLabel(Transform parent, string text, float minHeight, TextAlignmentOptions alignment, int fontSize)
    {
        var labelObj = new GameObject("Label", typeof(RectTransform), typeof(LayoutElement));
        var labelRect = labelObj.GetComponent<RectTransform>();
        labelRect.SetParent(parent, false);

        var layout = labelObj.GetComponent<LayoutElement>();
        layout.minHeight = minHeight;
        layout.preferredHeight = minHeight;
        layout.flexibleWidth = 1f;

        var tmp = labelObj.AddComponent<TextMeshProUGUI>();
        if (templateButtonText != null)
        {
            tmp.font = templateButtonText.font;
            tmp.fontSharedMaterial = templateButtonText.fontSharedMaterial;
            tmp.color = templateButtonText.color;
        }
        else
        {
            tmp.color = Color.white;
        }
        // The text stays at fontSize. With no wrapping and ellipsis overflow, text longer than the
        // label's width ends in an ellipsis instead of breaking onto a second line.
        tmp.enableAutoSizing = false;
        tmp.fontSize = fontSize;
        tmp.alignment = alignment;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Ellipsis;
        tmp.text = text;
        return tmp;
    }

    /// <summary>
    /// Builds the save name field. It has a dark Image background with a 1-unit outline and a
    /// TextArea child inset from the edges that holds the input text and a faded placeholder. A
    /// TMP_InputField is wired to both.
    /// </summary>
    private TMP_InputField CreateInput(Transform parent)
    {
        var inputObj = new GameObject("SaveNameInput", typeof(RectTransform), typeof(Image), typeof(LayoutElement), typeof(TMP_InputField));
        var inputRect = inputObj.GetComponent<RectTransform>();
        inputRect.SetParent(parent, false);

        var layout = inputObj.GetComponent<LayoutElement>();
        // Width prefers 420 units, may shrink to 260 and grows through flexibleWidth 1; height is
        // fixed at 42.
        layout.minWidth = 260f;
        layout.preferredWidth = 420f;
        layout.flexibleWidth = 1f;
        layout.minHeight = 42f;
        layout.preferredHeight = 42f;

        var image = inputObj.GetComponent<Image>();
        image.color = new Color(0.06f, 0.10f, 0.13f, 1f);

        var border = inputObj.AddComponent<Outline>();
        border.effectColor = new Color(0.25f, 0.33f, 0.38f, 0.46f);
        // effectDistance (1,-1) draws the outline copy one unit right and one down;
        // useGraphicAlpha multiplies its alpha by the background's alpha.
        border.effectDistance = new Vector2(1f, -1f);
        border.useGraphicAlpha = true;

        var textAreaObj = new GameObject("TextArea", typeof(RectTransform));
        var textAreaRect = textAreaObj.GetComponent<RectTransform>();
        textAreaRect.SetParent(inputRect, false);
        textAreaRect.anchorMin = Vector2.zero;
        textAreaRect.anchorMax = Vector2.one;
        // The text area is inset 10 units left and right and 6 top and bottom, so the text stays
        // clear of the border.
        textAreaRect.offsetMin = new Vector2(10f, 6f);
        textAreaRect.offsetMax = new Vector2(-10f, -6f);

        var inputText = CreateTextElement(textAreaRect, "InputText");
        inputText.alignment = TextAlignmentOptions.Left;
        inputText.text = string.Empty;

        var placeholder = CreateTextElement(textAreaRect, "Placeholder");
        placeholder.alignment = TextAlignmentOptions.Left;
        placeholder.text = "Save name";
        placeholder.color = new Color(0.70f, 0.80f, 0.90f, 0.55f);

        var input = inputObj.GetComponent<TMP_InputField>();
        input.textComponent = inputText;
        input.placeholder = placeholder;
        input.lineType = TMP_InputField.LineType.SingleLine;
        // With SingleLine, Enter ends editing instead of inserting a line break, and the field
        // holds at most 64 characters.
        input.characterLimit = 64;
        return input;
    }

    /// <summary>
    /// Creates a text element that fills its parent exactly through stretched anchors and zero
    /// offsets, using the same template font rule as CreateLabel at size 20. With richText off,
    /// tags such as &lt;b&gt; show as the typed characters.
    /// </summary>
    private TextMeshProUGUI CreateTextElement(Transform parent, string name)
    {
        var obj = new GameObject(name, typeof(RectTransform));
        var rect = obj.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        var tmp = obj.AddComponent<TextMeshProUGUI>();
        if (templateButtonText != null)
        {
            tmp.font = templateButtonText.font;
            tmp.fontSharedMaterial = templateButtonText.fontSharedMaterial;
            tmp.color = templateButtonText.color;
        }
        else
        {
            tmp.color = Color.white;
        }
        tmp.enableAutoSizing = false;
        tmp.fontSize = 20;
        tmp.richText = false;
        return tmp;
    }

    /// <summary>
    /// Overload that uses the Blues style.
    /// </summary>
    private Button CreateButton(Transform parent, string label, System.Action action, float minWidth)
    {
        return CreateButton(parent, label, action, minWidth, ButtonVisualStyle.Blues);
    }

    /// <summary>
    /// Creates a button by cloning templateButton or by building a plain Image and Button. It then
    /// styles the button, gives it a LayoutElement, sets and styles its label, turns off navigation
    /// and wires the click. Height defaults to 40.
    /// </summary>
    private Button CreateButton(Transform parent, string label, System.Action action, float minWidth, ButtonVisualStyle style)
    {
        var minHeight = 40f;
        GameObject buttonObject;
        Button button;

        if (templateButton != null)
        {
            // With worldPositionStays false, the clone keeps the template's local layout under the
            // new parent, including every component and child of the template.
            buttonObject = (GameObject)Object.Instantiate(templateButton.gameObject, parent, false);
            button = buttonObject.GetComponent<Button>();
            // This runs before SetButtonText. Object.Destroy is deferred to the end of the frame,
            // so the removed components still exist for the rest of this call.
            RemoveLocalizedTextComponents(buttonObject);

            var sourceRect = templateButton.transform as RectTransform;
            // Height comes from the template's current rect, clamped to 34–54: 60 becomes 54, 30
            // becomes 34, and 44 stays. A zero height, such as one from a layout not yet computed,
            // keeps 40.
            if (sourceRect != null && sourceRect.rect.height > 0f)
            {
                minHeight = Mathf.Clamp(sourceRect.rect.height, 34f, 54f);
            }
        }
        else
        {
            buttonObject = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
            var rect = buttonObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            var image = buttonObject.GetComponent<Image>();
            // This colour does not last: ApplyButtonVisualStyle sets the graphic to white so the
            // style's tint shows unaltered.
            image.color = new Color(0.14f, 0.36f, 0.31f, 0.98f);
            image.type = Image.Type.Sliced;
            button = buttonObject.GetComponent<Button>();
        }
        ApplyButtonVisualStyle(button, style);

        // A template clone may already carry a LayoutElement; reusing it avoids adding a second
        // one.
        var layoutElement = buttonObject.GetComponent<LayoutElement>();
        if (layoutElement == null)
        {
            layoutElement = buttonObject.AddComponent<LayoutElement>();
        }

        // The minimum width is 70% of the requested width but never below 80: minWidth 140 gives
        // 98, while 100 gives 70, which is raised to 80. flexibleWidth 0 keeps the button from
        // taking spare row width.
        layoutElement.minWidth = Mathf.Max(80f, minWidth * 0.7f);
        layoutElement.preferredWidth = minWidth;
        layoutElement.minHeight = minHeight;
        layoutElement.preferredHeight = minHeight;
        layoutElement.flexibleWidth = 0f;

        SetButtonText(buttonObject, label);
        // This runs after SetButtonText, so the style covers every text object present once the
        // label is set.
        ApplyButtonLabelStyle(buttonObject, style);

        var nav = button.navigation;
        // With navigation off, arrow keys or a gamepad never move selection onto this button.
        nav.mode = Navigation.Mode.None;
        button.navigation = nav;

        // This removes listeners added at runtime; persistent listeners serialized on the template
        // are not removed by this call.
        button.onClick.RemoveAllListeners();
        if (action != null)
        {
            // The RectTransform is resolved once here and captured by the click closure.
            var buttonRect = buttonObject.transform as RectTransform;
            button.onClick.AddListener(() =>
            {
                // Clearing the selection first keeps the button from staying in its Selected
                // state, whose colour equals the highlighted colour, after the click.
                if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }

                // Feedback is called before the action, so an exception thrown by the action does
                // not prevent it.
                PlayButtonFeedback(buttonRect);
                action.Invoke();
            });
        }

        // When action is null, the button still gets its colour state component but no click
        // listener.
        AttachButtonTextColorState(buttonObject, button);
        return button;
    }

    /// <summary>
    /// Restyles every TMP text and legacy Text under the button, inactive ones included. Each gets
    /// the label colour, the template font and material when known, auto sizing from 11 to 18, a
    /// single line with ellipsis, and centring.
    /// </summary>
    private void ApplyButtonLabelStyle(GameObject buttonObject, ButtonVisualStyle style)
    {
        if (buttonObject == null)
        {
            return;
        }

        var color = GetButtonLabelColor(style);
        var font = templateButtonText != null ? templateButtonText.font : null;
        var fontMaterial = templateButtonText != null ? templateButtonText.fontSharedMaterial : null;
        // The template's font style is kept with the bold bit cleared, so Bold|Italic becomes
        // Italic; with no template the style is Normal.
        var fontStyle = templateButtonText != null ? templateButtonText.fontStyle & ~FontStyles.Bold : FontStyles.Normal;
        var texts = buttonObject.GetComponentsInChildren<TMP_Text>(true);
        foreach (var text in texts)
        {
            if (text == null)
            {
                continue;
            }

            if (font != null)
            {
                text.font = font;
            }

            if (fontMaterial != null)
            {
                text.fontSharedMaterial = fontMaterial;
            }

            text.color = color;
            text.fontStyle = fontStyle;
            text.enableAutoSizing = true;
            text.fontSizeMin = 11f;
            text.fontSizeMax = 18f;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.alignment = TextAlignmentOptions.Center;
        }

        // Legacy uGUI Text components get the same colour, size range and centring. Horizontal
        // overflow lets text run past the width instead of wrapping, and vertical overflow
        // truncates.
        var legacyTexts = buttonObject.GetComponentsInChildren<Text>(true);
        foreach (var text in legacyTexts)
        {
            if (text == null)
            {
                continue;
            }

            text.color = color;
            text.fontStyle = FontStyle.Normal;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 11;
            text.resizeTextMaxSize = 18;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.alignment = TextAnchor.MiddleCenter;
        }
    }

    /// <summary>
    /// Every style maps to white, so the style changes only the button's background colours.
    /// </summary>
    private static Color GetButtonLabelColor(ButtonVisualStyle style)
    {
        return Color.white;
    }

    /// <summary>
    /// Reuses an existing ButtonTextColorState, such as one cloned from the template or added by an
    /// earlier call, so a button never gets two, and then binds it to this button.
    /// </summary>
    private static void AttachButtonTextColorState(GameObject buttonObject, Button button)
    {
        if (buttonObject == null || button == null)
        {
            return;
        }

        var colorState = buttonObject.GetComponent<ButtonTextColorState>();
        if (colorState == null)
        {
            colorState = buttonObject.AddComponent<ButtonTextColorState>();
        }

        colorState.Bind(button);
    }

    /// <summary>
    /// Destroys every MonoBehaviour in the button's hierarchy, inactive ones included, whose
    /// runtime type name is exactly LocalizedText. Matching by name needs no reference to that
    /// type, and a same-named type from any namespace matches too.
    /// </summary>
    private static void RemoveLocalizedTextComponents(GameObject buttonObject)
    {
        if (buttonObject == null)
        {
            return;
        }

        var components = buttonObject.GetComponentsInChildren<MonoBehaviour>(true);
        foreach (var component in components)
        {
            if (component == null)
            {
                continue;
            }

            if (string.Equals(component.GetType().Name, "LocalizedText", System.StringComparison.Ordinal))
            {
                Object.Destroy(component);
            }
        }
    }

    /// <summary>
    /// Switches the button to ColorTint and gives it a ColorBlock for the style. The base block is
    /// the template's colors when a template exists, otherwise a neutral fallback. The switch then
    /// overrides the five state colours for each listed style, so a style without a case keeps the
    /// base block.
    /// </summary>
    private void ApplyButtonVisualStyle(Button button, ButtonVisualStyle style)
    {
        if (button == null)
        {
            return;
        }

        button.transition = Selectable.Transition.ColorTint;
        if (button.targetGraphic == null)
        {
            // When the button has no target graphic, its own Image is used; if it has no Image
            // either, targetGraphic stays null.
            button.targetGraphic = button.GetComponent<Image>();
        }

        if (templateButton != null)
        {
            button.colors = templateButton.colors;
        }
        else
        {
            var targetGraphic = button.targetGraphic;
            if (targetGraphic != null)
            {
                targetGraphic.color = Color.white;
            }

            var fallbackColors = button.colors;
            fallbackColors.colorMultiplier = 1f;
            fallbackColors.fadeDuration = 0.08f;
            fallbackColors.normalColor = new Color(0.95f, 0.95f, 0.95f, 1f);
            fallbackColors.highlightedColor = new Color(1f, 1f, 1f, 1f);
            fallbackColors.pressedColor = new Color(0.82f, 0.82f, 0.82f, 1f);
            fallbackColors.selectedColor = fallbackColors.highlightedColor;
            fallbackColors.disabledColor = new Color(0.62f, 0.62f, 0.62f, 0.84f);
            button.colors = fallbackColors;
        }

        var colors = button.colors;
        // colorMultiplier 1 and a 0.08 s fade are forced even over template colours, so every
        // style fades the same way.
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.08f;

        switch (style)
        {
            case ButtonVisualStyle.Greens:
                colors.normalColor = new Color(0.54f, 0.82f, 0.49f, 1f);
                colors.highlightedColor = new Color(0.61f, 0.88f, 0.56f, 1f);
                colors.pressedColor = new Color(0.44f, 0.67f, 0.40f, 1f);
                // In every style the selected colour equals the highlighted colour, and the
                // disabled colour is darker with alpha 0.74.
                colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = new Color(0.38f, 0.48f, 0.35f, 0.74f);
                break;
            case ButtonVisualStyle.Blues:
                colors.normalColor = new Color(0.44f, 0.66f, 0.88f, 1f);
                colors.highlightedColor = new Color(0.52f, 0.74f, 0.95f, 1f);
                colors.pressedColor = new Color(0.35f, 0.53f, 0.72f, 1f);
                colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = new Color(0.33f, 0.40f, 0.49f, 0.74f);
                break;
            case ButtonVisualStyle.Grays:
                colors.normalColor = new Color(0.70f, 0.70f, 0.70f, 1f);
                colors.highlightedColor = new Color(0.78f, 0.78f, 0.78f, 1f);
                colors.pressedColor = new Color(0.58f, 0.58f, 0.58f, 1f);
                colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = new Color(0.44f, 0.44f, 0.44f, 0.74f);
                break;
            case ButtonVisualStyle.Reds:
                colors.normalColor = new Color(0.86f, 0.40f, 0.40f, 1f);
                colors.highlightedColor = new Color(0.92f, 0.48f, 0.48f, 1f);
                colors.pressedColor = new Color(0.70f, 0.30f, 0.30f, 1f);
                colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = new Color(0.49f, 0.30f, 0.30f, 0.74f);
                break;
            case ButtonVisualStyle.Purple:
                colors.normalColor = new Color(0.68f, 0.52f, 0.88f, 1f);
                colors.highlightedColor = new Color(0.75f, 0.61f, 0.94f, 1f);
                colors.pressedColor = new Color(0.55f, 0.40f, 0.73f, 1f);
                colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = new Color(0.42f, 0.35f, 0.49f, 0.74f);
                break;
            case ButtonVisualStyle.Pink:
                colors.normalColor = new Color(0.88f, 0.52f, 0.72f, 1f);
                colors.highlightedColor = new Color(0.94f, 0.61f, 0.81f, 1f);
                colors.pressedColor = new Color(0.73f, 0.40f, 0.58f, 1f);
                colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = new Color(0.49f, 0.35f, 0.43f, 0.74f);
                break;
            case ButtonVisualStyle.Yellow:
                colors.normalColor = new Color(0.88f, 0.74f, 0.44f, 1f);
                colors.highlightedColor = new Color(0.95f, 0.82f, 0.54f, 1f);
                colors.pressedColor = new Color(0.72f, 0.59f, 0.33f, 1f);
                colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = new Color(0.49f, 0.44f, 0.33f, 0.74f);
                break;
            case ButtonVisualStyle.Lime:
                colors.normalColor = new Color(0.66f, 0.84f, 0.30f, 1f);
                colors.highlightedColor = new Color(0.74f, 0.91f, 0.40f, 1f);
                colors.pressedColor = new Color(0.52f, 0.68f, 0.22f, 1f);
                colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = new Color(0.42f, 0.49f, 0.28f, 0.74f);
                break;
            case ButtonVisualStyle.Cyan:
                colors.normalColor = new Color(0.44f, 0.84f, 0.88f, 1f);
                colors.highlightedColor = new Color(0.54f, 0.91f, 0.95f, 1f);
                colors.pressedColor = new Color(0.33f, 0.69f, 0.72f, 1f);
                colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = new Color(0.33f, 0.46f, 0.49f, 0.74f);
                break;
            case ButtonVisualStyle.DarkBlue:
                colors.normalColor = new Color(0.24f, 0.35f, 0.55f, 1f);
                colors.highlightedColor = new Color(0.31f, 0.44f, 0.67f, 1f);
                colors.pressedColor = new Color(0.16f, 0.25f, 0.42f, 1f);
                colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = new Color(0.24f, 0.27f, 0.33f, 0.74f);
                break;
            case ButtonVisualStyle.Orange:
                colors.normalColor = new Color(0.88f, 0.58f, 0.44f, 1f);
                colors.highlightedColor = new Color(0.95f, 0.67f, 0.54f, 1f);
                colors.pressedColor = new Color(0.72f, 0.45f, 0.33f, 1f);
                colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = new Color(0.49f, 0.38f, 0.33f, 0.74f);
                break;
            case ButtonVisualStyle.ExpeditionDarkAmber:
                colors.normalColor = new Color(0.72f, 0.59f, 0.33f, 1f);
                colors.highlightedColor = new Color(0.82f, 0.69f, 0.43f, 1f);
                colors.pressedColor = new Color(0.56f, 0.44f, 0.22f, 1f);
                colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = new Color(0.44f, 0.40f, 0.33f, 0.74f);
                break;
            case ButtonVisualStyle.ExpeditionOchre:
                colors.normalColor = new Color(0.49f, 0.44f, 0.33f, 1f);
                colors.highlightedColor = new Color(0.56f, 0.50f, 0.40f, 1f);
                colors.pressedColor = new Color(0.39f, 0.34f, 0.24f, 1f);
                colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = new Color(0.33f, 0.28f, 0.19f, 0.74f);
                break;
            case ButtonVisualStyle.ExpeditionKhaki:
                colors.normalColor = new Color(0.76f, 0.69f, 0.57f, 1f);
                colors.highlightedColor = new Color(0.83f, 0.77f, 0.66f, 1f);
                colors.pressedColor = new Color(0.62f, 0.56f, 0.45f, 1f);
                colors.selectedColor = colors.highlightedColor;
                colors.disabledColor = new Color(0.44f, 0.42f, 0.36f, 0.74f);
                break;
        }

        // ColorBlock is a struct, so the edited copy takes effect only when it is assigned back.
        button.colors = colors;
        if (button.targetGraphic != null)
        {
            // The graphic's own colour is set to white, because the tint multiplies it.
            button.targetGraphic.color = Color.white;
        }
    }

}
