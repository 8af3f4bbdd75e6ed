/*
 * Saves and restores game state around a timeout pause, and also builds and parses the names and
 * folders that saves are written to. A pause first writes a snapshot of every player to a pause
 * file. It then warps living players to a safe spot near the segment's entry point and starts a
 * per-frame leash coroutine that pulls wanderers back and keeps statuses, fog and arrow traps
 * frozen. On resume the leash stops, and players are put back from that same file, which is then
 * deleted. Shared fields such as _pauseSafeSpot, _lastLeashWarpTime, _pausedArrowAmmo and the
 * saved orb-fog values carry state from the pause calls to the resume calls. Save names put an
 * expedition prefix before "--", and the parse helpers read dates back out of that prefix or out
 * of the name's remainder.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Globalization;
using BepInEx;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace GarreLor;

public sealed partial class SaveManagerPlugin : BaseUnityPlugin, Photon.Realtime.IOnEventCallback
{
    /// <summary>
    /// Writes the pause snapshot before moving anyone, so the resume path always has the original
    /// positions. If no entry point exists, the method returns after writing the file without
    /// starting the leash, and players keep their positions.
    /// </summary>
    private void PauseMovePlayersToSafety()
    {
        try
        {
            // Clearing old warp times stops grace periods left over from an earlier pause from
            // exempting players in this one.
            _lastLeashWarpTime.Clear();
            var snapshot = CapturePauseSnapshot();
            _activePauseFilePath = GetPauseFilePath();
            var json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
            // The serialized snapshot is passed through TfaTimeout.AddEntry before writing.
            // ResumeRestorePlayersFromSafety hands the same text to TfaTimeout.ApplyEntry.
            json = TfaTimeout.AddEntry(json); 
            File.WriteAllText(_activePauseFilePath, json);
            LogInfoIfEnabled($"[GamePause] Captured {snapshot.players.Count} player(s) to '{_activePauseFilePath}'.");

            Vector3 safeTarget;
            var entryPoint = MapHandler.Exists ? MapHandler.CurrentBaseCampSpawnPoint : null;
            if (entryPoint == null)
            {
                LogWarningIfEnabled("[GamePause] Could not resolve the current segment's entry campfire/spawn point - players will stay where they are, but timer/fog/day-night are still frozen."  );
                return;
            }
            safeTarget = entryPoint.position;

            // The entry point is first adjusted by PreferLitGloomSafeZone, then refined by
            // TryFindSafePlayerPosition. If that search fails, the adjusted point is used
            // unchanged.
            safeTarget = PreferLitGloomSafeZone(safeTarget);
            if (TryFindSafePlayerPosition(safeTarget, "(pause safe-spot)", out var safe))
            {
                safeTarget = safe;
            }
            // Stored so the leash coroutine measures distance against the same point every player
            // was sent to.
            _pauseSafeSpot = safeTarget;

            foreach (var ps in snapshot.players)
            {
                var p = FindPlayer(ps);
                var ch = p?.character;
                // Dead characters are neither warped nor leashed here. The resume path still
                // restores them from the file.
                if (ch == null || ch.data == null || ch.data.dead) continue;
                WarpCharacterTo(ch, safeTarget, ps.playerName);
                // Recording the warp time gives the leash a grace period, so a character still
                // settling after the warp is not re-warped at once.
                _lastLeashWarpTime[ch] = Time.time;

                // A safety snapshot, built from the live character and the saved character data,
                // is applied after the warp. The saved data in the pause file stays untouched for
                // resume.
                var safetySnap = BuildSafetyCharacterSnapshot(ch, ps.character);
                ApplyCharacterSnapshot(ch, safetySnap);
            }

            ClearHotStatusForPause(UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None));

            // Any running leash is stopped before a new one starts, so two coroutines never warp
            // the same players.
            if (_pauseLeashCoroutine != null) StopCoroutine(_pauseLeashCoroutine);
            _pauseLeashCoroutine = StartCoroutine(EnforcePauseLeashRoutine());
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled("[GamePause] Failed to move players to safety: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Runs once per frame for as long as IsGamePaused is true. Exceptions are caught inside the
    /// loop, so one failing frame does not end the coroutine.
    /// </summary>
    private IEnumerator EnforcePauseLeashRoutine()
    {
        float timeSinceFogResync = 0f;
        float timeSinceHotClear = 0f;
        while (IsGamePaused)
        {
            try
            {
                var allPlayers = UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None);
                foreach (var player in allPlayers)
                {
                    var character = player != null ? player.character : null;
                    if (character == null || character.data == null || character.data.dead) continue;

                    // No leash warps happen while a load is in progress.
                    if (isLoading) continue;

                    // Characters warped within the last PauseLeashGraceSeconds are skipped,
                    // measured in Time.time.
                    if (_lastLeashWarpTime.TryGetValue(character, out var lastWarpTime)
                        && Time.time - lastWarpTime < PauseLeashGraceSeconds)
                        continue;

                    var currentPosition = GetCharacterPosition(character);
                    // Squared distances avoid a square root each frame. For example, with a radius
                    // of 5 the limit is 25, and a character 6 units away (36) is re-warped.
                    var sqrDistance = (currentPosition - _pauseSafeSpot).sqrMagnitude;
                    if (sqrDistance > PauseLeashRadius * PauseLeashRadius)
                    {
                        LogInfoIfEnabled($"[GamePause] Leash: '{character.characterName}' is {Mathf.Sqrt(sqrDistance):F2} from safe spot (limit {PauseLeashRadius:F1}) - re-warping.");
                        WarpCharacterTo(character, _pauseSafeSpot, character.characterName);
                        _lastLeashWarpTime[character] = Time.time;
                    }
                }

                // The accumulator is reset to zero rather than reduced by 0.4, so any overshoot is
                // dropped. Heat is cleared about every 0.4 seconds, and hunger only when no load
                // is running.
                timeSinceHotClear += Time.deltaTime;
                if (timeSinceHotClear >= 0.4f)
                {
                    timeSinceHotClear = 0f;
                    ClearHotStatusForPause(allPlayers);
                    if (!isLoading) ClearHungerForPause(allPlayers);
                }

                timeSinceFogResync += Time.deltaTime;
                // Heavier work runs about every 5 seconds: rebroadcasting frozen fog, re-zeroing
                // trap ammo and writing diagnostics.
                if (timeSinceFogResync >= 5f)
                {
                    timeSinceFogResync = 0f;
                    RebroadcastFrozenFogState();
                    EnforceArrowShootersDisarmed();
                    LogGloomFieldHeights("while paused");
                    LogTimeoutDiagnostics();
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[GamePause] Leash enforcement error: " + ex.Message);
            }
            yield return null;
        }
    }
    
    /// <summary>
    /// True when offline or when this client is the master client. Only then may trap ammo be
    /// changed.
    /// </summary>
    private static bool CanDriveArrowShooters()
        => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    
    /// <summary>
    /// Pausing records each shooter's ammo and sets it to zero. Resuming writes the recorded values
    /// back and empties the record. Inactive shooters are included so that traps which become
    /// active later are covered too.
    /// </summary>
    private void SetArrowShootersPaused(bool paused)
    {
        try
        {
            if (!CanDriveArrowShooters()) return;

            if (paused)
            {
                int disarmed = 0;
                foreach (var shooter in UnityEngine.Object.FindObjectsByType<ArrowShooter>(
                             FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (shooter == null) continue;
                    // Only the first recorded value is kept. A second pause call therefore cannot
                    // overwrite the real ammo with the zero set by the first.
                    if (!_pausedArrowAmmo.ContainsKey(shooter)) _pausedArrowAmmo[shooter] = shooter.ammo;
                    if (shooter.ammo != 0)
                    {
                        shooter.ammo = 0;
                        disarmed++;
                    }
                }
                LogInfoIfEnabled($"[GamePause] Disarmed {disarmed} arrow shooter(s) ({_pausedArrowAmmo.Count} tracked).");
            }
            else
            {
                int rearmed = 0;
                foreach (var kv in _pausedArrowAmmo)
                {
                    // Shooters destroyed since the pause compare equal to null in Unity and are
                    // skipped.
                    if (kv.Key == null) continue;
                    kv.Key.ammo = kv.Value;
                    rearmed++;
                }
                _pausedArrowAmmo.Clear();
                LogInfoIfEnabled($"[GamePause] Re-armed {rearmed} arrow shooter(s).");
            }
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled($"[GamePause] Arrow shooter {(paused ? "disarm" : "re-arm")} failed: " + ex.Message);
        }
    }

    
    /// <summary>
    /// The delay uses real time. If a new pause has started by the time it ends, nothing is
    /// restored, and the recorded ammo and fog state wait for the next resume.
    /// </summary>
    private IEnumerator RearmArrowShootersAfterDelay(float seconds)
    {
        yield return new WaitForSecondsRealtime(seconds);
        if (IsGamePaused) yield break;
        SetArrowShootersPaused(false);
        ExtinguishPauseRelitCampfire();
        RestoreOrbFogAfterTimeout();
    }

    /// <summary>
    /// Sets any tracked shooter back to zero ammo if something has refilled it during the pause.
    /// Untracked shooters are not touched.
    /// </summary>
    private void EnforceArrowShootersDisarmed()
    {
        if (_pausedArrowAmmo.Count == 0 || !CanDriveArrowShooters())
            return;

        foreach (var shooter in _pausedArrowAmmo.Keys)
        {
            if (shooter != null && shooter.ammo != 0)
                shooter.ammo = 0;
        }
    }

    /// <summary>
    /// Only offline or on the master client. The fog's real size and moving flag are saved once per
    /// timeout, guarded by _orbFogStateSaved. A repeated call therefore does not save the enlarged
    /// size as the real one.
    /// </summary>
    private void ClearOrbFogForTimeout()
    {
        try
        {
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
            var handler = Singleton<OrbFogHandler>.Instance;
            if (handler == null) return;

            if (!_orbFogStateSaved)
            {
                _orbFogSavedSize = handler.currentSize;
                _orbFogSavedMoving = handler.isMoving;
                _orbFogStateSaved = true;
            }

            // Mathf.Max means the fog is only ever grown, never shrunk. If currentSize is already
            // above OrbFogClearedSize, it is kept as is.
            var cleared = Mathf.Max(handler.currentSize, OrbFogClearedSize);
            handler.currentSize = cleared;
            handler.isMoving = false;
            var fogSphere = handler.GetComponentInChildren<FogSphere>();
            if (fogSphere != null) fogSphere.currentSize = cleared;

            var photonView = handler.GetComponent<PhotonView>();
            // The RPC sends moving=false, so every client both sees the cleared size and stops the
            // fog advancing.
            if (photonView != null && PhotonNetwork.InRoom)
                photonView.RPC("RPC_InitFog", RpcTarget.All, handler.currentID, cleared,
                    handler.hasArrived, false);

            LogInfoIfEnabled($"[GamePause] Orb fog cleared for the Timeout (real size {_orbFogSavedSize:F1}, moving={_orbFogSavedMoving}, arrived={handler.hasArrived}).");
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled("[GamePause] Could not clear the orb fog: " + ex.Message);
        }
    }

    /// <summary>
    /// The saved flag is cleared before the master check. A non-master client therefore drops its
    /// saved state without touching the fog.
    /// </summary>
    private void RestoreOrbFogAfterTimeout()
    {
        try
        {
            if (!_orbFogStateSaved) return;
            _orbFogStateSaved = false;
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
            var handler = Singleton<OrbFogHandler>.Instance;
            if (handler == null) return;

            // Size and moving flag are restored on the handler and its sphere, then broadcast
            // through the same RPC that cleared them.
            handler.currentSize = _orbFogSavedSize;
            handler.isMoving = _orbFogSavedMoving;
            var fogSphere = handler.GetComponentInChildren<FogSphere>();
            if (fogSphere != null) fogSphere.currentSize = _orbFogSavedSize;

            var photonView = handler.GetComponent<PhotonView>();
            if (photonView != null && PhotonNetwork.InRoom)
                photonView.RPC("RPC_InitFog", RpcTarget.All, handler.currentID, _orbFogSavedSize,
                    handler.hasArrived, _orbFogSavedMoving);

            LogInfoIfEnabled($"[GamePause] Orb fog put back after the Timeout (size {_orbFogSavedSize:F1}, moving={_orbFogSavedMoving}).");
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled("[GamePause] Could not restore the orb fog: " + ex.Message);
        }
    }

    private void LogTimeoutDiagnostics()
    {
        try
        {
            var handler = Singleton<OrbFogHandler>.Instance;
            var sphere = handler != null ? handler.GetComponentInChildren<FogSphere>() : null;
            if (handler != null)
            {
                LogInfoIfEnabled($"[TimeoutDiag] OrbFog: handler size={handler.currentSize:F1}, moving={handler.isMoving}, arrived={handler.hasArrived}, id={handler.currentID}, resting={handler.PlayersAreResting}; sphere size={(sphere != null ? sphere.currentSize.ToString("F1") : "none")}, ENABLE={(sphere != null ? sphere.ENABLE.ToString("F2") : "n/a")}, fogPoint={(sphere != null ? sphere.fogPoint.ToString("F1") : "n/a")}.");
            }
            else
            {
                LogInfoIfEnabled("[TimeoutDiag] No OrbFogHandler in this scene.");
            }

            var statusValues = System.Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE));
            foreach (var ch in Character.AllCharacters)
            {
                if (ch == null || ch.data == null || ch.refs == null || ch.refs.afflictions == null) continue;
                var sb = new System.Text.StringBuilder();
                for (int v = 0; v < statusValues.Length; v++)
                {
                    var st = (CharacterAfflictions.STATUSTYPE)statusValues.GetValue(v);
                    float cur = ch.refs.afflictions.GetCurrentStatus(st);
                    // Statuses at or below 0.001 are treated as absent, so the log lists only real
                    // afflictions.
                    if (cur > 0.001f)
                        sb.Append(st).Append('=').Append(cur.ToString("F3")).Append(' ');
                }
                string fogInfo = "n/a";
                if (sphere != null)
                {
                    float dist = Vector3.Distance(sphere.fogPoint, ch.Center);
                    // Distance from the fog point minus the sphere size. For example, 120 units
                    // away with size 100 gives "20.0m OUTSIDE (cold)", and a negative value means
                    // inside.
                    fogInfo = $"{dist - sphere.currentSize:F1}m {(dist > sphere.currentSize ? "OUTSIDE (cold)" : "inside")} the sphere";
                }
                LogInfoIfEnabled($"[TimeoutDiag] '{ch.characterName}': dead={ch.data.dead}, passedOut={ch.data.fullyPassedOut}, {fogInfo}, isInFog={ch.data.isInFog}, statuses: {(sb.Length == 0 ? "none" : sb.ToString())}");
            }
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled("[TimeoutDiag] failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Re-sends the current orb-fog state with moving=false and the weather fog height. Clients
    /// that drifted or joined late then match the frozen state.
    /// </summary>
    private void RebroadcastFrozenFogState()
    {
        try
        {
            var handler = Singleton<OrbFogHandler>.Instance;
            if (handler != null)
            {
                var photonView = handler.GetComponent<PhotonView>();
                if (photonView != null)
                    photonView.RPC("RPC_InitFog", RpcTarget.All,
                        handler.currentID, handler.currentSize, handler.hasArrived, false);
            }

            var weatherFog = UnityEngine.Object.FindFirstObjectByType<Fog>();
            if (weatherFog != null)
            {
                var photonView = weatherFog.GetComponent<PhotonView>();
                if (photonView != null)
                    photonView.RPC("RPCA_SyncFog", RpcTarget.All, weatherFog.fogHeight);
            }
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled("[GamePause] Periodic fog resync failed: " + ex.Message);
        }
    }


    /// <summary>
    /// The leash is stopped first, so it cannot pull restored players back to the safe spot.
    /// </summary>
    private void ResumeRestorePlayersFromSafety()
    {
        if (_pauseLeashCoroutine != null)
        {
            StopCoroutine(_pauseLeashCoroutine);
            _pauseLeashCoroutine = null;
        }

        // When a load has already placed players, the pause file is only deleted, and its
        // positions and its TfaTimeout entry are not applied.
        if (_pauseResumeSkipsRestore)
        {
            try
            {
                // Falls back to the default pause path when this session recorded none.
                var discardPath = _activePauseFilePath ?? GetPauseFilePath();
                if (File.Exists(discardPath)) File.Delete(discardPath);
            }
            catch { /* stale pause file - harmless */ }
            _activePauseFilePath = null;
            LogInfoIfEnabled("[GamePause] Skipped restoring positions from the pause file (the load already placed players).");
            return;
        }

        try
        {
            var path = _activePauseFilePath ?? GetPauseFilePath();
            if (!File.Exists(path))
            {
                LogWarningIfEnabled("[GamePause] No pause file found at '" + path + "' - nothing to restore positions from (timer/fog/day-night were still un-frozen above).");
                return;
            }

            var json = File.ReadAllText(path);
            var snapshot = JsonConvert.DeserializeObject<SaveEnvelope>(json);
            if (snapshot?.players == null)
            {
                LogWarningIfEnabled("[GamePause] Pause file was empty or malformed - nothing to restore.");
                return;
            }

            // The TfaTimeout entry is applied before any player is moved.
            TfaTimeout.ApplyEntry(json);

            foreach (var ps in snapshot.players)
            {
                var p = FindPlayer(ps);
                var ch = p?.character;
                // Unlike the pause step, dead characters are not skipped here, so they are also
                // moved back to their saved positions.
                if (ch == null || ch.data == null) continue;

                WarpCharacterTo(ch, ps.position.ToUnity(), ps.playerName);
                ApplyCharacterSnapshot(ch, ps.character);

                if (enableLogs)
                    StartCoroutine(LogCharacterSpreadAfterWarp(ch, ps.playerName, "resume", ps.position.ToUnity()));

                // A post-warp snap is scheduled once for each restored player.
                SchedulePostWarpProxySnap();
            }

            LogInfoIfEnabled($"[GamePause] Restored {snapshot.players.Count} player(s) from '{path}'.");

            // The file is deleted only after every player has been restored. If an exception
            // occurs earlier, it stays on disk and a later resume can read it again.
            try { File.Delete(path); } catch { /* stale pause file - harmless */ }
            _activePauseFilePath = null;
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled("[GamePause] Failed to restore players from pause file: " + ex.Message);
        }
    }

    /// <summary>
    /// Copies the config value into the cached enableLogs field and returns it. If no config entry
    /// exists, both default to true.
    /// </summary>
    internal bool UiGetLogsEnabled()
    {
        enableLogs = logsEnabled?.Value ?? true;
        return logsEnabled?.Value ?? true;
    }

    /// <summary>
    /// A value of 1 turns logging on and any other value turns it off. Without a config entry the
    /// call changes nothing.
    /// </summary>
    internal void UiSetLogsEnabled(int value)
    {
        if (logsEnabled == null) return;
        enableLogs = value == 1;
        logsEnabled.Value = value == 1;
    }

    /// <summary>
    /// Copies the config value into the cached enableQuickLoad field and returns it. If no config
    /// entry exists, both default to true.
    /// </summary>
    internal bool UiGetQuickLoadEnabled()
    {
        enableQuickLoad = quickLoadEnabled?.Value ?? true;
        return quickLoadEnabled?.Value ?? true;
    }

    /// <summary>
    /// A value of 1 turns quick load on and any other value turns it off. Without a config entry
    /// the call changes nothing.
    /// </summary>
    internal void UiSetQuickLoadEnabled(int value)
    {
        if (quickLoadEnabled == null) return;
        enableQuickLoad = value == 1;
        quickLoadEnabled.Value = value == 1;
    }
    
    /// <summary>
    /// Uses local time with an unpadded 12-hour hour, two-digit minutes and AM/PM, in upper case.
    /// For example, the time part of 9:30 PM becomes "930PM". ParseExpeditionPrefixDate reads this
    /// layout back.
    /// </summary>
    private static string GenerateExpeditionPrefix()
        => DateTime.Now.ToString("yyyyMMddhmmtt", CultureInfo.InvariantCulture).ToUpperInvariant();

    
    /// <summary>
    /// Returns the text before the first "--". A name that has no "--" or starts with it yields
    /// null. For example, "ABC--Autosave-x.peaksave.json" gives "ABC".
    /// </summary>
    internal static string? ExtractExpeditionPrefix(string fileNameOrPath)
    {
        if (string.IsNullOrEmpty(fileNameOrPath)) return null;
        var name = Path.GetFileName(fileNameOrPath);
        var dashIdx = name.IndexOf("--", StringComparison.Ordinal);
        if (dashIdx <= 0) return null;
        return name.Substring(0, dashIdx);
    }

    
    /// <summary>
    /// Names without a prefix are all grouped under "Ungrouped".
    /// </summary>
    internal static string GetExpeditionGroupKey(string fileNameOrPath)
        => ExtractExpeditionPrefix(fileNameOrPath) ?? "Ungrouped";

    /// <summary>
    /// Reads an eight-digit date, then hour, minutes and AM/PM. For example, a time part of "930PM"
    /// has AM/PM at index 3, hours "9" and minutes "30", giving 21:30. "1200AM" gives hour 0.
    /// Malformed input returns null instead of throwing.
    /// </summary>
    internal static DateTime? ParseExpeditionPrefixDate(string? prefix)
    {
        if (string.IsNullOrEmpty(prefix) || prefix!.Length < 8) return null;
        try
        {
            var dateStr = prefix.Substring(0, 8);
            var timePart = prefix.Substring(8);
            var firstListed = timePart.IndexOf("AM", StringComparison.OrdinalIgnoreCase);
            if (firstListed < 0) firstListed = timePart.IndexOf("PM", StringComparison.OrdinalIgnoreCase);
            // At least three characters must come before AM/PM: one or two hour digits plus two
            // minute digits.
            if (firstListed < 3) return null;

            var hmPart = timePart.Substring(0, firstListed);
            var ampm = timePart.Substring(firstListed, 2).ToUpperInvariant();
            if (hmPart.Length < 3) return null;
            var minutesStr = hmPart.Substring(hmPart.Length - 2);
            var hourStr = hmPart.Substring(0, hmPart.Length - 2);

            if (!DateTime.TryParseExact(dateStr, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var datePart))
                return null;
            if (!int.TryParse(hourStr, out var hour) || !int.TryParse(minutesStr, out var minute)) return null;
            if (ampm == "PM" && hour != 12) hour += 12;
            if (ampm == "AM" && hour == 12) hour = 0;
            if (hour < 0 || hour > 23 || minute < 0 || minute > 59) return null;

            return datePart.Date.AddHours(hour).AddMinutes(minute);
        }
        catch
        {
            return null;
        }
    }

    
    /// <summary>
    /// Looks after the expedition prefix for a dash-separated six-digit yyMMdd part followed by a
    /// part holding h:mm plus am/pm. The first pair that parses wins, and if none does the result
    /// is null.
    /// </summary>
    internal static DateTime? ParseEmbeddedSaveDate(string fileNameOrPath)
    {
        if (string.IsNullOrEmpty(fileNameOrPath)) return null;
        try
        {
            var name = Path.GetFileName(fileNameOrPath);
            var dash = name.IndexOf("--", StringComparison.Ordinal);
            var remainder = dash >= 0 ? name.Substring(dash + 2) : name;
            var parts = remainder.Split('-');

            // The loop stops one part early because each candidate date needs a following time
            // part.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                var datePart = parts[i];
                if (datePart.Length != 6 || !datePart.All(char.IsDigit)) continue;

                var timePart = parts[i + 1];
                var firstListed = timePart.IndexOf("am", StringComparison.OrdinalIgnoreCase);
                if (firstListed < 0) firstListed = timePart.IndexOf("pm", StringComparison.OrdinalIgnoreCase);
                if (firstListed < 3) continue;

                var hmPart = timePart.Substring(0, firstListed);
                var ampm = timePart.Substring(firstListed, 2).ToUpperInvariant();
                if (hmPart.Length < 3) continue;

                var minutesStr = hmPart.Substring(hmPart.Length - 2);
                var hourStr = hmPart.Substring(0, hmPart.Length - 2);

                if (!DateTime.TryParseExact(datePart, "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var datePartDate)) continue;
                if (!int.TryParse(hourStr, out var hour) || !int.TryParse(minutesStr, out var minute)) continue;
                if (ampm == "PM" && hour != 12) hour += 12;
                if (ampm == "AM" && hour == 12) hour = 0;
                if (hour < 0 || hour > 23 || minute < 0 || minute > 59) continue;

                return datePartDate.Date.AddHours(hour).AddMinutes(minute);
            }
            return null;
        }
        catch { return null; }
    }


    /// <summary>
    /// The number a numbered expedition prefix ends with after an underscore, for example 4 for
    /// "Expedition_4"; 0 for any other prefix, such as the date prefixes.
    /// </summary>
    internal static int GetExpeditionRequestNumber(string? prefix)
    {
        if (string.IsNullOrEmpty(prefix)) return 0;
        var underscore = prefix!.LastIndexOf('_');
        return underscore >= 0 && int.TryParse(prefix.Substring(underscore + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0;
    }

    /// <summary>
    /// The newest date embedded in the file names of an expedition's saves, or null when none
    /// carries one.
    /// </summary>
    internal static DateTime? GetExpeditionDate(List<SaveListEntry> entries)
    {
        DateTime? newest = null;
        if (entries == null) return null;
        foreach (var entry in entries)
        {
            var date = entry != null ? ParseEmbeddedSaveDate(entry.fileName) : null;
            if (date.HasValue && (!newest.HasValue || date.Value > newest.Value)) newest = date;
        }
        return newest;
    }


    /// <summary>
    /// Files without a prefix leave the current expedition unchanged. Otherwise the prefix becomes
    /// current, and a run-id sync is marked pending and settled later by a coroutine.
    /// </summary>
    private void AdoptExpeditionFromLoadedFile(string fullPath)
    {
        var prefix = ExtractExpeditionPrefix(fullPath);
        if (string.IsNullOrEmpty(prefix)) return;

        currentExpeditionPrefix = prefix;
         expeditionRunIdSyncPending = true;
        if (enableLogs) Logger.LogInfo($"[Expedition] Switched active expedition to '{prefix}' from loaded file.");

        // Raising the token makes any settle coroutine from an earlier load exit at its next poll,
        // so only the newest load settles the run id.
        _expeditionSettleToken++;
        StartCoroutine(SettleExpeditionRunIdAfterLoad(_expeditionSettleToken));
        StartCoroutine(LogGloomHeightsAfterLoad());
    }

     /// <summary>
     /// Polls every half second of real time for up to 90 seconds. A run id counts as settled only
     /// after it has stayed the same and non-empty for 4 seconds. That means nine identical reads
     /// in a row: one to pick the candidate and eight more to add up to 4 seconds.
     /// </summary>
     private IEnumerator SettleExpeditionRunIdAfterLoad(int token)
    {
        var candidate = System.Guid.Empty;
        float stableFor = 0f;
        float waited = 0f;

        while (waited < 90f)
        {
            yield return new WaitForSecondsRealtime(0.5f);
            waited += 0.5f;

            if (token != _expeditionSettleToken || !expeditionRunIdSyncPending)
                yield break;

            System.Guid live = System.Guid.Empty;
            try
            {
                var runManager = RunManager.Instance;
                if (runManager != null) live = runManager.RunId;
            }
            catch (Exception)
            {
            }

            // An empty or changed id restarts the count with the new value as candidate.
            if (live == System.Guid.Empty || live != candidate)
            {
                candidate = live;
                stableFor = 0f;
            }
            else
            {
                stableFor += 0.5f;
                if (stableFor >= 4f)
                {
                    lastExpeditionRunId = candidate;
                    expeditionRunIdSyncPending = false;
                    LogInfoIfEnabled($"[Expedition] Settled run id after load (timer): {candidate}");
                    yield break;
                }
            }
        }
    }

    
    /// <summary>
    /// The name "Autosave", matched without case, goes to the rotating autosave slots. Any other
    /// name gets the current expedition prefix and "--" in front if it lacks them, then a unique
    /// path.
    /// </summary>
    private string ResolveSavePathForName(string saveName)
    {
        var sanitized = NormalizeSaveDisplayName(saveName);

        if (sanitized.Equals("Autosave", StringComparison.OrdinalIgnoreCase))
            return ResolveAutosaveSlotPath();

        var prefix = GetOrCreateCurrentExpeditionPrefix();
        var expectedStart = prefix + "--";
        if (!sanitized.StartsWith(expectedStart, StringComparison.OrdinalIgnoreCase))
        {
            sanitized = expectedStart + sanitized;
        }
        return BuildUniqueSavePath(sanitized);
    }

    
    /// <summary>
    /// Caps the number of autosaves per expedition at the configured count, clamped to 1 through
    /// 100. When the cap is reached, the oldest files by last write time are deleted until one
    /// slot is free, before the new path is returned.
    /// </summary>
    private string ResolveAutosaveSlotPath()
    {
        var slotCap = Mathf.Clamp(autoSaveMaxSlots.Value, 1, 100);
        var prefix = GetOrCreateCurrentExpeditionPrefix();

        var baseName = prefix + "--Autosave-" + UiBuildDefaultSaveFileName() + ".peaksave.json";
        var baseFullPath = Path.Combine(saveDirectory, baseName);

        var autosavePattern = prefix + "--Autosave-*.peaksave.json";
        try
        {
            // Only files matching this expedition's prefix are counted, so other expeditions'
            // autosaves are never rotated out.
            var existing = new DirectoryInfo(saveDirectory).GetFiles(autosavePattern, SearchOption.TopDirectoryOnly);
            foreach (var oldest in existing.OrderBy(f => f.LastWriteTimeUtc).Take(existing.Length - slotCap + 1))
            {
                try
                {
                    oldest.Delete();
                }
                catch (Exception ex)
                {
                    if (enableLogs)
                        Logger.LogWarning($"Could not delete oldest autosave '{oldest.Name}' during rotation: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            if (enableLogs)
                Logger.LogWarning($"Could not enumerate existing autosaves for rotation: {ex.Message}");
        }

        return baseFullPath;
    }
    
    /// <summary>
    /// In TFA view only the current folder is tried. Otherwise the current, preferred and fallback
    /// folders are tried in order, skipping blanks and duplicates that differ only in case. The
    /// first writable one becomes saveDirectory. On failure only the last reason is shown.
    /// </summary>
    private bool EnsureSaveDirectoryReady(bool showStatus)
    {
        if (tfaView)
        {
            if (TryActivateSaveDirectory(saveDirectory, out var tfaReason))
            {
                return true;
            }

            if (enableLogs) Logger.LogWarning($"TFA save directory '{saveDirectory}' is unavailable: {tfaReason}");
            if (showStatus) SetStatus("Save failed: " + tfaReason, Color.red, 6f);
            return false;
        }

        string[] candidates = { saveDirectory, preferredSaveDirectory, fallbackSaveDirectory };
        var attempted = string.Empty;
        foreach (var candidate in candidates.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (TryActivateSaveDirectory(candidate, out var candidateReason))
            {
                return true;
            }

            attempted = candidateReason;
            if (enableLogs) Logger.LogWarning($"Save directory '{candidate}' is unavailable: {candidateReason}");
        }

        if (showStatus)
        {
            SetStatus(string.IsNullOrWhiteSpace(attempted)
                ? "Save failed: no writable save folder."
                : "Save failed: " + attempted, Color.red, 6f);
        }

        return false;
    }
    
    /// <summary>
    /// Writability is tested by creating the folder, writing a probe file and deleting it.
    /// saveDirectory changes only after that probe succeeds.
    /// </summary>
    private bool TryActivateSaveDirectory(string? candidate, out string failureReason)
    {
        failureReason = string.Empty;
        if (string.IsNullOrWhiteSpace(candidate))
        {
            failureReason = "invalid save folder path";
            return false;
        }

        try
        {
            Directory.CreateDirectory(candidate);
            var probe = Path.Combine(candidate, ".taynsm_write_test.tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);

            if (!string.Equals(saveDirectory, candidate, StringComparison.OrdinalIgnoreCase))
            {
                if (enableLogs) Logger.LogWarning($"Switching save directory to '{candidate}'.");
            }

            saveDirectory = candidate;
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            failureReason = "save folder is not writable";
            return false;
        }
        catch (Exception ex)
        {
            failureReason = string.IsNullOrWhiteSpace(ex.Message) ? "save folder is unavailable" : ex.Message;
            return false;
        }
    }
    
    /// <summary>
    /// Shows the innermost exception's first line, cut to 90 characters plus "...". For example, a
    /// 120-character message keeps its first 90 characters. Access errors get a fixed message.
    /// </summary>
    private static string BuildSaveFailureStatus(Exception? ex)
    {
        if (ex is UnauthorizedAccessException) return "Save failed: save folder is not writable.";
        var message = ex?.GetBaseException()?.Message;
        if (string.IsNullOrWhiteSpace(message)) return "Save failed. Check BepInEx log.";

        message = message.Trim();
        var newline = message.IndexOfAny(new[] { '\r', '\n' });
        if (newline >= 0) message = message.Substring(0, newline).Trim();
        const int maxLen = 90;
        if (message.Length > maxLen) message = message.Substring(0, maxLen).TrimEnd() + "...";
        return "Save failed: " + message;
    }
    
    /// <summary>
    /// Builds the load message the same way as the save one, but without a separate case for access
    /// errors.
    /// </summary>
    private static string BuildLoadFailureStatus(Exception? ex)
    {
        var message = ex?.GetBaseException()?.Message;
        if (string.IsNullOrWhiteSpace(message)) return "Load failed. Check BepInEx log.";

        message = message.Trim();
        var newline = message.IndexOfAny(new[] { '\r', '\n' });
        if (newline >= 0) message = message.Substring(0, newline).Trim();
        const int maxLen = 90;
        if (message.Length > maxLen) message = message.Substring(0, maxLen).TrimEnd() + "...";
        return "Load failed: " + message;
    }

    /// <summary>
    /// Replaces null, empty or whitespace text with "-".
    /// </summary>
    private static string Safe(string value) => string.IsNullOrWhiteSpace(value) ? "-" : value;
}
