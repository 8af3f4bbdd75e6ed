/*
 * Builds the save tool's settings overlay once and leaves it hidden: a dark full-screen scrim
 * holding a centred, rounded panel with three columns (autosave and load options, timeout and misc
 * options, usage stats) and a CANCEL/CONFIRM row underneath. Every toggle, key-capture button and
 * colour choice writes only to a `pending*` field and then calls the matching `Refresh*` method to
 * redraw its control. Those `pending*` fields are the state shared with the rest of the page
 * class. The `multiEntry*` and `stat*` fields filled in here are the handles later code uses to
 * read inputs and redraw buttons and labels. The colour popups sit on the overlay rather than
 * inside the panel. They are shown by bringing them to the front, and they close either after a
 * pick or when the scrim is clicked.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.UI;

namespace GarreLor;

// Settings panel and its dynamically built sections, popups, and row controls.
internal sealed partial class SaveManagerPausePage
{
    // ---------------- Multi-entry panel ----------------

    private void BuildMultiEntryPanel()
    {
        // The overlay covers the whole root container. Its black fill at 0.85 alpha, marked as a
        // raycast target, catches every click, so nothing behind the settings can be pressed while
        // they are open. ignoreLayout keeps any layout group on rootContainer from moving or
        // resizing the overlay.
        multiEntryPanel = new GameObject("SaveMultiEntryOverlay", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        RectTransform overlay = multiEntryPanel.GetComponent<RectTransform>();
        overlay.SetParent(rootContainer, false);
        overlay.anchorMin = Vector2.zero;
        overlay.anchorMax = Vector2.one;
        overlay.offsetMin = Vector2.zero;
        overlay.offsetMax = Vector2.zero;
        multiEntryPanel.GetComponent<LayoutElement>().ignoreLayout = true;
        Image overlayImage = multiEntryPanel.GetComponent<Image>();
        overlayImage.color = new Color(0f, 0f, 0f, 0.85f);
        overlayImage.raycastTarget = true;

        // Anchors and pivot are all at 0.5, so the panel stays centred on the overlay. Its width
        // comes from SettingsPanelWidth, while the 640 height is overridden by the
        // ContentSizeFitter added below.
        RectTransform panel = new GameObject("SaveMultiEntryPanel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup))
            .GetComponent<RectTransform>();
        panel.SetParent(overlay, false);
        panel.anchorMin = new Vector2(0.5f, 0.5f);
        panel.anchorMax = new Vector2(0.5f, 0.5f);
        panel.pivot = new Vector2(0.5f, 0.5f);
        panel.sizeDelta = new Vector2(SettingsPanelWidth, 640f);
        Image panelImage = panel.GetComponent<Image>();
        panelImage.color = new Color(0.49f, 0.44f, 0.33f, 1f);
        // The radius 24 sprite is sliced, so the rounded corners keep their size however far the
        // panel stretches.
        panelImage.sprite = GetRoundedRectSprite(24);
        panelImage.type = Image.Type.Sliced;
        panelImage.fillCenter = true;

        // The border is a second sliced image stretched over the whole panel. ignoreLayout stops
        // the VerticalLayoutGroup from stacking it as if it were a row.
        GameObject borderObject = new GameObject("SettingsPanelBorder", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        RectTransform borderRect = borderObject.GetComponent<RectTransform>();
        borderRect.SetParent(panel, false);
        borderObject.GetComponent<LayoutElement>().ignoreLayout = true;
        borderRect.anchorMin = Vector2.zero;
        borderRect.anchorMax = Vector2.one;
        borderRect.offsetMin = Vector2.zero;
        borderRect.offsetMax = Vector2.zero;
        Image borderImage = borderObject.GetComponent<Image>();
        borderImage.sprite = GetRoundedBorderSprite(24, 3);
        borderImage.type = Image.Type.Sliced;
        borderImage.fillCenter = true;
        borderImage.color = SettingsPanelBorderColor;
        borderImage.raycastTarget = false;
        // Making the border the first child draws it before the columns, so it sits behind the
        // settings rather than over them. With raycastTarget off it never takes clicks meant for
        // the controls.
        borderObject.transform.SetAsFirstSibling();

        // The layout controls both axes of its children and stretches their width, but not their
        // height. Each row therefore keeps its preferred height and fills the 44px left and right
        // padding.
        VerticalLayoutGroup layout = panel.GetComponent<VerticalLayoutGroup>();
        layout.spacing = 18f;
        layout.padding = new RectOffset(44, 44, 24, 24);
        layout.childControlHeight = true;
        layout.childControlWidth = true;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;

        // Only the vertical axis is fitted: the panel's height grows to whatever the columns and
        // the button row need, while the width stays at SettingsPanelWidth.
        ContentSizeFitter fitter = panel.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        Color sectionColor = new Color(0.44f, 0.67f, 0.4f, 1f);
        // The left and right columns share the width through their flexible widths. The two
        // dividers and the stats column opt out of that sharing through their own LayoutElement widths.
        GameObject columns = new GameObject("SettingsColumns", typeof(RectTransform), typeof(HorizontalLayoutGroup));
        columns.transform.SetParent(panel, false);
        HorizontalLayoutGroup columnsLayout = columns.GetComponent<HorizontalLayoutGroup>();
        columnsLayout.spacing = 28f;
        columnsLayout.childAlignment = TextAnchor.UpperLeft;
        columnsLayout.childControlWidth = true;
        columnsLayout.childControlHeight = true;
        columnsLayout.childForceExpandWidth = false;
        columnsLayout.childForceExpandHeight = true;

        // Sibling order here is the order shown on screen: left column, a 3px divider built
        // inline, right column, a second divider from CreateSettingsColumnDivider, then the stats
        // column.
        Transform leftColumn = CreateSettingsColumn(columns.transform, "SettingsLeftColumn");
        GameObject leftDividerObject = new GameObject("SettingsColumnDivider", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        leftDividerObject.transform.SetParent(columns.transform, false);
        Image leftDividerImage = leftDividerObject.GetComponent<Image>();
        leftDividerImage.color = new Color(0.72f, 0.59f, 0.33f, 0.85f);
        leftDividerImage.raycastTarget = false;
        LayoutElement leftDividerLayout = leftDividerObject.GetComponent<LayoutElement>();
        leftDividerLayout.minWidth = 3f;
        leftDividerLayout.preferredWidth = 3f;
        leftDividerLayout.flexibleWidth = 0f;
        Transform rightColumn = CreateSettingsColumn(columns.transform, "SettingsRightColumn");
        CreateSettingsColumnDivider(columns.transform, "SettingsColumnDivider2");
        Transform statsColumn = CreateSettingsColumn(columns.transform, "SettingsStatsColumn");
        // The stats column's flexibleWidth of 0 and its min and preferred widths fix it at
        // SettingsStatsColumnWidth, so only the left and right columns absorb changes to the panel
        // width. This uses the LayoutElement that CreateSettingsColumn puts on the column.
        LayoutElement statsLayout = statsColumn.GetComponent<LayoutElement>();
        statsLayout.flexibleWidth = 0f;
        statsLayout.minWidth = SettingsStatsColumnWidth;
        statsLayout.preferredWidth = SettingsStatsColumnWidth;

        // The label is created in leftColumn first and then moved into titleHeader, which was
        // added after it. The header therefore ends up as the column's first child, with the title
        // above a 2px underline. Auto-sizing is switched off so the title stays at exactly 36pt,
        // and overflow is allowed so a narrow column does not cut it off.
        var autoTitle = CreateMultiEntryLabel(leftColumn, "AUTOSAVE SETTINGS", new Color(0.72f, 0.59f, 0.33f, 1f), 36f, 48f);
        autoTitle.enableAutoSizing = false;
        autoTitle.fontSize = 36f;
        autoTitle.fontStyle = FontStyles.Bold;
        autoTitle.overflowMode = TextOverflowModes.Overflow;
        Color titleColor = new Color(0.72f, 0.59f, 0.33f, 1f);
        GameObject titleHeader = new GameObject("SettingsTitleHeader", typeof(RectTransform), typeof(VerticalLayoutGroup));
        titleHeader.transform.SetParent(leftColumn, false);
        VerticalLayoutGroup titleHeaderLayout = titleHeader.GetComponent<VerticalLayoutGroup>();
        titleHeaderLayout.spacing = 4f;
        titleHeaderLayout.childAlignment = TextAnchor.UpperLeft;
        titleHeaderLayout.childControlWidth = true;
        titleHeaderLayout.childControlHeight = true;
        titleHeaderLayout.childForceExpandWidth = true;
        titleHeaderLayout.childForceExpandHeight = false;
        autoTitle.transform.SetParent(titleHeader.transform, false);
        GameObject titleLineObject = new GameObject("SettingsTitleLine", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        titleLineObject.transform.SetParent(titleHeader.transform, false);
        Image titleLineImage = titleLineObject.GetComponent<Image>();
        titleLineImage.color = new Color(titleColor.r, titleColor.g, titleColor.b, 0.85f);
        titleLineImage.raycastTarget = false;
        LayoutElement titleLineLayout = titleLineObject.GetComponent<LayoutElement>();
        titleLineLayout.minHeight = 2f;
        titleLineLayout.preferredHeight = 2f;
        titleLineLayout.flexibleWidth = 1f;
        // Each plain toggle flips its pending flag and redraws all toggles through
        // RefreshMultiEntryToggles. Nothing here applies the value anywhere else: CONFIRM goes to
        // ConfirmMultiEntry, CANCEL goes to HideMultiEntryPanel.
        multiEntryAutosaveButton = CreateMultiEntryToggleRow(leftColumn, "Enable Autosaves", sectionColor,
            () =>
            {
                pendingAutosaveEnabled = !pendingAutosaveEnabled;
                RefreshMultiEntryToggles();
            });
        // The range text in the row label and the range string passed to ConfigureNumberInput are
        // separate literals. Changing an accepted range means editing both.
        multiEntrySlotsInput = CreateMultiEntryInputRow(leftColumn, "Autosaves (1 - 100: default 10)", sectionColor);
        ConfigureNumberInput(multiEntrySlotsInput, "1 - 100");
        // The seconds row is given a height of 48 because its label breaks onto a second line at
        // the embedded newline.
        multiEntrySecondsInput = CreateMultiEntryInputRow(leftColumn, "Seconds between Autosaves\n(100 - 1000: default 300)", sectionColor,
            48f);
        ConfigureNumberInput(multiEntrySecondsInput, "100 - 1000");
        // A key-capture button first shows "Press a key..." and then hands a callback to
        // plugin.UiBeginKeyCapture. A null or empty key name leaves pendingManualKey as it was,
        // but RefreshManualKeyButton runs either way. The guard returns before the prompt is shown
        // when there is no plugin or button to work with.
        multiEntryManualKeyButton = CreateMultiEntryToggleRow(leftColumn, "Manual Save Key", sectionColor,
            () =>
            {
                if (plugin == null || multiEntryManualKeyButton == null) { return; }
                SetButtonText(multiEntryManualKeyButton.gameObject, "Press a key...");
                plugin.UiBeginKeyCapture(keyName =>
                {
                    if (!string.IsNullOrEmpty(keyName))
                    {
                        pendingManualKey = keyName;
                    }
                    RefreshManualKeyButton();
                });
            });
        // The key button is given a fixed 150px width so key names of different lengths do not
        // change the row layout. The null check skips this if the row helper returned a button
        // without a LayoutElement.
        LayoutElement manualKeyLayout = multiEntryManualKeyButton.GetComponent<LayoutElement>();
        if (manualKeyLayout != null)
        {
            manualKeyLayout.minWidth = 150f;
            manualKeyLayout.preferredWidth = 150f;
        }
        multiEntryManualQuickButton = CreateMultiEntryToggleRow(leftColumn, "Manual Save is Quicksave", sectionColor,
            () =>
            {
                pendingManualQuick = !pendingManualQuick;
                RefreshMultiEntryToggles();
            });

        CreateSettingsSectionHeader(leftColumn, "LoadSettingsHeader", "Load Settings");

        multiEntryFastLoadButton = CreateMultiEntryToggleRow(leftColumn, "Enable Fast Loads", sectionColor,
            () =>
            {
                pendingFastLoadEnabled = !pendingFastLoadEnabled;
                RefreshMultiEntryToggles();
            });
        multiEntryAskReplacementButton = CreateMultiEntryToggleRow(leftColumn, "Replacement Level Picked Automatically", sectionColor,
            () =>
            {
                pendingAskReplacement = !pendingAskReplacement;
                RefreshMultiEntryToggles();
            });
        multiEntryNonSavedButton = CreateMultiEntryToggleRow(leftColumn, "New Non Saved Players Transport to Host", sectionColor,
            () =>
            {
                pendingNonSavedTransport = !pendingNonSavedTransport;
                RefreshMultiEntryToggles();
            });
        multiEntryCorrectionButton = CreateMultiEntryToggleRow(leftColumn, "Ground Item Correction", sectionColor,
            () =>
            {
                pendingCorrectionEnabled = !pendingCorrectionEnabled;
                RefreshMultiEntryToggles();
            });

        // This uses the same capture pattern as the manual save key, writing pendingContinueKey
        // and redrawing through RefreshContinueKeyButton.
        multiEntryContinueKeyButton = CreateMultiEntryToggleRow(leftColumn, "Waiting For Players: Continue Key", sectionColor,
            () =>
            {
                if (plugin == null || multiEntryContinueKeyButton == null) { return; }
                SetButtonText(multiEntryContinueKeyButton.gameObject, "Press a key...");
                plugin.UiBeginKeyCapture(keyName =>
                {
                    if (!string.IsNullOrEmpty(keyName))
                    {
                        pendingContinueKey = keyName;
                    }
                    RefreshContinueKeyButton();
                });
            });
        LayoutElement continueKeyLayout = multiEntryContinueKeyButton.GetComponent<LayoutElement>();
        if (continueKeyLayout != null)
        {
            continueKeyLayout.minWidth = 150f;
            continueKeyLayout.preferredWidth = 150f;
        }
        // The click handler reads multiEntryNoteColorList, which is only assigned further down.
        // That works because the lambda runs on a click, after this method has finished. The null
        // check covers clicks that arrive when the popup does not exist. SetAsLastSibling moves
        // the popup to the end of the overlay's children, so it draws over the panel.
        multiEntryNoteColorButton = CreateMultiEntryToggleRow(leftColumn, "Crayon Color", sectionColor,
            () =>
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
            noteColorLayout.minWidth = 90f;
            noteColorLayout.preferredWidth = 90f;
        }
        // The colour preview is added to the button's row (its parent) and moved to the index just
        // after the button. For example, if the button is child 1 of its row, the preview becomes
        // child 2 and sits to the button's right.
        multiEntryNoteColorPreview = CreateCrayonPreview(multiEntryNoteColorButton.transform.parent);
        multiEntryNoteColorPreview.transform.SetSiblingIndex(multiEntryNoteColorButton.transform.GetSiblingIndex() + 1);

        // BuildColorPopup attaches the popup to the overlay rather than the panel, so it can cover
        // the whole screen. Picking a colour sets pendingNoteColor and redraws the crayon button
        // through RefreshNoteColorButton.
        multiEntryNoteColorList = BuildColorPopup(overlay, "NoteColor", "Select Crayon Color", NoteColorNames,
            picked =>
            {
                pendingNoteColor = picked;
                RefreshNoteColorButton();
            });

        // Timeout settings column.
        GameObject timeoutHeader = new GameObject("TimeoutSettingsHeader", typeof(RectTransform), typeof(VerticalLayoutGroup));
        timeoutHeader.transform.SetParent(rightColumn, false);
        VerticalLayoutGroup timeoutHeaderLayout = timeoutHeader.GetComponent<VerticalLayoutGroup>();
        timeoutHeaderLayout.spacing = 6f;
        timeoutHeaderLayout.padding = new RectOffset();
        timeoutHeaderLayout.childAlignment = TextAnchor.UpperLeft;
        timeoutHeaderLayout.childControlWidth = true;
        timeoutHeaderLayout.childControlHeight = true;
        timeoutHeaderLayout.childForceExpandWidth = true;
        timeoutHeaderLayout.childForceExpandHeight = false;
        Color miscColor = new Color(0.72f, 0.59f, 0.33f, 1f);
        var timeoutTitle = CreateLabel(timeoutHeader.transform, "Timeout Settings", 48f, TextAlignmentOptions.Center, 36);
        timeoutTitle.enableAutoSizing = false;
        timeoutTitle.fontSize = 36f;
        timeoutTitle.fontStyle = FontStyles.Bold;
        timeoutTitle.overflowMode = TextOverflowModes.Overflow;
        timeoutTitle.color = miscColor;
        timeoutTitle.raycastTarget = false;
        GameObject timeoutTitleLine = new GameObject("TimeoutSettingsLine", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        timeoutTitleLine.transform.SetParent(timeoutHeader.transform, false);
        Image timeoutTitleLineImage = timeoutTitleLine.GetComponent<Image>();
        timeoutTitleLineImage.color = new Color(miscColor.r, miscColor.g, miscColor.b, 0.85f);
        timeoutTitleLineImage.raycastTarget = false;
        LayoutElement timeoutTitleLineLayout = timeoutTitleLine.GetComponent<LayoutElement>();
        timeoutTitleLineLayout.minHeight = 2f;
        timeoutTitleLineLayout.preferredHeight = 2f;
        timeoutTitleLineLayout.flexibleWidth = 1f;
        // This uses the same key-capture pattern, storing the result in pendingTimeoutKey and
        // keeping the button at a fixed 150px width.
        multiEntryTimeoutKeyButton = CreateMultiEntryToggleRow(rightColumn, "Timeout Key", sectionColor,
            () =>
            {
                if (plugin == null || multiEntryTimeoutKeyButton == null) { return; }
                SetButtonText(multiEntryTimeoutKeyButton.gameObject, "Press a key...");
                plugin.UiBeginKeyCapture(keyName =>
                {
                    if (!string.IsNullOrEmpty(keyName))
                    {
                        pendingTimeoutKey = keyName;
                    }
                    RefreshTimeoutKeyButton();
                });
            });
        LayoutElement timeoutKeyLayout = multiEntryTimeoutKeyButton.GetComponent<LayoutElement>();
        if (timeoutKeyLayout != null)
        {
            timeoutKeyLayout.minWidth = 150f;
            timeoutKeyLayout.preferredWidth = 150f;
        }
        multiEntryPickupBlockButton = CreateMultiEntryToggleRow(rightColumn, "Block Item Pickups In Timeout", sectionColor,
            () =>
            {
                pendingPickupBlockEnabled = !pendingPickupBlockEnabled;
                RefreshMultiEntryToggles();
            });
        multiEntryFlareRingButton = CreateMultiEntryToggleRow(rightColumn, "Timeout Flares", sectionColor,
            () =>
            {
                pendingFlareRingEnabled = !pendingFlareRingEnabled;
                RefreshMultiEntryToggles();
            });
        // The Sound and colour buttons go into the row that holds the Timeout Flares toggle, so
        // all three sit on one line. "Red" is only the starting caption; RefreshFlareColorButton
        // takes over after a pick.
        Transform flareRow = multiEntryFlareRingButton.transform.parent;
        multiEntryFlareSoundButton = CreatePlainRoundedButton(flareRow, "Sound",
            () =>
            {
                pendingFlareSoundEnabled = !pendingFlareSoundEnabled;
                RefreshMultiEntryToggles();
            }, 90f, ToggleButtonHeight, ButtonVisualStyle.Reds);
        multiEntryFlareColorButton = CreatePlainRoundedButton(flareRow, "Red",
            () =>
            {
                if (multiEntryFlareColorList != null)
                {
                    multiEntryFlareColorList.SetActive(true);
                    multiEntryFlareColorList.transform.SetAsLastSibling();
                }
            }, 90f, ToggleButtonHeight, ButtonVisualStyle.Reds);

        // Flare color popup: grid of choices on a translucent scrim.
        multiEntryFlareColorList = new GameObject("FlareColorPopup", typeof(RectTransform), typeof(Image), typeof(Button));
        RectTransform flareColorListRect = multiEntryFlareColorList.GetComponent<RectTransform>();
        flareColorListRect.SetParent(overlay, false);
        flareColorListRect.anchorMin = Vector2.zero;
        flareColorListRect.anchorMax = Vector2.one;
        flareColorListRect.offsetMin = Vector2.zero;
        flareColorListRect.offsetMax = Vector2.zero;
        Image flareColorScrim = multiEntryFlareColorList.GetComponent<Image>();
        flareColorScrim.color = new Color(0f, 0f, 0f, 0.45f);
        flareColorScrim.raycastTarget = true;
        Button flareColorScrimButton = multiEntryFlareColorList.GetComponent<Button>();
        flareColorScrimButton.transition = Selectable.Transition.None;
        Navigation flareColorScrimNav = flareColorScrimButton.navigation;
        flareColorScrimNav.mode = Navigation.Mode.None;
        flareColorScrimButton.navigation = flareColorScrimNav;
        // The popup is captured in a local variable so the scrim's close handler and every colour
        // button's handler all hide this exact object.
        GameObject popupObject = multiEntryFlareColorList;
        flareColorScrimButton.onClick.AddListener(() => popupObject.SetActive(false));

        // The green border image wraps the dark window with 3px of padding on every side. That
        // padding is the visible border ring, and the window's radius of 20 against the border's
        // 23 keeps the two curves in line. Both axes are fitted to their preferred size, so the
        // frame shrinks to fit the title and the grid.
        RectTransform flareColorBorder = new GameObject("FlareColorBorder", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup))
            .GetComponent<RectTransform>();
        flareColorBorder.SetParent(flareColorListRect, false);
        flareColorBorder.anchorMin = new Vector2(0.5f, 0.5f);
        flareColorBorder.anchorMax = new Vector2(0.5f, 0.5f);
        flareColorBorder.pivot = new Vector2(0.5f, 0.5f);
        Image flareColorBorderImage = flareColorBorder.GetComponent<Image>();
        flareColorBorderImage.color = new Color(0.3f, 0.8f, 0.58f, 1f);
        flareColorBorderImage.sprite = GetRoundedRectSprite(23);
        flareColorBorderImage.type = Image.Type.Sliced;
        flareColorBorderImage.fillCenter = true;
        flareColorBorderImage.raycastTarget = true;
        VerticalLayoutGroup flareColorBorderLayout = flareColorBorder.GetComponent<VerticalLayoutGroup>();
        flareColorBorderLayout.padding = new RectOffset(3, 3, 3, 3);
        flareColorBorderLayout.childControlHeight = true;
        flareColorBorderLayout.childControlWidth = true;
        flareColorBorderLayout.childForceExpandHeight = false;
        flareColorBorderLayout.childForceExpandWidth = false;
        ContentSizeFitter flareColorBorderFitter = flareColorBorder.gameObject.AddComponent<ContentSizeFitter>();
        flareColorBorderFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        flareColorBorderFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        RectTransform flareColorWindow = new GameObject("FlareColorWindow", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup))
            .GetComponent<RectTransform>();
        flareColorWindow.SetParent(flareColorBorder, false);
        Image flareColorWindowImage = flareColorWindow.GetComponent<Image>();
        flareColorWindowImage.color = new Color(0.04f, 0.3f, 0.22f, 1f);
        flareColorWindowImage.sprite = GetRoundedRectSprite(20);
        flareColorWindowImage.type = Image.Type.Sliced;
        flareColorWindowImage.fillCenter = true;
        // Because the window is a raycast target, clicks on its background stop at the window and
        // never reach the scrim Button, so clicking inside the popup does not close it.
        flareColorWindowImage.raycastTarget = true;
        VerticalLayoutGroup flareColorWindowLayout = flareColorWindow.GetComponent<VerticalLayoutGroup>();
        flareColorWindowLayout.spacing = 14f;
        flareColorWindowLayout.padding = new RectOffset(32, 32, 20, 16);
        flareColorWindowLayout.childAlignment = TextAnchor.UpperCenter;
        flareColorWindowLayout.childControlHeight = true;
        flareColorWindowLayout.childControlWidth = true;
        flareColorWindowLayout.childForceExpandHeight = false;
        flareColorWindowLayout.childForceExpandWidth = false;
        CreateMultiEntryLabel(flareColorWindow, "Select Flare Color",
            new Color(0.78f, 0.96f, 0.87f, 1f), 28f, 40f);

        GameObject flareColorGridObject = new GameObject("FlareColorGrid", typeof(RectTransform), typeof(GridLayoutGroup));
        flareColorGridObject.transform.SetParent(flareColorWindow, false);
        // The grid has a fixed count of 5 columns with fixed-size cells, so the rows grow with the
        // number of names. For example, 7 names give one row of 5 and one row of 2.
        GridLayoutGroup flareColorGrid = flareColorGridObject.GetComponent<GridLayoutGroup>();
        flareColorGrid.cellSize = new Vector2(PopupColorButtonWidth, ToggleButtonHeight);
        flareColorGrid.spacing = new Vector2(10f, 10f);
        flareColorGrid.startCorner = GridLayoutGroup.Corner.UpperLeft;
        flareColorGrid.childAlignment = TextAnchor.UpperLeft;
        flareColorGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        flareColorGrid.constraintCount = 5;

        // colorName is declared inside the loop body, so each button's lambda captures its own
        // name rather than the last one. A pick stores the name, redraws the flare colour button
        // and closes the popup.
        for (int i = 0; i < FlareColorNames.Length; i++)
        {
            string colorName = FlareColorNames[i];
            CreatePlainRoundedButton(flareColorGridObject.transform, colorName, () =>
            {
                pendingFlareColor = colorName;
                RefreshFlareColorButton();
                popupObject.SetActive(false);
            }, PopupColorButtonWidth, ToggleButtonHeight, FlareColorStyle(colorName), RoundedRectRadius, 18f);
        }

        // The popup is hidden once it is built and only reappears through the colour button's
        // handler.
        multiEntryFlareColorList.SetActive(false);
        multiEntryFlareCountInput = CreateMultiEntryInputRow(rightColumn, "Timeout Flare Count (4 - 40: default 12)", sectionColor);
        ConfigureNumberInput(multiEntryFlareCountInput, "4 - 40");
        // characterLimit only caps how many characters can be typed: two digits allow at most 99,
        // so 40 fits but nothing larger than 99 can be entered. The limits for banner size and run
        // timer size are three digits, which fits 200 and 500.
        multiEntryFlareCountInput.characterLimit = 2;
        multiEntryFlareContinuousButton = CreateMultiEntryToggleRow(rightColumn, "Timeout Flares Continuous", sectionColor,
            () =>
            {
                pendingFlareContinuous = !pendingFlareContinuous;
                RefreshMultiEntryToggles();
            });
        multiEntryFanfareButton = CreateMultiEntryToggleRow(rightColumn, "Timeout Fanfare", sectionColor,
            () =>
            {
                pendingFanfareEnabled = !pendingFanfareEnabled;
                RefreshMultiEntryToggles();
            });
        multiEntryTimeoutTextButton = CreateMultiEntryToggleRow(rightColumn, "Timeout Text", sectionColor,
            () =>
            {
                pendingTimeoutText = !pendingTimeoutText;
                RefreshMultiEntryToggles();
            });
        // The text colour button shares a row with the Timeout Text toggle, and "Orange" is its
        // starting caption. Its popup reuses NoteColorNames, so it offers the same choices as the
        // crayon colour.
        multiEntryTimeoutTextColorButton = CreatePlainRoundedButton(multiEntryTimeoutTextButton.transform.parent, "Orange",
            () =>
            {
                if (multiEntryTimeoutTextColorList != null)
                {
                    multiEntryTimeoutTextColorList.SetActive(true);
                    multiEntryTimeoutTextColorList.transform.SetAsLastSibling();
                }
            }, 90f, ToggleButtonHeight, ButtonVisualStyle.Orange);
        multiEntryTimeoutTextColorList = BuildColorPopup(overlay, "TimeoutTextColor", "Select Timeout Text Color", NoteColorNames,
            picked =>
            {
                pendingTimeoutTextColor = picked;
                RefreshTimeoutTextColorButton();
            });
        multiEntryTimeoutTimerButton = CreateMultiEntryToggleRow(rightColumn, "Timeout Timer", sectionColor,
            () =>
            {
                pendingTimeoutTimer = !pendingTimeoutTimer;
                RefreshMultiEntryToggles();
            });
        multiEntryBannerSizeInput = CreateMultiEntryInputRow(rightColumn, "Timeout Banner Size (50 - 200%: default 100)", sectionColor);
        ConfigureNumberInput(multiEntryBannerSizeInput, "50 - 200");
        multiEntryBannerSizeInput.characterLimit = 3;

        // Misc settings section.
        CreateSettingsSectionHeader(rightColumn, "MiscSettingsHeader", "Misc Settings");

        multiEntryLogsButton = CreateMultiEntryToggleRow(rightColumn, "Enable Logging", sectionColor,
            () =>
            {
                pendingLogsEnabled = !pendingLogsEnabled;
                RefreshMultiEntryToggles();
            });
        multiEntryRunTimerButton = CreateMultiEntryToggleRow(rightColumn, "Show Run Timer", sectionColor,
            () =>
            {
                pendingRunTimer = !pendingRunTimer;
                RefreshMultiEntryToggles();
            });
        // The run timer colour button follows the same pattern on the Show Run Timer row: it
        // starts as "White" and uses a popup built from NoteColorNames that writes
        // pendingRunTimerColor.
        multiEntryRunTimerColorButton = CreatePlainRoundedButton(multiEntryRunTimerButton.transform.parent, "White",
            () =>
            {
                if (multiEntryRunTimerColorList != null)
                {
                    multiEntryRunTimerColorList.SetActive(true);
                    multiEntryRunTimerColorList.transform.SetAsLastSibling();
                }
            }, 90f, ToggleButtonHeight, ButtonVisualStyle.Grays);
        multiEntryRunTimerColorList = BuildColorPopup(overlay, "RunTimerColor", "Select Run Timer Color", NoteColorNames,
            picked =>
            {
                pendingRunTimerColor = picked;
                RefreshRunTimerColorButton();
            });
        multiEntryRunTimerSizeInput = CreateMultiEntryInputRow(rightColumn, "Run Timer Size (50 - 500%: default 100)", sectionColor);
        ConfigureNumberInput(multiEntryRunTimerSizeInput, "50 - 500");
        multiEntryRunTimerSizeInput.characterLimit = 3;

        // Stats column.
        CreateSettingsSectionHeader(statsColumn, "StatsHeader", "Stats");
        Transform statsListColumn = CreateSettingsColumn(statsColumn, "StatsList");
        // The 2px spacing set on the inner list column packs the stat lines closer together than
        // the settings rows.
        statsListColumn.GetComponent<VerticalLayoutGroup>().spacing = 2f;
        statOpenedLabel = CreateStatLabel(statsListColumn, sectionColor);
        statAutosavedLabel = CreateStatLabel(statsListColumn, sectionColor);
        statManualSavedLabel = CreateStatLabel(statsListColumn, sectionColor);
        statSavedLabel = CreateStatLabel(statsListColumn, sectionColor);
        statLoadedLabel = CreateStatLabel(statsListColumn, sectionColor);
        statTimeoutLabel = CreateStatLabel(statsListColumn, sectionColor);
        statAirportLabel = CreateStatLabel(statsListColumn, sectionColor);

        // A divider separates the first stats list from a second list built the same way, which
        // holds four more labels.
        CreateSettingsDivider(statsColumn, "TfaStatsDivider");
        Transform tfaStatsList = CreateSettingsColumn(statsColumn, "TfaStatsList");
        tfaStatsList.GetComponent<VerticalLayoutGroup>().spacing = 2f;
        statApocalypseOpenedLabel = CreateStatLabel(tfaStatsList, sectionColor);
        statApocalypseSavedLabel = CreateStatLabel(tfaStatsList, sectionColor);
        statTfaOpenedLabel = CreateStatLabel(tfaStatsList, sectionColor);
        statTfaSavedLabel = CreateStatLabel(tfaStatsList, sectionColor);

        // Confirm/cancel buttons below the columns.
        RectTransform buttonRowGap = new GameObject("ButtonRowGap", typeof(RectTransform), typeof(LayoutElement))
            .GetComponent<RectTransform>();
        buttonRowGap.SetParent(panel, false);
        LayoutElement buttonRowGapLayout = buttonRowGap.GetComponent<LayoutElement>();
        buttonRowGapLayout.minHeight = SettingsButtonRowGap;
        buttonRowGapLayout.preferredHeight = SettingsButtonRowGap;
        buttonRowGapLayout.flexibleHeight = 0f;
        RectTransform buttonRow = CreateRow(panel, 44f);
        HorizontalLayoutGroup buttonRowLayout = buttonRow.GetComponent<HorizontalLayoutGroup>();
        // The null check guards against CreateRow returning a row without a HorizontalLayoutGroup.
        // In that case the buttons keep the row's default alignment and spacing.
        if (buttonRowLayout != null)
        {
            buttonRowLayout.childAlignment = TextAnchor.MiddleCenter;
            buttonRowLayout.spacing = SettingsButtonRowGap;
        }
        CreateButton(buttonRow, "CANCEL", HideMultiEntryPanel, 146f, ButtonVisualStyle.Reds);
        CreateButton(buttonRow, "CONFIRM", ConfirmMultiEntry, 146f, ButtonVisualStyle.Greens);

        // The finished panel starts hidden, and the popups inside it are already inactive. Showing
        // it again is left to code outside this method.
        multiEntryPanel.SetActive(false);
    }
}
