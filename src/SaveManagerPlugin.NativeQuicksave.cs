/*
 * Restores a saved multiplayer run by turning a save envelope into the game's internal quicksave
 * data, then sends the whole room to a level and waits for the level and its players to arrive.
 * TryInstallNativeQuicksaveData fills Quicksave's non-public SaveData, RunProgress and
 * PlayerRunData types by reflection, and sets ShouldUseSaveData only after every record is built.
 * Scene changes reach every client either through the kiosk's BeginIslandLoadRPC or through event
 * code 199, which OnEvent accepts only from the master client. LoadSceneRoutine then polls until
 * the target scene is active and stores the outcome in lastSceneLoadSucceeded.
 * WaitForPlayersRoutine matches live Player objects to saved snapshots by actor number or
 * nickname, and a separate orientation event sets one client's facing and look values remotely.
 */
using System;

using System.Collections;

using System.Collections.Generic;



using System.Linq;

using System.Reflection;

using System.Runtime.CompilerServices;

using System.Security.Cryptography;


using UnityEngine;

using UnityEngine.SceneManagement;

using UnityEngine.UI;

using Zorro.Core;

using BepInEx;

using BepInEx.Configuration;

using ExitGames.Client.Photon;

using HarmonyLib;

using Newtonsoft.Json;

using Photon.Pun;

using Photon.Realtime;

using Peak;

using Peak.Network.NetCode;

using TMPro;

using Object = UnityEngine.Object;

using Time = UnityEngine.Time;



namespace GarreLor

{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback

    {

        // Builds a Quicksave.SaveData from our expedition save (plus clean records for live players missing from it)

        // and installs it as Quicksave's pending save data via reflection.



        private bool TryInstallNativeQuicksaveData(SaveEnvelope envelope, string targetScene, out string failReason)



        {



            // Every return path either sets failReason and returns false, or leaves it null and
            // returns true; the null start makes the success case explicit.
            failReason = null;



            // Only snapshots with a user ID can be kept, because each quicksave record is keyed by
            // a hash of that ID; null entries and entries without an ID are dropped here.
            var wanted = envelope.players.Where(p => p != null && !string.IsNullOrEmpty(p.userId)).ToList();



            if (wanted.Count == 0)



            {



                failReason = "No players in this save have a stored user ID (this save predates UserID capture - resave to enable this).";



                return false;



            }



            // The host's own record must be present in the save.



            string localUserId;



            try



            {



                localUserId = Session.AuthValues.UserId;



            }



            catch (Exception ex)



            {



                failReason = "Could not read local user ID: " + ex.Message;



                return false;



            }



            // The host must have a record of its own, matched by exact ordinal user ID. The anchor
            // lookup further down relies on this check to find a match with First.
            if (string.IsNullOrEmpty(localUserId) || !wanted.Any(p => string.Equals(p.userId,



                    localUserId, StringComparison.Ordinal)))



            {



                failReason = "Could not find the host's own saved player record by user ID.";



                return false;



            }



            // SaveData and PlayerRunData are non-public nested types of Quicksave, so they can
            // only be reached by name. A null result stops the method before any instance is
            // built.
            var quicksaveType = typeof(Quicksave);



            var saveDataType = quicksaveType.GetNestedType("SaveData", BindingFlags.NonPublic);



            var playerRunDataType = quicksaveType.GetNestedType("PlayerRunData", BindingFlags.NonPublic);



            if (saveDataType == null || playerRunDataType == null)



            {



                failReason = "Could not locate Quicksave's internal save types via reflection (game version may have changed).";



                return false;



            }



            try



            {



                var runType = typeof(Quicksave.RunProgress);



                // The struct is held as one boxed object, so each reflection write and the final
                // store into SaveData all refer to the same instance and not to separate copies.
                object runBoxed = default(Quicksave.RunProgress);



                // A new GUID gives the restored run its own run ID, separate from the run that was
                // saved.
                ReflectionSetField(runBoxed, runType, "runId", Guid.NewGuid().ToString());



                ReflectionSetField(runBoxed, runType, "runTimer", envelope.metadata.runTimeSeconds ?? 0f);



                ReflectionSetField(runBoxed, runType, "timeOfDay", envelope.metadata.timeOfDay ?? 0f);



                // Resume in the target level.



                ReflectionSetField(runBoxed, runType, "levelName", targetScene);



                // The saved segment number is narrowed to a byte before the cast to Segment, so
                // the enum's value comes from the low byte of the stored number.
                ReflectionSetField(runBoxed, runType, "biomeReached", (Segment)(byte)envelope.metadata.currentSegment);



                ReflectionSetField(runBoxed, runType, "ascent", envelope.metadata.ascent);



                // Restore each spawner's spawn history so items aren't spawned a second time.



                var spawnRecordType = runType.GetNestedType("SpawnHistory", BindingFlags.NonPublic);



                var spawnHistoryListType = typeof(List<>).MakeGenericType(spawnRecordType);

                // The list has to be built through reflection because its element type,
                // SpawnHistory, is only known at runtime.
                var spawnHistoryList = Activator.CreateInstance(spawnHistoryListType);

                var spawnHistoryAdd = spawnHistoryListType.GetMethod("Add");



                if (envelope.spawnHistory != null)

                {

                    foreach (var snapshot in envelope.spawnHistory)

                    {

                        // Entries without a spawner ID cannot be keyed, so they are skipped; they
                        // do not cause the whole install to fail.
                        if (snapshot == null || string.IsNullOrEmpty(snapshot.spawnerId)) continue;



                        Hash128 spawnerId;

                        // A spawner ID that cannot be parsed costs only that spawner's history.
                        // The warning is logged and the loop moves on to the next snapshot.
                        try

                        {

                            spawnerId = Hash128.Parse(snapshot.spawnerId);

                        }

                        catch (Exception ex)

                        {

                            Logger.LogWarning($"Could not parse spawner ID '{snapshot.spawnerId}', skipping its spawn history: {ex.Message}");

                            continue;

                        }



                        // A snapshot whose items list is null becomes an empty record array. The
                        // spawner is still recorded, just with no spawned items.
                        var itemCount = snapshot.items?.Count ?? 0;



                        var records = new SpawnedItemTracker.SpawnRecord[itemCount];

                        for (var i = 0; i < itemCount; i++)

                        {

                            var item = snapshot.items[i];

                            records[i] = new SpawnedItemTracker.SpawnRecord

                            {
                                itemId = item.itemId,
                                position = item.position.ToUnity(),
                                rotation = Quaternion.Euler(item.rotationEuler.ToUnity())

                            };

                        }



                        // Each SpawnHistory pairs the parsed Hash128 spawner ID with the rebuilt
                        // records, then is appended by invoking List.Add through reflection.
                        var spawnRecord = Activator.CreateInstance(spawnRecordType);

                        ReflectionSetField(spawnRecord, spawnRecordType, "spawnerId", spawnerId);

                        ReflectionSetField(spawnRecord, spawnRecordType, "spawnedItems", records);

                        spawnHistoryAdd.Invoke(spawnHistoryList, new[] { spawnRecord });

                    }

                }



                Logger.LogInfo($"[NativeQuicksave] Installed spawn history for {((ICollection)spawnHistoryList).Count} spawner(s) (prevents duplicate item spawns).");

                ReflectionSetField(runBoxed, runType, "spawnHistory", spawnHistoryList);



                // Open luggage and loose items start as empty lists instead of being restored from
                // the envelope.
                ReflectionSetField(runBoxed, runType, "openLuggageViewIds", new List<int>());



                ReflectionSetField(runBoxed, runType, "looseItems", new List<SpawnedItemTracker.SpawnRecord>());



                // The lobby mode follows the current session: OfflineLobby when Session.IsOffline
                // is true, otherwise NormalLobby.
                ReflectionSetProperty(runBoxed, runType, "LobbyType",

                    Session.IsOffline ? Quicksave.LobbyMode.OfflineLobby : Quicksave.LobbyMode.NormalLobby);



                // Build one record per player (hashed id + per-player reconnect data).



                var playerRunDataListType = typeof(List<>).MakeGenericType(playerRunDataType);



                var playersList = Activator.CreateInstance(playerRunDataListType);



                var playerListAdd = playerRunDataListType.GetMethod("Add");



                byte[] achievementDataBytes;



                // One fresh achievement-progress blob is built up front and then shared by every
                // player record. If it cannot be built, an empty byte array stands in, so this
                // step never aborts the install.
                try



                {



                    var freshAchievements = SerializableRunBasedValues.ConstructNew();



                    achievementDataBytes = CustomTypeRPCSerialization.SerializeAchievementProgress(freshAchievements);



                }



                catch (Exception ex)



                {



                    Logger.LogWarning("Could not build a fresh achievement-progress placeholder, using empty bytes instead: "



                                      + ex.Message);



                    achievementDataBytes = Array.Empty<byte>();



                }



                // The list starts as a copy of the saved players, so any extra records added for
                // live players do not change wanted, which the duplicate check below still reads.
                // The synthetic-name list is cleared on every call, so it only ever names players
                // added by this install.
                var snapshotsToUse = new List<PlayerSnapshot>(wanted);
                _syntheticPlayerNames.Clear();
                try
                {
                    // This cannot fail to find a match, because the host's ID was already required
                    // to be present in wanted.
                    var anchorSnapshot = wanted.First(p => string.Equals(p.userId, localUserId, StringComparison.Ordinal));

                    // Live players are only considered when UiGetTransportNonSavedPlayers returns
                    // true; otherwise the loop runs over an empty array and only saved players get
                    // records.
                    foreach (var livePlayer in UiGetTransportNonSavedPlayers() ? PhotonNetwork.PlayerList : new Photon.Realtime.Player[0])
                    {
                        if (livePlayer == null || livePlayer.IsLocal) continue;

                        var liveUserId = livePlayer.UserId;
                        if (string.IsNullOrEmpty(liveUserId))
                        {
                            Logger.LogWarning($"[NativeQuicksave] Live player '{livePlayer.NickName}' has no user id - cannot create a record for them.");
                            continue;
                        }

                        // A live player who already has a saved record keeps that record, so no
                        // one gets two entries.
                        if (wanted.Any(p => string.Equals(p.userId, liveUserId, StringComparison.Ordinal))) continue; // already has a record

                        // The added record places the missing player at the host's saved position
                        // and rotation, with an empty character and inventory snapshot.
                        snapshotsToUse.Add(new PlayerSnapshot
                        {
                            playerName = livePlayer.NickName,
                            actorNumber = livePlayer.ActorNumber,
                            userId = liveUserId,
                            position = anchorSnapshot.position,
                            rotation = anchorSnapshot.rotation,
                            character = new CharacterSnapshot(),
                            inventory = new InventorySnapshot()
                        });
                        _syntheticPlayerNames.Add(livePlayer.NickName);
                        Logger.LogInfo($"[NativeQuicksave] '{livePlayer.NickName}' is not in this save - adding a clean record for them.");
                    }

                    // The toast wording follows the count: with one name it reads "is not in this
                    // save", with two or more it reads "are not in this save".
                    if (_syntheticPlayerNames.Count > 0)
                    {
                        ShowToast(string.Join(", ", _syntheticPlayerNames) + " " + (_syntheticPlayerNames.Count == 1 ? "is" : "are")
                                  + " not in this save - restoring as a fresh scout at the host.", Color.yellow, 10f);
                    }
                }
                catch (Exception joinEx)
                {
                    // If anything fails while adding live players, only that step is abandoned.
                    // The install still goes ahead with the saved players and any records added
                    // before the failure.
                    Logger.LogWarning($"[NativeQuicksave] Could not add records for players missing from the save: {joinEx.Message}");
                }



                foreach (var snap in snapshotsToUse)



                {



                    byte[] reconnectBytes;



                    try



                    {



                        // If building or serializing a player's reconnect data fails, only that
                        // player is dropped. The count check below stops the install only when no
                        // player survives this loop.
                        var data = BuildReconnectDataForPlayer(snap, envelope.metadata);

                        reconnectBytes = data.Serialize();



                    }



                    catch (Exception ex)



                    {



                        Logger.LogWarning($"Failed to serialize reconnect data for '{snap.playerName}', skipping them: {ex}");



                        continue;



                    }



                    var playerRunData = Activator.CreateInstance(playerRunDataType);



                    // A null hash is stored as an empty string, so the HashedUserId property is
                    // always given a non-null value.
                    var hashedId = HashUserIdForQuicksave(snap.userId) ?? string.Empty;



                    ReflectionSetProperty(playerRunData, playerRunDataType, "HashedUserId", hashedId);
                    // Math.Min keeps the log preview from throwing on hashes shorter than eight
                    // characters; an empty hash prints an empty preview with length 0.
                    Logger.LogInfo($"[NativeQuicksave] Player record '{snap.playerName}': hashed user id {hashedId.Substring(0, Math.Min(8, hashedId.Length))}... (length {hashedId.Length}).");



                    ReflectionSetField(playerRunData, playerRunDataType, "reconnectData", reconnectBytes);



                    ReflectionSetField(playerRunData, playerRunDataType, "achievementData", achievementDataBytes);



                    playerListAdd.Invoke(playersList, new[] { playerRunData });



                }



                // Count is read through reflection for the same reason the list was built that
                // way: its element type is only known at runtime.
                var playerCount = (int)playerRunDataListType.GetProperty("Count").GetValue(playersList);



                if (playerCount == 0)



                {



                    failReason = "Failed to build any player records for the native quicksave.";



                    return false;



                }



                var saveDataBoxed = Activator.CreateInstance(saveDataType);



                // Use the game's own current save version when it can be read; 4 is the fallback.



                var savedVersion = 4;



                // The version is only read when k_CurrentVersion is a compile-time constant
                // (IsLiteral). Any lookup or cast failure is swallowed and the default stays in
                // place.
                try



                {



                    var versionField = saveDataType.GetField("k_CurrentVersion",



                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);



                    if (versionField != null && versionField.IsLiteral) savedVersion = (int)versionField.GetRawConstantValue();



                }



                catch (Exception) { }



                ReflectionSetField(saveDataBoxed, saveDataType, "version", savedVersion);



                // Raw app version string stored with the quicksave.



                ReflectionSetField(saveDataBoxed, saveDataType, "rawAppVersion", Application.version);



                ReflectionSetField(saveDataBoxed, saveDataType, "run", runBoxed);



                byte[] serializedRunSettings;



                try



                {



                    serializedRunSettings = RunSettings.GetSerializedRunSettings();



                }



                catch (Exception ex)



                {



                    failReason = "Could not read live run settings: " + ex.Message;



                    Logger.LogError($"TryInstallNativeQuicksaveData failed reading run settings: {ex}");



                    return false;



                }



                // A null or empty result from GetSerializedRunSettings fails the install, just as
                // a thrown exception does a few lines above.
                if (serializedRunSettings == null || serializedRunSettings.Length == 0)



                {



                    failReason = "Could not read valid run settings from the current scene (GameUtils not available here yet).";



                    return false;



                }



                ReflectionSetField(saveDataBoxed, saveDataType, "runSettings", serializedRunSettings);



                ReflectionSetField(saveDataBoxed, saveDataType, "playerSaves", playersList);
                // This check only logs whether the host's record hash matches the hash the game
                // reports. A mismatch, or an exception, never stops the install.
                try
                {
                    var expectedHostHash = HashUserIdForQuicksave(localUserId);
                    var gameHostHash = TryGetGamePlatformHashedUserId();
                    Logger.LogInfo($"[NativeQuicksave] Host record hash {(expectedHostHash != null && expectedHostHash.Length >= 8 ? expectedHostHash.Substring(0, 8) : "?")}..., game platform hash {(gameHostHash != null && gameHostHash.Length >= 8 ? gameHostHash.Substring(0, 8) : "unavailable")}... match={string.Equals(expectedHostHash, gameHostHash, StringComparison.Ordinal)}.");
                }
                catch (Exception hashEx)
                {
                    Logger.LogInfo($"[NativeQuicksave] Host hash check skipped: {hashEx.Message}");
                }



                // Quicksave's static state is only written here, after every check has passed. Any
                // earlier return leaves _loadedData, _hasLoadedData and ShouldUseSaveData exactly
                // as they were.
                ReflectionSetStaticField(quicksaveType, "_loadedData", saveDataBoxed);



                ReflectionSetStaticField(quicksaveType, "_hasLoadedData", true);



                Quicksave.ShouldUseSaveData = true;



            }



            catch (Exception ex)



            {



                failReason = "Failed to build/install native quicksave state via reflection: " + ex.Message;



                Logger.LogError($"TryInstallNativeQuicksaveData failed: {ex}");



                return false;



            }



            return true;



        }



        /// <summary>
        /// Asks one client to apply a facing and a set of look values. Every client receives the
        /// event, including the sender, and OnEvent keeps it only on the client whose local actor
        /// number equals targetActorNumber.
        /// </summary>
        private void RaiseSetOrientationEvent(int targetActorNumber, Vector3 eulerAngles, Vector3 lookValues)



        {



            // The payload order (actor number, euler angles, look values) is the order OnEvent
            // reads back by index. The look values travel as a Vector3.
            var payload = new object[] { targetActorNumber, eulerAngles, lookValues };



            var options = new RaiseEventOptions { Receivers = ReceiverGroup.All };



            PhotonNetwork.RaiseEvent(SetOrientationEventCode, payload, options, SendOptions.SendReliable);



        }



        /// <summary>
        /// Handles two custom Photon events: the orientation event, and event code 199, which
        /// carries the broadcast scene load that TriggerNetworkedSceneLoad sends. Any other code is
        /// ignored. Each branch catches its own exceptions and logs them, so a malformed payload
        /// never throws out of the callback.
        /// </summary>
        public void OnEvent(EventData photonEvent)



        {



            if (photonEvent.Code == SetOrientationEventCode)



            {



                try



                {



                    var data = (object[])photonEvent.CustomData;



                    var targetActorNumber = (int)data[0];



                    // The event goes to all receivers, so every client except the target returns
                    // here. A client with no local character also returns without doing anything.
                    if (PhotonNetwork.LocalPlayer == null ||



                        PhotonNetwork.LocalPlayer.ActorNumber != targetActorNumber) return;



                    var localCharacter = Character.localCharacter;



                    if (localCharacter == null) return;



                    localCharacter.transform.eulerAngles = (Vector3)data[1];



                    // The payload value is unboxed as the Vector3 it was sent as, then converted
                    // to Vector2, which keeps only x and y.
                    localCharacter.data.lookValues = (Vector2)(Vector3)data[2];



                    // The conditional call skips the recalculation if
                    // RecalculateLookDirectionsMethod is null. The new look values are still
                    // stored in that case.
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



                    var masterClient = PhotonNetwork.MasterClient;

                    // Only the current master client may trigger this scene load. Because the
                    // event is sent to all receivers, the host also handles its own broadcast
                    // through this path.
                    if (masterClient == null || photonEvent.Sender != masterClient.ActorNumber)

                    {

                        Logger.LogWarning($"[NativeQuicksave] Ignoring broadcast scene load event from actor {photonEvent.Sender}, who is not the host.");

                        return;

                    }



                    // The payload layout is scene name, ascent, then serialized run settings,
                    // matching what TriggerNetworkedSceneLoad sends.
                    var data = (object[])photonEvent.CustomData;



                    var targetScene = (string)data[0];



                    var ascent = (int)data[1];



                    var runSettings = (byte[])data[2];



                    Logger.LogInfo($"[NativeQuicksave] Received broadcast scene load event for '{targetScene}'.");



                    // Ascent and run settings are applied before the load starts, so the new scene
                    // comes up with the host's values.
                    MenuWindow.CloseAllWindows();



                    GameHandler.AddStatus(new SceneSwitchingStatus());



                    Ascents.currentAscent = ascent;



                    GameUtils.ApplySerializedRunSettings(runSettings);



                    RetrievableResourceSingleton<LoadingScreenHandler>.Instance.Load(



                        LoadingScreen.LoadingScreenType.Basic, null,



                        RetrievableResourceSingleton<LoadingScreenHandler>.Instance.LoadSceneProcess(targetScene, true, true, 0f));



                }



                catch (Exception ex)



                {



                    Logger.LogError($"[NativeQuicksave] Failed to handle broadcast scene load event: {ex}");



                }



            }



        }



        /// <summary>
        /// Host-only action that sends the whole room to the Airport scene. The checks run in this
        /// order: host, pause, loading, already at the Airport. When there is no room at all, the
        /// first check lets the call through.
        /// </summary>
        internal void UiReturnToAirport()



        {



            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)



            {



                SetStatus("Only the host can send everyone to the Airport.", Color.yellow, 3f);



                return;



            }



            if (IsGamePaused)



            {



                SetStatus("End the Timeout before returning to the Airport.", Color.yellow, 3f);



                return;



            }



            if (isLoading)



            {



                SetStatus("Already loading - please wait.", Color.yellow, 2.5f);



                return;



            }



            // The scene name comparison ignores case, so "airport" also counts as already being at
            // the Airport.
            if (string.Equals(SceneManager.GetActiveScene().name, "Airport",



                    StringComparison.OrdinalIgnoreCase))



            {



                SetStatus("Already at the Airport.", Color.yellow, 2.5f);



                return;



            }



            try



            {



                SetStatus("Returning everyone to the Airport...", Color.cyan, 5f);



                BumpStat(statAirport);



                // The current ascent is passed unchanged, so returning to the Airport keeps the
                // present ascent.
                TriggerNetworkedSceneLoad("Airport", Ascents.currentAscent);



            }



            catch (Exception ex)



            {



                Logger.LogError($"Failed to return to Airport: {ex}");



                SetStatus("Failed to return to Airport.", Color.red, 4f);



            }



        }



        // Loads a target scene by name for everyone in the room: through the kiosk's BeginIslandLoadRPC when a kiosk is

        // present, otherwise through a broadcast event. Falls back to a host-only load if no run settings can be read.



        private void TriggerNetworkedSceneLoad(string targetScene, int ascent)



        {



            byte[] serialized;



            try



            {



                // Read the host's current run settings and broadcast them, so every client loads with the same settings.



                serialized = RunSettings.GetSerializedRunSettings();



            }



            catch (Exception ex)



            {



                Logger.LogWarning($"[NativeQuicksave] Could not read run settings, falling back to host-only load: {ex.Message}");



                // Both fallbacks load targetScene on this client alone.
                StartCoroutine(LoadSceneRoutine(targetScene, ascent));



                return;



            }



            if (serialized == null || serialized.Length == 0)



            {



                Logger.LogWarning("[NativeQuicksave] Empty run settings, falling back to host-only load.");



                StartCoroutine(LoadSceneRoutine(targetScene, ascent));



                return;



            }



            // The kiosk path is used only when an AirportCheckInKiosk exists and has a PhotonView;
            // otherwise the load goes out as event 199, which OnEvent handles.
            var checkInKiosk = FindFirstObjectByType<AirportCheckInKiosk>();



            var kioskView = checkInKiosk != null ? checkInKiosk.GetComponent<PhotonView>() : null;



            if (checkInKiosk != null && kioskView != null)



            {



                Logger.LogInfo($"[NativeQuicksave] Broadcasting BeginIslandLoadRPC via kiosk for scene '{targetScene}' to all clients.");



                // The RPC arguments are the same three values as the event payload below: scene,
                // ascent, and settings.
                kioskView.RPC("BeginIslandLoadRPC", RpcTarget.All, targetScene, ascent, serialized);



            }



            else



            {



                Logger.LogInfo($"[NativeQuicksave] No AirportCheckInKiosk found here; broadcasting scene load via RaiseEvent for '{targetScene}' instead.");



                var payload = new object[] { targetScene, ascent, serialized };



                var options = new RaiseEventOptions { Receivers = ReceiverGroup.All };



                PhotonNetwork.RaiseEvent(199, payload, options, SendOptions.SendReliable);



            }



        }



        /// <summary>
        /// Coroutine that loads sceneName on this client and waits until it is active. On success
        /// it sets lastSceneLoadSucceeded; on failure or timeout it leaves it false, so callers
        /// read that field after the coroutine ends.
        /// </summary>
        private IEnumerator LoadSceneRoutine(string sceneName, int ascent)



        {



            Logger.LogInfo($"[LoadDiag] LoadSceneRoutine started for scene '{sceneName}'.");



            // The flag is cleared first, so that only the success branch inside the wait loop can
            // make it true.
            lastSceneLoadSucceeded = false;



            // Captured before the load starts, so we can tell later whether the game actually reloaded this scene:



            // if it was already active and neither its handle changed nor a loading screen was seen, no reload happened.



            var routineStartScene = SceneManager.GetActiveScene();



            var routineStartHandle = routineStartScene.handle;



            var routineSameScene = string.Equals(routineStartScene.name, sceneName, StringComparison.OrdinalIgnoreCase);



            var routineSawLoading = false;
            var routineStartedAt = Time.realtimeSinceStartup;



            Ascents.currentAscent = ascent;



            try



            {



                GameHandler.AddStatus(new SceneSwitchingStatus());



            }



            catch (Exception ex)



            {



                Logger.LogWarning($"Could not set scene switching status: {ex.Message}");



            }



            // The game's loading screen is preferred. Plain SceneManager.LoadSceneAsync is used
            // only if the handler is missing or throws.
            var usedLoadingScreen = false;



            try



            {



                var loadingScreenHandler = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;



                if (loadingScreenHandler != null)



                {



                    loadingScreenHandler.Load(LoadingScreen.LoadingScreenType.Basic, null,



                        loadingScreenHandler.LoadSceneProcess(sceneName, true, true, 0.5f));



                    usedLoadingScreen = true;



                }



            }



            catch (Exception ex)



            {



                Logger.LogWarning($"LoadingScreenHandler load failed, using fallback load: {ex.Message}");



            }



            if (!usedLoadingScreen)



            {



                // If the fallback load cannot even start, the routine ends with
                // lastSceneLoadSucceeded still false.
                var operation = SceneManager.LoadSceneAsync(sceneName);



                if (operation == null)



                {



                    Logger.LogError($"Could not start fallback scene load for '{sceneName}'.");



                    yield break;



                }



                // Unscaled time is used so the wait keeps counting down even when Time.timeScale
                // is zero.
                var fallbackTimeout = 45f;



                while (!operation.isDone && fallbackTimeout > 0f)



                {



                    fallbackTimeout -= Time.unscaledDeltaTime;



                    yield return null;



                }



            }



            // Wait until both the Unity scene itself and the loading screen are fully done before continuing.

            // We wait specifically for the scene name to match the target rather than any scene ending up active.

            var timeout = 45f;



            while (timeout > 0f)

            {

                var activeScene = SceneManager.GetActiveScene();

                var nameMatches = string.Equals(activeScene.name, sceneName, StringComparison.OrdinalIgnoreCase);

                // When the fallback load was used, there is no loading screen to wait for, so this
                // condition is always true.
                var screenDone = !usedLoadingScreen || !LoadingScreenHandler.loading;

                if (LoadingScreenHandler.loading) routineSawLoading = true;



                // A reload happened if the scene differed at the start, a loading screen was seen, or the scene handle changed.

                var reloadHappened = !routineSameScene

                                   || routineSawLoading

                                   || activeScene.handle != routineStartHandle;



                // Example: the routine starts in a different scene. reloadHappened is then true
                // from the first pass, so success comes once the name matches and any loading
                // screen has closed. Starting in the same scene, success needs a loading screen to
                // have been seen or the scene handle to have changed.
                if (nameMatches && screenDone && reloadHappened)



                {



                    lastSceneLoadSucceeded = true;



                    yield break;



                }
                // This branch is for a reload of the scene that is already active. If 20 real
                // seconds pass since the routine began with no loading screen and no handle
                // change, the routine gives up early. That 20 seconds also counts any time spent
                // in the fallback wait.
                if (routineSameScene && !reloadHappened
                    && (Time.realtimeSinceStartup - routineStartedAt) > 20f)
                {
                    Logger.LogWarning($"[LoadDiag] The game did not start reloading '{sceneName}' within 20 s.");
                    ShowToast($"Airport Load failed: the game did not reload the level. "
                              + $"Turn Fast Loads back on, or use Return to Airport and load from there.",
                        Color.red, 14f);
                    yield break;
                }



                timeout -= Time.unscaledDeltaTime;



                yield return null;



            }



            // Reaching the end of the 45-second loop only logs a warning; lastSceneLoadSucceeded
            // stays false.
            Logger.LogWarning($"Timed out waiting for scene '{sceneName}' to finish loading.");



        }



        /// <summary>
        /// Counts the saved snapshots that have at least one live Player whose PhotonView owner
        /// matches them. A match is by actor number when the snapshot's number is positive,
        /// otherwise by nickname ignoring case.
        /// </summary>
        private int CountMatchedPlayers(List<PlayerSnapshot> players)

        {

            if (players == null || players.Count == 0) return 0;

            var foundPlayers = Object.FindObjectsByType<Player>(FindObjectsSortMode.None);

            if (foundPlayers.Length == 0) return 0;

            var matched = 0;

            for (var i = 0; i < players.Count; i++)

            {

                var snapshot = players[i];

                // The actor-number test comes first. If it does not match, the player can still
                // match by nickname, so a player who rejoined with a new actor number is still
                // counted.
                if (foundPlayers.Any(player =>

                {

                    var pv = GetPhotonView(player);

                    if (pv == null) return false;

                    var owner = pv.Owner;

                    if (snapshot.actorNumber > 0 && owner != null && owner.ActorNumber == snapshot.actorNumber) return true;

                    return owner != null && string.Equals(owner.NickName, snapshot.playerName, StringComparison.OrdinalIgnoreCase);

                })) matched++;

            }

            return matched;

        }



        /// <summary>
        /// The name test of CountMatchedPlayers for a room player: a non-blank saved name equal to
        /// the player's nickname, ignoring case.
        /// </summary>
        private static bool PlayerNameHeuristicMatch(PlayerSnapshot snapshot, Photon.Realtime.Player player)
        {
            return snapshot != null && player != null && !string.IsNullOrWhiteSpace(snapshot.playerName)
                && string.Equals(player.NickName, snapshot.playerName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Photon nickname a snapshot was saved under. CapturePlayer stores the owner's NickName
        /// whole, so the saved nickname is returned as it is and the number adds nothing to it.
        /// </summary>
        private static string FormatPhotonNickname(string nickname, int number) => nickname;

        /// <summary>
        /// Example: with four non-null snapshots, the host in a room requires 4 matches, while a
        /// client or an offline session requires only 1. With one snapshot the result is 1, and
        /// with zero it is 0.
        /// </summary>
        private int GetRequiredMatchedPlayerCount(List<PlayerSnapshot> players)

        {

            if (players == null || players.Count == 0) return 0;

            var snapshotCount = players.Count(snapshot => snapshot != null);



            if (snapshotCount <= 1) return snapshotCount;

            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) return snapshotCount;



            return 1;

        }



        /// <summary>
        /// Counts the non-null entries in the current room's player dictionary. Outside a room, the
        /// count is 0.
        /// </summary>
        private int CountCurrentRoomPlayers()

        {

            if (PhotonNetwork.CurrentRoom?.Players == null) return 0;



            return PhotonNetwork.CurrentRoom.Players.Values.Count(pair => pair != null);

        }



        /// <summary>
        /// Polls every 0.1 real seconds until enough snapshots have matched or the deadline passes.
        /// The routine ends the same way in both cases and yields no result, so callers have to
        /// check the state again afterward.
        /// </summary>
        private IEnumerator WaitForPlayersRoutine(List<PlayerSnapshot> players, int requiredMatches, float timeoutSeconds)

        {

            // The deadline is at least one second away, even when timeoutSeconds is zero or
            // negative.
            var deadline = Time.realtimeSinceStartup + Mathf.Max(1f, timeoutSeconds);

            var lastHeartbeat = Time.realtimeSinceStartup;

            var tickCount = 0;

            while (Time.realtimeSinceStartup < deadline)

            {

                tickCount++;

                var matched = false;

                var matchedNow = -1;

                var currentRoomCount = -1;

                try

                {

                    var foundPlayerCount = Object.FindObjectsByType<Player>(FindObjectsSortMode.None).Length;

                    if (foundPlayerCount > 0)

                    {

                        matchedNow = CountMatchedPlayers(players);

                        currentRoomCount = CountCurrentRoomPlayers();

                        // Example: with requiredMatches 3, three matched snapshots but only two
                        // room players keeps the loop waiting. With requiredMatches 1, the room
                        // count is not checked.
                        matched = matchedNow >= requiredMatches

                                  && (requiredMatches <= 1 || currentRoomCount >= requiredMatches);

                    }

                    // The heartbeat logs at most once every two seconds. Until Player objects
                    // exist, matched and room counts print as -1.
                    if (Time.realtimeSinceStartup - lastHeartbeat > 2f)

                    {

                        Logger.LogInfo($"[LoadDiag] WaitForPlayersRoutine heartbeat: tick={tickCount} timeoutLeft={deadline - Time.realtimeSinceStartup:F1} foundPlayers={foundPlayerCount} matched={matchedNow}/{requiredMatches} roomPlayers={currentRoomCount}");

                        lastHeartbeat = Time.realtimeSinceStartup;

                    }

                }

                catch (Exception ex)

                {

                    // An exception during a check only skips that tick; matched stays false and
                    // the loop tries again.
                    if (enableLogs) Logger.LogWarning($"WaitForPlayersRoutine: transient error while checking players, will retry: {ex.Message}");

                }

                if (matched) break;

                yield return new WaitForSecondsRealtime(0.1f);

            }

            if (enableLogs) Logger.LogInfo($"[LoadDiag] WaitForPlayersRoutine exiting loop. ticks={tickCount} timeoutLeft={deadline - Time.realtimeSinceStartup:F1}");

        }



        /// <summary>
        /// Diagnostic coroutine that checks, after a delay, how far a character ended up from the
        /// position it was warped to. It only logs and changes nothing.
        /// </summary>
        private IEnumerator LogPositionAfterDelay(Character character, string playerName, Vector3 targetPosition, float delaySeconds)
        {

            // This is a scaled-time wait, unlike the realtime waits elsewhere here, so the delay
            // stretches when the game runs slower than real time.
            yield return new WaitForSeconds(delaySeconds);
            if (IsGamePaused) yield break;

            if (character == null)

            {

                Logger.LogInfo($"[WarpDiag] '{playerName}': character was destroyed/null {delaySeconds}s after warp - can't check final position.");

                yield break;

            }

            var actualPosition = GetCharacterPosition(character);

            var distance = Vector3.Distance(actualPosition, targetPosition);

            // A distance above 5 units is reported as a mismatch. Example: target (0,10,0) and
            // actual (3,10,3) are about 4.24 apart, so the distance test passes, and the vertical
            // test then decides.
            Logger.LogInfo($"[WarpDiag] '{playerName}': {delaySeconds}s after warp - target={targetPosition}, actual={actualPosition}, distance={distance}, dy={actualPosition.y - targetPosition.y:F2}. {(distance > 5f || Mathf.Abs(actualPosition.y - targetPosition.y) > PauseLeashGraceSeconds ? "MISMATCH - something moved them after the warp, or the warp never landed." : "matches (within tolerance).")}");

        }


        #region ItemInstanceData Usage Helpers

        private static void CaptureItemUsageData(ItemInstanceData? data, ItemSlotSnapshot? snapshot)
        {
            if (data == null || snapshot == null)
                return;

            if (TryReadItemUsageInt(data, DataEntryKey.UsesRemaining, out int usesRemaining))
                snapshot.itemUses = usesRemaining;

            if (TryReadItemUsageInt(data, DataEntryKey.PetterItemUsesLeft, out int petterUsesLeft))
                snapshot.petterItemUses = petterUsesLeft;

            if (TryReadItemUsageFloat(data, DataEntryKey.Remainingspray, out float remainingPercentage))
                snapshot.useRemainingPercentage = remainingPercentage;

            if (TryReadItemUsageBool(data, DataEntryKey.Consumed, out bool consumed))
                snapshot.used = consumed;

            if (TryReadItemUsageFloat(data, DataEntryKey.FuelSeconds, out float fuelSeconds))
                snapshot.fuel = fuelSeconds;

            if (TryReadItemUsageInt(data, DataEntryKey.CookedAmount, out int cookedAmount))
                snapshot.cookedAmount = cookedAmount;

            if (TryReadItemUsageBool(data, DataEntryKey.FlareLit, out bool flareLit))
                snapshot.flareActive = flareLit;

            if (TryReadItemUsageFloat(data, DataEntryKey.ScreamTime, out float screamTime))
                snapshot.screamTime = screamTime;

            if (TryReadItemUsageBool(data, DataEntryKey.SpawnedBees, out bool spawnedBees))
                snapshot.spawnedBees = spawnedBees;

            CaptureGenericItemData(data, snapshot.dataEntries);
        }

        private static void CaptureItemUsageData(ItemInstanceData? data, GroundItemSnapshot? snapshot)
        {
            if (data == null || snapshot == null)
                return;

            if (TryReadItemUsageInt(data, DataEntryKey.UsesRemaining, out int usesRemaining))
                snapshot.itemUses = usesRemaining;

            if (TryReadItemUsageInt(data, DataEntryKey.PetterItemUsesLeft, out int petterUsesLeft))
                snapshot.petterItemUses = petterUsesLeft;

            if (TryReadItemUsageFloat(data, DataEntryKey.Remainingspray, out float remainingPercentage))
                snapshot.useRemainingPercentage = remainingPercentage;

            if (TryReadItemUsageBool(data, DataEntryKey.Consumed, out bool consumed))
                snapshot.used = consumed;

            if (TryReadItemUsageFloat(data, DataEntryKey.FuelSeconds, out float fuelSeconds))
                snapshot.fuel = fuelSeconds;

            if (TryReadItemUsageInt(data, DataEntryKey.CookedAmount, out int cookedAmount))
                snapshot.cookedAmount = cookedAmount;

            if (TryReadItemUsageBool(data, DataEntryKey.FlareLit, out bool flareLit))
                snapshot.flareActive = flareLit;

            if (TryReadItemUsageFloat(data, DataEntryKey.ScreamTime, out float screamTime))
                snapshot.screamTime = screamTime;

            if (TryReadItemUsageBool(data, DataEntryKey.SpawnedBees, out bool spawnedBees))
                snapshot.spawnedBees = spawnedBees;

            CaptureGenericItemData(data, snapshot.dataEntries);
        }

        private static bool TryReadItemUsageInt(ItemInstanceData data, DataEntryKey key, out int value)
        {
            value = 0;

            if (!TryGetRawDataEntry(data, key, out var rawValue) || rawValue == null)
                return false;

            if (rawValue is OptionableIntItemData optionableInt &&
                TryReadOptionableInt(optionableInt, out int optionableValue))
            {
                value = optionableValue;
                return true;
            }

            if (rawValue is IntItemData intValue)
            {
                value = intValue.Value;
                return true;
            }

            if (rawValue is FloatItemData floatValue)
            {
                value = Mathf.RoundToInt(floatValue.Value);
                return true;
            }

            if (rawValue is BoolItemData boolValue)
            {
                value = boolValue.Value ? 1 : 0;
                return true;
            }

            return false;
        }

        private static bool TryReadItemUsageFloat(ItemInstanceData data, DataEntryKey key, out float value)
        {
            value = 0f;

            if (!TryGetRawDataEntry(data, key, out var rawValue) || rawValue == null)
                return false;

            if (rawValue is OptionableIntItemData optionableInt &&
                TryReadOptionableInt(optionableInt, out int optionableValue))
            {
                value = optionableValue;
                return true;
            }

            if (rawValue is FloatItemData floatValue)
            {
                value = floatValue.Value;
                return true;
            }

            if (rawValue is IntItemData intValue)
            {
                value = intValue.Value;
                return true;
            }

            return false;
        }

        private static bool TryReadItemUsageBool(ItemInstanceData data, DataEntryKey key, out bool value)
        {
            value = false;

            if (!TryGetRawDataEntry(data, key, out var rawValue) || rawValue == null)
                return false;

            if (rawValue is OptionableBoolItemData optionableBool &&
                TryReadOptionableBool(optionableBool, out bool optionableValue))
            {
                value = optionableValue;
                return true;
            }

            if (rawValue is BoolItemData boolValue)
            {
                value = boolValue.Value;
                return true;
            }

            if (rawValue is IntItemData intValue)
            {
                value = intValue.Value > 0;
                return true;
            }

            return false;
        }

        private static bool TryReadOptionableInt(OptionableIntItemData? data, out int value)
        {
            value = 0;
            if (data == null)
                return false;

            bool hasData = true;

            if (OptionableIntHasDataField != null)
            {
                try
                {
                    object? rawHasData = OptionableIntHasDataField.GetValue(data);
                    if (rawHasData is bool boolHasData)
                        hasData = boolHasData;
                }
                catch
                {
                }
            }

            if (!hasData)
                return false;

            if (OptionableIntValueField != null)
            {
                try
                {
                    object? rawValue = OptionableIntValueField.GetValue(data);
                    if (rawValue is int intValue)
                    {
                        value = intValue;
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        private static bool TryReadOptionableBool(OptionableBoolItemData? data, out bool value)
        {
            value = false;
            if (data == null)
                return false;

            bool hasData = true;

            if (OptionableBoolHasDataField != null)
            {
                try
                {
                    object? rawHasData = OptionableBoolHasDataField.GetValue(data);
                    if (rawHasData is bool boolHasData)
                        hasData = boolHasData;
                }
                catch
                {
                }
            }

            if (!hasData)
                return false;

            if (OptionableBoolValueField != null)
            {
                try
                {
                    object? rawValue = OptionableBoolValueField.GetValue(data);
                    if (rawValue is bool boolValue)
                    {
                        value = boolValue;
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        private static bool TryGetRawDataEntry(ItemInstanceData data, DataEntryKey key, out DataEntryValue? value)
        {
            value = null;
            if (data == null || data.data == null)
                return false;

            try
            {
                if (data.data.TryGetValue(key, out DataEntryValue? rawValue) && rawValue != null)
                {
                    value = rawValue;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private static void CaptureGenericItemData(ItemInstanceData? data, List<ItemDataEntrySnapshot>? output)
        {
            if (data == null || output == null || data.data == null)
                return;

            output.Clear();

            foreach (KeyValuePair<DataEntryKey, DataEntryValue> pair in data.data)
            {
                if (TryCreateItemDataEntrySnapshot(pair.Key, pair.Value, out ItemDataEntrySnapshot? entry))
                    output.Add(entry);
            }
        }

        private static bool TryCreateItemDataEntrySnapshot(DataEntryKey key, DataEntryValue? value, out ItemDataEntrySnapshot? snapshot)
        {
            snapshot = null;
            if (value == null)
                return false;

            snapshot = new ItemDataEntrySnapshot
            {
                keyValue = (int)key,
                keyName = key.ToString(),
                valueType = value.GetType().AssemblyQualifiedName,
                hasValue = true
            };

            switch (value)
            {
                case IntItemData intValue:
                    snapshot.intValue = intValue.Value;
                    break;
                case FloatItemData floatValue:
                    snapshot.floatValue = floatValue.Value;
                    break;
                case BoolItemData boolValue:
                    snapshot.boolValue = boolValue.Value;
                    break;
                case OptionableIntItemData optionableIntValue:
                    snapshot.hasValue = TryReadOptionableInt(optionableIntValue, out int optionableIntResult);
                    if (snapshot.hasValue)
                        snapshot.intValue = optionableIntResult;
                    break;
                case OptionableBoolItemData optionableBoolValue:
                    snapshot.hasValue = TryReadOptionableBool(optionableBoolValue, out bool optionableBoolResult);
                    if (snapshot.hasValue)
                        snapshot.boolValue = optionableBoolResult;
                    break;
                case ColorItemData colorValue:
                    snapshot.hasColorValue = true;
                    snapshot.colorValue = new Vector4Snapshot(new Vector4(colorValue.Value.r, colorValue.Value.g, colorValue.Value.b, colorValue.Value.a));
                    break;
                case BackpackData backpackValue:
                    if (backpackValue.itemSlots != null)
                    {
                        for (int i = 0; i < backpackValue.itemSlots.Length; i++)
                            snapshot.backpackSlots.Add(CaptureItemSlot(backpackValue.itemSlots[i]));
                    }
                    break;
                default:
                    try
                    {
                        snapshot.serializedJson = JsonConvert.SerializeObject(value, Formatting.None);
                    }
                    catch
                    {
                        snapshot.serializedJson = value.ToString();
                        snapshot.stringValue = value.ToString();
                    }
                    break;
            }

            return true;
        }

        private static void ApplyGenericItemData(ItemInstanceData? data, List<ItemDataEntrySnapshot>? snapshots)
        {
            if (data == null || snapshots == null || snapshots.Count == 0)
                return;

            foreach (ItemDataEntrySnapshot? entry in snapshots)
            {
                if (entry == null)
                    continue;

                if (!TryResolveDataEntryKey(entry, out DataEntryKey key) ||
                    !TryCreateDataEntryValue(entry, out DataEntryValue? value) ||
                    value == null)
                {
                    if (Instance != null && Instance.enableLogs) Instance.Logger.LogWarning(
                        $"ApplyGenericItemData: could not reconstruct entry keyName={entry.keyName} keyValue={entry.keyValue} valueType={entry.valueType} - this entry will be skipped.");
                    continue;
                }

                try
                {
                    if (data.data == null)
                        data.data = new Dictionary<DataEntryKey, DataEntryValue>();

                    data.data[key] = value;
                }
                catch (Exception ex)
                {
                    if (Instance != null && Instance.enableLogs) Instance.Logger.LogWarning($"ApplyGenericItemData: failed to write entry key={key}: {ex.Message}");
                }
            }
        }

        private static bool TryCreateDataEntryValue(ItemDataEntrySnapshot? entry, out DataEntryValue? value)
        {
            value = null;
            if (entry == null)
                return false;

            Type? valueType = ResolveDataEntryValueType(entry.valueType);
            if (valueType == null || !typeof(DataEntryValue).IsAssignableFrom(valueType))
                return false;

            try
            {
                if (valueType == typeof(IntItemData))
                {
                    value = new IntItemData
                    {
                        Value = entry.intValue ?? 0
                    };
                }
                else if (valueType == typeof(FloatItemData))
                {
                    value = new FloatItemData
                    {
                        Value = entry.floatValue ?? 0f
                    };
                }
                else if (valueType == typeof(BoolItemData))
                {
                    value = new BoolItemData
                    {
                        Value = entry.boolValue ?? false
                    };
                }
                else if (valueType == typeof(OptionableIntItemData))
                {
                    value = new OptionableIntItemData
                    {
                        HasData = entry.hasValue,
                        Value = entry.intValue ?? 0
                    };
                }
                else if (valueType == typeof(OptionableBoolItemData))
                {
                    value = new OptionableBoolItemData
                    {
                        HasData = entry.hasValue,
                        Value = entry.boolValue ?? false
                    };
                }
                else if (valueType == typeof(ColorItemData))
                {
                    Vector4 color = entry.colorValue != null ? entry.colorValue.ToUnity() : Vector4.zero;
                    value = new ColorItemData
                    {
                        Value = new Color(color.x, color.y, color.z, entry.hasColorValue ? color.w : 1f)
                    };
                }
                else if (valueType == typeof(BackpackData))
                {
                    var backpackData = new BackpackData();
                    backpackData.Init();

                    if (entry.backpackSlots != null)
                    {
                        int count = backpackData.itemSlots != null ? backpackData.itemSlots.Length : 0;
                        Item? itemPrefab = null;
                        for (int i = 0; i < entry.backpackSlots.Count && i < count; i++)
                        {
                            ItemSlotSnapshot? slotSnapshot = entry.backpackSlots[i];
                            if (slotSnapshot == null || !slotSnapshot.HasItem())
                                continue;

                            if (ItemDatabase.TryGetItem(slotSnapshot.itemId, out itemPrefab) && itemPrefab != null)
                            {
                                backpackData.AddItem(itemPrefab, CreateItemInstanceData(slotSnapshot), (byte)i);
                            }
                        }
                    }

                    value = backpackData;
                }
                else
                {
                    string? raw = entry.serializedJson;
                    if (string.IsNullOrWhiteSpace(raw))
                        return false;

                    object? deserialized = JsonConvert.DeserializeObject(raw, valueType);
                    value = deserialized as DataEntryValue;
                    return value != null;
                }

                return true;
            }
            catch (Exception ex)
            {
                if (Instance != null && Instance.enableLogs) Instance.Logger.LogWarning($"TryCreateDataEntryValue: failed for keyName={entry.keyName} valueType={entry.valueType}: {ex.Message}");
                return false;
            }
        }

        private static bool TryResolveDataEntryKey(ItemDataEntrySnapshot? entry, out DataEntryKey key)
        {
            key = default;
            if (entry == null)
                return false;

            // The name is tried first, so a save keeps its keys if the enum's numbers change; the
            // number is used only when the name is unknown.
            if (!string.IsNullOrWhiteSpace(entry.keyName) && Enum.TryParse(entry.keyName, false, out key))
                return true;

            if (Enum.IsDefined(typeof(DataEntryKey), Enum.ToObject(typeof(DataEntryKey), entry.keyValue)))
            {
                key = (DataEntryKey)entry.keyValue;
                return true;
            }

            return false;
        }

        private static Type? ResolveDataEntryValueType(string? assemblyQualifiedTypeName)
        {
            if (string.IsNullOrWhiteSpace(assemblyQualifiedTypeName))
                return null;

            Type? type = Type.GetType(assemblyQualifiedTypeName, false);
            if (type != null)
                return type;

            string typeName = assemblyQualifiedTypeName;
            int commaIndex = assemblyQualifiedTypeName.IndexOf(',');
            if (commaIndex >= 0)
                typeName = assemblyQualifiedTypeName.Substring(0, commaIndex).Trim();

            return AccessTools.TypeByName(typeName);
        }

        #endregion

        private void CaptureCampfires(List<CampfireSnapshot> output)
        {
            var mapHandler = UnityEngine.Object.FindFirstObjectByType<MapHandler>();
            if (mapHandler == null || mapHandler.segments == null)
                return;

            for (int i = 0; i < mapHandler.segments.Length; i++)
            {
                try
                {
                    var seg = mapHandler.segments[i];
                    if (seg == null || seg.segmentCampfire == null) continue;

                    var fire = seg.segmentCampfire.GetComponentInChildren<Campfire>(true);
                    if (fire == null) continue;

                    output.Add(new CampfireSnapshot
                    {
                        segmentIndex = i,
                        campfireName = fire.name,
                        state = (int)fire.state,
                        beenBurningFor = fire.beenBurningFor,
                        advanceToSegment = (int)fire.advanceToSegment,
                        position = new Vector3Snapshot(fire.transform.position)
                    });
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"Could not snapshot campfire for segment {i}: {ex.Message}");
                }
            }
        }

        private void CaptureLuggageStates(List<LuggageSnapshot> output, List<Luggage>? prescannedLuggages = null)
        {
            if (output == null)
                return;

            var luggages = prescannedLuggages ?? new List<Luggage>(UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsInactive.Include, FindObjectsSortMode.None));

            foreach (var luggage in luggages)
            {
                if (luggage == null)
                    continue;

                try
                {
                    var snapshot = new LuggageSnapshot
                    {
                        objectName = NormalizeObjectName(luggage.name),
                        objectPath = BuildTransformPath(luggage.transform),
                        position = new Vector3Snapshot(luggage.transform.position),
                        state = GetLuggageState(luggage)
                    };

                    var respawnChest = luggage as RespawnChest;
                    if (respawnChest != null)
                    {
                        snapshot.isRespawnChest = true;
                        snapshot.respawnChestSpent = respawnChest.IsSpent;
                        snapshot.respawnChestRevivedPlayers = false;
                    }

                    output.Add(snapshot);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Failed to capture luggage state: " + ex.Message);
                }
            }
        }
    }

}
