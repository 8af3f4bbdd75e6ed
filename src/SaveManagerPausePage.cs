/*
 * Drives a pause-menu page for expedition saves. Initialize binds the plugin, page handler, return
 * page and template button on every call, but builds the UI only once. Entering the page clears
 * the UI focus and calls RefreshFromSource. That method asks the plugin to rebuild its save list,
 * rebuilds the rows while keeping the highlighted entry, updates the labels and buttons, and
 * closes every popup. Update runs each frame while the page is visible: Escape closes one popup
 * per press in a fixed priority order, and otherwise the status and button states refresh on an
 * unscaled-time timer. OnPageExit and PrepareForLoad share the popup teardown, and PrepareForLoad
 * also deactivates the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Zorro.UI;

namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        /// <summary>
        /// Stays null until Initialize runs, and RefreshFromSource returns at once while it is
        /// null, so an early refresh does nothing.
        /// </summary>
        private SaveManagerPlugin plugin;
        private UIPageHandler handler;
        private UIPage returnPage;
        private Button templateButton;
        /// <summary>
        /// Filled in Initialize from the template button's first TMP_Text child, inactive children
        /// included. It stays null when no template button was passed.
        /// </summary>
        private TMP_Text templateButtonText;
        /// <summary>
        /// Initialize calls BuildUi only while this is false, so calling Initialize again rebinds
        /// the plugin, handler and template without building a second copy of the UI.
        /// </summary>
        private bool uiBuilt;
        private RectTransform rootContainer;
        private TextMeshProUGUI statusLabel;
        private TextMeshProUGUI updateNoticeLabel;
        private RectTransform quitDecisionRow;
        private RectTransform standardSaveRow;
        // When non-null, the save list shows only that expedition's child saves
        // (one level deep): its quick save slot plus "tGarreLor_<prefix>_<slot>"
        // saves. Null shows the expedition cards. Reset every time the pause UI
        // page opens so it always starts on the expedition list.
        private string selectedExpeditionPrefix;
        /// <summary>
        /// Shown only while selectedExpeditionPrefix is non-null, as RefreshFromSource sets it on
        /// each refresh.
        /// </summary>
        private Button mainButton;
        private Button autosaveSlotsButton;
        private Button pauseToggleButton;
        // Multiplayer "player swap" button — lists this expedition's
        // island-room clients so the local player can pick whose
        // PlayerData MidCircle repoints from (no-op solo).
        private Button playerSwapButton;
        private GameObject playerSwapPanel;
        private RectTransform playerSwapContent;
        private Button returnToAirportButton;
        // TFA-only: switches the save list between expedition cards and a
        // bare, newest-first list of every island map on disk.
        private Button tfaViewButton;
        // TFA-Maps-only sidebar button: flips the Main button's action
        // between merging all expeditions (unchecked) and the open/
        // randomize/return flow (matching the Expedition view's Main).
        private Button tfaMapsButton;
        // ⓘ info popup (Settings > About): licence, version, links. Content
        // is written field-by-field in NOTICES.md.
        private GameObject infoPanel;
        // TFA-only read-out of which backend TFA selected to boot (paired
        // with the expedition-picker close patch's backend prediction).
        private TextMeshProUGUI tfaDetectedLabel;
        // Pause Manager header icon (stock PNG, or TFA's mapsMap.png while
        // in TFA Maps view) + the view-mode state driving the swap.
        private UnityEngine.UI.Image headerIconImage;
        /// <summary>
        /// Forced to false on every refresh that finds the TFA view off, so Maps mode never
        /// survives a trip out of TFA view.
        /// </summary>
        private bool tfaMapsMode;
        /// <summary>
        /// Holds the TFA view state from the previous refresh. It starts false, so the first
        /// refresh that finds TFA view on also clears selectedExpeditionPrefix.
        /// </summary>
        private bool lastTfaViewSeen;
        private Button quickSaveButton;
        private Button saveButton;
        private TextMeshProUGUI sectionHeaderLabel;
        private const int ExpeditionNoteBannerMaxChars = 48;
        private const float ExpeditionNotePillIconSize = 58f;
        private const float ExpeditionNotePillIconInset = 4f;
        private const float ExpeditionNotePillHeight = 60f;
        private const float ExpeditionNotePillWidth = 800f;
        private const int ExpeditionNotePillFontSize = 34;
        private const float StatusRowDefaultHeight = 58f;
        /// <summary>
        /// Pairs with StatusRowDefaultHeight above, the status row's default height.
        /// </summary>
        private LayoutElement statusRowElement;
        // Expedition note banner: shown under the version stamp, in place
        // of the magnifier icon, only on the expedition picker
        // (Plugin.ShowExpeditionNoteBanner drives it). Crayon swatch icon +
        // dark, fully rounded pill (TFA-style tag ribbon) behind the note.
        private RectTransform expeditionNoteBanner;
        private TextMeshProUGUI expeditionNoteBannerLabel;
        // Pause-menu multi-save popup controls: colour swatch + dropdown,
        // shown only while the config multi-save gate is on.
        private Button multiEntryNoteColorButton;
        private GameObject multiEntryNoteColorList;
        private Button multiEntryTimeoutTextColorButton;
        private GameObject multiEntryTimeoutTextColorList;
        private UnityEngine.UI.Image multiEntryNoteColorPreview;
        private TextMeshProUGUI multiEntryNoteColorPreviewGlyph;
        private UnityEngine.UI.Image expeditionNoteBannerCrayon;
        private RectTransform saveListContent;
        private GameObject slotActionPanel;
        private TextMeshProUGUI slotActionLabel;
        private Button loadSelectedButton;
        private Button overwriteSelectedButton;
        private Button deleteSelectedButton;
        private GameObject confirmPanel;
        // Replacement level picker: lists the playable levels so the user
        // picks which island fills the vacated system slot. Candidates
        // already carrying a save get a YELLOW highlight + a "Load Existing
        // Save" button (so a replacement can become the caves run WITH its
        // old state); checkbox marks the row the pending save relocates to.
        private GameObject replacementPickerPanel;
        private TextMeshProUGUI replacementPickerLabel;
        private RectTransform replacementPickerContent;
        /// <summary>
        /// Takes the scene name picked in the replacement picker. Escape closes the picker through
        /// ChooseReplacement(null), not by hiding the panel directly, so that method handles a null
        /// choice.
        /// </summary>
        private System.Action<string> replacementPickerAction;
        /// <summary>
        /// The scene name the replacement picker starts from.
        /// </summary>
        private string replacementPickerDefaultScene;
        // "Show unsaved levels" dropdown button on the replacement picker:
        // off = list only levels with saves + the selected level; on = list
        // every playable level (ASK2 relocation picks, menu caves load).
        private Button multiEntryAskReplacementButton;
        /// <summary>
        /// The popup-local state of the "show unsaved levels" toggle. The other pending* flags
        /// below follow the same pattern: each holds the value of its own popup toggle.
        /// </summary>
        private bool pendingAskReplacement;
        private TextMeshProUGUI confirmLabel;
        /// <summary>
        /// The action behind the confirmation's primary button. confirmAltAction, when non-null,
        /// adds the second button.
        /// </summary>
        private System.Action confirmAction;
        // Optional SECOND action button (TFA dialogs: APOCALYPSE on the quit
        // decision, Load&Timeout on the load_save path). Null = single-action
        // confirmation, exactly the stock YES/NO behavior.
        private System.Action confirmAltAction;
        private Button confirmYesButton;
        private Button confirmAltButton;
        private GameObject nameEntryPanel;
        private GameObject multiNameEntryPanel;
        // Multi-save entry popup (multi-save action): three optional dropdown
        // rows over a list of checkboxes (each fitting the available space,
        // scrolling only on overflow) + a SITE NAME text field.
        private GameObject multiEntryPanel;
        private TMP_InputField multiEntrySlotsInput;
        // Standalone seconds field (TFA-style: wallpaper swatch + seconds on one
        // row) — replaces the separate row with the Non-Saved button beside it.
        private TMP_InputField multiEntrySecondsInput;
        private Button multiEntryAutosaveButton;
        private Button multiEntryLogsButton;
        private Button multiEntryFastLoadButton;
        private Button multiEntryCorrectionButton;
        private Button multiEntryPickupBlockButton;
        private bool pendingAutosaveEnabled;
        private bool pendingLogsEnabled;
        private bool pendingFastLoadEnabled;
        private bool pendingCorrectionEnabled;
        private bool pendingPickupBlockEnabled;
        // Flare-ring row: own toggle, optional single salmon click count,
        // and the popup-local colour choice (2-swatch dropdown above that
        // row, amber default, live swatch preview).
        private Button multiEntryFlareRingButton;
        private bool pendingFlareRingEnabled;
        private Button multiEntryFlareColorButton;
        private TMP_InputField multiEntryFlareCountInput;
        // Flare mode checkboxes — each independent, saved per expedition
        // (colored-border / choose-lit-block popup swatches): levels
        // banner placement, run-timer mode, ascent fanfare toggle, and the
        // flare sound/continuous-play pair.
        private Button multiEntryFanfareButton;
        private Button multiEntryTimeoutTextButton;
        private Button multiEntryTimeoutTimerButton;
        private TMP_InputField multiEntryBannerSizeInput;
        private Button multiEntryRunTimerColorButton;
        private GameObject multiEntryRunTimerColorList;
        private TMP_InputField multiEntryRunTimerSizeInput;
        // Timeout-end keybind row: the LAST KEY PRESSED before the countdown
        // ends, after which ALL input is locked up (either load path).
        private Button multiEntryContinueKeyButton;
        private Button multiEntryManualKeyButton;
        private Button multiEntryManualQuickButton;
        private bool pendingManualQuick;
        private Button multiEntryRunTimerButton;
        private bool pendingRunTimer;
        private Button multiEntryTimeoutKeyButton;
        private Button multiEntryNonSavedButton;
        private Button multiEntryFlareSoundButton;
        private bool pendingFlareSoundEnabled;
        private Button multiEntryFlareContinuousButton;
        private bool pendingFanfareEnabled;
        private GameObject multiEntryFlareColorList;
        private TMP_InputField nameEntryInput;
        private TMP_InputField nameEntryInput1;
        private TMP_InputField nameEntryInput2;
        private TMP_InputField nameEntryInput3;
        private TMP_InputField nameEntryInput4;
        private TMP_InputField nameEntryInput5;  // unlabeled 6th row: NOTE only
        private TextMeshProUGUI nameEntryTitle;
        private TextMeshProUGUI nameEntryTitle1;
        private TextMeshProUGUI nameEntryTitle2;
        private TextMeshProUGUI nameEntryTitle3;
        private TextMeshProUGUI nameEntryTitle4;
        private TextMeshProUGUI nameEntryTitle5;
        /// <summary>
        /// Receives the single name field's text when the name entry popup is confirmed.
        /// </summary>
        private Action<string> nameEntryConfirmAction;
        private Action<string, string, string, string, string> nameEntryMultiConfirmAction;  // Load&Timeout: site + 4 keybinds + note
        /// <summary>
        /// The unscaled time at which Update may refresh next. It starts at zero, so the first
        /// visible frame refreshes at once. Unscaled time keeps ticking even when Time.timeScale is
        /// zero.
        /// </summary>
        private float nextStatusRefresh;
        /// <summary>
        /// Filled by CacheTemplateFeedbackComponents on each Initialize. Storing the MethodInfo
        /// with its component lets the template button's click sound be played by reflection later.
        /// </summary>
        private MonoBehaviour templateClickSfxComponent;
        private MethodInfo templateClickSfxPlayMethod;
        /// <summary>
        /// Same pattern for the template's hover feedback component and its click method.
        /// </summary>
        private MonoBehaviour templateHoverFeedbackComponent;
        private MethodInfo templateHoverOnClickMethod;

        // Support links. Acquirer attribution (account names / URLs they
        // require to stay visible) belongs in NOTICES.md per the ASSET
        // POLICY there; data-source and no-affiliation notices go in the
        // info popup only, matching the stock-asset policy.
        private const string InfoCoffeeUrl = "https://coffee.example/dev";
        private const string InfoIssuesUrl = "https://code.example/dev/ExpeditionSaveManager/issues";
        private const string InfoDiscussionsUrl =
            "https://code.example/dev/ExpeditionSaveManager/discussions";

        private const float SettingsButtonRowGap = 12f; // SetRow spacing; budget matches
        private const int RoundedRectRadius = 16;
        private const float ToggleButtonHeight = 32f;
        private const float PopupColorButtonWidth = 100f;
        private const int SettingsPanelCornerRadius = 24;
        private const float SettingsStatsColumnWidth = 300f;
        private const float SettingsPanelWidth = 1449f;
        // Level picker popup chrome/geometry. The popup is a rounded panel
        // with a thin border stroke, a search bar and a Full Map / Island
        // View toggle (Island View shows two columns per Level Version,
        // Full Map a single column, matching the vanilla picker).
        private const int LevelPickerCornerRadius = 24;
        private const int LevelPickerBorderThickness = 2;
        private const int LevelPickerListCornerRadius = 12;
        private const int LevelPickerButtonCornerRadius = 9;
        private const float LevelPickerButtonHeight = 38f;
        private const float LevelPickerTextFontSize = 18f;
        private const float LevelPickerSummaryHeight = 96f;
        private const float LevelPickerListToButtonsGap = 8f;
        private const float LevelPickerButtonFontSize = 18f;
        private const int SettingsPanelBorderThickness = 3;
        private const int NameEntryCornerRadius = 22;
        private const int NameEntryBorderThickness = 3;
        private const int MainListCornerRadius = 12;
        // Stats block content: plain labels in the stock white body type
        // (no effect material — those were the "special fonts").
        private TextMeshProUGUI statOpenedLabel;
        private TextMeshProUGUI statSavedLabel;
        private TextMeshProUGUI statAutosavedLabel;
        private TextMeshProUGUI statManualSavedLabel;
        private TextMeshProUGUI statLoadedLabel;
        private TextMeshProUGUI statTimeoutLabel;
        private TextMeshProUGUI statAirportLabel;
        // TFA-only rows (created in BuildStatsBlock, positioned in
        // ApplySettingsLayout); shown only in TFA view.
        private TextMeshProUGUI statApocalypseOpenedLabel;
        private TextMeshProUGUI statApocalypseSavedLabel;
        private TextMeshProUGUI statTfaOpenedLabel;
        private TextMeshProUGUI statTfaSavedLabel;

        private const int ConfirmMessageFontSize = 26;
        private const float ConfirmGapAboveMessage = 8f;
        private const float ConfirmGapBelowMessage = 43.2f;
        private const float ConfirmPanelWidth = 620f;
        private const float ConfirmPanelSidePadding = 18f;
        /// <summary>
        /// Static, so one set of embedded resource names is shared by every instance of the page.
        /// </summary>
        private static HashSet<string> embeddedResourceNames;

        // ---- ui page build ----
        public void Initialize(SaveManagerPlugin plugin, UIPageHandler handler, UIPage returnPage, Button templateButton)
        {
            // These assignments run on every call, even when the UI already exists, so a later
            // Initialize points the built page at a new plugin or handler.
            this.plugin = plugin;
            this.handler = handler;
            this.returnPage = returnPage;
            this.templateButton = templateButton;
            // The true argument includes inactive children, so a template whose label is currently
            // hidden still gives its text component.
            templateButtonText = templateButton != null ? templateButton.GetComponentInChildren<TMP_Text>(true) : null;
            // Runs before the uiBuilt check, so the feedback components are cached again on each
            // call, not only the first.
            CacheTemplateFeedbackComponents();

            if (!uiBuilt)
            {
                // Only the first Initialize gets here, while uiBuilt is false.
                BuildUi();
            }
        }

        // ---- page lifecycle ----
        public override void OnPageEnter()
        {
            base.OnPageEnter();
            // EventSystem.current can be null, for example when no event system exists in the
            // scene, so the selection is cleared only when one exists.
            if (EventSystem.current != null)
            {
                // Clearing the selection keeps a control from the previous visit from staying
                // focused or highlighted when the page opens again.
                EventSystem.current.SetSelectedGameObject(null);
            }

            // Rebuilds the list and closes every popup, so each entry starts on a fresh list with
            // nothing open.
            selectedExpeditionPrefix = null;
            RefreshFromSource();
        }

        public override void OnPageExit()
        {
            base.OnPageExit();
            // Press animations are stopped before the popups are hidden, so none keeps running on
            // a page that is no longer shown.
            StopAllPressAnimations();
            HideSlotActionPanel();
            HideConfirmation();
            HideNameEntryPanel();
            HideMultiNameEntryPanel();
            HideMultiEntryPanel();
        }

        public void PrepareForLoad()
        {
            // Runs the same teardown as OnPageExit but skips base.OnPageExit, so it can run before
            // a load without going through the page handler's exit.
            StopAllPressAnimations();
            HideSlotActionPanel();
            HideConfirmation();
            HideNameEntryPanel();
            HideMultiNameEntryPanel();
            HideMultiEntryPanel();

            // Deactivating the object stops Unity from calling Update. The activeSelf check skips
            // a redundant SetActive(false) when it is already off.
            if (gameObject.activeSelf) { gameObject.SetActive(false); }
        }

        private void Update()
        {
            // Uses activeInHierarchy, not activeSelf, so Update also does nothing when a parent
            // object is inactive.
            if (!gameObject.activeInHierarchy) { return; }

            // ESC dismisses the TOPMOST open sheet one layer at a time
            // (replacement picker -> multi-entry -> name entry -> confirm ->
            // slot actions) and only dismisses the page itself when no
            // sheet is open. Stock menus close their popup first too.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Only one popup closes per key press. The multi-name entry popup is checked
                // between name entry and confirmation. For example, with a confirmation open over
                // the slot action panel, the first Escape hides the confirmation, the second hides
                // the slot actions, and the third calls GoBack.
                if (replacementPickerPanel != null && replacementPickerPanel.activeSelf) { ChooseReplacement(null); }
                else if (multiEntryPanel != null && multiEntryPanel.activeSelf) { HideMultiEntryPanel(); }
                else if (nameEntryPanel != null && nameEntryPanel.activeSelf) { HideNameEntryPanel(); }
                else if (multiNameEntryPanel != null && multiNameEntryPanel.activeSelf) { HideMultiNameEntryPanel(); }
                else if (confirmPanel != null && confirmPanel.activeSelf) { HideConfirmation(); }
                else if (slotActionPanel != null && slotActionPanel.activeSelf) { HideSlotActionPanel(); }
                else { GoBack(); }
                // Returning skips the timed refresh on any frame with an Escape press, so the
                // refresh waits for the next frame without one.
                return;
            }

            // Nothing below runs until the timer expires.
            if (Time.unscaledTime < nextStatusRefresh) { return; }

            UpdateStatusLabel();

            UpdateSlotActionPanelState();
            UpdateSaveButtonsVisibility();


            // The next refresh is timed from when this one ran, not on a fixed grid. For example,
            // a refresh at 10.00 schedules the next for 10.25, giving at most four refreshes a
            // second.
            nextStatusRefresh = Time.unscaledTime + 0.25f;
        }

        public void RefreshFromSource()
        {
            // RefreshFromSource needs Initialize to have set plugin. Before that it returns
            // without touching the UI.
            if (plugin == null) { return; }

            // A TFA view-mode change means a DIFFERENT save population
            // (island maps vs expedition cards), so the old drill-down
            // target is meaningless.
            bool tfaViewNow = plugin.UiTfaView();
            // Comparing with the previous view, not checking the current view alone, clears the
            // prefix only on a change. Refreshes in the same view keep the drill-down.
            if (tfaViewNow != lastTfaViewSeen)
            {
                lastTfaViewSeen = tfaViewNow;
                selectedExpeditionPrefix = null;
            }
            // Leaving TFA view also drops any Maps-mode sidebar state.
            if (!tfaViewNow) { tfaMapsMode = false; }

            // Preserve the highlighted selection across the list rebuild
            // (refocused below if the entry still exists).
            string selectedFull = GetSelectedEntry()?.fullPath;
            // The plugin rebuilds its save list here, before any row is built from it.
            plugin.UiRefreshSaveList();
            // Main exists only while SOMETHING is selected (an expedition
            // or, in TFA Maps mode, a map) — the row's seat stays either way.
            if (mainButton != null) { mainButton.gameObject.SetActive(selectedExpeditionPrefix != null); }

            // The saved path lets the rebuild refocus the same entry when it still exists.
            // Otherwise nothing is refocused.
            RebuildSaveRows(selectedFull);
            UpdateStatusLabel();
            UpdateQuitDecisionRow();
            UpdateSaveButtonsVisibility();
            UpdateAutosaveSlotsLabel();
            // The labels and buttons are updated after the list rebuild, so they describe the new
            // list and selection.
            UpdatePauseToggleButton();
            // Every popup is closed, including the info and player-swap panels, which OnPageExit
            // leaves alone. Any refresh therefore dismisses whatever popup was open.
            HideSlotActionPanel();
            HideConfirmation();
            HideNameEntryPanel();
            HideMultiNameEntryPanel();
            HideMultiEntryPanel();
            HideInfoPanel();
            HidePlayerSwapPanel();
        }
    }
}
