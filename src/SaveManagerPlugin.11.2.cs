/*
 * Saves and restores world state for a save system: rising lava or gloom fields, temple column
 * layouts, player zombies and generic tracked world objects such as checkpoint flags, plus a few
 * post-warp diagnostics. Capture code writes live objects into a SaveEnvelope, keyed by transform
 * path. Restore code finds the live objects again by that path, with a fallback that pairs exactly
 * one snapshot with exactly one live object. Lava and temple restores return early on a non-master
 * client in a room; they apply state locally and then mirror it to the other clients through
 * Photon RPCs, some of them delayed by coroutines on Instance. Two fields are shared across calls:
 * _lastRestoredLavaSnapshots stops repeated lava restores of the same list, and
 * _proxySnapScheduled merges proxy-snap requests into one.
 */
using Photon.Pun;
using Photon.Realtime;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using GarreLor;
using BepInEx;
using BepInEx.Bootstrap;


namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Records every LavaRising in the scene, inactive ones included, into a fresh
        /// envelope.lavaRising list that replaces any earlier one. Each entry keeps the transform
        /// path used to find the field again, plus started, ended, timeTraveled and
        /// secondsWaitedToStart. A null envelope is ignored. If an exception occurs, it is logged
        /// and the entries added before it stay in the list.
        /// </summary>
        private void CaptureLavaRising(SaveEnvelope envelope)
        {
            try
            {
                if (envelope == null) return;
                envelope.lavaRising = new List<LavaRisingSnapshot>();
                foreach (LavaRising lava in FindObjectsByType<LavaRising>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (lava == null) continue;
                    envelope.lavaRising.Add(new LavaRisingSnapshot
                    {
                        objectPath = BuildTransformPath(lava.transform),
                        started = lava.started,
                        ended = lava.ended,
                        timeTraveled = lava.timeTraveled,
                        secondsWaitedToStart = lava.secondsWaitedToStart
                    });
                    // travelTime and initialWaitTime appear only in this log as context for the
                    // progress values; they are not stored in the snapshot.
                    LogInfoIfEnabled($"[LavaRising] Captured '{lava.name}' ({lava.risingFieldType}): started={lava.started}, ended={lava.ended}, timeTraveled={lava.timeTraveled:F1}/{lava.travelTime:F0}s, waited={lava.secondsWaitedToStart:F1}/{lava.initialWaitTime:F0}s.");
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[LavaRising] Could not capture: " + ex.Message);
            }
        }

        // Applies saved progress to each live LavaRising via the game's own RecieveLavaData
        // (applied locally, then mirrored to the others). First pass with real saved progress wins:
        // replays and late-joiners carry the same unchanged list and hit the reference check below.
        private void RestoreLavaRising(List<LavaRisingSnapshot> snapshots)
        {
            if (snapshots == null || snapshots.Count == 0) return;
            // This compares references, not contents. A freshly deserialized list with identical
            // contents is a new object and is restored again.
            if (ReferenceEquals(snapshots, _lastRestoredLavaSnapshots)) return; // same unchanged save
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return; // belt-and-suspenders
            try
            {
                // Inactive fields are included so that a field whose GameObject is currently
                // disabled can still receive its saved state.
                var live = FindObjectsByType<LavaRising>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                if (live == null || live.Length == 0) return;
                int restored = 0;
                foreach (var snapshot in snapshots)
                {
                    if (snapshot == null) continue;
                    LavaRising match = null;
                    foreach (var candidate in live)
                    {
                        // Paths are compared ordinally, so the match is case-sensitive. If two
                        // live fields share a path, only the first one in the unsorted search
                        // result can ever be matched.
                        if (candidate != null && string.Equals(BuildTransformPath(candidate.transform), snapshot.objectPath, StringComparison.Ordinal))
                        {
                            match = candidate;
                            break;
                        }
                    }
                    // This is the lone-pair fallback. With 1 snapshot and 1 live field, they are
                    // paired even when their paths differ. With 2 snapshots and 1 live field, no
                    // fallback applies and unmatched snapshots are skipped.
                    if (match == null && snapshots.Count == 1 && live.Length == 1) match = live[0];
                    if (match == null)
                    {
                        LogWarningIfEnabled("[LavaRising] No live LavaRising for '" + Safe(snapshot.objectPath) + "' - not restored.");
                        continue;
                    }
                    ApplyLavaRisingState(match, snapshot);
                    restored++;
                }
                // Only remember passes that restored something: a pass where every target failed
                // (scene not loaded yet) should be retried by the next replay.
                if (restored > 0) _lastRestoredLavaSnapshots = snapshots;
            }
            catch (Exception ex)
            {
                // The full exception, stack trace included, is logged. _lastRestoredLavaSnapshots
                // is left unchanged, so the next call tries again.
                LogWarningIfEnabled($"[LavaRising] Restore failed: {ex}");
            }
        }

        // The save was made before this LavaRising started, so its field is put back too:
        // back to the start height and the un-dimmed state.
        private static void ResetLavaFieldToStart(LavaRising target)
        {
            try
            {
                // The start height is read by reflection. If LavaStartHeightField was not found,
                // the height is 0, and a height of exactly 0 skips the move. A field whose real
                // start is y = 0 is therefore never moved here.
                float startHeight = LavaStartHeightField != null ? (float)LavaStartHeightField.GetValue(target) : 0f;
                if (target.lava != null && startHeight != 0f)
                {
                    // Only y changes; x and z keep their current values. Both target.lava.position
                    // and its transform position receive the same vector.
                    var p = target.lava.transform.position;
                    p.y = startHeight;
                    target.lava.position = p;
                    target.lava.transform.position = p;
                }
                // The shown-message flag is cleared, matching a field that has not started yet. A
                // null reflection field makes this a silent no-op.
                LavaShownMessageField?.SetValue(target, false);
                if (target.risingFieldType == LavaRising.RisingFieldType.Gloom)
                {
                    // HeightFogAmount is a global shader float, so zeroing it affects every
                    // material that reads it, not only this field.
                    LavaGloomAmountField?.SetValue(target, 0f);
                    Shader.SetGlobalFloat("HeightFogAmount", 0f);
                }
                LogInfoIfEnabled($"[LavaRising] Reset '{target.name}' to its starting height {startHeight:F2} (the save was made before it started).");
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[LavaRising] Could not reset the field to its start: " + ex.Message);
            }
        }

        // Resets a running or finished field on the other clients in two ordered RPCs:
        // a bare start first, then the saved progress half a second later.
        private static IEnumerator ResetRemoteLavaFieldRoutine(PhotonView view, LavaRisingSnapshot snapshot)
        {
            // For example, with a saved snapshot of started=false, timeTraveled=40 and waited=12,
            // the first RPC sends (true, false, 0.01, 12). After the wait, the second sends
            // (false, false, 40, 12).
            view.RPC("RPC_SyncLava", RpcTarget.Others, true, false, 0.01f, snapshot.secondsWaitedToStart);
            // The wait is in real time, so it still elapses while Time.timeScale is 0.
            yield return new WaitForSecondsRealtime(0.5f);
            // If the view was destroyed during the wait, Unity's null check ends the routine and
            // the second RPC is never sent.
            if (view == null) yield break;
            view.RPC("RPC_SyncLava", RpcTarget.Others, snapshot.started, snapshot.ended, snapshot.timeTraveled, snapshot.secondsWaitedToStart);
        }

        /// <summary>
        /// Applies one snapshot to one live field in this order: the game's RecieveLavaData, then
        /// local fixes to height, flags and gloom, then network mirroring. wasRunning is read
        /// before RecieveLavaData, so it reflects the field's state before the restore and decides
        /// which mirroring route is used.
        /// </summary>
        private static void ApplyLavaRisingState(LavaRising target, LavaRisingSnapshot snapshot)
        {
            bool wasRunning = target.started || target.ended;
            target.RecieveLavaData(snapshot.started, snapshot.ended, snapshot.timeTraveled, snapshot.secondsWaitedToStart);
            // The reset runs after RecieveLavaData, so its start height and cleared flags override
            // whatever that call set.
            if (!snapshot.started) ResetLavaFieldToStart(target);
            // A started field gets its start state: the message counts as shown, and a Gloom field
            // gets its full gloom amount and height fog.
            if (snapshot.started)
            {
                // If the reflected field was not found, ?. skips the assignment silently and the
                // message flag keeps its value.
                LavaShownMessageField?.SetValue(target, true);
                if (target.risingFieldType == LavaRising.RisingFieldType.Gloom)
                {
                    LavaGloomAmountField?.SetValue(target, 1f);
                    Shader.SetGlobalFloat("HeightFogAmount", 1f);
                }
            }
            // A finished field is moved to the height of its topTransform, where one is assigned.
            if (snapshot.ended && target.lava != null && target.topTransform != null)
            {
                var pos = target.lava.transform.position;
                // Only the y coordinate moves to the topTransform's height; x and z are kept.
                pos.y = target.topTransform.position.y;
                target.lava.position = pos;
                target.lava.transform.position = pos;
            }
            // Sync everyone else from the master too, so a replay or late-joiner sees the same
            // restored state.
            var photonView = target.photonView;
            // Outside a room nothing is sent, and only the local field changes.
            if (photonView != null && PhotonNetwork.InRoom)
            {
                var inst = Instance;
                // The two-step route is taken only when the snapshot has not started, the live
                // field had started or ended, and Instance exists. For example, a live started
                // field restored to an unstarted save goes through the coroutine, while an
                // unstarted field restored to an unstarted save gets one RPC with started=false. A
                // null Instance also falls back to the single RPC.
                if (!snapshot.started && wasRunning && inst != null)
                {
                    // A field that was running or finished but saved before starting is reset on
                    // the others in two steps.
                    inst.StartCoroutine(ResetRemoteLavaFieldRoutine(photonView, snapshot));
                }
                else
                {
                    // Ordinary start/end/time-traveled/wait mirroring.
                    photonView.RPC("RPC_SyncLava", RpcTarget.Others, snapshot.started, snapshot.ended, snapshot.timeTraveled, snapshot.secondsWaitedToStart);
                }
            }
            // travelTime comes from the live field, since the snapshot does not store it.
            LogInfoIfEnabled($"[LavaRising] Restored '{target.name}' ({target.risingFieldType}): started={snapshot.started}, ended={snapshot.ended}, timeTraveled={snapshot.timeTraveled:F1}/{target.travelTime:F0}s, waited={snapshot.secondsWaitedToStart:F1}.");
        }

        // While paused, the master rebroadcasts every started and still-running active field
        // to the others every half second.
        private IEnumerator RebroadcastLavaWhilePaused()
        {
            // The loop ends by itself once the game unpauses. The extra check after each wait
            // stops any RPC from going out after an unpause that happened during the wait.
            while (IsGamePaused)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                if (!IsGamePaused) yield break;
                // A client that is not master stops for the rest of this pause rather than waiting
                // for a master change.
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) yield break;
                try
                {
                    // Unlike capture and restore, inactive fields are excluded here.
                    foreach (var lava in FindObjectsByType<LavaRising>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    {
                        if (lava != null && lava.started && !lava.ended && lava.photonView != null)
                        {
                            // Only running fields, those started and not ended, are resent.
                            // Finished fields and fields that have not started are never
                            // rebroadcast.
                            lava.photonView.RPC("RPC_SyncLava", RpcTarget.Others, lava.started, lava.ended, lava.timeTraveled, lava.secondsWaitedToStart);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWarningIfEnabled("[LavaRising] Pause rebroadcast failed: " + ex.Message);
                    // The first error ends the routine; it is not retried until the routine is
                    // started again.
                    yield break;
                }
            }
        }

        // Post-warp diagnostic: where a warped-in character actually lands, sampled at a few
        // checkpoints after the move.
        private IEnumerator LogCharacterSpreadAfterWarp(Character character, string playerName, string label, Vector3 target)
        {
            // The checkpoints are totals since the warp. Each wait is the difference from the
            // previous one: 1, 2, 5 and 7 seconds, giving samples at 1, 3, 8 and 15 s.
            float elapsed = 0f;
            foreach (float checkpoint in new[] { 1f, 3f, 8f, 15f })
            {
                yield return new WaitForSecondsRealtime(checkpoint - elapsed);
                elapsed = checkpoint;
                // If the character is destroyed, or its data is gone, sampling stops with no
                // further log.
                if (character == null || character.data == null) yield break;
                try
                {
                    var center = character.Center;
                    float minY = float.MaxValue, maxY = float.MinValue;
                    string lowest = "?";
                    // Every BodypartType value is tried. Missing parts are skipped, and errors on
                    // a single part are swallowed so they do not abort the sample. If no part is
                    // found, minY stays float.MaxValue and the lowest part stays "?" in the log.
                    foreach (BodypartType partType in Enum.GetValues(typeof(BodypartType)))
                    {
                        try
                        {
                            var part = character.GetBodypart(partType);
                            if (part == null || part.transform == null) continue;
                            float y = part.transform.position.y;
                            if (y < minY) { minY = y; lowest = partType.ToString(); }
                            if (y > maxY) maxY = y;
                        }
                        catch (Exception) { }
                    }
                    // What is directly beneath the landing spot.
                    string floor = "none";
                    // The ray starts 1 unit above the center and travels 8 units down, so it
                    // reaches 7 units below the center. It tests only terrainMapMask layers and
                    // ignores triggers.
                    if (Physics.Raycast(center + Vector3.up, Vector3.down, out RaycastHit hit, 8f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                        floor = $"{hit.point.y:F2} ({hit.collider.name})";
                    var view = GetPhotonView(character);
                    // A negative dy means the center ended up below the warp target.
                    LogInfoIfEnabled($"[PostWarpDiag] {label} '{playerName}' +{checkpoint:F0}s: isMine={view != null && view.IsMine}, target.y={target.y:F2}, center={center.ToString("F2")} (dy {center.y - target.y:F2}), body parts y {minY:F2}..{maxY:F2} (lowest {lowest}), floor under center y={floor}, grounded={character.data.isGrounded}.");
                }
                catch (Exception ex)
                {
                    LogWarningIfEnabled("[PostWarpDiag] failed: " + ex.Message);
                    yield break;
                }
            }
        }

        // One CharacterSyncer.SnapToRemoteValues() after the warps have settled; triggers that
        // arrive before it runs are coalesced into this one.
        private void SchedulePostWarpProxySnap()
        {
            // The flag is set before the coroutine starts, so any further calls before the wait
            // ends return here without starting another routine.
            if (_proxySnapScheduled) return;
            _proxySnapScheduled = true;
            StartCoroutine(PostWarpProxySnapRoutine());
        }

        private IEnumerator PostWarpProxySnapRoutine()
        {
            // Real-time wait, so it elapses even when time is scaled to zero.
            yield return new WaitForSecondsRealtime(2.5f);
            // The flag is cleared right after the wait and before the snap, so a trigger arriving
            // later schedules a fresh snap.
            _proxySnapScheduled = false;
            // If the game is paused when the wait ends, the snap is dropped rather than deferred.
            if (IsGamePaused) yield break;
            try
            {
                CharacterSyncer.SnapToRemoteValues();
                LogInfoIfEnabled("[PostWarpDiag] Ran CharacterSyncer.SnapToRemoteValues() after the warps settled.");
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[PostWarpDiag] SnapToRemoteValues failed: " + ex.Message);
            }
        }

        // Restores each saved temple layout onto its live TempleConfig (master only).
        private void RestoreTemples(List<TempleSnapshot> snapshots)
        {
            if (snapshots == null || snapshots.Count == 0) return;
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return; // belt-and-suspenders
            try
            {
                // Inactive temples are included so that disabled ones can still be matched.
                var liveTemples = FindObjectsByType<TempleConfig>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                if (liveTemples == null || liveTemples.Length == 0)
                {
                    LogWarningIfEnabled($"[Temple] Save has {snapshots.Count} temple snapshot(s) but no live TempleConfig exists in the scene - nothing to restore.");
                    return;
                }
                foreach (var snapshot in snapshots)
                {
                    if (snapshot == null) continue;
                    // The snapshot count is passed through so that the lone-pair fallback in
                    // FindTempleForSnapshot can apply.
                    var temple = FindTempleForSnapshot(snapshot, liveTemples, snapshots.Count);
                    if (temple == null)
                    {
                        LogWarningIfEnabled("[Temple] No live TempleConfig found for '" + Safe(snapshot.objectPath) + "' - not restored.");
                        continue;
                    }
                    RestoreTemple(temple, snapshot);
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[Temple] Restore hit an error and was skipped: {ex}");
            }
        }

        /// <summary>
        /// The first live temple whose transform path equals the saved one (ordinal,
        /// case-sensitive) is chosen before any fallback is considered.
        /// </summary>
        private static TempleConfig FindTempleForSnapshot(TempleSnapshot snapshot, TempleConfig[] live, int snapshotCount)
        {
            foreach (var candidate in live)
            {
                if (candidate != null && string.Equals(BuildTransformPath(candidate.transform), snapshot.objectPath, StringComparison.Ordinal))
                    return candidate;
            }
            // A lone snapshot with a lone live temple is matched even if the path differs.
            if (snapshotCount == 1 && live.Length == 1) return live[0];
            return null;
        }

        private void RestoreTemple(TempleConfig temple, TempleSnapshot snapshot)
        {
            // Columns and shooters are compared by index, so the counts must agree exactly. For
            // example, 4 live columns against 5 saved positions means nothing is restored, rather
            // than pairing the wrong elements or indexing past the end.
            int columnCount = temple.columns != null ? temple.columns.Count : 0;
            int shooterCount = temple.arrowShooters != null ? temple.arrowShooters.Length : 0;
            if (columnCount != snapshot.columnPositions.Count || columnCount != snapshot.columnQuarterTurns.Count || shooterCount != snapshot.arrowShooterActive.Count)
            {
                LogWarningIfEnabled($"[Temple] '{Safe(snapshot.objectPath)}' shape mismatch (live {columnCount} columns/{shooterCount} shooters vs saved {snapshot.columnPositions.Count}/{snapshot.arrowShooterActive.Count}) - not restored.");
                return;
            }
            // If the live layout already matches, nothing is sent and nothing is logged.
            if (TempleLayoutMatches(temple, snapshot)) return;
            // Primary path: re-send the game's own CreateTemple_RPC with the original seed.
            bool replayed = false;
            // A true result means only that the RPC was sent; the layout is checked again below.
            if (snapshot.hasSeed) replayed = TryReplayTempleSeed(temple, snapshot);
            // Fallback: if the live layout still differs, apply the saved layout directly.
            if (!TempleLayoutMatches(temple, snapshot))
            {
                // The direct layout is applied on this client only. Other clients receive only the
                // replayed seed, if one was sent.
                ApplyTempleLayout(temple, snapshot);
                if (replayed)
                    LogInfoIfEnabled($"[Temple] '{Safe(snapshot.objectPath)}': seed {snapshot.seed} replayed but the live layout still differed (shuffle changed, or the RPC hasn't executed locally yet) - applied the saved layout directly on this client.");
                else
                    LogInfoIfEnabled($"[Temple] '{Safe(snapshot.objectPath)}': applied the saved layout directly on this client (no usable seed).");
            }
            else
            {
                LogInfoIfEnabled($"[Temple] '{Safe(snapshot.objectPath)}': restored via seed replay ({snapshot.seed}).");
            }
        }

        // Removes the buffered CreateTemple_RPC and re-sends it buffered to everyone with the saved
        // seed, so late joiners get the restored layout too.
        private bool TryReplayTempleSeed(TempleConfig temple, TempleSnapshot snapshot)
        {
            // Offline there is no room to broadcast to, so the caller falls back to applying the
            // layout directly.
            if (!PhotonNetwork.InRoom) return false;
            try
            {
                var view = temple.GetComponent<PhotonView>();
                if (view == null) return false;
                try
                {
                    // The old buffered call is removed first so that a later joiner does not
                    // replay the old seed after the new one. A failure here is only warned about,
                    // and the new RPC is still sent.
                    PhotonNetwork.RemoveBufferedRPCs(view.ViewID, "CreateTemple_RPC", null);
                }
                catch (Exception ex)
                {
                    LogWarningIfEnabled("[Temple] RemoveBufferedRPCs failed (late joiners may still get the old layout): " + ex.Message);
                }
                // AllBuffered delivers the RPC to this client as well and keeps it in the room
                // buffer for later joiners.
                view.RPC("CreateTemple_RPC", RpcTarget.AllBuffered, snapshot.seed);
                return true;
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[Temple] Seed replay failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A column position counts as equal within a squared distance of 0.0004, which is 0.02
        /// units. Quarter turns are compared modulo 4 through &amp; 3, so a saved 5 matches 1 and a
        /// saved -1 matches 3. Null columns and shooters are skipped and never cause a mismatch.
        /// Callers must have checked the counts first.
        /// </summary>
        private static bool TempleLayoutMatches(TempleConfig temple, TempleSnapshot snapshot)
        {
            for (int i = 0; i < temple.columns.Count; i++)
            {
                var column = temple.columns[i];
                if (column == null) continue;
                if ((column.transform.position - snapshot.columnPositions[i].ToUnity()).sqrMagnitude > 0.0004f) return false;
                if (GetTempleColumnQuarterTurns(column) != (snapshot.columnQuarterTurns[i] & 3)) return false;
            }
            for (int i = 0; i < temple.arrowShooters.Length; i++)
            {
                var shooter = temple.arrowShooters[i];
                if (shooter != null && shooter.activeSelf != snapshot.arrowShooterActive[i]) return false;
            }
            return true;
        }

        private static void ApplyTempleLayout(TempleConfig temple, TempleSnapshot snapshot)
        {
            for (int i = 0; i < temple.columns.Count; i++)
            {
                var column = temple.columns[i];
                if (column == null) continue;
                // Position is set in world space. The rotation replaces the whole local rotation
                // with a Z-only angle: 3 quarter turns become Euler(0, 0, 270), discarding any
                // local X or Y rotation.
                column.transform.position = snapshot.columnPositions[i].ToUnity();
                // Quarter turns are applied as a local Z rotation.
                column.transform.localRotation = Quaternion.Euler(0f, 0f, (snapshot.columnQuarterTurns[i] & 3) * 90f);
            }
            for (int i = 0; i < temple.arrowShooters.Length; i++)
            {
                var shooter = temple.arrowShooters[i];
                // Null shooter slots are left untouched.
                if (shooter != null) shooter.SetActive(snapshot.arrowShooterActive[i]);
            }
        }

        // Recreates missing player zombies: for each saved entry whose player is present and has no
        // zombie yet, one networked MushroomZombie_Player is spawned at the player and made to arise
        // from them, then the player's saved state is reapplied.
        private void RestorePlayerZombies(List<WorldObjectSnapshot> snapshots, List<PlayerSnapshot> players, List<MushroomZombie> existingZombies)
        {
            if (snapshots == null) return;
            foreach (var snapshot in snapshots)
            {
                // Kind is matched case-sensitively here, whereas RestoreWorldObjectType ignores
                // case.
                if (snapshot == null || !string.Equals(snapshot.kind, "PlayerZombie", StringComparison.Ordinal)) continue;
                try
                {
                    // A temporary PlayerSnapshot is built only to reuse FindPlayer, using the
                    // actor number from intA and the name from stringA.
                    var playerSnapshot = new PlayerSnapshot { actorNumber = snapshot.intA, playerName = snapshot.stringA };
                    var player = FindPlayer(playerSnapshot);
                    var sourceCharacter = player?.character;
                    if (sourceCharacter == null)
                    {
                        LogWarningIfEnabled($"[WorldObjectMatch] PlayerZombie: could not find player '{snapshot.stringA}' (Actor {snapshot.intA}) to recreate their zombie.");
                        continue;
                    }
                    // A player is skipped if any existing zombie reports this character as its
                    // source.
                    bool alreadyExists = existingZombies != null && existingZombies.Any(z => GetZombieSpawnedFromCharacter(z) == sourceCharacter);
                    if (alreadyExists) continue;
                    var ownerView = GetPhotonView(sourceCharacter);
                    if (ownerView == null) continue;
                    // Networked instantiation by resource name, at the player's center with the
                    // player's rotation. The local client owns the new object.
                    var zombieObject = PhotonNetwork.Instantiate("MushroomZombie_Player", sourceCharacter.Center, sourceCharacter.transform.rotation);
                    var zombieView = zombieObject != null ? zombieObject.GetComponent<PhotonView>() : null;
                    if (zombieView == null) continue;
                    // RPC_Arise goes to all clients, this one included, with the source player's
                    // view ID.
                    zombieView.RPC("RPC_Arise", RpcTarget.All, ownerView.ViewID);
                    LogInfoIfEnabled($"[WorldObjectMatch] PlayerZombie: recreated zombie for '{snapshot.stringA}'.");
                    if (players != null)
                    {
                        // The saved player entry is matched by actor number when intA is positive,
                        // otherwise by exact name; the first hit wins.
                        var preArisePlayerSnapshot = players.FirstOrDefault(p => p != null && ((snapshot.intA > 0 && p.actorNumber == snapshot.intA) || string.Equals(p.playerName, snapshot.stringA, StringComparison.Ordinal)));
                        if (preArisePlayerSnapshot != null)
                        {
                            // The player state is applied in a coroutine, after the arise RPC has
                            // been sent. player is non-null here because sourceCharacter came from
                            // it.
                            StartCoroutine(ApplyPlayerSnapshotRoutine(player!, preArisePlayerSnapshot));
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWarningIfEnabled($"[WorldObjectMatch] Failed to recreate player-zombie for '{snapshot?.stringA}': " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Generic restore for one kind of tracked object. Each snapshot of that kind claims a live
        /// candidate, or spawns a new object if none matches. Claimed candidates leave the pool, so
        /// one live object never serves two snapshots. Whatever is left in the pool can be
        /// destroyed afterwards. 16f is the value passed to FindWorldObjectForSnapshot for every
        /// snapshot.
        /// </summary>
        private void RestoreWorldObjectType<T>(List<WorldObjectSnapshot> snapshots, string kind, T[] candidates,
            Action<T, WorldObjectSnapshot> applySnapshot, bool removeExtras = true) where T : Component
        {
            if (snapshots == null || applySnapshot == null) return;
            // Non-null candidates are copied into a new list, so the caller's array is never
            // changed.
            var remainingCandidates = candidates != null ? new List<T>(candidates.Where(c => c != null)) : new List<T>();
            for (int i = 0; i < snapshots.Count; i++)
            {
                var snapshot = snapshots[i];
                // Kind is compared ignoring case, so "checkpointflag" and "CheckpointFlag" select
                // the same snapshots.
                if (snapshot == null || !string.Equals(snapshot.kind, kind, StringComparison.OrdinalIgnoreCase)) continue;

                var match = FindWorldObjectForSnapshot(snapshot, remainingCandidates, 16f);
                bool matchedLive = match != null;
                if (match == null)
                {
                    // No live object matched this snapshot: spawn one fresh from it.
                    try
                    {
                        match = TrySpawnWorldObjectFromSnapshot<T>(snapshot);
                    }
                    catch (Exception ex)
                    {
                        if (enableLogs) base.Logger.LogWarning($"Failed to spawn world object '{kind}' from snapshot '{Safe(snapshot.objectName)}': {ex.Message}");
                        continue;
                    }
                    if (match != null)
                    {
                        var spawnPos = snapshot.position?.ToUnity() ?? Vector3.zero;
                        if (LogsEnabled) LogInfoIfEnabled($"[WorldObjectMatch] kind={kind}: no live match found - spawned fresh at saved position {spawnPos:F2}. No correction available for this path yet, so this is exactly the raw saved coordinate; may be stale if level geometry changed since the save was made.");
                    }
                    else
                    {
                        if (LogsEnabled) LogWarningIfEnabled($"[WorldObjectMatch] kind={kind}: no live match found AND fresh spawn failed - '{Safe(snapshot.objectName)}' was not restored at all this pass.");
                        continue;
                    }
                }

                // For a freshly spawned object this Remove does nothing, since that object was
                // never in the pool.
                remainingCandidates.Remove(match);
                // When geometry correction is needed, a matched live object keeps its current
                // position; the saved position is swapped back afterwards (finally), so the
                // snapshot is never left mutated.
                var saved = snapshot.position;
                // Only live matches are corrected. Freshly spawned objects always use the saved
                // position.
                if (matchedLive && _groundItemGeometryCorrectionNeeded)
                {
                    // The snapshot is pointed at the object's current position, so applySnapshot
                    // writes back where the object already is.
                    snapshot.position = new Vector3Snapshot(match.transform.position);
                    if (LogsEnabled) LogInfoIfEnabled($"[WorldObjectMatch] kind={kind}: geometry correction needed - preserving matched live object's current position instead of applying stale saved position.");
                }
                // Apply failures are logged through base.Logger regardless of the log switches.
                try { applySnapshot(match, snapshot); }
                catch (Exception ex) { base.Logger.LogWarning($"Failed to restore world object '{kind}' from snapshot '{Safe(snapshot.objectName)}': {ex.Message}"); }
                finally { snapshot.position = saved; }
            }

            if (removeExtras)
            {
                // Every candidate of this type that no snapshot claimed is destroyed, including
                // when the save held no snapshot of this kind at all.
                DestroyExtraTrackedObjects(remainingCandidates);
            }
        }

        private static void DestroyExtraTrackedObjects<T>(List<T> remainingCandidates) where T : Component
        {
            if (remainingCandidates == null || remainingCandidates.Count == 0) return;

            for (int i = 0; i < remainingCandidates.Count; i++)
            {
                var extra = remainingCandidates[i];
                if (extra == null) continue;
                TryDestroyTrackedComponent(extra);
            }
        }

        /// <summary>
        /// A networked object with a positive ViewID is destroyed through Photon while in a room,
        /// so all clients drop it. Any other object is destroyed locally by Unity. All exceptions
        /// are swallowed.
        /// </summary>
        private static void TryDestroyTrackedComponent(Component component)
        {
            if (component == null) return;

            try
            {
                var go = component.gameObject;
                if (PhotonNetwork.InRoom)
                {
                    var view = go.GetComponent<PhotonView>();
                    if (view != null && view.ViewID > 0)
                    {
                        PhotonNetwork.Destroy(go);
                        return;
                    }
                }
                UnityEngine.Object.Destroy(go);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The transform is applied first. Statuses are clamped to at least 0, so [-0.5, 2] becomes
        /// [0, 2]. A null or empty list leaves the flag's statuses as they are. The planter is set
        /// only when an owner is found; otherwise the current planter is kept.
        /// </summary>
        private void ApplyCheckpointFlagSnapshot(CheckpointFlag flag, WorldObjectSnapshot snapshot)
        {
            if (flag == null || snapshot == null) return;
            ApplyTransformSnapshot(flag.transform, snapshot.position, snapshot.rotation);

            if (snapshot.floatListA != null && snapshot.floatListA.Count > 0)
            {
                var statuses = new float[snapshot.floatListA.Count];
                for (int i = 0; i < snapshot.floatListA.Count; i++)
                {
                    statuses[i] = Mathf.Max(0f, snapshot.floatListA[i]);
                }

                SetCheckpointStatuses(flag, statuses);
            }

            var owner = FindCheckpointOwner(snapshot);
            if (owner != null)
            {
                SetCheckpointPlanter(flag, owner);
            }
        }

        /// <summary>
        /// Three passes in priority order: owner actor number when intA is positive, then owner
        /// nickname against stringA, then character transform path against stringB. The last two
        /// ignore case. If no pass finds a player, the result is null.
        /// </summary>
        private Character FindCheckpointOwner(WorldObjectSnapshot snapshot)
        {
            if (snapshot == null) return null;

            // Without a FindObjectsInactive argument, only active Player objects are returned.
            var players = FindObjectsByType<Player>(FindObjectsSortMode.None);
            if (players == null || players.Length == 0) return null;

            foreach (var player in players)
            {
                if (player == null || player.character == null) continue;
                // The character's PhotonView is preferred, with the Player's own view as the
                // fallback.
                var view = GetPhotonView(player.character) ?? GetPhotonView(player);
                var owner = view != null ? view.Owner : null;
                if (snapshot.intA > 0 && owner != null && owner.ActorNumber == snapshot.intA)
                {
                    return player.character;
                }
            }

            if (!string.IsNullOrWhiteSpace(snapshot.stringA))
            {
                foreach (var player in players)
                {
                    if (player == null || player.character == null) continue;
                    var view = GetPhotonView(player.character) ?? GetPhotonView(player);
                    var owner = view != null ? view.Owner : null;
                    if (owner != null && string.Equals(owner.NickName, snapshot.stringA, StringComparison.OrdinalIgnoreCase))
                    {
                        return player.character;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(snapshot.stringB))
            {
                foreach (var player in players)
                {
                    if (player == null || player.character == null) continue;
                    if (string.Equals(BuildTransformPath(player.character.transform), snapshot.stringB, StringComparison.OrdinalIgnoreCase))
                        return player.character;
                }
            }

            return null;
        }
    }
}
