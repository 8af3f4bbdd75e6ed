/*
 * Builds and runs the modal overlays of the save-manager pause page: a scrollable level picker
 * shown before a save is restored, a confirmation dialog with an optional second choice,
 * single-field and five-field name entry panels, and the rules that show or hide the page's action
 * buttons. Every overlay follows one pattern: a Show or Open method stores the caller's callback
 * in a field, fills in text and activates the panel as the last sibling so it draws on top. The
 * matching click handler copies the callback, clears the field, hides the panel and then invokes
 * the copy. When a panel was never built, the Show and Open methods skip the UI and call back at
 * once with the default or initial value, so callers still get an answer.
 * UpdateSaveButtonsVisibility reads game state through plugin and finishes by repositioning the
 * right-hand button column.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Zorro.UI;
using Newtonsoft.Json;
using System.Linq;

namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        // ========================= UI BUILD =========================
        private void BuildReplacementPickerPanel()
        {
            // Builds the level-picker overlay once. It has a full-screen dimming layer over
            // rootContainer, a centered window, a scrollable list that ShowReplacementPicker
            // refills on each call, and a cancel / automatic-pick button row. The dimming image is
            // a raycast target, so clicks outside the window stop there instead of reaching the
            // page underneath.
            replacementPickerPanel = new GameObject("ReplacementPickerOverlay", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            RectTransform overlayRect = replacementPickerPanel.GetComponent<RectTransform>();
            overlayRect.SetParent(rootContainer, false);
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            // ignoreLayout keeps the overlay out of rootContainer's layout group, so the stretch
            // anchors and zero offsets above decide its size, not the group.
            replacementPickerPanel.GetComponent<LayoutElement>().ignoreLayout = true;
            Image overlayImage = replacementPickerPanel.GetComponent<Image>();
            overlayImage.color = new Color(0f, 0f, 0f, 0.72f);
            overlayImage.raycastTarget = true;

            GameObject window = new GameObject("ReplacementPickerWindow", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            RectTransform windowRect = window.GetComponent<RectTransform>();
            windowRect.SetParent(overlayRect, false);
            // Anchors and pivot at the center plus a sizeDelta give a fixed 780 by 660 window that
            // stays centered however the parent resizes.
            windowRect.anchorMin = new Vector2(0.5f, 0.5f);
            windowRect.anchorMax = new Vector2(0.5f, 0.5f);
            windowRect.pivot = new Vector2(0.5f, 0.5f);
            windowRect.sizeDelta = new Vector2(780f, 660f);
            Image windowImage = window.GetComponent<Image>();
            windowImage.color = new Color(0.04f, 0.30f, 0.22f, 1f);
            windowImage.sprite = GetRoundedRectSprite(24);
            windowImage.type = Image.Type.Sliced;
            windowImage.fillCenter = true;

            // The border is a separate sliced image stretched over the whole window and excluded
            // from the vertical layout. Making it the first sibling draws it beneath the label,
            // list and buttons added later. With raycastTarget off it never swallows clicks meant
            // for them.
            GameObject windowBorder = new GameObject("ReplacementPickerBorder", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            RectTransform windowBorderRect = windowBorder.GetComponent<RectTransform>();
            windowBorderRect.SetParent(windowRect, false);
            windowBorder.GetComponent<LayoutElement>().ignoreLayout = true;
            windowBorderRect.anchorMin = Vector2.zero;
            windowBorderRect.anchorMax = Vector2.one;
            windowBorderRect.offsetMin = Vector2.zero;
            windowBorderRect.offsetMax = Vector2.zero;
            Image windowBorderImage = windowBorder.GetComponent<Image>();
            windowBorderImage.sprite = GetRoundedBorderSprite(24, 2);
            windowBorderImage.type = Image.Type.Sliced;
            windowBorderImage.fillCenter = true;
            windowBorderImage.color = LevelPickerBorderColor;
            windowBorderImage.raycastTarget = false;
            windowBorder.transform.SetAsFirstSibling();

            VerticalLayoutGroup windowLayout = window.GetComponent<VerticalLayoutGroup>();
            windowLayout.spacing = 10f;
            windowLayout.padding = new RectOffset(18, 18, 16, 16);
            windowLayout.childControlHeight = true;
            windowLayout.childControlWidth = true;
            windowLayout.childForceExpandHeight = false;
            windowLayout.childForceExpandWidth = true;

            CreateMultiEntryLabel(windowRect, "Select Biomes to Load", new Color(0.72f, 0.59f, 0.33f, 1f), 36f, 48f);
            // The summary text is set per call in ShowReplacementPicker. Normal wrapping with
            // Overflow lets a long summary run past LevelPickerSummaryHeight instead of being cut
            // off.
            replacementPickerLabel = CreateLabel(windowRect, string.Empty, LevelPickerSummaryHeight, TextAlignmentOptions.Top, 18);
            replacementPickerLabel.textWrappingMode = TextWrappingModes.Normal;
            replacementPickerLabel.overflowMode = TextOverflowModes.Overflow;

            GameObject listObject = new GameObject("ReplacementPickerList", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            RectTransform listRect = listObject.GetComponent<RectTransform>();
            listRect.SetParent(window.GetComponent<RectTransform>(), false);
            Image listImage = listObject.GetComponent<Image>();
            listImage.color = new Color(0f, 0f, 0f, 0.95f);
            listImage.sprite = GetRoundedRectSprite(12);
            listImage.type = Image.Type.Sliced;
            listImage.fillCenter = true;
            LayoutElement listLayout = listObject.GetComponent<LayoutElement>();
            // The list asks for 380 units, never gets less than 220, and its flexibleHeight of 1
            // lets it take up any spare height in the window.
            listLayout.preferredHeight = 380f;
            listLayout.minHeight = 220f;
            listLayout.flexibleHeight = 1f;

            ScrollRect scrollRect = listObject.gameObject.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            // Each scroll-wheel step moves the list by 32 units.
            scrollRect.scrollSensitivity = 32f;

            GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask));
            RectTransform viewportRect = viewport.GetComponent<RectTransform>();
            viewportRect.SetParent(listRect, false);
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            // The viewport is inset 10 units on the left, top and bottom but 28 on the right. This
            // leaves a wider strip along the right edge of the list, which is where the scrollbar
            // is parented.
            viewportRect.offsetMin = new Vector2(10f, 10f);
            viewportRect.offsetMax = new Vector2(-28f, -10f);
            Image viewportImage = viewport.GetComponent<Image>();
            viewportImage.color = new Color(0f, 0f, 0f, 0.12f);
            // The Mask clips option buttons to the viewport. Because showMaskGraphic is false, the
            // viewport image only defines the clip area and its tint is not drawn.
            viewport.GetComponent<Mask>().showMaskGraphic = false;

            GameObject contentObject = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            replacementPickerContent = contentObject.GetComponent<RectTransform>();
            replacementPickerContent.SetParent(viewportRect, false);
            // The content is anchored to the top edge with a top pivot, so it grows downward. The
            // ContentSizeFitter below sets its height to the stacked buttons' preferred height,
            // which is what gives the ScrollRect a range to scroll.
            replacementPickerContent.anchorMin = new Vector2(0f, 1f);
            replacementPickerContent.anchorMax = new Vector2(1f, 1f);
            replacementPickerContent.pivot = new Vector2(0.5f, 1f);
            replacementPickerContent.offsetMin = new Vector2(2f, 0f);
            replacementPickerContent.offsetMax = new Vector2(-2f, 0f);
            VerticalLayoutGroup contentLayout = contentObject.GetComponent<VerticalLayoutGroup>();
            contentLayout.spacing = 8f;
            contentLayout.padding = new RectOffset(2, 2, 2, 2);
            contentLayout.childControlHeight = true;
            contentLayout.childControlWidth = true;
            contentLayout.childForceExpandHeight = false;
            contentLayout.childForceExpandWidth = true;
            ContentSizeFitter contentFitter = contentObject.GetComponent<ContentSizeFitter>();
            contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            contentFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            Scrollbar scrollbar = CreateVerticalScrollbar(listRect);
            // The ScrollRect needs all three references: the viewport for clipping bounds, the
            // content to move, and the scrollbar to keep in sync.
            scrollRect.viewport = viewportRect;
            scrollRect.content = replacementPickerContent;
            scrollRect.verticalScrollbar = scrollbar;

            // This border is added after the viewport and scrollbar, so it draws over their edges.
            // It has no layout component because the list is not a layout group, and raycasts are
            // off so it never blocks scrolling.
            GameObject listBorder = new GameObject("ReplacementPickerListBorder", typeof(RectTransform), typeof(Image));
            RectTransform listBorderRect = listBorder.GetComponent<RectTransform>();
            listBorderRect.SetParent(listRect, false);
            listBorderRect.anchorMin = Vector2.zero;
            listBorderRect.anchorMax = Vector2.one;
            listBorderRect.offsetMin = Vector2.zero;
            listBorderRect.offsetMax = Vector2.zero;
            Image listBorderImage = listBorder.GetComponent<Image>();
            listBorderImage.sprite = GetRoundedBorderSprite(12, 2);
            listBorderImage.type = Image.Type.Sliced;
            listBorderImage.fillCenter = true;
            listBorderImage.color = LevelPickerBorderColor;
            listBorderImage.raycastTarget = false;

            // This fixed 8-unit spacer adds to the window's 10-unit spacing. Its zero
            // flexibleHeight stops it from growing.
            GameObject gap = new GameObject("ListToButtonsGap", typeof(RectTransform), typeof(LayoutElement));
            gap.transform.SetParent(window.transform, false);
            LayoutElement gapLayout = gap.GetComponent<LayoutElement>();
            gapLayout.minHeight = 8f;
            gapLayout.preferredHeight = 8f;
            gapLayout.flexibleHeight = 0f;

            RectTransform buttonRow = CreateRow(windowRect, 42f);
            HorizontalLayoutGroup buttonRowLayout = buttonRow.GetComponent<HorizontalLayoutGroup>();
            // Alignment and spacing are adjusted only when the created row carries a
            // HorizontalLayoutGroup.
            if (buttonRowLayout != null)
            {
                buttonRowLayout.childAlignment = TextAnchor.MiddleCenter;
                buttonRowLayout.spacing = SettingsButtonRowGap;
            }
            // CANCEL LOAD hands null to the stored callback. USE AUTOMATIC PICK hands over the
            // default scene captured by the latest ShowReplacementPicker call, which is also null
            // when no option was flagged default.
            CreateButton(buttonRow, "CANCEL LOAD", delegate { ChooseReplacement(null); }, 180f, ButtonVisualStyle.Reds);
            CreateButton(buttonRow, "USE AUTOMATIC PICK", delegate { ChooseReplacement(replacementPickerDefaultScene); }, 260f, ButtonVisualStyle.Greens);
            // The overlay stays hidden until ShowReplacementPicker activates it.
            replacementPickerPanel.SetActive(false);
        }

        /// <summary>
        /// Fills and shows the picker for a list of level options. Only the first option with
        /// isDefault set becomes the automatic pick, and any later defaults are ignored. When no
        /// option is flagged, the automatic pick is null, the same value the cancel button sends.
        /// </summary>
        internal void ShowReplacementPicker(string summary, List<SaveManagerPlugin.ReplacementLevelOption> options, Action<string> onChoose)
        {
            string defaultScene = null;
            foreach (SaveManagerPlugin.ReplacementLevelOption option in options)
            {
                if (option.isDefault)
                {
                    defaultScene = option.scene;
                    break;
                }
            }
            // If the overlay was never built, onChoose fires immediately with the default scene,
            // so the load goes ahead without asking. A null onChoose makes this a silent no-op.
            if (replacementPickerPanel == null || replacementPickerContent == null)
            {
                if (onChoose != null)
                {
                    onChoose(defaultScene);
                }

                return;
            }

            // Only one callback is held at a time. Calling this again before a choice replaces the
            // earlier callback, and that earlier callback is then never invoked.
            replacementPickerAction = onChoose;
            replacementPickerDefaultScene = defaultScene;
            replacementPickerLabel.text = summary;
            // Removes the option buttons from the previous call. Object.Destroy is deferred until
            // the end of the frame, so childCount does not shrink during this loop.
            for (int i = replacementPickerContent.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(replacementPickerContent.GetChild(i).gameObject);
            }

            // Ranks start at 1 and follow the order of the options list.
            int rank = 1;
            foreach (SaveManagerPlugin.ReplacementLevelOption option in options)
            {
                string scene = option.scene;
                // Tags are joined in a fixed order. For example, a default, not-current,
                // variant-matching, loaded option gives "  [recommended]  [same variants]
                // [loaded]". Every row ends with either [loaded] or [needs bundle load].
                string state = (option.isDefault ? "  [recommended]" : string.Empty)
                    + (option.isCurrent ? "  [current level]" : string.Empty)
                    + (option.variantsMatch ? "  [same variants]" : string.Empty)
                    + (option.loaded ? "  [loaded]" : "  [needs bundle load]");
                // Color precedence: the default option is always green, even when not loaded.
                // Otherwise loaded options are blue and unloaded ones purple.
                ButtonVisualStyle style = option.isDefault ? ButtonVisualStyle.Greens : option.loaded ? ButtonVisualStyle.Blues : ButtonVisualStyle.Purple;
                bool filled = true;
                int outlineThickness = 9;
                float buttonHeight = 60.8f;
                float fontSize = 18f;
                // Each button reads, for example, "2.  " + scene + tags on the first line and the
                // biome text on the second. The delegate captures the per-iteration local scene,
                // so each button reports its own scene.
                CreatePlainRoundedButton(
                    replacementPickerContent,
                    rank + ".  " + scene + state + "\n" + option.biomes,
                    delegate { ChooseReplacement(scene); },
                    600f,
                    buttonHeight,
                    style,
                    outlineThickness,
                    fontSize,
                    14f,
                    filled);
                rank++;
            }

            // Moving the overlay to the last sibling draws it over everything else under
            // rootContainer, including a confirmation panel that is already open.
            replacementPickerPanel.transform.SetAsLastSibling();
            replacementPickerPanel.SetActive(true);
        }

        /// <summary>
        /// Clears the stored callback before invoking it, so a second click cannot run it twice.
        /// The panel is hidden first, so a callback that reopens the picker leaves the new callback
        /// and the visible panel in place.
        /// </summary>
        private void ChooseReplacement(string scene)
        {
            Action<string> action = replacementPickerAction;
            replacementPickerAction = null;
            if (replacementPickerPanel != null)
            {
                replacementPickerPanel.SetActive(false);
            }
            if (action != null)
            {
                action(scene);
            }
        }

        /// <summary>
        /// Adds a fixed-height spacer. Setting min and preferred height to the same value with zero
        /// flexibility means the layout never stretches or shrinks it.
        /// </summary>
        private static void CreateConfirmSpacer(Transform parent, float height)
        {
            GameObject spacerObject = new GameObject("Spacer", typeof(RectTransform), typeof(LayoutElement));
            spacerObject.transform.SetParent(parent, false);
            LayoutElement spacerLayout = spacerObject.GetComponent<LayoutElement>();
            spacerLayout.minHeight = height;
            spacerLayout.preferredHeight = height;
            spacerLayout.flexibleHeight = 0f;
        }

        /// <summary>
        /// Shows the confirmation dialog. With an alternate action both buttons are 210 wide;
        /// without one, the confirm button is 146 wide and the alternate button is hidden. A null
        /// or empty confirm label becomes "CONFIRM". A null alternate label becomes "ALT", but an
        /// empty one stays empty because ?? only replaces null.
        /// </summary>
        private void ShowConfirmation(string message, Action action, string confirmLabelText = null, Action altAction = null, string altLabelText = null)
        {
            confirmAction = action;
            confirmAltAction = altAction;
            bool hasAlt = altAction != null;
            if (confirmYesButton != null)
            {
                SetButtonText(confirmYesButton.gameObject, string.IsNullOrEmpty(confirmLabelText) ? "CONFIRM" : confirmLabelText);
                SetConfirmButtonWidth(confirmYesButton, hasAlt ? 210f : 146f);
            }
            if (confirmAltButton != null)
            {
                confirmAltButton.gameObject.SetActive(hasAlt);
                if (hasAlt)
                {
                    SetButtonText(confirmAltButton.gameObject, altLabelText ?? "ALT");
                    SetConfirmButtonWidth(confirmAltButton, 210f);
                }
            }
            if (confirmLabel != null)
            {
                confirmLabel.text = message;
                // The message height is measured against a 540 + 2 × 22 = 584 unit width. Setting
                // min and preferred height to that rounded-up value makes the dialog grow with the
                // text instead of clipping it.
                float boxWidth = 540f + (2f * 22f);
                float preferredHeight = Mathf.Ceil(confirmLabel.GetPreferredValues(message, boxWidth, 0f).y);
                LayoutElement clayout = confirmLabel.GetComponent<LayoutElement>();
                if (clayout != null)
                {
                    clayout.minHeight = preferredHeight;
                    clayout.preferredHeight = preferredHeight;
                }
            }
            if (confirmPanel != null)
            {
                // Forcing an immediate rebuild of the panel's first child applies the new label
                // height and button widths in this frame, so the dialog does not show one frame
                // with the old sizes.
                confirmPanel.transform.SetAsLastSibling();
                confirmPanel.SetActive(true);
                if (confirmPanel.transform.childCount > 0)
                {
                    RectTransform firstChild = confirmPanel.transform.GetChild(0) as RectTransform;
                    if (firstChild != null)
                    {
                        LayoutRebuilder.ForceRebuildLayoutImmediate(firstChild);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the button is null or has no LayoutElement. Setting both min and
        /// preferred width stops the row's layout group from shrinking the button below the
        /// requested width.
        /// </summary>
        private static void SetConfirmButtonWidth(Button button, float width)
        {
            LayoutElement layout = button != null ? button.GetComponent<LayoutElement>() : null;
            if (layout != null)
            {
                layout.minWidth = width;
                layout.preferredWidth = width;
            }
        }

        /// <summary>
        /// The callback is copied first because HideConfirmation clears both stored actions. It
        /// runs after the panel is hidden, so it may open a new confirmation.
        /// </summary>
        private void ConfirmAltClicked()
        {
            Action action = confirmAltAction;
            HideConfirmation();
            if (action != null)
            {
                action();
            }
        }

        private void ConfirmActionClicked()
        {
            // Same order as ConfirmAltClicked: take the action, hide and clear, then run it.
            Action action = confirmAction;
            HideConfirmation();
            if (action != null)
            {
                action();
            }
        }

        /// <summary>
        /// Clearing both callbacks means a later click on a reused button cannot run a stale
        /// action.
        /// </summary>
        private void HideConfirmation()
        {
            confirmAction = null;
            confirmAltAction = null;
            if (confirmPanel != null)
            {
                confirmPanel.SetActive(false);
            }
        }

        /// <summary>
        /// Opens the single-field name panel. If the panel was never built, onConfirm receives
        /// initialValue unchanged and the page refreshes. A blank title becomes "NAME SAVE", a null
        /// initial value becomes empty, and maxLength (default 64) becomes the input's character
        /// limit.
        /// </summary>
        private void OpenNameEntryPanel(string title, string initialValue, Action<string> onConfirm, int maxLength = 64)
        {
            if (nameEntryPanel == null)
            {
                if (onConfirm != null)
                {
                    onConfirm(initialValue);
                }

                RefreshFromSource();
                return;
            }

            nameEntryConfirmAction = onConfirm;
            nameEntryTitle.text = "Does this show ???";
            if (nameEntryTitle != null)
            {
                nameEntryTitle.text = string.IsNullOrWhiteSpace(title) ? "NAME SAVE" : title;
            }
            if (nameEntryInput != null)
            {
                nameEntryInput.characterLimit = maxLength;
                nameEntryInput.text = initialValue ?? string.Empty;
            }
            nameEntryPanel.SetActive(true);
            nameEntryPanel.transform.SetAsLastSibling();
            if (nameEntryInput != null)
            {
                // Focuses the field and selects its whole text, from 0 to its length, so typing
                // replaces the suggested name.
                nameEntryInput.ActivateInputField();
                nameEntryInput.Select();
                nameEntryInput.selectionAnchorPosition = 0;
                nameEntryInput.selectionFocusPosition = nameEntryInput.text.Length;
            }
        }

        /// <summary>
        /// Opens the five-field panel. If it was never built, all five initial values are passed
        /// back unchanged and the page refreshes. Each blank title falls back to "NAME SAVE", then
        /// "NAME SAVE 2" through "NAME SAVE 5", and null initial values become empty.
        /// </summary>
        private void OpenMultiNameEntryPanel(string title1, string initialValue1, string title2, string initialValue2, string title3, string initialValue3, string title4, string initialValue4, string title5, string initialValue5, Action<string, string, string, string, string> onConfirm)
        {
            if (multiNameEntryPanel == null)
            {
                if (onConfirm != null)
                {
                    onConfirm(initialValue1, initialValue2, initialValue3, initialValue4, initialValue5);
                }

                RefreshFromSource();
                return;
            }

            nameEntryMultiConfirmAction = onConfirm;
            if (nameEntryTitle1 != null)
            {
                nameEntryTitle1.text = string.IsNullOrWhiteSpace(title1) ? "NAME SAVE" : title1;
            }
            if (nameEntryInput1 != null)
            {
                nameEntryInput1.text = initialValue1 ?? string.Empty;
            }
            if (nameEntryTitle2 != null)
            {
                nameEntryTitle2.text = string.IsNullOrWhiteSpace(title2) ? "NAME SAVE 2" : title2;
            }
            if (nameEntryInput2 != null)
            {
                nameEntryInput2.text = initialValue2 ?? string.Empty;
            }
            if (nameEntryTitle3 != null)
            {
                nameEntryTitle3.text = string.IsNullOrWhiteSpace(title3) ? "NAME SAVE 3" : title3;
            }
            if (nameEntryInput3 != null)
            {
                nameEntryInput3.text = initialValue3 ?? string.Empty;
            }
            if (nameEntryTitle4 != null)
            {
                nameEntryTitle4.text = string.IsNullOrWhiteSpace(title4) ? "NAME SAVE 4" : title4;
            }
            if (nameEntryInput4 != null)
            {
                nameEntryInput4.text = initialValue4 ?? string.Empty;
            }
            if (nameEntryTitle5 != null)
            {
                nameEntryTitle5.text = string.IsNullOrWhiteSpace(title5) ? "NAME SAVE 5" : title5;
            }
            if (nameEntryInput5 != null)
            {
                nameEntryInput5.text = initialValue5 ?? string.Empty;
            }
            multiNameEntryPanel.SetActive(true);
            multiNameEntryPanel.transform.SetAsLastSibling();
            if (nameEntryInput1 != null)
            {
                nameEntryInput1.ActivateInputField();
                nameEntryInput1.Select();
                nameEntryInput1.selectionAnchorPosition = 0;
                nameEntryInput1.selectionFocusPosition = nameEntryInput1.text.Length;
            }
        }

        /// <summary>
        /// Reads the text and takes the callback before HideNameEntryPanel clears it. A missing
        /// input gives an empty string. The page refreshes after the callback, and also when there
        /// was none.
        /// </summary>
        private void ConfirmNameEntry()
        {
            string value = nameEntryInput != null ? nameEntryInput.text : string.Empty;
            Action<string> action = nameEntryConfirmAction;
            HideNameEntryPanel();
            if (action != null)
            {
                action(value);
            }

            RefreshFromSource();
        }

        /// <summary>
        /// Prefers the five-field callback and falls back to the single-field one, clearing
        /// whichever it ran, then hides the five-field panel. Unlike ConfirmNameEntry, it does not
        /// call RefreshFromSource.
        /// </summary>
        private void ConfirmMultiNameEntry()
        {
            if (nameEntryMultiConfirmAction != null)
            {
                nameEntryMultiConfirmAction(nameEntryInput1.text, nameEntryInput2.text, nameEntryInput3.text, nameEntryInput4.text, nameEntryInput5.text);
                nameEntryMultiConfirmAction = null;
            }
            else if (nameEntryConfirmAction != null)
            {
                nameEntryConfirmAction(nameEntryInput.text);
                nameEntryConfirmAction = null;
            }

            HideMultiNameEntryPanel();
        }

        private void HideNameEntryPanel()
        {
            // Clearing the callback keeps a later confirm from reusing an action meant for an
            // earlier prompt.
            nameEntryConfirmAction = null;
            if (nameEntryPanel != null)
            {
                nameEntryPanel.SetActive(false);
            }
        }

        private void HideMultiNameEntryPanel()
        {
            nameEntryMultiConfirmAction = null;
            if (multiNameEntryPanel != null)
            {
                multiNameEntryPanel.SetActive(false);
            }
        }

        /// <summary>
        /// Recomputes which action buttons are visible from the current game state. Does nothing
        /// until plugin is set.
        /// </summary>
        private void UpdateSaveButtonsVisibility()
        {
            if (plugin == null)
            {
                return;
            }

            // Outside the airport, both save buttons show. Example: not in the airport, run active
            // and paused gives save and quick save shown, return-to-airport hidden, pause toggle
            // shown and player swap hidden.
            bool randomMode = !plugin.UiIsInAirport();
            if (quickSaveButton != null)
            {
                quickSaveButton.gameObject.SetActive(randomMode);
            }
            if (saveButton != null)
            {
                saveButton.gameObject.SetActive(randomMode);
            }
            bool paused = plugin.UiGetGamePaused();
            if (returnToAirportButton != null)
            {
                returnToAirportButton.gameObject.SetActive(randomMode && !paused);
            }
            if (pauseToggleButton != null)
            {
                // The pause toggle stays visible while paused, even when the run is no longer
                // active, so the game can always be unpaused.
                pauseToggleButton.gameObject.SetActive(plugin.UiIsRunActive() || paused);
            }
            if (playerSwapButton != null)
            {
                playerSwapButton.gameObject.SetActive(plugin.UiCanSwapPlayers() && !paused);
            }
            bool tfaInstalled = plugin.UiTfaInstalled();
            // The TFA buttons are offered only while no expedition prefix is selected.
            bool tfaAvailable = selectedExpeditionPrefix == null;
            if (tfaViewButton != null)
            {
                tfaViewButton.gameObject.SetActive(tfaInstalled && !paused && tfaAvailable);
                // Text and color are updated whenever TFA is installed, even while the button is
                // hidden. When UiTfaView is true it reads "PEAK EXPEDITIONS" in reds; when false
                // it reads "TFA EXPEDITIONS" in greens.
                if (tfaInstalled)
                {
                    bool tfaView = plugin.UiTfaView();
                    SetButtonText(tfaViewButton.gameObject, tfaView ? "PEAK EXPEDITIONS" : "TFA EXPEDITIONS");
                    ApplyButtonVisualStyle(tfaViewButton, tfaView ? ButtonVisualStyle.Reds : ButtonVisualStyle.Greens);
                }
            }
            if (tfaMapsButton != null)
            {
                // The maps button also requires the TFA view to be on. Its text flips with
                // tfaMapsMode.
                bool showMapsButton = tfaInstalled && plugin.UiTfaView() && !paused && tfaAvailable;
                tfaMapsButton.gameObject.SetActive(showMapsButton);
                if (showMapsButton)
                {
                    SetButtonText(tfaMapsButton.gameObject, tfaMapsMode ? "TFA EXPEDITIONS" : "TFA SAVED MAPS");
                }
            }
            if (tfaDetectedLabel != null)
            {
                tfaDetectedLabel.gameObject.SetActive(tfaInstalled);
                // When the update notice is visible, the TFA label moves 28 units lower, from -56
                // to -84.
                bool noticeShown = updateNoticeLabel != null && updateNoticeLabel.gameObject.activeSelf;
                tfaDetectedLabel.rectTransform.anchoredPosition = new Vector2(0f, noticeShown ? -84f : -56f);
            }
            // Runs after every SetActive call above, so the column is laid out from the final set
            // of visible buttons.
            RepositionRightButtonColumn();
        }
    }
}
