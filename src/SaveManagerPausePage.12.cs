using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.UI;
using Debug = UnityEngine.Debug;

namespace GarreLor {
// Pause-menu page for managing expedition saves.
internal sealed partial class SaveManagerPausePage : UIPage {
  private SaveManagerPlugin plugin;
  private UIPageHandler handler;
  private UIPage returnPage;
  private Button templateButton;  // used to clone styled buttons
  private TMP_Text templateButtonText;
  private bool uiBuilt;

  private RectTransform rootContainer;
  private TextMeshProUGUI statusLabel;
  private TextMeshProUGUI updateNoticeLabel;
  private RectTransform quitDecisionRow;
  private RectTransform standardSaveRow;
  private string selectedExpeditionPrefix;  // "Expedition_N" of the entered expedition, or null = main menu
  private Button mainButton;
  private Button autosaveSlotsButton;
  private Button pauseToggleButton;
  private Button returnToAirportButton;
  private Button tfaViewButton;
  private Button tfaMapsButton;
  private GameObject infoPanel;
  private TextMeshProUGUI tfaDetectedLabel;   // shows "TFA detected"/"not detected"; toggled with the TFA view
  private Image headerIconImage;              // icon beside the header text; shown in TFA view
  private bool tfaMapsMode;  // subview flipped by the Maps button
  private bool lastTfaViewSeen;  // TFA view last applied to the page; reset on change
  private Button quickSaveButton;
  private Button saveButton;
  private TextMeshProUGUI sectionHeaderLabel;

  // Expedition note: a custom-note banner pinned under the title, with a matching pill
  // button in the main menu.
  private const int ExpeditionNoteBannerMaxChars = 48;
  private const float ExpeditionNotePillIconSize = 58f;
  private const float ExpeditionNotePillIconInset = 4f;    // gap between the pill's left edge and icon
  private const float ExpeditionNotePillHeight = 60f;
  private const float ExpeditionNotePillWidth = 800f;
  private const int ExpeditionNotePillFontSize = 34;
  private const float StatusRowDefaultHeight = 58f;
  private LayoutElement statusRowElement;
  private RectTransform expeditionNoteBanner;
  private TextMeshProUGUI expeditionNoteBannerLabel;
  private Button multiEntryNoteColorButton;
  private GameObject multiEntryNoteColorList;
  private Image multiEntryNoteColorPreview;       // color swatch matching the current pending choice
  private TextMeshProUGUI multiEntryNoteColorPreviewGlyph;
  private Image expeditionNoteBannerCrayon;
  private RectTransform saveListContent;  // container for the dynamic save-row buttons
  private GameObject slotActionPanel;
  private TextMeshProUGUI slotActionLabel;
  private Button loadSelectedButton;
  private Button overwriteSelectedButton;
  private Button deleteSelectedButton;
  private GameObject confirmPanel;
  private GameObject replacementPickerPanel;
  private TextMeshProUGUI replacementPickerLabel;
  private RectTransform replacementPickerContent;
  private Action<string> replacementPickerAction;
  private string replacementPickerDefaultScene;
  private Button multiEntryAskReplacementButton;
  private bool pendingAskReplacement;
  private TextMeshProUGUI confirmLabel;
  private Action confirmAction;
  private Action confirmAltAction;
  private Button confirmYesButton;
  private Button confirmAltButton;
  private GameObject nameEntryPanel;
  private GameObject multiNameEntryPanel;
  private GameObject multiEntryPanel;
  private TMP_InputField multiEntrySlotsInput;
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
  private Button multiEntryFlareRingButton;
  private bool pendingFlareRingEnabled;
  private Button multiEntryFlareColorButton;
  private TMP_InputField multiEntryFlareCountInput;
  private Button multiEntryFanfareButton;
  private Button multiEntryTimeoutTextButton;
  private Button multiEntryTimeoutTimerButton;
  private TMP_InputField multiEntryBannerSizeInput;
  private Button multiEntryContinueKeyButton;
  private Button multiEntryNonSavedButton;
  private Button multiEntryFlareSoundButton;
  private bool pendingFlareSoundEnabled;
  private bool pendingFanfareEnabled;
  private GameObject multiEntryFlareColorList;
  private TMP_InputField nameEntryInput;
  private TMP_InputField nameEntryInput1;
  private TMP_InputField nameEntryInput2;
  private TMP_InputField nameEntryInput3;
  private TMP_InputField nameEntryInput4;
  private TMP_InputField nameEntryInput5;
  private TextMeshProUGUI nameEntryTitle;
  private TextMeshProUGUI nameEntryTitle1;
  private TextMeshProUGUI nameEntryTitle2;
  private TextMeshProUGUI nameEntryTitle3;
  private TextMeshProUGUI nameEntryTitle4;
  private TextMeshProUGUI nameEntryTitle5;
  private Action<string> nameEntryConfirmAction;
  private Action<string, string, string, string, string> nameEntryMultiConfirmAction;
  private float nextStatusRefresh;
  private MonoBehaviour templateClickSfxComponent;
  private MethodInfo templateClickSfxPlayMethod;
  private MonoBehaviour templateHoverFeedbackComponent;
  private MethodInfo templateHoverOnClickMethod;

  private const string InfoCoffeeUrl = "https://ko-fi.com/exampleauthor";
  private const string InfoIssuesUrl = "https://github.com/exampleauthor/ExpeditionSaveManager/issues";
  private const string InfoDiscussionsUrl = "https://github.com/exampleauthor/ExpeditionSaveManager/discussions";

  private const float SettingsButtonRowGap = 12f;
  private const int RoundedRectRadius = 16;
  private const float ToggleButtonHeight = 32f;
  private const float PopupColorButtonWidth = 100f;
  private const int SettingsPanelCornerRadius = 24;
  private const float SettingsPanelWidth = 1090f;
  private const int LevelPickerCornerRadius = 24;
  private const int LevelPickerBorderThickness = 2;
  private const int LevelPickerListCornerRadius = 12;
  private const int LevelPickerButtonCornerRadius = 9;
  private const float LevelPickerButtonHeight = 38f;
  private const float LevelPickerTextFontSize = 18f;
  private const float LevelPickerSummaryHeight = 72f;
  private const float LevelPickerListToButtonsGap = 8f;
  private const float LevelPickerButtonFontSize = 18f;
  private const int SettingsPanelBorderThickness = 3;
  private const int NameEntryCornerRadius = 22;
  private const int NameEntryBorderThickness = 3;
  private const int MainListCornerRadius = 12;
  private TextMeshProUGUI statOpenedLabel;
  private TextMeshProUGUI statSavedLabel;
  private TextMeshProUGUI statAutosavedLabel;
  private TextMeshProUGUI statManualSavedLabel;
  private TextMeshProUGUI statLoadedLabel;
  private TextMeshProUGUI statTimeoutLabel;
  private TextMeshProUGUI statAirportLabel;
  private TextMeshProUGUI statApocalypseOpenedLabel;
  private TextMeshProUGUI statApocalypseSavedLabel;
  private TextMeshProUGUI statTfaOpenedLabel;
  private TextMeshProUGUI statTfaSavedLabel;

  // Confirm popup layout. Gaps and message font are fixed so the popup stays visually
  // consistent everywhere; panel width is fixed at ConfirmPanelWidth.
  private const int ConfirmMessageFontSize = 26;
  private const float ConfirmGapAboveMessage = 8f;
  private const float ConfirmGapBelowMessage = 43.2f;  // extra clearance under the message
  private const float ConfirmPanelWidth = 620f;
  private const float ConfirmPanelSidePadding = 18f;

  public void Initialize(SaveManagerPlugin plugin, UIPageHandler handler, UIPage returnPage, Button templateButton) {
    this.plugin = plugin;
    this.handler = handler;
    this.returnPage = returnPage;
    this.templateButton = templateButton;
    this.templateButtonText = templateButton != null ? templateButton.GetComponentInChildren<TMP_Text>(true) : null;
    CacheTemplateFeedbackComponents();
    if (!this.uiBuilt) {
      this.BuildUi();
    }
  }

  public override void OnPageEnter() {
    base.OnPageEnter();
    // Clear selection from the button that opened this page so pressing up on a gamepad
    // doesn't land on a button now hidden behind us.
    if (EventSystem.current != null) {
      EventSystem.current.SetSelectedGameObject(null);
    }
    this.RefreshFromSource();
  }

  public override void OnPageExit() {
    base.OnPageExit();
    this.StopAllPressAnimations();
    this.HideSlotActionPanel();
    this.HideConfirmation();
    this.HideNameEntryPanel();
    this.HideMultiNameEntryPanel();
    this.HideMultiEntryPanel();
  }

  // Immediately restore/hide the transient sub-panels before the actual save/load starts.
  public void PrepareForLoad() {
    this.StopAllPressAnimations();
    this.HideSlotActionPanel();
    this.HideConfirmation();
    this.HideNameEntryPanel();
    this.HideMultiNameEntryPanel();
    this.HideMultiEntryPanel();
    if (this.gameObject.activeSelf) {
      this.gameObject.SetActive(false);
    }
  }

  private void Update() {
    if (!this.gameObject.activeInHierarchy) {
      return;
    }

    if (Input.GetKeyDown(KeyCode.Escape)) {
      if (this.replacementPickerPanel != null && this.replacementPickerPanel.activeSelf) {
        this.ChooseReplacement(null);
        return;
      }
      if (this.multiEntryPanel != null && this.multiEntryPanel.activeSelf) {
        this.HideMultiEntryPanel();
        return;
      }
      if (this.nameEntryPanel != null && this.nameEntryPanel.activeSelf) {
        this.HideNameEntryPanel();
        return;
      }
      if (this.multiNameEntryPanel != null && this.multiNameEntryPanel.activeSelf) {
        this.HideMultiNameEntryPanel();
        return;
      }
      if (this.confirmPanel != null && this.confirmPanel.activeSelf) {
        this.HideConfirmation();
        return;
      }
      if (this.slotActionPanel != null && this.slotActionPanel.activeSelf) {
        this.HideSlotActionPanel();
        return;
      }
      this.GoBack();
      return;
    }

    if (Time.unscaledTime < this.nextStatusRefresh) {
      return;
    }

    this.UpdateStatusLabel();
    // Recompute row-selection visibility so buttons that become unavailable re-gray even
    // when the user is hovering over the row whose selection changes.
    this.UpdateSlotActionPanelState();
    this.UpdateSaveButtonsVisibility();
    this.nextStatusRefresh = Time.unscaledTime + 0.25f;
  }

  // Called each time the page becomes active so the slot list reflects what's on disk.
  public void RefreshFromSource() {
    if (this.plugin == null) {
      return;
    }
    bool tfaNow = this.plugin.UiTfaView();
    if (tfaNow != this.lastTfaViewSeen) {
      // Detection changed since the page was last shown: drop the level choice so it
      // re-resolves to main.
      this.lastTfaViewSeen = tfaNow;
      this.selectedExpeditionPrefix = null;
    }
    if (!tfaNow) {
      this.tfaMapsMode = false;
    }
    // Preserve the highlighted row across rebuilds when it still exists.
    string keepSelection = this.GetSelectedEntry()?.fullPath;
    this.plugin.UiRefreshSaveList();
    if (this.mainButton != null) {
      this.mainButton.gameObject.SetActive(this.selectedExpeditionPrefix != null);
    }
    this.RebuildSaveRows(keepSelection);
    this.UpdateStatusLabel();
    this.UpdateQuitDecisionRow();
    this.UpdateSaveButtonsVisibility();
    this.UpdateAutosaveSlotsLabel();
    this.UpdatePauseToggleButton();
    this.HideSlotActionPanel();
    this.HideConfirmation();
    this.HideNameEntryPanel();
    this.HideMultiNameEntryPanel();
    this.HideMultiEntryPanel();
    this.HideInfoPanel();
  }
}
}
