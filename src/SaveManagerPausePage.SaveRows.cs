/*
 * Builds and drives the rows of a saved-run list and the action panel that acts on the chosen row.
 * BuildSaveSlot creates one clickable row per entry and records its background, outline and title
 * in three lists that run parallel to displayedEntries. Clicking a row calls SelectSave, which
 * recolours every row and opens the action panel. The panel's buttons hand the chosen save's path
 * to the plugin for load, overwrite or delete, and each change that alters the files calls
 * RefreshFromSource. While a Quit & Save decision is pending, the same three buttons are
 * relabelled and routed to the quit flows instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Zorro.UI;

namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        // Build one save row: title and saved-time badge on top, run details below.
        private void BuildSaveSlot(int slotIndex, SaveListEntry entry)
        {
            GameObject slotObj = new GameObject(
                "SaveSlot",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(Outline),
                typeof(VerticalLayoutGroup),
                typeof(LayoutElement)
            );
            RectTransform slot = slotObj.GetComponent<RectTransform>();
            slot.SetParent(saveListContent, false);
            Image slotBg = slotObj.GetComponent<Image>();
            Outline slotOutline = slotObj.GetComponent<Outline>();
            slotOutline.effectDistance = new Vector2(1f, -1f);
            slotOutline.useGraphicAlpha = true;
            LayoutElement slotLayout = slotObj.GetComponent<LayoutElement>();
            // These two checks call the same formatters used further down, so the height reserved
            // here matches the optional labels that are actually added.
            bool hasFirstLine = !string.IsNullOrEmpty(SaveManagerPlugin.FormatPlayerNamesLine(entry));
            bool hasFogLine = !string.IsNullOrEmpty(SaveManagerPlugin.FormatFogProgressLine(entry.metadata));
            // The icon is offered only for compatible entries that have metadata, and only when
            // UiTfaView is false; the same flag adds the right-click handler and the label margin
            // below.
            bool wantVariantIcon = plugin != null && entry != null && entry.metadata != null && entry.isCompatible && !plugin.UiTfaView();
            // Extra height for the incompatibility banner and for each optional info line.
            float slotMinHeight = (entry.isCompatible ? 128f : 148f)
                + (hasFirstLine ? 22f : 0f) + (hasFogLine ? 22f : 0f);
            if (wantVariantIcon)
            {
                slotMinHeight = Mathf.Max(slotMinHeight, 152f); // leave room for the fixed icon corner
            }
            // Reserve a strip on the right of the info labels so they don't run under the icon.
            Vector4 iconInfoMargin = wantVariantIcon ? new Vector4(0f, 0f, 112f, 0f) : Vector4.zero;
            // Worked example: a compatible row with both optional lines is 128 + 22 + 22 = 172. A
            // compatible row with neither line but with an icon is raised from 128 to 152. An
            // incompatible row with no optional lines is 148.
            slotLayout.minHeight = slotMinHeight;
            slotLayout.preferredHeight = slotMinHeight;
            VerticalLayoutGroup slotVLayout = slotObj.GetComponent<VerticalLayoutGroup>();
            slotVLayout.spacing = 3f;
            slotVLayout.padding = new RectOffset(12, 12, 9, 8);
            slotVLayout.childControlHeight = true;
            slotVLayout.childControlWidth = true;
            slotVLayout.childForceExpandHeight = false;
            slotVLayout.childForceExpandWidth = true;
            Button slotButton = slotObj.GetComponent<Button>();
            slotButton.transition = Selectable.Transition.ColorTint;
            ColorBlock slotColors = new ColorBlock();
            slotColors.normalColor = Color.white;
            slotColors.highlightedColor = new Color(1f, 1f, 1f, 1f);
            slotColors.pressedColor = new Color(0.92f, 0.92f, 0.92f, 1f);
            slotColors.selectedColor = new Color(1f, 1f, 1f, 1f);
            slotColors.disabledColor = Color.white;
            slotColors.colorMultiplier = 1f;
            slotColors.fadeDuration = 0.08f;
            slotButton.colors = slotColors;
            Navigation slotNav = slotButton.navigation;
            slotNav.mode = Navigation.Mode.None;
            slotButton.navigation = slotNav;
            // The closure captures slotIndex by value, so each row selects its own position in
            // displayedEntries.
            slotButton.onClick.RemoveAllListeners();
            slotButton.onClick.AddListener(() =>
            {
                PlayButtonFeedback(slot);
                SelectSave(slotIndex);
            });

            RectTransform rowTop = CreateRow(slot, 28f);
            HorizontalLayoutGroup rowTopLayout = rowTop.GetComponent<HorizontalLayoutGroup>();
            rowTopLayout.spacing = 8f;
            rowTopLayout.childForceExpandWidth = false;
            rowTopLayout.childControlWidth = true;
            rowTopLayout.childControlHeight = true;

            string displaySaveName = GetDisplaySaveName(entry);
            TextMeshProUGUI saveTitleLabel = CreateLabel(rowTop, displaySaveName, 28f, TextAlignmentOptions.Left, 19);
            saveTitleLabel.fontStyle = FontStyles.Normal;
            LayoutElement titleLayout = saveTitleLabel.GetComponent<LayoutElement>();
            if (titleLayout != null)
            {
                // The title takes the leftover width so the fixed 236-wide badge is pushed to the
                // right end of the row.
                titleLayout.flexibleWidth = 1f;
            }
            // This runs before the badge is created, so the row's children end up as title, gap,
            // icon, spacer, badge.
            if (entry != null && TfaApocalypse.Has(entry.fullPath))
            {
                AddApocalypseIconAfterTitle(rowTop, titleLayout);
            }

            GameObject resultBadgeObj = new GameObject(
                "SavedBadge",
                typeof(RectTransform),
                typeof(Image),
                typeof(LayoutElement)
            );
            RectTransform resultBadge = resultBadgeObj.GetComponent<RectTransform>();
            resultBadge.SetParent(rowTop, false);
            Image resultBadgeImage = resultBadgeObj.GetComponent<Image>();
            resultBadgeImage.color = entry.isCompatible
                ? new Color(0f, 0f, 0f, 0.30f)
                : new Color(0.16f, 0.10f, 0.06f, 0.38f);
            LayoutElement badgeLayout = resultBadge.GetComponent<LayoutElement>();
            badgeLayout.minWidth = 236f;
            badgeLayout.preferredWidth = 236f;
            badgeLayout.minHeight = 24f;
            badgeLayout.preferredHeight = 24f;

            string savedTimeDisplay = FormatSavedTime(entry);
            // Only a leading "Saved: " is removed, matched without regard to case, so the badge
            // shows just the time. Any other text from FormatSavedTime is shown unchanged.
            if (savedTimeDisplay.StartsWith("Saved: ", StringComparison.OrdinalIgnoreCase))
            {
                savedTimeDisplay = savedTimeDisplay.Substring("Saved: ".Length);
            }
            TextMeshProUGUI resultLabel = CreateLabel(resultBadge, savedTimeDisplay, 24f, TextAlignmentOptions.Center, 13);
            resultLabel.color = templateButtonText != null ? templateButtonText.color : new Color(0.92f, 0.92f, 0.92f, 0.95f);

            if (wantVariantIcon)
            {
                string variantSavePath = entry.fullPath;
                // Right-clicking the row does the same thing as the variant icon button added at
                // the end. The path is copied to a local so the lambda keeps this row's path.
                slotObj.AddComponent<ExpeditionRowRightClickHandler>().OnRightClick =
                    () => plugin.UiLoadSaveWithVariantPicker(variantSavePath);
            }

            string levelDisplayName = FormatLevelDisplayName(entry.metadata);
            // When metadata is missing, "-" and an empty biome id are passed, so the formatter
            // still gets non-null strings.
            string runSegmentDisplay = SaveManagerPlugin.ToDisplaySegmentName(
                entry.metadata != null ? entry.metadata.currentSegmentName : "-",
                entry.metadata != null ? entry.metadata.biomeId : string.Empty);
            string seedDisplay = entry.metadata != null
                ? entry.metadata.levelSeed.ToString(CultureInfo.InvariantCulture)
                : "-";
            // The variant suffix is placed right after the segment name, inside the same line.
            string metadataLine = entry.metadata != null
                ? $"Level: {levelDisplayName}   Segment: {runSegmentDisplay}{SaveManagerPlugin.VariantListSuffix(entry.metadata)}   Seed: {seedDisplay}"
                : "UNKNOWN OR LEGACY SAVE FORMAT";
            TextMeshProUGUI metadataLabel = CreateLabel(slot, metadataLine, 24f, TextAlignmentOptions.Left, 16);
            metadataLabel.color = templateButtonText != null ? templateButtonText.color : new Color(0.90f, 0.90f, 0.90f, 0.92f);
            // The 112 right margin keeps this text clear of the 104-wide icon, which is pinned 12
            // from the right edge.
            metadataLabel.margin = iconInfoMargin;

            string runSummaryLine = entry.metadata != null
                ? SaveManagerPlugin.FormatRunSummary(entry.metadata)
                : "Run: Day -  Time: -  Duration: -";
            TextMeshProUGUI runSummaryLabel = CreateLabel(slot, runSummaryLine, 24f, TextAlignmentOptions.Left, 16);
            runSummaryLabel.color = templateButtonText != null ? templateButtonText.color : new Color(0.86f, 0.86f, 0.86f, 0.90f);
            runSummaryLabel.margin = iconInfoMargin;

            string playerNamesLine = SaveManagerPlugin.FormatPlayerNamesLine(entry);
            if (!string.IsNullOrEmpty(playerNamesLine))
            {
                TextMeshProUGUI namesLabel = CreateLabel(slot, playerNamesLine, 21f, TextAlignmentOptions.Left, 13);
                namesLabel.color = templateButtonText != null ? templateButtonText.color : new Color(0.86f, 0.86f, 0.86f, 0.90f);
                namesLabel.margin = iconInfoMargin;
            }

            string progressLine = SaveManagerPlugin.FormatFogProgressLine(entry.metadata);
            if (!string.IsNullOrEmpty(progressLine))
            {
                TextMeshProUGUI progressLabel = CreateLabel(slot, progressLine, 21f, TextAlignmentOptions.Left, 13);
                progressLabel.color = templateButtonText != null ? templateButtonText.color : new Color(0.86f, 0.86f, 0.86f, 0.90f);
                progressLabel.margin = iconInfoMargin;
            }

            // The banner is added after the info lines, so it appears at the bottom of the row.
            // The 20 extra height for incompatible rows in the base height covers it.
            if (!entry.isCompatible)
            {
                GameObject errorObj = new GameObject(
                    "IncompatibleBanner",
                    typeof(RectTransform),
                    typeof(Image),
                    typeof(LayoutElement)
                );
                RectTransform errorRow = errorObj.GetComponent<RectTransform>();
                errorRow.SetParent(slot, false);
                Image errorImage = errorObj.GetComponent<Image>();
                errorImage.color = new Color(0.26f, 0.16f, 0.08f, 0.72f);
                LayoutElement errorLayout = errorObj.GetComponent<LayoutElement>();
                errorLayout.minHeight = 24f;
                errorLayout.preferredHeight = 24f;

                TextMeshProUGUI errorLabel = CreateLabel(errorRow, $"MISSING DATA - {entry.incompatibilityReason}", 22f, TextAlignmentOptions.Left, 12);
                errorLabel.color = new Color(1f, 0.87f, 0.55f, 0.98f);
            }

            if (wantVariantIcon)
            {
                AddVariantIconButton(slot, entry.fullPath, entry.metadata);
            }

            // Remember this slot's visuals so SelectSave can update them when the selection changes.
            displayedSlotBackgrounds.Add(slotBg);
            displayedSlotOutlines.Add(slotOutline);
            displayedSlotTitles.Add(saveTitleLabel);
        }

        /// <summary>
        /// The resource name set is built on the first call and then reused by every later lookup.
        /// Matching ignores case, so "garrelor.mesa-variant.png" finds "GarreLor.Mesa-variant.png".
        /// </summary>
        private static bool HasEmbeddedResource(string resourceName)
        {
            if (embeddedResourceNames == null)
            {
                embeddedResourceNames = new HashSet<string>(
                    Assembly.GetExecutingAssembly().GetManifestResourceNames(),
                    StringComparer.OrdinalIgnoreCase);
            }

            return embeddedResourceNames.Contains(resourceName);
        }

        // Maps expedition save metadata to the biome variant icon resource name, or null if unknown.
        private static string GetVariantIconBiome(SaveMetadata metadata)
        {
            if (metadata == null)
            {
                return null;
            }

            // A null segment name becomes an empty string, which matches no keyword and returns
            // null. The checks run in order and the first match wins, so a segment containing both
            // "citadel" and "roots" maps to TheCitadel. Example: "Volcano_2" lowercases to
            // "volcano_2", which matches "volcano" and returns "Caldera".
            string segment = (metadata.currentSegmentName ?? string.Empty).Trim().ToLowerInvariant();
            if (segment.Contains("citadel"))
            {
                return "TheCitadel";
            }
            if (segment.Contains("gloom"))
            {
                return "TheGloom";
            }
            if (segment.Contains("void"))
            {
                return "TheVoid";
            }
            if (segment.Contains("kiln"))
            {
                return "TheKiln";
            }
            if (segment.Contains("roots"))
            {
                return "Roots";
            }
            if (segment.Contains("mesa"))
            {
                return "Mesa";
            }
            if (segment.Contains("tropics"))
            {
                return "Tropics";
            }
            if (segment.Contains("alpine"))
            {
                return "Alpine";
            }
            if (segment.Contains("volcano") || segment.Contains("caldera"))
            {
                return "Caldera";
            }
            if (segment.Contains("beach") || segment.Contains("shore"))
            {
                return "Shore";
            }

            return null;
        }

        // Picks the biome-specific variant icon, falling back to the generic sprite.
        private static Sprite LoadVariantIcon(SaveMetadata metadata)
        {
            // The lookup runs in three steps: the biome sprite from the embedded resource, then a
            // one-time warning, then the generic variant sprite. A null biome skips straight to
            // the generic sprite with no warning.
            string biome = GetVariantIconBiome(metadata);
            if (biome != null)
            {
                // Tolerate a slightly-off file name for the Caldera icon.
                foreach (string candidate in biome == "Caldera" ? new[] { "Caldera", "Caldear" } : new[] { biome })
                {
                    string resourceName = "GarreLor." + candidate + "-variant.png";
                    // The existence check comes first, so a name that is not embedded never
                    // reaches LoadEmbeddedSprite.
                    if (!HasEmbeddedResource(resourceName))
                    {
                        continue;
                    }

                    Sprite biomeSprite = LoadEmbeddedSprite(resourceName);
                    if (biomeSprite != null)
                    {
                        return biomeSprite;
                    }
                }

                // HashSet.Add returns false for a biome already recorded, so each missing biome is
                // logged at most once per run, however many rows show it. The log lists every
                // embedded resource name containing "variant" to help match file names.
                if (variantIconWarned.Add(biome))
                {
                    string[] embedded = Assembly.GetExecutingAssembly().GetManifestResourceNames();
                    string variantNames = string.Join(", ",
                        embedded.Where(n => n.IndexOf("variant", StringComparison.OrdinalIgnoreCase) >= 0));
                    Debug.LogWarning("[VariantIcon] No embedded resource 'GarreLor." + biome + "-variant.png' (segment name '"
                        + (metadata != null ? metadata.currentSegmentName : "?") + "'); variant icons in the project: " + variantNames);
                }
            }

            return LoadEmbeddedSprite("GarreLor.variant.png");
        }

        private void AddVariantIconButton(RectTransform slotParent, string fullPath, SaveMetadata metadata)
        {
            GameObject iconObj = new GameObject(
                "VariantIconButton",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(LayoutElement)
            );
            RectTransform iconRect = iconObj.GetComponent<RectTransform>();
            iconRect.SetParent(slotParent, false);
            LayoutElement iconLayout = iconObj.GetComponent<LayoutElement>();
            // ignoreLayout keeps the slot's VerticalLayoutGroup from stacking the icon with the
            // labels, so the anchors below place it instead.
            iconLayout.ignoreLayout = true;
            iconRect.anchorMin = new Vector2(1f, 1f);
            iconRect.anchorMax = new Vector2(1f, 1f);
            iconRect.pivot = new Vector2(1f, 1f);
            // Pinned to the slot's top-right corner.
            iconRect.sizeDelta = new Vector2(104f, 104f);
            // The icon bottom sits at 39 + 104 = 143 from the top. With the 8 bottom padding that
            // needs 151, which is why BuildSaveSlot raises rows with an icon to at least 152.
            iconRect.anchoredPosition = new Vector2(-12f, -39f);

            Image iconImage = iconObj.GetComponent<Image>();
            iconImage.preserveAspect = true;
            Sprite variantSprite = LoadVariantIcon(metadata);
            if (variantSprite != null)
            {
                iconImage.sprite = variantSprite;
                iconImage.color = Color.white;
            }
            else
            {
                // No sprite available: show a visible, clickable glyph instead.
                iconImage.color = new Color(0.72f, 0.59f, 0.33f, 0.9f);
                // The glyph ignores raycasts, so clicks pass through it to the Image, which is the
                // button's target graphic.
                TextMeshProUGUI glyph = CreateTextElement(iconRect, "VariantGlyph");
                glyph.text = "V";
                glyph.alignment = TextAlignmentOptions.Center;
                glyph.fontSize = 60f;
                glyph.color = Color.black;
                glyph.raycastTarget = false;
            }

            Button iconButton = iconObj.GetComponent<Button>();
            iconButton.targetGraphic = iconImage;
            // A left click here opens the same variant picker as a right click anywhere on the
            // row.
            iconButton.onClick.AddListener(() => plugin.UiLoadSaveWithVariantPicker(fullPath));
        }

        private void AddApocalypseIconAfterTitle(Transform row, LayoutElement titleLayout)
        {
            Sprite icon = TfaBridge.GetApocalypseIcon();
            // A missing icon leaves the title flexible and adds nothing, so the row looks as it
            // would without apocalypse data.
            if (icon == null || row == null)
            {
                // No apocalypse icon available — don't append a title gap.
                return;
            }

            if (titleLayout != null)
            {
                // Zero flexible so the title keeps its natural width; the spacer soaks up leftover width.
                titleLayout.flexibleWidth = 0f;
            }

            GameObject gapObj = new GameObject("ApocalypseGap", typeof(RectTransform), typeof(LayoutElement));
            gapObj.transform.SetParent(row, false);
            LayoutElement gapLayout = gapObj.GetComponent<LayoutElement>();
            gapLayout.minWidth = 10f;
            gapLayout.preferredWidth = 10f;

            GameObject imgObj = new GameObject("ApocalypseIcon", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            imgObj.transform.SetParent(row, false);
            Image iconImage = imgObj.GetComponent<Image>();
            iconImage.sprite = icon;
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;
            LayoutElement iconLayout = imgObj.GetComponent<LayoutElement>();
            iconLayout.minWidth = 28f;
            iconLayout.preferredWidth = 28f;
            iconLayout.minHeight = 28f;
            iconLayout.preferredHeight = 28f;

            GameObject spacerObj = new GameObject("ApocalypseSpacer", typeof(RectTransform), typeof(LayoutElement));
            spacerObj.transform.SetParent(row, false);
            LayoutElement spacerLayout = spacerObj.GetComponent<LayoutElement>();
            // The spacer is the only flexible child after this call, so it takes the free width
            // and keeps the badge at the right edge while the icon sits right after the title.
            spacerLayout.flexibleWidth = 1f;
        }

        private void SelectSave(int slotIndex)
        {
            // With an empty list there is nothing to select, so the index is reset to -1, which
            // GetSelectedEntry treats as no selection.
            if (displayedEntries.Count == 0)
            {
                selectedSaveIndex = -1;
                HideSlotActionPanel();
                return;
            }

            // The clamp keeps the index in range even if the list shrank since the row was built.
            // Example: index 7 with three entries selects index 2.
            selectedSaveIndex = Mathf.Clamp(slotIndex, 0, displayedEntries.Count - 1);
            RefreshSlotSelectionState();
            ShowSlotActionPanel();
        }

        // Update background/outline colors of list rows to reflect: currently-loaded slot (strong green), selected row (neutral lift).
        private void RefreshSlotSelectionState()
        {
            // A null plugin gives a null path, so no row is marked as loaded.
            string loadedPath = plugin?.UiPeekLastLoadedSavePath();
            for (int i = 0; i < displayedEntries.Count; i++)
            {
                SaveListEntry entry = displayedEntries[i];
                bool isSelected = (i == selectedSaveIndex);
                // Paths are compared without regard to case, so a path that differs only in letter
                // case still marks the row as loaded.
                bool isLoaded = !string.IsNullOrEmpty(loadedPath)
                    && string.Equals(entry.fullPath, loadedPath, StringComparison.OrdinalIgnoreCase);

                Image bg = i < displayedSlotBackgrounds.Count ? displayedSlotBackgrounds[i] : null;
                Outline outline = i < displayedSlotOutlines.Count ? displayedSlotOutlines[i] : null;
                TextMeshProUGUI title = i < displayedSlotTitles.Count ? displayedSlotTitles[i] : null;

                if (bg != null)
                {
                    // The loaded colour wins over the selected colour for the background.
                    // Selection is still shown through the outline and title colour below.
                    if (isLoaded)
                    {
                        bg.color = new Color(0.09f, 0.42f, 0.16f, 0.55f);
                    }
                    else if (isSelected)
                    {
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
                    if (isSelected)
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
                    title.color = isSelected
                        ? (templateButtonText != null ? templateButtonText.color : Color.white)
                        : new Color(0.9f, 0.9f, 0.9f, 0.95f);
                }
            }
        }

        private SaveListEntry GetSelectedEntry()
        {
            // Treats -1, and any index left over after the list shrank, as no selection.
            if (selectedSaveIndex < 0 || selectedSaveIndex >= displayedEntries.Count)
            {
                return null;
            }

            return displayedEntries[selectedSaveIndex];
        }

        private void ShowSlotActionPanel()
        {
            if (slotActionPanel == null)
            {
                return;
            }

            if (GetSelectedEntry() == null)
            {
                return;
            }

            // Moving the panel to the last sibling makes it draw on top of the list rows.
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

        private void UpdateSlotActionPanelState()
        {
            // The refresh is skipped while the panel is hidden, so it only redraws a panel that is
            // already showing.
            if (slotActionPanel == null || !slotActionPanel.activeSelf)
            {
                return;
            }

            SaveListEntry entry = GetSelectedEntry();
            if (entry == null)
            {
                HideSlotActionPanel();
                return;
            }

            bool isLoading = plugin != null && plugin.UiIsLoading();
            // The popup is turned off here because this only refreshes button states; the save
            // buttons ask with the popup on.
            bool canSaveNow = plugin != null && plugin.UiCanSaveNow(showReason: false);
            bool isQuitSaveChoice = plugin != null && plugin.UiHasPendingQuitSaveDecision();
            string saveName = GetDisplaySaveName(entry);
            if (slotActionLabel != null)
            {
                if (isQuitSaveChoice)
                {
                    slotActionLabel.text = $"'{saveName}'\nChoose how to finish Quit & Save.";
                }
                else if (entry.isCompatible)
                {
                    slotActionLabel.text = $"'{saveName}'\nChoose an action for this save.";
                }
                else
                {
                    string failReason = string.IsNullOrWhiteSpace(entry.incompatibilityReason)
                        ? "Incompatible save format."
                        : entry.incompatibilityReason;
                    slotActionLabel.text = $"'{saveName}'\nINCOMPATIBLE SAVE: {failReason}";
                }
            }

            if (loadSelectedButton != null)
            {
                // During a pending Quit & Save, the LOAD button becomes OVERWRITE & QUIT, and
                // LoadSelectedClicked routes it to OverwriteAndQuitClicked. It then depends on
                // whether saving is possible rather than on save compatibility.
                SetButtonText(loadSelectedButton.gameObject, isQuitSaveChoice ? "OVERWRITE & QUIT" : "LOAD");
                ButtonVisualStyle loadOrQuitStyle = isQuitSaveChoice
                    ? ButtonVisualStyle.Cyan
                    : ButtonVisualStyle.Greens;
                ApplyButtonLabelStyle(loadSelectedButton.gameObject, loadOrQuitStyle);
                ApplyButtonVisualStyle(loadSelectedButton, loadOrQuitStyle);
                loadSelectedButton.interactable = isQuitSaveChoice
                    ? (!isLoading && canSaveNow)
                    : (!isLoading && entry.isCompatible);
            }

            if (overwriteSelectedButton != null)
            {
                SetButtonText(overwriteSelectedButton.gameObject, isQuitSaveChoice ? "SAVE & QUIT" : "OVERWRITE");
                ApplyButtonLabelStyle(overwriteSelectedButton.gameObject, ButtonVisualStyle.Blues);
                ApplyButtonVisualStyle(overwriteSelectedButton, ButtonVisualStyle.Blues);
                overwriteSelectedButton.interactable = isQuitSaveChoice
                    ? (!isLoading && canSaveNow)
                    : (!isLoading && canSaveNow);
            }

            if (deleteSelectedButton != null)
            {
                // Delete is hidden during a Quit & Save choice. DeleteSelectedClicked would route
                // a click to CancelQuitClicked in that state.
                bool showDelete = !isQuitSaveChoice;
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

        private void LoadSelectedClicked()
        {
            if (plugin == null)
            {
                return;
            }

            // The pending quit check runs before the selection check, so the quit path runs even
            // if no compatible entry is selected.
            if (plugin.UiHasPendingQuitSaveDecision())
            {
                OverwriteAndQuitClicked();
                return;
            }

            SaveListEntry entry = GetSelectedEntry();
            // Nothing happens for an incompatible entry or when there is no selection; the panel
            // stays open.
            if (entry != null && entry.isCompatible)
            {
                HideSlotActionPanel();
                // Saves with apocalypse data go through a confirmation first; all other saves load
                // at once.
                if (TfaApocalypse.Has(entry.fullPath))
                {
                    AskApocalypseLoad(entry.fullPath);
                }
                else plugin.UiLoadSave(entry.fullPath);
            }
        }

        private void AskApocalypseLoad(string fullPath)
        {
            // Without the other mod, only one choice is offered: load without the feature, with no
            // apocalypse choice recorded. Otherwise two buttons record on or off for this path
            // before calling UiLoadSave.
            if (!plugin.UiTfaInstalled())
            {
                ShowConfirmation(
                    "This save was made with the True Final Ascent <color=#E0A040>Apocalypse weather</color>, but the TFA mod is not installed.\nLoad it without the Apocalypse feature?",
                    () => plugin.UiLoadSave(fullPath),
                    "LOAD");
            }
            else ShowConfirmation(
                "This save was made with the True Final Ascent <color=#E0A040>Apocalypse weather</color> turned on.\nLoad it with Apocalypse on, or without?",
                () => { plugin.UiSetApocalypseChoice(fullPath, true); plugin.UiLoadSave(fullPath); },
                "WITH APOCALYPSE",
                () => { plugin.UiSetApocalypseChoice(fullPath, false); plugin.UiLoadSave(fullPath); },
                "WITHOUT");
        }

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

            SaveListEntry entry = GetSelectedEntry();
            if (entry == null)
            {
                return;
            }

            string saveName = GetDisplaySaveName(entry);
            // The plugin gets the name stored in the metadata when there is one. It falls back to
            // the displayed name, which may be formatted differently.
            string saveNameHint = !string.IsNullOrWhiteSpace(entry.metadata?.saveName)
                ? entry.metadata.saveName
                : saveName;
            ShowConfirmation(
                $"Overwrite '{saveName}' with current run?\nThis will replace the existing save.",
                () =>
                {
                    // The lambda captures the entry, so it still acts on that save even if the
                    // selection changes before the user confirms. The refresh afterwards rebuilds
                    // the rows from the new files.
                    plugin.UiOverwriteSave(entry.fullPath, saveNameHint);
                    RefreshFromSource();
                }
            );
            // The slot panel is hidden after the confirmation opens, so only the confirmation
            // stays on screen.
            HideSlotActionPanel();
        }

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

            SaveListEntry entry = GetSelectedEntry();
            if (entry == null)
            {
                return;
            }

            string saveName = GetDisplaySaveName(entry);
            ShowConfirmation(
                $"Delete '{saveName}' permanently?\nThis cannot be undone.",
                () =>
                {
                    // The entry is captured when the dialog opens. RefreshFromSource then rebuilds
                    // the list without the deleted save.
                    plugin.UiDeleteSave(entry.fullPath);
                    RefreshFromSource();
                }
            );
            HideSlotActionPanel();
        }

        private void QuickSaveClicked()
        {
            if (plugin == null)
            {
                return;
            }

            // Here the popup is turned on so the player sees why saving failed, and the status
            // label is refreshed to match.
            if (!plugin.UiCanSaveNow(showReason: true))
            {
                UpdateStatusLabel();
                return;
            }

            plugin.UiQuickSave();
            // The list is reloaded right after the quick save so the new save appears.
            RefreshFromSource();
        }

        private void SaveClicked()
        {
            if (plugin == null)
            {
                return;
            }

            if (!plugin.UiCanSaveNow(showReason: true))
            {
                UpdateStatusLabel();
                return;
            }

            // The default file name from the plugin fills the entry field. The entered name is
            // passed to UiNamedSave only when the panel's callback runs.
            OpenNameEntryPanel("ENTER SAVE NAME", plugin.UiBuildDefaultSaveFileName(), name => plugin.UiNamedSave(name), 64);
        }

        private void GoToExpeditionList()
        {
            // Clearing the prefix takes the list back from one expedition's saves to the
            // expedition list. Every overlay is closed before the rebuild.
            selectedExpeditionPrefix = null;
            HideSlotActionPanel();
            HideConfirmation();
            HideNameEntryPanel();
            RefreshFromSource();
        }

        private void GoBack()
        {
            HideSlotActionPanel();
            HideConfirmation();
            HideNameEntryPanel();
            HideMultiNameEntryPanel();
            HideMultiEntryPanel();
            // Leaving the page cancels any pending Quit & Save, so the quit does not finish after
            // the player backs out.
            if (plugin != null && plugin.UiHasPendingQuitSaveDecision())
            {
                plugin.UiCancelPendingQuit();
            }
            // The manual page switch and the handler transition each have their own try, so a
            // failure in one still lets the other run.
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
            catch (Exception ex)
            {
                Debug.LogWarning($"Manual UI back transition failed: {ex.Message}");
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
                // If handler-based navigation is unavailable in this build, keep manual transition above.
            }
        }
    }
}
