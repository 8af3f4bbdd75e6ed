using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Zorro.Core;
using Zorro.UI;

namespace GarreLor;

internal sealed partial class SaveManagerPausePage : UIPage
{
    /// <summary>
    /// Builds the user-facing save display name from a non-null <see cref="T:GarreLor.SaveListEntry" />: uses <c>metadata.saveName</c>, otherwise
    /// strips the <c>.peaksave.json</c> suffix from the file name, then routes through <see cref="M:GarreLor.SaveManagerPausePage.PrettySaveName(System.String)" />.
    /// Returns <c>"Unnamed Save"</c> for null entries, blank file names, or blank results.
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
        string text = entry.fileName;
        text = (text.EndsWith(".peaksave.json", StringComparison.OrdinalIgnoreCase) ? text.Substring(0, text.Length - ".peaksave.json".Length) : Path.GetFileNameWithoutExtension(text));
        if (!string.IsNullOrWhiteSpace(text))
        {
            return PrettySaveName(text);
        }
        return "Unnamed Save";
    }

    /// <summary>
    /// Converts a raw save-file stem into the friendlier slot-title text shown in-game. Trims a <c>.peaksave.json</c>/
    /// <c>.json</c>/<c>.peaksave</c> suffix, drops any <c>--&lt;timestamp&gt;</c> prefix, collapses
    /// <c>quicksave_*</c>/<c>quit_save_*</c> to <c>"Quick Save"</c>, remaps <c>autosave-NN</c>/<c>autosave_NN</c> to
    /// <c>"AS: NN"</c> or <c>"Autosave"</c>, and maps <c>Expedition-*</c> to <c>"Expedition Save Manager"</c>.
    /// </summary>
    private static string PrettySaveName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Unnamed Save";
        }
        string text = name.Trim();
        if (text.EndsWith(".peaksave.json", StringComparison.OrdinalIgnoreCase))
        {
            text = text.Substring(0, text.Length - ".peaksave.json".Length);
        }
        else if (text.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            text = text.Substring(0, text.Length - ".json".Length);
        }
        else if (text.EndsWith(".peaksave", StringComparison.OrdinalIgnoreCase))
        {
            text = text.Substring(0, text.Length - ".peaksave".Length);
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            text = "Unnamed Save";
        }
        int num = text.IndexOf("--", StringComparison.Ordinal);
        if (num > 0)
        {
            text = text.Substring(num + 2);
        }
        if (text.StartsWith("quicksave_", StringComparison.OrdinalIgnoreCase) || text.StartsWith("quit_save_", StringComparison.OrdinalIgnoreCase))
        {
            return "Quick Save";
        }
        if (text.StartsWith("autosave", StringComparison.OrdinalIgnoreCase))
        {
            string value = text.Substring("autosave".Length).TrimStart('-', '_', ' ');
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Autosave";
            }
            return "AS: " + value;
        }
        if (text.StartsWith("Expedition", StringComparison.OrdinalIgnoreCase))
        {
            string value2 = text.Substring("Expedition".Length).TrimStart('-', '_', ' ');
            if (string.IsNullOrWhiteSpace(value2))
            {
                return "Expedition";
            }
            return "Expedition Save Manager";
        }
        return text;
    }

    /// <summary>
    /// Formats the shared <c>Saved: M/d/yyyy h:mm:ss tt</c> timestamp used on both the save rows and the read-only save header.
    /// Prefers the embedded <c>metadata.savedAtUtc</c> (converted to local time) over the raw filesystem time; returns <c>"Saved: -"</c> when <paramref name="entry" /> is null.
    /// </summary>
    private static string FormatSavedTime(SaveListEntry entry)
    {
        if (entry == null)
        {
            return "Saved: -";
        }
        DateTime dateTime = entry.fileTime;
        if (entry.metadata != null && entry.metadata.savedAtUtc != default(DateTime))
        {
            dateTime = entry.metadata.savedAtUtc.ToLocalTime();
        }
        return "Saved: " + dateTime.ToString("M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Humanizes the level shown for a save: <c>"Level N"</c> from <c>metadata.levelNumber</c> or a <c>Level_N</c> level name,
    /// otherwise the level name with underscores turned into spaces. Returns <c>"-"</c> for null metadata or a blank level name.
    /// </summary>
    private static string FormatLevelDisplayName(SaveMetadata metadata)
    {
        if (metadata == null)
        {
            return "-";
        }
        if (metadata.levelNumber.HasValue)
        {
            return "Level " + metadata.levelNumber.Value.ToString(CultureInfo.InvariantCulture);
        }
        string text = metadata.levelName;
        if (string.IsNullOrWhiteSpace(text))
        {
            return "-";
        }
        if (text.StartsWith("Level_", StringComparison.OrdinalIgnoreCase) && int.TryParse(text.Substring("Level_".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
        {
            return "Level " + result.ToString(CultureInfo.InvariantCulture);
        }
        return text.Replace('_', ' ');
    }

    /// <summary>
    /// Refreshes what the autosave-slots settings button says and its tint from current plugin state — the
    /// <c>"SETTINGS - AS: {N}"</c> label, and <see cref="F:GarreLor.SaveManagerPausePage.ButtonVisualStyle.Greens" /> while autosave
    /// is enabled vs <see cref="F:GarreLor.SaveManagerPausePage.ButtonVisualStyle.Reds" /> while disabled. No-ops if the button or plugin are gone.
    /// </summary>
    private void UpdateAutosaveSlotsLabel()
    {
        if (!(autosaveSlotsButton == null) && !(plugin == null))
        {
            int num = plugin.UiGetMaxAutosaveSlots();
            SetButtonText(((Component)autosaveSlotsButton).gameObject, "SETTINGS - AS: " + num.ToString(CultureInfo.InvariantCulture));
            if (plugin.UiGetAutosaveEnabled())
            {
                ApplyButtonVisualStyle(autosaveSlotsButton, ButtonVisualStyle.Greens);
            }
            else
            {
                ApplyButtonVisualStyle(autosaveSlotsButton, ButtonVisualStyle.Reds);
            }
        }
    }

    /// <summary>
    /// Refreshes the Pause / resume timeout button's label and tint from current game-paused state — reads
    /// <c>plugin.UiGetGamePaused()</c> and shows <c>"TIMEOUT ENGAGED"</c> (<see cref="F:GarreLor.SaveManagerPausePage.ButtonVisualStyle.Pill" />)
    /// while paused vs <c>"TIMEOUT"</c> (<see cref="F:GarreLor.SaveManagerPausePage.ButtonVisualStyle.Red" />) while running. No-ops if the button or plugin are gone.
    /// </summary>
    private void UpdatePauseToggleButton()
    {
        if (!(pauseToggleButton == null) && !(plugin == null))
        {
            bool flag = plugin.UiGetGamePaused();
            SetButtonText(((Component)pauseToggleButton).gameObject, flag ? "TIMEOUT ENGAGED" : "TIMEOUT");
            ApplyButtonVisualStyle(pauseToggleButton, flag ? ButtonVisualStyle.Pill : ButtonVisualStyle.Red);
        }
    }

    /// <summary>
    /// Handler for the Pause / resume toggle button. Flips the game's paused state via
    /// <c>plugin.UiToggleGamePause()</c>, refreshes the button label/tint, and re-evaluates the save button visibility.
    /// No-op if the plugin is gone.
    /// </summary>
    private void TogglePauseClicked()
    {
        if (!(plugin == null))
        {
            plugin.UiToggleGamePause();
            UpdatePauseToggleButton();
            UpdateSaveButtonsVisibility();
        }
    }

    /// <summary>
    /// Handler for the settings button — opens the autosave slot-count multi-entry list panel.
    /// </summary>
    private void OpenAutosaveSlotsPanelClicked()
    {
        OpenMultiEntryPanel();
    }

    /// <summary>
    /// Handler for the TFA toggle button. Requests the view flip on the plugin and, when it is accepted, resets
    /// the maps mode and the expedition drill-down, and rebuilds the list.
    /// </summary>
    private void TfaViewClicked()
    {
        if (!(plugin == null) && plugin.UiSetTfaView(!plugin.UiTfaView(), false))
        {
            tfaMapsMode = false;
            selectedExpeditionPrefix = null;
            RefreshFromSource();
        }
    }

    /// <summary>
    /// Handler for the TFA maps button. Toggles the expedition list between TFA expeditions and saved maps.
    /// </summary>
    private void TfaMapsClicked()
    {
        if (!(plugin == null) && plugin.UiTfaView())
        {
            tfaMapsMode = !tfaMapsMode;
            selectedExpeditionPrefix = null;
            RefreshFromSource();
        }
    }

    /// <summary>
    /// Creates the list-header icon: a small raycast-less, initially hidden Image parented to the section header label's own rect,
    /// vertically centered on the label's left edge and marked <c>ignoreLayout</c>. <see cref="M:GarreLor.SaveManagerPausePage.UpdateHeaderIcon" />
    /// sets the label's left margin so the text stays clear of it.
    /// </summary>
    private Image AddHeaderIcon()
    {
        GameObject obj = new GameObject("HeaderIcon", new Type[3]
        {
            typeof(RectTransform),
            typeof(Image),
            typeof(LayoutElement)
        });
        RectTransform component = obj.GetComponent<RectTransform>();
        ((Transform)component).SetParent(((Component)sectionHeaderLabel).transform, false);
        component.anchorMin = new Vector2(0f, 0.5f);
        component.anchorMax = new Vector2(0f, 0.5f);
        component.pivot = new Vector2(0f, 0.5f);
        component.sizeDelta = new Vector2(40f, 40f);
        component.anchoredPosition = new Vector2(4f, 0f);
        LayoutElement component2 = obj.GetComponent<LayoutElement>();
        component2.ignoreLayout = true;
        Image component3 = obj.GetComponent<Image>();
        component3.preserveAspect = true;
        ((Graphic)component3).raycastTarget = false;
        ((Behaviour)component3).enabled = false;
        return component3;
    }

    /// <summary>
    /// Shows the ESM/TFA mode icon beside the list header via <c>TfaBridge.GetIcon()</c>/<c>TfaBridge.GetEsmIcon()</c>,
    /// only when the TFA mod is installed; otherwise hides it. Also sets the header's left margin to 48 while the icon
    /// is shown so the text never overlaps it, and back to 0 while hidden.
    /// </summary>
    private void UpdateHeaderIcon()
    {
        if (!(headerIconImage == null) && !(plugin == null) && !(sectionHeaderLabel == null))
        {
            Sprite sprite = null;
            if (plugin.UiTfaInstalled())
            {
                sprite = (plugin.UiTfaView() ? TfaBridge.GetIcon() : TfaBridge.GetEsmIcon());
            }
            if ((object)headerIconImage.sprite != sprite)
            {
                headerIconImage.sprite = sprite;
            }
            bool flag = sprite != null;
            ((Behaviour)headerIconImage).enabled = flag;
            // The icon spans 4..44px from the label's left edge; 48px leaves a small gap after it.
            ((TMP_Text)sectionHeaderLabel).margin = new Vector4((float)(flag ? 48 : 0), 0f, 0f, 0f);
        }
    }

    /// <summary>
    /// The Saved-TFA-Maps list body: one row per map in the TFA vault, or a notice when there are none.
    /// </summary>
    private void RebuildMapRows()
    {
        List<TfaVaultMap> list = TfaBridge.ListVaultMaps(plugin.UiGetTfaSaveFolder());
        if (list.Count == 0)
        {
            TMP_Text tMP_Text = CreateLabel(saveListContent, "No saved TFA maps yet. A map is kept here the first time you save during a TFA run on it.", 42f, TextAlignmentOptions.Left, 17);
            ((Graphic)tMP_Text).color = ((templateButtonText != null) ? ((Graphic)templateButtonText).color : Color.white);
        }
        else
        {
            foreach (TfaVaultMap map in list)
            {
                BuildMapRow(map);
            }
            Canvas.ForceUpdateCanvases();
            for (int i = 0; i < ((Transform)saveListContent).childCount; i++)
            {
                if (((Transform)saveListContent).GetChild(i) is RectTransform rectTransform)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
                }
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(saveListContent);
        }
    }

    /// <summary>
    /// One saved-map row: no click, just the title, seed, size, save time, usage count and a delete button.
    /// </summary>
    private void BuildMapRow(TfaVaultMap map)
    {
        GameObject obj = new GameObject("TfaMapSlot", new Type[5]
        {
            typeof(RectTransform),
            typeof(Image),
            typeof(Outline),
            typeof(VerticalLayoutGroup),
            typeof(LayoutElement)
        });
        RectTransform component = obj.GetComponent<RectTransform>();
        ((Transform)component).SetParent((Transform)(object)saveListContent, false);
        Image component2 = ((Component)component).GetComponent<Image>();
        ((Graphic)component2).color = new Color(1f, 1f, 1f, 0.06f);
        Outline component3 = ((Component)component).GetComponent<Outline>();
        ((Shadow)component3).effectDistance = new Vector2(1f, -1f);
        ((Shadow)component3).useGraphicAlpha = true;
        LayoutElement component4 = ((Component)component).GetComponent<LayoutElement>();
        component4.minHeight = 84f;
        component4.preferredHeight = 84f;
        VerticalLayoutGroup component5 = ((Component)component).GetComponent<VerticalLayoutGroup>();
        ((HorizontalOrVerticalLayoutGroup)component5).spacing = 2f;
        ((LayoutGroup)component5).padding = new RectOffset(102, 12, 9, 8);
        ((HorizontalOrVerticalLayoutGroup)component5).childControlHeight = true;
        ((HorizontalOrVerticalLayoutGroup)component5).childControlWidth = true;
        ((HorizontalOrVerticalLayoutGroup)component5).childForceExpandWidth = true;
        string text = (string.IsNullOrWhiteSpace(map.title) ? map.file : map.title);
        string empty = string.Empty;
        string text2 = $"<color=#FFD700><noparse>{text}</noparse></color>   •   seed {map.seed}{((map.daily ? "   •   <color=#55E6C1>daily map</color>" : empty))}";
        TextMeshProUGUI val = CreateLabel(component, text2, 26f, TextAlignmentOptions.Left, 20);
        val.fontStyle = FontStyles.UpperCase;
        string text3 = ((double)map.bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB   •   saved " + map.written.ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture) + "   •   used by " + map.usedBy + " save" + ((map.usedBy != 1) ? "s" : "");
        TMP_Text tMP_Text = CreateLabel(component, text3, 24f, TextAlignmentOptions.Left, 19);
        ((Graphic)tMP_Text).color = ((templateButtonText != null) ? ((Graphic)templateButtonText).color : Color.white);
        CreateExpeditionDeleteButton(component, delegate
        {
            ConfirmDeleteTfaMap(map);
        });
    }

    /// <summary>
    /// Confirmation dialog before a saved map is permanently removed.
    /// </summary>
    private void ConfirmDeleteTfaMap(TfaVaultMap map)
    {
        string text = ((map.usedBy > 0) ? ("\n" + map.usedBy + " TFA save" + ((map.usedBy != 1) ? "s" : "") + " point at this map.") : string.Empty);
        ShowConfirmation("Delete this saved TFA map permanently?" + text + "\nThis cannot be undone.", delegate
        {
            TfaBridge.DeleteVaultMap(map.fullPath);
            RefreshFromSource();
        });
    }

    /// <summary>
    /// Drops TFA's icon over a row's top-right corner, left of the delete button. Raycast-less and <c>ignoreLayout</c>,
    /// so the row's own text/button layout is not disturbed. Does nothing when the icon or the slot is missing.
    /// </summary>
    private void AddTfaRowIcon(RectTransform slot)
    {
        Sprite icon = TfaBridge.GetIcon();
        if (icon == null || slot == null)
        {
            return;
        }
        GameObject obj = new GameObject("TfaRowIcon", new Type[3]
        {
            typeof(RectTransform),
            typeof(Image),
            typeof(LayoutElement)
        });
        RectTransform component = obj.GetComponent<RectTransform>();
        ((Transform)component).SetParent((Transform)slot, false);
        component.anchorMin = new Vector2(1f, 1f);
        component.anchorMax = new Vector2(1f, 1f);
        component.pivot = new Vector2(1f, 1f);
        component.sizeDelta = new Vector2(44f, 44f);
        component.anchoredPosition = new Vector2(-66f, -10f);
        // Keep the slot's VerticalLayoutGroup from placing the icon as a row line.
        obj.GetComponent<LayoutElement>().ignoreLayout = true;
        Image component2 = obj.GetComponent<Image>();
        component2.sprite = icon;
        component2.preserveAspect = true;
        ((Graphic)component2).raycastTarget = false;
    }

    /// <summary>
    /// Handler for the "Return to Airport" button: confirms first (this ends the whole expedition for every player),
    /// then tells the plugin to return to the airport. No-op if the plugin is gone.
    /// </summary>
    private void ReturnToAirportClicked()
    {
        if (!(plugin == null))
        {
            ShowConfirmation("Return everyone to the <color=#70A8E0>Airport</color> now?\nThis will end the current expedition for all players.", delegate
            {
                plugin.UiReturnToAirport();
            });
        }
    }

    /// <summary>
    /// Refreshes the list header label to match <c>selectedExpeditionPrefix</c>: the top-level list reads
    /// <c>"Expeditions:"</c> (or the TFA variants in TFA view), and once an expedition is drilled into it reads
    /// <c>"Expedition: &lt;prefix&gt;"</c> instead. Then updates the header icon.
    /// </summary>
    private void UpdateSectionHeader()
    {
        if (!(sectionHeaderLabel == null))
        {
            bool num = plugin != null && plugin.UiTfaView();
            if (selectedExpeditionPrefix == null)
            {
                ((TMP_Text)sectionHeaderLabel).text = (num ? (tfaMapsMode ? "TFA Saved Maps:" : "TFA Expeditions:") : "Expeditions:");
                ((TMP_Text)sectionHeaderLabel).fontSize = 36f;
                ((Graphic)sectionHeaderLabel).color = new Color(0.3f, 0.55f, 1f, 1f);
            }
            else
            {
                ((TMP_Text)sectionHeaderLabel).text = "Expedition: " + selectedExpeditionPrefix;
                ((TMP_Text)sectionHeaderLabel).fontSize = 27f;
                ((Graphic)sectionHeaderLabel).color = new Color(0.3f, 0.55f, 1f, 1f);
            }
            UpdateHeaderIcon();
        }
    }

    /// <summary>
    /// Rebuilds the embedded save-selection rows under <c>saveListContent</c>. Shows the saved-map list in TFA maps mode, the expedition
    /// list while <c>selectedExpeditionPrefix</c> is null, and otherwise only that expedition's saves (newest first).
    /// Entries come from <c>plugin.UiGetSaveEntries()</c>; the preferred path, previously-highlighted row, or
    /// first row wins for the initial highlight via <see cref="M:GarreLor.SaveManagerPausePage.SelectSave(System.Int32)" />. All rows are force-rebuilt
    /// once so the scroll content hugs them.
    /// </summary>
    private void RebuildSaveRows(string preferredPath = null)
    {
        if (!(saveListContent == null) && !(plugin == null))
        {
            UpdateSectionHeader();
            UpdateExpeditionNoteBanner();
            for (int num = ((Transform)saveListContent).childCount - 1; num >= 0; num--)
            {
                GameObject oldRow = ((Component)((Transform)saveListContent).GetChild(num)).gameObject;
                oldRow.SetActive(false);
                UnityEngine.Object.Destroy((UnityEngine.Object)(object)oldRow);
            }
            pendingApocalypseIcons.Clear();
            pendingApocalypseIconCharCounts.Clear();
            displayedEntries.Clear();
            displayedSlotBackgrounds.Clear();
            displayedSlotOutlines.Clear();
            displayedSlotTitles.Clear();
            if (tfaMapsMode && plugin.UiTfaView() && selectedExpeditionPrefix == null)
            {
                selectedSaveIndex = -1;
                HideSlotActionPanel();
                RebuildMapRows();
                return;
            }
            List<SaveListEntry> list = plugin.UiGetSaveEntries();
            if (selectedExpeditionPrefix == null)
            {
                RebuildExpeditionRows(list);
                return;
            }
            displayedEntries.AddRange(from entry in list
                                      where string.Equals(SaveManagerPlugin.GetExpeditionGroupKey(entry.fileName), selectedExpeditionPrefix, StringComparison.OrdinalIgnoreCase)
                                      orderby SaveManagerPlugin.ParseEmbeddedSaveDate(entry.fileName) ?? entry.fileTime descending
                                      select entry);
            if (displayedEntries.Count == 0)
            {
                selectedSaveIndex = -1;
                TMP_Text tMP_Text = CreateLabel(saveListContent, "No save files found in this expedition.", 42f, TextAlignmentOptions.Left, 17);
                ((Graphic)tMP_Text).color = ((templateButtonText != null) ? ((Graphic)templateButtonText).color : Color.white);
                HideSlotActionPanel();
                return;
            }
            int num2 = -1;
            if (!string.IsNullOrWhiteSpace(preferredPath))
            {
                num2 = displayedEntries.FindIndex((SaveListEntry entry) => string.Equals(entry.fullPath, preferredPath, StringComparison.OrdinalIgnoreCase));
            }
            if (num2 < 0 && selectedSaveIndex >= 0 && selectedSaveIndex < displayedEntries.Count)
            {
                num2 = selectedSaveIndex;
            }
            if (num2 < 0)
            {
                num2 = 0;
            }
            for (int i = 0; i < displayedEntries.Count; i++)
            {
                BuildSaveSlot(i, displayedEntries[i]);
            }
            SelectSave(num2);
            if (saveListContent != null)
            {
                Canvas.ForceUpdateCanvases();
                for (int j = 0; j < ((Transform)saveListContent).childCount; j++)
                {
                    if (((Transform)saveListContent).GetChild(j) is RectTransform rectTransform)
                    {
                        LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
                    }
                }
                LayoutRebuilder.ForceRebuildLayoutImmediate(saveListContent);
            }
        }
    }

    /// <summary>
    /// Rebuilds <c>saveListContent</c> with one row per expedition (grouped via <see cref="M:GarreLor.SaveManagerPlugin.GetExpeditionGroupKey(System.String)" />).
    /// With no expeditions, shows a "No expeditions found." label; otherwise each expedition gets a row via
    /// <see cref="M:GarreLor.SaveManagerPausePage.BuildExpeditionSlot(System.String,System.Collections.Generic.List{GarreLor.SaveListEntry})" />.
    /// Once every row is built, the content is force-rebuilt and the apocalypse title icons are positioned.
    /// </summary>
    private void RebuildExpeditionRows(List<SaveListEntry> allEntries)
    {
        Dictionary<string, List<SaveListEntry>> dictionary = new Dictionary<string, List<SaveListEntry>>(StringComparer.OrdinalIgnoreCase);
        List<string> list = new List<string>();
        foreach (SaveListEntry allEntry in allEntries)
        {
            string expeditionGroupKey = SaveManagerPlugin.GetExpeditionGroupKey(allEntry.fileName);
            if (!dictionary.TryGetValue(expeditionGroupKey, out var value))
            {
                value = new List<SaveListEntry>();
                dictionary[expeditionGroupKey] = value;
                list.Add(expeditionGroupKey);
            }
            value.Add(allEntry);
        }
        if (list.Count == 0)
        {
            TMP_Text tMP_Text = CreateLabel(saveListContent, "No expeditions found.", 42f, TextAlignmentOptions.Left, 17);
            ((Graphic)tMP_Text).color = ((templateButtonText != null) ? ((Graphic)templateButtonText).color : Color.white);
            HideSlotActionPanel();
            return;
        }
        list.Sort(SaveManagerPlugin.CompareCollapsedExpeditionPrefixes);
        foreach (string item in list)
        {
            BuildExpeditionSlot(item, dictionary[item]);
        }
        if (saveListContent != null)
        {
            Canvas.ForceUpdateCanvases();
            for (int i = 0; i < ((Transform)saveListContent).childCount; i++)
            {
                if (((Transform)saveListContent).GetChild(i) is RectTransform rectTransform)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
                }
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(saveListContent);
            PositionApocalypseIcons();
        }
    }

    /// <summary>
    /// Builds one expedition row button: a title line with the start label, current segment, last save time and note, and a summary line
    /// with the save count and player names. The row of the running expedition is tinted green. A click drills into the expedition,
    /// a right click or the note button opens the note editor, and the delete button asks to delete the expedition.
    /// </summary>
    private void BuildExpeditionSlot(string prefix, List<SaveListEntry> entries)
    {
        GameObject obj = new GameObject("ExpeditionSlot", new Type[6]
        {
            typeof(RectTransform),
            typeof(Image),
            typeof(Button),
            typeof(Outline),
            typeof(VerticalLayoutGroup),
            typeof(LayoutElement)
        });
        RectTransform component = obj.GetComponent<RectTransform>();
        ((Transform)component).SetParent((Transform)(object)saveListContent, false);
        Image component2 = ((Component)component).GetComponent<Image>();
        Outline component3 = ((Component)component).GetComponent<Outline>();
        ((Shadow)component3).effectDistance = new Vector2(1f, -1f);
        ((Shadow)component3).useGraphicAlpha = true;
        LayoutElement component4 = ((Component)component).GetComponent<LayoutElement>();
        SaveListEntry saveListEntry = entries.OrderByDescending((SaveListEntry e) => SaveManagerPlugin.ParseEmbeddedSaveDate(e.fileName) ?? e.fileTime).First();
        DateTime dateTime = SaveManagerPlugin.ParseEmbeddedSaveDate(saveListEntry.fileName) ?? saveListEntry.fileTime;
        string text = SaveManagerPlugin.ToDisplaySegmentName(saveListEntry.metadata != null ? saveListEntry.metadata.currentSegmentName : "-", saveListEntry.metadata != null ? saveListEntry.metadata.biomeId : string.Empty);
        if (string.IsNullOrWhiteSpace(text) || text == "-")
        {
            text = "";
        }
        string text2 = SaveManagerPlugin.FormatPlayerNamesLineForExpedition(entries);
        bool flag = !string.IsNullOrEmpty(text2);
        component4.minHeight = 84f;
        component4.preferredHeight = 84f;
        VerticalLayoutGroup component5 = ((Component)component).GetComponent<VerticalLayoutGroup>();
        ((HorizontalOrVerticalLayoutGroup)component5).spacing = 2f;
        ((LayoutGroup)component5).padding = new RectOffset(102, 12, 9, 8);
        ((HorizontalOrVerticalLayoutGroup)component5).childControlHeight = true;
        ((HorizontalOrVerticalLayoutGroup)component5).childControlWidth = true;
        ((HorizontalOrVerticalLayoutGroup)component5).childForceExpandWidth = true;
        text = ((!string.IsNullOrWhiteSpace(text)) ? ("   •   " + text) : "");
        string text3 = ((plugin != null) ? plugin.UiGetExpeditionNote(prefix) : null);
        string text4 = (string.IsNullOrWhiteSpace(text3) ? "" : "   •   <color=#" + GetExpeditionNoteColorHex() + ">\"<noparse>" + TruncateNote(text3, 60) + "</noparse>\"</color>");
        string text5 = "Start: <color=#FFD700>" + FormatExpeditionLabel(prefix) + " </color><color=#55E6C1>" + text + "</color>";
        string text6 = $"   •   Last saved<color=#FFD700> {dateTime:MM/dd/yyyy h:mm tt}</color>";
        bool flag2 = plugin != null && !plugin.UiTfaView() && ExpeditionHasApocalypseSave(entries) && TfaBridge.GetApocalypseIcon() != null;
        string text7 = text5 + text6 + (flag2 ? "<space=44>" : "") + text4;
        TextMeshProUGUI val = CreateLabel(component, text7, 26f, TextAlignmentOptions.Left, 20);
        val.fontStyle = FontStyles.UpperCase;
        if (flag2)
        {
            AddApocalypseTitleIcon(val, text5 + text6);
        }
        int count = entries.Count;
        string text8 = $"{count} save{((count == 1) ? "" : "s")}" + (flag ? ("   •   " + text2) : "");
        TMP_Text tMP_Text = CreateLabel(component, text8, 24f, TextAlignmentOptions.Left, 19);
        ((Graphic)tMP_Text).color = ((templateButtonText != null) ? ((Graphic)templateButtonText).color : new Color(0.86f, 0.86f, 0.86f, 0.9f));
        bool flag3 = plugin != null && !string.IsNullOrEmpty(prefix) && string.Equals(prefix, plugin.UiPeekCurrentExpeditionPrefix(), StringComparison.OrdinalIgnoreCase);
        ((Graphic)component2).color = (flag3 ? new Color(0.09f, 0.42f, 0.16f, 0.55f) : new Color(1f, 1f, 1f, 0.06f));
        Button component6 = ((Component)component).GetComponent<Button>();
        component6.onClick.AddListener((UnityAction)delegate
        {
            selectedExpeditionPrefix = prefix;
            RefreshFromSource();
        });
        ExpeditionRowRightClickHandler expeditionRowRightClickHandler = ((Component)component).gameObject.AddComponent<ExpeditionRowRightClickHandler>();
        expeditionRowRightClickHandler.OnRightClick = delegate
        {
            OpenExpeditionNoteEditor(prefix);
        };
        CreateExpeditionNoteButton(component, delegate
        {
            OpenExpeditionNoteEditor(prefix);
        }, 52f, 6f, false);
        CreateExpeditionDeleteButton(component, delegate
        {
            ConfirmDeleteExpedition(prefix, entries.Count);
        });
        if (plugin != null && plugin.UiTfaView())
        {
            AddTfaRowIcon(component);
        }
    }

    /// <summary>
    /// True if any of <paramref name="entries" /> is flagged as an apocalypse save. Drives whether an expedition row outside TFA view
    /// shows the apocalypse title icon.
    /// </summary>
    private static bool ExpeditionHasApocalypseSave(List<SaveListEntry> entries)
    {
        if (entries == null)
        {
            return false;
        }
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i] != null && TfaApocalypse.Has(entries[i].fullPath))
            {
                return true;
            }
        }
        return false;
    }
}
