/*
 * Runs three coroutines on the plugin. One checks the latest release, or failing that the highest
 * tag, against the installed version and sets an in-game notice. One waits out character warping
 * after a load, unpauses, and warps living players back to their saved positions. The third
 * installs save data into the game's quicksave, triggers a networked scene load for everyone and
 * waits until the level is really live. It then restores the host, places the others, restores
 * world objects and metadata, clears the quicksave bridge and records stats. Every failure path in
 * that load sets nativeBridgeLoadAborted and returns early.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Two lookups run in order. First the latest-release endpoint, then, only if that yields
        /// no parseable version, a scan of up to 100 tags. The result is compared against
        /// PluginVersion, and only a strictly newer version sets updateNotice.
        /// </summary>
        private System.Collections.IEnumerator CheckForUpdateRoutine()
        {
            const string RepoApiUrl = "https://api.github.com/repos/fendavio/ExpeditionSaveManager/releases/latest";

            // Realtime wait, so a paused game with timeScale at zero still lets the check proceed.
            yield return new WaitForSecondsRealtime(10f);

            // ParseVersionTag returns null for unparseable input, and a null installed version
            // skips the comparison later.
            Version installed = ParseVersionTag(PluginVersion);
            Version latest = null;
            string latestTag = null;

            // json stays null unless the fetch callback assigns a body, so null here means the
            // request produced nothing usable.
            var json = (string)null;
            // Yielding the nested coroutine suspends this routine until the fetch finishes and the
            // callback has run.
            yield return StartCoroutine(FetchTextRoutine(RepoApiUrl, body => json = body));
            if (json != null)
            {
                try
                {
                    var o = JObject.Parse(json);
                    latestTag = (string)o["tag_name"];
                    latest = ParseVersionTag(latestTag);
                }
                catch (Exception)
                {
                    // Malformed JSON or a missing tag_name is treated like no release, which sends
                    // control into the tag fallback below.
                    latest = null;
                }
            }

            if (latest == null)
            {
                // Cleared so a release body left from the first request can never be parsed as a
                // tag array.
                json = null;
                yield return StartCoroutine(FetchTextRoutine(
                    "https://api.github.com/repos/fendavio/ExpeditionSaveManager/tags?per_page=100",
                    body => json = body));
                if (json != null)
                {
                    try
                    {
                        var arr = JArray.Parse(json);
                        // Keeps the highest parseable tag regardless of list order. For tags
                        // "v1.2", "beta", "v1.10", "beta" is skipped and 1.10 wins because Version
                        // compares each component numerically.
                        foreach (var token in arr)
                        {
                            var name = (string)token["name"];
                            var parsed = ParseVersionTag(name);
                            if (parsed == null) continue;
                            if (latest == null || parsed > latest)
                            {
                                latest = parsed;
                                latestTag = name;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any parse error discards even a partially found maximum, so a half-read
                        // list never produces a notice.
                        latest = null;
                    }
                }
            }

            // If either version is unknown, nothing is shown and only an info line is logged.
            if (installed == null || latest == null)
            {
                Logger.LogInfo("[UpdateCheck] Could not determine the latest published version " +
                               "(offline, no Release/tag published, or GitHub unavailable). Skipped.");
                yield break;
            }

            // System.Version ordering means 1.10 > 1.9 and 2.0 > 1.99. Equal or older versions
            // report up to date.
            if (latest > installed)
            {
                updateNotice = "Update available: v" + latest;
                Logger.LogInfo("[UpdateCheck] A newer version is available: " + latestTag +
                               " (installed " + PluginVersion + "). " +
                               "Get it at https://github.com/fendavio/ExpeditionSaveManager/releases");
            }
            else
            {
                Logger.LogInfo("[UpdateCheck] Up to date (installed " + PluginVersion +
                               ", latest published " + latestTag + ").");
            }
        }

        /// <summary>
        /// First waits the grace period, then polls every 0.25 s until no character is warping.
        /// elapsed starts at the grace value, so the whole wait is capped at about 10 s, and the
        /// poll is skipped entirely if the grace alone reaches 10 s.
        /// </summary>
        private System.Collections.IEnumerator EndMidLoadTimeoutRoutine(SaveEnvelope envelope)
        {
            var elapsed = 0f;
            yield return new WaitForSecondsRealtime(1.5f);
            elapsed += 1.5f;
            while (elapsed < 10f)
            {
                var anyWarping = false;
                foreach (var character in Character.AllCharacters)
                {
                    if (character != null && character.warping)
                    {
                        anyWarping = true;
                        break;
                    }
                }
                if (!anyWarping)
                    break;

                yield return new WaitForSecondsRealtime(0.25f);
                elapsed += 0.25f;
            }

            // If the player already unpaused, nothing else happens, so no warp or success message
            // follows.
            if (!IsGamePaused)
                yield break;

            // The flag tells the resume path not to run its restore. The finally block clears it
            // even if the toggle throws, so later manual resumes behave normally.
            _pauseResumeSkipsRestore = true;
            try { UiToggleGamePause(); }
            finally { _pauseResumeSkipsRestore = false; }
            // Gives the unpause half a second to settle before characters are moved.
            yield return new WaitForSecondsRealtime(0.5f);

            if (envelope != null && envelope.players != null)
            {
                foreach (var snap in envelope.players)
                {
                    var player = FindPlayer(snap);
                    var character = player != null ? player.character : null;
                    // Players without a live character, and dead characters, are left where they
                    // are.
                    if (character == null || character.data == null) continue;
                    if (character.data.dead)
                        continue;

                    // Each warp schedules its own proxy snap, so remote copies are corrected after
                    // every individual move.
                    WarpCharacterTo(character, snap.position.ToUnity(), snap.playerName);
                    SchedulePostWarpProxySnap();
                }
            }

            SetStatus("Loaded save successfully - Timeout ended because the load finished.", Color.green, 5f);
        }

        /// <summary>
        /// The host's own player is restored exactly; other players only get best-effort placement.
        /// Callers can read nativeBridgeLoadAborted afterwards to tell whether the load was
        /// cancelled.
        /// </summary>
        private System.Collections.IEnumerator LoadCrossLevelMultiplayerViaNativeQuicksaveRoutine(
            SaveEnvelope envelope, string targetScene, string fullPath)
        {
            // Reset first so a previous aborted attempt does not leak into this one.
            nativeBridgeLoadAborted = false;
            bool prepared;
            string reason;
            try
            {
                prepared = TryInstallNativeQuicksaveData(envelope, targetScene, out reason);
            }
            catch (Exception ex)
            {
                Logger.LogError(string.Format("Native quicksave install threw: {0}", ex));
                prepared = false;
                reason = ex.Message;
            }

            // Nothing has been loaded yet on this path, so there is no quicksave data to destroy,
            // unlike the later failure branches.
            if (!prepared)
            {
                Logger.LogWarning("[NativeQuicksave] Install failed: " + reason);
                SetStatus("Can't do a full-party cross-level load: " + reason, Color.yellow, 8f);
                ShowToast("Load cancelled: " + reason, Color.red, 12f);
                nativeBridgeLoadAborted = true;
                yield break;
            }

            var initialScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            // The handle of the current scene instance is kept so that a reload of the same level
            // can be recognised by a changed handle.
            var initialSceneHandle = (int)initialScene.handle;
            var sameLevel = string.Equals(initialScene.name, targetScene, StringComparison.OrdinalIgnoreCase);

            var sceneOpenStart = Time.realtimeSinceStartup;
            if (sameLevel)
                Logger.LogInfo(string.Format("[NativeQuicksave] Full reload of the current level '{0}' requested (scene instance {1}).", targetScene, initialSceneHandle));

            Logger.LogInfo("[NativeQuicksave] Triggering scene load for all clients...");
            try
            {
                TriggerNetworkedSceneLoad(targetScene, envelope.metadata.ascent);
            }
            catch (Exception ex)
            {
                Logger.LogError(string.Format("TriggerNetworkedSceneLoad threw: {0}", ex));
                SetStatus("Failed to start the scene load.", Color.red, 6f);
                ShowToast("Load cancelled: failed to start the scene load.", Color.red, 10f);
                Peak.Quicksave.DestroySaveData();
                nativeBridgeLoadAborted = true;
                yield break;
            }

            // A hard 150 s limit on waiting for the new level, measured in real time.
            var deadline = Time.realtimeSinceStartup + 150f;
            var lastDiagAt = Time.realtimeSinceStartup;
            var seenTransientHostState = false;
            bool ready;
            while (true)
            {
                if (Time.realtimeSinceStartup >= deadline)
                {
                    ready = false;
                    break;
                }
                var sceneMatches = string.Equals(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name, targetScene, StringComparison.OrdinalIgnoreCase);
                var stillLoading = LoadingScreenHandler.loading;
                var hasLocalCharacter = Character.localCharacter != null;

                // Once a loading screen has appeared, it counts as proof that the scene was
                // reloaded, even if the handle never changes.
                if (stillLoading)
                    seenTransientHostState = true;

                // For a different level the scene name alone suffices. For the same level, either
                // a loading screen was seen or the instance handle changed, so the still-running
                // old scene is not mistaken for the reloaded one.
                var sceneInstanceCycled = (!sameLevel) || seenTransientHostState || UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle != (UnityEngine.SceneManagement.SceneHandle)initialSceneHandle;

                // Ready requires all four conditions: matching scene name, no loading screen, a
                // local character, and a confirmed scene cycle.
                if (sceneMatches && !stillLoading && hasLocalCharacter && sceneInstanceCycled)
                {
                    ready = true;
                    break;
                }
                // Only for same-level loads. If no reload sign shows up within the window, the
                // load aborts early instead of waiting the full 150 s.
                if (sameLevel && !sceneInstanceCycled && Time.realtimeSinceStartup - sceneOpenStart > 25f)
                {
                    Logger.LogWarning(string.Format("[NativeQuicksave] The game did not start reloading '{0}' within 25 s (no loading screen, same scene instance).", targetScene));
                    SetStatus("The game did not reload the level (Airport Load).", Color.red, 8f);
                    ShowToast("Airport Load failed: the game did not reload the level. Turn Fast Loads back on, or use Return to Airport and load from there.", Color.red, 14f);
                    Peak.Quicksave.DestroySaveData();
                    nativeBridgeLoadAborted = true;
                    yield break;
                }
                // Logs state every 5 s so a stalled wait shows which condition is still unmet.
                if (Time.realtimeSinceStartup - lastDiagAt > 5f)
                {
                    var mapReady = MapHandler.ExistsAndInitialized;
                    var inRoom = PhotonNetwork.InRoom;
                    var isMaster = PhotonNetwork.IsMasterClient;
                    var saveBridgeActive = Peak.Quicksave.ShouldUseSaveData;
                    Logger.LogInfo(string.Format("[NativeQuicksave] Still waiting for scene/character... sceneMatches={0} stillLoading={1} hasLocalCharacter={2} mapReady={3} inRoom={4} isMasterClient={5} shouldUseSaveData={6} photonState={7} timeLeft={8:F0}s",
                        sceneMatches, stillLoading, hasLocalCharacter, mapReady, inRoom, isMaster, saveBridgeActive, PhotonNetwork.NetworkClientState, deadline - Time.realtimeSinceStartup));
                    lastDiagAt = Time.realtimeSinceStartup;
                }
                yield return new WaitForSecondsRealtime(0.2f);
            }

            var postLoadScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            Logger.LogInfo(string.Format("[NativeQuicksave] Scene/character wait finished. ready={0} scene='{1}' hasCharacter={2}",
                ready, postLoadScene.name, Character.localCharacter != null));
            // On timeout the quicksave data is destroyed, so it does not linger into a later load.
            if (!ready)
            {
                SetStatus("Timed out waiting for the new level to load.", Color.red, 7f);
                ShowToast("Load cancelled: timed out waiting for the new level to load.", Color.red, 10f);
                Peak.Quicksave.DestroySaveData();
                nativeBridgeLoadAborted = true;
                yield break;
            }

            // A one-second settle before checking who is present.
            yield return new WaitForSecondsRealtime(1f);

            ShowMissingPlayersNotice(envelope.players);

            // Waits up to 30 s for connected players' characters before anyone is placed.
            yield return StartCoroutine(WaitForAllConnectedCharactersRoutine(30f));

            // A live biome that differs from the save's switches non-host players to placement at the host.
            if (CheckLiveBiomeDiffersFromSave(envelope.metadata))
                _placeOthersAtHost = true;

            PlayerSnapshot hostOwnSnap = null;
            Player hostOwnLivePlayer = null;
            var hostOwnHandled = false;
            try
            {
                // The host's snapshot is matched by exact, case-sensitive user id. With no match,
                // hostOwnSnap stays null and the host is not restored.
                var localUserId = Peak.Network.NetCode.Session.AuthValues.UserId;
                hostOwnSnap = envelope.players.FirstOrDefault(p =>
                    p != null &&
                    string.Equals(p.userId, localUserId, StringComparison.Ordinal));
                hostOwnLivePlayer = hostOwnSnap != null ? FindPlayer(hostOwnSnap) : null;

                if (hostOwnLivePlayer != null &&
                    hostOwnLivePlayer.character != null &&
                    hostOwnSnap != null)
                {
                    hostOwnHandled = true;
                }
                else
                {
                    Logger.LogWarning("[NativeQuicksave] Could not find host's own live player/character to apply saved position/inventory.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(string.Format("Failed to apply host position/inventory after native quicksave load: {0}", ex));
            }

            // The apply step runs outside the try because C# forbids yield return inside a try
            // block that has a catch clause.
            if (hostOwnHandled)
            {
                yield return StartCoroutine(ApplyPlayerSnapshotRoutine(hostOwnLivePlayer, hostOwnSnap));
                Logger.LogInfo("[NativeQuicksave] Applied host's own saved position/inventory/stats.");
            }

            // Purely diagnostic: it logs what the reconnect handler holds for each non-host player
            // and where their character currently stands, and changes nothing.
            try
            {
                var localUserId = Peak.Network.NetCode.Session.AuthValues.UserId;
                foreach (var snap in envelope.players)
                {
                    if (snap == null || string.IsNullOrEmpty(snap.userId) || string.Equals(snap.userId, localUserId, StringComparison.Ordinal))
                        continue;

                    // Defaults keep the log line valid when no reconnect data exists, in which
                    // case the logged saved position is the default vector.
                    ReconnectData reconnect = default(ReconnectData);
                    SerializableRunBasedValues _ignored = default(SerializableRunBasedValues);
                    var hasReconnect = ReconnectHandler.TryGetReconnectData(snap.userId, out reconnect, out _ignored);
                    var livePlayer = FindPlayer(snap);
                    var hasLiveChar = livePlayer != null && livePlayer.character != null;
                    var liveCurrentPos = hasLiveChar ? livePlayer.character.transform.position : Vector3.zero;
                    Logger.LogInfo(string.Format("[NativeQuicksave] Diagnostic for '{0}': ReconnectHandler has data={1} (saved pos={2}), currently has character={3} (current pos={4}).", snap.playerName, hasReconnect, reconnect.position, hasLiveChar, liveCurrentPos));
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(string.Format("[NativeQuicksave] Diagnostic logging for other players failed: {0}", ex));
            }

            // A fallback scene also forces placement at the host, as the saved positions belong to
            // another level.
            if (_loadUsedFallbackScene)
                _placeOthersAtHost = true;

            // Players are placed before world objects and metadata are restored, and the quicksave
            // data is destroyed only after all of that has finished.
            yield return StartCoroutine(PlaceNonHostPlayersAtHostRoutine(envelope));
            yield return StartCoroutine(RestoreWorldInteractablesRoutine(envelope));

            RestoreRunMetadata(envelope.metadata);
            Peak.Quicksave.DestroySaveData();

            // The load's stats are bumped once, by LoadSaveRoutineCore, which goes on after this
            // bridge.
            AdoptExpeditionFromLoadedFile(fullPath);
            Logger.LogInfo("[NativeQuicksave] Load finished for '" + fullPath + "'. Host restored; other players are best-effort only.");
            SetStatus("Loaded save (host fully restored; other players best-effort).", Color.green, 6f);
        }

    }
}
