/*
 * Builds and refreshes the save list of the pause page and formats what each row shows: display
 * names, save times, level names and button labels. RebuildSaveRows is the hub: it clears the rows
 * and the displayed lists, then draws one of three lists according to the shared fields
 * tfaMapsMode, selectedExpeditionPrefix and the plugin's TFA view. With no expedition open it
 * draws one row per expedition (or the saved-map vault in maps mode); with an expedition open it
 * draws that expedition's saves and reselects one. Click handlers change those fields or the
 * plugin state, then call RefreshFromSource or the Update methods to redraw. After rows are
 * created, layouts are forced in the same frame so that row sizes and icon positions are correct
 * at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Zorro.UI;
using Zorro.Core;

namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        /// <summary>
        /// Writes the same text into every TMP and legacy Text under the button. Each gets
        /// auto-sizing between 11 and 18, a single line and no bold. A new TMP label is created
        /// only when the button has no text component at all, so the method works both on cloned
        /// template buttons and on bare objects.
        /// </summary>
        private void SetButtonText(GameObject buttonObject, string text)
        {
            // A null button is ignored, so callers may pass a button that was never created.
            if (buttonObject == null)
            {
                return;
            }

            // The true flag includes inactive children, so a label that is hidden at the moment is
            // still rewritten and does not trigger the fallback label below.
            TMP_Text[] tmpTexts = buttonObject.GetComponentsInChildren<TMP_Text>(true);
            bool updated = false;

            foreach (TMP_Text textComponent in tmpTexts)
            {
                if (textComponent == null)
                {
                    continue;
                }

                textComponent.text = text;
                textComponent.enableAutoSizing = true;
                textComponent.fontSizeMin = 11f;
                textComponent.fontSizeMax = 18f;
                // Clear any bold the template applies.
                textComponent.fontStyle &= ~FontStyles.Bold;
                // With NoWrap, a long label stays on one line; auto-sizing first shrinks it toward
                // 11, and only then is the tail cut off with an ellipsis.
                textComponent.overflowMode = TextOverflowModes.Ellipsis;
                textComponent.textWrappingMode = TextWrappingModes.NoWrap;
                updated = true;
            }

            Text[] legacyTexts = buttonObject.GetComponentsInChildren<Text>(true);
            foreach (Text textComponent in legacyTexts)
            {
                if (textComponent == null)
                {
                    continue;
                }

                textComponent.text = text;
                textComponent.resizeTextForBestFit = true;
                textComponent.resizeTextMinSize = 11;
                textComponent.resizeTextMaxSize = 18;
                // Clear any bold the template applies.
                textComponent.fontStyle = FontStyle.Normal;
                // This is the legacy Text form of the same rule: the line runs past the width
                // instead of wrapping, while best-fit sizing shrinks it toward 11 first.
                textComponent.horizontalOverflow = HorizontalWrapMode.Overflow;
                textComponent.verticalOverflow = VerticalWrapMode.Truncate;
                updated = true;
            }

            // The flag means the fallback label below is built only when no TMP or legacy text
            // exists anywhere under the button.
            if (updated)
            {
                return;
            }

            // Anchors at 0 and 1 with zero offsets stretch the new label over the whole button
            // rect.
            RectTransform textRect = new GameObject("Text", typeof(RectTransform)).GetComponent<RectTransform>();
            textRect.SetParent(buttonObject.transform, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            TextMeshProUGUI label = textRect.gameObject.AddComponent<TextMeshProUGUI>();
            // Copying font, shared material and color from templateButtonText makes the created
            // label match cloned buttons; without a template the label is white on TMP's default
            // font.
            if (templateButtonText != null)
            {
                label.font = templateButtonText.font;
                label.fontSharedMaterial = templateButtonText.fontSharedMaterial;
                label.color = templateButtonText.color;
            }
            else
            {
                label.color = Color.white;
            }

            label.alignment = TextAlignmentOptions.Center;
            label.enableAutoSizing = true;
            label.fontSizeMin = 11f;
            label.fontSizeMax = 18f;
            label.fontStyle = FontStyles.Normal;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.text = text;

            // Only the fallback label gets the Blues label style here; buttons that already had
            // text keep the style they carried.
            ApplyButtonLabelStyle(buttonObject, ButtonVisualStyle.Blues);
        }

        /// <summary>
        /// The metadata save name wins. Otherwise the file name is used with its suffix removed,
        /// and both routes pass through PrettySaveName; a missing entry or blank name gives
        /// "Unnamed Save".
        /// </summary>
        private static string GetDisplaySaveName(SaveListEntry entry)
        {
            if (entry != null && entry.metadata != null && !string.IsNullOrWhiteSpace(entry.metadata.saveName))
            {
                return PrettySaveName(entry.metadata.saveName.Trim());
            }

            if (entry == null || string.IsNullOrWhiteSpace(entry.fileName))
            {
                return "Unnamed Save";
            }

            string rawName = entry.fileName;
            // The compound suffix is tested first because GetFileNameWithoutExtension removes only
            // ".json" and would leave ".peaksave" behind.
            rawName = rawName.EndsWith(".peaksave.json", StringComparison.OrdinalIgnoreCase)
                ? rawName.Substring(0, rawName.Length - ".peaksave.json".Length)
                : Path.GetFileNameWithoutExtension(rawName);
            return string.IsNullOrWhiteSpace(rawName) ? "Unnamed Save" : PrettySaveName(rawName);
        }

        /// <summary>
        /// The name is trimmed, then one known suffix is stripped, then any server prefix is
        /// dropped, and finally quick, auto and Expedition names are mapped to fixed labels.
        /// Example: "host--autosave_3.peaksave.json" loses its suffix to give "host--autosave_3".
        /// The "--" at index 4 then leaves "autosave_3", and the slot part "3" gives "AS: 3".
        /// </summary>
        private static string PrettySaveName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Unnamed Save";
            }

            string normalized = name.Trim();
            // The longest suffix is tested first, since testing ".json" first would turn
            // "x.peaksave.json" into "x.peaksave". At most one suffix is removed.
            if (normalized.EndsWith(".peaksave.json", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(0, normalized.Length - ".peaksave.json".Length);
            }
            else if (normalized.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(0, normalized.Length - ".json".Length);
            }
            else if (normalized.EndsWith(".peaksave", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(0, normalized.Length - ".peaksave".Length);
            }

            // A name made only of a suffix, such as ".json", is empty at this point; the
            // replacement text then passes through the checks below unchanged.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                normalized = "Unnamed Save";
            }

            // Drop a "<prefix>--" server prefix and show the part after it.
            int serverPrefixIndex = normalized.IndexOf("--", StringComparison.Ordinal);
            // The index must be above 0, so a name that starts with "--" keeps it. Only the first
            // "--" splits the name, so "a--b--c" shows as "b--c".
            if (serverPrefixIndex > 0)
            {
                normalized = normalized.Substring(serverPrefixIndex + 2);
            }

            // Quick-save and quit-save names both show the same label, whatever follows the
            // underscore.
            if (normalized.StartsWith("quicksave_", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("quit_save_", StringComparison.OrdinalIgnoreCase))
            {
                return "Quick Save";
            }

            if (normalized.StartsWith("autosave", StringComparison.OrdinalIgnoreCase))
            {
                // Separators after "autosave" are trimmed, so "autosave_2", "autosave-2" and
                // "autosave 2" all give "AS: 2", and a bare "autosave" gives "Autosave".
                string slotPart = normalized.Substring("autosave".Length).TrimStart('-', '_', ' ');
                return string.IsNullOrWhiteSpace(slotPart) ? "Autosave" : $"AS: {slotPart}";
            }

            if (normalized.StartsWith("Expedition", StringComparison.OrdinalIgnoreCase))
            {
                string manualSlotPart = normalized.Substring("Expedition".Length).TrimStart('-', '_', ' ');
                // A bare "Expedition" is shown as is. Any text after it, for example
                // "Expedition_4", shows the fixed label "Expedition Save Manager" rather than that
                // text.
                return string.IsNullOrWhiteSpace(manualSlotPart) ? "Expedition" : "Expedition Save Manager";
            }

            return normalized;
        }

        /// <summary>
        /// Without an entry, the placeholder "Saved: -" is returned.
        /// </summary>
        private static string FormatSavedTime(SaveListEntry entry)
        {
            if (entry == null)
            {
                return "Saved: -";
            }

            // Prefer the in-game save stamp over the file time.
            DateTime displayTime = entry.fileTime;
            // default(DateTime) marks metadata with no save stamp; in that case fileTime is shown
            // as stored, without conversion.
            if (entry.metadata != null && entry.metadata.savedAtUtc != default(DateTime))
            {
                displayTime = entry.metadata.savedAtUtc.ToLocalTime();
            }

            // Invariant culture fixes the month/day/year order and the AM/PM marker whatever the
            // player's locale is.
            return $"Saved: {displayTime.ToString("M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// The explicit level number wins. Otherwise a "Level_&lt;n&gt;" name is parsed, and any
        /// other name has its underscores turned into spaces. A null or blank name gives "-".
        /// </summary>
        private static string FormatLevelDisplayName(SaveMetadata metadata)
        {
            if (metadata == null)
            {
                return "-";
            }

            if (metadata.levelNumber.HasValue)
            {
                return $"Level {metadata.levelNumber.Value.ToString(CultureInfo.InvariantCulture)}";
            }

            string raw = metadata.levelName;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "-";
            }

            const string LevelPrefix = "Level_";
            // "Level_07" parses to 7 and shows "Level 7"; "Level_Final" fails the parse and falls
            // through to show "Level Final".
            if (raw.StartsWith(LevelPrefix, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(raw.Substring(LevelPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedLevel))
            {
                return $"Level {parsedLevel.ToString(CultureInfo.InvariantCulture)}";
            }

            return raw.Replace('_', ' ');
        }

        /// <summary>
        /// The button text shows the plugin's slot count. The color shows whether autosave is on:
        /// green when enabled, red when disabled.
        /// </summary>
        private void UpdateAutosaveSlotsLabel()
        {
            if (autosaveSlotsButton == null || plugin == null)
            {
                return;
            }

            int maxSlots = plugin.UiGetMaxAutosaveSlots();
            SetButtonText(autosaveSlotsButton.gameObject, $"SETTINGS - AS: {maxSlots.ToString(CultureInfo.InvariantCulture)}");
            bool autosaveEnabled = plugin.UiGetAutosaveEnabled();
            if (autosaveEnabled)
            {
                ApplyButtonVisualStyle(autosaveSlotsButton, ButtonVisualStyle.Greens);
            }
            else
            {
                ApplyButtonVisualStyle(autosaveSlotsButton, ButtonVisualStyle.Reds);
            }
        }

        private void UpdatePauseToggleButton()
        {
            if (pauseToggleButton == null || plugin == null)
            {
                return;
            }

            // Label and color are read back from the plugin rather than kept locally, so the
            // button always reflects the real pause state.
            bool manualPauseActive = plugin.UiGetGamePaused();
            SetButtonText(pauseToggleButton.gameObject, manualPauseActive ? "TIMEOUT ENGAGED" : "TIMEOUT");
            ApplyButtonVisualStyle(pauseToggleButton, manualPauseActive ? ButtonVisualStyle.Reds : ButtonVisualStyle.Purple);
        }

        private void TogglePauseClicked()
        {
            if (plugin == null)
            {
                return;
            }

            // After the toggle, both the pause button and the save buttons' visibility are
            // recomputed in the same click.
            plugin.UiToggleGamePause();
            UpdatePauseToggleButton();
            UpdateSaveButtonsVisibility();
        }

        private void OpenAutosaveSlotsPanelClicked()
        {
            OpenMultiEntryPanel();
        }

        /// <summary>
        /// The view is flipped. Maps mode and the open expedition are reset only when UiSetTfaView
        /// reports true; otherwise nothing is redrawn.
        /// </summary>
        private void TfaViewClicked()
        {
            if (plugin == null)
            {
                return;
            }

            // Toggle - a second click returns to the regular save list.
            if (plugin.UiSetTfaView(!plugin.UiTfaView(), false))
            {
                // These are reset before the refresh, since RebuildSaveRows would otherwise reopen
                // the previous view's map list or expedition.
                tfaMapsMode = false;
                selectedExpeditionPrefix = null;
                RefreshFromSource();
            }
        }

        private void TfaMapsClicked()
        {
            // The maps button does nothing outside the TFA view, where RebuildSaveRows would
            // ignore tfaMapsMode anyway.
            if (plugin == null || !plugin.UiTfaView())
            {
                return;
            }

            // Toggle between the TFA save list and the saved-map vault - in-place list swap.
            tfaMapsMode = !tfaMapsMode;
            // Closing the open expedition is required: RebuildSaveRows shows maps only when
            // selectedExpeditionPrefix is null.
            selectedExpeditionPrefix = null;
            RefreshFromSource();
        }

        // Icon next to the main section header - the TFA icon in TFA view, the save
        // manager's own icon otherwise; shown only while TFA is installed.
        private Image AddHeaderIcon()
        {
            // The icon is parented to the header label itself, so it moves with the header. It is
            // pinned middle-left, 4 px in from the edge.
            GameObject iconObject = new GameObject("HeaderIcon",
                typeof(RectTransform),
                typeof(Image),
                typeof(LayoutElement));
            RectTransform iconRect = iconObject.GetComponent<RectTransform>();
            iconRect.SetParent(sectionHeaderLabel.transform, false);
            iconRect.anchorMin = new Vector2(0f, 0.5f);
            iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.pivot = new Vector2(0f, 0.5f);
            iconRect.sizeDelta = new Vector2(40f, 40f);
            iconRect.anchoredPosition = new Vector2(4f, 0f);
            // Out of the header's horizontal layout - the icon is purely decorative.
            iconObject.GetComponent<LayoutElement>().ignoreLayout = true;

            Image iconImage = iconObject.GetComponent<Image>();
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;
            // It starts disabled with no sprite; UpdateHeaderIcon turns it on once it has a
            // sprite.
            iconImage.enabled = false;
            return iconImage;
        }

        /// <summary>
        /// No sprite is chosen unless TFA is installed. A null result from either TfaBridge getter
        /// also hides the icon and removes the text margin.
        /// </summary>
        private void UpdateHeaderIcon()
        {
            if (headerIconImage == null || plugin == null || sectionHeaderLabel == null)
            {
                return;
            }

            Sprite icon = null;
            if (plugin.UiTfaInstalled())
            {
                icon = plugin.UiTfaView() ? TfaBridge.GetIcon() : TfaBridge.GetEsmIcon();
            }

            if (headerIconImage.sprite != icon)
            {
                headerIconImage.sprite = icon;
            }

            bool visible = icon != null;
            // Visibility follows the sprite, and the margin below is set from the same flag; with
            // no icon the margin is 0 and the text centers on the full width.
            headerIconImage.enabled = visible;
            // Keep the icon clear of the centered TMP text - the margin pushes the centering
            // midpoint right, and the icon sits in the gutter the shift opens up (icon right
            // edge at 44 px, a 4 px gap before the glyphs).
            sectionHeaderLabel.margin = new Vector4(visible ? 48f : 0f, 0f, 0f, 0f);
        }

        // TFA view's save list: saved terminal maps instead of save files; each row's
        // delete button removes the map file.
        private void RebuildMapRows()
        {
            // This is called only from RebuildSaveRows after the old rows are destroyed. With no
            // maps, a message is shown and the layout flush is skipped.
            List<TfaVaultMap> maps = TfaBridge.ListVaultMaps(plugin.UiGetTfaSaveFolder());
            if (maps.Count == 0)
            {
                TextMeshProUGUI body = CreateLabel(saveListContent, "No saved TFA maps yet. A map is kept here the first time you save during a TFA run on it.", 42f, TextAlignmentOptions.Left, 17);
                body.color = templateButtonText != null
                    ? templateButtonText.color
                    : Color.white;
                return;
            }

            foreach (TfaVaultMap map in maps)
            {
                BuildMapRow(map);
            }

            // Forcing the canvas update, then rebuilding each row before the content, makes row
            // heights known in this frame, so the content size is right at once.
            Canvas.ForceUpdateCanvases();
            for (int i = 0; i < saveListContent.childCount; i++)
            {
                if (saveListContent.GetChild(i) is RectTransform childRow)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(childRow);
                }
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(saveListContent);
        }

        /// <summary>
        /// Builds one vault row: a faint background, two text lines and a delete button, all laid
        /// out vertically inside an 84 px row.
        /// </summary>
        private void BuildMapRow(TfaVaultMap map)
        {
            RectTransform slotRect = new GameObject("TfaMapSlot",
                typeof(RectTransform),
                typeof(Image),
                typeof(Outline),
                typeof(VerticalLayoutGroup),
                typeof(LayoutElement)).GetComponent<RectTransform>();
            slotRect.SetParent(saveListContent, false);

            Image slotImage = slotRect.GetComponent<Image>();
            slotImage.color = new Color(1f, 1f, 1f, 0.06f);

            // No row-level hover/selection styling on maps - just a stock drop shadow for depth.
            Outline slotOutline = slotRect.GetComponent<Outline>();
            slotOutline.effectDistance = new Vector2(1f, -1f);
            slotOutline.useGraphicAlpha = true;

            LayoutElement slotLayoutElement = slotRect.GetComponent<LayoutElement>();
            slotLayoutElement.minHeight = 84f;
            slotLayoutElement.preferredHeight = 84f;

            VerticalLayoutGroup slotLayoutGroup = slotRect.GetComponent<VerticalLayoutGroup>();
            slotLayoutGroup.spacing = 2f;
            // The text is inset from the left by 102 px and from the right by 12 px.
            slotLayoutGroup.padding = new RectOffset(102, 12, 9, 8);
            slotLayoutGroup.childControlHeight = true;
            slotLayoutGroup.childControlWidth = true;
            slotLayoutGroup.childForceExpandWidth = true;

            // A map without a title falls back to its file name.
            string displayTitle = string.IsNullOrWhiteSpace(map.title) ? map.file : map.title;
            // The noparse tags keep any rich-text tags in a title from being applied. The daily
            // segment is added only when map.daily is set.
            string row1 = $"<color=#FFD700><noparse>{displayTitle}</noparse></color>   •   seed {map.seed}{(map.daily ? "   •   <color=#55E6C1>daily map</color>" : "")}";
            // The title row is shown in upper case.
            TextMeshProUGUI titleLabel = CreateLabel(slotRect, row1, 26f, TextAlignmentOptions.Left, 20);
            titleLabel.fontStyle = FontStyles.UpperCase;
            // Bytes are divided by 1024²: 3,670,016 bytes shows as "3.5 MB". The word is singular
            // only when usedBy is exactly 1, so 0 reads "used by 0 saves".
            string row2 = $"{(map.bytes / (1024d * 1024d)).ToString("0.0", CultureInfo.InvariantCulture)} MB   •   saved {map.written.ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture)}   •   used by {map.usedBy} save{(map.usedBy == 1 ? "" : "s")}";
            TextMeshProUGUI row2Label = CreateLabel(slotRect, row2, 24f, TextAlignmentOptions.Left, 19);
            row2Label.color = templateButtonText != null
                ? templateButtonText.color
                : Color.white;

            // Delete button - asks for confirmation, then deletes the map file.
            CreateExpeditionDeleteButton(slotRect, () => ConfirmDeleteTfaMap(map));
        }

        /// <summary>
        /// The warning line is added only when saves still reference the map. The lambda captures
        /// this map, and the file is deleted only when the player confirms.
        /// </summary>
        private void ConfirmDeleteTfaMap(TfaVaultMap map)
        {
            string suffix = map.usedBy > 0
                ? $"\n{map.usedBy} TFA save{(map.usedBy == 1 ? "" : "s")} point at this map."
                : string.Empty;
            ShowConfirmation($"Delete this saved TFA map permanently?{suffix}\nThis cannot be undone.", () =>
            {
                TfaBridge.DeleteVaultMap(map.fullPath);
                RefreshFromSource();
            });
        }

        /// <summary>
        /// Nothing is added when TfaBridge has no icon or no slot is given. Otherwise a 44 px icon
        /// is placed 66 px in from the right and 10 px down from the top.
        /// </summary>
        private void AddTfaRowIcon(RectTransform slot)
        {
            Sprite icon = TfaBridge.GetIcon();
            if (icon == null || slot == null)
            {
                return;
            }

            GameObject iconObject = new GameObject("TfaRowIcon",
                typeof(RectTransform),
                typeof(Image),
                typeof(LayoutElement));
            RectTransform iconRect = iconObject.GetComponent<RectTransform>();
            iconRect.SetParent(slot, false);
            // Top-right corner inside the slot.
            iconRect.anchorMin = new Vector2(1f, 1f);
            iconRect.anchorMax = new Vector2(1f, 1f);
            iconRect.pivot = new Vector2(1f, 1f);
            iconRect.sizeDelta = new Vector2(44f, 44f);
            iconRect.anchoredPosition = new Vector2(-66f, -10f);
            // Pinned to the corner: ignored by the children's size allocation.
            iconObject.GetComponent<LayoutElement>().ignoreLayout = true;

            Image iconImage = iconObject.GetComponent<Image>();
            iconImage.sprite = icon;
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;
        }

        // "Return to Airport" button clicked: confirmation first, as this ends the
        // expedition for everyone.
        private void ReturnToAirportClicked()
        {
            // Without a plugin no dialog is shown.
            if (plugin == null)
            {
                return;
            }

            // The plugin call runs only from the confirm callback, never directly on the click.
            ShowConfirmation(
                "Return everyone to the <color=#70A8E0>Airport</color> now?\nThis will end the current expedition for all players.",
                () => plugin.UiReturnToAirport());
        }

        // The header follows the TFA view and maps mode, and names the opened expedition.
        private void UpdateSectionHeader()
        {
            if (sectionHeaderLabel == null)
            {
                return;
            }

            // A missing plugin counts as the regular view, so the header falls back to
            // "Expeditions:".
            bool tfaView = plugin != null && plugin.UiTfaView();
            if (selectedExpeditionPrefix == null)
            {
                sectionHeaderLabel.text = tfaView ? (tfaMapsMode ? "TFA Saved Maps:" : "TFA Expeditions:") : "Expeditions:";
                sectionHeaderLabel.fontSize = 36f;
                sectionHeaderLabel.color = new Color(0.3f, 0.55f, 1f, 1f);
            }
            else
            {
                // An open expedition shows its group key as stored, at 27 rather than 36 points.
                sectionHeaderLabel.text = $"Expedition: {selectedExpeditionPrefix}";
                sectionHeaderLabel.fontSize = 27f;
                sectionHeaderLabel.color = new Color(0.3f, 0.55f, 1f, 1f);
            }

            // The icon is updated on every header change, so its margin always matches the current
            // text and view.
            UpdateHeaderIcon();
        }

        /// <summary>
        /// The order of steps: header and banner first, then all rows and displayed lists cleared,
        /// then one of three branches. The branches are the vault maps, the expedition rows, or the
        /// saves of the open expedition. preferredPath names a save to select after the rebuild.
        /// </summary>
        private void RebuildSaveRows(string preferredPath = null)
        {
            if (saveListContent == null || plugin == null)
            {
                return;
            }

            // Header and banner are updated before any early return, so even an empty or map list
            // shows the right title.
            UpdateSectionHeader();

            UpdateExpeditionNoteBanner();

            // Children are destroyed from the last index down.
            for (int i = saveListContent.childCount - 1; i >= 0; i--)
            {
                GameObject oldRow = saveListContent.GetChild(i).gameObject;
                oldRow.SetActive(false);
                Destroy(oldRow);
            }
            // The icon queues are emptied together with the rows; PositionApocalypseIcons consumes
            // them only after the expedition rows are laid out again.
            pendingApocalypseIcons.Clear();
            pendingApocalypseIconCharCounts.Clear();

            // These lists are cleared together so that row index i keeps matching
            // displayedEntries[i] and selectedSaveIndex.
            displayedEntries.Clear();
            displayedSlotBackgrounds.Clear();
            displayedSlotOutlines.Clear();
            displayedSlotTitles.Clear();

            // Maps replace saves only in the TFA view with no expedition open; clearing the
            // selection keeps a stale index from pointing into the emptied lists.
            if (tfaMapsMode && plugin.UiTfaView() && selectedExpeditionPrefix == null)
            {
                // Saved TFA terminal maps instead of save files - no detail panel, no selection.
                selectedSaveIndex = -1;
                HideSlotActionPanel();
                RebuildMapRows();
                return;
            }

            // The save list is fetched once and shared by the expedition rows and the expedition
            // filter.
            List<SaveListEntry> allEntries = plugin.UiGetSaveEntries();

            // Top level: one row per expedition.
            if (selectedExpeditionPrefix == null)
            {
                RebuildExpeditionRows(allEntries);
                return;
            }

            // Group keys are compared case-insensitively, the same way RebuildExpeditionRows
            // groups them, so opening a row shows exactly that row's saves.
            List<SaveListEntry> displayEntries = allEntries
                .Where(e => string.Equals(SaveManagerPlugin.GetExpeditionGroupKey(e.fileName), selectedExpeditionPrefix, StringComparison.OrdinalIgnoreCase))
                // Newest first - by the date embedded in the file name, falling back to the
                // file time when the name carries no date.
                .OrderByDescending(e => SaveManagerPlugin.ParseEmbeddedSaveDate(e.fileName) ?? e.fileTime)
                .ToList();

            displayedEntries.AddRange(displayEntries);

            // With no matching saves, the selection is cleared and a message replaces the rows.
            if (displayEntries.Count == 0)
            {
                selectedSaveIndex = -1;
                TextMeshProUGUI emptyLabelText = CreateLabel(saveListContent, "No save files found in this expedition.", 42f, TextAlignmentOptions.Left, 17);
                emptyLabelText.color = templateButtonText != null
                    ? templateButtonText.color
                    : Color.white;

                // No selectable rows -> nothing selected -> the detail panel stays closed.
                HideSlotActionPanel();

                return;
            }

            // Example: if preferredPath matches nothing, selectedSaveIndex is 5 and only 3 saves
            // remain, both tests fail and the newest save at index 0 is chosen.
            int preferredIndex = -1;
            if (!string.IsNullOrWhiteSpace(preferredPath))
            {
                preferredIndex = displayedEntries.FindIndex(entry => string.Equals(entry.fullPath, preferredPath, StringComparison.OrdinalIgnoreCase));
            }

            if (preferredIndex < 0 && selectedSaveIndex >= 0 && selectedSaveIndex < displayedEntries.Count)
            {
                preferredIndex = selectedSaveIndex;
            }

            if (preferredIndex < 0)
            {
                preferredIndex = 0;
            }

            // Each slot gets its index, which is the same index SelectSave and displayedEntries
            // use.
            for (int i = 0; i < displayedEntries.Count; i++)
            {
                BuildSaveSlot(i, displayedEntries[i]);
            }

            // Select the preferred save, else the previous selection, else the newest.
            SelectSave(preferredIndex);

            // Flush all queued size changes now, synchronously.
            if (saveListContent != null)
            {
                Canvas.ForceUpdateCanvases();
                for (int i = 0; i < saveListContent.childCount; i++)
                {
                    if (saveListContent.GetChild(i) is RectTransform childRow)
                    {
                        LayoutRebuilder.ForceRebuildLayoutImmediate(childRow);
                    }
                }

                LayoutRebuilder.ForceRebuildLayoutImmediate(saveListContent);
            }
        }

        // One row per expedition.
        private void RebuildExpeditionRows(List<SaveListEntry> allEntries)
        {
            // The dictionary ignores case, so "Run" and "run" form one group; groupKeys keeps
            // first-seen order, which the sort below then replaces.
            Dictionary<string, List<SaveListEntry>> groups = new Dictionary<string, List<SaveListEntry>>(StringComparer.OrdinalIgnoreCase);
            List<string> groupKeys = new List<string>();
            foreach (SaveListEntry entry in allEntries)
            {
                string key = SaveManagerPlugin.GetExpeditionGroupKey(entry.fileName);
                List<SaveListEntry> bucket;
                if (!groups.TryGetValue(key, out bucket))
                {
                    bucket = new List<SaveListEntry>();
                    groups[key] = bucket;
                    groupKeys.Add(key);
                }

                bucket.Add(entry);
            }

            // No saves means no groups: a message is shown and the detail panel is closed.
            if (groupKeys.Count == 0)
            {
                TextMeshProUGUI emptyLabelText = CreateLabel(saveListContent, "No expeditions found.", 42f, TextAlignmentOptions.Left, 17);
                emptyLabelText.color = templateButtonText != null ? templateButtonText.color : Color.white;
                HideSlotActionPanel();
                return;
            }

            // Later request numbers first, then newest embedded save date (undated
            // expeditions last), then newest file time.
            groupKeys.Sort((a, b) =>
            {
                // Example: request numbers 5 and 3 sort 5 first. Only when the numbers are equal
                // do the dates decide.
                int aReq = SaveManagerPlugin.GetExpeditionRequestNumber(a);
                int bReq = SaveManagerPlugin.GetExpeditionRequestNumber(b);
                if (aReq != bReq)
                {
                    return bReq.CompareTo(aReq);
                }

                DateTime? aDate = SaveManagerPlugin.GetExpeditionDate(groups[a]);
                DateTime? bDate = SaveManagerPlugin.GetExpeditionDate(groups[b]);
                if (aDate.HasValue != bDate.HasValue)
                {
                    return bDate.HasValue ? 1 : -1; // dated expeditions above undated ones
                }

                if (aDate.HasValue && bDate.HasValue && aDate.Value != bDate.Value)
                {
                    return bDate.Value.CompareTo(aDate.Value);
                }

                // The last tie-breaker compares the first entry of each group in the order
                // UiGetSaveEntries returned them; List.Sort is not stable when these are equal
                // too.
                return groups[b][0].fileTime.CompareTo(groups[a][0].fileTime);
            });

            foreach (string key in groupKeys)
            {
                // Rows are built in sorted order, so the child order under saveListContent follows
                // the sort.
                BuildExpeditionSlot(key, groups[key]);
            }

            // Flush queued size changes synchronously, then place the icons beside the
            // expedition names.
            if (saveListContent != null)
            {
                Canvas.ForceUpdateCanvases();
                for (int i = 0; i < saveListContent.childCount; i++)
                {
                    if (saveListContent.GetChild(i) is RectTransform childRow)
                    {
                        LayoutRebuilder.ForceRebuildLayoutImmediate(childRow);
                    }
                }

                LayoutRebuilder.ForceRebuildLayoutImmediate(saveListContent);
                // This runs only after the forced rebuild, because the icons' positions depend on
                // the final row layout.
                PositionApocalypseIcons();
            }
        }
    }
}
