/*
 * Draws the host's save window and its overlays, and routes load, overwrite and delete actions
 * from that window. OnGUI paints the waiting notice, the toasts, the run timer and the manual-save
 * prompt on every frame. It draws the draggable save window only while showUi is set. Each save
 * card's buttons either start a load at once or store a destructive action as the single pending
 * confirmation, which replaces the window's content until it is confirmed or cancelled. A load
 * passes through StartLoadFromUi, which may hand off to the pause-menu level picker built by
 * TryGetReplacementChoices, and then through BeginLoadFromUi, which settles pending apocalypse
 * consent, records the picked scene, closes the menus and starts the load coroutine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Photon.Realtime;
using TMPro;
using Zorro.Core;
using Zorro.UI;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        // --- Biome-variant picker ---
        internal bool UiGetAskReplacementLevel() => askReplacementLevel != null && askReplacementLevel.Value;
        /// <summary>
        /// Writes made before the config entry is bound are dropped without notice.
        /// </summary>
        internal void UiSetAskReplacementLevel(bool value) { if (askReplacementLevel != null) askReplacementLevel.Value = value; }

        // ============================================================
        // Lifecycle bridge
        // ============================================================
        private void DrawWaitingNotice()
        {
            // The notice is painted only on Repaint events, so the Layout and input passes of
            // IMGUI skip it and it is drawn once per frame.
            if (!_waitingNoticeActive || Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            EnsureToastResources();
            GUI.depth = -2001;
            // The width is 70% of the screen, capped at 900 px. A 1920 px screen gives 1344, which
            // is capped to 900. A 1000 px screen gives 700.
            float noticeWidth = Mathf.Min(Screen.width * 0.7f, 900f);
            // The height is the wrapped text measured at the width less 24 px, plus 16 px. This
            // matches the 12 px side and 8 px top insets of the label rect below.
            float noticeHeight = toastStyle.CalcHeight(new GUIContent(_waitingNoticeText), noticeWidth - 24f) + 16f;
            // The notice is centred horizontally and sits 3% of the screen height from the top.
            Rect noticeRect = new Rect((Screen.width - noticeWidth) / 2f, Screen.height * 0.03f, noticeWidth, noticeHeight);
            // The previous colour is restored at the end, so drawing that follows is not tinted
            // white.
            Color previousColor = GUI.color;
            GUI.color = Color.white;
            DrawToastBackground(noticeRect);
            // The text colour is set on the shared toastStyle every time because DrawToasts
            // overwrites it with each toast's own colour.
            toastStyle.normal.textColor = new Color(1f, 0.85f, 0.3f);
            GUI.Label(new Rect(noticeRect.x + 12f, noticeRect.y + 8f, noticeRect.width - 24f, noticeRect.height - 16f), _waitingNoticeText, toastStyle);
            GUI.color = previousColor;
        }

        private void DrawToasts()
        {
            // This early exit skips the RemoveAll closure when there are no toasts.
            if (toasts.Count == 0)
            {
                return;
            }

            float now = Time.unscaledTime;
            // Expired toasts are pruned on every IMGUI event, not only on Repaint, so the list
            // shrinks even on frames that draw nothing.
            toasts.RemoveAll(t => now > t.until);
            if (toasts.Count == 0 || Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            EnsureToastResources();
            GUI.depth = -2000;
            float toastWidth = Mathf.Min(Screen.width * 0.7f, 900f);
            // Toasts stack downward from 10% of the screen height, below the waiting notice at 3%,
            // with 6 px between them.
            float toastY = Screen.height * 0.1f;
            Color previousColor = GUI.color;
            foreach (ToastEntry toast in toasts)
            {
                float toastHeight = toastStyle.CalcHeight(new GUIContent(toast.text), toastWidth - 24f) + 16f;
                Rect toastRect = new Rect((Screen.width - toastWidth) / 2f, toastY, toastWidth, toastHeight);
                // The alpha is the time left in seconds, clamped to 0..1. A toast stays opaque
                // until its last second and then fades out linearly. For example, 0.4 s left gives
                // an alpha of 0.4.
                float alpha = Mathf.Clamp01(toast.until - now);
                GUI.color = new Color(1f, 1f, 1f, alpha);
                DrawToastBackground(toastRect);
                toastStyle.normal.textColor = toast.color;
                GUI.Label(new Rect(toastRect.x + 12f, toastRect.y + 8f, toastRect.width - 24f, toastRect.height - 16f), toast.text, toastStyle);
                toastY += toastHeight + 6f;
            }

            GUI.color = previousColor;
        }

        private void OnGUI()
        {
            // These overlays are drawn before the showUi check, so notices, toasts, the timer and
            // the manual-save prompt stay visible while the save window is closed.
            DrawWaitingNotice();
            DrawToasts();
            RunTimerDisplay.Draw();
            ManualSavePrompt.Draw();

            if (!showUi)
            {
                return;
            }

            EnsureStyles();
            DrawOverlay();

            GUI.depth = -1000;
            // GUI.Window returns the rect after any drag. Writing it back to windowRect keeps the
            // window's position from one frame to the next.
            windowRect = GUI.Window(UiWindowId, windowRect, DrawMainWindow, "PEAK Expedition Save Manager", windowStyle);
        }

        private void DrawMainWindow(int windowID)
        {
            // This value goes negative once the status message's deadline has passed, which hides
            // the message.
            float statusRemaining = statusMessageUntil - Time.unscaledTime;
            bool inAirportScene = IsInAirportScene();
            GUILayout.BeginVertical();

            // Keep lifecycle status visible inside the menu while it is open.
            if (!string.IsNullOrEmpty(statusMessage) && statusRemaining > 0f)
            {
                Color previousColor = GUI.color;
                GUI.color = statusColor;
                GUILayout.Label(statusMessage, sectionStyle, GUILayout.Height(30f));
                GUI.color = previousColor;
            }

            if (isLoading)
            {
                GUILayout.Label("Loading save and synchronizing players...", sectionStyle, GUILayout.Height(28f));
            }

            // While a confirmation is pending, the window shows only the prompt. The early return
            // still closes the open vertical group and keeps the title strip draggable, because
            // unbalanced Begin and End layout calls would break IMGUI layout.
            if (hasConfirmationPending)
            {
                DrawConfirmationPrompt();
                GUILayout.EndVertical();
                GUI.DragWindow(new Rect(0f, 0f, windowRect.width, 24f));
                return;
            }

            GUILayout.BeginVertical(sectionStyle);
            GUILayout.Label("Create Save", subtitleStyle);
            GUILayout.Space(4f);

            if (inAirportScene)
            {
                GUILayout.Label("You cannot save in the Airport.", errorLabelStyle);
                GUILayout.Space(4f);
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label("Name", normalLabelStyle, GUILayout.Width(55f));
            newSaveName = GUILayout.TextField(
                newSaveName,
                textFieldStyle,
                GUILayout.ExpandWidth(true)
            );
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);

            GUILayout.BeginHorizontal();
            // GUI.enabled is set before each button and reset afterwards. Quick Save is blocked
            // during a load and in the Airport.
            GUI.enabled = !isLoading && !inAirportScene;
            if (GUILayout.Button("Quick Save", softButtonStyle, GUILayout.Height(28f), GUILayout.Width(120f)))
            {
                TrySaveGame(UiBuildQuickSaveFileName(), false);
            }

            // Save also needs a name that is not blank.
            GUI.enabled = !isLoading && !inAirportScene && !string.IsNullOrWhiteSpace(newSaveName);
            if (GUILayout.Button("Save", softButtonStyle, GUILayout.Height(28f), GUILayout.Width(80f)))
            {
                // The name is trimmed, and the field is cleared before saving. The Save button
                // then disables itself on the next frame until a new name is typed.
                string requestedName = newSaveName.Trim();
                newSaveName = string.Empty;
                TrySaveGame(requestedName, false);
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();

            GUILayout.Space(8f);

            GUILayout.BeginVertical(sectionStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Saved Runs", subtitleStyle);
            GUILayout.FlexibleSpace();
            GUI.enabled = !isLoading;
            if (GUILayout.Button("Refresh", softButtonStyle, GUILayout.Width(90f), GUILayout.Height(24f)))
            {
                RefreshSaveFileList();
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            // The list has a fixed height of 390 px and scrolls when the cards overflow it.
            fileScroll = GUILayout.BeginScrollView(fileScroll, GUILayout.Height(390f));
            if (saveEntries.Count == 0)
            {
                GUILayout.Label("No save files found.", normalLabelStyle);
            }
            else
            {
                foreach (SaveListEntry entry in saveEntries)
                {
                    DrawSaveCard(entry);
                    GUILayout.Space(5f);
                }
            }

            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", softButtonStyle, GUILayout.Width(120f), GUILayout.Height(30f)))
            {
                // Close only hides the window. The save list, the scroll position and the typed
                // name all remain in memory.
                showUi = false;
            }
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            // Only the top 24 px strip across the full width acts as the drag handle.
            GUI.DragWindow(new Rect(0f, 0f, windowRect.width, 24f));
        }

        private void DrawSaveCard(SaveListEntry entry)
        {
            // Incompatible saves get the warning card style and a disabled Load button. Overwrite
            // and Delete stay available for them.
            GUIStyle cardCurrentStyle = entry.isCompatible ? cardStyle : cardWarningStyle;
            bool canSaveNow = CanSaveNow(false);

            GUILayout.BeginVertical(cardCurrentStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label(entry.fileName, titleStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(FormatBytes(entry.fileSize), normalLabelStyle, GUILayout.Width(78f));
            GUILayout.EndHorizontal();

            if (entry.metadata != null)
            {
                // The stored UTC save time is converted to local time. A default DateTime counts
                // as missing, and the file's own timestamp is shown instead.
                string saveDisplayTime = entry.metadata.savedAtUtc != default(DateTime)
                    ? entry.metadata.savedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    : entry.fileTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                // Zero and negative player counts are shown as 0.
                int playerCount = entry.metadata.playerCount > 0 ? entry.metadata.playerCount : 0;
                string levelDisplay = Safe(entry.metadata.levelName);
                if (entry.metadata.levelNumber.HasValue)
                {
                    // A level number appends text such as " (#3)" to the level name.
                    levelDisplay += string.Format(" (#{0})", entry.metadata.levelNumber.Value);
                }

                GUILayout.Label("Saved: " + saveDisplayTime, normalLabelStyle);
                GUILayout.Label("Level: " + levelDisplay + "   Segment: " + Safe(ToDisplaySegmentName(entry.metadata.currentSegmentName, entry.metadata.biomeId)) + VariantListSuffix(entry.metadata), normalLabelStyle);
                GUILayout.Label(string.Format(
                    "Seed: {0}   Ascent: {1}   Players: {2}",
                    entry.metadata.levelSeed,
                    entry.metadata.ascent,
                    playerCount),
                    normalLabelStyle);
                // Player names come from a cache keyed by the full path. They are shown only when
                // that list is present and not empty.
                if (saveEntryPlayerNames.TryGetValue(entry.fullPath, out List<string> playerNameList) && playerNameList.Count > 0)
                {
                    GUILayout.Label("Names: " + string.Join(", ", playerNameList), normalLabelStyle);
                }
                GUILayout.Label(FormatRunSummary(entry.metadata), normalLabelStyle);
            }
            else
            {
                GUILayout.Label(string.Format(
                    "File Time: {0:yyyy-MM-dd HH:mm:ss}",
                    entry.fileTime),
                    normalLabelStyle);
            }

            if (!entry.isCompatible)
            {
                GUILayout.Label("Incompatible: " + entry.incompatibilityReason, errorLabelStyle);
            }

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            GUI.enabled = !isLoading && entry.isCompatible;
            bool clickedLoad = GUILayout.Button("Load", softButtonStyle, GUILayout.Height(24f), GUILayout.Width(90f));
            if (clickedLoad)
            {
                // Load from a card is a regular load with pickVariant left false, so the picker
                // opens only when the replacement-level option is on.
                StartLoadFromUi(entry.fullPath);
            }

            GUI.enabled = !isLoading && canSaveNow;
            bool clickedOverwrite = GUILayout.Button("Overwrite", softButtonStyle, GUILayout.Height(24f), GUILayout.Width(100f));
            if (clickedOverwrite)
            {
                // An overwrite keeps the save's stored name. When that name is missing or blank,
                // the file name without its extension is used instead.
                string saveNameHint = entry.metadata != null && !string.IsNullOrWhiteSpace(entry.metadata.saveName)
                    ? entry.metadata.saveName
                    : Path.GetFileNameWithoutExtension(entry.fileName);
                // The closure captures these strings, so the confirmed action targets the file on
                // the card that was clicked.
                string targetPath = entry.fullPath;
                string targetFileName = entry.fileName;

                RequestConfirmation(
                    "Overwrite Save?",
                    "Overwrite '" + targetFileName + "' with your current run state?",
                    () => TryOverwriteSave(targetPath, saveNameHint));
            }

            GUI.enabled = !isLoading;
            bool clickedDelete = GUILayout.Button("Delete", dangerButtonStyle, GUILayout.Height(24f), GUILayout.Width(90f));
            if (clickedDelete)
            {
                string targetPath = entry.fullPath;
                string targetFileName = entry.fileName;

                RequestConfirmation(
                    "Delete Save?",
                    "Delete '" + targetFileName + "' permanently? This cannot be undone.",
                    () => TryDeleteSave(targetPath));
            }

            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        private void StartLoadFromUi(string fullPath, bool pickVariant = false)
        {
            // The checks run in order: the variant ban in the Final Ascent view, TfaLoadAllowed,
            // the Timeout pause, and a blank path. Only then does the picker run.
            if (pickVariant && tfaView)
            {
                SetStatus("Biome variants can't be changed for Final Ascent saves.", Color.yellow, 5f);
                return;
            }

            if (tfaView && !TfaLoadAllowed(fullPath))
            {
                return;
            }

            if (IsGamePaused)
            {
                SetStatus("Can't load a save during a Timeout. End the Timeout first.", Color.yellow, 6f);
                ShowToast("Can't load a save during a Timeout. End the Timeout first.", Color.yellow, 6f);
                return;
            }

            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return;
            }

            // Variant picker: when no alternative level is available, a variant pick stops here
            // while a regular load goes on with the save's own level.
            if ((pickVariant || UiGetAskReplacementLevel()) && pauseMenuPage != null)
            {
                try
                {
                    // If the envelope cannot be read or there are fewer than two choices, control
                    // falls through to the checks below.
                    if (TryReadSaveEnvelope(fullPath, out SaveEnvelope pickEnvelope, out _)
                        && TryGetReplacementChoices(pickEnvelope.metadata, out var choices, out string summary, pickVariant))
                    {
                        // This callback runs later, when the user chooses. A null or empty scene
                        // means the user cancelled.
                        pauseMenuPage.ShowReplacementPicker(summary, choices, chosenScene =>
                        {
                            if (string.IsNullOrEmpty(chosenScene))
                            {
                                SetStatus("Load cancelled.", Color.yellow, 4f);
                                return;
                            }

                            // Picking the save's own level loads it without a replacement.
                            if (pickVariant && string.Equals(chosenScene, ResolveTargetScene(pickEnvelope.metadata), StringComparison.OrdinalIgnoreCase))
                            {
                                BeginLoadFromUi(fullPath, null);
                                return;
                            }

                            BeginLoadFromUi(fullPath, chosenScene);
                        });
                        // The method returns without loading. The load now waits on the picker
                        // callback.
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged. A regular load then goes on with the save's own
                    // level, while a variant pick stops just below.
                    LogWarningIfEnabled("[Picker] Could not prepare the replacement level list: " + ex.Message);
                }

                if (pickVariant)
                {
                    SetStatus("No other level with the same biomes to choose from for this save.", Color.yellow, 5f);
                    ShowToast("No other level with the same biomes to choose from for this save.", Color.yellow, 5f);
                    return;
                }
            }

            if (pickVariant)
            {
                // A variant pick without a picker page ends here without a message.
                return;
            }

            BeginLoadFromUi(fullPath, null);
        }

        private void BeginLoadFromUi(string fullPath, string pickedReplacementScene)
        {
            // The check runs again because this method is also reached later from the picker
            // callback, after StartLoadFromUi's checks have run.
            if (tfaView && !TfaLoadAllowed(fullPath)) return;

            // Pending apocalypse consent only applies to the save it was chosen for.
            // The Final Ascent view hands it to ApplyForTfaLoad; otherwise ApplyForLoad consumes it.
            bool? tfaWithApo = null;
            // Consent is matched to the path case-insensitively and cleared so that it is used
            // once. Consent chosen for a different save stays pending.
            if (!string.IsNullOrEmpty(pendingApocalypsePath)
                && string.Equals(pendingApocalypsePath, fullPath, StringComparison.OrdinalIgnoreCase))
            {
                bool with = pendingApocalypseWith;
                pendingApocalypsePath = null;
                if (tfaView) tfaWithApo = with;
                else TfaApocalypse.ApplyForLoad(fullPath, with);
            }
            // The Final Ascent view always applies, with null when no consent is pending.
            if (tfaView) TfaApocalypse.ApplyForTfaLoad(fullPath, tfaWithApo);

            // This is null when no replacement level was picked.
            _pendingReplacementScene = pickedReplacementScene;
            lastLoadedSaveFullPath = fullPath;
            // The UI is torn down in order: hide the window, drop any pending confirmation, let
            // the pause page prepare, close the menus, and only then start the load coroutine.
            showUi = false;
            ClearPendingConfirmation();
            pauseMenuPage?.PrepareForLoad();
            ClosePauseMenuForLoad();
            StartCoroutine(LoadSaveRoutine(fullPath));
        }

        /// <summary>
        /// Biome-variant picker: the replacement/alternative level options for a save, with a
        /// plain-language summary for the picker header. Options are ordered default first, then
        /// loaded levels, then levels with matching variants, then by score and level number.
        /// </summary>
        private bool TryGetReplacementChoices(SaveMetadata metadata, out List<ReplacementLevelOption> options, out string summary, bool forVariantChoice = false)
        {
            // Both outputs are set first, so a false return yields an empty list and an empty
            // summary.
            options = new List<ReplacementLevelOption>();
            summary = string.Empty;

            string resolvedTarget = ResolveTargetScene(metadata);
            // The flag is read straight after ResolveTargetScene so that it describes this save's
            // resolution.
            bool resolvedLiteral = _lastResolvedSceneWasLiteral;
            bool needsGroup = SaveNeedsNonAirportScene(metadata);

            // Offer choices only for saves resolved by biome group, unresolved saves that need
            // a non-airport level, or a variant choice on such a save.
            if (!((!string.IsNullOrWhiteSpace(resolvedTarget) && !resolvedLiteral) || (string.IsNullOrWhiteSpace(resolvedTarget) && needsGroup))
                && !(forVariantChoice && needsGroup))
            {
                return false;
            }

            MapBaker baker = SingletonAsset<MapBaker>.Instance;
            string currentScene = SceneManager.GetActiveScene().name;
            bool inAirport = IsInAirportScene();

            string defaultScene = resolvedTarget;
            if (string.IsNullOrWhiteSpace(defaultScene))
            {
                // Unresolved save: pick a fallback, with the current level as the next-best default.
                defaultScene = FindFallbackSceneForUnresolvedSave(metadata, out string resolutionNote, out bool treatAsNonAirport);
                // In the Airport the current scene never becomes the default. Elsewhere it is used
                // when no fallback was found or the fallback is flagged for non-airport treatment.
                if (!inAirport && (string.IsNullOrWhiteSpace(defaultScene) || treatAsNonAirport))
                {
                    defaultScene = currentScene;
                }
            }

            // The saved group types, strict mode and tolerance decide through GroupQualifies which
            // levels qualify and what score each gets.
            string[] savedTypes = GetSavedGroupTypes(metadata, out bool strictMode, out int tolerance);
            Dictionary<string, string> savedVariants = GetSavedVariantTexts(metadata);

            // Every baked level index is scanned. A null ScenePaths gives zero iterations.
            int sceneCount = baker.ScenePaths != null ? baker.ScenePaths.Length : 0;
            for (int i = 0; i < sceneCount; i++)
            {
                string scene = baker.GetLevel(i);
                if (string.IsNullOrWhiteSpace(scene)) continue;

                LevelGroup g = GetLevelGroup(scene, baker);
                // Levels that have no group, or whose group fails to qualify, are skipped.
                if (g == null || !GroupQualifies(g, savedTypes, strictMode, tolerance, out int score)) continue;

                string biomes = DescribeLevelBiomesWithVariants(baker, i, g.types, out var levelVariants);
                // This is true only when the save recorded at least one variant and the level
                // carries every one of them with the same text, ignoring case. A save with no
                // recorded variants always gives false.
                bool variantsMatch = savedVariants.Count > 0 && savedVariants.All(saved =>
                    levelVariants.TryGetValue(saved.Key, out string onLevel) && string.Equals(onLevel, saved.Value, StringComparison.OrdinalIgnoreCase));
                options.Add(new ReplacementLevelOption
                {
                    scene = scene,
                    biomes = biomes,
                    variantsMatch = variantsMatch,
                    loaded = Application.CanStreamedLevelBeLoaded(scene),
                    isCurrent = string.Equals(scene, currentScene, StringComparison.OrdinalIgnoreCase),
                    isDefault = string.Equals(scene, defaultScene, StringComparison.OrdinalIgnoreCase),
                    score = score
                });
            }

            // The default fallback (possibly a level not in the candidate list) leads the list.
            if (!string.IsNullOrWhiteSpace(defaultScene) && !options.Any(o => o.isDefault))
            {
                options.Add(new ReplacementLevelOption
                {
                    scene = defaultScene,
                    biomes = "?",
                    loaded = Application.CanStreamedLevelBeLoaded(defaultScene),
                    isCurrent = string.Equals(defaultScene, currentScene, StringComparison.OrdinalIgnoreCase),
                    isDefault = true,
                    score = 0
                });
            }

            // The default comes first, then levels that can be loaded, then levels with matching
            // variants, then higher scores. Level number breaks ties, and scene names without a
            // parsable number go last through 9999.
            options = options.OrderByDescending(o => o.isDefault).ThenByDescending(o => o.loaded).ThenByDescending(o => o.variantsMatch).ThenByDescending(o => o.score).ThenBy(o => ParseLevelNumber(o.scene) ?? 9999).ToList();

            string savedBiomes = ToDisplaySegmentName(metadata.currentSegmentName, metadata.biomeId);
            string variantText = savedVariants.Count > 0
                ? " The save's variants: " + string.Join(", ", savedVariants.Select(v => v.Key + "/" + v.Value)) + "."
                : string.Empty;
            if (forVariantChoice)
            {
                // A variant choice gets a short header. A missing level gets a fuller explanation
                // that includes the saved biome types, with "?" for null types.
                summary = "Select new Variant to load into.\nCurrent save's variants: " + DescribeSavedBiomesWithVariants(savedTypes, savedVariants) + ".\nPositions may not match on a different variant.";
            }
            else
            {
                summary = "This save was made in " + (string.IsNullOrEmpty(savedBiomes) ? "an old level" : savedBiomes)
                    + " (biomes " + string.Join("/", savedTypes.Select(t => t ?? "?")) + "), and its original level no longer exists. "
                    + "Pick a level with the same biomes." + variantText + " [loaded] levels start fastest; the others load their asset bundle first.";
            }
            // At least two options are needed. A single option leaves nothing to pick, so the
            // caller goes on without the picker.
            return options.Count > 1;
        }

        /// <summary>Closes the game/pause menu before loading a save.</summary>
        private void ClosePauseMenuForLoad()
        {
            try
            {
                // The UI selection is cleared before the menu objects are deactivated.
                if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }

                // Close the current pause menu if one is open.
                PauseMainMenu menu = FindFirstObjectByType<PauseMainMenu>();
                if (menu != null)
                {
                    CloseMenuWindow(menu);
                    menu.gameObject.SetActive(false);
                }

                if (pauseMenuPage != null)
                {
                    pauseMenuPage.gameObject.SetActive(false);
                }

                if (pauseMenuPageHandler != null)
                {
                    pauseMenuPageHandler.gameObject.SetActive(false);
                }

                // Hide and lock the cursor for gameplay as the scene loads.
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
            }
            catch (Exception ex)
            {
                // Failures are only logged when logging is on. The caller goes on to start the
                // load anyway.
                if (enableLogs) Logger.LogWarning("Failed to close pause menu before load: " + ex.Message);
            }
        }

        private void RequestConfirmation(string title, string message, Action confirmedAction)
        {
            // A null action is ignored. Any other request replaces the pending confirmation, and a
            // blank title or message gets a generic default.
            if (confirmedAction == null)
            {
                return;
            }

            hasConfirmationPending = true;
            confirmationTitle = string.IsNullOrWhiteSpace(title) ? "Are you sure?" : title;
            confirmationMessage = string.IsNullOrWhiteSpace(message) ? "Please confirm this action." : message;
            confirmationAction = confirmedAction;
        }

        private void ClearPendingConfirmation()
        {
            hasConfirmationPending = false;
            confirmationTitle = string.Empty;
            confirmationMessage = string.Empty;
            confirmationAction = null;
        }

        private void ExecutePendingConfirmation()
        {
            Action action = confirmationAction;
            // The confirmation is cleared before the action runs. An action that requests a new
            // confirmation is then not wiped, and an action that throws does not leave the prompt
            // stuck.
            ClearPendingConfirmation();
            if (action == null) return;

            try { action(); }
            catch (Exception ex)
            {
                if (enableLogs) Logger.LogError(string.Format("Confirmation action failed: {0}", ex));
                SetStatus("Action failed. Check BepInEx log.", Color.red, 4f);
            }
        }

        private void DrawConfirmationPrompt()
        {
            GUILayout.Space(8f);
            GUILayout.BeginVertical(sectionStyle);
            GUILayout.Label(confirmationTitle, subtitleStyle);
            GUILayout.Space(4f);
            GUILayout.Label(confirmationMessage, normalLabelStyle);
            GUILayout.Space(10f);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();

            // Both buttons are disabled during a load, and the confirmation stays pending until
            // the load ends.
            GUI.enabled = !isLoading;
            if (GUILayout.Button("Cancel", softButtonStyle, GUILayout.Height(30f), GUILayout.Width(120f)))
            {
                ClearPendingConfirmation();
            }

            GUI.enabled = !isLoading;
            if (GUILayout.Button("Confirm", dangerButtonStyle, GUILayout.Height(30f), GUILayout.Width(120f)))
            {
                ExecutePendingConfirmation();
            }

            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        internal static void TryAttachPauseMenuButton(PauseMenuMainPage pauseMenuPage)
        {
            // This forwards to the running plugin instance and does nothing when Instance is null.
            Instance?.AttachPauseMenuButton(pauseMenuPage);
        }
    }
}
