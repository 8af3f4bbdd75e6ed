/*
 * Implements the Timeout pause. On pause it writes the run metadata and every player to a pause
 * file, moves living characters to one safe spot near the segment's entry campsite, and starts a
 * per-frame leash coroutine that keeps them there while IsGamePaused holds. During the pause the
 * Hot status is cleared repeatedly, arrow shooters are disarmed by zeroing their ammo, and the orb
 * fog is enlarged and stopped; the real values are kept in fields. On resume the leash stops and
 * players are warped back and their state reapplied from the pause file. After a real-time delay
 * the shooters, any campfire relit for the pause and the orb fog are put back. The shared fields
 * include _pauseSafeSpot, _lastLeashWarpTime, _pausedArrowAmmo, _pauseRelitCampfire and the saved
 * orb fog values, and the file also holds config toggle accessors and expedition-prefix helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using Zorro.Core;
using Zorro.UI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        // Captures the run metadata and every player into the envelope written as the Timeout pause file.
        private SaveEnvelope CapturePauseSnapshot()
        {
            // CaptureRunMetadata fills these in one call, and they are copied unchanged into the
            // metadata below.
            int? runDay;
            float? runTimeSeconds;
            bool? runTimerActive;
            float? timeOfDay;
            string inGameTime;
            float? fogProgressPercent;
            int? fogCurrentID;
            float? fogCurrentSize;
            bool? fogHasArrived;
            bool? fogIsMoving;
            float? fogCurrentWaitTime;
            float? gloomFogHeight;
            CaptureRunMetadata(out runDay, out runTimeSeconds, out runTimerActive, out timeOfDay, out inGameTime,
                out fogProgressPercent, out fogCurrentID, out fogCurrentSize, out fogHasArrived, out fogIsMoving,
                out fogCurrentWaitTime, out gloomFogHeight);

            // When GetOrCreateCurrentExpeditionPrefix returns null, the save name falls back to
            // "PauseState-pause" while expeditionName stays null. The prefix getter is called once
            // for each of the two fields.
            SaveEnvelope envelope = new SaveEnvelope
            {
                metadata = new SaveMetadata
                {
                    saveName = (GetOrCreateCurrentExpeditionPrefix() ?? "PauseState") + "-pause",
                    savedAtUtc = DateTime.UtcNow,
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
                    gameBuildVersion = Application.version
                }
            };
            // Players are captured into the envelope's own list, and playerCount is then read from
            // that list so the two agree.
            CapturePlayers(envelope.players, null);
            envelope.metadata.playerCount = envelope.players.Count;
            return envelope;
        }

        /// <summary>
        /// Moves one character to a position. A character whose PhotonView has an owner is moved by
        /// sending WarpPlayerRPC to all clients, so every peer sees the move. Otherwise only the
        /// local transform is set. A null character is ignored without logging.
        /// </summary>
        private void WarpCharacterTo(Character character, Vector3 position, string playerNameForLog)
        {
            if (character == null)
            {
                return;
            }

            PhotonView view = GetPhotonView(character);
            Photon.Realtime.Player owner = (view != null) ? view.Owner : null;
            if (view != null && owner != null)
            {
                view.RPC("WarpPlayerRPC", RpcTarget.All, position, false);
            }
            else
            {
                character.transform.position = position;
            }

            // Logged for both the RPC path and the local path; playerNameForLog is only used here.
            LogInfoIfEnabled(string.Format("[GamePause] Warped '{0}' to {1:F2}.", playerNameForLog, position));
        }

        /// <summary>
        /// Safety snapshot variant for the frozen Timeout state: grounded, not sprinting, full stamina,
        /// no extra stamina and Hunger cleared; every other captured status keeps its amount.
        /// </summary>
        private static CharacterSnapshot BuildSafetyCharacterSnapshot(Character character, CharacterSnapshot captured)
        {
            // Dead and passed-out flags, look values and checkpoint paths come from the captured
            // snapshot. Stamina is read live as the character's maximum and falls back to the
            // captured stamina only when the character is null.
            CharacterSnapshot safety = new CharacterSnapshot
            {
                dead = captured.dead,
                passedOut = captured.passedOut,
                fullyPassedOut = captured.fullyPassedOut,
                isGrounded = true,
                isSprinting = false,
                currentStamina = (character != null) ? character.GetMaxStamina() : captured.currentStamina,
                extraStamina = 0f,
                sinceGrounded = captured.sinceGrounded,
                lookValues = captured.lookValues,
                checkpointFlagPaths = captured.checkpointFlagPaths,
                statuses = new List<CharacterStatusSnapshot>()
            };

            // A null status list yields an empty list. Null entries are dropped, and every other
            // status is copied as a new object.
            if (captured.statuses != null)
            {
                foreach (CharacterStatusSnapshot status in captured.statuses)
                {
                    if (status == null)
                    {
                        continue;
                    }

                    // The match ignores case, so a captured "hunger" at 0.6 becomes 0 while, for
                    // example, a cold status at 0.3 stays 0.3.
                    bool isHunger = string.Equals(status.statusType, "Hunger", StringComparison.OrdinalIgnoreCase);
                    safety.statuses.Add(new CharacterStatusSnapshot
                    {
                        statusType = status.statusType,
                        amount = isHunger ? 0f : status.amount
                    });
                }
            }

            return safety;
        }

        /// <summary>
        /// Reports whether the MapHandler's current biome is the Citadel. A missing handler or any
        /// exception gives false, which makes PreferLitGloomSafeZone keep the entry spawn.
        /// </summary>
        private static bool IsCurrentBiomeCitadel()
        {
            try
            {
                MapHandler mapHandler = UnityEngine.Object.FindFirstObjectByType<MapHandler>();
                return mapHandler != null && mapHandler.GetCurrentBiome() == Biome.BiomeType.Citadel;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        // Zeroes the Hot status of every living character so heat doesn't build up while parked.
        private static void ClearHotStatusForPause(Player[] players)
        {
            CharacterAfflictions.STATUSTYPE hotStatus;
            // "Hot" is looked up by name, ignoring case. When the enum has no such member, or the
            // array is null, nothing is cleared.
            if (players == null || !Enum.TryParse<CharacterAfflictions.STATUSTYPE>("Hot", true, out hotStatus))
            {
                return;
            }

            foreach (Player player in players)
            {
                Character character = (player != null) ? player.character : null;
                // Dead characters and characters with missing data, refs or afflictions are
                // skipped.
                if (character == null || character.data == null || character.data.dead || character.refs == null || character.refs.afflictions == null)
                {
                    continue;
                }

                try
                {
                    // Amounts at or below 0.01 are left alone so negligible heat doesn't trigger a
                    // SetStatus call every tick. An exception for one character is swallowed so
                    // the rest are still processed.
                    if (character.refs.afflictions.GetCurrentStatus(hotStatus) > 0.01f)
                    {
                        character.refs.afflictions.SetStatus(hotStatus, 0f, false);
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Picks the spot the Timeout parks everyone at. Outside the Citadel the entry spawn is used
        /// as is. In the Citadel, when no lit non-candle safe zone covers the entry spawn, players are
        /// parked beside the lit zone nearest the local character; with none lit, the entry campfire
        /// is relit instead.
        /// </summary>
        private static Vector3 PreferLitGloomSafeZone(Vector3 entrySpawn)
        {
            try
            {
                // With no registered safe zones, or outside the Citadel, the entry spawn is
                // returned unchanged.
                if (Peak.GloomSafeZone.ALL_GLOOM_SAFE_ZONES.Count == 0 || !IsCurrentBiomeCitadel())
                {
                    return entrySpawn;
                }

                Peak.GloomSafeZone nearestLit = null;
                float nearestDistance = float.MaxValue;
                // "Nearest" is measured from the local character's center, or from the entry spawn
                // when there is no local character.
                Vector3 reference = (Character.localCharacter != null) ? Character.localCharacter.Center : entrySpawn;

                foreach (Peak.GloomSafeZone zone in Peak.GloomSafeZone.ALL_GLOOM_SAFE_ZONES)
                {
                    // Unlit zones and candle zones count neither as cover nor as a parking target.
                    if (zone == null || !zone.isLit || zone.isCandle)
                    {
                        continue;
                    }

                    // A lit zone within max(3, half its protection radius) of the spawn already
                    // covers it, and the method returns at once. A radius of 10 gives 5 m, and a
                    // radius of 4 gives the 3 m floor.
                    if (Vector3.Distance(zone.transform.position, entrySpawn) <= Mathf.Max(3f, zone.statusProtectionRadius * 0.5f))
                    {
                        return entrySpawn;
                    }

                    // This is only reached for lit zones that don't cover the spawn; the one
                    // closest to the reference point wins.
                    float distance = Vector3.Distance(zone.transform.position, reference);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestLit = zone;
                    }
                }

                // With no lit zone anywhere, the Spent entry campfire may be relit, and the entry
                // spawn is still returned either way.
                if (nearestLit == null)
                {
                    TryRelightEntryCampfireForPause(entrySpawn);
                    return entrySpawn;
                }

                // The park spot is 2 units along world +X from the zone's position;
                // PauseMovePlayersToSafety may adjust it afterwards through
                // TryFindSafePlayerPosition.
                Vector3 parkSpot = nearestLit.transform.position + Vector3.right * 2f;
                LogInfoIfEnabled(string.Format("[GamePause] Entry campfire isn't lit (no Gloom protection) - parking players at lit safe zone '{0}' ({1:F0}m from the host, protection radius {2:F1}) instead.", nearestLit.name, nearestDistance, nearestLit.statusProtectionRadius));
                return parkSpot;
            }
            catch (System.Exception ex)
            {
                // Any failure falls back to the unmodified entry spawn.
                LogWarningIfEnabled("[GamePause] Lit safe-zone lookup failed, using the entry campfire: " + ex.Message);
                return entrySpawn;
            }
        }

        /// <summary>
        /// Relights the Spent campfire nearest the entry spawn (within the block radius) through
        /// Light_Rpc for the session, and remembers it so it can be put back afterwards.
        /// </summary>
        private static void TryRelightEntryCampfireForPause(Vector3 entrySpawn)
        {
            try
            {
                // Relighting goes through an RPC, so nothing is done outside a room.
                if (!PhotonNetwork.InRoom)
                {
                    return;
                }

                Peak.GloomSafeZone nearestZone = null;
                // The search starts at TimeoutPickupBlockRadius, so only non-candle zones strictly
                // closer than that radius to the spawn can be chosen.
                float nearestDistance = TimeoutPickupBlockRadius;
                foreach (Peak.GloomSafeZone zone in Peak.GloomSafeZone.ALL_GLOOM_SAFE_ZONES)
                {
                    if (zone == null || zone.isCandle)
                    {
                        continue;
                    }

                    float distance = Vector3.Distance(zone.transform.position, entrySpawn);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestZone = zone;
                    }
                }

                Campfire campfire = (nearestZone != null) ? nearestZone.GetComponent<Campfire>() : null;
                // Only a campfire in the Spent state is relit; a missing Campfire component or any
                // other state just logs a warning.
                if (campfire == null || campfire.state != Campfire.FireState.Spent)
                {
                    LogWarningIfEnabled("[GamePause] Entry campfire isn't lit and couldn't be relit (no Spent campfire safe zone within 25m of the entry spawn) - players parked there will NOT be protected from the Gloom.");
                    return;
                }

                PhotonView view = campfire.GetComponent<PhotonView>();
                if (view == null)
                {
                    return;
                }

                // AllBuffered sends the light call to everyone, including players who join later
                // in the session.
                view.RPC("Light_Rpc", RpcTarget.AllBuffered, false, 0f);
                // Recording the campfire is what lets ExtinguishPauseRelitCampfire undo only a
                // light this code made.
                _pauseRelitCampfire = campfire;
                LogInfoIfEnabled(string.Format("[GamePause] Entry campfire '{0}' was Spent (no Gloom protection) - relit it for the Timeout via Light_Rpc (protection radius {1:F1}, {2:F1}m from the spawn point).", campfire.name, nearestZone.statusProtectionRadius, nearestDistance));
            }
            catch (System.Exception ex)
            {
                LogWarningIfEnabled("[GamePause] Relighting the entry campfire failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Puts the entry campfire back to Spent (Extinguish_Rpc) once the pause is over, so a
        /// mid-segment Timeout doesn't leave the campsite permanently lit.
        /// </summary>
        private static void ExtinguishPauseRelitCampfire()
        {
            // The field is cleared before any RPC, so a second call, or a call after a failure,
            // never extinguishes the same campfire twice.
            Campfire campfire = _pauseRelitCampfire;
            _pauseRelitCampfire = null;
            if (campfire == null)
            {
                return;
            }

            try
            {
                PhotonView view = campfire.GetComponent<PhotonView>();
                // Outside a room, or without a PhotonView, the campfire is forgotten without being
                // changed.
                if (view != null && PhotonNetwork.InRoom)
                {
                    view.RPC("Extinguish_Rpc", RpcTarget.AllBuffered);
                    LogInfoIfEnabled("[GamePause] Put entry campfire '" + campfire.name + "' back to Spent (Extinguish_Rpc).");
                }
            }
            catch (System.Exception ex)
            {
                LogWarningIfEnabled("[GamePause] Extinguishing the relit campfire failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the pause file, then moves every living player-owned character to the segment entry
        /// campsite, applies the safety snapshot and starts the leash that keeps them there for the
        /// duration of the Timeout. The saved positions are restored from the pause file on resume.
        /// </summary>
        private void PauseMovePlayersToSafety()
        {
            try
            {
                // Leash timestamps from an earlier pause are dropped so the grace period starts
                // fresh.
                _lastLeashWarpTime.Clear();

                // The snapshot is taken and written before anyone is moved, so the file holds the
                // pre-pause positions that resume restores.
                SaveEnvelope pauseState = CapturePauseSnapshot();
                // The resume code uses this stored path before calling GetPauseFilePath again.
                _activePauseFilePath = GetPauseFilePath();
                string json = JsonConvert.SerializeObject(pauseState, Formatting.Indented);
                // The JSON passes through TfaTimeout.AddEntry before it is written; the resume
                // path hands this same file text to TfaTimeout.ApplyEntry.
                json = TfaTimeout.AddEntry(json);
                File.WriteAllText(_activePauseFilePath, json);
                LogInfoIfEnabled(string.Format("[GamePause] Captured {0} player(s) to '{1}'.", pauseState.players.Count, _activePauseFilePath));

                // Without a MapHandler or base-camp spawn point, nobody is moved and the leash is
                // not started.
                Transform entryZone = MapHandler.Exists ? MapHandler.CurrentBaseCampSpawnPoint : null;
                if (entryZone == null)
                {
                    LogWarningIfEnabled("[GamePause] Could not resolve the current segment's entry campfire/spawn point - players will stay where they are, but timer/fog/day-night are still frozen.");
                }
                else
                {
                    Vector3 entrySpawn = entryZone.position;
                    // The lit-zone preference runs first and its result is then fine-tuned. If
                    // TryFindSafePlayerPosition fails, the unadjusted spot is used.
                    entrySpawn = PreferLitGloomSafeZone(entrySpawn);

                    Vector3 fixedPauseSpot;
                    if (TryFindSafePlayerPosition(entrySpawn, "(pause safe-spot)", out fixedPauseSpot))
                    {
                        entrySpawn = fixedPauseSpot;
                    }
                    _pauseSafeSpot = entrySpawn;

                    // Iterating the snapshots rather than live players means only captured players
                    // are moved, and dead ones are skipped.
                    foreach (PlayerSnapshot p in pauseState.players)
                    {
                        Player player = FindPlayer(p);
                        Character character = (player != null) ? player.character : null;
                        if (character == null || character.data == null || character.data.dead)
                        {
                            continue;
                        }

                        WarpCharacterTo(character, _pauseSafeSpot, p.playerName);
                        // The timestamp puts the character inside the leash grace period so the
                        // first leash pass doesn't warp it again.
                        _lastLeashWarpTime[character] = Time.time;

                        // The safety snapshot changes stamina, grounding and hunger but carries no
                        // position; the real values come back from the file on resume.
                        CharacterSnapshot safetySnapshot = BuildSafetyCharacterSnapshot(character, p.character);
                        ApplyCharacterSnapshot(character, safetySnapshot);
                    }

                    // Heat is cleared for every Player object in the scene, not only the captured
                    // ones.
                    ClearHotStatusForPause(UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None));

                    // Any earlier leash is stopped first so only one leash coroutine ever runs.
                    if (_pauseLeashCoroutine != null)
                    {
                        StopCoroutine(_pauseLeashCoroutine);
                    }
                    _pauseLeashCoroutine = StartCoroutine(EnforcePauseLeashRoutine());
                }
            }
            catch (System.Exception ex)
            {
                LogWarningIfEnabled("[GamePause] Failed to move players to safety: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs once per frame until IsGamePaused turns false. Each frame it warps living
        /// characters back to _pauseSafeSpot when they stray beyond PauseLeashRadius, except while
        /// loading or within the grace period after their last warp. Hot is cleared every 0.4 s,
        /// and fog, arrow shooters and diagnostics are handled every 5 s. An exception is logged
        /// and the loop goes on next frame.
        /// </summary>
        private IEnumerator EnforcePauseLeashRoutine()
        {
            float timeSinceFogResync = 0f;
            float timeSinceHotClear = 0f;
            while (IsGamePaused)
            {
                try
                {
                    Player[] allPlayers = UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None);
                    foreach (Player player in allPlayers)
                    {
                        Character character = (player != null) ? player.character : null;
                        if (character == null || character.data == null || character.data.dead)
                        {
                            continue;
                        }

                        // While isLoading is set, no character is leashed.
                        if (isLoading)
                        {
                            continue;
                        }

                        // Skip characters warped by the leash within the grace period so
                        // we don't immediately re-warp someone who was just placed at the safe spot.
                        float lastWarpTime;
                        if (_lastLeashWarpTime.TryGetValue(character, out lastWarpTime) &&
                            (Time.time - lastWarpTime) < PauseLeashGraceSeconds)
                        {
                            continue;
                        }

                        Vector3 currentPosition = GetCharacterPosition(character);
                        // The squared distance is compared with the squared radius so no square
                        // root is taken per character; Mathf.Sqrt is only used for the log line.
                        float sqrDistance = (currentPosition - _pauseSafeSpot).sqrMagnitude;
                        if (sqrDistance > (PauseLeashRadius * PauseLeashRadius))
                        {
                            LogInfoIfEnabled(string.Format("[GamePause] Leash: '{0}' is {1:F2} from safe spot (limit {2:F1}) - re-warping.", character.characterName, Mathf.Sqrt(sqrDistance), PauseLeashRadius));
                            WarpCharacterTo(character, _pauseSafeSpot, character.characterName);
                            // The timestamp is refreshed on every leash warp, so a character that
                            // keeps straying is warped at most once per grace period.
                            _lastLeashWarpTime[character] = Time.time;
                        }
                    }

                    // Both timers accumulate Time.deltaTime and reset to 0 once they fire rather
                    // than carrying the remainder over.
                    timeSinceHotClear += Time.deltaTime;
                    if (timeSinceHotClear >= 0.4f)
                    {
                        timeSinceHotClear = 0f;
                        ClearHotStatusForPause(allPlayers);
                    }

                    // Every 5s, re-broadcast the frozen fog state and keep the arrow shooters disarmed.
                    timeSinceFogResync += Time.deltaTime;
                    if (timeSinceFogResync >= 5f)
                    {
                        timeSinceFogResync = 0f;
                        RebroadcastFrozenFogState();
                        EnforceArrowShootersDisarmed();
                        LogGloomFieldHeights("while paused");
                        LogTimeoutDiagnostics();
                    }
                }
                catch (System.Exception ex)
                {
                    LogWarningIfEnabled("[GamePause] Leash enforcement error: " + ex.Message);
                }

                yield return null;
            }
        }

        // Arrow shooters are disarmed on the host by zeroing their ammo; each one gets
        // its original count back on resume.
        private static bool CanDriveArrowShooters()
        {
            // Offline play, or being the master client, is what allows changing shooter ammo.
            return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
        }

        /// <summary>
        /// With paused true, it records the ammo of every shooter (inactive ones included) that
        /// isn't already tracked, then zeroes it. Because an existing entry is never overwritten, a
        /// repeat call keeps the original count instead of a 0. With paused false, it writes the
        /// recorded counts back, skips destroyed shooters and empties the dictionary. On a
        /// non-master client in a room it does nothing.
        /// </summary>
        private void SetArrowShootersPaused(bool paused)
        {
            try
            {
                if (!CanDriveArrowShooters())
                {
                    return;
                }

                if (paused)
                {
                    int disarmed = 0;
                    foreach (ArrowShooter shooter in UnityEngine.Object.FindObjectsByType<ArrowShooter>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        if (shooter == null)
                        {
                            continue;
                        }

                        if (!_pausedArrowAmmo.ContainsKey(shooter))
                        {
                            _pausedArrowAmmo[shooter] = shooter.ammo;
                        }

                        if (shooter.ammo != 0)
                        {
                            shooter.ammo = 0;
                            // Only shooters that actually had ammo are counted. A shooter with 3
                            // is recorded as 3 and counted, while a second disarm call finds it at
                            // 0 and doesn't count it.
                            disarmed++;
                        }
                    }
                    LogInfoIfEnabled(string.Format("[GamePause] Disarmed {0} arrow shooter(s) ({1} tracked).", disarmed, _pausedArrowAmmo.Count));
                }
                else
                {
                    int rearmed = 0;
                    foreach (KeyValuePair<ArrowShooter, int> entry in _pausedArrowAmmo)
                    {
                        if (entry.Key != null)
                        {
                            entry.Key.ammo = entry.Value;
                            rearmed++;
                        }
                    }
                    _pausedArrowAmmo.Clear();
                    LogInfoIfEnabled(string.Format("[GamePause] Re-armed {0} arrow shooter(s).", rearmed));
                }
            }
            catch (System.Exception ex)
            {
                LogWarningIfEnabled("[GamePause] Arrow shooter " + (paused ? "disarm" : "re-arm") + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The wait uses unscaled real time. If a new pause has started by then, nothing is
        /// restored, leaving the fields for that pause. Otherwise shooters, the relit campfire and
        /// the orb fog are restored in that order.
        /// </summary>
        private IEnumerator RearmArrowShootersAfterDelay(float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
            if (IsGamePaused)
            {
                yield break;
            }

            SetArrowShootersPaused(false);
            ExtinguishPauseRelitCampfire();
            RestoreOrbFogAfterTimeout();
        }

        /// <summary>
        /// Called every 5 s from the leash; it re-zeroes any tracked shooter whose ammo has become
        /// non-zero. An empty dictionary means no disarm happened, so nothing is done.
        /// </summary>
        private void EnforceArrowShootersDisarmed()
        {
            if (_pausedArrowAmmo.Count == 0 || !CanDriveArrowShooters())
            {
                return;
            }

            foreach (ArrowShooter shooter in _pausedArrowAmmo.Keys)
            {
                if (shooter != null && shooter.ammo != 0)
                {
                    shooter.ammo = 0;
                }
            }
        }

        // The orb fog keeps moving while the timer is frozen, so for the Timeout it is pushed
        // to a size that encloses the map and stopped; resume puts the real size back.
        private void ClearOrbFogForTimeout()
        {
            try
            {
                // Only the master client, or offline play, changes the orb fog.
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
                {
                    return;
                }

                OrbFogHandler orb = Singleton<OrbFogHandler>.Instance;
                if (orb == null)
                {
                    return;
                }

                // The real size and moving flag are saved once per Timeout, so a repeat call
                // doesn't store the already-enlarged size.
                if (!_orbFogStateSaved)
                {
                    _orbFogSavedSize = orb.currentSize;
                    _orbFogSavedMoving = orb.isMoving;
                    _orbFogStateSaved = true;
                }

                // Max keeps the fog from ever shrinking here: a current size already above
                // OrbFogClearedSize is kept as is.
                float clearedSize = Mathf.Max(orb.currentSize, OrbFogClearedSize);
                orb.currentSize = clearedSize;
                orb.isMoving = false;
                FogSphere sphere = orb.GetComponentInChildren<FogSphere>();
                if (sphere != null)
                {
                    sphere.currentSize = clearedSize;
                }
                PhotonView view = orb.GetComponent<PhotonView>();
                if (view != null && PhotonNetwork.InRoom)
                {
                    // The RPC carries the enlarged size with moving false, so every client gets
                    // the same stopped fog.
                    view.RPC("RPC_InitFog", RpcTarget.All, orb.currentID, clearedSize, orb.hasArrived, false);
                }
                LogInfoIfEnabled(string.Format("[GamePause] Orb fog cleared for the Timeout (real size {0:F1}, moving={1}, arrived={2}).", _orbFogSavedSize, _orbFogSavedMoving, orb.hasArrived));
            }
            catch (System.Exception ex)
            {
                LogWarningIfEnabled("[GamePause] Could not clear the orb fog: " + ex.Message);
            }
        }

        private void RestoreOrbFogAfterTimeout()
        {
            try
            {
                if (!_orbFogStateSaved)
                {
                    return;
                }
                // The flag is cleared first so the saved values are applied at most once and the
                // next Timeout saves fresh ones.
                _orbFogStateSaved = false;

                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
                {
                    return;
                }

                OrbFogHandler orb = Singleton<OrbFogHandler>.Instance;
                if (orb == null)
                {
                    return;
                }

                // The current ID and arrival flag are left as they are now; only size and movement
                // return to the saved values.
                orb.currentSize = _orbFogSavedSize;
                orb.isMoving = _orbFogSavedMoving;
                FogSphere sphere = orb.GetComponentInChildren<FogSphere>();
                if (sphere != null)
                {
                    sphere.currentSize = _orbFogSavedSize;
                }
                PhotonView view = orb.GetComponent<PhotonView>();
                if (view != null && PhotonNetwork.InRoom)
                {
                    view.RPC("RPC_InitFog", RpcTarget.All, orb.currentID, _orbFogSavedSize, orb.hasArrived, _orbFogSavedMoving);
                }
                LogInfoIfEnabled(string.Format("[GamePause] Orb fog put back after the Timeout (size {0:F1}, moving={1}).", _orbFogSavedSize, _orbFogSavedMoving));
            }
            catch (System.Exception ex)
            {
                LogWarningIfEnabled("[GamePause] Could not restore the orb fog: " + ex.Message);
            }
        }

        // Logs the orb fog state and every character's active statuses while the timer is frozen.
        private void LogTimeoutDiagnostics()
        {
            try
            {
                OrbFogHandler orb = Singleton<OrbFogHandler>.Instance;
                FogSphere sphere = (orb != null) ? orb.GetComponentInChildren<FogSphere>() : null;
                if (orb != null)
                {
                    // A missing sphere prints "none" or "n/a" in its three fields instead of
                    // failing.
                    LogInfoIfEnabled(string.Format("[TimeoutDiag] OrbFog: handler size={0:F1}, moving={1}, arrived={2}, id={3}, resting={4}; sphere size={5}, ENABLE={6}, fogPoint={7}.",
                        orb.currentSize,
                        orb.isMoving,
                        orb.hasArrived,
                        orb.currentID,
                        orb.PlayersAreResting,
                        (sphere != null) ? sphere.currentSize.ToString("F1") : "none",
                        (sphere != null) ? sphere.ENABLE.ToString("F2") : "n/a",
                        (sphere != null) ? sphere.fogPoint.ToString("F1") : "n/a"));
                }
                else
                {
                    LogInfoIfEnabled("[TimeoutDiag] No OrbFogHandler in this scene.");
                }

                // Every STATUSTYPE value is queried for every character, and only amounts above
                // 0.001 are listed.
                Array statusTypes = Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE));
                foreach (Character character in Character.AllCharacters)
                {
                    if (character == null || character.data == null || character.refs == null || character.refs.afflictions == null)
                    {
                        continue;
                    }

                    StringBuilder statuses = new StringBuilder();
                    for (int i = 0; i < statusTypes.Length; i++)
                    {
                        CharacterAfflictions.STATUSTYPE statusType = (CharacterAfflictions.STATUSTYPE)statusTypes.GetValue(i);
                        float amount = character.refs.afflictions.GetCurrentStatus(statusType);
                        if (amount > 0.001f)
                        {
                            statuses.Append(statusType).Append('=').Append(amount.ToString("F3")).Append(' ');
                        }
                    }

                    string sphereInfo = "n/a";
                    if (sphere != null)
                    {
                        float distance = Vector3.Distance(sphere.fogPoint, character.Center);
                        // Distance from the fog point minus the sphere size is positive outside
                        // the sphere: a character 120 m from the point of a sphere of size 100
                        // reads "20.0m OUTSIDE (cold)".
                        sphereInfo = string.Format("{0:F1}m {1} the sphere", distance - sphere.currentSize, distance > sphere.currentSize ? "OUTSIDE (cold)" : "inside");
                    }

                    LogInfoIfEnabled(string.Format("[TimeoutDiag] '{0}': dead={1}, passedOut={2}, {3}, isInFog={4}, statuses: {5}",
                        character.characterName,
                        character.data.dead,
                        character.data.fullyPassedOut,
                        sphereInfo,
                        character.data.isInFog,
                        statuses.Length == 0 ? "none" : statuses.ToString()));
                }
            }
            catch (System.Exception ex)
            {
                LogWarningIfEnabled("[TimeoutDiag] failed: " + ex.Message);
            }
        }

        // Sends the current orb fog and fog height to everyone so clients stay on the frozen values.
        private void RebroadcastFrozenFogState()
        {
            // Resends the current orb ID, size and arrival flag with moving forced to false, plus
            // the current fog height, to all clients. No room check is made, and failures are only
            // logged.
            try
            {
                OrbFogHandler orb = Singleton<OrbFogHandler>.Instance;
                if (orb != null)
                {
                    PhotonView orbView = orb.GetComponent<PhotonView>();
                    if (orbView != null)
                    {
                        orbView.RPC("RPC_InitFog", RpcTarget.All, orb.currentID, orb.currentSize, orb.hasArrived, false);
                    }
                }

                Fog fog = UnityEngine.Object.FindFirstObjectByType<Fog>();
                if (fog != null)
                {
                    PhotonView fogView = fog.GetComponent<PhotonView>();
                    if (fogView != null)
                    {
                        fogView.RPC("RPCA_SyncFog", RpcTarget.All, fog.fogHeight);
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogWarningIfEnabled("[GamePause] Periodic fog resync failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops the leash and, unless the load already placed everyone (_pauseResumeSkipsRestore),
        /// warps players back and reapplies their state from the pause file, which is then deleted.
        /// </summary>
        private void ResumeRestorePlayersFromSafety()
        {
            // The leash is stopped first; otherwise it could warp restored players straight back
            // to the safe spot.
            if (_pauseLeashCoroutine != null)
            {
                StopCoroutine(_pauseLeashCoroutine);
                _pauseLeashCoroutine = null;
            }

            // When the load has already placed players, the pause file is only deleted, with any
            // delete error ignored.
            if (_pauseResumeSkipsRestore)
            {
                try
                {
                    string skippedPath = _activePauseFilePath ?? GetPauseFilePath();
                    if (File.Exists(skippedPath))
                    {
                        File.Delete(skippedPath);
                    }
                }
                catch
                {
                }
                _activePauseFilePath = null;
                LogInfoIfEnabled("[GamePause] Skipped restoring positions from the pause file (the load already placed players).");
                return;
            }

            try
            {
                string path = _activePauseFilePath ?? GetPauseFilePath();
                // A missing file leaves players where they are.
                if (!File.Exists(path))
                {
                    LogWarningIfEnabled("[GamePause] No pause file found at '" + path + "' - nothing to restore positions from (timer/fog/day-night were still un-frozen above).");
                    return;
                }

                string json = File.ReadAllText(path);
                SaveEnvelope pauseState = JsonConvert.DeserializeObject<SaveEnvelope>(json);
                if (pauseState == null || pauseState.players == null)
                {
                    LogWarningIfEnabled("[GamePause] Pause file was empty or malformed - nothing to restore.");
                    return;
                }

                // TfaTimeout.ApplyEntry receives the raw file text before any player is restored.
                TfaTimeout.ApplyEntry(json);
                foreach (PlayerSnapshot p in pauseState.players)
                {
                    Player player = FindPlayer(p);
                    Character character = (player != null) ? player.character : null;
                    // Unlike the pause path, dead characters are not skipped, so every found
                    // character gets its captured snapshot back.
                    if (character == null || character.data == null)
                    {
                        continue;
                    }

                    // The position comes from the pause file, meaning where the player stood
                    // before the Timeout moved them.
                    WarpCharacterTo(character, p.position.ToUnity(), p.playerName);
                    ApplyCharacterSnapshot(character, p.character);
                    if (enableLogs)
                    {
                        StartCoroutine(LogCharacterSpreadAfterWarp(character, p.playerName, "resume", p.position.ToUnity()));
                    }
                    // A post-warp proxy snap is scheduled once per restored player.
                    SchedulePostWarpProxySnap();
                }
                LogInfoIfEnabled(string.Format("[GamePause] Restored {0} player(s) from '{1}'.", pauseState.players.Count, path));

                // The file is deleted only after a successful restore; a delete error is ignored
                // and the stored path is cleared anyway.
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
                _activePauseFilePath = null;
            }
            catch (System.Exception ex)
            {
                LogWarningIfEnabled("[GamePause] Failed to restore players from pause file: " + ex.Message);
            }
        }

        /// <summary>
        /// Refreshes the cached enableLogs from the config entry and returns it; an unbound entry
        /// counts as true.
        /// </summary>
        internal bool UiGetLogsEnabled()
        {
            enableLogs = (logsEnabled != null) ? logsEnabled.Value : true;
            return enableLogs;
        }

        /// <summary>
        /// A value of 1 means on and any other value means off. When the config entry is null,
        /// neither the cache nor the config changes.
        /// </summary>
        internal void UiSetLogsEnabled(int value)
        {
            if (logsEnabled != null)
            {
                enableLogs = value == 1;
                logsEnabled.Value = value == 1;
            }
        }

        /// <summary>
        /// Refreshes the cached enableQuickLoad from the config entry and returns it; an unbound
        /// entry counts as true.
        /// </summary>
        internal bool UiGetQuickLoadEnabled()
        {
            enableQuickLoad = (quickLoadEnabled != null) ? quickLoadEnabled.Value : true;
            return enableQuickLoad;
        }

        /// <summary>
        /// Same rule as the logs setter: 1 turns quick load on, any other value off, and a null
        /// entry changes nothing.
        /// </summary>
        internal void UiSetQuickLoadEnabled(int value)
        {
            if (quickLoadEnabled != null)
            {
                enableQuickLoad = value == 1;
                quickLoadEnabled.Value = value == 1;
            }
        }

        // Expedition prefixes look like "20240131" + hour + minutes + AM/PM, e.g. "20240131945PM".
        private static string GenerateExpeditionPrefix()
        {
            // "h" is the 12-hour hour without a leading zero, so the hour part is one or two
            // digits; "tt" gives AM or PM under the invariant culture.
            return DateTime.Now.ToString("yyyyMMddhmmtt", CultureInfo.InvariantCulture).ToUpperInvariant();
        }

        /// <summary>
        /// Returns the file name's text before the first "--". Null or empty input, a name without
        /// "--", or a name starting with "--" returns null.
        /// </summary>
        internal static string ExtractExpeditionPrefix(string fileNameOrPath)
        {
            if (string.IsNullOrEmpty(fileNameOrPath))
            {
                return null;
            }

            string fileName = Path.GetFileName(fileNameOrPath);
            int separatorIndex = fileName.IndexOf("--", StringComparison.Ordinal);
            if (separatorIndex <= 0)
            {
                return null;
            }
            return fileName.Substring(0, separatorIndex);
        }

        /// <summary>
        /// Names without a prefix are all grouped under "Ungrouped".
        /// </summary>
        internal static string GetExpeditionGroupKey(string fileNameOrPath)
        {
            return ExtractExpeditionPrefix(fileNameOrPath) ?? "Ungrouped";
        }

        /// <summary>
        /// Reverses GenerateExpeditionPrefix: the first 8 characters are the date and the rest is
        /// time digits followed by AM or PM. Any parse failure or out-of-range value returns null.
        /// </summary>
        internal static DateTime? ParseExpeditionPrefixDate(string prefix)
        {
            if (string.IsNullOrEmpty(prefix) || prefix.Length < 8)
            {
                return null;
            }

            try
            {
                string datePart = prefix.Substring(0, 8);
                string timePart = prefix.Substring(8);
                // AM is searched first, and PM only when no AM is found.
                int markerIndex = timePart.IndexOf("AM", StringComparison.OrdinalIgnoreCase);
                if (markerIndex < 0)
                {
                    markerIndex = timePart.IndexOf("PM", StringComparison.OrdinalIgnoreCase);
                }
                // At least three digits must come before the marker, one for the hour and two for
                // the minutes.
                if (markerIndex < 3)
                {
                    return null;
                }

                string digits = timePart.Substring(0, markerIndex);
                string marker = timePart.Substring(markerIndex, 2).ToUpperInvariant();
                if (digits.Length < 3)
                {
                    return null;
                }

                // The last two digits are minutes and the rest the hour: "945PM" gives minute 45
                // and hour 9, and "1005AM" gives hour 10 and minute 5.
                string minutePart = digits.Substring(digits.Length - 2);
                string hourPart = digits.Substring(0, digits.Length - 2);

                DateTime date;
                if (!DateTime.TryParseExact(datePart, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    return null;
                }

                int hour;
                int minute;
                if (!int.TryParse(hourPart, out hour) || !int.TryParse(minutePart, out minute))
                {
                    return null;
                }

                // PM adds 12 except at 12, and 12 AM becomes 0: "945PM" ends as 21:45 and "1205AM"
                // as 00:05.
                if (marker == "PM" && hour != 12)
                {
                    hour += 12;
                }
                if (marker == "AM" && hour == 12)
                {
                    hour = 0;
                }
                // The range check rejects values the format never produces, such as "13" with PM
                // becoming 25.
                if (hour < 0 || hour > 23 || minute < 0 || minute > 59)
                {
                    return null;
                }

                // The result has DateTimeKind Unspecified because the date was parsed with
                // DateTimeStyles.None.
                return date.Date.AddHours(hour).AddMinutes(minute);
            }
            catch
            {
                return null;
            }
        }
    }
}
