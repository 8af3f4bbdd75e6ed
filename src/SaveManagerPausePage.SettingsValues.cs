/*
 * Builds parts of the pause-menu settings panel and colour popups, and moves settings between that
 * panel and the plugin. OpenMultiEntryPanel copies the stored settings into the input fields and
 * the pending fields. The panel's buttons then change only those pending values, and the Refresh,
 * Set and Update helpers show them as button captions, colours and description labels.
 * ConfirmMultiEntry parses the inputs and writes everything back through the plugin's UiSet calls,
 * while HideMultiEntryPanel closes the panel and its colour popups without applying anything.
 * Button clicks get the game's sound and hover feedback by calling, through reflection, components
 * found on the clicked button or cached from a template button.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.UI;
using TMPro;

namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        // Colour-coded popup used for popup-mode colour selection. Every option in 'colorNames'
        // becomes one button.
        private GameObject BuildColorPopup(Transform overlay, string namePrefix, string title, string[] colorNames, Action<string> onPick)
        {
            // The root fills the whole overlay with a translucent black image and carries its own
            // Button, so a click on the dimmed backdrop hides the popup without ever calling
            // onPick.
            GameObject root = new GameObject(namePrefix + "Popup", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rootRect = root.GetComponent<RectTransform>();
            rootRect.SetParent(overlay, false);
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;

            Image rootImage = root.GetComponent<Image>();
            rootImage.color = new Color(0f, 0f, 0f, 0.45f);
            rootImage.raycastTarget = true;

            Button rootButton = root.GetComponent<Button>();
            // With no transition, the backdrop does not tint when hovered. With navigation mode
            // None, keyboard or gamepad navigation cannot select it as if it were a real option.
            rootButton.transition = Selectable.Transition.None;
            Navigation rootNavigation = rootButton.navigation;
            rootNavigation.mode = Navigation.Mode.None;
            rootButton.navigation = rootNavigation;
            rootButton.onClick.AddListener(new UnityAction(delegate() { root.SetActive(false); }));

            // The border is a lighter green rounded rectangle that wraps the darker window with 3
            // units of padding on every side, so the visible rim is 3 units thick. Its radius of
            // 23 is the window's 20 plus that padding, which keeps the outer and inner corners
            // concentric.
            GameObject borderObject = new GameObject(namePrefix + "Border", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            RectTransform border = borderObject.GetComponent<RectTransform>();
            border.SetParent(rootRect, false);
            // Centre anchors and pivot keep the border centred on the backdrop while the
            // ContentSizeFitter below grows it outward from the middle.
            border.anchorMin = new Vector2(0.5f, 0.5f);
            border.anchorMax = new Vector2(0.5f, 0.5f);
            border.pivot = new Vector2(0.5f, 0.5f);
            Image borderImage = border.GetComponent<Image>();
            borderImage.color = new Color(0.30f, 0.80f, 0.58f, 1f);
            borderImage.sprite = GetRoundedRectSprite(23);
            borderImage.type = Image.Type.Sliced;
            borderImage.fillCenter = true;
            borderImage.raycastTarget = true;
            VerticalLayoutGroup borderLayout = border.GetComponent<VerticalLayoutGroup>();
            borderLayout.padding = new RectOffset(3, 3, 3, 3);
            borderLayout.childControlHeight = true;
            borderLayout.childControlWidth = true;
            borderLayout.childForceExpandHeight = false;
            borderLayout.childForceExpandWidth = false;
            // The fitter sizes the border to its layout group's preferred size, and that size
            // comes from the window's contents. The popup therefore grows with the number of
            // colour rows instead of using a fixed size.
            ContentSizeFitter borderFitter = border.gameObject.AddComponent<ContentSizeFitter>();
            borderFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            borderFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject windowObject = new GameObject(namePrefix + "Window", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            RectTransform window = windowObject.GetComponent<RectTransform>();
            window.SetParent(border, false);
            Image windowImage = window.GetComponent<Image>();
            windowImage.color = new Color(0.04f, 0.30f, 0.22f, 1f);
            windowImage.sprite = GetRoundedRectSprite(20);
            windowImage.type = Image.Type.Sliced;
            windowImage.fillCenter = true;
            windowImage.raycastTarget = true;
            VerticalLayoutGroup windowLayout = window.GetComponent<VerticalLayoutGroup>();
            windowLayout.spacing = 14f;
            windowLayout.padding = new RectOffset(32, 32, 20, 26);
            windowLayout.childAlignment = TextAnchor.UpperCenter;
            windowLayout.childControlHeight = true;
            windowLayout.childControlWidth = true;
            windowLayout.childForceExpandHeight = false;
            windowLayout.childForceExpandWidth = false;

            // The title sits above the grid because the window's vertical layout stacks children
            // in creation order.
            CreateMultiEntryLabel(window, title, new Color(0.78f, 0.96f, 0.87f, 1f), 28f, 40f);

            // The grid has a fixed count of 5 columns, so 11 colour names produce rows of 5, 5 and
            // 1. Its cell size matches the size passed to each button, so the grid does not
            // stretch or squash them.
            GameObject gridObj = new GameObject(namePrefix + "Grid", typeof(RectTransform), typeof(GridLayoutGroup));
            gridObj.transform.SetParent(window, false);
            GridLayoutGroup grid = gridObj.GetComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(PopupColorButtonWidth, ToggleButtonHeight);
            grid.spacing = new Vector2(10f, 10f);
            grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            grid.childAlignment = TextAnchor.UpperLeft;
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 5;

            for (int i = 0; i < colorNames.Length; i++)
            {
                // The name is copied into a local so that each button's delegate captures its own
                // colour. Capturing the loop variable i would leave every delegate reading the
                // value i has after the loop ends.
                string colorName = colorNames[i];
                // A pick calls onPick with the button's caption and then hides the popup. Each
                // button is tinted through FlareColorStyle, so it shows the colour it names.
                CreatePlainRoundedButton(gridObj.transform, colorName, new Action(delegate { onPick(colorName); root.SetActive(false); }), PopupColorButtonWidth, ToggleButtonHeight, FlareColorStyle(colorName), RoundedRectRadius, 18f, 0f, false);
            }

            // The popup is returned hidden, and the caller shows it by activating the returned
            // object.
            root.SetActive(false);
            return root;
        }

        // Maps a flare colour name to the colour button's visual style; unknown names fall back
        // to the default grey.
        private static ButtonVisualStyle FlareColorStyle(string colorName)
        {
            // Matching is exact and case-sensitive. "Cycle" gets DarkBlue, and a null name also
            // falls to the default Grays, because a switch on a null string takes the default
            // branch.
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
        /// Shows the currently pending flare colour on its button. If FindFlareColorName returns
        /// null, the caption reads "Custom" and FlareColorStyle(null) makes the button grey.
        /// </summary>
        private void RefreshFlareColorButton()
        {
            if (multiEntryFlareColorButton == null)
            {
                return;
            }
            // The colour name is looked up once and then used for both the caption and the style,
            // so the two always agree.
            string name = FindFlareColorName(pendingFlareColor);
            SetButtonText(multiEntryFlareColorButton.gameObject, name ?? "Custom");
            ApplyButtonVisualStyle(multiEntryFlareColorButton, FlareColorStyle(name));
        }

        /// <summary>
        /// The caption always stays "Sound", and the on/off state shows only through colour: red
        /// for on, grey for off.
        /// </summary>
        private void SetFlareSoundToggle(Button button, bool isOn)
        {
            if (button == null)
            {
                return;
            }
            SetButtonText(button.gameObject, "Sound");
            ApplyButtonVisualStyle(button, isOn ? ButtonVisualStyle.Reds : ButtonVisualStyle.Grays);
        }

        // Thin vertical gold line dividing the settings columns.
        private void CreateSettingsColumnDivider(Transform parent, string objectName)
        {
            // The divider is a fixed 3 units wide and gets no flexible width, so the layout never
            // widens it. Its height comes from the parent layout. Because raycastTarget is off, it
            // never catches clicks meant for the controls beside it.
            GameObject divider = new GameObject(objectName, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            divider.transform.SetParent(parent, false);
            divider.GetComponent<Image>().color = new Color(0.72f, 0.59f, 0.33f, 0.85f);
            divider.GetComponent<Image>().raycastTarget = false;
            LayoutElement layout = divider.GetComponent<LayoutElement>();
            layout.minWidth = 3f;
            layout.preferredWidth = 3f;
            layout.flexibleWidth = 0f;
        }

        // One vertical column of the settings panel. Returns the column's Transform.
        private Transform CreateSettingsColumn(Transform parent, string objectName)
        {
            // Every column gets flexibleWidth 1 and minWidth 0, so sibling columns share the spare
            // row width equally. For example, three columns each take a third of what remains
            // after the dividers.
            GameObject column = new GameObject(objectName, typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            column.transform.SetParent(parent, false);
            VerticalLayoutGroup layout = column.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 18f;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            // Forcing child width to expand makes headers and rows fill the column. Height is not
            // forced, so rows keep their preferred heights and stack from the top.
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            LayoutElement colLayout = column.GetComponent<LayoutElement>();
            colLayout.flexibleWidth = 1f;
            colLayout.minWidth = 0f;
            return column.transform;
        }

        // Section header for the settings panel: gold bold text over a gold line.
        private void CreateSettingsSectionHeader(Transform parent, string objectName, string text)
        {
            // The wrapper stacks the title above a 2-unit gold line, with 6 units of padding above
            // and 6 units of spacing between them.
            GameObject wrap = new GameObject(objectName, typeof(RectTransform), typeof(VerticalLayoutGroup));
            wrap.transform.SetParent(parent, false);
            VerticalLayoutGroup wrapLayout = wrap.GetComponent<VerticalLayoutGroup>();
            wrapLayout.spacing = 6f;
            wrapLayout.padding = new RectOffset(0, 0, 6, 0);
            wrapLayout.childAlignment = TextAnchor.UpperLeft;
            wrapLayout.childControlWidth = true;
            wrapLayout.childControlHeight = true;
            wrapLayout.childForceExpandWidth = true;
            wrapLayout.childForceExpandHeight = false;

            Color gold = new Color(0.72f, 0.59f, 0.33f, 1f);
            TextMeshProUGUI label = CreateLabel(wrap.transform, text, 48f, TextAlignmentOptions.Center, 36);
            // Auto-sizing lets a long title shrink from 36 down to 18 to fit the column width
            // instead of wrapping onto a second line.
            label.enableAutoSizing = true;
            label.fontSizeMin = 18f;
            label.fontSizeMax = 36f;
            label.fontStyle = FontStyles.Bold;
            // Overflow mode means text that still does not fit at 18 spills past its rectangle
            // rather than being cut off.
            label.overflowMode = TextOverflowModes.Overflow;
            label.color = gold;
            label.raycastTarget = false;

            GameObject line = new GameObject(objectName + "Line", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            line.transform.SetParent(wrap.transform, false);
            Image lineImage = line.GetComponent<Image>();
            // The line reuses the gold RGB values at 0.85 alpha, which matches the column
            // divider's colour.
            lineImage.color = new Color(gold.r, gold.g, gold.b, 0.85f);
            lineImage.raycastTarget = false;
            LayoutElement lineLayout = line.GetComponent<LayoutElement>();
            lineLayout.minHeight = 2f;
            lineLayout.preferredHeight = 2f;
            lineLayout.flexibleWidth = 1f;
        }

        /// <summary>
        /// Rewrites the description next to the fast-load button. GetComponentsInChildren(true)
        /// walks the button's parent depth-first and includes inactive objects. The loop skips
        /// every text inside the button, which is its own caption, and replaces only the first
        /// other text, then stops. This relies on the description label sitting under the same
        /// parent as the button.
        /// </summary>
        private void UpdateFastLoadLabel()
        {
            if (multiEntryFastLoadButton == null)
            {
                return;
            }
            Transform parent = multiEntryFastLoadButton.transform.parent;
            if (parent == null)
            {
                return;
            }
            TMP_Text[] texts = parent.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                TMP_Text text = texts[i];
                if (text.transform.IsChildOf(multiEntryFastLoadButton.transform))
                {
                    continue;
                }
                // The text changes with the pending value, not the stored one, so it shows the
                // effect of confirming right now.
                text.text = pendingFastLoadEnabled ? "Fast Loads: restore in place" : "Airport Loads: reload the whole level";
                break;
            }
        }

        /// <summary>
        /// Uses the same parent-search as UpdateFastLoadLabel to describe how the replacement level
        /// is chosen.
        /// </summary>
        private void UpdateAskReplacementLabel()
        {
            if (multiEntryAskReplacementButton == null)
            {
                return;
            }
            Transform parent = multiEntryAskReplacementButton.transform.parent;
            if (parent == null)
            {
                return;
            }
            TMP_Text[] texts = parent.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                TMP_Text text = texts[i];
                if (text.transform.IsChildOf(multiEntryAskReplacementButton.transform))
                {
                    continue;
                }
                text.text = pendingAskReplacement ? "Host Picks Replacement Level From a List" : "Replacement Level Picked Automatically";
                break;
            }
        }

        /// <summary>
        /// Uses the same parent-search as UpdateFastLoadLabel to describe how new, non-saved
        /// players are handled.
        /// </summary>
        private void UpdateNonSavedLabel()
        {
            if (multiEntryNonSavedButton == null)
            {
                return;
            }
            Transform parent = multiEntryNonSavedButton.transform.parent;
            if (parent == null)
            {
                return;
            }
            TMP_Text[] texts = parent.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                TMP_Text text = texts[i];
                if (text.transform.IsChildOf(multiEntryNonSavedButton.transform))
                {
                    continue;
                }
                text.text = pendingNonSavedTransport ? "New Non Saved Players Transport to Host" : "Peak handles non saved players";
                break;
            }
        }

        /// <summary>
        /// When the pending key is null or empty, the button shows the letter C. Only the caption
        /// falls back; pendingContinueKey itself stays empty. The style is always green whatever
        /// the key is.
        /// </summary>
        private void RefreshContinueKeyButton()
        {
            if (multiEntryContinueKeyButton == null)
            {
                return;
            }
            SetButtonText(multiEntryContinueKeyButton.gameObject, string.IsNullOrEmpty(pendingContinueKey) ? "C" : pendingContinueKey);
            ApplyButtonVisualStyle(multiEntryContinueKeyButton, ButtonVisualStyle.Greens);
        }

        /// <summary>
        /// Works like RefreshContinueKeyButton, but shows T when no timeout key is pending.
        /// </summary>
        private void RefreshTimeoutKeyButton()
        {
            if (multiEntryTimeoutKeyButton == null)
            {
                return;
            }
            SetButtonText(multiEntryTimeoutKeyButton.gameObject, string.IsNullOrEmpty(pendingTimeoutKey) ? "T" : pendingTimeoutKey);
            ApplyButtonVisualStyle(multiEntryTimeoutKeyButton, ButtonVisualStyle.Greens);
        }

        /// <summary>
        /// Works like RefreshContinueKeyButton, but shows G when no manual-save key is pending.
        /// </summary>
        private void RefreshManualKeyButton()
        {
            if (multiEntryManualKeyButton == null)
            {
                return;
            }
            SetButtonText(multiEntryManualKeyButton.gameObject, string.IsNullOrEmpty(pendingManualKey) ? "G" : pendingManualKey);
            ApplyButtonVisualStyle(multiEntryManualKeyButton, ButtonVisualStyle.Greens);
        }

        /// <summary>
        /// This is the shared look for boolean settings: the caption reads ON in red or OFF in
        /// grey.
        /// </summary>
        private void SetMultiEntryToggle(Button button, bool isOn)
        {
            if (button == null)
            {
                return;
            }
            SetButtonText(button.gameObject, isOn ? "ON" : "OFF");
            ApplyButtonVisualStyle(button, isOn ? ButtonVisualStyle.Reds : ButtonVisualStyle.Grays);
        }

        // Loads the saved settings (slot count, interval, toggles, keys, colours) into the pending
        // fields and shows the settings panel. Nothing is written anywhere until ConfirmMultiEntry.
        private void OpenMultiEntryPanel()
        {
            // Returns without doing anything when either reference is missing. After this check,
            // the input fields are used without null checks, so they must exist whenever the panel
            // does.
            if (plugin == null || multiEntryPanel == null)
            {
                return;
            }

            // Numbers are formatted with InvariantCulture to match the InvariantCulture parsing in
            // ConfirmMultiEntry, so a value survives being opened and confirmed without changing.
            multiEntrySlotsInput.text = plugin.UiGetMaxAutosaveSlots().ToString(CultureInfo.InvariantCulture);
            multiEntrySecondsInput.text = plugin.UiGetAutosaveInterval().ToString(CultureInfo.InvariantCulture);
            multiEntryFlareCountInput.text = plugin.UiGetTimeoutFlareCount().ToString(CultureInfo.InvariantCulture);
            pendingAutosaveEnabled = plugin.UiGetAutosaveEnabled();
            pendingLogsEnabled = plugin.UiGetLogsEnabled();
            pendingFastLoadEnabled = plugin.UiGetQuickLoadEnabled();
            pendingCorrectionEnabled = plugin.UiGetCorrectionEnabled();
            pendingPickupBlockEnabled = plugin.UiGetTimeoutPickupBlock();
            pendingFlareRingEnabled = plugin.UiGetTimeoutFlareRingEnabled();
            pendingFlareContinuous = plugin.UiGetTimeoutFlareContinuous();
            pendingFanfareEnabled = plugin.UiGetTimeoutFanfareEnabled();
            pendingTimeoutText = plugin.UiGetTimeoutTextEnabled();
            pendingTimeoutTimer = plugin.UiGetTimeoutTimerEnabled();
            multiEntryBannerSizeInput.text = plugin.UiGetTimeoutBannerSize().ToString(CultureInfo.InvariantCulture);
            pendingContinueKey = plugin.UiGetWaitingContinueKey();
            pendingManualKey = plugin.UiGetManualSaveKey();
            pendingTimeoutKey = plugin.UiGetTimeoutKey();
            pendingManualQuick = plugin.UiGetManualSaveQuick();
            pendingRunTimer = plugin.UiGetRunTimer();
            pendingNonSavedTransport = plugin.UiGetTransportNonSavedPlayers();
            pendingAskReplacement = plugin.UiGetAskReplacementLevel();
            pendingFlareSoundEnabled = plugin.UiGetTimeoutFlareSoundEnabled();
            pendingFlareColor = plugin.UiGetTimeoutFlareColor();
            pendingNoteColor = plugin.UiGetExpeditionNoteColor();
            pendingTimeoutTextColor = plugin.UiGetTimeoutTextColor();
            pendingRunTimerColor = plugin.UiGetRunTimerColor();
            multiEntryRunTimerSizeInput.text = plugin.UiGetRunTimerSize().ToString(CultureInfo.InvariantCulture);
            // Closes any colour popup left open by an earlier session, so the panel always opens
            // with no popup showing.
            if (multiEntryTimeoutTextColorList != null)
            {
                multiEntryTimeoutTextColorList.SetActive(false);
            }
            if (multiEntryRunTimerColorList != null)
            {
                multiEntryRunTimerColorList.SetActive(false);
            }
            if (multiEntryFlareColorList != null)
            {
                multiEntryFlareColorList.SetActive(false);
            }
            if (multiEntryNoteColorList != null)
            {
                multiEntryNoteColorList.SetActive(false);
            }
            // Refreshing happens only after every pending field is loaded, so the buttons and
            // labels show the stored values rather than leftovers from a cancelled edit.
            RefreshMultiEntryToggles();
            RefreshStatLabels();
            multiEntryPanel.SetActive(true);
            // Moving the panel to the last sibling makes it draw over the other children of its
            // parent.
            multiEntryPanel.transform.SetAsLastSibling();
        }

        // Validates + applies the pending settings fields to the plugin (called when the player
        // confirms the panel). Closes the panel.
        private void ConfirmMultiEntry()
        {
            if (plugin != null)
            {
                // Each numeric field is applied only if it parses as an integer. Blank or
                // non-numeric text, such as "" or "abc", leaves the stored value unchanged. Any
                // range limits are left to the plugin's setters.
                int slots;
                if (int.TryParse(multiEntrySlotsInput.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out slots))
                {
                    plugin.UiSetMaxAutosaveSlots(slots);
                }
                int seconds;
                if (int.TryParse(multiEntrySecondsInput.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
                {
                    plugin.UiSetAutosaveInterval(seconds);
                }
                int flareCount;
                if (int.TryParse(multiEntryFlareCountInput.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out flareCount))
                {
                    plugin.UiSetTimeoutFlareCount(flareCount);
                }
                // These three setters take 1 or 0 rather than a bool, so the pending flags are
                // converted here.
                plugin.UiSetAutosaveEnabled(pendingAutosaveEnabled ? 1 : 0);
                plugin.UiSetLogsEnabled(pendingLogsEnabled ? 1 : 0);
                plugin.UiSetQuickLoadEnabled(pendingFastLoadEnabled ? 1 : 0);
                plugin.UiSetCorrectionEnabled(pendingCorrectionEnabled);
                plugin.UiSetTimeoutPickupBlock(pendingPickupBlockEnabled);
                plugin.UiSetTimeoutFlareRingEnabled(pendingFlareRingEnabled);
                plugin.UiSetTimeoutFlareContinuous(pendingFlareContinuous);
                plugin.UiSetTimeoutFanfareEnabled(pendingFanfareEnabled);
                plugin.UiSetTimeoutTextEnabled(pendingTimeoutText);
                plugin.UiSetTimeoutTextColor(pendingTimeoutTextColor);
                plugin.UiSetTimeoutTimerEnabled(pendingTimeoutTimer);
                int bannerSize;
                if (int.TryParse(multiEntryBannerSizeInput.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out bannerSize))
                {
                    plugin.UiSetTimeoutBannerSize(bannerSize);
                }
                // The banner is refreshed only after its text, colour, timer and size setters have
                // run, so it redraws with all the new values at once.
                plugin.UiRefreshTimeoutBanner();
                plugin.UiSetWaitingContinueKey(pendingContinueKey);
                plugin.UiSetManualSaveKey(pendingManualKey);
                plugin.UiSetTimeoutKey(pendingTimeoutKey);
                plugin.UiSetManualSaveQuick(pendingManualQuick);
                plugin.UiSetRunTimer(pendingRunTimer);
                plugin.UiSetRunTimerColor(pendingRunTimerColor);
                int runTimerSize;
                if (int.TryParse(multiEntryRunTimerSizeInput.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out runTimerSize))
                {
                    plugin.UiSetRunTimerSize(runTimerSize);
                }
                plugin.UiSetTransportNonSavedPlayers(pendingNonSavedTransport);
                plugin.UiSetAskReplacementLevel(pendingAskReplacement);
                plugin.UiSetTimeoutFlareSoundEnabled(pendingFlareSoundEnabled);
                plugin.UiSetTimeoutFlareColor(pendingFlareColor);
                plugin.UiSetExpeditionNoteColor(pendingNoteColor);
                // The save rows are rebuilt with the selected entry's full path, so the selection
                // can be kept. When nothing is selected, the null-conditional passes null.
                RebuildSaveRows(GetSelectedEntry()?.fullPath);
            }

            // Closing and refreshing the labels happen even when plugin is null, so the panel
            // never stays open after a confirm.
            HideMultiEntryPanel();
            UpdateAutosaveSlotsLabel();
            UpdatePauseToggleButton();
        }

        // Closes the settings panel without applying.
        private void HideMultiEntryPanel()
        {
            // Any key capture still in progress is cancelled so it does not outlive the panel.
            // Pending edits are not cleared here; OpenMultiEntryPanel reloads them from the plugin
            // next time.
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
            if (multiEntryTimeoutTextColorList != null)
            {
                multiEntryTimeoutTextColorList.SetActive(false);
            }
            if (multiEntryRunTimerColorList != null)
            {
                multiEntryRunTimerColorList.SetActive(false);
            }
            if (multiEntryPanel != null)
            {
                multiEntryPanel.SetActive(false);
            }
        }

        // Looks up the click-sound and hover "on click" methods on the template button, caching the
        // components so PlayButtonFeedback can reuse them.
        private void CacheTemplateFeedbackComponents()
        {
            // The cache is cleared first, so a missing template button or missing components leave
            // nulls rather than references to an earlier template.
            templateClickSfxComponent = null;
            templateClickSfxPlayMethod = null;
            templateHoverFeedbackComponent = null;
            templateHoverOnClickMethod = null;
            if (templateButton == null)
            {
                return;
            }

            // The search includes inactive children. Components are matched only by simple type
            // name using ordinal comparison, and only a parameterless Play or OnClick, public or
            // not, is accepted.
            MonoBehaviour[] behaviours = templateButton.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null)
                {
                    continue;
                }

                Type behaviourType = behaviour.GetType();
                // The null check means the first matching component of each kind is kept. A
                // component whose method lookup fails is passed over, and a later match can still
                // fill that slot.
                if (templateClickSfxComponent == null
                    && string.Equals(behaviourType.Name, "SFX_PlayOneShot", StringComparison.Ordinal))
                {
                    MethodInfo playMethod = behaviourType.GetMethod("Play", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (playMethod != null)
                    {
                        templateClickSfxComponent = behaviour;
                        templateClickSfxPlayMethod = playMethod;
                    }
                }

                if (templateHoverFeedbackComponent == null
                    && string.Equals(behaviourType.Name, "ButtonHoverFeedback", StringComparison.Ordinal))
                {
                    MethodInfo onClickMethod = behaviourType.GetMethod("OnClick", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (onClickMethod != null)
                    {
                        templateHoverFeedbackComponent = behaviour;
                        templateHoverOnClickMethod = onClickMethod;
                    }
                }
            }
        }

        // Plays the click sound/hover feedback on the button's own components when present,
        // otherwise via the cached template hooks, then plays the press animation.
        private void PlayButtonFeedback(RectTransform rectTransform)
        {
            // The template hooks act as a fallback. They run when there is no RectTransform, or
            // when none of the button's own components fired, so a built button without the game's
            // components still clicks audibly.
            if (rectTransform == null || !TriggerObjectClickHooks(rectTransform.gameObject))
            {
                TriggerTemplateClickHooks();
            }

            // With a null RectTransform, the sound fallback above still runs, but there is nothing
            // to animate.
            if (rectTransform == null)
            {
                return;
            }

            // activePressAnimations maps each button to its running press coroutine. Stopping the
            // old one before starting a new one means that rapid repeated clicks never leave two
            // coroutines animating the same button. The scale is put back first, so the new
            // press does not start from the half-pressed size.
            Coroutine existing;
            if (activePressAnimations.TryGetValue(rectTransform, out existing) && existing != null)
            {
                StopCoroutine(existing);
                rectTransform.localScale = Vector3.one;
                activePressAnimations.Remove(rectTransform);
            }

            Coroutine routine = StartCoroutine(AnimateButtonPress(rectTransform));
            activePressAnimations[rectTransform] = routine;
        }

        // Invokes any ButtonHoverFeedback / SFX_PlayOneShot components found on the button object
        // itself. Returns true if at least one hook fired.
        private bool TriggerObjectClickHooks(GameObject gameObject)
        {
            if (gameObject == null)
            {
                return false;
            }

            bool invoked = false;
            // Unlike the template cache, every matching component here is invoked, not just the
            // first, and the method is looked up again on each click.
            MonoBehaviour[] behaviours = gameObject.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null)
                {
                    continue;
                }

                Type behaviourType = behaviour.GetType();
                if (string.Equals(behaviourType.Name, "ButtonHoverFeedback", StringComparison.Ordinal))
                {
                    MethodInfo onClickMethod = behaviourType.GetMethod("OnClick", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (TryInvokeClickMethod(behaviour, onClickMethod))
                    {
                        invoked = true;
                    }
                    // The continue ensures a component is treated as only one kind of hook, so it
                    // is never checked against both names.
                    continue;
                }

                if (string.Equals(behaviourType.Name, "SFX_PlayOneShot", StringComparison.Ordinal))
                {
                    MethodInfo playMethod = behaviourType.GetMethod("Play", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (TryInvokeClickMethod(behaviour, playMethod))
                    {
                        invoked = true;
                    }
                }
            }

            return invoked;
        }

        private bool TriggerTemplateClickHooks()
        {
            // Both cached hooks are tried independently, and the result is true if either one ran.
            bool invoked = false;
            if (TryInvokeClickMethod(templateHoverFeedbackComponent, templateHoverOnClickMethod))
            {
                invoked = true;
            }

            if (TryInvokeClickMethod(templateClickSfxComponent, templateClickSfxPlayMethod))
            {
                invoked = true;
            }

            return invoked;
        }

        /// <summary>
        /// Returns false for a null component or method. Any exception thrown during the call,
        /// including the wrapped exception from the invoked method, is caught and also reported as
        /// false, so a failing feedback hook does not stop the rest of the click handling.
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
    }
}
