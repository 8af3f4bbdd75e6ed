/*
 * Builds and drives a pause-page overlay for swapping teammates, and refreshes the status,
 * update-notice and quit-decision controls from the plugin. For the swap overlay,
 * BuildPlayerSwapPanel creates the overlay once and OpenPlayerSwapPanel reloads the candidate list
 * from the plugin and resets the selection. Every later click changes the swapPlayers,
 * swapPartners, swapOpenDropdown and toggle fields, then calls RebuildPlayerSwapContent, which
 * redraws the whole panel from those fields. For quitting, each click handler calls one plugin
 * method, then UpdateQuitDecisionRow and UpdateStatusLabel re-read the plugin state. Whether the
 * quit-decision row or the standard save row is shown depends only on
 * UiHasPendingQuitSaveDecision.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.UI;
using TMPro;

namespace GarreLor
{
    internal sealed partial class SaveManagerPausePage : UIPage
    {
        private readonly List<SaveListEntry> displayedEntries = new List<SaveListEntry>();
        private readonly List<Image> displayedSlotBackgrounds = new List<Image>();
        private readonly List<Outline> displayedSlotOutlines = new List<Outline>();
        private readonly List<TextMeshProUGUI> displayedSlotTitles = new List<TextMeshProUGUI>();
        /// <summary>
        /// Keyed by the animated button's RectTransform, so each button has at most one press
        /// coroutine recorded at a time.
        /// </summary>
        private readonly Dictionary<RectTransform, Coroutine> activePressAnimations = new Dictionary<RectTransform, Coroutine>();
        private bool pendingTimeoutText = true;
        private bool pendingTimeoutTimer = true;
        private bool pendingNonSavedTransport = true;
        private bool pendingFlareContinuous = true;
        private string pendingManualKey = "G";
        private string pendingContinueKey = "C";
        private string pendingTimeoutKey = "T";
        private string pendingNoteColor = "Pink";
        private string pendingTimeoutTextColor = "Orange";
        private string pendingRunTimerColor = "White";
        private string pendingFlareColor = "Red";
        /// <summary>
        /// Static colour and name tables are shared by every instance of the page.
        /// </summary>
        private static readonly Color ExpeditionNoteDefaultColor = new Color(1f, 0.62f, 0.85f, 1f);
        private static readonly string[] NoteColorNames = { "Red", "Orange", "Yellow", "Lime", "Green", "Cyan", "Blue", "Purple", "Pink", "White" };
        private static readonly string[] FlareColorNames = { "Red", "Orange", "Yellow", "Green", "Cyan", "Blue", "Purple", "Pink", "White", "Cycle" };
        private static readonly Color LevelPickerBorderColor = new Color(0.72f, 0.59f, 0.33f, 1f);
        /// <summary>
        /// Static sprite cache keyed by an int, so a sprite built for one key is reused by every
        /// later caller and page instance.
        /// </summary>
        private static readonly Dictionary<int, Sprite> roundedRectSprites = new Dictionary<int, Sprite>();
        /// <summary>
        /// -1 means no save slot is selected.
        /// </summary>
        private int selectedSaveIndex = -1;
        /// <summary>
        /// Icon label and rect pairs, kept alongside a separate list of character counts.
        /// </summary>
        private readonly List<KeyValuePair<TextMeshProUGUI, RectTransform>> pendingApocalypseIcons = new List<KeyValuePair<TextMeshProUGUI, RectTransform>>();
        private readonly List<int> pendingApocalypseIconCharCounts = new List<int>();

        /// <summary>
        /// The overlay stretches over the whole root container and sets ignoreLayout, so the root's
        /// layout group does not move it. Its opaque background is a raycast target, which stops
        /// clicks from reaching the page underneath while the overlay is open.
        /// </summary>
        private void BuildPlayerSwapPanel()
        {
            playerSwapPanel = new GameObject("PlayerSwapOverlay", typeof(RectTransform), typeof(Image), typeof(LayoutElement)).gameObject;
            RectTransform overlayRect = playerSwapPanel.GetComponent<RectTransform>();
            overlayRect.SetParent(rootContainer, false);
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            LayoutElement overlayLayout = playerSwapPanel.GetComponent<LayoutElement>();
            overlayLayout.ignoreLayout = true;
            Image background = playerSwapPanel.GetComponent<Image>();
            background.color = new Color(0.07f, 0.06f, 0.05f, 1f);
            background.raycastTarget = true;

            GameObject windowGo = new GameObject("PlayerSwapWindow", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            RectTransform window = windowGo.GetComponent<RectTransform>();
            window.SetParent(overlayRect, false);
            window.anchorMin = new Vector2(0.5f, 0.5f);
            window.anchorMax = new Vector2(0.5f, 0.5f);
            window.pivot = new Vector2(0.5f, 0.5f);
            // Only the 680 width is kept; the ContentSizeFitter below replaces the 300 height with
            // the content's preferred height, so the window grows as rows are added.
            window.sizeDelta = new Vector2(680f, 300f);

            Image windowBackground = window.GetComponent<Image>();
            windowBackground.color = new Color(0.49f, 0.44f, 0.33f, 1f);
            windowBackground.sprite = GetRoundedRectSprite(22);
            windowBackground.type = Image.Type.Sliced;
            windowBackground.fillCenter = true;
            AddRoundedRim(window, 22, 3, SettingsPanelBorderColor, true, true);

            VerticalLayoutGroup windowGroup = window.GetComponent<VerticalLayoutGroup>();
            windowGroup.spacing = 6f;
            windowGroup.padding = new RectOffset(24, 24, 20, 20);
            windowGroup.childControlHeight = true;
            windowGroup.childControlWidth = true;
            windowGroup.childForceExpandHeight = false;
            windowGroup.childForceExpandWidth = true;
            ContentSizeFitter windowFit = window.gameObject.AddComponent<ContentSizeFitter>();
            windowFit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            windowFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            TextMeshProUGUI title = CreateLabel(window, "Player Swap", 40f, TextAlignmentOptions.Center, 28);
            title.color = new Color(0.95f, 0.85f, 0.55f, 1f);
            title.overflowMode = TextOverflowModes.Overflow;
            title.raycastTarget = false;

            // playerSwapContent is the only container RebuildPlayerSwapContent clears and refills;
            // the title above it stays for the panel's lifetime.
            GameObject contentGo = new GameObject("PlayerSwapContent", typeof(RectTransform), typeof(VerticalLayoutGroup));
            contentGo.transform.SetParent(window, false);
            playerSwapContent = contentGo.GetComponent<RectTransform>();
            VerticalLayoutGroup contentGroup = contentGo.GetComponent<VerticalLayoutGroup>();
            contentGroup.spacing = 6f;
            contentGroup.childControlHeight = true;
            contentGroup.childControlWidth = true;
            contentGroup.childForceExpandHeight = false;
            contentGroup.childForceExpandWidth = true;

            // Starts hidden; OpenPlayerSwapPanel is the only place in this code that shows it.
            playerSwapPanel.SetActive(false);
        }

        /// <summary>
        /// Reloads the living candidates from the plugin on every open and resets all pairings, the
        /// open dropdown and both toggles. A previous session's choices therefore never carry over
        /// to a changed player list.
        /// </summary>
        private void OpenPlayerSwapPanel()
        {
            if (plugin == null || playerSwapPanel == null)
                return;
            swapPlayers = plugin.UiGetSwapCandidates()
                .Select(c => new KeyValuePair<int, string>(c.actor, c.name)).ToList();
            swapPartners.Clear();
            swapOpenDropdown = -1;
            swapItemsOn = true;
            swapPositionsOn = true;
            RebuildPlayerSwapContent();
            playerSwapPanel.SetActive(true);
            // Moving the overlay to the last sibling draws it above every other child of the root
            // container.
            playerSwapPanel.transform.SetAsLastSibling();
        }

        private void HidePlayerSwapPanel()
        {
            if (playerSwapPanel != null)
                playerSwapPanel.SetActive(false);
        }

        /// <summary>
        /// Linear lookup in swapPlayers; returns "?" when the actor is not among the current
        /// candidates.
        /// </summary>
        private string SwapPlayerName(int actor)
        {
            foreach (KeyValuePair<int, string> player in swapPlayers)
                if (player.Key == actor) return player.Value;
            return "?";
        }

        /// <summary>
        /// swapPartners is kept symmetric (A maps to B and B maps to A), so both directions are
        /// removed together. Nothing happens if the actor is unpaired.
        /// </summary>
        private void ClearSwapPartner(int actor)
        {
            int existing;
            if (swapPartners.TryGetValue(actor, out existing))
            {
                swapPartners.Remove(actor);
                swapPartners.Remove(existing);
            }
        }

        /// <summary>
        /// Breaks both players' existing pairings before linking them, so no one ends up in two
        /// pairs. Example: with 1–2 and 3–4 paired, choosing 3 for player 1 clears 1–2 and 3–4,
        /// then stores 1–3, leaving 2 and 4 unpaired. A negative partner (the "None" option passes
        /// -1) only clears. Any open dropdown is closed.
        /// </summary>
        private void ChooseSwapPartner(int actor, int partner)
        {
            ClearSwapPartner(actor);
            if (partner >= 0)
            {
                ClearSwapPartner(partner);
                swapPartners[actor] = partner;
                swapPartners[partner] = actor;
            }
            swapOpenDropdown = -1;
            RebuildPlayerSwapContent();
        }

        /// <summary>
        /// Rebuilds the entire panel from the swap fields rather than patching it, so every click
        /// handler only needs to change state and call this method.
        /// </summary>
        private void RebuildPlayerSwapContent()
        {
            if (playerSwapContent == null)
                return;
            for (int i = playerSwapContent.childCount - 1; i >= 0; --i)
            {
                GameObject child = playerSwapContent.GetChild(i).gameObject;
                // Destroy takes effect at the end of the frame, so the child is deactivated first;
                // otherwise the layout would still count it while the new rows are built.
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }

            Transform parent = playerSwapContent;
            Color labelColor = Color.white;
            Color actionColor = new Color(0.6f, 0.95f, 0.6f, 1f);

            // With fewer than two candidates, only a message and a row with CLOSE alone are shown,
            // so SWAP PLAYERS cannot be clicked.
            if (swapPlayers.Count < 2)
            {
                TextMeshProUGUI none = CreateLabel(parent, "At least 2 living players are needed.", 34f,
                    TextAlignmentOptions.Center, 20);
                none.color = labelColor;
                none.overflowMode = TextOverflowModes.Overflow;
                none.raycastTarget = false;
                AddSwapButtonRow(parent, false);
                return;
            }

            // With exactly two players there is nothing to choose: their names are shown and
            // SwapPlayersClicked pairs them directly, ignoring swapPartners.
            if (swapPlayers.Count == 2)
            {
                TextMeshProUGUI names = CreateLabel(parent,
                    SwapPlayerName(swapPlayers[0].Key) + "  and  " + SwapPlayerName(swapPlayers[1].Key), 34f,
                    TextAlignmentOptions.Center, 22);
                names.color = labelColor;
                names.overflowMode = TextOverflowModes.Overflow;
                names.raycastTarget = false;
            }
            else
            {
                foreach (KeyValuePair<int, string> player in swapPlayers)
                {
                    int actor = player.Key;
                    // With three or more players, each one gets a row holding their name and a
                    // button showing their current partner, or "None".
                    RectTransform row = CreateRow(parent, 40f);
                    var rowLayout = row.GetComponent<HorizontalLayoutGroup>();
                    if (rowLayout != null)
                    {
                        rowLayout.childAlignment = TextAnchor.MiddleLeft;
                        rowLayout.spacing = 14f;
                    }
                    TextMeshProUGUI nameLabel = CreateLabel(row, player.Value, 40f, TextAlignmentOptions.Left, 22);
                    nameLabel.color = labelColor;
                    nameLabel.raycastTarget = false;

                    int partner;
                    string dropdownText = swapPartners.TryGetValue(actor, out partner)
                        ? SwapPlayerName(partner)
                        : "None";
                    bool open = swapOpenDropdown == actor;
                    // The arrow shows whether this player's option list is open. Clicking toggles
                    // it, and because swapOpenDropdown holds a single actor, opening one list
                    // closes any other.
                    CreatePlainRoundedButton(row, dropdownText + (open ? "  ^" : "  v"), () =>
                    {
                        swapOpenDropdown = (swapOpenDropdown == actor) ? -1 : actor;
                        RebuildPlayerSwapContent();
                    }, 240f, 36f,
                        swapPartners.ContainsKey(actor)
                            ? SaveManagerPausePage.ButtonVisualStyle.Greens
                            : SaveManagerPausePage.ButtonVisualStyle.Blues,
                        RoundedRectRadius, 18f, 0f, false);

                    // Option rows are added to the content container right after this player's
                    // row, so they appear directly beneath it.
                    if (open)
                    {
                        CreateSwapOption(parent, "None", () => ChooseSwapPartner(actor, -1));
                        foreach (KeyValuePair<int, string> other in swapPlayers)
                        {
                            int candidate = other.Key;
                            // A candidate is offered only if unpaired or already this player's
                            // partner; the player themself is skipped. Players paired with someone
                            // else stay hidden until their pairing is cleared.
                            bool free = !swapPartners.ContainsKey(candidate)
                                        || (swapPartners.TryGetValue(actor, out int cur) && cur == candidate);
                            if (candidate == actor || !free) continue;
                            CreateSwapOption(parent, other.Value, () => ChooseSwapPartner(actor, candidate));
                        }
                    }
                }
            }

            // The two toggles can never both be off: switching one off when the other is already
            // off turns the other back on. Example: with positions on and items off, clicking Swap
            // Positions leaves positions off and items on.
            Button positionsToggle = CreateMultiEntryToggleRow(parent, "Swap Positions", actionColor, () =>
            {
                swapPositionsOn = !swapPositionsOn;
                if (!swapPositionsOn && !swapItemsOn)
                    swapItemsOn = true;
                RebuildPlayerSwapContent();
            });
            SetMultiEntryToggle(positionsToggle, swapPositionsOn);

            Button itemsToggle = CreateMultiEntryToggleRow(parent, "Swap Items", actionColor, () =>
            {
                swapItemsOn = !swapItemsOn;
                if (!swapItemsOn && !swapPositionsOn)
                    swapPositionsOn = true;
                RebuildPlayerSwapContent();
            });
            SetMultiEntryToggle(itemsToggle, swapItemsOn);

            AddSwapButtonRow(parent, true);
        }

        /// <summary>
        /// Right-aligned so the option buttons, the same 240 width as the partner button, line up
        /// under it.
        /// </summary>
        private void CreateSwapOption(Transform parent, string text, Action onClick)
        {
            RectTransform row = CreateRow(parent, 34f);
            var rowLayout = row.GetComponent<HorizontalLayoutGroup>();
            if (rowLayout != null)
                rowLayout.childAlignment = TextAnchor.MiddleRight;
            CreatePlainRoundedButton(row, text, onClick, 240f, 30f, SaveManagerPausePage.ButtonVisualStyle.Blues, RoundedRectRadius, 18f, 0f, false);
        }

        /// <summary>
        /// withSwapButton is false only for the fewer-than-two-players message, leaving CLOSE on
        /// its own.
        /// </summary>
        private void AddSwapButtonRow(Transform parent, bool withSwapButton)
        {
            RectTransform row = CreateRow(parent, 46f);
            var rowLayout = row.GetComponent<HorizontalLayoutGroup>();
            if (rowLayout != null)
            {
                rowLayout.childAlignment = TextAnchor.MiddleCenter;
                rowLayout.spacing = 20f;
            }
            if (withSwapButton)
                CreateButton(row, "SWAP PLAYERS", SwapPlayersClicked, 220f, SaveManagerPausePage.ButtonVisualStyle.Greens);
            CreateButton(row, "CLOSE", HidePlayerSwapPanel, 146f, SaveManagerPausePage.ButtonVisualStyle.Greens);
        }

        /// <summary>
        /// Collects pairs and hands them to the plugin together with both toggle values, then
        /// closes the panel. If no pair exists, nothing is sent and the panel stays open.
        /// </summary>
        private void SwapPlayersClicked()
        {
            if (plugin == null)
                return;
            List<KeyValuePair<int, int>> pairs = new List<KeyValuePair<int, int>>();
            if (swapPlayers.Count == 2)
            {
                pairs.Add(new KeyValuePair<int, int>(swapPlayers[0].Key, swapPlayers[1].Key));
            }
            else
            {
                // Each pairing is stored twice in swapPartners, so keeping only entries whose key
                // is less than their value yields each pair once. Example: {3:7, 7:3} gives the
                // single pair (3,7).
                foreach (KeyValuePair<int, int> pair in swapPartners)
                    if (pair.Key < pair.Value)
                        pairs.Add(pair);
            }
            if (pairs.Count == 0)
                return;
            string cls;
            plugin.UiSwapPlayers(pairs, swapItemsOn, swapPositionsOn, out cls);
            HidePlayerSwapPanel();
        }

        /// <summary>
        /// Stacks the visible buttons of the right column from y = -18, 52 units apart, skipping
        /// inactive ones so hidden buttons leave no gap. Example: with the autosave button hidden,
        /// return-to-airport sits at -18 and the pause toggle at -70. The player-swap button is
        /// placed at the pause toggle's y, 250 units further left, on the same row.
        /// </summary>
        private void RepositionRightButtonColumn()
        {
            Button[] column = new Button[] { autosaveSlotsButton, returnToAirportButton, pauseToggleButton };
            float y = -18f;
            for (int i = 0; i < column.Length; ++i)
            {
                if (column[i] == null || !column[i].gameObject.activeSelf)
                    continue;
                RectTransform rect = column[i].GetComponent<RectTransform>();
                rect.anchoredPosition = new Vector2(-16f, y);
                if (column[i] == pauseToggleButton && playerSwapButton != null)
                    playerSwapButton.GetComponent<RectTransform>().anchoredPosition = new Vector2(-266f, y);
                y -= 52f;
            }
        }

        /// <summary>
        /// Shows the update notice only while the plugin returns non-blank text, and calls
        /// SetActive only when visibility actually changes. Any non-blank plugin status takes
        /// priority. Otherwise the hint depends on whether a quit decision is pending and whether
        /// an expedition is selected.
        /// </summary>
        private void UpdateStatusLabel()
        {
            if (statusLabel == null || plugin == null)
                return;

            if (updateNoticeLabel != null)
            {
                string notice = plugin.UiUpdateNotice();
                bool showing = !string.IsNullOrWhiteSpace(notice);
                if (showing)
                    updateNoticeLabel.text = notice;
                if (updateNoticeLabel.gameObject.activeSelf != showing)
                    updateNoticeLabel.gameObject.SetActive(showing);
            }

            string currentStatus = plugin.UiCurrentStatus();
            if (string.IsNullOrWhiteSpace(currentStatus))
            {
                // A pending quit only changes the hint once an expedition is selected; with none
                // selected, the plain "Select an Expedition" prompt is shown.
                if (plugin.UiHasPendingQuitSaveDecision() && selectedExpeditionPrefix != null)
                {
                    statusLabel.text = "Select an Expedition's saved game for Overwrite & Quit, or use Save & Quit / Cancel Quit.";
                    return;
                }

                if (selectedExpeditionPrefix == null)
                    statusLabel.text = "Select an Expedition to open:";
                else
                    statusLabel.text = "Select an Expedition's saved game to Open, Load, Overwrite, or Delete options.";
            }
            else
            {
                statusLabel.text = currentStatus;
            }
        }

        /// <summary>
        /// The quit-decision row and the standard save row are never active at the same time; which
        /// one shows follows UiHasPendingQuitSaveDecision.
        /// </summary>
        private void UpdateQuitDecisionRow()
        {
            if (quitDecisionRow == null || plugin == null)
                return;

            bool pending = plugin.UiHasPendingQuitSaveDecision();
            quitDecisionRow.gameObject.SetActive(pending);

            if (standardSaveRow != null)
                standardSaveRow.gameObject.SetActive(!pending);
        }

        /// <summary>
        /// Both rows and the status are refreshed afterwards so the page reflects whatever state
        /// the plugin is in after the call.
        /// </summary>
        private void QuickSaveAndQuitClicked()
        {
            if (plugin == null)
                return;

            plugin.UiQuickSaveAndQuit();
            UpdateQuitDecisionRow();
            UpdateStatusLabel();
        }

        private void SaveAndQuitClicked()
        {
            if (plugin == null)
                return;

            // The name panel is prefilled with the plugin's default file name. The save runs only
            // from the callback, so the two refresh calls below run right after the panel opens,
            // before any name is entered.
            OpenNameEntryPanel("ENTER SAVE NAME", plugin.UiBuildDefaultSaveFileName(), delegate(string name)
            {
                plugin.UiNamedSaveAndQuit(name);
            }, 64);
            UpdateQuitDecisionRow();
            UpdateStatusLabel();
        }

        /// <summary>
        /// Only the decision row is refreshed here; the status label is left as it was.
        /// </summary>
        private void QuitWithoutSaveClicked()
        {
            if (plugin == null)
                return;

            plugin.UiQuitWithoutSaving();
            UpdateQuitDecisionRow();
        }

        private void CancelQuitClicked()
        {
            if (plugin == null)
                return;

            plugin.UiCancelPendingQuit();
            UpdateQuitDecisionRow();
        }

        /// <summary>
        /// Needs a selected save entry; without one, only a hint is written to the status label. A
        /// confirmation dialog shows before anything is overwritten.
        /// </summary>
        private void OverwriteAndQuitClicked()
        {
            if (plugin == null)
                return;

            SaveListEntry selectedEntry = GetSelectedEntry();
            if (selectedEntry == null)
            {
                if (statusLabel != null)
                    statusLabel.text = "Select a save slot, then click Overwrite & Quit.";
                return;
            }

            string displayName = GetDisplaySaveName(selectedEntry);
            // The name passed to the plugin is the entry's stored metadata save name when it is
            // present and not blank; otherwise it falls back to the name shown in the list.
            string saveNameHint = selectedEntry.metadata != null && !string.IsNullOrWhiteSpace(selectedEntry.metadata.saveName)
                ? selectedEntry.metadata.saveName
                : displayName;

            ShowConfirmation("Overwrite '" + displayName + "' and quit to menu?\nThis will replace the existing save.", delegate
            {
                plugin.UiOverwriteSave(selectedEntry.fullPath, saveNameHint);
                // The page is refreshed only if a quit decision is still pending after the
                // overwrite.
                if (plugin.UiHasPendingQuitSaveDecision())
                    RefreshFromSource();
            }, null, null, null);
        }

        /// <summary>
        /// The set of colour schemes that the page's button helpers take as an argument.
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
        /// <summary>
        /// Attached to a row object; invokes OnRightClick only for right-button clicks, leaving
        /// left clicks to the row's other handlers.
        /// </summary>
        private sealed class ExpeditionRowRightClickHandler : MonoBehaviour, IPointerClickHandler
        {
            public Action OnRightClick;

            public void OnPointerClick(PointerEventData eventData)
            {
                if (eventData.button == PointerEventData.InputButton.Right)
                    OnRightClick?.Invoke();
            }
        }

        /// <summary>
        /// Opens Url with the system handler on a left click, and only when Url is not null or
        /// empty.
        /// </summary>
        private sealed class UrlClickHandler : MonoBehaviour, IPointerClickHandler
        {
            public string Url;

            public void OnPointerClick(PointerEventData eventData)
            {
                if (eventData.button == PointerEventData.InputButton.Left && !string.IsNullOrEmpty(Url))
                    Application.OpenURL(Url);
            }
        }

        /// <summary>
        /// Candidate list as (actor, name) pairs, replaced on every open of the swap panel.
        /// </summary>
        private List<KeyValuePair<int, string>> swapPlayers = new List<KeyValuePair<int, string>>();
        /// <summary>
        /// Symmetric actor-to-partner map: every pair is stored under both actors, and
        /// ClearSwapPartner and ChooseSwapPartner keep it that way.
        /// </summary>
        private readonly Dictionary<int, int> swapPartners = new Dictionary<int, int>();
        /// <summary>
        /// Actor whose option list is open; -1 means none is open.
        /// </summary>
        private int swapOpenDropdown = -1;
        private bool swapItemsOn = true;
        private bool swapPositionsOn = true;
        private static readonly Color SettingsPanelBorderColor = new Color(0.86f, 0.74f, 0.46f, 1f);
        /// <summary>
        /// Static caches keyed by int and by string, shared across page instances.
        /// </summary>
        private static readonly Dictionary<int, Sprite> roundedBorderSprites = new Dictionary<int, Sprite>();
        private static readonly Dictionary<string, Sprite> embeddedSpriteCache = new Dictionary<string, Sprite>();
        private static readonly HashSet<string> variantIconWarned = new HashSet<string>();
    }
}
