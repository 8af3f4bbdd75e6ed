/*
 * Builds save snapshots of a running expedition and serves as the entry point for the save menu.
 * UI calls pass through to save, load, overwrite and delete routines. The quit-decision fields
 * quitPendingSaveDecision and quitPendingPage hold a vanilla quit until a save succeeds or the
 * player picks another option. The expedition list can point at a TFA subfolder: saveDirectory is
 * swapped and the normal folder is kept in tfaNormalSaveDirectory until the switch back.
 * CaptureSnapshot first fills metadata (scene, seed, segment, day/night, run timer, fog), then
 * runs one world scan that feeds players, luggage, items, world objects and temples into the same
 * envelope.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using HarmonyLib;
using BepInEx;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Networking;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>Switches the expedition list between the normal saves folder and the TFA-only subfolder.</summary>
        internal bool UiSetTfaView(bool on, bool quiet = false)
        {
            // Asking for the view that is already shown returns true at once, without clearing
            // notes or refreshing the list.
            if (on == tfaView)
            {
                return true;
            }

            // Refuses while a save, load or Timeout is in progress and returns false, so automatic
            // callers such as UiTfaAlignWithRun simply try again on a later call.
            if (isLoading || isSaving || IsGamePaused)
            {
                // quiet is set by automatic switches so they don't put messages on screen; manual
                // switches report why they failed.
                if (!quiet)
                {
                    SetStatus("Can't switch expedition lists while saving, loading or in a Timeout.", Color.yellow, 4f);
                }

                return false;
            }

            // Only switching on needs TFA. Switching off is always allowed, so the view can return
            // to normal after TFA is removed.
            if (on && !TfaBridge.IsInstalled)
            {
                if (!quiet)
                {
                    SetStatus("True Final Ascent is not installed.", Color.yellow, 4f);
                }

                return false;
            }

            if (on)
            {
                // The normal folder is remembered before saveDirectory is replaced, so switching
                // off can restore it; for example "Saves" becomes "Saves/TFA".
                tfaNormalSaveDirectory = saveDirectory;
                tfaView = true;
                saveDirectory = Path.Combine(tfaNormalSaveDirectory, "TFA");

                if (!EnsureSaveDirectoryReady(!quiet))
                {
                    // Folder unusable - don't leave the view pointing at a bad directory.
                    tfaView = false;
                    saveDirectory = tfaNormalSaveDirectory;
                    tfaNormalSaveDirectory = null;
                    return false;
                }
            }
            else
            {
                tfaView = false;
                // If no normal folder was remembered, preferredSaveDirectory is used instead. The
                // readiness result is ignored here, so switching back to normal always succeeds.
                saveDirectory = string.IsNullOrWhiteSpace(tfaNormalSaveDirectory) ? preferredSaveDirectory : tfaNormalSaveDirectory;
                tfaNormalSaveDirectory = null;
                EnsureSaveDirectoryReady(false);
            }

            // Notes read from the previous folder are dropped under expeditionNotesLock so they
            // are not shown against the new folder's saves.
            lock (expeditionNotesLock)
            {
                expeditionNotes = null;
            }

            LogInfoIfEnabled("[TFA] Expedition list switched to " + (tfaView ? "TFA" : "normal") + ": " + saveDirectory);
            // Rebuilds the entry list from the new saveDirectory so the UI shows the other
            // folder's saves.
            RefreshSaveFileList();
            return true;
        }

        /// <summary>
        /// Keeps the expedition list in step with the run: switches to the TFA view when a TFA run
        /// is active and back without one.
        /// </summary>
        internal void UiTfaAlignWithRun()
        {
            // Any exception is only logged as a warning; the list then stays on whatever view it
            // had.
            try
            {
                // Without TFA the TFA view has no use, so a leftover TFA view is switched off
                // quietly.
                if (!TfaBridge.IsInstalled)
                {
                    if (tfaView)
                    {
                        UiSetTfaView(false, quiet: true);
                    }

                    return;
                }

                // In the airport or before a base camp exists, the current view is kept instead of
                // being forced either way.
                if (!UiIsRunActive())
                {
                    return;
                }

                // Example: a TFA run is active while tfaView is false, so shouldBeTfa is true and
                // the list switches to the TFA folder.
                bool shouldBeTfa = TfaBridge.IsRunActive;
                if (shouldBeTfa != tfaView)
                {
                    UiSetTfaView(shouldBeTfa, quiet: true);
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[TFA] Could not match the expedition list to the run: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true whenever TFA is absent. Otherwise a file matches only if its containing
        /// folder equals saveDirectory, ignoring case and trailing slashes; "Saves/TFA/a.json"
        /// matches "Saves/TFA/" but not "Saves".
        /// </summary>
        private bool TfaPathMatchesView(string fullPath)
        {
            if (!TfaBridge.IsInstalled)
            {
                return true;
            }

            string folder = Path.GetDirectoryName(fullPath) ?? string.Empty;
            return string.Equals(
                folder.TrimEnd('\\', '/'),
                (saveDirectory ?? string.Empty).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Asks TFA whether the file may be loaded. On a refusal with TFA installed, it runs one
        /// auto-start preparation and then checks once more. Returns true only if the first or the
        /// retried check passes.
        /// </summary>
        private bool TfaLoadAllowed(string fullPath)
        {
            if (!TfaBridge.CheckLoad(fullPath, out string reason))
            {
                // TFA blocked the load. If TFA is installed, let it prepare the expedition first and retry.
                if (TfaBridge.IsInstalled)
                {
                    if (TfaAutoStart.TryPrepare(fullPath, UiGetTfaSaveFolder(), out string autoStartMessage))
                    {
                        // The retry overwrites reason, so if it still refuses, the message shown
                        // below is the retry's reason and not the first one.
                        if (TfaBridge.CheckLoad(fullPath, out reason))
                        {
                            if (!string.IsNullOrEmpty(autoStartMessage))
                            {
                                UiTfaNotice(autoStartMessage);
                            }

                            return true;
                        }
                    }
                    else if (!string.IsNullOrEmpty(autoStartMessage))
                    {
                        // When preparation fails with a message, that message replaces the
                        // original refusal reason in the status and toast.
                        reason = autoStartMessage;
                    }
                }

                // A refusal is shown twice, in the status line and as a toast, both yellow for 8
                // seconds.
                SetStatus(reason, Color.yellow, 8f);
                ShowToast(reason, Color.yellow, 8f);
                return false;
            }

            // On an allowed load, a non-empty reason is only informational and goes to the log
            // instead of the screen.
            if (!string.IsNullOrEmpty(reason))
            {
                LogInfoIfEnabled("[TFA] " + reason);
            }

            return true;
        }

        /// <summary>Visible message for a TFA auto-start step.</summary>
        internal void UiTfaNotice(string text)
        {
            // Uses the same yellow, 8-second status and toast pairing as a load refusal, so
            // auto-start steps look alike.
            SetStatus(text, Color.yellow, 8f);
            ShowToast(text, Color.yellow, 8f);
        }

        internal List<SaveListEntry> UiGetSaveEntries()
        {
            // Returns a copy, so the caller can't change saveEntries and a later refresh doesn't
            // change a list the UI already holds.
            return new List<SaveListEntry>(saveEntries);
        }

        internal async void UiQuickSave()
        {
            // async void: the save runs without the caller waiting. A pending quit goes ahead only
            // if this save succeeds.
            bool saveSucceeded = await TrySaveGame(UiBuildQuickSaveFileName(), false);
            MaybeCompletePendingQuitAfterSave(saveSucceeded);
        }

        internal async void UiNamedSave(string saveName)
        {
            // A blank or whitespace name is rejected before any save is tried; other names are
            // trimmed.
            if (string.IsNullOrWhiteSpace(saveName))
            {
                SetStatus("Enter a save name first.", Color.yellow, 3f);
                return;
            }

            bool saveSucceeded = await TrySaveGame(saveName.Trim(), false);
            MaybeCompletePendingQuitAfterSave(saveSucceeded);
        }

        internal void UiLoadSave(string fullPath)
        {
            // The second argument is false here and true in the variant-picker call below; it is
            // the only difference between the two loads.
            StartLoadFromUi(fullPath, false);
        }

        internal void UiLoadSaveWithVariantPicker(string fullPath)
        {
            StartLoadFromUi(fullPath, true);
        }

        internal async void UiOverwriteSave(string fullPath, string saveNameHint)
        {
            // A successful overwrite counts like a new save and can complete a pending quit.
            bool saveSucceeded = await TryOverwriteSave(fullPath, saveNameHint);
            MaybeCompletePendingQuitAfterSave(saveSucceeded);
        }

        internal void UiDeleteSave(string fullPath)
        {
            TryDeleteSave(fullPath);
        }

        internal void UiDeleteExpedition(string prefix)
        {
            TryDeleteExpedition(prefix);
        }

        internal bool UiCanSaveNow(bool showReason = false)
        {
            return CanSaveNow(showReason);
        }

        internal bool UiIsInAirport()
        {
            return IsInAirportScene();
        }

        internal bool UiIsRunActive()
        {
            // All four conditions must hold. The airport, a missing local character, or a map
            // without a base-camp spawn point all count as no active run.
            return !IsInAirportScene()
                && Character.localCharacter != null
                && MapHandler.Exists
                && MapHandler.CurrentBaseCampSpawnPoint != null;
        }

        internal bool UiIsLoading()
        {
            return isLoading;
        }

        internal string UiCurrentStatus()
        {
            if (string.IsNullOrWhiteSpace(statusMessage))
            {
                return string.Empty;
            }

            // The message expires at statusMessageUntil. Unscaled time keeps running while
            // timeScale is 0, so a paused game still clears old messages.
            if (statusMessageUntil <= Time.unscaledTime)
            {
                return string.Empty;
            }

            return statusMessage;
        }

        internal string UiUpdateNotice()
        {
            return updateNotice ?? string.Empty;
        }

        private static Version ParseVersionTag(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
            {
                return null;
            }

            Match match = Regex.Match(tag, @"\d+(\.\d+){1,3}");
            return match.Success && Version.TryParse(match.Value, out Version version) ? version : null;
        }


        /// <summary>
        /// A coroutine that calls onDone exactly once: with the response body on success, or with
        /// null on any network, timeout or HTTP failure.
        /// </summary>
        private IEnumerator FetchTextRoutine(string url, Action<string> onDone)
        {
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                // Timeout is in seconds, so a stalled request ends after 10 seconds and reports
                // null.
                request.timeout = 10;
                request.SetRequestHeader("Accept", "application/vnd.github+json");
                request.SetRequestHeader("User-Agent", "ExpeditionSaveManager-UpdateCheck");
                // Yields until the request finishes. The using block disposes the request only
                // after onDone has run.
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    onDone(request.downloadHandler.text);
                }
                else
                {
                    onDone(null);
                }
            }
        }


        internal bool UiHasPendingQuitSaveDecision()
        {
            return quitPendingSaveDecision;
        }

        internal async void UiQuickSaveAndQuit()
        {
            // CanSaveNow short-circuits, so a blocked save is never attempted. On any failure the
            // quit decision stays pending, letting the player choose again.
            bool saveSucceeded = CanSaveNow(true)
                && await TrySaveGame(UiBuildQuickSaveFileName(), false);
            if (saveSucceeded)
            {
                CompletePendingQuit();
            }
        }

        internal async void UiNamedSaveAndQuit(string saveName)
        {
            // Save permission is checked before the name, so a blocked save reports that reason
            // first.
            if (!CanSaveNow(true))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(saveName))
            {
                SetStatus("Enter a save name before Save & Quit.", Color.yellow, 3f);
                return;
            }

            if (await TrySaveGame(saveName.Trim(), false))
            {
                CompletePendingQuit();
            }
        }

        internal void UiQuitWithoutSaving()
        {
            CompletePendingQuit();
        }

        internal void UiCancelPendingQuit()
        {
            // Both fields are cleared so a later ordinary save doesn't trigger the quit through
            // MaybeCompletePendingQuitAfterSave.
            quitPendingSaveDecision = false;
            quitPendingPage = null;
        }

        private void MaybeCompletePendingQuitAfterSave(bool saveSucceeded)
        {
            // Quits only when both hold. A normal save with no pending quit decision, or a failed
            // save, leaves the game running.
            if (saveSucceeded && quitPendingSaveDecision)
            {
                CompletePendingQuit();
            }
        }

        private void CompletePendingQuit()
        {
            // The page is read into a local before the fields are cleared, so the pending state is
            // already reset when the vanilla quit resumes.
            PauseMenuMainPage page = quitPendingPage;
            quitPendingSaveDecision = false;
            quitPendingPage = null;
            ContinueWithVanillaQuit(page);
        }

        internal string UiBuildDefaultSaveFileName()
        {
            return BuildDefaultSaveFileNameCore(quick: false);
        }

        internal string UiBuildQuickSaveFileName()
        {
            return BuildDefaultSaveFileNameCore(quick: true);
        }

        /// <summary>
        /// Builds "&lt;yyMMdd&gt;-&lt;hhmmtt&gt;-[QS-]&lt;segment&gt;-&lt;hhmmss run time&gt;" plus
        /// the apocalypse suffix during such a run. Example: quick save at 3:05 pm after 1h30m05s
        /// gives "&lt;date&gt;-0305pm-QS-&lt;segment&gt;-013005".
        /// </summary>
        private string BuildDefaultSaveFileNameCore(bool quick)
        {
            // Beach is the fallback segment when no MapHandler exists.
            string segment = Segment.Beach.ToString();
            string biomeId = string.Empty;

            if (MapHandler.Exists)
            {
                MapHandler mapHandler = FindFirstObjectByType<MapHandler>();
                if (mapHandler != null)
                {
                    segment = ResolveSegmentNameForSave(mapHandler.GetCurrentSegment().ToString());
                }
            }

            float? runTimeSeconds = null;
            try
            {
                NextLevelService nextLevelService = GameHandler.GetService<NextLevelService>();
                if (nextLevelService != null && nextLevelService.HasReceivedLevelIndex)
                {
                    int currentLevelIndex = nextLevelService.NextLevelIndexOrFallback;
                    // The debug offset is added only to look up the biome id; the segment name
                    // comes from the map handler.
                    biomeId = ResolveSaveBiomeId(currentLevelIndex + NextLevelService.debugLevelIndexOffset);
                }
            }
            catch
            {
                // Keep default building resilient.
            }

            // Collects every run value, but only runTimeSeconds is used for the name; a missing
            // run timer gives "000000".
            CaptureRunMetadata(
                out int? runDay,
                out runTimeSeconds,
                out bool? runTimerActive,
                out float? timeOfDay,
                out string inGameTime,
                out float? fogProgressPercent,
                out int? fogCurrentID,
                out float? fogCurrentSize,
                out bool? fogHasArrived,
                out bool? fogIsMoving,
                out float? fogCurrentWaitTime,
                out float? gloomFogHeight);
            string displaySegment = SanitizeDefaultFileNamePart(ToDisplaySegmentName(segment, biomeId));
            DateTime now = DateTime.Now;
            string date = now.ToString("yyMMdd", CultureInfo.InvariantCulture);
            // 12-hour clock with lowercased AM/PM, so 15:05 becomes "0305pm"; the invariant
            // culture keeps the AM/PM letters the same on every system.
            string time = now.ToString("hhmmtt", CultureInfo.InvariantCulture).ToLowerInvariant();
            string duration = FormatDurationForFileName(runTimeSeconds);
            if (quick)
            {
                return date + "-" + time + "-QS-" + displaySegment + "-" + duration + (TfaApocalypse.IsRun ? ApocNameSuffix : string.Empty);
            }

            return date + "-" + time + "-" + displaySegment + "-" + duration + (TfaApocalypse.IsRun ? ApocNameSuffix : string.Empty);
        }

        internal string UiBuildDefaultSaveFileNameWithExpedition()
        {
            // The expedition prefix and the default name are joined by a double dash.
            return GetOrCreateCurrentExpeditionPrefix() + "--" + UiBuildDefaultSaveFileName();
        }

        private static string SanitizeDefaultFileNamePart(string value)
        {
            // Empty text and a lone "-" both become "Unknown", so the name never has an empty
            // field between dashes.
            if (string.IsNullOrWhiteSpace(value) || value == "-")
            {
                return "Unknown";
            }

            // Spaces are removed and slashes become dashes before general sanitizing, so "A / B"
            // becomes "A-B".
            return SanitizeFileName(
                value
                    .Replace(" ", string.Empty)
                    .Replace("/", "-"));
        }

        private static string FormatDurationForFileName(float? runTimeSeconds)
        {
            // Null, NaN and infinite run times count as 0, and negative values are raised to 0
            // below.
            float safeRunTime = runTimeSeconds.HasValue && !float.IsNaN(runTimeSeconds.Value) && !float.IsInfinity(runTimeSeconds.Value)
                ? runTimeSeconds.Value
                : 0f;
            TimeSpan span = TimeSpan.FromSeconds(Math.Max(0d, safeRunTime));

            // Total hours don't wrap at 24: 90061 seconds is 25h 1m 1s and gives "250101". Past 99
            // hours the field grows to three digits.
            int totalHours = (int)span.TotalHours;
            int minutes = span.Minutes;
            int seconds = span.Seconds;

            return string.Format(CultureInfo.InvariantCulture, "{0:D2}{1:D2}{2:D2}", totalHours, minutes, seconds);
        }
        private static Character GetZombieSpawnedFromCharacter(MushroomZombie zombie)
        {
            // Reads the zombie's origin character through a reflected field. Returns null when the
            // zombie is null, the field wasn't found, or the value isn't a Character.
            return zombie != null ? MushroomZombieSpawnedFromCharacterField?.GetValue(zombie) as Character : null;
        }

        /// <summary>
        /// One pass over every active MonoBehaviour sorts components into typed lists. The checks
        /// are separate ifs, not else-ifs, so a component matching several types is added to each
        /// matching list.
        /// </summary>
        private WorldScanResult ScanWorldForSave()
        {
            WorldScanResult result = new WorldScanResult();
            MonoBehaviour[] allBehaviours = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);

            foreach (MonoBehaviour behaviour in allBehaviours)
            {
                if (behaviour == null)
                {
                    continue;
                }

                if (behaviour is Player playerComponent)
                {
                    result.players.Add(playerComponent);
                }

                if (behaviour is MirageLuggage mirageLuggage)
                {
                    result.mirageLuggages.Add(mirageLuggage);
                }

                if (behaviour is Item itemComponent)
                {
                    result.items.Add(itemComponent);
                }

                if (behaviour is Campfire campfireComponent)
                {
                    result.campfires.Add(campfireComponent);
                }

                if (behaviour is WobbleSpinBounce wobbleSpinBounce)
                {
                    result.wobbleSpinBounces.Add(wobbleSpinBounce);
                }

                if (behaviour is ShittyPiton pitonComponent)
                {
                    result.pitons.Add(pitonComponent);
                }

                if (behaviour is ClimbingSpikeComponent pitonLegacyComponent)
                {
                    result.pitonLegacies.Add(pitonLegacyComponent);
                }

                if (behaviour is RopeAnchor ropeAnchor)
                {
                    result.ropeAnchors.Add(ropeAnchor);
                }

                if (behaviour is Rope ropeComponent)
                {
                    result.ropes.Add(ropeComponent);
                }

                if (behaviour is RopeAnchorWithRope ropeAnchorWithRope)
                {
                    result.ropeAnchorWithRopes.Add(ropeAnchorWithRope);
                }

                if (behaviour is ScoutCannon scoutCannonComponent)
                {
                    result.scoutCannons.Add(scoutCannonComponent);
                }

                if (behaviour is MagicBeanVine magicBeanVine)
                {
                    result.magicBeanVines.Add(magicBeanVine);
                }

                if (behaviour is CloudFungus cloudFungus)
                {
                    result.cloudFunguses.Add(cloudFungus);
                }

                if (behaviour is CheckpointFlag checkpointFlag)
                {
                    result.checkpointFlags.Add(checkpointFlag);
                }

                if (behaviour is CheckpointConstructable checkpointConstructable)
                {
                    result.checkpointConstructables.Add(checkpointConstructable);
                }

                if (behaviour is ShelfShroom shroom)
                {
                    result.shelfShrooms.Add(shroom);
                }

                if (behaviour is RopeShooter ropeShooter)
                {
                    result.ropeShooters.Add(ropeShooter);
                }

                // Only zombies that are not NPC zombies and still reference the character they
                // came from are kept as player zombies.
                if (behaviour is MushroomZombie zombie && !zombie.isNPCZombie && GetZombieSpawnedFromCharacter(zombie) != null)
                {
                    result.playerZombies.Add(zombie);
                }
            }

            // Luggage and temples are found in their own searches that include inactive objects,
            // so closed or hidden ones are kept even though the pass above sees only active
            // objects.
            Luggage[] luggages = FindObjectsByType<Luggage>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Luggage luggage in luggages)
            {
                if (luggage != null)
                {
                    result.luggages.Add(luggage);
                }
            }

            TempleConfig[] temples = FindObjectsByType<TempleConfig>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (TempleConfig temple in temples)
            {
                if (temple != null) result.templeConfigs.Add(temple);
            }

            return result;
        }

        /// <summary>
        /// Metadata is filled first, then variants, then one world scan feeds every capture step.
        /// playerCount is set from the captured list, so it counts only players whose snapshot
        /// succeeded.
        /// </summary>
        private SaveEnvelope CaptureSnapshot(string saveName)
        {
            Scene scene = SceneManager.GetActiveScene();
            string rawSceneName = scene.name;
            LevelGeneration levelGeneration = FindFirstObjectByType<LevelGeneration>();
            // Without a LevelGeneration object the seed is saved as 0.
            int seed = levelGeneration != null ? levelGeneration.seed : 0;
            int currentSegmentRaw = 0;
            string currentSegmentName = Segment.Beach.ToString();
            if (MapHandler.Exists)
            {
                MapHandler mapHandler = FindFirstObjectByType<MapHandler>();
                if (mapHandler != null)
                {
                    Segment mapSegment = mapHandler.GetCurrentSegment();
                    currentSegmentRaw = (int)mapSegment;
                    currentSegmentName = ResolveSegmentNameForSave(mapSegment.ToString());
                }
            }

            int? nextLevelRaw = null;
            string biomeId = string.Empty;
            try
            {
                NextLevelService nextLevelService = GameHandler.GetService<NextLevelService>();
                if (nextLevelService != null && nextLevelService.HasReceivedLevelIndex)
                {
                    // The raw index is stored as dailyLevelIndex; the debug offset is applied only
                    // when resolving the biome id.
                    nextLevelRaw = nextLevelService.NextLevelIndexOrFallback;
                    biomeId = ResolveSaveBiomeId(nextLevelRaw.Value + NextLevelService.debugLevelIndexOffset);
                }
            }
            catch (Exception ex)
            {
                // A failure here leaves dailyLevelIndex null and biomeId empty, and the save
                // continues.
                if (enableLogs) Logger.LogWarning("Could not capture NextLevelService metadata: " + ex.Message);
            }

            string levelName = ResolveLevelName(rawSceneName, nextLevelRaw);
            int? levelNumber = ParseLevelNumber(levelName);
            LogMapBakerVariantDiagnostic(nextLevelRaw, levelNumber);
            CaptureRunMetadata(
                out int? runDay,
                out float? runTimeSeconds,
                out bool? runTimerActive,
                out float? timeOfDay,
                out string inGameTime,
                out float? fogProgressPercent,
                out int? fogCurrentID,
                out float? fogCurrentSize,
                out bool? fogHasArrived,
                out bool? fogIsMoving,
                out float? fogCurrentWaitTime,
                out float? gloomFogHeight);

            SaveEnvelope envelope = new SaveEnvelope
            {
                metadata = new SaveMetadata
                {
                    saveName = saveName,
                    savedAtUtc = DateTime.UtcNow,
                    sceneName = rawSceneName,
                    levelName = levelName,
                    levelNumber = levelNumber,
                    dailyLevelIndex = nextLevelRaw,
                    biomeId = biomeId,
                    levelSeed = seed,
                    currentSegment = currentSegmentRaw,
                    currentSegmentName = currentSegmentName,
                    ascent = Ascents.currentAscent,
                    runDay = runDay,
                    runTimeSeconds = runTimeSeconds,
                    runTimerActive = runTimerActive,
                    timeOfDay = timeOfDay,
                    inGameTime = inGameTime,
                    fogProgressPercent = fogProgressPercent,
                    fogCurrentID = fogCurrentID,
                    fogCurrentSize = fogCurrentSize,
                    fogHasArrived = fogHasArrived,
                    fogIsMoving = fogIsMoving,
                    fogCurrentWaitTime = fogCurrentWaitTime,
                    gloomFogHeight = gloomFogHeight,
                    expeditionName = GetOrCreateCurrentExpeditionPrefix(),
                    gameBuildVersion = UnityEngine.Application.version
                }
            };

            CaptureVariantsIntoMetadata(envelope, levelNumber);

            WorldScanResult world = ScanWorldForSave();
            CapturePlayers(envelope.players, world.players);
            // Set after CapturePlayers because that method may fall back to other sources or skip
            // players that fail.
            envelope.metadata.playerCount = envelope.players.Count;
            CaptureCampfires(envelope.campfires);
            CaptureLuggageStates(envelope.luggageStates, world.luggages);
            CaptureContainerStates(envelope.containerStates, world.luggages, world.mirageLuggages);
            CaptureGroundItems(envelope.groundItems, world.items);
            CaptureWorldObjects(envelope.worldObjects, world);
            CaptureTemples(envelope.temples, world);
            CaptureGloomFogState(envelope);
            CaptureLavaRising(envelope);
            envelope.spawnHistory = CaptureSpawnHistories();
            return envelope;
        }

        private List<SpawnHistorySnapshot> CaptureSpawnHistories()
        {
            // Each tracker with history becomes one group keyed by the spawner id as text, listing
            // each live item's id, position and rotation.
            List<SpawnHistorySnapshot> output = new List<SpawnHistorySnapshot>();
            try
            {
                Peak.SpawnedItemTracker[] trackers = FindObjectsByType<Peak.SpawnedItemTracker>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                foreach (Peak.SpawnedItemTracker tracker in trackers)
                {
                    // Trackers without spawn history are skipped, so the list only holds spawners
                    // that produced items.
                    if (tracker == null || !tracker.HasSpawnHistory)
                    {
                        continue;
                    }

                    SpawnHistorySnapshot group = new SpawnHistorySnapshot { spawnerId = tracker.SpawnerId.ToString() };
                    foreach (Item record in tracker.SpawnedItems)
                    {
                        if (record == null)
                        {
                            continue;
                        }

                        Transform transform = record.transform;
                        group.items.Add(new SpawnRecordSnapshot
                        {
                            itemId = record.itemID,
                            position = new Vector3Snapshot(transform.position),
                            rotationEuler = new Vector3Snapshot(transform.eulerAngles)
                        });
                    }

                    output.Add(group);
                }

                if (enableLogs) base.Logger.LogInfo(string.Format("Captured spawn history for {0} spawner(s).", output.Count));
            }
            catch (Exception ex)
            {
                // A failure partway returns the groups collected so far instead of an empty list.
                if (enableLogs) base.Logger.LogWarning("Could not capture spawn histories: " + ex.Message);
            }

            return output;
        }

        private static void CaptureRunMetadata(
            out int? runDay,
            out float? runTimeSeconds,
            out bool? runTimerActive,
            out float? timeOfDay,
            out string inGameTime,
            out float? fogProgressPercent,
            out int? fogCurrentID,
            out float? fogCurrentSize,
            out bool? fogHasArrived,
            out bool? fogIsMoving,
            out float? fogCurrentWaitTime,
            out float? gloomFogHeight)
        {
            // Every output starts as null or empty. Each source below sits in its own try, so one
            // failing source leaves only its own values unset.
            runDay = null;
            runTimeSeconds = null;
            runTimerActive = null;
            timeOfDay = null;
            inGameTime = string.Empty;
            fogProgressPercent = null;
            fogCurrentID = null;
            fogCurrentSize = null;
            fogHasArrived = null;
            fogIsMoving = null;
            fogCurrentWaitTime = null;
            gloomFogHeight = null;

            try
            {
                DayNightManager manager = DayNightManager.instance ?? FindFirstObjectByType<DayNightManager>();
                if (manager != null)
                {
                    // The day count is raised to 0 if negative.
                    runDay = Mathf.Max(0, manager.dayCount);
                    timeOfDay = manager.timeOfDay;

                    string inGame = GetDayNightTimeString(manager);
                    if (!string.IsNullOrWhiteSpace(inGame))
                    {
                        inGameTime = inGame;
                    }
                    else
                    {
                        // When the string helper gives nothing, the time text is built directly
                        // from timeOfDay.
                        inGameTime = manager.FloatToTimeString(manager.timeOfDay);
                    }
                }
            }
            catch (Exception ex)
            {
                // The method is static, so warnings go through the plugin Instance and are skipped
                // if there is none.
                SaveManagerPlugin plugin = Instance;
                if (plugin != null)
                {
                    plugin.Logger.LogWarning("Could not capture day/night metadata: " + ex.Message);
                }
            }

            try
            {
                RunManager runManager = RunManager.Instance ?? FindFirstObjectByType<RunManager>();
                if (runManager != null)
                {
                    runTimeSeconds = Mathf.Max(0f, runManager.timeSinceRunStarted);
                    runTimerActive = TryGetRunTimerActive(runManager);
                }
            }
            catch (Exception ex)
            {
                SaveManagerPlugin plugin = Instance;
                if (plugin != null)
                {
                    plugin.Logger.LogWarning("Could not capture run timer metadata: " + ex.Message);
                }
            }

            try
            {
                OrbFogHandler fogHandler = Zorro.Core.Singleton<OrbFogHandler>.Instance;
                // Fog values are recorded only when the ascent has fog enabled; otherwise all fog
                // fields stay null.
                if (fogHandler != null && Ascents.fogEnabled)
                {
                    fogCurrentID = fogHandler.currentID;
                    fogCurrentSize = fogHandler.currentSize;
                    fogHasArrived = fogHandler.hasArrived;
                    fogIsMoving = fogHandler.isMoving;
                    fogCurrentWaitTime = fogHandler.currentWaitTime;

                    // Arrived fog always counts as 100 percent.
                    if (fogHandler.hasArrived)
                    {
                        fogProgressPercent = 100f;
                    }
                    else
                    {
                        FogSphereOrigin[] origins = OrbFogHandlerOriginsField?.GetValue(fogHandler) as FogSphereOrigin[];
                        int currentIndex = fogHandler.currentID;
                        // Progress needs a valid origin at currentID from the reflected array;
                        // otherwise fogProgressPercent stays null.
                        if (origins != null && currentIndex >= 0 && currentIndex < origins.Length && origins[currentIndex] != null)
                        {
                            float currentOriginSize = origins[currentIndex].size;
                            // Progress is measured from the origin size down to 30. Example:
                            // origin size 330, current size 180 gives (330-180)/300 = 0.5, so 50
                            // percent; the result is clamped to 0–100.
                            float originSpan = currentOriginSize - 30f;
                            // A span of 0.01 or less records 0 instead of dividing by a near-zero
                            // span.
                            fogProgressPercent = originSpan > 0.01f
                                ? Mathf.Clamp01((currentOriginSize - fogHandler.currentSize) / originSpan) * 100f
                                : 0f;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SaveManagerPlugin plugin = Instance;
                if (plugin != null)
                {
                    plugin.Logger.LogWarning("Could not capture fog progress: " + ex.Message);
                }
            }

            try
            {
                Fog fog = FindFirstObjectByType<Fog>();
                if (fog != null)
                {
                    gloomFogHeight = fog.fogHeight;
                }
            }
            catch (Exception ex)
            {
                SaveManagerPlugin plugin = Instance;
                if (plugin != null)
                {
                    plugin.Logger.LogWarning("Could not capture Gloom fog height: " + ex.Message);
                }
            }
        }

        private static bool? TryGetRunTimerActive(RunManager runManager)
        {
            // Returns null when the field wasn't found, the value isn't a bool, or reading it
            // throws. null means unknown, not stopped.
            if (runManager == null || RunManagerTimerActiveField == null)
            {
                return null;
            }

            try
            {
                if (RunManagerTimerActiveField.GetValue(runManager) is bool active)
                {
                    return active;
                }
            }
            catch
            {
                // Timer metadata is advisory; missing/incompatible field support should not block saving.
            }

            return null;
        }

        /// <summary>
        /// Tries three sources in order and stops once any snapshot is captured. The first source
        /// is the prescanned players, or a fresh search if that list is empty. Each fallback
        /// captures at most one player.
        /// </summary>
        private void CapturePlayers(List<PlayerSnapshot> output, List<Player> prescannedPlayers)
        {
            Player[] players = prescannedPlayers != null && prescannedPlayers.Count > 0
                ? prescannedPlayers.ToArray()
                : FindObjectsByType<Player>(FindObjectsSortMode.None);
            foreach (Player player in players)
            {
                try
                {
                    // A player whose snapshot throws is skipped with a warning, so the other
                    // players are still saved.
                    output.Add(CapturePlayer(player));
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Failed to snapshot player: " + ex.Message);
                }
            }

            if (output.Count > 0)
            {
                return;
            }

            // First fallback: reaches a Player through any Character and stops after the first
            // success.
            Character[] characters = FindObjectsByType<Character>(FindObjectsSortMode.None);
            foreach (Character character in characters)
            {
                if (character == null)
                {
                    continue;
                }

                Player fallbackPlayer = character.GetComponent<Player>() ?? character.GetComponentInParent<Player>();
                if (fallbackPlayer == null)
                {
                    continue;
                }

                try
                {
                    output.Add(CapturePlayer(fallbackPlayer));
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Failed to snapshot fallback player: " + ex.Message);
                }

                if (output.Count > 0)
                {
                    break;
                }
            }

            if (output.Count > 0)
            {
                return;
            }

            // Last fallback: the player handler found by reflection, again stopping after one
            // success.
            foreach (Player player in EnumeratePlayersFromHandler())
            {
                if (player == null)
                {
                    continue;
                }

                try
                {
                    output.Add(CapturePlayer(player));
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Failed to snapshot handler fallback player: " + ex.Message);
                }

                if (output.Count > 0)
                {
                    break;
                }
            }
        }

        private static IEnumerable<Player> EnumeratePlayersFromHandler()
        {
            // The type and method are looked up by name. If either is missing, or the call throws
            // or returns no enumerable, nothing is yielded.
            Type playerHandlerType = AccessTools.TypeByName("PlayerHandler");
            if (playerHandlerType == null)
            {
                yield break;
            }

            MethodInfo getAllPlayersMethod = AccessTools.Method(playerHandlerType, "GetAllPlayers");
            if (getAllPlayersMethod == null)
            {
                yield break;
            }

            object playersRaw;
            try
            {
                // The call is made inside try/catch and stored before iterating, because C#
                // doesn't allow yield return inside a try block that has a catch.
                playersRaw = getAllPlayersMethod.Invoke(null, null);
            }
            catch
            {
                yield break;
            }

            if (!(playersRaw is System.Collections.IEnumerable players))
            {
                yield break;
            }

            foreach (object entry in players)
            {
                Player player = entry as Player;
                if (player != null)
                {
                    yield return player;
                }
            }
        }

        private PlayerSnapshot CapturePlayer(Player player)
        {
            string playerName = "Unknown";
            int actorNumber = 0;
            string userId = null;

            // Identity comes from the player's PhotonView, or from the character's view when the
            // player has none.
            PhotonView playerView = GetPhotonView(player);
            if (playerView == null && player != null && player.character != null)
            {
                playerView = GetPhotonView(player.character);
            }

            if (playerView != null)
            {
                Photon.Realtime.Player owner = playerView.Owner;
                if (owner != null)
                {
                    playerName = owner.NickName;
                    actorNumber = owner.ActorNumber;
                    userId = owner.UserId;
                }
                else
                {
                    // With no owner object, only the actor number is taken from the view; the name
                    // stays "Unknown" and userId stays null.
                    actorNumber = playerView.OwnerActorNr;
                }
            }

            Character character = player.character;
            // Position and rotation come from the character when one exists, otherwise from the
            // player's own transform.
            Vector3 position = character != null ? GetCharacterPosition(character) : player.transform.position;
            Vector3 euler = character != null ? character.transform.eulerAngles : player.transform.eulerAngles;

            CaptureCharacterVelocity(character, out Vector3 velocity, out Vector3 angularVelocity);

            InventorySnapshot inventory;

            // An inventory failure is replaced by an empty inventory, so the player's position and
            // state are still saved.
            try
            {
                inventory = CaptureInventory(player, character);
            }
            catch (Exception ex)
            {
                SaveManagerPlugin plugin = Instance;
                if (plugin != null)
                {
                    plugin.Logger.LogWarning("Inventory capture fallback for player '" + playerName + "': " + ex.Message);
                }

                inventory = new InventorySnapshot();
            }

            // skeletonStateSaved and hazardStateSaved record whether the character data was
            // present. A false isSkeleton or zero petrify is only meaningful when its matching
            // flag is true.
            return new PlayerSnapshot
            {
                playerName = playerName,
                actorNumber = actorNumber,
                userId = userId,
                wasHost = PhotonNetwork.IsMasterClient,
                position = new Vector3Snapshot(position),
                rotation = new Vector3Snapshot(euler),
                velocity = new Vector3Snapshot(velocity),
                angularVelocity = new Vector3Snapshot(angularVelocity),
                character = CaptureCharacter(character),
                inventory = inventory,
                skeletonStateSaved = character != null && character.data != null,
                isSkeleton = character != null && character.data != null && character.data.isSkeleton,
                hazardStateSaved = character != null && character.data != null && character.refs != null && character.refs.afflictions != null,
                petrifyAmount = ReadPetrifyAmount(character),
                stuckThornIndices = ReadStuckThornIndices(character)
            };
        }
    }
}
