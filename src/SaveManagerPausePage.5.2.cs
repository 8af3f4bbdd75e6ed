/*
 * Builds, once, the pause-page settings overlay. It has a full-screen dark backdrop, a centred
 * panel with two columns, a flare-colour popup, and a CANCEL / CONFIRM row. The left column holds
 * the autosave, load and misc settings; the right column holds the timeout settings and the stats.
 * Every button handler only changes a pending* field and redraws the buttons. CONFIRM hands off to
 * ConfirmMultiEntry and CANCEL to HideMultiEntryPanel. The buttons, inputs, popups and stat labels
 * are all kept in fields so other methods can reach them, and rootContainer must already exist
 * because the overlay is parented to it.
 */
using System;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using Zorro.UI;
using System.Runtime.InteropServices;
using System;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        /// <summary>
        /// Builds the overlay and leaves it inactive. If this runs a second time, it creates a
        /// second set of objects and overwrites the stored references, so it is meant to be called
        /// once per page.
        /// </summary>
        private void BuildMultiEntryPanel()
        {
        // Anchors 0..1 with zero offsets stretch the backdrop over the whole parent. ignoreLayout
        // keeps any parent layout group from placing it. The raycast-target image at alpha 0.85
        // catches clicks so they cannot reach the pause page underneath.
        multiEntryPanel = new GameObject("SaveMultiEntryOverlay", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        RectTransform multiEntryRect = multiEntryPanel.GetComponent<RectTransform>();
        multiEntryRect.SetParent(rootContainer, false);
        multiEntryRect.anchorMin = Vector2.zero;
        multiEntryRect.anchorMax = Vector2.one;
        multiEntryRect.offsetMin = Vector2.zero;
        multiEntryRect.offsetMax = Vector2.zero;
        multiEntryPanel.GetComponent<LayoutElement>().ignoreLayout = true;
        Image scrim = multiEntryPanel.GetComponent<Image>();
        scrim.color = new Color(0f, 0f, 0f, 0.85f);
        scrim.raycastTarget = true;

        // The panel is anchored and pivoted at the centre, so it stays centred as the
        // ContentSizeFitter below resizes it. The 640 height is only a starting value; the fitter
        // replaces it with the preferred height of the content.
        RectTransform inner = new GameObject("SaveMultiEntryPanel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup)).GetComponent<RectTransform>();
        inner.SetParent(multiEntryRect, false);
        inner.anchorMin = new Vector2(0.5f, 0.5f);
        inner.anchorMax = new Vector2(0.5f, 0.5f);
        inner.pivot = new Vector2(0.5f, 0.5f);
        inner.sizeDelta = new Vector2(SettingsPanelWidth, 640f);
        Image panelImage = inner.GetComponent<Image>();
        panelImage.color = new Color(0.49f, 0.44f, 0.33f, 1f);
        // A sliced sprite keeps the 24-pixel corner rounding the same size however tall the panel
        // grows.
        panelImage.sprite = GetRoundedRectSprite(24);
        panelImage.type = Image.Type.Sliced;
        panelImage.fillCenter = true;

        // The border covers the same rect as the panel. ignoreLayout stops the VerticalLayoutGroup
        // from treating it as a row. SetAsFirstSibling draws it before the rows, so the rows
        // render on top. raycastTarget false keeps it from swallowing clicks meant for them.
        GameObject edgeBorder = new GameObject("SettingsPanelBorder", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        RectTransform edgeBorderRect = edgeBorder.GetComponent<RectTransform>();
        edgeBorderRect.SetParent(inner, false);
        edgeBorder.GetComponent<LayoutElement>().ignoreLayout = true;
        edgeBorderRect.anchorMin = Vector2.zero;
        edgeBorderRect.anchorMax = Vector2.one;
        edgeBorderRect.offsetMin = Vector2.zero;
        edgeBorderRect.offsetMax = Vector2.zero;
        Image edgeBorderImage = edgeBorder.GetComponent<Image>();
        edgeBorderImage.sprite = GetRoundedBorderSprite(24, 3);
        edgeBorderImage.type = Image.Type.Sliced;
        edgeBorderImage.fillCenter = true;
        edgeBorderImage.color = SettingsPanelBorderColor;
        edgeBorderImage.raycastTarget = false;
        edgeBorder.transform.SetAsFirstSibling();

        // Rows are stretched to the panel width minus 44 pixels of padding on each side, but keep
        // their own preferred heights, with 18 pixels between them.
        VerticalLayoutGroup layout = inner.GetComponent<VerticalLayoutGroup>();
        layout.spacing = 18f;
        layout.padding = new RectOffset(44, 44, 24, 24);
        layout.childControlHeight = true;
        layout.childControlWidth = true;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;
        // Only the vertical size is fitted. The width stays at SettingsPanelWidth while the height
        // follows the content.
        ContentSizeFitter panelFitter = inner.gameObject.AddComponent<ContentSizeFitter>();
        panelFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        panelFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // A single colour is shared by every toggle row, input row and stat label in both columns.
        Color lineColor = new Color(0.44f, 0.67f, 0.4f, 1f);

        // With childForceExpandWidth off, each column takes its own preferred width instead of an
        // equal share, and the 3-pixel divider stays fixed.
        GameObject columns = new GameObject("SettingsColumns", typeof(RectTransform), typeof(HorizontalLayoutGroup));
        columns.transform.SetParent(inner, false);
        HorizontalLayoutGroup columnsLayout = columns.GetComponent<HorizontalLayoutGroup>();
        columnsLayout.spacing = 28f;
        columnsLayout.childAlignment = TextAnchor.UpperLeft;
        columnsLayout.childControlWidth = true;
        columnsLayout.childControlHeight = true;
        columnsLayout.childForceExpandWidth = false;
        columnsLayout.childForceExpandHeight = true;

        // The left column, the divider and the right column are created in this order because
        // SetParent appends, so the sibling order is left, divider, right.
        Transform leftColumn = CreateSettingsColumn(columns.transform, "SettingsLeftColumn");
        GameObject columnDivider = new GameObject("SettingsColumnDivider", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        columnDivider.transform.SetParent(columns.transform, false);
        Image columnDividerImage = columnDivider.GetComponent<Image>();
        columnDividerImage.color = new Color(0.72f, 0.59f, 0.33f, 0.85f);
        columnDividerImage.raycastTarget = false;
        LayoutElement columnDividerLayout = columnDivider.GetComponent<LayoutElement>();
        columnDividerLayout.minWidth = 3f;
        columnDividerLayout.preferredWidth = 3f;
        columnDividerLayout.flexibleWidth = 0f;
        Transform rightColumn = CreateSettingsColumn(columns.transform, "SettingsRightColumn");

        // Left tab: autosave settings.
        TextMeshProUGUI autosaveHeader = CreateMultiEntryLabel(leftColumn, "AUTOSAVE SETTINGS", new Color(0.72f, 0.59f, 0.33f, 1f), 36f, 48f);
        // The helper's sizing is overridden so the header is a fixed bold 36 and overflows rather
        // than being truncated or shrunk.
        autosaveHeader.enableAutoSizing = false;
        autosaveHeader.fontSize = 36f;
        autosaveHeader.fontStyle = FontStyles.Bold;
        autosaveHeader.overflowMode = TextOverflowModes.Overflow;
        Color autosaveColumnHeaderColor = new Color(0.72f, 0.59f, 0.33f, 1f);
        // The header label was first added to leftColumn and is moved into this block below. The
        // block therefore takes the label's place as the column's first entry, with the label
        // first inside it and the underline second.
        GameObject autosaveColumnHeader = new GameObject("SettingsTitleHeader", typeof(RectTransform), typeof(VerticalLayoutGroup));
        autosaveColumnHeader.transform.SetParent(leftColumn, false);
        VerticalLayoutGroup autosaveColumnHeaderLayout = autosaveColumnHeader.GetComponent<VerticalLayoutGroup>();
        autosaveColumnHeaderLayout.spacing = 4f;
        autosaveColumnHeaderLayout.childAlignment = TextAnchor.UpperLeft;
        autosaveColumnHeaderLayout.childControlWidth = true;
        autosaveColumnHeaderLayout.childControlHeight = true;
        autosaveColumnHeaderLayout.childForceExpandWidth = true;
        autosaveColumnHeaderLayout.childForceExpandHeight = false;
        autosaveHeader.transform.SetParent(autosaveColumnHeader.transform, false);
        RectTransform autosaveColumnHeaderLine = new GameObject("SettingsTitleLine", typeof(RectTransform), typeof(Image), typeof(LayoutElement)).GetComponent<RectTransform>();
        autosaveColumnHeaderLine.SetParent(autosaveColumnHeader.transform, false);
        Image autosaveColumnHeaderLineImage = autosaveColumnHeaderLine.GetComponent<Image>();
        // The underline reuses the header colour at 0.85 alpha.
        autosaveColumnHeaderLineImage.color = new Color(autosaveColumnHeaderColor.r, autosaveColumnHeaderColor.g, autosaveColumnHeaderColor.b, 0.85f);
        autosaveColumnHeaderLineImage.raycastTarget = false;
        LayoutElement autosaveColumnHeaderLineLayout = autosaveColumnHeaderLine.GetComponent<LayoutElement>();
        autosaveColumnHeaderLineLayout.minHeight = 2f;
        autosaveColumnHeaderLineLayout.preferredHeight = 2f;
        autosaveColumnHeaderLineLayout.flexibleWidth = 1f;
        // A click only flips the pending flag and redraws every toggle; nothing takes effect until
        // CONFIRM runs ConfirmMultiEntry.
        multiEntryAutosaveButton = CreateMultiEntryToggleRow(leftColumn, "Enable Autosaves", lineColor, delegate
        {
            pendingAutosaveEnabled = !pendingAutosaveEnabled;
            RefreshMultiEntryToggles();
        });
        // The allowed range is passed as text to ConfigureNumberInput and also appears in the row
        // label.
        multiEntrySlotsInput = CreateMultiEntryInputRow(leftColumn, "Autosaves (1 - 100: default 10)", lineColor, ToggleButtonHeight);
        ConfigureNumberInput(multiEntrySlotsInput, "1 - 100");
        // This label wraps onto two lines, so the row is given 48 pixels instead of
        // ToggleButtonHeight.
        multiEntrySecondsInput = CreateMultiEntryInputRow(leftColumn, "Seconds between Autosaves\n(100 - 1000: default 300)", lineColor, 48f);
        ConfigureNumberInput(multiEntrySecondsInput, "100 - 1000");

        CreateSettingsSectionHeader(leftColumn, "LoadSettingsHeader", "Load Settings");
        multiEntryFastLoadButton = CreateMultiEntryToggleRow(leftColumn, "Enable Fast Loads", lineColor, delegate
        {
            pendingFastLoadEnabled = !pendingFastLoadEnabled;
            RefreshMultiEntryToggles();
        });
        multiEntryAskReplacementButton = CreateMultiEntryToggleRow(leftColumn, "Replacement Level Picked Automatically", lineColor, delegate
        {
            pendingAskReplacement = !pendingAskReplacement;
            RefreshMultiEntryToggles();
        });
        multiEntryNonSavedButton = CreateMultiEntryToggleRow(leftColumn, "New Non Saved Players Transport to Host", lineColor, delegate
        {
            pendingNonSavedTransport = !pendingNonSavedTransport;
            RefreshMultiEntryToggles();
        });
        multiEntryCorrectionButton = CreateMultiEntryToggleRow(leftColumn, "Ground Item Correction", lineColor, delegate
        {
            pendingCorrectionEnabled = !pendingCorrectionEnabled;
            RefreshMultiEntryToggles();
        });
        multiEntryContinueKeyButton = CreateMultiEntryToggleRow(leftColumn, "Waiting For Players: Continue Key", lineColor, delegate
        {
            // Click to switch into "press any key" capture mode; the button
            // shows that prompt until a key is pressed.
            if (plugin == null || multiEntryContinueKeyButton == null)
            {
                return;
            }
            // The button shows the prompt until UiBeginKeyCapture calls back with a key name. A
            // null or empty name keeps the previous pendingContinueKey, but
            // RefreshContinueKeyButton still runs, so the prompt is replaced by the current key
            // either way.
            SetButtonText(multiEntryContinueKeyButton.gameObject, "Press a key...");
            plugin.UiBeginKeyCapture(delegate (string keyName)
            {
                if (!string.IsNullOrEmpty(keyName))
                {
                    pendingContinueKey = keyName;
                }
                RefreshContinueKeyButton();
            });
        });
        // The row helper may return a button without a LayoutElement, hence the null check before
        // the width is set to 150.
        LayoutElement continueKeyLayout = multiEntryContinueKeyButton.GetComponent<LayoutElement>();
        if (continueKeyLayout != null)
        {
            continueKeyLayout.minWidth = 150f;
            continueKeyLayout.preferredWidth = 150f;
        }
        // multiEntryNoteColorList is only assigned further down. This works because the handler
        // reads the field at click time, not when the handler is created; the null check covers
        // any click before that assignment.
        multiEntryNoteColorButton = CreateMultiEntryToggleRow(leftColumn, "Crayon Color", lineColor, delegate
        {
            if (multiEntryNoteColorList != null)
            {
                multiEntryNoteColorList.SetActive(true);
                multiEntryNoteColorList.transform.SetAsLastSibling();
            }
        });
        LayoutElement noteColorLayout = multiEntryNoteColorButton.GetComponent<LayoutElement>();
        if (noteColorLayout != null)
        {
            // Shrink the Crayon Color button so there's room for the color
            // preview to sit beside it in the same row.
            noteColorLayout.minWidth = 90f;
            noteColorLayout.preferredWidth = 90f;
        }
        // The preview goes into the button's row and is moved to the index just after the button.
        // For example, with the button at index 1, the preview becomes index 2 and any later
        // siblings shift right.
        multiEntryNoteColorPreview = CreateCrayonPreview(multiEntryNoteColorButton.transform.parent);
        multiEntryNoteColorPreview.transform.SetSiblingIndex(multiEntryNoteColorButton.transform.GetSiblingIndex() + 1);
        // The crayon popup is parented to the overlay rect rather than the inner panel, so it can
        // cover the whole screen. Picking a colour only sets pendingNoteColor and refreshes the
        // button.
        multiEntryNoteColorList = BuildColorPopup(multiEntryPanel.GetComponent<RectTransform>(), "NoteColor", "Select Crayon Color", NoteColorNames, delegate (string picked)
        {
            pendingNoteColor = picked;
            RefreshNoteColorButton();
        });

        // The Misc section holds a single toggle, for logging.
        CreateSettingsSectionHeader(leftColumn, "MiscSettingsHeader", "Misc Settings");
        multiEntryLogsButton = CreateMultiEntryToggleRow(leftColumn, "Enable Logging", lineColor, delegate
        {
            pendingLogsEnabled = !pendingLogsEnabled;
            RefreshMultiEntryToggles();
        });

        // Right tab: timeout settings.
        GameObject timeoutSettingsHeaderBlockObject = new GameObject("TimeoutSettingsHeader", typeof(RectTransform), typeof(VerticalLayoutGroup));
        // This builds the same header-plus-underline block as the left column, but the block is
        // created first and the label goes straight into it, so no reparenting is needed.
        timeoutSettingsHeaderBlockObject.transform.SetParent(rightColumn, false);
        VerticalLayoutGroup timeoutSettingsHeaderLayout = timeoutSettingsHeaderBlockObject.GetComponent<VerticalLayoutGroup>();
        timeoutSettingsHeaderLayout.spacing = 6f;
        timeoutSettingsHeaderLayout.padding = new RectOffset(0, 0, 0, 0);
        timeoutSettingsHeaderLayout.childAlignment = TextAnchor.UpperLeft;
        timeoutSettingsHeaderLayout.childControlWidth = true;
        timeoutSettingsHeaderLayout.childControlHeight = true;
        timeoutSettingsHeaderLayout.childForceExpandWidth = true;
        timeoutSettingsHeaderLayout.childForceExpandHeight = false;
        Color timeoutSettingsHeaderColor = new Color(0.72f, 0.59f, 0.33f, 1f);
        // The helper's sizing is again overridden to a fixed bold 36. The colour is set explicitly
        // here, and raycastTarget is off so the header never takes clicks.
        TextMeshProUGUI timeoutSettingsHeaderLabel = CreateLabel(timeoutSettingsHeaderBlockObject.transform, "Timeout Settings", 48f, TextAlignmentOptions.Center, 36);
        timeoutSettingsHeaderLabel.enableAutoSizing = false;
        timeoutSettingsHeaderLabel.fontSize = 36f;
        timeoutSettingsHeaderLabel.fontStyle = FontStyles.Bold;
        timeoutSettingsHeaderLabel.overflowMode = TextOverflowModes.Overflow;
        timeoutSettingsHeaderLabel.color = timeoutSettingsHeaderColor;
        timeoutSettingsHeaderLabel.raycastTarget = false;
        GameObject timeoutSettingsHeaderLineObject = new GameObject("TimeoutSettingsLine", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        timeoutSettingsHeaderLineObject.transform.SetParent(timeoutSettingsHeaderBlockObject.transform, false);
        Image timeoutSettingsHeaderLineImage = timeoutSettingsHeaderLineObject.GetComponent<Image>();
        timeoutSettingsHeaderLineImage.color = new Color(timeoutSettingsHeaderColor.r, timeoutSettingsHeaderColor.g, timeoutSettingsHeaderColor.b, 0.85f);
        timeoutSettingsHeaderLineImage.raycastTarget = false;
        LayoutElement timeoutSettingsHeaderLineLayout = timeoutSettingsHeaderLineObject.GetComponent<LayoutElement>();
        timeoutSettingsHeaderLineLayout.minHeight = 2f;
        timeoutSettingsHeaderLineLayout.preferredHeight = 2f;
        timeoutSettingsHeaderLineLayout.flexibleWidth = 1f;
        // The timeout toggles follow the same flip-then-redraw pattern as the left column.
        multiEntryPickupBlockButton = CreateMultiEntryToggleRow(rightColumn, "Block Item Pickups In Timeout", lineColor, delegate
        {
            pendingPickupBlockEnabled = !pendingPickupBlockEnabled;
            RefreshMultiEntryToggles();
        });
        multiEntryFlareRingButton = CreateMultiEntryToggleRow(rightColumn, "Timeout Flares", lineColor, delegate
        {
            pendingFlareRingEnabled = !pendingFlareRingEnabled;
            RefreshMultiEntryToggles();
        });
        // Sub-options that sit in the same row as "Timeout Flares": a sound
        // toggle and a colour button.
        Transform timeoutFlaresRow = multiEntryFlareRingButton.transform.parent;
        // Both sub-buttons are appended to the row that holds the Timeout Flares toggle, 90 pixels
        // wide each, so the row reads toggle, Sound, colour.
        multiEntryFlareSoundButton = CreatePlainRoundedButton(timeoutFlaresRow, "Sound", delegate
        {
            pendingFlareSoundEnabled = !pendingFlareSoundEnabled;
            RefreshMultiEntryToggles();
        }, 90f, ToggleButtonHeight, ButtonVisualStyle.Reds);
        // The button's text starts as "Red". Choosing a colour in the grid below calls
        // RefreshFlareColorButton.
        multiEntryFlareColorButton = CreatePlainRoundedButton(timeoutFlaresRow, "Red", delegate
        {
            // Inline colour picker: open the popup as a full-panel modal over the
            // pause screen, rather than pushing rows down inside the settings panel.
            if (multiEntryFlareColorList != null)
            {
                multiEntryFlareColorList.SetActive(true);
                multiEntryFlareColorList.transform.SetAsLastSibling();
            }
        }, 90f, ToggleButtonHeight, ButtonVisualStyle.Reds);
        // The flare popup is built here by hand instead of through BuildColorPopup. It stretches
        // over the whole overlay, and its translucent backdrop is a Button that closes the popup
        // when clicked.
        multiEntryFlareColorList = new GameObject("FlareColorPopup", typeof(RectTransform), typeof(Image), typeof(Button));
        RectTransform flareColorListRect = multiEntryFlareColorList.GetComponent<RectTransform>();
        flareColorListRect.SetParent(multiEntryRect, false);
        flareColorListRect.anchorMin = Vector2.zero;
        flareColorListRect.anchorMax = Vector2.one;
        flareColorListRect.offsetMin = Vector2.zero;
        flareColorListRect.offsetMax = Vector2.zero;
        Image flareColorListImage = multiEntryFlareColorList.GetComponent<Image>();
        flareColorListImage.color = new Color(0f, 0f, 0f, 0.45f);
        flareColorListImage.raycastTarget = true;
        Button flareColorListScrim = multiEntryFlareColorList.GetComponent<Button>();
        // With no transition, the backdrop does not tint on hover or press. With navigation off,
        // keyboard or controller navigation cannot select it.
        flareColorListScrim.transition = Selectable.Transition.None;
        Navigation flareColorListNav = flareColorListScrim.navigation;
        flareColorListNav.mode = Navigation.Mode.None;
        flareColorListScrim.navigation = flareColorListNav;
        // A local copy of the popup object is captured by the backdrop and colour-button handlers.
        GameObject flareColorListObject = multiEntryFlareColorList;
        flareColorListScrim.onClick.AddListener(delegate
        {
            flareColorListObject.SetActive(false);
        });
        // The outer image, with 3 pixels of padding around the inner window, shows as a 3-pixel
        // coloured outline. Its raycastTarget stops clicks on the menu from reaching the backdrop
        // Button and closing the popup.
        RectTransform flareColorMenu = new GameObject("FlareColorBorder", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup)).GetComponent<RectTransform>();
        flareColorMenu.SetParent(flareColorListRect, false);
        flareColorMenu.anchorMin = new Vector2(0.5f, 0.5f);
        flareColorMenu.anchorMax = new Vector2(0.5f, 0.5f);
        flareColorMenu.pivot = new Vector2(0.5f, 0.5f);
        Image flareColorMenuImage = flareColorMenu.GetComponent<Image>();
        flareColorMenuImage.color = new Color(0.3f, 0.8f, 0.58f, 1f);
        flareColorMenuImage.sprite = GetRoundedRectSprite(23);
        flareColorMenuImage.type = Image.Type.Sliced;
        flareColorMenuImage.fillCenter = true;
        flareColorMenuImage.raycastTarget = true;
        VerticalLayoutGroup flareColorMenuLayout = flareColorMenu.GetComponent<VerticalLayoutGroup>();
        flareColorMenuLayout.padding = new RectOffset(3, 3, 3, 3);
        flareColorMenuLayout.childControlHeight = true;
        flareColorMenuLayout.childControlWidth = true;
        flareColorMenuLayout.childForceExpandHeight = false;
        flareColorMenuLayout.childForceExpandWidth = false;
        // Both directions fit to preferred size, so the menu shrinks to wrap the window. The
        // window in turn wraps its title and grid.
        ContentSizeFitter flareColorMenuFitter = flareColorMenu.gameObject.AddComponent<ContentSizeFitter>();
        flareColorMenuFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        flareColorMenuFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        RectTransform flareColorWindow = new GameObject("FlareColorWindow", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup)).GetComponent<RectTransform>();
        flareColorWindow.SetParent(flareColorMenu, false);
        Image flareColorWindowImage = flareColorWindow.GetComponent<Image>();
        flareColorWindowImage.color = new Color(0.04f, 0.3f, 0.22f, 1f);
        flareColorWindowImage.sprite = GetRoundedRectSprite(20);
        flareColorWindowImage.type = Image.Type.Sliced;
        flareColorWindowImage.fillCenter = true;
        flareColorWindowImage.raycastTarget = true;
        VerticalLayoutGroup flareColorWindowLayout = flareColorWindow.GetComponent<VerticalLayoutGroup>();
        flareColorWindowLayout.spacing = 14f;
        flareColorWindowLayout.padding = new RectOffset(32, 32, 20, 20);
        flareColorWindowLayout.childAlignment = TextAnchor.UpperCenter;
        flareColorWindowLayout.childControlHeight = true;
        flareColorWindowLayout.childControlWidth = true;
        flareColorWindowLayout.childForceExpandHeight = false;
        flareColorWindowLayout.childForceExpandWidth = false;
        CreateMultiEntryLabel(flareColorWindow, "Select Flare Color", new Color(0.78f, 0.96f, 0.87f), 28f, 40f);
        // The grid is fixed at 5 columns with cells of PopupColorButtonWidth by
        // ToggleButtonHeight. For example, 12 names would fill rows of 5, 5 and 2.
        GameObject flareColorGrid = new GameObject("FlareColorGrid", typeof(RectTransform), typeof(GridLayoutGroup));
        flareColorGrid.transform.SetParent(flareColorWindow, false);
        GridLayoutGroup flareColorGridLayout = flareColorGrid.GetComponent<GridLayoutGroup>();
        flareColorGridLayout.cellSize = new Vector2(PopupColorButtonWidth, ToggleButtonHeight);
        flareColorGridLayout.spacing = new Vector2(10f, 10f);
        flareColorGridLayout.startCorner = GridLayoutGroup.Corner.UpperLeft;
        flareColorGridLayout.childAlignment = TextAnchor.UpperLeft;
        flareColorGridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        flareColorGridLayout.constraintCount = 5;
        // colorName is a fresh local on each pass, so each handler captures its own name and not
        // the last one. A pick sets the pending colour, refreshes the button and closes the popup.
        for (int i = 0; i < FlareColorNames.Length; i++)
        {
            string colorName = FlareColorNames[i];
            CreatePlainRoundedButton(flareColorGrid.transform, colorName, delegate
            {
                pendingFlareColor = colorName;
                RefreshFlareColorButton();
                flareColorListObject.SetActive(false);
            }, PopupColorButtonWidth, ToggleButtonHeight, FlareColorStyle(colorName));
        }
        // The popup is hidden only after its contents exist; the colour button's handler shows it
        // again.
        multiEntryFlareColorList.SetActive(false);
        multiEntryFlareCountInput = CreateMultiEntryInputRow(rightColumn, "Timeout Flare Count (4 - 40: default 12)", lineColor, ToggleButtonHeight);
        ConfigureNumberInput(multiEntryFlareCountInput, "4 - 40");
        // This caps the field at two typed characters; the range itself is only passed as text
        // above.
        multiEntryFlareCountInput.characterLimit = 2;
        multiEntryFanfareButton = CreateMultiEntryToggleRow(rightColumn, "Timeout Fanfare", lineColor, delegate
        {
            pendingFanfareEnabled = !pendingFanfareEnabled;
            RefreshMultiEntryToggles();
        });
        multiEntryTimeoutTextButton = CreateMultiEntryToggleRow(rightColumn, "Timeout Text", lineColor, delegate
        {
            pendingTimeoutText = !pendingTimeoutText;
            RefreshMultiEntryToggles();
        });
        multiEntryTimeoutTimerButton = CreateMultiEntryToggleRow(rightColumn, "Timeout Timer", lineColor, delegate
        {
            pendingTimeoutTimer = !pendingTimeoutTimer;
            RefreshMultiEntryToggles();
        });
        multiEntryBannerSizeInput = CreateMultiEntryInputRow(rightColumn, "Timeout Banner Size (50 - 200%: default 100)", lineColor, ToggleButtonHeight);
        ConfigureNumberInput(multiEntryBannerSizeInput, "50 - 200");
        // Three characters allow the largest value in the stated range, 200.
        multiEntryBannerSizeInput.characterLimit = 3;

        // Stats, rendered in two columns.
        CreateSettingsSectionHeader(rightColumn, "StatsHeader", "Stats");
        // The stats sit in two sub-columns spaced 2 pixels apart. Each label is created empty here
        // and kept in a field for its text to be set elsewhere.
        GameObject statsColumns = new GameObject("StatsColumns", typeof(RectTransform), typeof(HorizontalLayoutGroup));
        statsColumns.transform.SetParent(rightColumn, false);
        HorizontalLayoutGroup statsColumnsLayout = statsColumns.GetComponent<HorizontalLayoutGroup>();
        statsColumnsLayout.spacing = 16f;
        statsColumnsLayout.childAlignment = TextAnchor.UpperLeft;
        statsColumnsLayout.childControlWidth = true;
        statsColumnsLayout.childControlHeight = true;
        statsColumnsLayout.childForceExpandWidth = true;
        statsColumnsLayout.childForceExpandHeight = false;
        Transform statsLeftColumn = CreateSettingsColumn(statsColumns.transform, "StatsLeftColumn");
        Transform statsRightColumn = CreateSettingsColumn(statsColumns.transform, "StatsRightColumn");
        statsLeftColumn.GetComponent<VerticalLayoutGroup>().spacing = 2f;
        statsRightColumn.GetComponent<VerticalLayoutGroup>().spacing = 2f;

        // Creation order is display order: four labels go down the left sub-column and three down
        // the right.
        statOpenedLabel = CreateStatLabel(statsLeftColumn, lineColor);
        statAutosavedLabel = CreateStatLabel(statsLeftColumn, lineColor);
        statManualSavedLabel = CreateStatLabel(statsLeftColumn, lineColor);
        statSavedLabel = CreateStatLabel(statsLeftColumn, lineColor);
        statLoadedLabel = CreateStatLabel(statsRightColumn, lineColor);
        statTimeoutLabel = CreateStatLabel(statsRightColumn, lineColor);
        statAirportLabel = CreateStatLabel(statsRightColumn, lineColor);

        // After the divider, a second two-column block holds four more stat labels, two on each
        // side.
        CreateSettingsDivider(rightColumn, "TfaStatsDivider");
        GameObject tfaStatsColumns = new GameObject("TfaStatsColumns", typeof(RectTransform), typeof(HorizontalLayoutGroup));
        tfaStatsColumns.transform.SetParent(rightColumn, false);
        HorizontalLayoutGroup tfaStatsColumnsLayout = tfaStatsColumns.GetComponent<HorizontalLayoutGroup>();
        tfaStatsColumnsLayout.spacing = 16f;
        tfaStatsColumnsLayout.childAlignment = TextAnchor.UpperLeft;
        tfaStatsColumnsLayout.childControlWidth = true;
        tfaStatsColumnsLayout.childControlHeight = true;
        tfaStatsColumnsLayout.childForceExpandWidth = true;
        tfaStatsColumnsLayout.childForceExpandHeight = false;
        Transform tfaStatsLeftColumn = CreateSettingsColumn(tfaStatsColumns.transform, "TfaStatsLeftColumn");
        Transform tfaStatsRightColumn = CreateSettingsColumn(tfaStatsColumns.transform, "TfaStatsRightColumn");
        tfaStatsLeftColumn.GetComponent<VerticalLayoutGroup>().spacing = 2f;
        tfaStatsRightColumn.GetComponent<VerticalLayoutGroup>().spacing = 2f;
        statApocalypseOpenedLabel = CreateStatLabel(tfaStatsLeftColumn, lineColor);
        statApocalypseSavedLabel = CreateStatLabel(tfaStatsLeftColumn, lineColor);
        statTfaOpenedLabel = CreateStatLabel(tfaStatsRightColumn, lineColor);
        statTfaSavedLabel = CreateStatLabel(tfaStatsRightColumn, lineColor);

        // Spacer between the settings and the CANCEL / CONFIRM row.
        RectTransform buttonRowGap = new GameObject("ButtonRowGap", typeof(RectTransform), typeof(LayoutElement)).GetComponent<RectTransform>();
        // The gap height is SettingsButtonRowGap, and flexibleHeight 0 keeps the layout from
        // stretching it.
        buttonRowGap.SetParent(inner, false);
        LayoutElement buttonRowGapLayout = buttonRowGap.GetComponent<LayoutElement>();
        buttonRowGapLayout.minHeight = SettingsButtonRowGap;
        buttonRowGapLayout.preferredHeight = SettingsButtonRowGap;
        buttonRowGapLayout.flexibleHeight = 0f;

        // The buttons are spaced by the same constant used for the gap above, and the row layout
        // is null-checked because the helper might not provide one.
        RectTransform buttonRow = CreateRow(inner, 44f);
        HorizontalLayoutGroup buttonRowLayout = buttonRow.GetComponent<HorizontalLayoutGroup>();
        if (buttonRowLayout != null)
        {
            buttonRowLayout.childAlignment = TextAnchor.MiddleCenter;
            buttonRowLayout.spacing = SettingsButtonRowGap;
        }
        // The two 146-pixel buttons sit side by side, CANCEL on the left.
        CreateButton(buttonRow, "CANCEL", HideMultiEntryPanel, 146f, ButtonVisualStyle.Reds);
        CreateButton(buttonRow, "CONFIRM", ConfirmMultiEntry, 146f, ButtonVisualStyle.Greens);

        // Deactivating the overlay also hides the crayon and flare popups, since both are parented
        // under it.
        multiEntryPanel.SetActive(false);
        }
    }
}
