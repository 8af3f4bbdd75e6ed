/*
 * Loads scenes and restores saved player state across a Photon room, as part of a BepInEx plugin
 * class. A host-side load goes through TriggerNetworkedSceneLoad, which broadcasts the scene,
 * ascent and run settings. It uses the kiosk RPC or custom event 199, and OnEvent applies that
 * event on every client; if no run settings can be read, LoadSceneRoutine loads on this machine
 * only. WaitForPlayersRoutine polls the room until enough saved players are matched, then
 * ApplyPlayerSnapshotRoutine restores each player in a fixed order: revive, un-pass-out,
 * inventory, skeleton, character fields, hazards, warp, orientation, velocity and equipped item.
 * Shared state includes lastSceneLoadSucceeded, isLoading, enableLogs and _placeAtHostNames.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Zorro.Core.CLI;
using UnityEngine.UI;
using ExitGames.Client.Photon;
using System.Runtime.CompilerServices;
using Debug = UnityEngine.Debug;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Photon callback that dispatches on the event code; every other code falls through
        /// untouched. Each branch catches its own exceptions, so a malformed payload is only logged
        /// and goes no further than this handler.
        /// </summary>
        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code == SetOrientationEventCode)
            {
                try
                {
                    // Expected payload layout: [target actor number, euler angles, look values],
                    // in the same order as the arguments passed to RaiseSetOrientationEvent in
                    // ApplyPlayerSnapshotRoutine.
                    object[] data = (object[])photonEvent.CustomData;
                    int targetActor = (int)data[0];
                    // The event can reach several peers, but only the peer whose actor number was
                    // targeted applies it. Without a local player, for example outside a room, it
                    // is ignored.
                    if (PhotonNetwork.LocalPlayer == null || PhotonNetwork.LocalPlayer.ActorNumber != targetActor)
                    {
                        return;
                    }

                    Character localCharacter = Character.localCharacter;
                    if (localCharacter == null)
                    {
                        return;
                    }

                    // Orientation is written straight to the local character here, because this
                    // peer owns it.
                    localCharacter.transform.eulerAngles = (Vector3)data[1];
                    localCharacter.data.lookValues = (Vector3)data[2];
                    // Writing lookValues alone does not refresh the derived look directions. When
                    // the reflected method handle is null, the recalculation is skipped and only
                    // the raw values are set.
                    RecalculateLookDirectionsMethod?.Invoke(localCharacter, null);
                    if (enableLogs) Logger.LogInfo("[LoadDiag] Applied restored orientation to local character via SetOrientationEventCode.");
                }
                catch (Exception ex)
                {
                    Logger.LogError($"[LoadDiag] Failed to handle set-orientation event: {ex}");
                }
            }
            else if (photonEvent.Code == 199)
            {
                try
                {
                    // Only the current master client may trigger this scene load. An event from
                    // any other sender, or one arriving while no master client is known, is logged
                    // and dropped.
                    Photon.Realtime.Player masterClient = PhotonNetwork.MasterClient;
                    if (masterClient == null || photonEvent.Sender != masterClient.ActorNumber)
                    {
                        Logger.LogWarning($"[NativeQuicksave] Ignored broadcast scene load event from actor {photonEvent.Sender}, who is not the host.");
                        return;
                    }

                    // Payload layout [scene name, ascent, serialized run settings], exactly as
                    // built in TriggerNetworkedSceneLoad.
                    object[] data = (object[])photonEvent.CustomData;
                    string scene = (string)data[0];
                    int ascent = (int)data[1];
                    byte[] serializedRunSettings = (byte[])data[2];

                    Logger.LogInfo($"[NativeQuicksave] Received broadcast scene load event for '{scene}'.");

                    // Menus are closed and the switching status is set before anything loads.
                    // Ascent and run settings are applied before the load process starts, so they
                    // are already in place when the new scene begins loading.
                    MenuWindow.CloseAllWindows();
                    GameHandler.AddStatus(new SceneSwitchingStatus());
                    Ascents.currentAscent = ascent;
                    GameUtils.ApplySerializedRunSettings(serializedRunSettings);
                    // Unlike LoadSceneRoutine, which passes 0.5f, this load passes 0f as the last
                    // argument. No coroutine watches this load, so lastSceneLoadSucceeded is not
                    // touched on this path.
                    RetrievableResourceSingleton<LoadingScreenHandler>.Instance.Load(
                        LoadingScreen.LoadingScreenType.Custom,
                        null,
                        RetrievableResourceSingleton<LoadingScreenHandler>.Instance.LoadSceneProcess(scene, true, true, 0f));
                }
                catch (Exception ex)
                {
                    Logger.LogError($"[NativeQuicksave] Failed to handle broadcast scene load event: {ex}");
                }
            }
        }

        /// <summary>
        /// UI action that sends the whole room back to the Airport. The guards are checked in order
        /// and each stops with a yellow status message; only a load that passes all of them is
        /// started.
        /// </summary>
        internal void UiReturnToAirport()
        {
            // Outside a room the host check is skipped, so a solo player may always use this.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) { SetStatus("Only the host can send everyone to the Airport.", Color.yellow, 3f); return; }
            if (IsGamePaused) { SetStatus("End the Timeout before returning to the Airport.", Color.yellow, 3f); return; }
            if (isLoading) { SetStatus("Already loading - please wait.", Color.yellow, 2.5f); return; }
            // The name is compared case-insensitively, so "airport" also counts as already being
            // there.
            if (string.Equals(SceneManager.GetActiveScene().name, "Airport", StringComparison.OrdinalIgnoreCase)) { SetStatus("Already at the Airport.", Color.yellow, 2.5f); return; }
            try
            {
                SetStatus("Returning everyone to the Airport...", Color.cyan, 5f);
                // The stat is bumped before the trigger runs, so it is counted even if the trigger
                // then throws.
                BumpStat(statAirport);
                // The current ascent is passed through unchanged, so returning to the Airport
                // keeps the run's ascent.
                TriggerNetworkedSceneLoad("Airport", Ascents.currentAscent);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to return to Airport: {ex}");
                SetStatus("Failed to return to Airport.", Color.red, 4f);
            }
        }


        /// <summary>
        /// Broadcasts a scene load to every client together with the run settings. It uses the
        /// kiosk's BeginIslandLoadRPC when a kiosk exists in the current scene and Photon event 199
        /// otherwise. Without usable run settings it falls back to a load on this machine only.
        /// </summary>
        private void TriggerNetworkedSceneLoad(string targetScene, int ascent)
        {
            byte[] serializedRunSettings;
            try
            {
                serializedRunSettings = RunSettings.GetSerializedRunSettings();
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[NativeQuicksave] Could not read run settings, falling back to host-only load: {ex.Message}");
                // The fallback starts LoadSceneRoutine locally; nothing is sent to the other
                // clients on this path.
                StartCoroutine(LoadSceneRoutine(targetScene, ascent));
                return;
            }

            // A null array and a zero-length array are treated like a read failure, because the
            // receivers apply these bytes through ApplySerializedRunSettings.
            if (serializedRunSettings == null || serializedRunSettings.Length == 0)
            {
                Logger.LogWarning("[NativeQuicksave] Empty run settings, falling back to host-only load.");
                StartCoroutine(LoadSceneRoutine(targetScene, ascent));
                return;
            }

            AirportCheckInKiosk kiosk = UnityEngine.Object.FindFirstObjectByType<AirportCheckInKiosk>();
            PhotonView kioskPhotonView = kiosk != null ? kiosk.GetComponent<PhotonView>() : null;
            // A kiosk without a PhotonView cannot send the RPC, so it takes the event path just
            // like a missing kiosk.
            if (kiosk != null && kioskPhotonView != null)
            {
                Logger.LogInfo($"[NativeQuicksave] Broadcasting BeginIslandLoadRPC via kiosk for scene '{targetScene}' to all clients.");
                // RpcTarget.All includes this peer, so the host loads through the same RPC as
                // everyone else.
                kioskPhotonView.RPC("BeginIslandLoadRPC", RpcTarget.All, targetScene, ascent, serializedRunSettings);
            }
            else
            {
                Logger.LogInfo($"[NativeQuicksave] No AirportCheckInKiosk found here; broadcasting scene load via RaiseEvent for '{targetScene}' instead.");
                object[] data = new object[] { targetScene, ascent, serializedRunSettings };
                // ReceiverGroup.All also delivers the event back to the sender. The host therefore
                // runs the code-199 branch of OnEvent itself, and passes its sender check because
                // it is the master client.
                RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.All };
                // Sent reliably, so the load request is not dropped in transit.
                PhotonNetwork.RaiseEvent(199, data, options, SendOptions.SendReliable);
            }
        }


        /// <summary>
        /// Loads a scene on this machine and confirms that it actually arrived. The result is
        /// reported only through lastSceneLoadSucceeded: it is reset to false at the start and set
        /// to true only once the check below passes. A caller must therefore wait for the coroutine
        /// to finish before reading it.
        /// </summary>
        private IEnumerator LoadSceneRoutine(string sceneName, int ascent)
        {
            Logger.LogInfo($"[LoadDiag] LoadSceneRoutine started for scene '{sceneName}'.");
            lastSceneLoadSucceeded = false;

            // The starting scene's handle is kept because reloading the same scene leaves its name
            // unchanged. A new handle is the only sign, besides the loading flag, that a reload
            // took place.
            Scene routineStartScene = SceneManager.GetActiveScene();
            int routineStartHandle = routineStartScene.handle;
            bool routineSameScene = string.Equals(routineStartScene.name, sceneName, StringComparison.OrdinalIgnoreCase);
            bool routineSawLoading = false;
            float routineStartedAt = Time.realtimeSinceStartup;

            // The ascent is set before the load starts, so the new scene is loaded with it already
            // in place.
            Ascents.currentAscent = ascent;
            try
            {
                GameHandler.AddStatus(new SceneSwitchingStatus());
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not set scene switching status: " + ex.Message);
            }

            // The game's loading screen handler is the preferred path. A missing handler, or an
            // exception from it, switches to a plain SceneManager.LoadSceneAsync.
            bool usedLoadingScreen = false;
            try
            {
                LoadingScreenHandler loadingScreenHandler = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
                if (loadingScreenHandler != null)
                {
                    loadingScreenHandler.Load(
                        LoadingScreen.LoadingScreenType.Custom,
                        null,
                        loadingScreenHandler.LoadSceneProcess(sceneName, true, true, 0.5f));
                    usedLoadingScreen = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("LoadingScreenHandler load failed, using fallback load: " + ex.Message);
            }

            if (!usedLoadingScreen)
            {
                AsyncOperation operation = SceneManager.LoadSceneAsync(sceneName);
                // If the fallback load cannot be started, the routine ends with
                // lastSceneLoadSucceeded still false.
                if (operation == null)
                {
                    Logger.LogError("Could not start fallback scene load for '" + sceneName + "'.");
                    yield break;
                }

                // The fallback waits up to 45 s on unscaled time, so a time scale of 0 does not
                // stall it. When that time runs out, the verification loop below still runs with
                // its own 45 s.
                float fallbackTimeout = 45f;
                while (!operation.isDone && fallbackTimeout > 0f)
                {
                    fallbackTimeout -= Time.unscaledDeltaTime;
                    yield return null;
                }
            }

            // Verification loop: every frame it checks the active scene's name, the loading flag,
            // and whether a reload has actually happened.
            float timeout = 45f;
            while (timeout > 0f)
            {
                Scene currentScene = SceneManager.GetActiveScene();
                bool sceneMatches = string.Equals(currentScene.name, sceneName, StringComparison.OrdinalIgnoreCase);
                // On the fallback path the loading-screen flag is ignored, so loadingComplete is
                // always true there.
                bool loadingComplete = !usedLoadingScreen || !LoadingScreenHandler.loading;
                if (LoadingScreenHandler.loading)
                {
                    routineSawLoading = true;
                }
                // A scene counts as freshly loaded once the active scene reloads (new handle) or
                // the loading screen has been up at some point - NOT once it's merely done.
                bool reloadHappened = !routineSameScene || routineSawLoading || currentScene.handle != routineStartHandle;
                // Example: loading "Airport" from "Airport" makes routineSameScene true. Success
                // then needs the loading flag to have been seen at least once, or a changed scene
                // handle, together with a matching name and the flag cleared again. Loading a
                // different scene only needs the name to match and the loading to be done.
                if (sceneMatches && loadingComplete && reloadHappened)
                {
                    lastSceneLoadSucceeded = true;
                    yield break;
                }
                // A same-scene load gets 20 s to start reloading, then fails loudly with
                // an actionable hint.
                if (routineSameScene && !reloadHappened && Time.realtimeSinceStartup - routineStartedAt > 20f)
                {
                    Logger.LogWarning($"[LoadDiag] The game did not start reloading '{sceneName}' within 20 s.");
                    ShowToast("Airport Load failed: the game did not reload the level. Turn Fast Loads back on, or use Return to Airport and load from there.", Color.red, 14f);
                    yield break;
                }

                // Unscaled time is used, so a paused game with a time scale of 0 still counts
                // down.
                timeout -= Time.unscaledDeltaTime;
                yield return null;
            }

            // When the loop times out, lastSceneLoadSucceeded stays false.
            Logger.LogWarning($"Timed out waiting for scene '{sceneName}' to finish loading.");
        }
        /// <summary>
        /// Counts how many saved snapshots have a live Player counterpart. The result is 0 for a
        /// null or empty list and when no Player objects exist. Matches are not exclusive, so a
        /// single live player can satisfy several snapshots.
        /// </summary>
        private int CountMatchedPlayers(List<PlayerSnapshot> players)
        {
            if (players == null || players.Count == 0)
            {
                return 0;
            }

            Player[] currentPlayers = UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None);
            if (currentPlayers.Length == 0)
            {
                return 0;
            }

            int matched = 0;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerSnapshot snapshot = players[i];
                if (currentPlayers.Any(player =>
                {
                    // A live player without a PhotonView has no owner to compare, so it never
                    // matches.
                    PhotonView playerPhotonView = GetPhotonView(player);
                    if (playerPhotonView == null)
                    {
                        return false;
                    }
                    Photon.Realtime.Player owner = playerPhotonView.Owner;
                    // A positive saved actor number is tried first. If it is unset (0 or below) or
                    // differs, the owner's nickname is compared to the saved name, ignoring case.
                    if (snapshot.actorNumber > 0 && owner != null && owner.ActorNumber == snapshot.actorNumber)
                    {
                        return true;
                    }
                    return owner != null && string.Equals(owner.NickName, snapshot.playerName, StringComparison.OrdinalIgnoreCase);
                }))
                {
                    matched++;
                }
            }

            return matched;
        }

        /// <summary>
        /// Decides how many snapshots must be matched before a restore continues. Null entries are
        /// not counted; a count of 0 or 1 is returned as is. In a room, the host requires every
        /// saved player, while any other case requires just 1. Example: four snapshots with one
        /// null give 3 on the host and 1 on a client or offline.
        /// </summary>
        private int GetRequiredMatchedPlayerCount(List<PlayerSnapshot> players)
        {
            if (players == null || players.Count == 0)
            {
                return 0;
            }

            int count = players.Count(snapshot => snapshot != null);
            if (count <= 1)
            {
                return count;
            }

            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            {
                return count;
            }

            return 1;
        }

        /// <summary>
        /// Counts the non-null entries in the room's player dictionary, or returns 0 when there is
        /// no room or no dictionary.
        /// </summary>
        private int CountCurrentRoomPlayers()
        {
            if (PhotonNetwork.CurrentRoom?.Players == null)
            {
                return 0;
            }
            return PhotonNetwork.CurrentRoom.Players.Values.Count(pair => pair != null);
        }

        /// <summary>
        /// Polls every 0.1 s of real time until the match condition holds or the deadline passes,
        /// with the timeout raised to at least 1 s. It yields no result; reaching the deadline and
        /// being matched both simply end the routine. A caller must check the players again
        /// afterwards.
        /// </summary>
        private IEnumerator WaitForPlayersRoutine(List<PlayerSnapshot> players, int requiredMatches, float timeoutSeconds)
        {
            float deadline = Time.realtimeSinceStartup + Mathf.Max(1f, timeoutSeconds);
            float lastHeartbeat = Time.realtimeSinceStartup;
            int tickCount = 0;
            while (Time.realtimeSinceStartup < deadline)
            {
                tickCount++;
                bool matched = false;
                int matchedCount = -1;
                int roomCount = -1;
                try
                {
                    // Until any Player object exists, matched stays false and both counts keep -1,
                    // which the heartbeat logs as is.
                    int foundPlayerCount = UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None).Length;
                    if (foundPlayerCount > 0)
                    {
                        matchedCount = CountMatchedPlayers(players);
                        roomCount = CountCurrentRoomPlayers();
                        // Example with requiredMatches 3: it needs at least 3 matched snapshots
                        // and at least 3 players in the room. With 1 or fewer required, the room
                        // count is ignored.
                        matched = matchedCount >= requiredMatches && (requiredMatches <= 1 || roomCount >= requiredMatches);
                    }
                    // Heartbeat every 2s so the diagnostic log shows the wait is actually alive
                    // and how it's going, rather than going silent for the whole timeout.
                    if (Time.realtimeSinceStartup - lastHeartbeat > 2f)
                    {
                        Logger.LogInfo($"[LoadDiag] WaitForPlayersRoutine heartbeat: tick={tickCount} timeoutLeft={deadline - Time.realtimeSinceStartup:F1} foundPlayers={foundPlayerCount} matched={matchedCount}/{requiredMatches} roomPlayers={roomCount}");
                        lastHeartbeat = Time.realtimeSinceStartup;
                    }
                }
                catch (Exception ex)
                {
                    // One transient failure (e.g. a character object mid-destruction) must
                    // not abort the whole wait - other players would be left unrestored.
                    if (enableLogs) Logger.LogWarning($"WaitForPlayersRoutine: transient error while checking players, will retry: {ex.Message}");
                }

                // The loop is left as soon as the condition holds, without waiting for the next
                // tick.
                if (matched)
                {
                    break;
                }
                // A real-time wait, so a time scale of 0 does not stall the polling.
                yield return new WaitForSecondsRealtime(0.1f);
            }
            if (enableLogs) Logger.LogInfo($"[LoadDiag] WaitForPlayersRoutine exiting loop. ticks={tickCount} timeoutLeft={deadline - Time.realtimeSinceStartup:F1}");
        }


        /// <summary>
        /// Logs whether a warped character is still near its target after a delay. WaitForSeconds
        /// uses scaled time, so the delay does not elapse while the time scale is 0.
        /// </summary>
        private IEnumerator LogPositionAfterDelay(Character character, string playerName, Vector3 targetPosition, float delaySeconds)
        {
            yield return new WaitForSeconds(delaySeconds);
            // A deliberate pause can land mid-coroutine; the position checks after this
            // point don't prove a stray warp, they're just noise once paused.
            if (IsGamePaused)
            {
                yield break;
            }

            // Unity's null check also catches characters that were destroyed during the delay.
            if (character == null)
            {
                Logger.LogInfo($"[WarpDiag] '{playerName}': character was destroyed/null {delaySeconds}s after warp - can't check final position.");
                yield break;
            }
            Vector3 actualPosition = GetCharacterPosition(character);
            // A mismatch is reported when the straight-line distance exceeds 5 units or the
            // vertical gap exceeds 1.5. Example: target y=10 and actual y=12 counts as a mismatch
            // even when the horizontal position is exact.
            float distance = Vector3.Distance(actualPosition, targetPosition);
            Logger.LogInfo($"[WarpDiag] '{playerName}': {delaySeconds}s after warp - target={targetPosition}, actual={actualPosition}, distance={distance}, dy={actualPosition.y - targetPosition.y:F2}. {(distance > 5f || Mathf.Abs(actualPosition.y - targetPosition.y) > 1.5f ? "MISMATCH - something moved them after the warp, or the warp never landed." : "matches (within tolerance).")}");
        }

        /// <summary>
        /// Restores one player from a snapshot on this peer. The order matters: the vital state is
        /// fixed through RPCs first, then inventory, skeleton, character fields and hazards, then
        /// position, orientation, velocity and the equipped item. An exception at any step is
        /// logged and skips the remaining steps. The final 0.05 s real-time wait runs even after a
        /// failure, which spaces out callers that yield on this routine.
        /// </summary>
        private IEnumerator ApplyPlayerSnapshotRoutine(Player player, PlayerSnapshot snapshot)
        {
            Character character = player.character;
            // Without a character there is nothing to restore, and the routine ends before the
            // trailing wait.
            if (character == null)
            {
                yield break;
            }

            try
            {
                // If the live character is dead but the save says they should be alive,
                // revive first through the game's own RPC, which also places the
                // character at the warp target.
                bool alreadyWarpedByRevive = false;
                if (character.data.dead && snapshot.character != null && !snapshot.character.dead)
                {
                    PhotonView revivePhotonView = GetPhotonView(character);
                    if (revivePhotonView != null)
                    {
                        // The same warp target is computed again further down; here it becomes the
                        // revive position, so the revive also places the player.
                        Vector3 revivePosition = ResolveWarpTarget(snapshot.position.ToUnity(), snapshot.playerName, isLocalCharacter: character == Character.localCharacter);
                        revivePhotonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, revivePosition, false, -1);
                        // This flag makes the warp section below skip its own warp for this
                        // player.
                        alreadyWarpedByRevive = true;
                        if (enableLogs) Logger.LogInfo($"[LoadDiag] '{snapshot.playerName}' was dead but the save says they should be alive - revived via RPCA_ReviveAtPosition before restoring inventory.");
                    }
                    else if (enableLogs)
                    {
                        Logger.LogWarning($"[LoadDiag] '{snapshot.playerName}' was dead and needs reviving, but no PhotonView was found - falling back to the direct (host-local-only) field write in ApplyCharacterSnapshot, which may not reach their own client.");
                    }
                }

                // Route the un-pass-out through the game's own RPC so it reaches whoever
                // owns this character.
                if (!character.data.dead && (character.data.passedOut || character.data.fullyPassedOut)
                    && snapshot.character != null && !snapshot.character.passedOut && !snapshot.character.fullyPassedOut)
                {
                    // This step only runs for a character that is alive and passed out now while
                    // the save says they were up.
                    PhotonView unPassOutPhotonView = GetPhotonView(character);
                    if (unPassOutPhotonView != null)
                    {
                        unPassOutPhotonView.RPC("RPCA_UnPassOut", RpcTarget.All, new object[0]);
                        if (enableLogs) Logger.LogInfo($"[LoadDiag] '{snapshot.playerName}' was passed out but the save says they should be up - restored via RPCA_UnPassOut before restoring inventory.");
                    }
                    else if (enableLogs)
                    {
                        Logger.LogWarning($"[LoadDiag] '{snapshot.playerName}' was passed out and needs restoring, but no PhotonView was found - falling back to the direct (host-local-only) field write in ApplyCharacterSnapshot, which may not reach their own client.");
                    }
                }

                // ApplySkeletonState runs before ApplyCharacterSnapshot, so it sees the live dead
                // flag. ApplyHazardState runs after it, so its dead check sees the flag just
                // written from the save.
                ApplyInventory(player, character, snapshot.inventory);
                ApplySkeletonState(character, snapshot);
                ApplyCharacterSnapshot(character, snapshot.character);
                ApplyHazardState(character, snapshot);

                // The warp target is resolved again, this time for the normal warp path and for
                // the log messages.
                Vector3 target = ResolveWarpTarget(snapshot.position.ToUnity(), snapshot.playerName, isLocalCharacter: character == Character.localCharacter);
                PhotonView photonView = GetPhotonView(character);
                Photon.Realtime.Player owner = photonView != null ? photonView.Owner : null;

                // Remote players whose map layout for this load is suspect are placed next
                // to the host instead of being warped to the saved spot.
                if (character != Character.localCharacter
                    && _placeAtHostNames.Contains(snapshot.playerName)
                    && !alreadyWarpedByRevive)
                {
                    // This branch moves nothing in this routine; the character keeps its current
                    // position.
                    if (enableLogs) Logger.LogInfo($"[WarpDiag] '{snapshot.playerName}': skipping the warp to the saved position - this load's map layout is suspect, so they are placed next to the host instead.");
                }
                else if (alreadyWarpedByRevive)
                {
                    if (enableLogs) Logger.LogInfo($"[WarpDiag] '{snapshot.playerName}': skipping the separate warp - RPCA_ReviveAtPosition already warped them to {target} while reviving.");
                }
                else
                {
                    if (enableLogs) Logger.LogInfo($"[WarpDiag] '{snapshot.playerName}': target warp position={target}, current position before warp={GetCharacterPosition(character)}, hasPhotonView={photonView != null}, hasOwner={owner != null}.");

                    // Use the game's own WarpPlayerRPC when there's a proper owner.
                    if (photonView != null && owner != null)
                    {
                        // With an owner, WarpPlayerRPC goes to every client, so the owning client
                        // also moves the character.
                        photonView.RPC("WarpPlayerRPC", RpcTarget.All, new object[] { target, false });
                    }
                    else
                    {
                        // Without an owner, only this peer's transform is moved.
                        character.transform.position = target;
                    }

                    // Log where the character ends up a couple of seconds later, to distinguish
                    // "the warp happened then something moved them" (target vs. actual mismatch
                    // now) from "the warp never actually landed" (actual == before-warp now).
                    if (enableLogs)
                    {
                        // Two delayed checks, at 2 s and 6 s, show whether the character drifted
                        // after the warp or never landed. They run only when logging is on.
                        StartCoroutine(LogPositionAfterDelay(character, snapshot.playerName, target, 2f));
                        StartCoroutine(LogPositionAfterDelay(character, snapshot.playerName, target, 6f));

                        // Also log where this character ended up relative to the other characters.
                        StartCoroutine(LogCharacterSpreadAfterWarp(character, snapshot.playerName, "load", target));
                    }

                    // Scheduled after every warp through this section, but not for revive-only or
                    // place-at-host players.
                    SchedulePostWarpProxySnap();
                }

                // Rotation and look direction are written directly for an owned character
                // (or one without a PhotonView).
                if (photonView != null && photonView.IsMine)
                {
                    // Euler angles and look values are written directly, and the look directions
                    // are then recalculated from the new values.
                    character.transform.eulerAngles = snapshot.rotation.ToUnity();
                    if (snapshot.character != null)
                        character.data.lookValues = snapshot.character.lookValues.ToUnity();
                    RecalculateLookDirectionsMethod?.Invoke(character, null);
                }
                else if (photonView == null)
                {
                    // Without a PhotonView only the euler angles are set; the live look values are
                    // left as they are.
                    character.transform.eulerAngles = snapshot.rotation.ToUnity();
                }
                else if (owner != null)
                {
                    // Remote character: the game's own RPCs can't carry orientation, so send
                    // it via a dedicated Photon event, applied only by the owning player.
                    RaiseSetOrientationEvent(owner.ActorNumber, snapshot.rotation.ToUnity(), (snapshot.character != null) ? snapshot.character.lookValues.ToUnity() : character.data.lookValues);
                }
                // Velocity and the equipped selection come after the warp and orientation.
                ApplyCharacterVelocity(character, snapshot.velocity, snapshot.angularVelocity);
                ApplyEquippedSelection(player, character, snapshot.inventory);
            }
            catch (Exception ex)
            {
                if (enableLogs) Logger.LogWarning($"ApplyPlayerSnapshotRoutine failed for '{snapshot.playerName}': {ex}");
            }
            yield return new WaitForSecondsRealtime(0.05f);
        }

        /// <summary>
        /// Returns the live petrify amount clamped to 0..100, or 0 when there is no character or
        /// data, or on any exception. Example: 130 becomes 100 and -5 becomes 0.
        /// </summary>
        private static int ReadPetrifyAmount(Character character)
        {
            try
            {
                return character != null && character.data != null ? Mathf.Clamp(character.data.petrifyAmount, 0, 100) : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns a new list holding the stuck thorn indices, independent of the live list. It is
        /// empty when any reference is missing or reading fails.
        /// </summary>
        private static List<ushort> ReadStuckThornIndices(Character character)
        {
            List<ushort> result = new List<ushort>();
            try
            {
                List<ushort> list = character != null && character.refs != null && character.refs.afflictions != null
                    ? character.refs.afflictions.thornData.stuckThornIndices
                    : null;
                if (list != null)
                {
                    result.AddRange(list);
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Writes the saved thorns and petrify amount into reconnect data, but only when the
        /// snapshot recorded hazard state.
        /// </summary>
        private static void ApplyHazardStateToReconnectData(ref ReconnectData data, PlayerSnapshot snapshot)
        {
            if (snapshot == null || !snapshot.hazardStateSaved)
            {
                return;
            }

            try
            {
                // The thorn state is assigned directly and survives even if the petrify write
                // below fails. A null saved list becomes an empty one.
                data.thornState = new ThornSyncData
                {
                    stuckThornIndices = new List<ushort>(snapshot.stuckThornIndices ?? new List<ushort>())
                };

                // petrify is not publicly accessible on ReconnectData, so it is set via reflection.
                object boxed = data;

                FieldInfo petrifyField = typeof(ReconnectData).GetField("petrify", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (petrifyField != null)
                {
                    // Convert.ChangeType converts the clamped int to whatever numeric type the
                    // member has.
                    petrifyField.SetValue(boxed, Convert.ChangeType(Mathf.Clamp(snapshot.petrifyAmount, 0, 100), petrifyField.FieldType));
                    data = (ReconnectData)boxed;
                    // Returning here skips the property path once the field has been written.
                    return;
                }

                // Fallback in case the member is a writable property rather than a field.
                PropertyInfo petrifyProperty = typeof(ReconnectData).GetProperty("petrify", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // If neither a field nor a writable property exists, only the thorn state is
                // written.
                if (petrifyProperty != null && petrifyProperty.CanWrite)
                {
                    petrifyProperty.SetValue(boxed, Convert.ChangeType(Mathf.Clamp(snapshot.petrifyAmount, 0, 100), petrifyProperty.PropertyType), null);
                    data = (ReconnectData)boxed;
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[HazardDiag] Could not put petrify/thorns into the reconnect data: {ex.Message}");
            }
        }

        /// <summary>
        /// Makes a live character's thorns, petrify and poison match the snapshot. Dead characters
        /// are skipped. A peer that owns the character, or a character without a PhotonView,
        /// applies everything directly; for a remote owner, thorns are only removed and petrify is
        /// sent to the owner.
        /// </summary>
        private static void ApplyHazardState(Character character, PlayerSnapshot snapshot)
        {
            try
            {
                if (character == null || character.data == null || character.refs == null || character.refs.afflictions == null || snapshot == null || character.data.dead)
                {
                    return;
                }

                CharacterAfflictions afflictions = character.refs.afflictions;
                PhotonView photonView = GetPhotonView(character);
                // A character without a PhotonView is treated as owned by this peer.
                bool isOwnCharacter = photonView == null || photonView.IsMine;

                // Thorns: pull every live thorn off, then re-add the saved ones on the owning peer.
                List<ushort> liveThorns = afflictions.thornData.stuckThornIndices;
                int removedCount = 0;
                if (liveThorns != null && liveThorns.Count > 0)
                {
                    // Iterating over a copy means that removing thorns does not change the
                    // collection being enumerated.
                    foreach (ushort index in liveThorns.ToArray())
                    {
                        afflictions.RemoveThornRPC(index, false);
                        removedCount++;
                    }
                }

                int addedCount = 0;
                // When hazard state was not saved, all thorns are still removed but none are added
                // back.
                if (snapshot.hazardStateSaved && isOwnCharacter && snapshot.stuckThornIndices != null)
                {
                    foreach (ushort index in snapshot.stuckThornIndices)
                    {
                        afflictions.AddThorn(-1, index, true);
                        addedCount++;
                    }
                }

                if (snapshot.hazardStateSaved)
                {
                    // Set directly on the owning peer; a remote owner is asked to apply it itself.
                    int petrifyAmount = Mathf.Clamp(snapshot.petrifyAmount, 0, 100);
                    if (isOwnCharacter)
                    {
                        character.data.SetPetrify(petrifyAmount);
                    }
                    else
                    {
                        Photon.Realtime.Player owner = photonView != null ? photonView.Owner : null;
                        if (photonView != null && owner != null)
                        {
                            // The RPC goes only to the owning player, who applies the amount on
                            // their own client.
                            photonView.RPC("RPC_SyncPetrify", owner, new object[] { petrifyAmount });
                        }
                    }
                }

                // Poison can only be cleared on the owning peer.
                if (isOwnCharacter)
                {
                    afflictions.ClearPoisonAfflictions();
                }

                LogInfoIfEnabled($"[HazardDiag] '{snapshot.playerName}' ({(isOwnCharacter ? "own" : "remote")} character): removed {removedCount} stuck thorn(s), re-added {addedCount}, petrify {(snapshot.hazardStateSaved ? snapshot.petrifyAmount.ToString() : "reset by status restore")}, venom clear " +
                    (isOwnCharacter ? "done" : "not possible for a remote player") + ".");
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[HazardDiag] Could not restore hazard state: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets the skeleton flag to the saved value. It does nothing when the save did not record
        /// it, the character is dead, or the value already matches.
        /// </summary>
        private static void ApplySkeletonState(Character character, PlayerSnapshot snapshot)
        {
            try
            {
                if (character == null || character.data == null || snapshot == null || !snapshot.skeletonStateSaved)
                {
                    return;
                }

                // No-op when the save and the respawn already agree.
                if (character.data.dead || character.data.isSkeleton == snapshot.isSkeleton)
                {
                    return;
                }

                character.data.SetSkeleton(snapshot.isSkeleton);
                LogInfoIfEnabled($"[SkeletonDiag] '{snapshot.playerName}': set skeleton={snapshot.isSkeleton} to match the save.");
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[SkeletonDiag] Could not restore skeleton state: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the saved vitals, movement flags and stamina directly onto this peer's copy of
        /// the character, then hands statuses and checkpoint flags to their own helpers. A null
        /// character or snapshot changes nothing.
        /// </summary>
        private void ApplyCharacterSnapshot(Character character, CharacterSnapshot snapshot)
        {
            if (character == null || snapshot == null)
            {
                return;
            }

            character.data.dead = snapshot.dead;
            // passedOut and fullyPassedOut are both restored from the save.
            character.data.passedOut = snapshot.passedOut;
            character.data.fullyPassedOut = snapshot.fullyPassedOut;
            character.data.isGrounded = snapshot.isGrounded;
            // Climbing flags are always cleared rather than restored from the save.
            character.data.isClimbing = false;
            character.data.isRopeClimbing = false;
            character.data.isVineClimbing = false;
            character.data.isSprinting = snapshot.isSprinting;
            character.data.currentStamina = snapshot.currentStamina;
            // Extra stamina is set through the character's method rather than a field write.
            character.SetExtraStamina(snapshot.extraStamina);
            character.data.sinceGrounded = snapshot.sinceGrounded;
            ApplyCharacterStatuses(character, snapshot.statuses);
            ApplyCharacterCheckpointFlags(character, snapshot.checkpointFlagPaths);
        }

        /// <summary>
        /// Restores affliction statuses from their saved names. The owning peer sets the exact
        /// values and pushes them to everyone, while a remote owner receives a per-status delta
        /// instead.
        /// </summary>
        private static void ApplyCharacterStatuses(Character character, List<CharacterStatusSnapshot> statusSnapshots)
        {
            if (character == null || character.refs == null || character.refs.afflictions == null)
            {
                return;
            }

            CharacterAfflictions afflictions = character.refs.afflictions;
            // The array length comes from the live status array, or from the enum's member count
            // when that array is null, so indices line up with the STATUSTYPE values.
            int statusCount = afflictions.currentStatuses != null
                ? afflictions.currentStatuses.Length
                : Enum.GetNames(typeof(CharacterAfflictions.STATUSTYPE)).Length;

            // Build the full intended status array first.
            float[] statusArray = new float[statusCount];

            if (statusSnapshots != null)
            {
                for (int i = 0; i < statusSnapshots.Count; i++)
                {
                    CharacterStatusSnapshot saved = statusSnapshots[i];
                    if (saved == null || string.IsNullOrWhiteSpace(saved.statusType))
                    {
                        continue;
                    }

                    // Names are parsed ignoring case. Unknown names and types listed in
                    // SkippedSavedStatuses are dropped, so those statuses end up at 0.
                    if (!Enum.TryParse(saved.statusType, ignoreCase: true, out CharacterAfflictions.STATUSTYPE statusType) || SkippedSavedStatuses.Contains(statusType))
                    {
                        continue;
                    }

                    int statusIndex = (int)statusType;
                    // Indices beyond the array are ignored rather than allowed to throw.
                    if (statusIndex >= statusCount)
                    {
                        continue;
                    }

                    // Negative amounts are clamped to 0. If a type appears twice, the later entry
                    // wins.
                    statusArray[statusIndex] = Mathf.Max(0f, saved.amount);
                }
            }

            PhotonView photonView = GetPhotonView(character);
            bool isOwnCharacter = photonView == null || photonView.IsMine;
            if (isOwnCharacter)
            {
                // Own character: the statuses become exactly what the save recorded,
                // including zeros, then the whole set is pushed to everyone.
                afflictions.ClearAllStatus(false, false);
                for (int i = 0; i < statusArray.Length; i++)
                {
                    if (statusArray[i] > 0f)
                    {
                        afflictions.SetStatus((CharacterAfflictions.STATUSTYPE)i, statusArray[i], false);
                    }
                }
                // A single push sends the complete new set after all of the individual writes.
                afflictions.PushStatuses(null);
            }
            else
            {
                // Remote characters are owned by another peer: send a per-status delta
                // against the current values to that owner.
                float[] currentRemote = afflictions.currentStatuses;
                // Example: saved 0.4 against a current 0.1 sends +0.3; a status missing from the
                // save against a current 0.2 sends -0.2.
                float[] deltaArray = new float[statusCount];
                for (int i = 0; i < statusCount; i++)
                {
                    float current = (currentRemote != null && i < currentRemote.Length) ? currentRemote[i] : 0f;
                    deltaArray[i] = statusArray[i] - current;
                }

                try
                {
                    // photonView is always non-null here, because a null view counts as an own
                    // character. The RPC goes only to the owner.
                    photonView.RPC("RPC_ApplyStatusesFromFloatArray", photonView.Owner, new object[] { deltaArray });
                }
                catch (Exception ex)
                {
                    // A static method, so logging goes through Instance, and only when both the
                    // instance exists and logging is enabled.
                    if (Instance != null && Instance.enableLogs) Instance.Logger.LogWarning("ApplyCharacterStatuses: failed to send status delta RPC for '" + character.characterName + "': " + ex.Message);
                }
            }
        }
    }
}
