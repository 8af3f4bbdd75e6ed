/*
 * Loads a saved run as one long coroutine. It reads and checks the save, turns away non-host
 * clients in a room, and then settles on a target level: the saved one, a fallback in the same
 * biome group, or a replacement the host picked. It then chooses between staying in the current
 * scene and a full reload, or the native quicksave bridge for multiplayer cross-level loads. It
 * waits for saved players, jumps the map to the saved segment, warps players early, restores world
 * objects and each present player's snapshot, and starts a late-join routine for anyone absent.
 * Non-host players may then be moved next to the host, and run metadata and stats are restored
 * last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Globalization;
using BepInEx;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using GarreLor;
using Zorro.Core;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Every failure path sets a status message and ends with yield break, so nothing after it
        /// runs. Results of the nested routines are read from fields (lastEnsureSceneOk,
        /// nativeBridgeLoadAborted, lastSceneLoadSucceeded) right after each yield, so those reads
        /// must stay after their yields.
        /// </summary>
        private IEnumerator LoadSaveRoutineCore(string fullPath)
        {
            Logger.LogInfo("Load requested from '" + fullPath + "'.");
            // Cleared before any check, so even a rejected load attempt leaves it false.
            runMetadataRestoredThisLoad = false;

            // An unreadable or incompatible file stops the load here, before any scene or player
            // state is touched.
            if (!TryReadSaveEnvelope(fullPath, out SaveEnvelope envelope, out string readError))
            {
                SetStatus("Incompatible save: " + readError, Color.yellow);
                yield break;
            }

            // A save with zero snapshots could never restore anyone, so it is rejected before the
            // scene logic runs.
            if (envelope.players.Count == 0)
            {
                SetStatus("Save file has no player snapshots.", Color.yellow);
                yield break;
            }

            // Outside a room this passes for anyone; inside a room only the master client may
            // continue. The file is still read first, so a non-host sees file errors before this
            // message.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                SetStatus("Only host can load shared saves.", Color.yellow, 4f);
                yield break;
            }

            // Per-load state is reset only after all three checks pass, so a rejected attempt
            // leaves the previous load's values in place. _loadGeneration gets a new number that
            // is passed to every late-join routine this load starts.
            _loadUsedFallbackScene = false;
            _placeOthersAtHost = false;
            _hostWarpTarget = null;
            _campfireFallbackToastShown = false;
            _loadGeneration++;
            _placeAtHostNames.Clear();
            _placedNextToHostNames.Clear();
            _lateHostPlacements = 0;

            LogLevelBiomeTableOnce();
            string targetScene = ResolveTargetScene(envelope.metadata);
            bool saveNeedsLevel = SaveNeedsNonAirportScene(envelope.metadata);

            // Others are placed at the host when a scene was resolved by anything other than its
            // literal saved name. Example: a save naming a level that still exists gives false, a
            // mapped or substituted name gives true, and an empty result gives false here.
            _placeOthersAtHost = !string.IsNullOrWhiteSpace(targetScene) && !_lastResolvedSceneWasLiteral;
            Logger.LogInfo(string.Format(
                "[LoadDiag] Scene '{0}' resolved by its saved name={1}; layout treated as suspect={2}.",
                targetScene, _lastResolvedSceneWasLiteral, _placeOthersAtHost));

            // This is reached only when nothing resolved and the save needs a real level; an
            // Airport save with no resolved scene skips it.
            if (string.IsNullOrWhiteSpace(targetScene) && saveNeedsLevel)
            {
                bool inAirport = IsInAirportScene();
                string currentScene = SceneManager.GetActiveScene().name;

                // Look for a live level that fits the save to load into instead of giving up.
                string fallbackScene = FindFallbackSceneForUnresolvedSave(
                    envelope.metadata,
                    out string fallbackReason,
                    out bool strictMatch);

                // This loads in place, leaving targetScene empty, when outside the Airport and the
                // fallback is missing, is a strict match, or is the current level. Example:
                // standing in level A with fallback A stays in A. In the Airport with no fallback
                // the load aborts. Any other case, such as being in the Airport or a different
                // non-strict fallback, switches to the fallback.
                if (!inAirport && (string.IsNullOrWhiteSpace(fallbackScene) || strictMatch
                    || string.Equals(fallbackScene, currentScene, StringComparison.OrdinalIgnoreCase)))
                {
                    // Outside the Airport with no other level to switch to: load in place.
                    bool fallbackIsCurrent = string.Equals(fallbackScene, currentScene, StringComparison.OrdinalIgnoreCase);
                    // The message depends only on whether the fallback is the level already
                    // active.
                    string inPlaceStatus = fallbackIsCurrent
                        ? "The saved level no longer exists - this level has the same biome group, so loading into it. Positions may not match exactly."
                        : "The saved level no longer exists and no known level matches it better - loading into the current level. Positions may not match.";
                    SetStatus(inPlaceStatus, Color.yellow);
                    ShowToast(inPlaceStatus, Color.yellow, 10f);
                    // Saved positions may not fit this level, so both flags are raised for later
                    // host placement.
                    _loadUsedFallbackScene = true;
                    _placeOthersAtHost = true;
                }
                else if (string.IsNullOrWhiteSpace(fallbackScene))
                {
                    Logger.LogWarning("[LoadDiag] No loadable scene for this save while in the Airport and no fallback level found - load aborted (see the scene resolution lines above).");
                    SetStatus("Saved level is unavailable or mismatched for this version.", Color.yellow, 7f);
                    ShowToast("Load cancelled: the saved level is unavailable in this version and no replacement level was found.", Color.red);
                    yield break;
                }
                else
                {
                    // Level data must be available before targetScene is pointed at it; the
                    // outcome arrives through lastEnsureSceneOk.
                    yield return StartCoroutine(EnsureLevelSceneAvailableRoutine(fallbackScene));

                    if (!lastEnsureSceneOk)
                    {
                        SetStatus("Could not load the level data for '" + fallbackScene + "'.", Color.yellow, 7f);
                        ShowToast("Load cancelled: could not load the level data for '" + fallbackScene + "'.", Color.red);
                        yield break;
                    }

                    Logger.LogInfo("[LoadDiag] Using fallback scene '" + fallbackScene + "' for an unresolved save: " + fallbackReason);
                    SetStatus(fallbackReason, Color.yellow, 9f);
                    ShowToast(fallbackReason, Color.yellow, 12f);
                    _loadUsedFallbackScene = true;
                    _placeOthersAtHost = true;
                    // Replacing targetScene lets the load-mode choice below compare the active
                    // scene against the fallback.
                    targetScene = fallbackScene;
                }
            }

            // If the host picked a replacement level, load that instead.
            string replacementScene = _pendingReplacementScene;
            // The host's pick is taken and cleared at once, so it applies to this load only, even
            // if the load is cancelled below.
            _pendingReplacementScene = null;
            if (!string.IsNullOrWhiteSpace(replacementScene))
            {
                // Already standing in the picked level outside the Airport, so an empty target
                // makes the mode below a quick load.
                if (!IsInAirportScene() && string.Equals(replacementScene, SceneManager.GetActiveScene().name, StringComparison.OrdinalIgnoreCase))
                {
                    // Already in it - leave the target unset so no scene change fires.
                    targetScene = string.Empty;
                }
                else
                {
                    yield return StartCoroutine(EnsureLevelSceneAvailableRoutine(replacementScene));

                    if (!lastEnsureSceneOk)
                    {
                        SetStatus("Could not load the level data for '" + replacementScene + "'.", Color.yellow, 7f);
                        ShowToast("Load cancelled: could not load the level data for '" + replacementScene + "'.", Color.red);
                        yield break;
                    }

                    targetScene = replacementScene;
                }

                // Both branches count as a substituted level, so positions are treated as suspect.
                _loadUsedFallbackScene = true;
                _placeOthersAtHost = true;
                Logger.LogInfo("[LoadDiag] Using the replacement level the host picked: '" + replacementScene + "'.");

                // Say plainly which variants the replacement level rolled.
                string replacementVariants = DescribeSceneBiomesWithVariants(replacementScene);
                // The variants line is added only when DescribeSceneBiomesWithVariants returns
                // text.
                ShowToast(
                    "Loading the replacement level you picked: " + replacementScene + "."
                        + (replacementVariants.Length > 0 ? "\nNew variants: " + replacementVariants : string.Empty),
                    Color.yellow,
                    8f);
            }

            // Mode 0 stays in the current scene (quick load) and any other value means a scene
            // change. Example: active "Level_2" and target "level_2" compare equal ignoring case,
            // which gives 0. An empty target also gives 0.
            int loadMode;
            if (!string.IsNullOrEmpty(targetScene))
            {
                Scene active = SceneManager.GetActiveScene();
                loadMode = string.Equals(active.name, targetScene, StringComparison.OrdinalIgnoreCase) ? 0 : 1;
            }
            else
            {
                loadMode = 0;
            }

            // With Quick Load off, staying in place is never allowed.
            if (!enableQuickLoad && loadMode == 0)
            {
                loadMode = 1;
                Logger.LogInfo("[LoadDiag] Quick Load is disabled - forcing a full scene reload even though already in the target scene.");
            }

            // A TFA map switch needs a real reload so TFA rebuilds the mountain.
            bool tfaReloadRequired = TfaAutoStart.ConsumeFullReloadFlag();
            // The TFA flag is read every load but only changes the mode when it would otherwise be
            // a quick load.
            if (loadMode == 0 && tfaReloadRequired)
            {
                loadMode = 1;
                Logger.LogInfo("[LoadDiag] TFA map switch - forcing a full scene reload so TFA rebuilds the mountain.");
            }

            // A full reload with no resolved scene reloads the current level instead
            // of handing LoadSceneRoutine an empty scene name.
            if (!enableQuickLoad && loadMode != 0 && string.IsNullOrEmpty(targetScene) && !IsInAirportScene())
            {
                // This covers the load-in-place fallback when Quick Load is off, where an empty
                // target has been forced to mode 1. It does not apply in the Airport.
                targetScene = SceneManager.GetActiveScene().name;
                Logger.LogInfo("[LoadDiag] Forced full reload with no resolved scene - reloading the current level '" + targetScene + "'.");
            }

            // Leaving the Void for a save outside it needs a full reload so every
            // client resets the Void state.
            if (loadMode == 0 && !string.IsNullOrEmpty(targetScene) && Peak.VoidBiome.VoidBiomeActive
                && ClampSegment(envelope.metadata.currentSegment) != Segment.Void)
            {
                // The check needs a non-empty target, so a load in place with no resolved scene
                // stays a quick load even inside the Void.
                loadMode = 1;
                Logger.LogInfo("[LoadDiag] Leaving the Void from inside the run - forcing a full scene reload so every client resets the Void state.");
            }

            Logger.LogInfo(string.Format("[LoadDiag] num={0} targetScene='{1}' currentScene='{2}'", loadMode, targetScene, SceneManager.GetActiveScene().name));

            // The bridge is used for a scene change in a room when either the saved or the live
            // player count is above one. Example: a solo save with two people in the room uses the
            // bridge, but offline play never does.
            int requiredForTiming = GetRequiredMatchedPlayerCount(envelope.players);
            int liveRoomCount = CountCurrentRoomPlayers();
            bool loadCrossLevelMultiplayer = loadMode != 0 && Math.Max(requiredForTiming, liveRoomCount) > 1 && PhotonNetwork.InRoom;

            if (loadCrossLevelMultiplayer)
            {
                Logger.LogInfo(string.Format(
                    "[NativeQuicksave] Multiplayer cross-level load detected (savedPlayers={0}, liveRoomPlayers={1}); using native Quicksave bridge instead of the local-only scene load path.",
                    requiredForTiming, liveRoomCount));

                yield return StartCoroutine(LoadCrossLevelMultiplayerViaNativeQuicksaveRoutine(envelope, targetScene, fullPath));

                // When the bridge was not aborted, the load continues without checking
                // lastSceneLoadSucceeded.
                if (nativeBridgeLoadAborted)
                {
                    // The scene change was never started, so warping now would place
                    // players inside the wrong scene.
                    Logger.LogWarning("[LoadDiag] Cross-level load aborted: the scene change was not started, so players were not warped (they would have landed inside the wrong scene).");
                    yield break;
                }
            }
            else if (loadMode != 0)
            {
                Logger.LogInfo("[LoadDiag] Entering LoadSceneRoutine...");
                // The saved ascent is passed into the scene load; a quick load sets it directly
                // instead, in the else branch below.
                yield return StartCoroutine(LoadSceneRoutine(targetScene, envelope.metadata.ascent));
                Logger.LogInfo(string.Format("[LoadDiag] LoadSceneRoutine returned. lastSceneLoadSucceeded={0}", lastSceneLoadSucceeded));

                if (!lastSceneLoadSucceeded)
                {
                    SetStatus("Failed to load scene '" + targetScene + "'.", Color.red);
                    yield break;
                }
            }
            else
            {
                Ascents.currentAscent = envelope.metadata.ascent;
            }

            // This is recomputed after any scene change and then capped to the saved players who
            // have a live counterpart.
            int requiredMatchedPlayers = GetRequiredMatchedPlayerCount(envelope.players);

            // Only wait for saved players that have a counterpart in the current room.
            try
            {
                // A snapshot counts if any room player matches it by actor or by the name
                // heuristic. The result is clamped to at least 1 and at most the required count.
                // Example: 4 required with 2 present gives 2, and 0 present gives 1. If this
                // throws, the uncapped count is kept.
                int presentCandidates = envelope.players.Count(ec =>
                    PhotonNetwork.PlayerList.Any(rp => ec.MatchesActor(rp) || PlayerNameHeuristicMatch(ec, rp)));
                requiredMatchedPlayers = Mathf.Max(1, Mathf.Min(requiredMatchedPlayers, presentCandidates));
            }
            catch (Exception) { }

            // Don't stall the whole load on players who never connect - continue with whoever
            // is present and restore the late joiners when they do.
            float waitSeconds = requiredMatchedPlayers <= 1 ? 10f : 15f;
            // The wait is 10 seconds when only one player is needed, and otherwise 15 seconds.
            Logger.LogInfo(string.Format("[LoadDiag] Entering WaitForPlayersRoutine. requiredMatchedPlayers={0} timeoutSeconds={1} playersInSave={2}", requiredMatchedPlayers, waitSeconds, envelope.players.Count));
            yield return StartCoroutine(WaitForPlayersRoutine(envelope.players, requiredMatchedPlayers, waitSeconds));
            Logger.LogInfo("[LoadDiag] WaitForPlayersRoutine returned.");
            // The notice comes after the wait, so it covers only those still absent.
            ShowMissingPlayersNotice(envelope.players);

            // After the wait, zero matched players aborts the load. A partial match is only
            // logged, and those players are handled by the late-join routines started later.
            int playersFoundNow = CountMatchedPlayers(envelope.players);
            Logger.LogInfo(string.Format("[LoadDiag] CountMatchedPlayers={0} required={1}", playersFoundNow, requiredMatchedPlayers));

            // Proceed with however many players are ready; the rest are restored
            // at their saved positions when they join.
            if (playersFoundNow < 1)
            {
                SetStatus("No matching players were found for this save.", Color.yellow);
                yield break;
            }
            else if (playersFoundNow < requiredMatchedPlayers)
            {
                Logger.LogInfo(string.Format("[LoadDiag] Only {0}/{1} saved players are ready - continuing; the others are restored at their saved positions when they join.", playersFoundNow, requiredMatchedPlayers));
            }

            // Jump to the saved segment when the map is not already on it.
            if (MapHandler.Exists)
            {
                // Without a MapHandler, observedSegment falls back to default(Segment). A jump is
                // needed when leaving the Void, when the active index differs, or when the target
                // is the Void but it is not really active.
                Segment targetSegment = ClampSegment(envelope.metadata.currentSegment);
                MapHandler localMap = FindFirstObjectByType<MapHandler>();
                Segment observedSegment = localMap != null ? localMap.GetCurrentSegment() : default(Segment);
                int targetIndex = SegmentToIndex(targetSegment);
                int observedIndex = GetActiveSegmentIndex(localMap);
                bool wasVoidActive = IsVoidBiomeActiveNow();
                bool leavingVoid = wasVoidActive && targetSegment != Segment.Void;
                bool needsJump = leavingVoid || observedIndex != targetIndex
                    || (targetSegment == Segment.Void && !VoidSegmentReallyActive(localMap));

                if (needsJump)
                {
                    // Stepping out of the Void: leave it before repointing the segment.
                    if (leavingVoid)
                    {
                        // Leaving the Void must happen before JumpToSegment repoints the map.
                        LeaveVoidBiome(localMap);
                    }
                    else if (targetSegment == Segment.Void)
                    {
                        // Entering the Void: make sure its biome object is switched on.
                        EnsureVoidBiomeObjectEnabled();
                    }

                    MapHandler.JumpToSegment(targetSegment);

                    // Wait until the jump has actually landed before going on.
                    float jumpDeadline = Time.realtimeSinceStartup + 10f;
                    // The loop polls every 0.15 s of real time for up to 10 s. It succeeds once
                    // the active index matches and the Void state equals whether the target is the
                    // Void. On timeout it carries on, and jumpPending stays false only for the
                    // log.
                    Segment observed = observedSegment;
                    bool jumpPending = false;
                    while (Time.realtimeSinceStartup < jumpDeadline)
                    {
                        MapHandler mapNow = FindFirstObjectByType<MapHandler>();
                        observed = mapNow != null ? mapNow.GetCurrentSegment() : observedSegment;
                        int observedIndexNow = GetActiveSegmentIndex(mapNow);
                        if (observedIndexNow == targetIndex && IsVoidBiomeActiveNow() == (targetSegment == Segment.Void))
                        {
                            jumpPending = true;
                            break;
                        }

                        yield return new WaitForSecondsRealtime(0.15f);
                    }

                    Logger.LogInfo(string.Format("[LoadDiag] Segment jump to {0} confirmed={1} (observed={2}, index {3} vs target index {4}, void active={5}).",
                        targetSegment, jumpPending, observed, GetActiveSegmentIndex(FindFirstObjectByType<MapHandler>()), targetIndex, IsVoidBiomeActiveNow()));
                    // A fixed half-second real-time settle follows every jump, whether or not it
                    // was confirmed.
                    yield return new WaitForSecondsRealtime(0.5f);
                }
            }

            UpdateGeometryCorrectionFlag(envelope, false);

            // This can only switch host placement on; a false result keeps whatever was set
            // earlier.
            if (CheckLiveBiomeDiffersFromSave(envelope.metadata))
            {
                _placeOthersAtHost = true;
            }

            // Players are moved before world objects are restored. Snapshots with no live
            // character are skipped. Non-local players listed in _placeAtHostNames are left for
            // host placement, and that check runs after ResolveWarpTarget has been called.
            foreach (PlayerSnapshot snapshot in envelope.players)
            {
                try
                {
                    Player playerForWarp = FindPlayer(snapshot);
                    Character charForWarp = playerForWarp?.character;
                    if (charForWarp == null)
                    {
                        continue;
                    }

                    Vector3 warpTarget = ResolveWarpTarget(snapshot.position.ToUnity(), snapshot.playerName, charForWarp == Character.localCharacter);
                    if (charForWarp != Character.localCharacter && _placeAtHostNames.Contains(snapshot.playerName))
                    {
                        continue;
                    }

                    PhotonView warpView = GetPhotonView(charForWarp);
                    Photon.Realtime.Player warpOwner = warpView != null ? warpView.Owner : null;

                    // With an owned PhotonView the warp goes out as an RPC to every client;
                    // otherwise only the local transform is moved.
                    if (warpView != null && warpOwner != null)
                    {
                        warpView.RPC("WarpPlayerRPC", RpcTarget.All, warpTarget, false);
                    }
                    else
                    {
                        charForWarp.transform.position = warpTarget;
                    }
                }
                catch (Exception ex)
                {
                    // A failed warp for one player is logged only when logging is on and does not
                    // stop the others.
                    if (enableLogs)
                    {
                        Logger.LogWarning("Early position warp for '" + snapshot.playerName + "' (before world-object restore) failed: " + ex.Message);
                    }
                }
            }

            Logger.LogInfo("[LoadDiag] Entering RestoreWorldInteractablesRoutine...");
            yield return StartCoroutine(RestoreWorldInteractablesRoutine(envelope));
            Logger.LogInfo("[LoadDiag] RestoreWorldInteractablesRoutine returned.");

            // Snapshots are applied one at a time, each awaited. Only players found now count as
            // restored.
            int restoredPlayers = 0;
            foreach (PlayerSnapshot snapshot in envelope.players)
            {
                var currentPlayer = FindPlayer(snapshot);
                if (currentPlayer == null)
                {
                    Logger.LogWarning(string.Format("Could not find player for snapshot '{0}' (Actor: {1})", snapshot.playerName, snapshot.actorNumber));
                    continue;
                }

                Logger.LogInfo("[LoadDiag] Applying snapshot for player '" + snapshot.playerName + "'...");
                yield return StartCoroutine(ApplyPlayerSnapshotRoutine(currentPlayer, snapshot));
                Logger.LogInfo("[LoadDiag] Finished applying snapshot for player '" + snapshot.playerName + "'.");
                restoredPlayers++;
            }

            // Saved players that are not here yet are restored when they join.
            foreach (PlayerSnapshot snapshot in envelope.players)
            {
                // Null snapshots are skipped. Each saved player still absent gets a late-join
                // routine tagged with this load's generation.
                bool missing = snapshot != null && FindPlayer(snapshot) == null;
                if (missing)
                {
                    StartCoroutine(LateSavedPlayerRoutine(snapshot, _loadGeneration));
                }
            }

            // Any fallback or replacement level makes sure host placement runs with this flag on.
            if (_loadUsedFallbackScene)
            {
                _placeOthersAtHost = true;
            }

            yield return StartCoroutine(PlaceNonHostPlayersAtHostRoutine(envelope));

            // With nobody restored, run metadata, stats and the success message are all skipped.
            if (restoredPlayers <= 0)
            {
                SetStatus("Load finished but no players were restored.", Color.yellow);
                yield break;
            }

            // Run progress is restored only after players and host placement have finished.
            RestoreRunMetadata(envelope.metadata);
            AdoptExpeditionFromLoadedFile(fullPath);

            Logger.LogInfo(string.Format("Load succeeded for '{0}' ({1}/{2} players).", fullPath, restoredPlayers, envelope.players.Count));
            TfaWeather.OnLoadSucceeded(fullPath);
            if (TfaBridge.IsDailySave(fullPath))
            {
                ShowToast("Leaderboard is not supported!", new Color(0.35f, 0.6f, 1f), 10f);
            }
            BumpStat(statLoaded);
            BumpLoadedTfaStats(fullPath);
            SetStatus(string.Format("Loaded save successfully ({0}/{1} players).", restoredPlayers, envelope.players.Count), Color.green, 4f);

            // A Timeout that began during the load is ended once the load's warps settle.
            if (IsGamePaused && _pauseStartedDuringLoad)
            {
                // The flag is cleared before the ending routine starts, so a Timeout begun
                // mid-load is ended only once.
                _pauseStartedDuringLoad = false;
                LogInfoIfEnabled("[GamePause] The load finished while a Timeout that began mid-load was still active - ending it once the load's warps settle.");
                StartCoroutine(EndMidLoadTimeoutRoutine(envelope));
            }
        }

        internal static string FormatRunSummary(SaveMetadata metadata)
        {
            if (metadata == null)
            {
                return "Run: Day -  Time: -  Duration: -  Difficulty: -";
            }

            string day = metadata.runDay.HasValue
                ? $"Day {metadata.runDay.Value.ToString(CultureInfo.InvariantCulture)}"
                : "Day -";

            string inGameTime = ResolveInGameTimeText(metadata);
            string duration = FormatRunDuration(metadata.runTimeSeconds);
            string difficulty = FormatDifficultyLabel(metadata.ascent);

            return $"Run: {day}  Time: {inGameTime}  Duration: {duration}  Difficulty: {difficulty}";
        }

        internal static string FormatFogProgressLine(SaveMetadata metadata)
        {
            if (metadata == null || !metadata.fogProgressPercent.HasValue)
            {
                return string.Empty;
            }

            int rounded = Mathf.RoundToInt(Mathf.Clamp(metadata.fogProgressPercent.Value, 0f, 100f));
            return string.Format(CultureInfo.InvariantCulture, "Fog: {0}%", rounded);
        }

        internal static string FormatDifficultyLabel(int ascent)
        {
            if (ascent < 0)
            {
                return "Tenderfoot";
            }

            if (ascent == 0)
            {
                return "Peak";
            }

            return "Ascent " + ascent.ToString(CultureInfo.InvariantCulture);
        }

        private static string ResolveInGameTimeText(SaveMetadata metadata)
        {
            if (metadata == null)
            {
                return "-";
            }

            if (!string.IsNullOrWhiteSpace(metadata.inGameTime))
            {
                return metadata.inGameTime.Trim();
            }

            if (!metadata.timeOfDay.HasValue)
            {
                return "-";
            }

            float rawTime = metadata.timeOfDay.Value;
            if (float.IsNaN(rawTime) || float.IsInfinity(rawTime))
            {
                return "-";
            }

            float clockHours = rawTime;
            if (clockHours >= 0f && clockHours <= 1.01f)
            {
                clockHours *= 24f;
            }

            clockHours = Mathf.Repeat(clockHours, 24f);

            int hour24 = Mathf.FloorToInt(clockHours);
            int minute = Mathf.RoundToInt((clockHours - hour24) * 60f);
            if (minute >= 60)
            {
                minute -= 60;
                hour24 = (hour24 + 1) % 24;
            }

            int hour12 = hour24 % 12;
            if (hour12 == 0)
            {
                hour12 = 12;
            }

            string suffix = hour24 >= 12 ? "PM" : "AM";
            return hour12.ToString(CultureInfo.InvariantCulture)
                   + ":"
                   + minute.ToString("00", CultureInfo.InvariantCulture)
                   + " "
                   + suffix;
        }

        private static string FormatRunDuration(float? runTimeSeconds)
        {
            if (!runTimeSeconds.HasValue)
            {
                return "-";
            }

            float value = runTimeSeconds.Value;
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return "-";
            }

            TimeSpan elapsed = TimeSpan.FromSeconds(Math.Max(0d, value));
            if (elapsed.TotalHours >= 1d)
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:D2}:{1:D2}:{2:D2}",
                    (int)elapsed.TotalHours,
                    elapsed.Minutes,
                    elapsed.Seconds);
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:D2}:{1:D2}",
                elapsed.Minutes,
                elapsed.Seconds);
        }

        private static string FormatBytes(long size)
        {
            if (size < 1024L)
            {
                return string.Format("{0} B", size);
            }

            if (size < 1048576L)
            {
                return string.Format("{0:F1} KB", size / 1024f);
            }

            return string.Format("{0:F1} MB", size / 1048576f);
        }

        private void SetStatus(string message, Color color, float durationSeconds = 6f)
        {
            statusMessage = message;
            statusColor = color;
            statusMessageUntil = Time.unscaledTime + Mathf.Max(0.5f, durationSeconds);
        }

        private static Texture2D MakeTexture(Color color)
        {
            Texture2D texture = new Texture2D(2, 2);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels(new[] { color, color, color, color });
            texture.Apply();
            return texture;
        }

        private static Texture2D MakeRoundedTexture(Color color, int cornerRadius, int size = 48)
        {
            int width = Mathf.Max(8, size);
            int height = Mathf.Max(8, size);
            int resolvedCornerRadius = Mathf.Clamp(cornerRadius, 0, Mathf.Min(width, height) / 2);
            float radiusSquared = resolvedCornerRadius * resolvedCornerRadius;

            Texture2D texture = new Texture2D(width, height, TextureFormat.ARGB32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;

            Color transparent = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    bool inside = true;

                    if (x < resolvedCornerRadius && y < resolvedCornerRadius)
                    {
                        float dx = resolvedCornerRadius - x - 0.5f;
                        float dy = resolvedCornerRadius - y - 0.5f;
                        inside = (dx * dx + dy * dy) <= radiusSquared;
                    }
                    else if (x >= width - resolvedCornerRadius && y < resolvedCornerRadius)
                    {
                        float dx = x - (width - resolvedCornerRadius) + 0.5f;
                        float dy = resolvedCornerRadius - y - 0.5f;
                        inside = (dx * dx + dy * dy) <= radiusSquared;
                    }
                    else if (x < resolvedCornerRadius && y >= height - resolvedCornerRadius)
                    {
                        float dx = resolvedCornerRadius - x - 0.5f;
                        float dy = y - (height - resolvedCornerRadius) + 0.5f;
                        inside = (dx * dx + dy * dy) <= radiusSquared;
                    }
                    else if (x >= width - resolvedCornerRadius && y >= height - resolvedCornerRadius)
                    {
                        float dx = x - (width - resolvedCornerRadius) + 0.5f;
                        float dy = y - (height - resolvedCornerRadius) + 0.5f;
                        inside = (dx * dx + dy * dy) <= radiusSquared;
                    }

                    texture.SetPixel(x, y, inside ? color : transparent);
                }
            }

            texture.Apply();
            return texture;
        }

        private void EnsureStyles()
        {
            if (stylesBuilt)
            {
                return;
            }

            overlayTexture = MakeTexture(new Color(0.01f, 0.04f, 0.08f, 0.26f));
            windowTexture = MakeTexture(new Color(0.08f, 0.13f, 0.18f, 0.98f));
            sectionTexture = MakeTexture(new Color(0.12f, 0.18f, 0.24f, 0.98f));
            cardTexture = MakeTexture(new Color(0.1f, 0.16f, 0.22f, 0.96f));
            warningCardTexture = MakeTexture(new Color(0.28f, 0.21f, 0.07f, 0.96f));
            buttonTexture = MakeRoundedTexture(new Color(0.16f, 0.43f, 0.35f, 0.98f), 10);
            buttonHoverTexture = MakeRoundedTexture(new Color(0.19f, 0.54f, 0.43f, 0.98f), 10);
            dangerButtonTexture = MakeRoundedTexture(new Color(0.58f, 0.18f, 0.18f, 0.98f), 10);
            textFieldTexture = MakeRoundedTexture(new Color(0.08f, 0.11f, 0.14f, 1f), 8);

            windowStyle = new GUIStyle(GUI.skin.window)
            {
                padding = new RectOffset(12, 12, 24, 12),
                fontSize = 14,
                fontStyle = FontStyle.Bold
            };
            windowStyle.normal.background = windowTexture;
            windowStyle.normal.textColor = Color.white;

            sectionStyle = new GUIStyle(GUI.skin.box)
            {
                border = new RectOffset(6, 6, 6, 6),
                padding = new RectOffset(10, 10, 10, 10),
                margin = new RectOffset(3, 3, 3, 3)
            };
            sectionStyle.normal.background = sectionTexture;
            sectionStyle.normal.textColor = Color.white;

            titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold
            };
            titleStyle.normal.textColor = Color.white;

            subtitleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold
            };
            subtitleStyle.normal.textColor = new Color(0.78f, 0.92f, 1f, 1f);

            normalLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                wordWrap = true
            };
            normalLabelStyle.normal.textColor = new Color(0.88f, 0.92f, 0.95f, 1f);

            errorLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                wordWrap = true
            };
            errorLabelStyle.normal.textColor = new Color(1f, 0.88f, 0.35f, 1f);

            softButtonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(10, 10, 10, 10),
                padding = new RectOffset(8, 8, 5, 5)
            };
            softButtonStyle.normal.background = buttonTexture;
            softButtonStyle.normal.textColor = Color.white;
            softButtonStyle.hover.background = buttonHoverTexture;
            softButtonStyle.hover.textColor = Color.white;
            softButtonStyle.active.background = buttonHoverTexture;
            softButtonStyle.active.textColor = Color.white;

            dangerButtonStyle = new GUIStyle(softButtonStyle);
            dangerButtonStyle.normal.background = dangerButtonTexture;
            dangerButtonStyle.normal.textColor = Color.white;
            dangerButtonStyle.hover.background = dangerButtonTexture;
            dangerButtonStyle.hover.textColor = Color.white;
            dangerButtonStyle.active.background = dangerButtonTexture;
            dangerButtonStyle.active.textColor = Color.white;

            textFieldStyle = new GUIStyle(GUI.skin.textField)
            {
                border = new RectOffset(8, 8, 8, 8),
                padding = new RectOffset(8, 8, 5, 5)
            };
            textFieldStyle.normal.background = textFieldTexture;
            textFieldStyle.normal.textColor = Color.white;
            textFieldStyle.focused.background = textFieldTexture;
            textFieldStyle.focused.textColor = Color.white;

            cardStyle = new GUIStyle(GUI.skin.box)
            {
                border = new RectOffset(4, 4, 4, 4),
                padding = new RectOffset(8, 8, 8, 8),
                margin = new RectOffset(1, 1, 1, 1)
            };
            cardStyle.normal.background = cardTexture;
            cardStyle.normal.textColor = Color.white;

            cardWarningStyle = new GUIStyle(cardStyle);
            cardWarningStyle.normal.background = warningCardTexture;
            cardWarningStyle.normal.textColor = Color.white;

            stylesBuilt = true;
        }

        private void DrawOverlay()
        {
            Color old = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), overlayTexture, ScaleMode.StretchToFill);
            GUI.color = old;
        }

        private void DestroyUiResources()
        {
            if (overlayTexture != null)
            {
                UnityEngine.Object.Destroy(overlayTexture);
            }

            if (windowTexture != null)
            {
                UnityEngine.Object.Destroy(windowTexture);
            }

            if (sectionTexture != null)
            {
                UnityEngine.Object.Destroy(sectionTexture);
            }

            if (cardTexture != null)
            {
                UnityEngine.Object.Destroy(cardTexture);
            }

            if (warningCardTexture != null)
            {
                UnityEngine.Object.Destroy(warningCardTexture);
            }

            if (buttonTexture != null)
            {
                UnityEngine.Object.Destroy(buttonTexture);
            }

            if (buttonHoverTexture != null)
            {
                UnityEngine.Object.Destroy(buttonHoverTexture);
            }

            if (dangerButtonTexture != null)
            {
                UnityEngine.Object.Destroy(dangerButtonTexture);
            }

            if (textFieldTexture != null)
            {
                UnityEngine.Object.Destroy(textFieldTexture);
            }
        }
    }
}
