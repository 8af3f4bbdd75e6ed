using System;
using System.Collections;
using System.Linq;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Peak;
using Peak.Network.NetCode;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        private IEnumerator LoadExpeditionCoroutine(SaveEnvelope envelope, string targetScene, string fullPath)
        {
            // Reset the abort flag for this load attempt (set below and on each failure path).
            nativeBridgeLoadAborted = false;
            string nativeInstallError;

            // 1) Seed the game's native quicksave save data before the level load.
            bool nativeInstallReady;
            try
            {
                nativeInstallReady = TryInstallNativeQuicksaveData(envelope, targetScene, out nativeInstallError);
            }
            catch (Exception ex)
            {
                nativeInstallReady = false;
                nativeInstallError = ex.Message;
                Logger.LogError($"Native quicksave install threw: {ex}");
            }

            if (!nativeInstallReady)
            {
                Logger.LogWarning($"[NativeQuicksave] Install failed: {nativeInstallError}");
                SetStatus($"Can't do a full-party cross-level load: {nativeInstallError}", Color.yellow, 8f);
                ShowToast($"Load cancelled: {nativeInstallError}", Color.red, 12f);
                nativeBridgeLoadAborted = true;
                yield break;
            }

            // Baseline BEFORE triggering the load, used to recognize a "full reload of the
            // same level": the level name stays the same, so we must see a NEW scene
            // instance before accepting the reload.
            Scene preLoadScene = SceneManager.GetActiveScene();
            int preLoadSceneHandle = (int)preLoadScene.handle;
            bool loadingCurrentLevel = string.Equals(preLoadScene.name, targetScene, StringComparison.OrdinalIgnoreCase);
            bool sawLoadingScreen = false;

            // 2) Trigger the level load for every client.
            float sceneWaitStart = Time.realtimeSinceStartup;
            if (loadingCurrentLevel)
            {
                Logger.LogInfo($"[NativeQuicksave] Full reload of the current level '{targetScene}' requested (scene instance {preLoadSceneHandle}).");
            }

            Logger.LogInfo("[NativeQuicksave] Triggering scene load for all clients...");
            try
            {
                TriggerNetworkedSceneLoad(targetScene, envelope.metadata.ascent);
            }
            catch (Exception ex)
            {
                Logger.LogError($"TriggerNetworkedSceneLoad threw: {ex}");
                SetStatus("Failed to start the scene load.", Color.red, 6f);
                ShowToast("Load cancelled: failed to start the scene load.", Color.red, 10f);
                Quicksave.DestroySaveData();   // don't leave stale quicksave data in PEAK's save system
                nativeBridgeLoadAborted = true;
                yield break;
            }

            float sceneWaitDeadline = Time.realtimeSinceStartup + 150f;
            float nativeWaitLog = Time.realtimeSinceStartup;
            bool sceneAndCharacterReady = false;
            while (Time.realtimeSinceStartup < sceneWaitDeadline)
            {
                bool targetSceneActive = string.Equals(
                    SceneManager.GetActiveScene().name,
                    targetScene,
                    StringComparison.OrdinalIgnoreCase);
                bool loadingStillVisible = LoadingScreenHandler.loading;
                bool hasLocalCharacter = Character.localCharacter != null;

                if (loadingStillVisible)
                {
                    sawLoadingScreen = true;
                }

                // Native quicksave reload: the target level must be the active scene,
                // the loading screen must be gone, and our new local character exists.
                bool sceneMatches = targetSceneActive && !loadingStillVisible && hasLocalCharacter;

                // For a full reload of the same level, the target name is unchanged, so the
                // name check is not enough — require evidence that a NEW scene instance was
                // loaded: the loading screen cycled through, or the active scene handle changed.
                bool reloadedNewInstance = !loadingCurrentLevel || sawLoadingScreen
                    || SceneManager.GetActiveScene().handle != (SceneHandle)preLoadSceneHandle;

                if (sceneMatches && reloadedNewInstance)
                {
                    sceneAndCharacterReady = true;
                    break;
                }

                // The game may never start reloading the level we are already in, so stop
                // waiting rather than blocking the full timeout.
                if (loadingCurrentLevel && !reloadedNewInstance
                    && (Time.realtimeSinceStartup - sceneWaitStart) > 25f)
                {
                    Logger.LogWarning($"[NativeQuicksave] The game did not start reloading '{targetScene}' within 25 s (no loading screen, same scene instance).");
                    SetStatus("The game did not reload the level (Airport Load).", Color.red, 8f);
                    ShowToast("Airport Load failed: the game did not reload the level. Turn Fast Loads back on, or use Return to Airport and load from there.", Color.red, 14f);
                    Quicksave.DestroySaveData();   // don't leave stale quicksave data in PEAK's save system
                    nativeBridgeLoadAborted = true;
                    yield break;
                }

                if ((Time.realtimeSinceStartup - nativeWaitLog) > 5f)
                {
                    bool mapReady = MapHandler.ExistsAndInitialized;
                    bool inRoom = PhotonNetwork.InRoom;
                    bool isMaster = PhotonNetwork.IsMasterClient;
                    bool shouldUseSaveData = Quicksave.ShouldUseSaveData;
                    Logger.LogInfo($"[NativeQuicksave] Still waiting for scene/character... sceneMatches={targetSceneActive} stillLoading={loadingStillVisible} hasLocalCharacter={hasLocalCharacter} mapReady={mapReady} inRoom={inRoom} isMasterClient={isMaster} shouldUseSaveData={shouldUseSaveData} photonState={PhotonNetwork.NetworkClientState} timeLeft={(sceneWaitDeadline - Time.realtimeSinceStartup):F0}s");
                    nativeWaitLog = Time.realtimeSinceStartup;
                }

                yield return new WaitForSecondsRealtime(0.2f);
            }

            Logger.LogInfo($"[NativeQuicksave] Scene/character wait finished. ready={sceneAndCharacterReady} scene='{SceneManager.GetActiveScene().name}' hasCharacter={Character.localCharacter != null}");
            if (!sceneAndCharacterReady)
            {
                SetStatus("Timed out waiting for the new level to load.", Color.red, 7f);
                ShowToast("Load cancelled: timed out waiting for the new level to load.", Color.red, 10f);
                Quicksave.DestroySaveData();   // don't leave stale quicksave data in PEAK's save system
                nativeBridgeLoadAborted = true;
                yield break;
            }

            // 3) Let the new level settle.
            yield return new WaitForSecondsRealtime(1.0f);
            ShowMissingPlayersNotice(envelope.players);

            // 4) Wait for every saved player's character to exist before overwriting any.
            Coroutine characterWaitEnumerator = StartCoroutine(WaitForAllConnectedCharactersRoutine(30f));
            yield return characterWaitEnumerator;

            // 5) Apply the host's own saved snapshot to the host's existing character,
            //    found by the host's own user id.
            if (CheckLiveBiomeDiffersFromSave(envelope.metadata))
            {
                _placeOthersAtHost = true;
            }
            PlayerSnapshot localSnap = null;
            Player localPlayer = null;
            bool localReady = false;
            try
            {
                string localUserId = Session.AuthValues.UserId;
                localSnap = envelope.players.FirstOrDefault(p => p != null && p.userId == localUserId);
                localPlayer = localSnap != null ? FindPlayer(localSnap) : null;
                if (localPlayer != null && localPlayer.character != null && localSnap != null)
                {
                    localReady = true;
                }
                else
                {
                    Logger.LogWarning("[NativeQuicksave] Could not find host's own live player/character to apply saved position/inventory.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Failed to apply host position/inventory after native quicksave load: {ex}");
            }

            if (localReady)
            {
                Coroutine localApplyEnumerator = StartCoroutine(ApplyPlayerSnapshotRoutine(localPlayer, localSnap));
                yield return localApplyEnumerator;
                Logger.LogInfo("[NativeQuicksave] Applied host's own saved position/inventory/stats.");
            }

            // Diagnostic: check ReconnectHandler state for non-host players
            try
            {
                string hostUserId = Session.AuthValues.UserId;
                foreach (PlayerSnapshot snap in envelope.players)
                {
                    if (snap == null || string.IsNullOrEmpty(snap.userId) || string.Equals(snap.userId, hostUserId, StringComparison.Ordinal))
                        continue;
                    bool hasReconnectData = ReconnectHandler.TryGetReconnectData(snap.userId, out ReconnectData rd, out _);
                    Player currentPlayer = FindPlayer(snap);
                    bool hasCharacter = currentPlayer != null && currentPlayer.character != null;
                    Vector3 currentPos = hasCharacter ? currentPlayer.character.transform.position : Vector3.zero;
                    Logger.LogInfo($"[NativeQuicksave] Diagnostic for '{snap.playerName}': ReconnectHandler has data={hasReconnectData} (saved pos={rd.position}), currently has character={hasCharacter} (current pos={currentPos}).");
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[NativeQuicksave] Diagnostic logging for other players failed: {ex}");
            }

            // 6) Group the other players at the host, then restore the world's interactables.
            if (_loadUsedFallbackScene) _placeOthersAtHost = true;   // a different scene ⇒ regroup everyone at the host
            Coroutine groupEnumerator = StartCoroutine(PlaceNonHostPlayersAtHostRoutine(envelope));
            yield return groupEnumerator;

            Coroutine restoreEnumerator = StartCoroutine(RestoreWorldInteractablesRoutine(envelope));
            yield return restoreEnumerator;

            // 7) Run metadata lives in session statics that a level change can reset.
            this.RestoreRunMetadata(envelope.metadata);
            Quicksave.DestroySaveData();   // clean up game's quicksave, we loaded ours manually
            this.AdoptExpeditionFromLoadedFile(fullPath);
            Logger.LogInfo($"[NativeQuicksave] Load finished for '{fullPath}'. Host restored; other players are best-effort only.");
            BumpStat(statLoaded);
            BumpLoadedTfaStats(fullPath);
            SetStatus("Loaded save (host fully restored; other players best-effort).", Color.green, 6f);
        }
    }
}
