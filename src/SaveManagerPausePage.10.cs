/*
 * Handles the save-slot side of the pause page: highlighting the chosen slot, the per-slot action
 * panel, confirmation dialogs, the biome replacement picker and leaving the page. Selection flows
 * from SelectSave through RefreshSlotSelectionState to ShowSlotActionPanel and
 * UpdateSlotActionPanelState. These read the shared selectedSaveIndex against displayedEntries and
 * its parallel lists of backgrounds, outlines and titles. Button handlers ask the plugin about
 * loading, saving and a pending Quit & Save choice, then act directly or through ShowConfirmation,
 * which stores the callbacks to run later. BuildReplacementPickerPanel must build the overlay
 * before ShowReplacementPicker can display it; otherwise the picker reports its default choice at
 * once.
 */
#pragma warning disable CS0618
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;
using System.Linq;
using TMPro;

namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        /// <summary>
        /// Appends three children to the row in sibling order: a fixed 10-unit gap, a 28x28 icon
        /// and a flexible spacer. It must run after the title is added to the row so the icon lands
        /// to its right. Nothing is added when there is no icon sprite or no row.
        /// </summary>
        private void AddApocalypseIconAfterTitle(Transform row, LayoutElement titleLayout)
        {
            Sprite icon = TfaBridge.GetApocalypseIcon();
            if (icon == null || row == null)
            {
                return;
            }

            if (titleLayout != null)         // keep the icon pressed against the date
            {
                // With the title no longer flexible, all slack width goes to the spacer added
                // last.
                titleLayout.flexibleWidth = 0f;
            }

            GameObject gap = new GameObject("ApocalypseGap", typeof(RectTransform), typeof(LayoutElement));
            gap.transform.SetParent(row, false);
            LayoutElement gapLayout = gap.GetComponent<LayoutElement>();
            gapLayout.minWidth = 10f;
            gapLayout.preferredWidth = 10f;

            GameObject iconObj = new GameObject("ApocalypseIcon", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            iconObj.transform.SetParent(row, false);
            Image image = iconObj.GetComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;
            // The icon does not catch pointer events, so clicks fall through to whatever lies
            // beneath it.
            image.raycastTarget = false;

            LayoutElement iconLayout = iconObj.GetComponent<LayoutElement>();
            iconLayout.minWidth = 28f;
            iconLayout.preferredWidth = 28f;
            iconLayout.minHeight = 28f;
            iconLayout.preferredHeight = 28f;

            // A flexible spacer takes up any extra row width so the icon stays
            // beside the title instead of being stretched.
            GameObject spacer = new GameObject("ApocalypseSpacer", typeof(RectTransform), typeof(LayoutElement));
            spacer.transform.SetParent(row, false);
            LayoutElement spacerLayout = spacer.GetComponent<LayoutElement>();
            spacerLayout.flexibleWidth = 1f;
        }

        /// <summary>
        /// An empty list clears the selection and closes the action panel; otherwise any index is
        /// clamped into range before repainting and opening the panel.
        /// </summary>
        private void SelectSave(int slotIndex)
        {
            if (displayedEntries.Count == 0)
            {
                selectedSaveIndex = -1;
                HideSlotActionPanel();
                return;
            }

            // With three entries, a request for 5 selects 2 and a request for -1 selects 0.
            selectedSaveIndex = Mathf.Clamp(slotIndex, 0, displayedEntries.Count - 1);
            RefreshSlotSelectionState();
            ShowSlotActionPanel();
        }

        /// <summary>
        /// Repaints every displayed slot from two facts: whether it is the selected index and
        /// whether its path matches the last loaded save. The comparison ignores case. The style
        /// lists are read by the same index as displayedEntries, and a list shorter than the
        /// entries leaves those slots' parts untouched.
        /// </summary>
        private void RefreshSlotSelectionState()
        {
            // With no plugin this is null, so no slot is drawn as the currently loaded one.
            string currentLoaded = plugin?.UiPeekLastLoadedSavePath();

            for (int index = 0; index < displayedEntries.Count; index++)
            {
                SaveListEntry entry = displayedEntries[index];
                bool selected = index == selectedSaveIndex;
                bool current = !string.IsNullOrEmpty(currentLoaded)
                    && string.Equals(entry.fullPath, currentLoaded, StringComparison.OrdinalIgnoreCase);

                // Each lookup yields null past the end of its list, and the matching block below
                // is then skipped.
                Image bg = index < displayedSlotBackgrounds.Count ? displayedSlotBackgrounds[index] : null;
                Outline outline = index < displayedSlotOutlines.Count ? displayedSlotOutlines[index] : null;
                TextMeshProUGUI title = index < displayedSlotTitles.Count ? displayedSlotTitles[index] : null;

                if (bg != null)
                {
                    // The loaded-save green takes precedence over selection, so a selected loaded
                    // slot keeps the green background and shows its selection only through outline
                    // and title.
                    if (current)
                    {
                        bg.color = new Color(0.09f, 0.42f, 0.16f, 0.55f);
                    }
                    else if (selected)
                    {
                        // Incompatible saves get a warmer brown tint in both the selected and idle
                        // states.
                        bg.color = entry.isCompatible
                            ? new Color(0.13f, 0.14f, 0.17f, 0.95f)
                            : new Color(0.22f, 0.16f, 0.11f, 0.95f);
                    }
                    else
                    {
                        bg.color = entry.isCompatible
                            ? new Color(0.08f, 0.09f, 0.11f, 0.88f)
                            : new Color(0.16f, 0.12f, 0.08f, 0.86f);
                    }
                }

                if (outline != null)
                {
                    // The outline ignores the loaded state and only tracks selection and
                    // compatibility.
                    if (selected)
                    {
                        outline.effectColor = entry.isCompatible
                            ? new Color(0.9f, 0.9f, 0.9f, 0.45f)
                            : new Color(0.92f, 0.82f, 0.64f, 0.48f);
                    }
                    else
                    {
                        outline.effectColor = entry.isCompatible
                            ? new Color(0.55f, 0.55f, 0.55f, 0.22f)
                            : new Color(0.6f, 0.5f, 0.34f, 0.22f);
                    }
                }

                if (title != null)
                {
                    // A selected title takes the template button's text colour, or white if there
                    // is no template; unselected titles use a light grey.
                    title.color = !selected
                        ? new Color(0.9f, 0.9f, 0.9f, 0.95f)
                        : templateButtonText != null
                            ? templateButtonText.color
                            : Color.white;
                }
            }
        }

        /// <summary>
        /// Returns null both when nothing is selected (-1) and when the stored index has gone stale
        /// because the list shrank.
        /// </summary>
        private SaveListEntry GetSelectedEntry()
        {
            if (selectedSaveIndex < 0 || selectedSaveIndex >= displayedEntries.Count)
            {
                return null;
            }

            return displayedEntries[selectedSaveIndex];
        }

        private void ShowSlotActionPanel()
        {
            if (slotActionPanel == null || GetSelectedEntry() == null)
            {
                return;
            }

            // Moving the panel to the last sibling draws it above the rest of the page before its
            // contents are refreshed.
            slotActionPanel.transform.SetAsLastSibling();
            slotActionPanel.SetActive(true);
            UpdateSlotActionPanelState();
        }

        private void HideSlotActionPanel()
        {
            if (slotActionPanel != null)
            {
                slotActionPanel.SetActive(false);
            }
        }

        /// <summary>
        /// Rebuilds the panel's text and buttons from current plugin state each time it is called.
        /// It does nothing while the panel is hidden, and it closes the panel if the selection no
        /// longer exists.
        /// </summary>
        private void UpdateSlotActionPanelState()
        {
            if (slotActionPanel == null || !slotActionPanel.activeSelf)
            {
                return;
            }

            SaveListEntry selectedEntry = GetSelectedEntry();
            if (selectedEntry == null)
            {
                HideSlotActionPanel();
                return;
            }

            bool isLoading = plugin != null && plugin.UiIsLoading();
            // announceReason is false so that refreshing the panel does not announce why saving is
            // blocked; the click handlers pass true instead.
            bool canSaveNow = plugin != null && plugin.UiCanSaveNow(announceReason: false);

            // While a Quit & Save decision is pending, the three buttons change roles: the primary
            // becomes OVERWRITE & QUIT, the second SAVE & QUIT, and DELETE is hidden.
            bool isQuitFlowPending = plugin != null
                                     && plugin.UiHasPendingQuitSaveDecision();

            string displayName = GetDisplaySaveName(selectedEntry);
            if (slotActionLabel != null)
            {
                if (isQuitFlowPending)
                {
                    slotActionLabel.text = $"'{displayName}'\nChoose how to finish Quit & Save.";
                }
                else if (selectedEntry.isCompatible)
                {
                    slotActionLabel.text = $"'{displayName}'\nChoose an action for this save.";
                }
                else
                {
                    // A blank or whitespace-only reason falls back to a generic message so the
                    // label never ends with an empty reason.
                    string reason = string.IsNullOrWhiteSpace(selectedEntry.incompatibilityReason)
                        ? "Incompatible save format."
                        : selectedEntry.incompatibilityReason;
                    slotActionLabel.text = $"'{displayName}'\nINCOMPATIBLE SAVE: {reason}";
                }
            }

            if (loadSelectedButton != null)
            {
                // Primary button: normally LOAD. When a Quit & Save choice is pending,
                // this becomes OVERWRITE & QUIT and must remain usable even though the
                // game has already marked isLoading during the quit handoff.
                SetButtonText(loadSelectedButton.gameObject, isQuitFlowPending ? "OVERWRITE & QUIT" : "LOAD");
                ApplyButtonLabelStyle(
                    loadSelectedButton.gameObject,
                    isQuitFlowPending
                        ? ButtonVisualStyle.Reds
                        : ButtonVisualStyle.Greens);
                ApplyButtonVisualStyle(loadSelectedButton, isQuitFlowPending
                    ? ButtonVisualStyle.Reds
                    : ButtonVisualStyle.Greens);
                // Outside the quit flow, LOAD needs a compatible save. In the quit flow,
                // compatibility is not checked, so an incompatible slot can still be the target of
                // OVERWRITE & QUIT.
                loadSelectedButton.interactable = isQuitFlowPending
                    ? !isLoading && canSaveNow
                    : !isLoading && selectedEntry.isCompatible;
            }

            if (overwriteSelectedButton != null)
            {
                SetButtonText(overwriteSelectedButton.gameObject, isQuitFlowPending ? "SAVE & QUIT" : "OVERWRITE");
                ApplyButtonLabelStyle(overwriteSelectedButton.gameObject, ButtonVisualStyle.Blues);
                ApplyButtonVisualStyle(overwriteSelectedButton, ButtonVisualStyle.Blues);
                // Overwrite does not check compatibility either; an incompatible slot can be
                // overwritten whenever saving is allowed.
                overwriteSelectedButton.interactable = !isLoading && canSaveNow;
            }

            if (deleteSelectedButton != null)
            {
                bool showDelete = !isQuitFlowPending;
                // The delete button is deactivated rather than just disabled, so it vanishes from
                // the panel during the quit flow.
                deleteSelectedButton.gameObject.SetActive(showDelete);
                if (showDelete)
                {
                    SetButtonText(deleteSelectedButton.gameObject, "DELETE");
                    ApplyButtonLabelStyle(deleteSelectedButton.gameObject, ButtonVisualStyle.Reds);
                    ApplyButtonVisualStyle(deleteSelectedButton, ButtonVisualStyle.Reds);
                    deleteSelectedButton.interactable = !isLoading;
                }
            }
        }

        /// <summary>
        /// During a pending Quit &amp; Save this button acts as OVERWRITE &amp; QUIT. Otherwise it
        /// loads the selected save only if it is compatible, and it closes the panel before either
        /// loading or asking about the Apocalypse setting.
        /// </summary>
        private void LoadSelectedClicked()
        {
            if (plugin == null)
            {
                return;
            }

            if (plugin.UiHasPendingQuitSaveDecision())
            {
                OverwriteAndQuitClicked();
                return;
            }

            SaveListEntry selectedEntry = GetSelectedEntry();
            if (selectedEntry == null || !selectedEntry.isCompatible)
            {
                return;
            }

            HideSlotActionPanel();
            // Saves for which TfaApocalypse.Has reports true go through a confirmation choice
            // instead of loading directly.
            if (TfaApocalypse.Has(selectedEntry.fullPath))
            {
                AskApocalypseLoad(selectedEntry.fullPath);
                return;
            } 
            plugin.UiLoadSave(selectedEntry.fullPath);
        }

        /// <summary>
        /// Offers a single plain LOAD when the TFA mod is missing. When the mod is installed, it
        /// offers two choices, and each records the Apocalypse choice for this path before loading
        /// it.
        /// </summary>
        private void AskApocalypseLoad(string fullPath)
        {
            if (!plugin.UiTfaInstalled())
            {
                // Can't keep it without the mod — just offer a plain load.
                ShowConfirmation(
                    "This save was made with the True Final Ascent <color=#E0A040>Apocalypse weather</color>, but the TFA mod is not installed.\n" +
                    "Load it without the Apocalypse feature?",
                    () => { plugin.UiLoadSave(fullPath); },
                    confirmLabelText: "LOAD");
                return;
            }

            // Both callbacks call UiSetApocalypseChoice before UiLoadSave, so the recorded choice
            // is in place when the load starts.
            ShowConfirmation(
                "This save was made with the True Final Ascent <color=#E0A040>Apocalypse weather</color> turned on.\n" +
                "Load it with Apocalypse on, or without?",
                () => { plugin.UiSetApocalypseChoice(fullPath, true); plugin.UiLoadSave(fullPath); },
                confirmLabelText: "WITH APOCALYPSE",
                altAction: () => { plugin.UiSetApocalypseChoice(fullPath, false); plugin.UiLoadSave(fullPath); },
                altLabelText: "WITHOUT");
        }

        /// <summary>
        /// During a pending Quit &amp; Save this closes the panel and runs Save &amp; Quit.
        /// Otherwise it asks for confirmation before overwriting the selected slot and refreshes
        /// the list afterwards.
        /// </summary>
        private void OverwriteSelectedClicked()
        {
            if (plugin == null)
            {
                return;
            }

            if (plugin.UiHasPendingQuitSaveDecision())
            {
                HideSlotActionPanel();
                SaveAndQuitClicked();
                return;
            }

            SaveListEntry selectedEntry = GetSelectedEntry();
            if (selectedEntry == null)
            {
                return;
            }

            string displayName = GetDisplaySaveName(selectedEntry);
            // The saved name hint prefers the stored metadata name; a missing, empty or
            // whitespace-only name falls back to the display name.
            string saveNameHint = selectedEntry.metadata != null && !string.IsNullOrWhiteSpace(selectedEntry.metadata.saveName)
                ? selectedEntry.metadata.saveName
                : displayName;
            // The callback captures this entry, so the overwrite targets the slot chosen at click
            // time even if the selection changes while the dialog is open.
            ShowConfirmation(
                $"Overwrite '{displayName}' with current run?\nThis will replace the existing save.",
                () =>
                {
                    plugin.UiOverwriteSave(selectedEntry.fullPath, saveNameHint);
                    RefreshFromSource();
                });
            // The action panel is closed after the dialog is set up, so only the confirmation
            // stays visible.
            HideSlotActionPanel();
        }

        /// <summary>
        /// During a pending Quit &amp; Save this cancels the quit instead of deleting anything.
        /// Otherwise it asks for confirmation, deletes the captured path and refreshes the list.
        /// </summary>
        private void DeleteSelectedClicked()
        {
            if (plugin == null)
            {
                return;
            }

            if (plugin.UiHasPendingQuitSaveDecision())
            {
                HideSlotActionPanel();
                CancelQuitClicked();
                return;
            }

            SaveListEntry selectedEntry = GetSelectedEntry();
            if (selectedEntry == null)
            {
                return;
            }

            string displayName = GetDisplaySaveName(selectedEntry);
            ShowConfirmation(
                $"Delete '{displayName}' permanently?\nThis cannot be undone.",
                () =>
                {
                    plugin.UiDeleteSave(selectedEntry.fullPath);
                    RefreshFromSource();
                });
            HideSlotActionPanel();
        }

        /// <summary>
        /// Saving blocked by the plugin (announced with its reason) only refreshes the status
        /// label; a successful quick save refreshes the list so the new slot appears.
        /// </summary>
        private void QuickSaveClicked()
        {
            if (plugin == null)
            {
                return;
            }

            if (!plugin.UiCanSaveNow(announceReason: true))
            {
                UpdateStatusLabel();
                return;
            }

            plugin.UiQuickSave();
            RefreshFromSource();
        }

        /// <summary>
        /// Runs the same save check with announcement, then opens the name prompt prefilled with
        /// the plugin's default file name. The named save happens only when the prompt's callback
        /// receives a name.
        /// </summary>
        private void SaveClicked()
        {
            if (plugin == null)
            {
                return;
            }

            if (!plugin.UiCanSaveNow(announceReason: true))
            {
                UpdateStatusLabel();
                return;
            }

            OpenNameEntryPanel("ENTER SAVE NAME", plugin.UiBuildDefaultSaveFileName(), name =>
            {
                plugin.UiNamedSave(name);
            }, 64);
        }

        /// <summary>
        /// Clearing selectedExpeditionPrefix and closing every overlay before the refresh rebuilds
        /// the list from the expedition level.
        /// </summary>
        private void GoToExpeditionList()
        {
            selectedExpeditionPrefix = null;
            HideSlotActionPanel();
            HideConfirmation();
            HideNameEntryPanel();
            RefreshFromSource();
        }

        /// <summary>
        /// Closes every overlay, then drops any pending Quit &amp; Save so the decision is not left
        /// open after the page closes. Finally it swaps back to returnPage.
        /// </summary>
        private void GoBack()
        {
            HideSlotActionPanel();
            HideConfirmation();
            HideNameEntryPanel();
            HideMultiNameEntryPanel();
            HideMultiEntryPanel();

            // Cancelling here means backing out of the page also backs out of the quit flow.
            if (plugin != null && plugin.UiHasPendingQuitSaveDecision())
            {
                plugin.UiCancelPendingQuit();
            }

            // The direct deactivate/activate runs first in its own try, so a failure there is only
            // logged and the handler transition below is still attempted.
            try
            {
                if (gameObject != null)
                {
                    gameObject.SetActive(false);
                }

                if (returnPage != null)
                {
                    returnPage.gameObject.SetActive(true);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Manual UI back transition failed: " + e.Message);
            }

            try
            {
                if (handler != null && returnPage != null)
                {
                    handler.TransistionToPage(returnPage, new SetActivePageTransistion());
                }
            }
            catch
            {
                // Manual transition above is the primary path; handler transition is best-effort.
            }
        }

        /// <summary>
        /// Builds the picker hidden, as a full-screen dim overlay holding a centred 780x660 window.
        /// The window stacks a title, a summary label, a scrolling list of level buttons, a gap and
        /// a two-button row. Its panel, label and content fields must be set here before
        /// ShowReplacementPicker can use them.
        /// </summary>
        private void BuildReplacementPickerPanel()
        {
            // Reading .gameObject from a GameObject returns the same object.
            replacementPickerPanel = new GameObject(
                "ReplacementPickerOverlay",
                typeof(RectTransform),
                typeof(Image), typeof(LayoutElement)).gameObject;
            RectTransform overlayRt = replacementPickerPanel.GetComponent<RectTransform>();
            overlayRt.SetParent(rootContainer, false);
            overlayRt.anchorMin = Vector2.zero;
            overlayRt.anchorMax = Vector2.one;
            overlayRt.offsetMin = Vector2.zero;
            overlayRt.offsetMax = Vector2.zero;
            // Keep the overlay out of the parent layout so showing it doesn't reflow the page.
            replacementPickerPanel.GetComponent<LayoutElement>().ignoreLayout = true;
            Image overlayImg = replacementPickerPanel.GetComponent<Image>();
            overlayImg.color = new Color(0f, 0f, 0f, 0.72f);
            // A raycast-target overlay absorbs clicks, so the page beneath cannot be used while
            // the picker is open.
            overlayImg.raycastTarget = true;

            GameObject windowObj = new GameObject(
                "ReplacementPickerWindow",
                typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            RectTransform windowRt = windowObj.GetComponent<RectTransform>();
            windowRt.SetParent(overlayRt, false);
            windowRt.anchorMin = new Vector2(0.5f, 0.5f);
            windowRt.anchorMax = new Vector2(0.5f, 0.5f);
            windowRt.pivot = new Vector2(0.5f, 0.5f);
            windowRt.sizeDelta = new Vector2(780f, 660f);

            Image windowImg = windowObj.GetComponent<Image>();
            windowImg.color = new Color(0.04f, 0.30f, 0.22f, 1f);
            windowImg.sprite = GetRoundedRectSprite(24);
            windowImg.type = Image.Type.Sliced;
            windowImg.fillCenter = true;

            // Add rounded border on top of window background
            GameObject windowBorderObj = new GameObject(
                "ReplacementPickerBorder",
                typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            RectTransform windowBorderRt = windowBorderObj.GetComponent<RectTransform>();
            windowBorderRt.SetParent(windowRt, false);
            // The border ignores the vertical layout so it can stretch over the whole window
            // instead of taking a slot in the stack.
            windowBorderObj.GetComponent<LayoutElement>().ignoreLayout = true;
            windowBorderRt.anchorMin = Vector2.zero;
            windowBorderRt.anchorMax = Vector2.one;
            windowBorderRt.offsetMin = Vector2.zero;
            windowBorderRt.offsetMax = Vector2.zero;
            Image windowBorderImg = windowBorderObj.GetComponent<Image>();
            windowBorderImg.sprite = GetRoundedBorderSprite(24, 2);
            windowBorderImg.type = Image.Type.Sliced;
            windowBorderImg.fillCenter = true;
            windowBorderImg.color = LevelPickerBorderColor;
            windowBorderImg.raycastTarget = false;
            // As first child it is drawn after the window's own image but beneath every later
            // child.
            windowBorderObj.transform.SetAsFirstSibling();

            VerticalLayoutGroup windowVlg = windowObj.GetComponent<VerticalLayoutGroup>();
            windowVlg.spacing = 10f;
            windowVlg.padding = new RectOffset(18, 18, 16, 16);
            windowVlg.childControlHeight = true;
            windowVlg.childControlWidth = true;
            windowVlg.childForceExpandHeight = false;
            windowVlg.childForceExpandWidth = true;

            TextMeshProUGUI title = CreateMultiEntryLabel(windowRt, "Select Biomes to Load",
                new Color(0.72f, 0.59f, 0.33f, 1f), 36f, 48f);

            replacementPickerLabel = CreateLabel(windowRt, string.Empty, LevelPickerSummaryHeight,
                TextAlignmentOptions.Top, 18);
            replacementPickerLabel.textWrappingMode = TextWrappingModes.Normal;
            replacementPickerLabel.overflowMode = TextOverflowModes.Overflow;

            GameObject listObj = new GameObject(
                "ReplacementPickerList",
                typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            RectTransform listRt = listObj.GetComponent<RectTransform>();
            listRt.SetParent(windowRt, false);
            Image listImg = listObj.GetComponent<Image>();
            listImg.color = new Color(0f, 0f, 0f, 0.95f);
            listImg.sprite = GetRoundedRectSprite(12);
            listImg.type = Image.Type.Sliced;
            listImg.fillCenter = true;

            LayoutElement listLayout = listObj.GetComponent<LayoutElement>();
            // The list asks for 380 units, never shrinks below 220, and takes any spare window
            // height through flexibleHeight.
            listLayout.preferredHeight = 380f;
            listLayout.minHeight = 220f;
            listLayout.flexibleHeight = 1f;

            ScrollRect scroll = listObj.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 32f;

            GameObject viewportObj = new GameObject(
                "Viewport",
                typeof(RectTransform), typeof(Image), typeof(Mask));
            RectTransform viewportRt = viewportObj.GetComponent<RectTransform>();
            viewportRt.SetParent(listRt, false);
            viewportRt.anchorMin = Vector2.zero;
            viewportRt.anchorMax = Vector2.one;
            viewportRt.offsetMin = new Vector2(10f, 10f);
            // The viewport is inset 10 units on the left, top and bottom but 28 on the right,
            // leaving a strip for the scrollbar attached to the list.
            viewportRt.offsetMax = new Vector2(-28f, -10f);

            Image viewportImg = viewportObj.GetComponent<Image>();
            viewportImg.color = new Color(0f, 0f, 0f, 0.12f);
            // Hiding the mask graphic keeps the clipping while leaving the faint viewport tint
            // undrawn.
            viewportObj.GetComponent<Mask>().showMaskGraphic = false;

            GameObject contentObj = new GameObject(
                "Content",
                typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            replacementPickerContent = contentObj.GetComponent<RectTransform>();
            replacementPickerContent.SetParent(viewportRt, false);
            // Anchored to the top edge and stretched across, with a top pivot, so the content
            // grows downward and the list starts scrolled to its first button.
            replacementPickerContent.anchorMin = new Vector2(0f, 1f);
            replacementPickerContent.anchorMax = new Vector2(1f, 1f);
            replacementPickerContent.pivot = new Vector2(0.5f, 1f);
            replacementPickerContent.offsetMin = new Vector2(2f, 0f);
            replacementPickerContent.offsetMax = new Vector2(-2f, 0f);

            VerticalLayoutGroup contentVlg = contentObj.GetComponent<VerticalLayoutGroup>();
            contentVlg.spacing = 8f;
            contentVlg.padding = new RectOffset(2, 2, 2, 2);
            contentVlg.childControlHeight = true;
            contentVlg.childControlWidth = true;
            contentVlg.childForceExpandHeight = false;
            contentVlg.childForceExpandWidth = true;

            ContentSizeFitter fitter = contentObj.GetComponent<ContentSizeFitter>();
            // The content's height follows the preferred height of its buttons, and that height is
            // what ScrollRect scrolls through.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            // Add a conventional vertical scrollbar for pointer/drag scrolling. Wheel
            // input is still enabled by ScrollRect for pointer scroll where possible.
            Scrollbar levelScrollbar = CreateVerticalScrollbar(listRt);

            scroll.viewport = viewportRt;
            scroll.content = replacementPickerContent;
            scroll.verticalScrollbar = levelScrollbar;

            // Added after the viewport and scrollbar, so the border is drawn over them; raycasts
            // are off so it does not block scrolling or clicks.
            GameObject listBorderObj = new GameObject(
                "ReplacementPickerListBorder",
                typeof(RectTransform), typeof(Image));
            RectTransform listBorderRt = listBorderObj.GetComponent<RectTransform>();
            listBorderRt.SetParent(listRt, false);
            listBorderRt.anchorMin = Vector2.zero;
            listBorderRt.anchorMax = Vector2.one;
            listBorderRt.offsetMin = Vector2.zero;
            listBorderRt.offsetMax = Vector2.zero;
            Image listBorderImg = listBorderObj.GetComponent<Image>();
            listBorderImg.sprite = GetRoundedBorderSprite(12, 2);
            listBorderImg.type = Image.Type.Sliced;
            listBorderImg.fillCenter = true;
            listBorderImg.color = LevelPickerBorderColor;
            listBorderImg.raycastTarget = false;

            // This 8-unit gap adds to the window's 10-unit spacing on each side, separating the
            // list from the buttons.
            GameObject gapObj = new GameObject("ListToButtonsGap", typeof(RectTransform), typeof(LayoutElement));
            gapObj.transform.SetParent(windowRt, false);
            LayoutElement gapLayout = gapObj.GetComponent<LayoutElement>();
            gapLayout.minHeight = 8f;
            gapLayout.preferredHeight = 8f;
            gapLayout.flexibleHeight = 0f;

            RectTransform buttonsRow = CreateRow(windowRt, 42f);
            HorizontalLayoutGroup buttonsHlg = buttonsRow.GetComponent<HorizontalLayoutGroup>();
            if (buttonsHlg != null)
            {
                buttonsHlg.childAlignment = TextAnchor.MiddleCenter;
                buttonsHlg.spacing = SettingsButtonRowGap;
            }

            // CANCEL LOAD reports null. USE AUTOMATIC PICK reports the default scene saved by the
            // latest ShowReplacementPicker call, which is null when no option was marked default.
            CreateButton(buttonsRow, "CANCEL LOAD", () => ChooseReplacement(null), 180f, ButtonVisualStyle.Reds);
            CreateButton(buttonsRow, "USE AUTOMATIC PICK", () => ChooseReplacement(replacementPickerDefaultScene), 260f, ButtonVisualStyle.Greens);

            // The picker starts hidden and is shown only by ShowReplacementPicker.
            replacementPickerPanel.SetActive(false);
        }

        /// <summary>
        /// Picks the first default option as the automatic choice. If the picker was never built,
        /// it invokes onChoose with that choice at once, so the caller always gets an answer.
        /// Otherwise it stores the callback, rebuilds the button list and shows the overlay.
        /// options must not be null.
        /// </summary>
        internal void ShowReplacementPicker(string summary, List<SaveManagerPlugin.ReplacementLevelOption> options, Action<string> onChoose)
        {
            string defaultScene = null;
            for (int i = 0; i < options.Count; i++)
            {
                if (options[i].isDefault)
                {
                    defaultScene = options[i].scene;
                    break;
                }
            }

            if (replacementPickerPanel == null || replacementPickerContent == null)
            {
                onChoose?.Invoke(defaultScene);
                return;
            }

            replacementPickerAction = onChoose;
            replacementPickerDefaultScene = defaultScene;
            replacementPickerLabel.text = summary;

            // Destroy takes effect at the end of the frame, so old buttons linger until then while
            // the new ones are appended after them.
            for (int i = replacementPickerContent.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(replacementPickerContent.GetChild(i).gameObject);
            }

            // Buttons are numbered from 1 in the order of options.
            int index = 1;
            foreach (SaveManagerPlugin.ReplacementLevelOption option in options)
            {
                // Each button's callback captures its own option's scene.
                string scene = option.scene;
                // A default, already loaded option ends with "  [recommended]  [loaded]", so its
                // label reads "1.  <scene>   <biomes>  [recommended]  [loaded]".
                string suffix = (option.isDefault ? "  [recommended]" : string.Empty)
                              + (option.isCurrent ? "  [current level]" : string.Empty)
                              + (option.loaded ? "  [loaded]" : "  [needs bundle load]");
                // The default option is green; among the rest, loaded options are cream and those
                // needing a bundle load are blue.
                ButtonVisualStyle style = option.isDefault
                    ? ButtonVisualStyle.Greens
                    : (option.loaded ? ButtonVisualStyle.Cream : ButtonVisualStyle.Blues);

                CreatePlainRoundedButton(replacementPickerContent,
                    index + ".  " + scene + "   " + option.biomes + suffix,
                    () => ChooseReplacement(scene),
                    600f, LevelPickerButtonHeight, style,
                    cornerRadius: 9, sidePadding: 18f, spacing: 14f, leftAlign: true);
                index++;
            }

            // Moved to last sibling so the overlay covers everything else under its parent.
            replacementPickerPanel.transform.SetAsLastSibling();
            replacementPickerPanel.SetActive(true);
        }

        /// <summary>
        /// Clears the stored callback before hiding the overlay and invoking it, so a repeated
        /// click cannot fire it twice. A callback that opens a new picker also keeps its freshly
        /// stored action.
        /// </summary>
        private void ChooseReplacement(string scene)
        {
            Action<string> chosen = replacementPickerAction;
            replacementPickerAction = null;
            if (replacementPickerPanel != null)
            {
                replacementPickerPanel.SetActive(false);
            }
            chosen?.Invoke(scene);
        }

        /// <summary>
        /// Adds a fixed-height, non-flexible empty row to a vertical layout.
        /// </summary>
        private static void CreateConfirmSpacer(Transform parent, float height)
        {
            GameObject spacer = new GameObject("Spacer", typeof(RectTransform), typeof(LayoutElement));
            spacer.transform.SetParent(parent, false);
            LayoutElement layout = spacer.GetComponent<LayoutElement>();
            layout.minHeight = height;
            layout.preferredHeight = height;
            layout.flexibleHeight = 0f;
        }

        /// <summary>
        /// Stores the confirm and alternate callbacks for the dialog's buttons, then sets up the
        /// buttons. Passing altAction switches to two-choice mode: the alternate button is shown
        /// and both buttons are 210 wide. Otherwise the confirm button is 146 wide and the
        /// alternate is hidden. Empty labels fall back to CONFIRM and ALT.
        /// </summary>
        private void ShowConfirmation(string message, Action action, string confirmLabelText = null,
            Action altAction = null, string altLabelText = null)
        {
            confirmAction = action;
            confirmAltAction = altAction;
            bool twoChoice = altAction != null;

            if (confirmYesButton != null)
            {
                SetButtonText(confirmYesButton.gameObject, string.IsNullOrEmpty(confirmLabelText) ? "CONFIRM" : confirmLabelText);
                SetConfirmButtonWidth(confirmYesButton, twoChoice ? 210f : 146f);
            }

            if (confirmAltButton != null)
            {
                confirmAltButton.gameObject.SetActive(twoChoice);
                if (twoChoice)
                {
                    SetButtonText(confirmAltButton.gameObject, altLabelText ?? "ALT");
                    // Keep both buttons the same width as each other.
                    SetConfirmButtonWidth(confirmAltButton, 210f);
                }
            }

            if (confirmLabel != null)
            {
                confirmLabel.text = message;

                // A long message wraps to several lines, so size the label to its
                // wrapped height before the layout rebuild below.
                const float confirmLabelWidth = 584f;
                // Measures the message wrapped at the label's 584-unit width and rounds up, e.g.
                // 71.3 becomes 72, so the last line is not clipped.
                float wrappedHeight = Mathf.Ceil(confirmLabel.GetPreferredValues(message, confirmLabelWidth, 0f).y);
                LayoutElement confirmLabelLayout = confirmLabel.GetComponent<LayoutElement>();
                if (confirmLabelLayout != null)
                {
                    confirmLabelLayout.minHeight = wrappedHeight;
                    confirmLabelLayout.preferredHeight = wrappedHeight;
                }
            }

            if (confirmPanel != null)
            {
                // The dialog goes to the front before it is activated, so it sits over any slot
                // panel or picker under the same parent.
                confirmPanel.transform.SetAsLastSibling();
                confirmPanel.SetActive(true);

                // Rebuild the dialog's layout immediately so its geometry reflects
                // the new label height in the same frame.
                if (confirmPanel.transform.childCount > 0)
                {
                    // Only the first child is rebuilt, so the dialog window must stay the confirm
                    // panel's first child for the new label height to apply this frame.
                    var confirmRt = confirmPanel.transform.GetChild(0) as RectTransform;
                    if (confirmRt != null)
                    {
                        LayoutRebuilder.ForceRebuildLayoutImmediate(confirmRt);
                    }
                }
            }
        }
    }
}
#pragma warning restore CS0618
