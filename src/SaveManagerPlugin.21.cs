/*
 * Restores a saved run from a file on disk, running as a coroutine that can stop early at any
 * validation or scene step. LoadRoutine checks the file and the caller's role, then picks a scene:
 * the resolved saved level, a fallback level, or a replacement the host picked. It switches scenes
 * locally or through the native quicksave bridge in multiplayer, then waits for saved players and
 * jumps the map to the saved segment. After that it warps players early, restores world
 * interactables, applies each player snapshot and defers players who are not present yet. Fields
 * such as _placeOthersAtHost, _placeAtHostNames and _loadGeneration are shared between these steps
 * and the host-placement routine at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarreLor
{
    // ============================================================
    //  Plugin
    // ============================================================

    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        // ============================================================
        //  Loading
        // ============================================================

        public IEnumerator LoadRoutine(string fullPath)
        {
            // Each failure branch below sets a status message and ends with yield break, so later
            // steps such as scene changes, warps and metadata restore never run for a rejected
            // load.
            Logger.LogInfo($"Load requested from '{fullPath}'.");

            // Reset before any validation, so a load that aborts early leaves this flag false.
            runMetadataRestoredThisLoad = false;

            // The reason text from TryReadSaveEnvelope is shown to the user for six seconds, and
            // nothing else happens.
            if (!TryReadSaveEnvelope(fullPath, out var envelope, out var incompatibilityReason))
            {
                SetStatus($"Incompatible save: {incompatibilityReason}", Color.yellow, 6f);
                yield break;
            }

            // A save with an empty player list has nothing to restore, so it is rejected before
            // any scene work.
            if (envelope.players.Count == 0)
            {
                SetStatus("Save file has no player snapshots.", Color.yellow, 6f);
                yield break;
            }

            // Only a master client in a room may load; a player who is not in a room at all passes
            // this check.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                SetStatus("Only host can load shared saves.", Color.yellow, 4f);
                yield break;
            }

            // Reset per-load scene-fallback state.
            _loadUsedFallbackScene = false;
            _placeOthersAtHost = false;
            _hostWarpTarget = null;
            _campfireFallbackToastShown = false;
            // The incremented value is handed to LateSavedPlayerRoutine and PlaceWhenReadyRoutine
            // below, so those deferred coroutines carry the number of the load that started them.
            _loadGeneration++;
            _placeAtHostNames.Clear();
            _placedNextToHostNames.Clear();
            _lateHostPlacements = 0;

            LogLevelBiomeTableOnce();

            // targetScene may come back empty, which the branches below treat as "no scene
            // resolved"; _lastResolvedSceneWasLiteral is read right after this call.
            var targetScene = ResolveTargetScene(envelope.metadata);
            var needsNonAirportScene = SaveNeedsNonAirportScene(envelope.metadata);

            // Saved positions are treated as suspect when a scene was found, but not under its
            // literal saved name. A literal match gives false, a non-literal match gives true, and
            // an empty result gives false here.
            this._placeOthersAtHost = !string.IsNullOrWhiteSpace(targetScene)
                && !_lastResolvedSceneWasLiteral;

            Logger.LogInfo($"[LoadDiag] Scene '{targetScene}' resolved by its saved name={_lastResolvedSceneWasLiteral}; layout treated as suspect={_placeOthersAtHost}.");

            // The fallback search only runs when nothing was resolved and the save needs a level
            // outside the Airport.
            if (string.IsNullOrWhiteSpace(targetScene) && needsNonAirportScene)
            {
                var fallbackInAirport = IsInAirportScene();
                var currentLevelName = SceneManager.GetActiveScene().name;
                var fallbackScene = FindFallbackSceneForUnresolvedSave(envelope.metadata, out var fallbackReason, out var hasBiomeMatch);

                // Outside the Airport, the load stays in the current level when there is no
                // fallback, when the fallback has a biome match, or when the fallback is the
                // current level. Inside the Airport with no fallback, the load is aborted.
                // Otherwise the fallback scene is loaded. In the first case targetScene stays
                // empty, so no scene switch is requested later unless Quick Load is off.
                if (!fallbackInAirport
                    && (string.IsNullOrWhiteSpace(fallbackScene) || hasBiomeMatch
                        || string.Equals(fallbackScene, currentLevelName, StringComparison.OrdinalIgnoreCase)))
                {
                    var fallbackIsCurrentLevel = string.Equals(fallbackScene, currentLevelName, StringComparison.OrdinalIgnoreCase);
                    // The notice depends only on whether the fallback equals the current level. A
                    // biome match naming a different level still keeps the current level, but
                    // shows the second text.
                    var replacementNoticeText = fallbackIsCurrentLevel
                        ? "The saved level no longer exists - this level has the same biome group, so loading into it. Positions may not match exactly."
                        : "The saved level no longer exists and no known level matches it better - loading into the current level. Positions may not match.";
                    SetStatus(replacementNoticeText, Color.yellow, 6f);
                    ShowToast(replacementNoticeText, Color.yellow, 10f);
                    _loadUsedFallbackScene = true;
                    _placeOthersAtHost = true;
                }
                else if (string.IsNullOrWhiteSpace(fallbackScene))
                {
                    Logger.LogWarning("[LoadDiag] No loadable scene for this save while in the Airport and no fallback level found - load aborted (see the scene resolution lines above).");
                    SetStatus("Saved level is unavailable or mismatched for this version.", Color.yellow, 7f);
                    ShowToast("Load cancelled: the saved level is unavailable in this version and no replacement level was found.", Color.red, 10f);
                    yield break;
                }
                else
                {
                    // EnsureLevelSceneAvailableRoutine reports its result through
                    // lastEnsureSceneOk, which is read as soon as the coroutine finishes.
                    yield return StartCoroutine(EnsureLevelSceneAvailableRoutine(fallbackScene));

                    if (!lastEnsureSceneOk)
                    {
                        SetStatus($"Could not load the level data for '{fallbackScene}'.", Color.yellow, 7f);
                        ShowToast($"Load cancelled: could not load the level data for '{fallbackScene}'.", Color.red, 10f);
                        yield break;
                    }

                    Logger.LogInfo($"[LoadDiag] Using fallback scene '{fallbackScene}' for an unresolved save: {fallbackReason}");
                    SetStatus(fallbackReason, Color.yellow, 9f);
                    ShowToast(fallbackReason, Color.yellow, 12f);
                    _loadUsedFallbackScene = true;
                    _placeOthersAtHost = true;
                    targetScene = fallbackScene;
                }
            }

            // The pending replacement is cleared as soon as it is read, so it applies to this load
            // only, even if the load aborts later.
            var replacementScene = _pendingReplacementScene;
            _pendingReplacementScene = null;

            if (!string.IsNullOrWhiteSpace(replacementScene))
            {
                // If the host is already standing in the replacement level outside the Airport,
                // targetScene is emptied so no scene switch happens. Otherwise the replacement
                // level is made available and becomes the target.
                if (!IsInAirportScene() && string.Equals(replacementScene, SceneManager.GetActiveScene().name, StringComparison.OrdinalIgnoreCase))
                {
                    targetScene = string.Empty;
                }
                else
                {
                    yield return StartCoroutine(EnsureLevelSceneAvailableRoutine(replacementScene));

                    if (!lastEnsureSceneOk)
                    {
                        SetStatus($"Could not load the level data for '{replacementScene}'.", Color.yellow, 7f);
                        ShowToast($"Load cancelled: could not load the level data for '{replacementScene}'.", Color.red, 10f);
                        yield break;
                    }

                    targetScene = replacementScene;
                }

                // A host-picked replacement is handled like a fallback, so the other players are
                // placed next to the host instead of at their saved positions.
                _loadUsedFallbackScene = true;
                _placeOthersAtHost = true;

                Logger.LogInfo($"[LoadDiag] Using the replacement level the host picked: '{replacementScene}'.");
                ShowToast($"Loading the replacement level you picked: {replacementScene}.", Color.yellow, 8f);
            }

            int pendingLoad;
            // pendingLoad is 1 when the active scene differs from the target and 0 otherwise.
            // Names are compared case-insensitively, so an active "Level_2" with a target of
            // "level_2" gives 0.
            if (!string.IsNullOrEmpty(targetScene))
            {
                var activeScene = SceneManager.GetActiveScene();
                pendingLoad = !string.Equals(activeScene.name, targetScene, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            }
            else
            {
                pendingLoad = 0;
            }

            // With Quick Load off, a scene reload is always requested, even when the target is
            // already active or no target was resolved.
            if (!enableQuickLoad && pendingLoad == 0)
            {
                pendingLoad = 1;
                Logger.LogInfo("[LoadDiag] Quick Load is disabled - forcing a full scene reload even though already in the target scene.");
            }

            // A forced reload needs a scene name, so outside the Airport the current level is
            // used. Inside the Airport, targetScene stays empty.
            if (!enableQuickLoad && pendingLoad != 0 && string.IsNullOrEmpty(targetScene) && !IsInAirportScene())
            {
                targetScene = SceneManager.GetActiveScene().name;
                Logger.LogInfo($"[LoadDiag] Forced full reload with no resolved scene - reloading the current level '{targetScene}'.");
            }

            // Leaving the Void from inside a run: run the load as a full scene reload so every client
            // resets the Void state.
            if (pendingLoad == 0 && !string.IsNullOrEmpty(targetScene) && Peak.VoidBiome.VoidBiomeActive
                && ClampSegment(envelope.metadata.currentSegment) != Segment.Void)
            {
                pendingLoad = 1;
                Logger.LogInfo("[LoadDiag] Leaving the Void from inside the run - forcing a full scene reload so every client resets the Void state.");
            }

            Logger.LogInfo($"[LoadDiag] num={pendingLoad} targetScene='{targetScene}' currentScene='{SceneManager.GetActiveScene().name}'");

            // The native bridge is used only when a scene change is pending, either the saved or
            // the live player count is above one, and the client is in a room. For example, 1
            // saved player with 3 in the room and a pending load takes the bridge, while a player
            // outside any room takes LoadSceneRoutine.
            var playersInSave = GetRequiredMatchedPlayerCount(envelope.players);
            var roomPlayers = CountCurrentRoomPlayers();
            var effectiveSaveAndLoad = pendingLoad != 0 && Math.Max(playersInSave, roomPlayers) > 1 && PhotonNetwork.InRoom;

            if (effectiveSaveAndLoad)
            {
                Logger.LogInfo($"[NativeQuicksave] Multiplayer cross-level load detected (savedPlayers={playersInSave}, liveRoomPlayers={roomPlayers}); using native Quicksave bridge instead of the local-only scene load path.");
                // If the bridge is not aborted, the code falls through to the same player-wait and
                // restore steps as the local path.
                yield return StartCoroutine(LoadCrossLevelMultiplayerViaNativeQuicksaveRoutine(envelope, targetScene, fullPath));
                if (nativeBridgeLoadAborted)
                {
                    // The scene change never started, so warping now would place everyone inside the wrong scene.
                    Logger.LogWarning("[LoadDiag] Cross-level load aborted: the scene change was not started, so players were not warped (they would have landed inside the wrong scene).");
                    yield break;
                }
            }
            else if (pendingLoad != 0)
            {
                Logger.LogInfo("[LoadDiag] Entering LoadSceneRoutine...");
                // The saved ascent is passed into the scene load; when no scene change happens, it
                // is set directly in the last branch.
                yield return StartCoroutine(LoadSceneRoutine(targetScene, envelope.metadata.ascent));
                Logger.LogInfo($"[LoadDiag] LoadSceneRoutine returned. lastSceneLoadSucceeded={lastSceneLoadSucceeded}");
                if (!lastSceneLoadSucceeded)
                {
                    SetStatus($"Failed to load scene '{targetScene}'.", Color.red, 6f);
                    yield break;
                }
            }
            else
            {
                Ascents.currentAscent =envelope.metadata.ascent;
            }

            // Recomputed after the scene step, then clamped between 1 and the number of snapshots
            // that have a name. A requirement of 4 with 3 named snapshots gives 3, and a
            // requirement of 0 gives 1. If counting throws, the unclamped value is kept.
            var requiredMatchedPlayers = GetRequiredMatchedPlayerCount(envelope.players);
            try
            {
                var savedPlayerCount = envelope.players.Count(p => p != null && !string.IsNullOrWhiteSpace(p.playerName));
                requiredMatchedPlayers = Mathf.Max(1, Mathf.Min(requiredMatchedPlayers, savedPlayerCount));
            }
            catch (Exception)
            {
            }

            // A solo restore waits up to 10 seconds for players; any larger requirement waits 15.
            var playerWaitTimeout = requiredMatchedPlayers <= 1 ? 10f : 15f;

            Logger.LogInfo($"[LoadDiag] Entering WaitForPlayersRoutine. requiredMatchedPlayers={requiredMatchedPlayers} timeoutSeconds={playerWaitTimeout} playersInSave={envelope.players.Count}");
            yield return StartCoroutine(WaitForPlayersRoutine(envelope.players, requiredMatchedPlayers, playerWaitTimeout));
            Logger.LogInfo("[LoadDiag] WaitForPlayersRoutine returned.");

            ShowMissingPlayersNotice(envelope.players);

            // Zero matched players aborts the load. Fewer than required is only logged, and the
            // load continues with those present.
            var matchedPlayers = CountMatchedPlayers(envelope.players);
            Logger.LogInfo($"[LoadDiag] CountMatchedPlayers={matchedPlayers} required={requiredMatchedPlayers}");
            if (matchedPlayers < 1)
            {
                SetStatus("No matching players were found for this save.", Color.yellow, 6f);
                yield break;
            }
            if (matchedPlayers < requiredMatchedPlayers)
            {
                Logger.LogInfo($"[LoadDiag] Only {matchedPlayers}/{requiredMatchedPlayers} saved players are ready - continuing; the others are restored at their saved positions when they join.");
            }

            // Apply the saved segment before world objects are restored.
            if (MapHandler.Exists)
            {
                // The environment is rebuilt when leaving the Void, when the displayed segment
                // index differs from the saved one, or when the save is in the Void but the Void
                // segment is not really active.
                var targetSegment = ClampSegment(envelope.metadata.currentSegment);
                var mapHandler = FindFirstObjectByType<MapHandler>();
                var preJumpSegment = mapHandler != null ? mapHandler.GetCurrentSegment() : default(Segment);
                var currentIndex = SegmentToIndex(targetSegment);
                var displayedIndex = GetActiveSegmentIndex(mapHandler);
                var voidIsAvailable = IsVoidBiomeActiveNow();
                var leavingVoid = voidIsAvailable && targetSegment != Segment.Void;
                var targetNeedsEnvironmentRebuild = leavingVoid || displayedIndex != currentIndex
                    || (targetSegment == Segment.Void && !VoidSegmentReallyActive(mapHandler));

                if (targetNeedsEnvironmentRebuild)
                {
                    // The Void is torn down or enabled before the jump, so the jump starts from
                    // the matching biome state.
                    if (leavingVoid)
                        LeaveVoidBiome(mapHandler);
                    else if (targetSegment == Segment.Void)
                        EnsureVoidBiomeObjectEnabled();

                    MapHandler.JumpToSegment(targetSegment);
                    // The jump is polled every 0.15 seconds of real time for up to 10 seconds,
                    // until both the segment index and the Void state match the target. Real time
                    // keeps the wait running while game time is scaled. An unconfirmed jump is
                    // only logged, then 0.5 seconds more are given to settle.
                    var segDeadline = Time.realtimeSinceStartup + 10f;
                    Segment observedAfterJump = preJumpSegment;
                    bool segConfirmed = false;
                    while (Time.realtimeSinceStartup < segDeadline)
                    {
                        var liveMapHandler = FindFirstObjectByType<MapHandler>();
                        observedAfterJump = liveMapHandler != null ? liveMapHandler.GetCurrentSegment() : preJumpSegment;
                        var observedIndex = GetActiveSegmentIndex(liveMapHandler);
                        if (observedIndex == currentIndex && (IsVoidBiomeActiveNow() == (targetSegment == Segment.Void)))
                        {
                            segConfirmed = true;
                            break;
                        }
                        yield return new WaitForSecondsRealtime(0.15f);
                    }
                    Logger.LogInfo($"[LoadDiag] Segment jump to {targetSegment} confirmed={segConfirmed} (observed={observedAfterJump}, index {GetActiveSegmentIndex(FindFirstObjectByType<MapHandler>())} vs target index {currentIndex}, void active={IsVoidBiomeActiveNow()}).");
                    yield return new WaitForSecondsRealtime(0.5f);
                }
            }

            UpdateGeometryCorrectionFlag(envelope, false);
            // If the live biome differs from the save, saved positions for other players are not
            // trusted, and they are moved next to the host instead.
            var liveBiomeDiffers = CheckLiveBiomeDiffersFromSave(envelope.metadata);
            if (liveBiomeDiffers)
            {
                _placeOthersAtHost = true;
            }

            // Players are warped to their saved positions before world objects are restored. Each
            // player is wrapped in its own try block, so one failure is logged and the rest still
            // warp.
            foreach (var playerSnapshot in envelope.players)
            {
                try
                {
                    var livePlayer = FindPlayer(playerSnapshot);
                    var character = livePlayer?.character;
                    if (character == null) continue;

                    var target = ResolveWarpTarget(
                        playerSnapshot.position.ToUnity(),
                        playerSnapshot.playerName,
                        character == Character.localCharacter);

                    // The local player (the host) is always warped; other players listed in
                    // _placeAtHostNames are left for the host-placement routine.
                    if (character != Character.localCharacter && _placeAtHostNames.Contains(playerSnapshot.playerName))
                        continue;   // host-elsewhere: this player is placed next to the host later, not here

                    // A character with a PhotonView and an owner is warped by an RPC sent to all
                    // clients; otherwise only the local transform is moved.
                    var view = GetPhotonView(character);
                    var owner = view != null ? view.Owner : null;
                    if (view != null && owner != null)
                        view.RPC(nameof(Character.WarpPlayerRPC), RpcTarget.All, target, false);
                    else
                        character.transform.position = target;
                }
                catch (Exception ex)
                {
                    if (enableLogs) Logger.LogWarning($"Early position warp for '{playerSnapshot.playerName}' (before world-object restore) failed: {ex.Message}");
                }
            }

            Logger.LogInfo("[LoadDiag] Entering RestoreWorldInteractablesRoutine...");
            // World interactables are restored after the segment jump and the early warps, and
            // before the per-player snapshots.
            yield return StartCoroutine(RestoreWorldInteractablesRoutine(envelope));
            Logger.LogInfo("[LoadDiag] RestoreWorldInteractablesRoutine returned.");

            var appliedCount = 0;
            // Snapshots are applied one at a time, each waiting for its coroutine; appliedCount
            // only counts players that were found.
            foreach (var snapshot in envelope.players)
            {
                var player = FindPlayer(snapshot);
                if (player == null)
                {
                    Logger.LogWarning($"Could not find player for snapshot '{snapshot.playerName}' (Actor: {snapshot.actorNumber})");
                    continue;
                }

                Logger.LogInfo($"[LoadDiag] Applying snapshot for player '{snapshot.playerName}'...");
                yield return StartCoroutine(ApplyPlayerSnapshotRoutine(player, snapshot));
                Logger.LogInfo($"[LoadDiag] Finished applying snapshot for player '{snapshot.playerName}'.");
                appliedCount++;
            }

            // Saved players that are not in the room yet are restored when they arrive.
            foreach (var snapshot in envelope.players)
            {
                // Each saved player who is still absent gets a deferred routine tagged with this
                // load's generation. These routines are started but not waited on.
                if (snapshot != null && FindPlayer(snapshot) == null)
                {
                    StartCoroutine(LateSavedPlayerRoutine(snapshot, _loadGeneration));
                }
            }

            // Set again after the snapshots are applied, so a fallback-scene load always places
            // the other players at the host.
            if (_loadUsedFallbackScene)
            {
                _placeOthersAtHost = true;
            }

            // Host placement runs before the appliedCount check, so it happens even when no
            // snapshot was applied.
            yield return StartCoroutine(PlaceNonHostPlayersAtHostRoutine(envelope));

            // With no restored players, the load stops before run metadata, the expedition,
            // weather and stats are touched.
            if (appliedCount <= 0)
            {
                SetStatus("Load finished but no players were restored.", Color.yellow, 6f);
                yield break;
            }

            // These steps run only on success, in this order: metadata, expedition adoption,
            // weather, then stats.
            RestoreRunMetadata(envelope.metadata);

            AdoptExpeditionFromLoadedFile(fullPath);
            Logger.LogInfo($"Load succeeded for '{fullPath}' ({appliedCount}/{envelope.players.Count} players).");
            TfaWeather.OnLoadSucceeded(fullPath);
            BumpStat(statLoaded);
            BumpLoadedTfaStats(fullPath);
            SetStatus($"Loaded save successfully ({appliedCount}/{envelope.players.Count} players).", Color.green, 4f);

            // A Timeout that began while the load was running is ended once the load's warps settle.
            if (IsGamePaused && _pauseStartedDuringLoad)
            {
                // The flag is cleared only when the game is still paused; the Timeout is ended
                // later by EndMidLoadTimeoutRoutine.
                _pauseStartedDuringLoad = false;
                LogInfoIfEnabled("[GamePause] The load finished while a Timeout that began mid-load was still active - ending it once the load's warps settle.");
                StartCoroutine(EndMidLoadTimeoutRoutine(envelope));
            }
        }

        private IEnumerator PlaceNonHostPlayersAtHostRoutine(SaveEnvelope envelope)
        {
            // The local character is the placement anchor; because of the master-client check in
            // LoadRoutine, this is the host whenever a room is involved.
            var host = Character.localCharacter;
            if (host == null) yield break;

            // Saved players are placed only if their name is in _placeAtHostNames; unsaved players
            // are placed only when the transport option is on. Players already placed beside the
            // host are skipped.
            var transportNonSavedPlayers = UiGetTransportNonSavedPlayers();
            var playersToPlace = new List<Photon.Realtime.Player>();
            try
            {
                foreach (var livePlayer in PhotonNetwork.PlayerList)
                {
                    if (livePlayer == null || livePlayer.IsLocal || _placedNextToHostNames.Contains(livePlayer.NickName))
                        continue;

                    // Matching against the save ignores case, so "Ann" in the room matches a
                    // snapshot named "ann".
                    var inSave = envelope.players.Any(p => p != null && string.Equals(p.playerName, livePlayer.NickName, StringComparison.OrdinalIgnoreCase));
                    var shouldPlace = inSave ? _placeAtHostNames.Contains(livePlayer.NickName) : transportNonSavedPlayers;
                    if (shouldPlace)
                        playersToPlace.Add(livePlayer);
                }
            }
            catch (Exception ex)
            {
                // A failure while listing is logged, and any players collected before it are still
                // placed.
                Logger.LogWarning($"[PlaceAtHost] Could not list players: {ex.Message}");
            }

            if (playersToPlace.Count == 0) yield break;

            // Give the host's own warp time to finish before placing others beside it.
            var waited = 0f;
            // Waits in 0.25-second steps while the host is warping, up to 8 seconds, then carries
            // on even if the host is still warping.
            while (waited < 8f && host.warping)
            {
                yield return new WaitForSecondsRealtime(0.25f);
                waited += 0.25f;
            }

            // Captured once so that every deferred placement started in this loop carries the same
            // load generation.
            var generation = _loadGeneration;
            var placedNames = new List<string>();
            for (var i = 0; i < playersToPlace.Count; i++)
            {
                var livePlayer = playersToPlace[i];
                var character = FindCharacterForPhotonPlayer(livePlayer);
                // Characters that are missing or still warping get a deferred
                // PlaceWhenReadyRoutine; the others are placed now, given their index and the
                // total count.
                if (character == null || character.warping)
                {
                    StartCoroutine(PlaceWhenReadyRoutine(livePlayer, generation));
                }
                else
                {
                    PlaceCharacterNextToHost(character, livePlayer.NickName, i, playersToPlace.Count);
                    placedNames.Add(livePlayer.NickName);
                }
            }

            // The toast names only the players placed immediately, not those handed to deferred
            // routines.
            if (placedNames.Count > 0)
            {
                ShowToast($"Placed {string.Join(", ", placedNames)} next to the host.", Color.yellow, 10f);
            }
        }
    }
}
