/*
 * Builds and drives part of a pause-menu settings page: colour-picker popups, section headers and
 * columns, toggle and label refreshers, and the open/confirm/hide cycle of a multi-setting panel.
 * Opening the panel copies every setting from the plugin into pending fields and input texts, the
 * toggles edit only those pending fields, and confirming writes them all back before closing;
 * hiding without confirming discards them. Button presses get click feedback by calling a hover or
 * sound component's method through reflection, found first on the pressed object and otherwise on
 * a cached template button. A short scale-down-and-back coroutine runs per button, tracked in a
 * dictionary so a new press restarts it and all can be stopped together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;

namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        /// <summary>
        /// Creates an inactive popup whose dimmed root stretches over the whole overlay, with a
        /// green bordered window holding a title and a grid of one button per colour name. Picking
        /// a colour calls onPick with that name and then hides the popup, and a click on the
        /// backdrop hides it without picking. The caller owns the returned object and must activate
        /// it to show it.
        /// </summary>
        private GameObject BuildColorPopup(Transform overlay, string namePrefix, string title, string[] colorNames, Action<string> onPick)
        {
            GameObject root = new GameObject(namePrefix + "Popup", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rootRect = root.GetComponent<RectTransform>();
            // Passing false keeps the local layout values, so the zero offsets with 0..1 anchors
            // make the backdrop fill the overlay exactly.
            rootRect.SetParent(overlay, false);
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;

            Image rootImage = root.GetComponent<Image>();
            // Black at 45% alpha darkens the page behind the popup while leaving it visible.
            rootImage.color = new Color(0f, 0f, 0f, 0.45f);
            rootImage.raycastTarget = true;
            Button rootButton = root.GetComponent<Button>();
            // No colour transition or navigation on the backdrop button, so it never tints or
            // takes gamepad focus; it only serves as a click catcher.
            rootButton.transition = Selectable.Transition.None;
            Navigation rootNavigation = rootButton.navigation;
            rootNavigation.mode = Navigation.Mode.None;
            rootButton.navigation = rootNavigation;
            // Any click that reaches this backdrop button closes the popup without calling onPick.
            rootButton.onClick.AddListener(() => root.SetActive(false));

            GameObject borderObject = new GameObject(namePrefix + "Border", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            RectTransform border = borderObject.GetComponent<RectTransform>();
            border.SetParent(rootRect, false);
            border.anchorMin = new Vector2(0.5f, 0.5f);
            border.anchorMax = new Vector2(0.5f, 0.5f);
            border.pivot = new Vector2(0.5f, 0.5f);
            Image borderImage = border.GetComponent<Image>();
            borderImage.color = new Color(0.3f, 0.8f, 0.58f, 1f);
            // The border sprite uses a radius 3 larger than the window's (+7 against +4), matching
            // the 3-unit padding below so the outline keeps an even width round the corners.
            borderImage.sprite = GetRoundedRectSprite(RoundedRectRadius + 7);
            borderImage.type = Image.Type.Sliced;
            borderImage.fillCenter = true;
            borderImage.raycastTarget = true;
            VerticalLayoutGroup borderLayout = border.GetComponent<VerticalLayoutGroup>();
            // The 3-unit padding on every side is what shows as the green outline around the
            // window.
            borderLayout.padding = new RectOffset(3, 3, 3, 3);
            borderLayout.childControlHeight = true;
            borderLayout.childControlWidth = true;
            borderLayout.childForceExpandHeight = false;
            borderLayout.childForceExpandWidth = false;
            // The border sizes itself to its preferred size, which the layout group takes from the
            // window, so the popup grows with the number of colour rows.
            ContentSizeFitter borderFitter = border.gameObject.AddComponent<ContentSizeFitter>();
            borderFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            borderFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject windowObject = new GameObject(namePrefix + "Window", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            RectTransform window = windowObject.GetComponent<RectTransform>();
            window.SetParent(border, false);
            Image windowImage = window.GetComponent<Image>();
            windowImage.color = new Color(0.04f, 0.30f, 0.22f, 1f);
            windowImage.sprite = GetRoundedRectSprite(RoundedRectRadius + 4);
            windowImage.type = Image.Type.Sliced;
            windowImage.fillCenter = true;
            windowImage.raycastTarget = true;
            VerticalLayoutGroup layout = window.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 14f;
            layout.padding = new RectOffset(32, 32, 20, 26);
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = false;

            // The title label is the first child of the window, so the vertical layout places it
            // above the grid.
            CreateMultiEntryLabel(window, title, new Color(0.78f, 0.96f, 0.87f, 1f), 28f, 40f);

            GameObject gridObject = new GameObject(namePrefix + "Grid", typeof(RectTransform), typeof(GridLayoutGroup));
            gridObject.transform.SetParent(window, false);
            GridLayoutGroup grid = gridObject.GetComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(PopupColorButtonWidth, ToggleButtonHeight);
            grid.spacing = new Vector2(10f, 10f);
            grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            grid.childAlignment = TextAnchor.UpperLeft;
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // Fixed at five columns, so rows fill left to right: for example ten names give two
            // full rows, and seven give a row of five and a row of two.
            grid.constraintCount = 5;

            for (int i = 0; i < colorNames.Length; i++)
            {
                // Copied into a local on each pass so every click lambda captures its own name;
                // capturing the shared loop index would leave all lambdas reading its final value.
                string colorName = colorNames[i];
                CreatePlainRoundedButton(
                    gridObject.transform,
                    colorName,
                    () =>
                    {
                        // The pick callback runs before the popup hides, so onPick sees the popup
                        // still active.
                        onPick(colorName);
                        root.SetActive(false);
                    },
                    PopupColorButtonWidth,
                    ToggleButtonHeight,
                    FlareColorStyle(colorName),
                    RoundedRectRadius,
                    18f,
                    0f,
                    false
                );
            }

            // Returned hidden; the caller decides when to show it.
            root.SetActive(false);
            return root;
        }

        /// <summary>
        /// Maps a colour name to a button style by exact, case-sensitive match; "Cycle" gets
        /// DarkBlue, and any other string, including null, falls to Grays.
        /// </summary>
        private static ButtonVisualStyle FlareColorStyle(string colorName)
        {
            switch (colorName)
            {
                case "Red":
                    return ButtonVisualStyle.Reds;
                case "Orange":
                    return ButtonVisualStyle.Orange;
                case "Yellow":
                    return ButtonVisualStyle.Yellow;
                case "Lime":
                    return ButtonVisualStyle.Lime;
                case "Green":
                    return ButtonVisualStyle.Greens;
                case "Cyan":
                    return ButtonVisualStyle.Cyan;
                case "Blue":
                    return ButtonVisualStyle.Blues;
                case "Purple":
                    return ButtonVisualStyle.Purple;
                case "Pink":
                    return ButtonVisualStyle.Pink;
                case "Cycle":
                    return ButtonVisualStyle.DarkBlue;
                default:
                    return ButtonVisualStyle.Grays;
            }
        }

        /// <summary>
        /// Shows the pending flare colour on its button: a name found for the colour is shown with
        /// its own style, and when none is found the label reads "Custom" and the null name falls
        /// through FlareColorStyle to Grays.
        /// </summary>
        private void RefreshFlareColorButton()
        {
            if (multiEntryFlareColorButton == null)
                return;
            string name = FindFlareColorName(pendingFlareColor);
            SetButtonText(multiEntryFlareColorButton.gameObject, name ?? "Custom");
            ApplyButtonVisualStyle(multiEntryFlareColorButton, FlareColorStyle(name));
        }

        /// <summary>
        /// The label stays "Sound" in both states; only the green or gray style shows whether the
        /// pending flag is on.
        /// </summary>
        private void SetFlareSoundToggle(Button button, bool isOn)
        {
            if (button == null)
                return;
            SetButtonText(button.gameObject, "Sound");
            ApplyButtonVisualStyle(button, isOn ? ButtonVisualStyle.Greens : ButtonVisualStyle.Grays);
        }

        /// <summary>
        /// Creates a vertical column that stretches each child to its width; flexibleWidth 1 with
        /// minWidth 0 lets sibling columns split the parent's width equally and shrink as far as
        /// needed.
        /// </summary>
        private Transform CreateSettingsColumn(Transform parent, string objectName)
        {
            GameObject column = new GameObject(objectName, typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            column.transform.SetParent(parent, false);
            VerticalLayoutGroup layout = column.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 18f;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            LayoutElement element = column.GetComponent<LayoutElement>();
            element.flexibleWidth = 1f;
            element.minWidth = 0f;
            return column.transform;
        }

        /// <summary>
        /// Adds an upper-case gold title over a 2-unit gold rule that spans the column width.
        /// </summary>
        private void CreateSettingsSectionHeader(Transform parent, string objectName, string text)
        {
            GameObject header = new GameObject(objectName, typeof(RectTransform), typeof(VerticalLayoutGroup));
            header.transform.SetParent(parent, false);
            VerticalLayoutGroup layout = header.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 6f;
            layout.padding = new RectOffset(0, 0, 6, 0);
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            Color accent = new Color(0.72f, 0.59f, 0.33f, 1f);
            // Auto-sizing lets long titles shrink from 36 down to 18 points to fit, while Overflow
            // keeps the text from being cut if even 18 is too wide.
            TextMeshProUGUI title = CreateLabel(header.transform, text, 48f, TextAlignmentOptions.Center, 36);
            title.enableAutoSizing = true;
            title.fontSizeMin = 18f;
            title.fontSizeMax = 36f;
            title.fontStyle = FontStyles.UpperCase;
            title.overflowMode = TextOverflowModes.Overflow;
            title.color = accent;
            title.raycastTarget = false;
            GameObject lineObject = new GameObject(objectName + "Line", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            lineObject.transform.SetParent(header.transform, false);
            Image line = lineObject.GetComponent<Image>();
            // Same hue as the title at 85% alpha, so the rule reads slightly softer than the text.
            line.color = new Color(accent.r, accent.g, accent.b, 0.85f);
            line.raycastTarget = false;
            LayoutElement lineLayout = lineObject.GetComponent<LayoutElement>();
            lineLayout.minHeight = 2f;
            lineLayout.preferredHeight = 2f;
            lineLayout.flexibleWidth = 1f;
        }

        /// <summary>
        /// Rewrites the description label beside the fast-load button to match the pending flag.
        /// </summary>
        private void UpdateFastLoadLabel()
        {
            if (multiEntryFastLoadButton == null)
            {
                return;
            }
            Transform parent = multiEntryFastLoadButton.transform.parent;
            if (parent == null)
                return;
            // Searches the button's parent, inactive objects included, for the first text that is
            // not the button's own caption; IsChildOf is true for the button's transform itself
            // too, so text on the button is skipped and the first sibling text is the one changed.
            foreach (TMP_Text label in parent.GetComponentsInChildren<TMP_Text>(true))
            {
                if (label.transform.IsChildOf(multiEntryFastLoadButton.transform))
                    continue;
                label.text = pendingFastLoadEnabled ? "Fast Loads: restore in place" : "Airport Loads: reload the whole level";
                break;
            }
        }

        /// <summary>
        /// Same sibling-label search as UpdateFastLoadLabel, here describing whether the host picks
        /// the replacement level from a list.
        /// </summary>
        private void UpdateAskReplacementLabel()
        {
            if (multiEntryAskReplacementButton == null)
                return;
            Transform parent = multiEntryAskReplacementButton.transform.parent;
            if (parent == null)
                return;
            foreach (TMP_Text label in parent.GetComponentsInChildren<TMP_Text>(true))
            {
                if (label.transform.IsChildOf(multiEntryAskReplacementButton.transform))
                    continue;
                label.text = pendingAskReplacement ? "Host Picks Replacement Level From a List" : "Replacement Level Picked Automatically";
                break;
            }
        }

        /// <summary>
        /// Same sibling-label search again, describing how players with no save are handled.
        /// </summary>
        private void UpdateNonSavedLabel()
        {
            if (multiEntryNonSavedButton == null)
                return;
            Transform parent = multiEntryNonSavedButton.transform.parent;
            if (parent == null)
                return;
            foreach (TMP_Text label in parent.GetComponentsInChildren<TMP_Text>(true))
            {
                if (label.transform.IsChildOf(multiEntryNonSavedButton.transform))
                    continue;
                label.text = pendingNonSavedTransport ? "New Non Saved Players Transport to Host" : "Peak handles non saved players";
                break;
            }
        }

        /// <summary>
        /// Displays the pending continue key, with "C" shown when the key is null or empty; the
        /// pending value itself is left untouched, and the style is always green.
        /// </summary>
        private void RefreshContinueKeyButton()
        {
            if (multiEntryContinueKeyButton == null)
            {
                return;
            }
            string key = string.IsNullOrEmpty(pendingContinueKey) ? "C" : pendingContinueKey;
            SetButtonText(multiEntryContinueKeyButton.gameObject, key);
            ApplyButtonVisualStyle(multiEntryContinueKeyButton, ButtonVisualStyle.Greens);
        }

        /// <summary>
        /// Shared ON/OFF display for the panel's boolean buttons: the caption and green or gray
        /// style both follow isOn.
        /// </summary>
        private void SetMultiEntryToggle(Button button, bool isOn)
        {
            if (button == null)
            {
                return;
            }
            SetButtonText(button.gameObject, isOn ? "ON" : "OFF");
            ApplyButtonVisualStyle(button, isOn ? ButtonVisualStyle.Greens : ButtonVisualStyle.Grays);
        }

        /// <summary>
        /// Loads every setting from the plugin into the input fields and pending flags, so edits
        /// made in a previous, cancelled session are thrown away. Does nothing when there is no
        /// plugin or panel.
        /// </summary>
        private void OpenMultiEntryPanel()
        {
            if (plugin == null || multiEntryPanel == null)
            {
                return;
            }
            // Numbers are written with the invariant culture so the invariant parse in
            // ConfirmMultiEntry reads them back whatever the player's locale.
            multiEntrySlotsInput.text = plugin.UiGetMaxAutosaveSlots().ToString(CultureInfo.InvariantCulture);
            multiEntrySecondsInput.text = plugin.UiGetAutosaveInterval().ToString(CultureInfo.InvariantCulture);
            multiEntryFlareCountInput.text = plugin.UiGetTimeoutFlareCount().ToString(CultureInfo.InvariantCulture);
            pendingAutosaveEnabled = plugin.UiGetAutosaveEnabled();
            pendingLogsEnabled = plugin.UiGetLogsEnabled();
            pendingFastLoadEnabled = plugin.UiGetQuickLoadEnabled();
            pendingCorrectionEnabled = plugin.UiGetCorrectionEnabled();
            pendingPickupBlockEnabled = plugin.UiGetTimeoutPickupBlock();
            pendingFlareRingEnabled = plugin.UiGetTimeoutFlareRingEnabled();
            pendingFanfareEnabled = plugin.UiGetTimeoutFanfareEnabled();
            pendingTimeoutText = plugin.UiGetTimeoutTextEnabled();
            pendingTimeoutTimer = plugin.UiGetTimeoutTimerEnabled();
            multiEntryBannerSizeInput.text = plugin.UiGetTimeoutBannerSize().ToString(CultureInfo.InvariantCulture);
            pendingContinueKey = plugin.UiGetWaitingContinueKey();
            pendingNonSavedTransport = plugin.UiGetTransportNonSavedPlayers();
            pendingAskReplacement = plugin.UiGetAskReplacementLevel();
            pendingFlareSoundEnabled = plugin.UiGetTimeoutFlareSoundEnabled();
            pendingFlareColor = plugin.UiGetTimeoutFlareColor();
            pendingNoteColor = plugin.UiGetExpeditionNoteColor();
            // Both colour lists start closed each time the panel opens.
            if (multiEntryFlareColorList != null)
            {
                multiEntryFlareColorList.SetActive(false);
            }
            if (multiEntryNoteColorList != null)
            {
                multiEntryNoteColorList.SetActive(false);
            }
            // Refresh runs after all pending values are loaded so the buttons show the plugin's
            // current state, not stale values.
            RefreshMultiEntryToggles();
            RefreshStatLabels();
            multiEntryPanel.SetActive(true);
            // Moving the panel to the last sibling draws it above the rest of the page.
            multiEntryPanel.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Writes the pending values back to the plugin and closes the panel. Each text field is
        /// applied only when it parses as an invariant integer, so blank or non-numeric input
        /// leaves that setting unchanged. Closing and label updates run even with no plugin.
        /// </summary>
        private void ConfirmMultiEntry()
        {
            if (plugin != null)
            {
                int desiredSlots;
                int desiredMinutes;
                if (int.TryParse(multiEntrySlotsInput.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out desiredSlots))
                {
                    plugin.UiSetMaxAutosaveSlots(desiredSlots);
                }
                if (int.TryParse(multiEntrySecondsInput.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out desiredMinutes))
                {
                    plugin.UiSetAutosaveInterval(desiredMinutes);
                }
                int desiredFlareCount;
                if (int.TryParse(multiEntryFlareCountInput.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out desiredFlareCount))
                    plugin.UiSetTimeoutFlareCount(desiredFlareCount);
                // These three setters take an int, so the pending flags are passed as 1 or 0.
                plugin.UiSetAutosaveEnabled(pendingAutosaveEnabled ? 1 : 0);
                plugin.UiSetLogsEnabled(pendingLogsEnabled ? 1 : 0);
                plugin.UiSetQuickLoadEnabled(pendingFastLoadEnabled ? 1 : 0);
                plugin.UiSetCorrectionEnabled(pendingCorrectionEnabled);
                plugin.UiSetTimeoutPickupBlock(pendingPickupBlockEnabled);
                plugin.UiSetTimeoutFlareRingEnabled(pendingFlareRingEnabled);
                plugin.UiSetTimeoutFanfareEnabled(pendingFanfareEnabled);
                plugin.UiSetTimeoutTextEnabled(pendingTimeoutText);
                plugin.UiSetTimeoutTimerEnabled(pendingTimeoutTimer);
                int desiredBannerSize;
                if (int.TryParse(multiEntryBannerSizeInput.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out desiredBannerSize))
                    plugin.UiSetTimeoutBannerSize(desiredBannerSize);
                // The banner refresh follows the banner settings above so it picks up the new size
                // and text or timer flags.
                plugin.UiRefreshTimeoutBanner();
                plugin.UiSetWaitingContinueKey(pendingContinueKey);
                plugin.UiSetTransportNonSavedPlayers(pendingNonSavedTransport);
                plugin.UiSetAskReplacementLevel(pendingAskReplacement);
                plugin.UiSetTimeoutFlareSoundEnabled(pendingFlareSoundEnabled);
                plugin.UiSetTimeoutFlareColor(pendingFlareColor);
                plugin.UiSetExpeditionNoteColor(pendingNoteColor);
                // Rows are rebuilt with the selected entry's path so the same save stays selected;
                // with no selection null is passed.
                RebuildSaveRows(GetSelectedEntry()?.fullPath);
            }
            HideMultiEntryPanel();
            UpdateAutosaveSlotsLabel();
            UpdatePauseToggleButton();
        }

        /// <summary>
        /// Closes the panel and both colour lists and ends any key capture in progress, so a key
        /// pressed after closing is not taken as the new continue key. Used by ConfirmMultiEntry as
        /// well as any cancel path.
        /// </summary>
        private void HideMultiEntryPanel()
        {
            if (plugin != null)
            {
                plugin.UiCancelKeyCapture();
            }
            if (multiEntryFlareColorList != null)
            {
                multiEntryFlareColorList.SetActive(false);
            }
            if (multiEntryNoteColorList != null)
            {
                multiEntryNoteColorList.SetActive(false);
            }
            if (multiEntryPanel != null)
            {
                multiEntryPanel.SetActive(false);
            }
        }

        /// <summary>
        /// Finds, on the template button and its children, the first component named
        /// SFX_PlayOneShot with a parameterless Play and the first named ButtonHoverFeedback with a
        /// parameterless OnClick, and caches each with its method for the fallback click feedback.
        /// </summary>
        private void CacheTemplateFeedbackComponents()
        {
            // Cleared first so a missing or changed template never leaves references from an
            // earlier call behind.
            templateClickSfxComponent = null;
            templateClickSfxPlayMethod = null;
            templateHoverFeedbackComponent = null;
            templateHoverOnClickMethod = null;
            if (templateButton == null)
                return;
            MonoBehaviour[] behaviours = templateButton.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour == null)
                    continue;
                Type type = behaviour.GetType();
                // Types are matched by simple name and methods looked up by reflection, so no
                // compile-time reference to these component types is needed; a component only
                // counts when its method is found.
                if (templateClickSfxComponent == null && string.Equals(type.Name, "SFX_PlayOneShot", StringComparison.Ordinal))
                {
                    MethodInfo playMethod = type.GetMethod("Play", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (playMethod != null)
                    {
                        templateClickSfxComponent = behaviour;
                        templateClickSfxPlayMethod = playMethod;
                    }
                }
                if (templateHoverFeedbackComponent == null && string.Equals(type.Name, "ButtonHoverFeedback", StringComparison.Ordinal))
                {
                    MethodInfo onClickMethod = type.GetMethod("OnClick", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (onClickMethod != null)
                    {
                        templateHoverFeedbackComponent = behaviour;
                        templateHoverOnClickMethod = onClickMethod;
                    }
                }
            }
        }

        /// <summary>
        /// Plays click feedback for a pressed button, then restarts its press animation. The
        /// template hooks are used only when the button has no rect transform or none of its own
        /// hooks ran; with a null rect transform the object hooks are not tried at all.
        /// </summary>
        private void PlayButtonFeedback(RectTransform rectTransform)
        {
            if (rectTransform == null || !TriggerObjectClickHooks(rectTransform.gameObject))
            {
                TriggerTemplateClickHooks();
            }
            if (rectTransform == null)
                return;
            Coroutine existing;
            // A press during a running animation stops it and resets the scale to one, so the new
            // animation starts from the unpressed size rather than from a half-pressed scale it
            // would treat as original.
            if (activePressAnimations.TryGetValue(rectTransform, out existing) && existing != null)
            {
                StopCoroutine(existing);
                rectTransform.localScale = Vector3.one;
                activePressAnimations.Remove(rectTransform);
            }
            // The dictionary entry is replaced with the new coroutine; AnimateButtonPress removes
            // it again once it finishes.
            Coroutine animation = StartCoroutine(AnimateButtonPress(rectTransform));
            activePressAnimations[rectTransform] = animation;
        }

        /// <summary>
        /// Calls every hover OnClick and one-shot Play found on the object and its children,
        /// returning true when at least one call completed.
        /// </summary>
        private bool TriggerObjectClickHooks(GameObject gameObject)
        {
            if (gameObject == null)
            {
                return false;
            }
            bool triggered = false;
            MonoBehaviour[] behaviours = gameObject.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour == null)
                {
                    continue;
                }
                Type type = behaviour.GetType();
                if (string.Equals(type.Name, "ButtonHoverFeedback", StringComparison.Ordinal))
                {
                    MethodInfo method = type.GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
                    if (TryInvokeClickMethod(behaviour, method))
                    {
                        triggered = true;
                    }
                }
                else if (string.Equals(type.Name, "SFX_PlayOneShot", StringComparison.Ordinal))
                {
                    MethodInfo method = type.GetMethod("Play", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (TryInvokeClickMethod(behaviour, method))
                    {
                        triggered = true;
                    }
                }
            }
            return triggered;
        }

        /// <summary>
        /// Invokes the cached template hover and sound methods; both are tried even when the first
        /// succeeds, and the result is true if either completed.
        /// </summary>
        private bool TriggerTemplateClickHooks()
        {
            bool triggered = false;
            if (TryInvokeClickMethod(templateHoverFeedbackComponent, templateHoverOnClickMethod))
            {
                triggered = true;
            }
            if (TryInvokeClickMethod(templateClickSfxComponent, templateClickSfxPlayMethod))
            {
                triggered = true;
            }
            return triggered;
        }

        /// <summary>
        /// Returns true only when the call finished; a missing component or method gives false, and
        /// any exception thrown by the invoked method is swallowed and also gives false.
        /// </summary>
        private static bool TryInvokeClickMethod(MonoBehaviour behaviour, MethodInfo method)
        {
            if (behaviour == null || method == null)
            {
                return false;
            }
            try
            {
                method.Invoke(behaviour, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scales the button's x and y to 96.5% over 0.045 s and back over 0.08 s, keeping z; for a
        /// scale of 1 it goes to 0.965 and returns to 1.
        /// </summary>
        private IEnumerator AnimateButtonPress(RectTransform rectTransform)
        {
            if (rectTransform == null)
            {
                yield break;
            }
            Vector3 originalScale = rectTransform.localScale;
            Vector3 pressedScale = new Vector3(originalScale.x * 0.965f, originalScale.y * 0.965f, originalScale.z);
            float pressedDuration = 0.045f;
            float releaseDuration = 0.08f;
            float elapsed = 0f;
            // Unscaled time keeps the animation running while the game is paused with a time scale
            // of zero; at 60 fps each frame adds about 0.0167 s, so the press phase takes three
            // frames.
            while (elapsed < pressedDuration && rectTransform != null)
            {
                elapsed += Time.unscaledDeltaTime;
                // Clamping t at 1 keeps the last frame from overshooting the target scale when a
                // long frame pushes elapsed past the duration.
                float t = Mathf.Clamp01(elapsed / pressedDuration);
                rectTransform.localScale = Vector3.LerpUnclamped(originalScale, pressedScale, t);
                yield return null;
            }
            elapsed = 0f;
            while (elapsed < releaseDuration && rectTransform != null)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / releaseDuration);
                rectTransform.localScale = Vector3.LerpUnclamped(pressedScale, originalScale, t);
                yield return null;
            }
            // Ends exactly on the original scale and removes its own entry so a later press does
            // not find a finished coroutine.
            if (rectTransform != null)
            {
                rectTransform.localScale = originalScale;
                activePressAnimations.Remove(rectTransform);
            }
        }

        /// <summary>
        /// Stops every tracked press animation and resets each surviving button to a scale of one,
        /// then empties the dictionary.
        /// </summary>
        private void StopAllPressAnimations()
        {
            foreach (KeyValuePair<RectTransform, Coroutine> kv in activePressAnimations)
            {
                if (kv.Value != null)
                {
                    StopCoroutine(kv.Value);
                }
                if (kv.Key != null)
                {
                    kv.Key.localScale = Vector3.one;
                }
            }
            activePressAnimations.Clear();
        }
    }
}
