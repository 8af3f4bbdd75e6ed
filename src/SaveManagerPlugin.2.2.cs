/*
 * Draws the save manager's IMGUI window, with a box to create a save and a scrolling list of save
 * cards offering Load, Overwrite and Delete. It also starts loads, asks for a replacement level
 * when the setting is on, and adds a button to the game's pause menu by cloning its settings
 * button. Overwrite and Delete never act at once: RequestConfirmation stores one pending action,
 * DrawMainWindow shows the prompt instead of its normal body on later frames, and Confirm runs
 * ExecutePendingConfirmation, which clears that state before invoking the action. Loads go
 * StartLoadFromUi → optional picker callback → BeginLoadFromUi → LoadSaveRoutine coroutine, and
 * isLoading disables most buttons meanwhile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.IO.Compression;
using System.Threading;
using TMPro;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        private void DrawMainWindow(int windowID)
        {
            // Seconds left to show the status banner. Time.unscaledTime ignores the time scale, so
            // the countdown runs even while the game is paused. With statusMessageUntil 105 and a
            // current time of 103, 2 s remain; once the value goes negative the banner stops
            // drawing, though the message string is kept.
            float statusRemaining = this.statusMessageUntil - Time.unscaledTime;
            bool inAirport = IsInAirportScene();

            // Outer vertical group. Every exit path must close it once, including the early return
            // taken for a pending confirmation.
            GUILayout.BeginVertical(new GUILayoutOption[0]);

            if (!string.IsNullOrEmpty(this.statusMessage) && statusRemaining > 0f)
            {
                // GUI.color is global IMGUI state, so it is saved and restored to keep the status
                // tint off every control drawn after it.
                Color previousColor = GUI.color;
                GUI.color = this.statusColor;
                GUILayout.Label(this.statusMessage, this.sectionStyle, new GUILayoutOption[] { GUILayout.Height(30f) });
                GUI.color = previousColor;
            }

            // This notice only informs; the buttons themselves are locked by the GUI.enabled
            // checks that read isLoading.
            if (this.isLoading)
            {
                GUILayout.Label("Loading save and synchronizing players...", this.sectionStyle, new GUILayoutOption[] { GUILayout.Height(28f) });
            }

            // A pending confirmation replaces the whole window body. The early exit still closes
            // the outer group and keeps the title strip draggable, so the window can be moved
            // while the prompt is up.
            if (this.hasConfirmationPending)
            {
                this.DrawConfirmationPrompt();
                GUILayout.EndVertical();
                GUI.DragWindow(new Rect(0f, 0f, this.windowRect.width, 24f));
                return;
            }

            GUILayout.BeginVertical(this.sectionStyle, new GUILayoutOption[0]);
            GUILayout.Label("Create Save", this.subtitleStyle, new GUILayoutOption[0]);
            GUILayout.Space(4f);

            // The Airport notice only informs; both save buttons below are also disabled while
            // inAirport is true.
            if (inAirport)
            {
                GUILayout.Label("You cannot save in the Airport.", this.errorLabelStyle, new GUILayoutOption[0]);
                GUILayout.Space(4f);
            }

            GUILayout.BeginHorizontal(new GUILayoutOption[0]);
            GUILayout.Label("Name", this.normalLabelStyle, new GUILayoutOption[] { GUILayout.Width(55f) });
            // TextField returns the edited text each frame, and assigning it back is what keeps
            // typed characters between frames.
            this.newSaveName = GUILayout.TextField(this.newSaveName, this.textFieldStyle, new GUILayoutOption[] { GUILayout.ExpandWidth(true) });
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);

            GUILayout.BeginHorizontal(new GUILayoutOption[0]);
            // Each GUI.enabled assignment applies to every control drawn after it until the next
            // assignment, which is why it is set again before each button.
            GUI.enabled = !this.isLoading && !inAirport;
            if (GUILayout.Button("Quick Save", this.softButtonStyle, new GUILayoutOption[] { GUILayout.Height(28f), GUILayout.Width(120f) }))
            {
                this.TrySaveGame("Quick Save", false);
            }

            // Save also needs a non-blank name. Quick Save above always uses the fixed name "Quick
            // Save".
            GUI.enabled = !this.isLoading && !inAirport && !string.IsNullOrWhiteSpace(this.newSaveName);
            if (GUILayout.Button("Save", this.softButtonStyle, new GUILayoutOption[] { GUILayout.Height(28f), GUILayout.Width(80f) }))
            {
                // The name is trimmed, and the box is cleared before saving, so on the next frame
                // the Save button is disabled again until a new name is typed.
                string requestedName = this.newSaveName.Trim();
                this.newSaveName = string.Empty;
                this.TrySaveGame(requestedName, false);
            }
            // Reset so the Refresh button and the list below do not inherit the disabled state.
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.Space(8f);

            GUILayout.BeginVertical(this.sectionStyle, new GUILayoutOption[0]);
            GUILayout.BeginHorizontal(new GUILayoutOption[0]);
            GUILayout.Label("Saved Runs", this.subtitleStyle, new GUILayoutOption[0]);
            GUILayout.FlexibleSpace();
            GUI.enabled = !this.isLoading;
            if (GUILayout.Button("Refresh", this.softButtonStyle, new GUILayoutOption[] { GUILayout.Width(90f), GUILayout.Height(24f) }))
            {
                this.RefreshSaveFileList();
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);

            // The list has a fixed height of 390 px and scrolls. It draws saveEntries in stored
            // order, so it shows what the last RefreshSaveFileList produced, not live disk
            // contents.
            this.fileScroll = GUILayout.BeginScrollView(this.fileScroll, new GUILayoutOption[] { GUILayout.Height(390f) });
            if (this.saveEntries.Count == 0)
            {
                GUILayout.Label("No save files found.", this.normalLabelStyle, new GUILayoutOption[0]);
            }
            else
            {
                foreach (SaveListEntry entry in this.saveEntries)
                {
                    this.DrawSaveCard(entry);
                    GUILayout.Space(5f);
                }
            }
            GUILayout.EndScrollView();

            GUILayout.EndVertical();

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal(new GUILayoutOption[0]);
            GUILayout.FlexibleSpace();
            // Close only hides the window. It cancels no running load and clears no pending
            // confirmation.
            if (GUILayout.Button("Close", this.softButtonStyle, new GUILayoutOption[] { GUILayout.Width(120f), GUILayout.Height(30f) }))
            {
                this.showUi = false;
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            // Makes the top 24 px strip drag the window. It is called after all controls so the
            // buttons get their clicks first.
            GUI.DragWindow(new Rect(0f, 0f, this.windowRect.width, 24f));
        }

        private void DrawSaveCard(SaveListEntry entry)
        {
            // Incompatible saves get the warning card style, and further down they lose the Load
            // button.
            GUIStyle panelStyle = entry.isCompatible ? this.cardStyle : this.cardWarningStyle;
            // Holds the result of CanSaveNow(false) under the name inAirport. Its only use is
            // enabling the Overwrite button below.
            bool inAirport = this.CanSaveNow(false);

            GUILayout.BeginVertical(panelStyle, new GUILayoutOption[0]);

            GUILayout.BeginHorizontal(new GUILayoutOption[0]);
            GUILayout.Label(entry.fileName, this.titleStyle, new GUILayoutOption[0]);
            GUILayout.FlexibleSpace();
            GUILayout.Label(FormatBytes(entry.fileSize), this.normalLabelStyle, new GUILayoutOption[] { GUILayout.Width(78f) });
            GUILayout.EndHorizontal();

            if (entry.metadata != null)
            {
                // A savedAtUtc left at default(DateTime) means the metadata has no timestamp, so
                // the file time is shown instead. The UTC value is converted to local time, and
                // the file time is printed as stored. InvariantCulture keeps the pattern fixed
                // whatever the machine's locale.
                string savedAtText = entry.metadata.savedAtUtc != default(DateTime)
                    ? entry.metadata.savedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    : entry.fileTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                // Negative recorded counts are shown as 0. The result is max(0, playerCount).
                int playerCount = entry.metadata.playerCount;
                if (playerCount <= 0)
                {
                    playerCount = 0;
                }

                string levelText = Safe(entry.metadata.levelName);
                // A recorded level number is appended to the name, so a level numbered 3 is shown
                // as "<name> (#3)".
                if (entry.metadata.levelNumber.HasValue)
                {
                    levelText += $" (#{entry.metadata.levelNumber.Value})";
                }

                GUILayout.Label($"Saved: {savedAtText}", this.normalLabelStyle, new GUILayoutOption[0]);
                GUILayout.Label($"Level: {levelText}   Segment: {Safe(ToDisplaySegmentName(entry.metadata.currentSegmentName, entry.metadata.biomeId))}", this.normalLabelStyle, new GUILayoutOption[0]);
                GUILayout.Label($"Seed: {entry.metadata.levelSeed}   Ascent: {entry.metadata.ascent}   Players: {playerCount}", this.normalLabelStyle, new GUILayoutOption[0]);
                // Player names come from the separate saveEntryPlayerNames dictionary, keyed by
                // the entry's full path. The line is shown only when that list exists and is not
                // empty.
                if (saveEntryPlayerNames.TryGetValue(entry.fullPath, out List<string> playerNames)
                    && playerNames.Count > 0)
                {
                    GUILayout.Label($"Names: {string.Join(", ", playerNames)}", this.normalLabelStyle, new GUILayoutOption[0]);
                }
                GUILayout.Label(FormatRunSummary(entry.metadata), this.normalLabelStyle, new GUILayoutOption[0]);
            }
            else
            {
                // Without metadata only the file time is shown. This interpolated format uses the
                // current culture, unlike the InvariantCulture formatting above.
                GUILayout.Label($"File Time: {entry.fileTime:yyyy-MM-dd HH:mm:ss}", this.normalLabelStyle, new GUILayoutOption[0]);
            }

            if (!entry.isCompatible)
            {
                GUILayout.Label($"Incompatible: {entry.incompatibilityReason}", this.errorLabelStyle, new GUILayoutOption[0]);
            }

            GUILayout.Space(4f);

            GUILayout.BeginHorizontal(new GUILayoutOption[0]);

            // Load needs an idle loader and a compatible save.
            GUI.enabled = !this.isLoading && entry.isCompatible;
            if (GUILayout.Button("Load", this.softButtonStyle, new GUILayoutOption[] { GUILayout.Height(24f), GUILayout.Width(90f) }))
            {
                this.StartLoadFromUi(entry.fullPath);
            }

            // Overwrite is enabled from the CanSaveNow(false) result above, not from the save's
            // compatibility, so incompatible saves can still be overwritten.
            GUI.enabled = !this.isLoading & inAirport;
            if (GUILayout.Button("Overwrite", this.softButtonStyle, new GUILayoutOption[] { GUILayout.Height(24f), GUILayout.Width(100f) }))
            {
                // The new save keeps the old save name when the metadata has one. Otherwise it
                // uses the file name without its extension, so a file "run1.ext" gives "run1".
                string saveNameHint = (entry.metadata != null && !string.IsNullOrWhiteSpace(entry.metadata.saveName))
                    ? entry.metadata.saveName
                    : Path.GetFileNameWithoutExtension(entry.fileName);

                // The lambda runs frames later from ExecutePendingConfirmation, so it captures the
                // path and name hint as plain strings.
                string targetPath = entry.fullPath;
                string targetFileName = entry.fileName;
                this.RequestConfirmation(
                    "Overwrite Save?",
                    $"Overwrite '{targetFileName}' with your current run state?",
                    () => this.TryOverwriteSave(targetPath, saveNameHint));
            }

            // Delete is offered for every entry, compatible or not and in the Airport too, and is
            // blocked only during a load.
            GUI.enabled = !this.isLoading;
            if (GUILayout.Button("Delete", this.dangerButtonStyle, new GUILayoutOption[] { GUILayout.Height(24f), GUILayout.Width(90f) }))
            {
                string targetPath = entry.fullPath;
                string targetFileName = entry.fileName;
                this.RequestConfirmation(
                    "Delete Save?",
                    $"Delete '{targetFileName}' permanently? This cannot be undone.",
                    () => this.TryDeleteSave(targetPath));
            }
            GUI.enabled = true;

            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        private void StartLoadFromUi(string fullPath)
        {
            // The tfaView / TfaLoadAllowed gate comes first and returns silently when it refuses.
            if (tfaView && !TfaLoadAllowed(fullPath)) return;
            // Loading is refused while the game is paused in a Timeout. The message goes both to
            // the window's status line and to a toast.
            if (SaveManagerPlugin.IsGamePaused)
            {
                SetStatus("Can't load a save during a Timeout. End the Timeout first.", Color.yellow, 6f);
                ShowToast("Can't load a save during a Timeout. End the Timeout first.", Color.yellow, 6f);
                return;
            }
            // A blank path is ignored, but only after the gates above have already run.
            if (string.IsNullOrWhiteSpace(fullPath)) return;

            // Replacement-level picker. When the setting is on, and the save's
            // level is gone / was never recorded, ask which level to load.
            if (UiGetAskReplacementLevel() && pauseMenuPage != null)
            {
                // If preparing the picker fails for any reason, the error is logged and the load
                // falls through to the automatic choice below.
                try
                {
                    // The picker opens only when the envelope reads and TryGetReplacementChoices
                    // returns true, which means there are at least two candidates. The load is
                    // then handed to the picker callback: an empty choice cancels with a status
                    // message, and any other choice loads with that level.
                    if (TryReadSaveEnvelope(fullPath, out var envAsk, out _)
                        && TryGetReplacementChoices(envAsk.metadata, out var choices, out var summary))
                    {
                        pauseMenuPage.ShowReplacementPicker(summary, choices, chosen =>
                        {
                            if (string.IsNullOrEmpty(chosen))
                            {
                                SetStatus("Load cancelled.", Color.yellow, 4f);
                                return;
                            }
                            BeginLoadFromUi(fullPath, chosen);
                        });
                        return;
                    }
                }
                catch (Exception ex)
                {
                    LogWarningIfEnabled($"[Picker] Could not prepare the replacement level list: {ex.Message}");
                }
            }
            // Reached when the setting is off, no pause page exists, the picker was not needed, or
            // preparing it failed. A null scene keeps the automatic replacement.
            BeginLoadFromUi(fullPath, null);
        }

        /// <summary>Begins loading, optionally pre-selecting the replacement level
        /// chosen in the picker (null keeps the automatic choice).</summary>
        private void BeginLoadFromUi(string fullPath, string pickedReplacementScene)
        {
            // Checked again here because the picker callback can call this method later, after the
            // player has chosen.
            if (tfaView && !TfaLoadAllowed(fullPath)) return;
            // If this save pair matches the Apocalypse gate, serve the chosen variant.
            if (!string.IsNullOrEmpty(pendingApocalypsePath)
                && string.Equals(pendingApocalypsePath, fullPath, StringComparison.OrdinalIgnoreCase))
            {
                // The Apocalypse choice is used once. The path is cleared before ApplyForLoad, so
                // a later load of the same file does not apply it again. The path match ignores
                // case.
                bool withTfa = pendingApocalypseWith;
                pendingApocalypsePath = null;
                GarreLor.TfaApocalypse.ApplyForLoad(fullPath, withTfa);
            }

            // LoadSaveRoutine reads this field, so it must be set before the coroutine starts.
            _pendingReplacementScene = pickedReplacementScene;
            lastLoadedSaveFullPath = fullPath;
            // Hides this window and drops any pending Overwrite or Delete, so that action cannot
            // run once the loaded run is in place.
            showUi = false;
            ClearPendingConfirmation();
            pauseMenuPage?.PrepareForLoad();
            ClosePauseMenuForLoad();
            // The coroutine starts last, after the menus are closed. It runs even if closing the
            // pause menu failed, because that method only logs its errors.
            StartCoroutine(LoadSaveRoutine(fullPath));
        }

        // ---- Replacement-level picker plumbing -----------------------------

        internal bool UiGetAskReplacementLevel() => askReplacementLevel != null && askReplacementLevel.Value;
        /// <summary>
        /// Does nothing when the config entry is missing, matching the getter, which then reports
        /// false.
        /// </summary>
        internal void UiSetAskReplacementLevel(bool value) { if (askReplacementLevel != null) askReplacementLevel.Value = value; }

        /// <summary>Builds the picker list: every level the save's biomes qualify
        /// for. `options` empty + `summary` set = no picker needed.</summary>
        private bool TryGetReplacementChoices(SaveMetadata metadata,
            out List<ReplacementLevelOption> options, out string summary)
        {
            // Both outputs are set first so every return path leaves them non-null.
            options = new List<ReplacementLevelOption>();
            summary = string.Empty;

            // _lastResolvedSceneWasLiteral is read right after ResolveTargetScene because that
            // call sets it, so these two lines must stay in this order.
            string resolved = ResolveTargetScene(metadata);
            bool resolvedLiterally = _lastResolvedSceneWasLiteral;
            bool needsNonAirport = SaveNeedsNonAirportScene(metadata);

            // The picker is shown when the save's recorded level had to be
            // translated to another one, or when a save without a resolvable
            // level needs a non-Airport level (backpack or mid-run).
            bool translated = !(string.IsNullOrWhiteSpace(resolved) || resolvedLiterally);
            // A literal match never opens the picker. A blank result opens it only when
            // needsNonAirport is true. A non-blank, non-literal result always qualifies.
            bool mustBeReal = string.IsNullOrWhiteSpace(resolved) && needsNonAirport;
            if (!translated && !mustBeReal)
            {
                return false;
            }

            var bakerRef = Zorro.Core.SingletonAsset<MapBaker>.Instance;
            string currentScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            bool inAirport = IsInAirportScene();
            string defaultScene = resolved;
            // When nothing was resolved, the fallback scene becomes the default. Outside the
            // Airport, an empty or Airport fallback is replaced by the scene currently open.
            if (string.IsNullOrWhiteSpace(defaultScene))
            {
                defaultScene = FindFallbackSceneForUnresolvedSave(metadata, out _,
                    out bool resolvedToAirport);
                if (!inAirport && (string.IsNullOrWhiteSpace(defaultScene) || resolvedToAirport))
                {
                    defaultScene = currentScene;
                }
            }

            // Saved biomes = the match key (the whole SegmentGroup shown).
            string[] savedTypes = GetSavedGroupTypes(metadata,
                out bool savedTypesComplete, out int savedNone);

            // With no ScenePaths the loop adds nothing, and only the default entry added below can
            // remain.
            int n = bakerRef.ScenePaths != null ? bakerRef.ScenePaths.Length : 0;
            for (int i = 0; i < n; i++)
            {
                string scene = bakerRef.GetLevel(i);
                if (string.IsNullOrWhiteSpace(scene)) continue;
                // The whole biome group has to match — the save remembers
                // where it was standing, other routes are just not it.
                LevelGroup grp = GetLevelGroup(scene, bakerRef);
                // Scenes with no level group, or whose group fails GroupQualifies against the
                // saved biome types, are skipped. The score it returns is used for sorting.
                if (grp == null || !GroupQualifies(grp, savedTypes, savedTypesComplete,
                        savedNone, out int score)) continue;

                options.Add(new ReplacementLevelOption
                {
                    // Always the level ID (ScenePath) — never the display name.
                    scene = scene,
                    biomes = string.Join("/", grp.types.Select(t => t ?? "?")),
                    loaded = Application.CanStreamedLevelBeLoaded(scene),
                    isCurrent = string.Equals(scene, currentScene, StringComparison.OrdinalIgnoreCase),
                    isDefault = string.Equals(scene, defaultScene, StringComparison.OrdinalIgnoreCase),
                    score = score,
                });
            }

            // The replacement computed by load preparation is still a
            // candidate even if the game's internal classification of that
            // level's biomes happens not to match the save.
            if (!string.IsNullOrWhiteSpace(defaultScene)
                && !options.Any(o => o.isDefault))
            {
                options.Add(new ReplacementLevelOption
                {
                    scene = defaultScene,
                    biomes = "?",
                    loaded = Application.CanStreamedLevelBeLoaded(defaultScene),
                    isCurrent = string.Equals(defaultScene, currentScene, StringComparison.OrdinalIgnoreCase),
                    isDefault = true,
                    score = 0,
                });
            }

            // Default first, then already-loaded levels, then most matching,
            // then the mod's canonical route order.
            options = options
                .OrderByDescending(o => o.isDefault)
                .ThenByDescending(o => o.loaded)
                .ThenByDescending(o => o.score)
                .ThenBy(o => ParseLevelNumber(o.scene) ?? 9999)
                .ToList();

            string savedBiomes = ToDisplaySegmentName(metadata.currentSegmentName,
                                                      metadata.biomeId);
            // Built after sorting and returned even when the picker is skipped. Unknown saved
            // types show as "?".
            summary = "This save was made in "
                      + (string.IsNullOrEmpty(savedBiomes) ? "an old level" : savedBiomes)
                      + " (biomes " + string.Join("/", savedTypes.Select(t => t ?? "?"))
                      + "), and its original level no longer exists. Pick a level with the"
                      + " same biomes. [loaded] levels start fastest; the others load"
                      + " their asset bundle first.";
            // With one candidate or none there is nothing to choose, so false sends the caller to
            // the automatic load.
            return options.Count > 1;
        }

        private void ClosePauseMenuForLoad()
        {
            try
            {
                // Clears UI focus so no hidden pause-menu control stays selected once the load
                // starts.
                if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }

                // The game's own pause menu window is closed through CloseMenuWindow and then
                // deactivated. The plugin's pause page and page handler are deactivated after it.
                var pauseMenu = UnityEngine.Object.FindFirstObjectByType<PauseMainMenu>();
                if (pauseMenu != null)
                {
                    CloseMenuWindow(pauseMenu);
                    pauseMenu.gameObject.SetActive(false);
                }

                if (this.pauseMenuPage != null)
                {
                    this.pauseMenuPage.gameObject.SetActive(false);
                }

                if (this.pauseMenuPageHandler != null)
                {
                    this.pauseMenuPageHandler.gameObject.SetActive(false);
                }

                // Hides and locks the cursor for gameplay. Any failure in this method is only
                // logged, when logs are enabled.
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
            }
            catch (Exception ex)
            {
                if (this.enableLogs) this.Logger.LogWarning($"Failed to close pause menu before load: {ex.Message}");
            }
        }

        private void RequestConfirmation(string title, string message, Action confirmedAction)
        {
            // A null action opens no prompt, so every shown prompt has something to run on
            // Confirm.
            if (confirmedAction == null)
            {
                return;
            }

            // Only one confirmation is held at a time; a new request replaces the pending one.
            // Blank texts fall back to generic wording.
            this.hasConfirmationPending = true;
            this.confirmationTitle = string.IsNullOrWhiteSpace(title) ? "Are you sure?" : title;
            this.confirmationMessage = string.IsNullOrWhiteSpace(message) ? "Please confirm this action." : message;
            this.confirmationAction = confirmedAction;
        }

        private void ClearPendingConfirmation()
        {
            this.hasConfirmationPending = false;
            this.confirmationTitle = string.Empty;
            this.confirmationMessage = string.Empty;
            this.confirmationAction = null;
        }

        private void ExecutePendingConfirmation()
        {
            // The action is copied and the state cleared before it runs. That way the prompt
            // closes even if the action throws, and an action that requests a new confirmation is
            // not wiped afterwards.
            Action action = this.confirmationAction;
            this.ClearPendingConfirmation();

            if (action == null)
            {
                return;
            }

            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The full exception is logged only when logs are enabled, but the red status line
                // is always shown.
                if (this.enableLogs) this.Logger.LogError($"Confirmation action failed: {ex}");
                this.SetStatus("Action failed. Check BepInEx log.", Color.red, 4f);
            }
        }

        private void DrawConfirmationPrompt()
        {
            GUILayout.Space(8f);
            GUILayout.BeginVertical(this.sectionStyle, new GUILayoutOption[0]);
            GUILayout.Label(this.confirmationTitle, this.subtitleStyle, new GUILayoutOption[0]);
            GUILayout.Space(4f);
            GUILayout.Label(this.confirmationMessage, this.normalLabelStyle, new GUILayoutOption[0]);
            GUILayout.Space(10f);
            GUILayout.BeginHorizontal(new GUILayoutOption[0]);
            GUILayout.FlexibleSpace();

            // Both buttons are disabled during a load, so the prompt stays open until the load
            // ends.
            GUI.enabled = !this.isLoading;
            if (GUILayout.Button("Cancel", this.softButtonStyle, new GUILayoutOption[] { GUILayout.Height(30f), GUILayout.Width(120f) }))
            {
                this.ClearPendingConfirmation();
            }

            GUI.enabled = !this.isLoading;
            if (GUILayout.Button("Confirm", this.dangerButtonStyle, new GUILayoutOption[] { GUILayout.Height(30f), GUILayout.Width(120f) }))
            {
                this.ExecutePendingConfirmation();
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        internal static void TryAttachPauseMenuButton(PauseMenuMainPage pauseMenuPage)
        {
            // Static entry point that does nothing while Instance is null.
            Instance?.AttachPauseMenuButton(pauseMenuPage);
        }

        private void AttachPauseMenuButton(PauseMenuMainPage pauseMenuPage)
        {
            if (pauseMenuPage == null)
            {
                return;
            }

            try
            {
                // The settings and invite buttons are private fields read through
                // AccessTools.Field. A missing field or a non-Button value ends the method without
                // adding anything.
                object rawSettingsButton = AccessTools.Field(typeof(PauseMenuMainPage), "m_settingsButton")?.GetValue(pauseMenuPage);
                Button settingsButton = rawSettingsButton as Button;
                if (settingsButton == null)
                {
                    return;
                }

                Button resumeButton = pauseMenuPage.resumeButton;
                object rawInviteButton = AccessTools.Field(typeof(PauseMenuMainPage), "m_inviteButton")?.GetValue(pauseMenuPage);
                Button inviteButton = rawInviteButton as Button;
                if (resumeButton == null || inviteButton == null || inviteButton.transform == null || inviteButton.transform.parent == null)
                {
                    return;
                }

                Transform parent = inviteButton.transform.parent;
                // The clone is found by name under the invite button's parent. A later call
                // therefore reuses the existing button and only refreshes its click handler and
                // interactable state.
                Transform existingClone = parent.Find(PauseMenuButtonObjectName);
                Button clonedButton;
                if (existingClone == null)
                {
                    // The settings button is cloned so the new button takes its look. It is
                    // parented to the invite button's container without keeping world position.
                    GameObject clone = UnityEngine.Object.Instantiate(settingsButton.gameObject, parent, false);
                    clone.name = PauseMenuButtonObjectName;

                    RectTransform invRT = inviteButton.transform as RectTransform;
                    RectTransform resumeRT = resumeButton.transform as RectTransform;
                    RectTransform cloneRT = clone.transform as RectTransform;
                    if (invRT != null && resumeRT != null && cloneRT != null)
                    {
                        // Layout is copied from the invite button. The position comes from the
                        // resume and invite positions, as the existing comment below notes.
                        cloneRT.anchorMin = invRT.anchorMin;
                        cloneRT.anchorMax = invRT.anchorMax;
                        cloneRT.pivot = invRT.pivot;
                        cloneRT.sizeDelta = invRT.sizeDelta;
                        cloneRT.localScale = invRT.localScale;

                        Vector2 invPos = invRT.anchoredPosition;
                        Vector2 resumePos = resumeRT.anchoredPosition;
                        Vector2 spawnPos = (resumePos + invPos) / 2f; // Halfway between is an equal spacing
                        cloneRT.anchoredPosition = spawnPos;
                    }
                    // Placed in the sibling order right after the resume button, which sets its
                    // draw and layout order among its siblings.
                    clone.transform.SetSiblingIndex(resumeButton.transform.GetSiblingIndex() + 1);

                    // LocalizedText components are found by type name, including on inactive
                    // children, and destroyed so the label set next is not replaced.
                    MonoBehaviour[] behaviours = clone.GetComponentsInChildren<MonoBehaviour>(true);
                    foreach (MonoBehaviour behaviour in behaviours)
                    {
                        if (behaviour != null && behaviour.GetType().Name == "LocalizedText")
                        {
                            UnityEngine.Object.Destroy(behaviour);
                        }
                    }

                    this.SetPauseMenuButtonText(clone, PluginName);

                    try
                    {
                        // The label is set to dark green and normal style. The first white
                        // assignment is replaced on the next line.
                        var tmp = clone.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
                        if (tmp != null)
                        {
                            tmp.color = Color.white;
                            tmp.color = new Color(0.14f, 0.30f, 0.12f, 1f);  // dark green overwrite
                            tmp.fontStyle = FontStyles.Normal;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (this.enableLogs) this.Logger.LogWarning($"Could not recolor button text elements: {ex.Message}");
                    }

                    clonedButton = clone.GetComponent<Button>();

                    try
                    {
                        if (clonedButton != null)
                        {
                            // A fixed tan colour is applied to the button's target Image, or to
                            // its own Image if there is no target graphic.
                            Color pressedBg     = new Color(.72f, .59f,  .33f,  1f);

                            Image newTarget = clonedButton.targetGraphic as Image;
                            if (newTarget == null)
                            {
                                newTarget = clonedButton.GetComponent<Image>();
                            }

                            if (newTarget != null)
                            {
                                newTarget.color = pressedBg;
                                // A material whose shader is not "UI/Default" is cleared so the
                                // Image.color tint shows.
                                if (newTarget.material != null && newTarget.material.shader != null &&
                                    newTarget.material.shader.name != "UI/Default")
                                {
                                    if (this.enableLogs) this.Logger.LogInfo($"Button background material uses shader '{newTarget.material.shader.name}', clearing to default so tint applies.");
                                    newTarget.material = null;
                                }
                            }
                            else
                            {
                                if (this.enableLogs) this.Logger.LogWarning("Could not find an Image component on Expedition Save Manager button to recolor.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (this.enableLogs) this.Logger.LogWarning($"Could not recolor button background states: {ex.Message}");
                    }
                    
                }
                else
                {
                    clonedButton = existingClone.GetComponent<Button>();
                }

                // A clone without a Button component gets no handler.
                if (clonedButton == null)
                {
                    return;
                }

                // Clearing first means repeated calls for the same pause page do not add extra
                // click handlers.
                clonedButton.onClick.RemoveAllListeners();
                clonedButton.onClick.AddListener(() =>
                {
                    this.OpenPauseMenuSavePage(pauseMenuPage);
                });
                // Clickable offline or for the Photon master client. The check happens when
                // attaching, not when clicking.
                clonedButton.interactable = !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
            }
            catch (Exception ex)
            {
                if (this.enableLogs) this.Logger.LogWarning($"Failed to attach pause menu save button: {ex.Message}");
            }
        }
    }
}
