/*
 * Holds the pause page's UI state: default settings choices, the displayed save slots with their
 * visuals, the selected slot, press-animation coroutines, and static sprite caches. It also runs
 * the page's modal flows. The confirmation panel and the single and five-field name-entry panels
 * store a callback, hide themselves, and then invoke it, so a callback can open a new panel.
 * Visibility refresh asks the plugin whether the player is in the airport, paused, in an active
 * run, or in TFA view, then shows or hides buttons and restacks the right-hand column. The quit
 * buttons call plugin actions and then redraw the quit-decision row and the status label.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.UI;

namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        /// <summary>
        /// Starting values for settings choices. "Pink" is one of NoteColorNames and "Red" is one
        /// of FlareColorNames.
        /// </summary>
        private string pendingNoteColor = "Pink";
        private bool pendingTimeoutText = true;
        private bool pendingTimeoutTimer = true;
        private string pendingContinueKey = "C";
        private bool pendingNonSavedTransport = true;
        private string pendingFlareColor = "Red";
        /// <summary>
        /// Keyed by RectTransform, so the dictionary holds at most one coroutine per transform.
        /// </summary>
        private readonly Dictionary<RectTransform, Coroutine> activePressAnimations = new Dictionary<RectTransform, Coroutine>();
        private readonly List<SaveListEntry> displayedEntries = new List<SaveListEntry>();
        private readonly List<Image> displayedSlotBackgrounds = new List<Image>();
        private readonly List<Outline> displayedSlotOutlines = new List<Outline>();
        private readonly List<TextMeshProUGUI> displayedSlotTitles = new List<TextMeshProUGUI>();
        /// <summary>
        /// Starts at -1, which is outside any list index, so no slot counts as selected at first.
        /// </summary>
        private int selectedSaveIndex = -1;
        private readonly List<KeyValuePair<TextMeshProUGUI, RectTransform>> pendingApocalypseIcons =
            new List<KeyValuePair<TextMeshProUGUI, RectTransform>>();
        private readonly List<int> pendingApocalypseIconCharCounts = new List<int>();

        private static readonly Color ExpeditionNoteDefaultColor = new Color(1f, 0.62f, 0.85f, 1f); // #FF9ED9
        /// <summary>
        /// Ten note colors. The flare list below drops "Lime" and adds "Cycle" as its last entry.
        /// </summary>
        private static readonly string[] NoteColorNames = new[] { "Red", "Orange", "Yellow", "Lime", "Green", "Cyan", "Blue", "Purple", "Pink", "White" };
        private static readonly string[] FlareColorNames = new[] { "Red", "Orange", "Yellow", "Green", "Cyan", "Blue", "Purple", "Pink", "White", "Cycle" };
        private static readonly Color LevelPickerBorderColor = new Color(0.72f, 0.59f, 0.33f, 1f);
        /// <summary>
        /// Static, so a sprite built once is shared by every page instance until the process ends.
        /// </summary>
        private static readonly Dictionary<int, Sprite> roundedRectSprites = new Dictionary<int, Sprite>();

        private static readonly Color SettingsPanelBorderColor = new Color(0.86f, 0.74f, 0.46f, 1f);
        private static readonly Dictionary<int, Sprite> roundedBorderSprites = new Dictionary<int, Sprite>();
        private static readonly Dictionary<string, Sprite> embeddedSpriteCache = new Dictionary<string, Sprite>();

        /// <summary>
        /// Does nothing for a null button or one without a LayoutElement. Setting both minWidth and
        /// preferredWidth fixes the width inside a layout group instead of only suggesting it.
        /// </summary>
        private static void SetConfirmButtonWidth(Button button, float width)
        {
            var layout = button != null ? button.GetComponent<LayoutElement>() : null;
            if (layout != null)
            {
                layout.minWidth = width;
                layout.preferredWidth = width;
            }
        }

        private void ConfirmAltClicked()
        {
            // The delegate is copied first because HideConfirmation nulls both confirm fields.
            // Invoking after the hide lets the callback open a new confirmation without it being
            // closed straight away.
            var alt = confirmAltAction;
            HideConfirmation();
            alt?.Invoke();
        }

        private void ConfirmActionClicked()
        {
            // Same order as ConfirmAltClicked: save the action, hide the panel, then run the
            // action.
            var action = confirmAction;
            HideConfirmation();
            action?.Invoke();
        }

        private void HideConfirmation()
        {
            confirmAction = null;
            confirmAltAction = null;
            if (confirmPanel != null)
            {
                confirmPanel.SetActive(false);
            }
        }

        private void OpenNameEntryPanel(string title, string initialValue, Action<string> onConfirm, int maxLength = 64)
        {
            // With no panel built, the callback gets the initial value at once and the page
            // refreshes, so the caller's flow still finishes.
            if (nameEntryPanel == null)
            {
                onConfirm?.Invoke(initialValue);
                RefreshFromSource();
                return;
            }

            // Stored until ConfirmNameEntry reads it. HideNameEntryPanel clears it, so cancelling
            // drops the callback.
            nameEntryConfirmAction = onConfirm;

            if (nameEntryTitle != null)
            {
                // A blank or whitespace title falls back to "NAME SAVE".
                nameEntryTitle.text = string.IsNullOrWhiteSpace(title) ? "NAME SAVE" : title;
            }

            if (nameEntryInput != null)
            {
                // Applied on each open because callers can pass a different maxLength. The default
                // is 64.
                nameEntryInput.characterLimit = maxLength;
                nameEntryInput.text = initialValue ?? string.Empty;
            }

            nameEntryPanel.SetActive(true);
            // Moves the panel to the end of its parent's children so it draws above its siblings.
            nameEntryPanel.transform.SetAsLastSibling();

            if (nameEntryInput != null)
            {
                nameEntryInput.ActivateInputField();
                nameEntryInput.Select();
                // Anchor at 0 and focus at the text length select the whole prefilled value, so
                // typing replaces it.
                nameEntryInput.selectionAnchorPosition = 0;
                nameEntryInput.selectionFocusPosition = nameEntryInput.text.Length;
            }
        }

        /// <summary>
        /// Same pattern as OpenNameEntryPanel, but for five fields. Each blank title falls back to
        /// a numbered "NAME SAVE n". No character limit is set here, and only the first input gets
        /// focus and selection.
        /// </summary>
        private void OpenMultiNameEntryPanel(string title1, string initialValue1, string title2, string initialValue2, string title3, string initialValue3, string title4, string initialValue4, string title5, string initialValue5, Action<string, string, string, string, string> onConfirm)
        {
            if (multiNameEntryPanel == null)
            {
                onConfirm?.Invoke(initialValue1, initialValue2, initialValue3, initialValue4, initialValue5);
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

        private void ConfirmNameEntry()
        {
            // A missing input yields an empty string rather than an exception.
            var typedName = nameEntryInput != null ? nameEntryInput.text : string.Empty;
            var action = nameEntryConfirmAction;
            // Hiding before the invoke nulls the stored field, which is why the action was copied
            // one line earlier.
            HideNameEntryPanel();
            action?.Invoke(typedName);
            // Runs after the callback so the page shows any save the callback created or renamed.
            RefreshFromSource();
        }

        private void ConfirmMultiNameEntry()
        {
            // The five-field callback takes priority. The single-field callback is used only when
            // no multi callback is pending. Each is cleared after it runs. Unlike
            // ConfirmNameEntry, this path does not call RefreshFromSource.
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

        private void UpdateSaveButtonsVisibility()
        {
            if (plugin == null) return;
            // Despite its name, inAirport is true when the player is not in the airport. The save
            // buttons therefore show only outside it.
            var inAirport = !plugin.UiIsInAirport();
            if (quickSaveButton != null)
            {
                quickSaveButton.gameObject.SetActive(inAirport);
            }
            if (saveButton != null)
            {
                saveButton.gameObject.SetActive(inAirport);
            }
            var isPaused = plugin.UiGetGamePaused();
            if (returnToAirportButton != null)
            {
                // Needs both conditions: outside the airport and not paused.
                returnToAirportButton.gameObject.SetActive(inAirport && !isPaused);
            }
            if (pauseToggleButton != null)
            {
                // Shown during an active run, and also while paused, so the player can always
                // unpause.
                pauseToggleButton.gameObject.SetActive(plugin.UiIsRunActive() || isPaused);
            }
            var tfa = plugin.UiTfaInstalled();
            // No expedition prefix means the top-level expedition list is shown rather than one
            // expedition's saves.
            var noDrilldown = selectedExpeditionPrefix == null;
            if (tfaViewButton != null)
            {
                tfaViewButton.gameObject.SetActive(tfa && !isPaused && noDrilldown);
                if (tfa)
                {
                    var inSaveView = plugin.UiTfaView();
                    // The label names the view the button switches to. In TFA view it offers the
                    // PEAK list.
                    SetButtonText(tfaViewButton.gameObject, inSaveView ? "PEAK EXPEDITIONS" : "TFA EXPEDITIONS");
                    ApplyButtonVisualStyle(tfaViewButton, inSaveView ? ButtonVisualStyle.ExpeditionKhaki : ButtonVisualStyle.Purple);
                }
            }
            if (tfaMapsButton != null)
            {
                // The maps toggle only makes sense inside TFA view, so it also requires UiTfaView
                // along with the conditions used above.
                var showMaps = tfa && plugin.UiTfaView() && !isPaused && noDrilldown;
                tfaMapsButton.gameObject.SetActive(showMaps);
                if (showMaps)
                {
                    SetButtonText(tfaMapsButton.gameObject, tfaMapsMode ? "TFA EXPEDITIONS" : "TFA SAVED MAPS");
                }
            }

            if (tfaDetectedLabel != null)
            {
                tfaDetectedLabel.gameObject.SetActive(tfa);
                var noticeShown = updateNoticeLabel != null && updateNoticeLabel.gameObject.activeSelf;
                // Drops the label from -56 to -84, 28 units lower, when the update notice is
                // visible, so the two do not overlap.
                tfaDetectedLabel.rectTransform.anchoredPosition = new Vector2(0f, noticeShown ? -84f : -56f);
            }

            // Must run after the SetActive calls above, because it stacks only the buttons that
            // are active.
            RepositionRightButtonColumn();
        }

        private void RepositionRightButtonColumn()
        {
            // Stack active buttons down the right side with uniform spacing.
            var column = new[] { autosaveSlotsButton, returnToAirportButton, pauseToggleButton };
            // Each active button takes the next 52-unit slot. For example, with return-to-airport
            // hidden, the autosave button sits at -18 and the pause button at -70.
            float y = -18f;
            for (int i = 0; i < column.Length; i++)
            {
                if (column[i] == null || !column[i].gameObject.activeSelf) continue;
                var rt = column[i].GetComponent<RectTransform>();
                rt.anchoredPosition = new Vector2(-16f, y);
                y -= 52f;
            }
        }
        private void UpdateStatusLabel()
        {
            if (statusLabel == null || plugin == null) return;
            if (updateNoticeLabel != null)
            {
                var notice = plugin.UiUpdateNotice();
                var show = !string.IsNullOrWhiteSpace(notice);
                if (show) updateNoticeLabel.text = notice;
                // SetActive is called only when the state actually changes.
                if (updateNoticeLabel.gameObject.activeSelf != show) updateNoticeLabel.gameObject.SetActive(show);
            }
            var status = plugin.UiCurrentStatus();
            if (string.IsNullOrWhiteSpace(status))
            {
                // With no plugin status to show, the prompt depends on context: a pending quit
                // decision inside an expedition, the top-level list, or an opened expedition.
                statusLabel.text = plugin.UiHasPendingQuitSaveDecision() && selectedExpeditionPrefix != null
                    ? "Select an Expedition's saved game for Overwrite & Quit, or use Save & Quit / Cancel Quit."
                    : selectedExpeditionPrefix == null
                        ? "Select an Expedition to open:"
                        : "Select an Expedition's saved game to Open, Load, Overwrite, or Delete options.";
            }
            else
            {
                statusLabel.text = status;
            }
        }

        private void UpdateQuitDecisionRow()
        {
            if (quitDecisionRow == null || plugin == null) return;
            var hasDecision = plugin.UiHasPendingQuitSaveDecision();
            // The quit-decision row and the standard save row are never shown together.
            quitDecisionRow.gameObject.SetActive(hasDecision);
            if (standardSaveRow != null)
            {
                standardSaveRow.gameObject.SetActive(!hasDecision);
            }
        }

        private void QuickSaveAndQuitClicked()
        {
            if (plugin == null) return;
            plugin.UiQuickSaveAndQuit();
            UpdateQuitDecisionRow();
            UpdateStatusLabel();
        }

        private void SaveAndQuitClicked()
        {
            if (plugin == null) return;
            // The row and label updates below run as soon as the panel opens, before the player
            // confirms. If no panel exists, though, the save-and-quit callback runs immediately.
            OpenNameEntryPanel("ENTER SAVE NAME", plugin.UiBuildDefaultSaveFileName(), name =>
            {
                plugin.UiNamedSaveAndQuit(name);
            });
            UpdateQuitDecisionRow();
            UpdateStatusLabel();
        }

        private void QuitWithoutSaveClicked()
        {
            if (plugin == null) return;
            // Unlike the other quit handlers, this one leaves the status label unchanged.
            plugin.UiQuitWithoutSaving();
            UpdateQuitDecisionRow();
        }

        private void CancelQuitClicked()
        {
            if (plugin == null) return;
            plugin.UiCancelPendingQuit();
            UpdateQuitDecisionRow();
        }

        private void OverwriteAndQuitClicked()
        {
            if (plugin == null) return;
            // With no slot selected, a hint is shown and nothing is overwritten.
            var selectedEntry = GetSelectedEntry();
            if (selectedEntry == null)
            {
                if (statusLabel != null)
                {
                    statusLabel.text = "Select a save slot, then click Overwrite & Quit.";
                }
                return;
            }

            var saveName = GetDisplaySaveName(selectedEntry);
            // Prefers the name stored in the save's metadata and falls back to the display name
            // when that is missing or blank.
            var metadataSaveName = !string.IsNullOrWhiteSpace(selectedEntry.metadata?.saveName) ? selectedEntry.metadata.saveName : saveName;
            ShowConfirmation($"Overwrite '{saveName}' and quit to menu?\nThis will replace the existing save.", () =>
            {
                plugin.UiOverwriteSave(selectedEntry.fullPath, metadataSaveName);
                // The page redraws only if a quit decision is still pending after the overwrite.
                if (plugin.UiHasPendingQuitSaveDecision())
                {
                    RefreshFromSource();
                }
            });
        }

        /// <summary>
        /// Forwards right-clicks only. Left and middle clicks are ignored here and reach no
        /// callback.
        /// </summary>
        private sealed class ExpeditionRowRightClickHandler : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
        {
            public Action OnRightClick;
            public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
            {
                if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right)
                {
                    OnRightClick?.Invoke();
                }
            }
        }

        private sealed class UrlClickHandler : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
        {
            public string Url;
            public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
            {
                // Opens the URL only on a left click and only when one is set.
                if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left && !string.IsNullOrEmpty(Url))
                {
                    Application.OpenURL(Url);
                }
            }
        }

        /// <summary>
        /// Color presets given to ApplyButtonVisualStyle. The TFA toggle above switches between
        /// ExpeditionKhaki and Purple.
        /// </summary>
        private enum ButtonVisualStyle
        {
            Greens,
            Blues,
            Grays,
            Reds,
            Purple,
            Pink,
            Yellow,
            Cyan,
            DarkBlue,
            Orange,
            Lime,
            ExpeditionDarkAmber,
            ExpeditionOchre,
            ExpeditionKhaki
        }
    }
}
