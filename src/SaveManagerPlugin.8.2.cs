/*
 * Restores saved world state after a load: campfires, luggage and mirage containers and ground
 * items, plus other world pieces through class methods called from here.
 * RestoreWorldInteractablesRoutine runs RunWorldRestorePassSafely three times with real-time waits
 * in between. Each pass recomputes the ground item geometry correction flag, logs campfire
 * position diagnostics, then restores campfires, containers, world objects, temples (format 7 or
 * later), gloom fog and lava, in that order. Only the final pass also restores ground items and
 * then world objects a second time. Saved snapshots are matched to live objects in tiers: exact
 * transform path, then normalized name plus nearest squared distance, then nearest distance alone.
 * Each matched object is removed from the working list, so no live object receives two snapshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Photon.Realtime;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Sends a network RPC only when in a Photon room and the live campfire state differs from
        /// the saved one. Lit sends Light_Rpc with false and the burn time. Put_Out sends
        /// Extinguish_Rpc. Not_Lit sends nothing. Any exception is logged as a warning and not
        /// rethrown, so a failed sync never stops RestoreCampfires.
        /// </summary>
        private static void TrySyncCampfireStateOverNetwork(Campfire campfire, Campfire.FireState savedState, float burningFor)
        {
            try
            {
                if (!PhotonNetwork.InRoom || campfire == null)
                {
                    return;
                }
                // This compares against the pre-restore state, so RestoreCampfires must call this
                // before it assigns campfire.state; called afterwards, the states would always
                // match and no RPC would go out.
                if (campfire.state == savedState)
                {
                    return;
                }
                PhotonView pv = campfire.GetComponent<PhotonView>();
                if (pv == null)
                {
                    return;
                }
                if (savedState == Campfire.FireState.Lit)
                {
                    // AllBuffered makes Photon keep the call in the room's buffer, so players who
                    // join later also receive the lit state and burn time.
                    pv.RPC("Light_Rpc", RpcTarget.AllBuffered, false, burningFor);
                    LogInfoIfEnabled($"[CampfireDiag] '{campfire.name}': sent Light_Rpc (burningFor {burningFor:F1}).");
                }
                else if (savedState == Campfire.FireState.Put_Out)
                {
                    pv.RPC("Extinguish_Rpc", RpcTarget.AllBuffered);
                    LogInfoIfEnabled($"[CampfireDiag] '{campfire.name}': sent Extinguish_Rpc.");
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[CampfireDiag] Network sync failed: {ex.Message}");
            }
        }

        /// <summary>
        /// For each snapshot, looks up the campfire under MapHandler.segments[segmentIndex]
        /// (inactive children included), syncs it over the network, then writes state, burn time
        /// and target segment directly and sets the particle effects to match locally. Snapshots
        /// whose segment or campfire cannot be found are skipped silently. A null or empty list, or
        /// a missing MapHandler, does nothing.
        /// </summary>
        private void RestoreCampfires(List<CampfireSnapshot> campfireSnapshots)
        {
            if (campfireSnapshots == null || campfireSnapshots.Count == 0)
            {
                return;
            }

            MapHandler mapHandler = UnityEngine.Object.FindFirstObjectByType<MapHandler>();
            if (mapHandler == null || mapHandler.segments == null)
            {
                return;
            }

            foreach (CampfireSnapshot snapshot in campfireSnapshots)
            {
                // The index must lie inside the current map's segments; for example, a saved index
                // 5 on a map with 5 segments (valid 0 to 4) is skipped.
                if (snapshot.segmentIndex < 0 || snapshot.segmentIndex >= mapHandler.segments.Length)
                {
                    continue;
                }

                MapHandler.MapSegment segment = mapHandler.segments[snapshot.segmentIndex];
                if (segment == null || segment.segmentCampfire == null)
                {
                    continue;
                }

                Campfire campfire = segment.segmentCampfire.GetComponentInChildren<Campfire>(true);
                if (campfire == null)
                {
                    continue;
                }

                // Clamping keeps a corrupt saved integer inside 0..2 before the enum cast; for
                // example, -1 becomes 0 and 7 becomes 2.
                Campfire.FireState state = (Campfire.FireState)Mathf.Clamp(snapshot.state, 0, 2);
                // The network sync must run before the local fields below are overwritten, because
                // it decides whether to send by comparing the live state with the saved one.
                TrySyncCampfireStateOverNetwork(campfire, state, Mathf.Max(0f, snapshot.beenBurningFor));

                campfire.state = state;
                // A negative saved burn time is stored as zero, the same value passed to the
                // network sync above.
                campfire.beenBurningFor = Mathf.Max(0f, snapshot.beenBurningFor);
                campfire.advanceToSegment = ClampSegment(snapshot.advanceToSegment);

                // Mirrors the restored state in the particles. Not_Lit shows only the unlit smoke.
                // Lit shows fire and lit smoke. Put_Out, and any other value, stops all three and
                // hides the logs.
                switch (state)
                {
                    case Campfire.FireState.Not_Lit:
                        if (campfire.fireParticles != null)
                        {
                            campfire.fireParticles.Stop();
                        }

                        if (campfire.smokeParticlesLit != null)
                        {
                            campfire.smokeParticlesLit.Stop();
                        }

                        if (campfire.smokeParticlesOff != null)
                        {
                            campfire.smokeParticlesOff.Play();
                        }

                        break;
                    case Campfire.FireState.Lit:
                        if (campfire.fireParticles != null)
                        {
                            campfire.fireParticles.Play();
                        }

                        if (campfire.smokeParticlesOff != null)
                        {
                            campfire.smokeParticlesOff.Stop();
                        }

                        if (campfire.smokeParticlesLit != null)
                        {
                            campfire.smokeParticlesLit.Play();
                        }

                        break;
                    case Campfire.FireState.Put_Out:
                    default:
                    {
                        if (campfire.fireParticles != null)
                        {
                            campfire.fireParticles.Stop();
                        }

                        if (campfire.smokeParticlesOff != null)
                        {
                            campfire.smokeParticlesOff.Stop();
                        }

                        if (campfire.smokeParticlesLit != null)
                        {
                            campfire.smokeParticlesLit.Stop();
                        }

                        // The reflected hide-logs method runs only when it was resolved; if it is
                        // null, the logs are left as they are.
                        CampfireHideLogsMethod?.Invoke(campfire, null);
                        break;
                    }
                }

                // Every restored campfire, whatever its state, gets the reflected lit-update call
                // when that method is available.
                CampfireUpdateLitMethod?.Invoke(campfire, null);
            }
        }

        /// <summary>
        /// Logging only: compares each snapshot's saved campfire position with the live campfire in
        /// the same segment and changes no state. Every skip case writes an explanatory line.
        /// Unlike RestoreCampfires, it tolerates null snapshot entries and catches errors per
        /// snapshot, so one bad entry does not stop the rest.
        /// </summary>
        private void LogSegmentCampfirePositionDiagnostic(List<CampfireSnapshot> campfireSnapshots)
        {
            if (campfireSnapshots == null || campfireSnapshots.Count == 0)
            {
                return;
            }

            MapHandler mapHandler = UnityEngine.Object.FindFirstObjectByType<MapHandler>();
            if (mapHandler == null || mapHandler.segments == null)
            {
                return;
            }

            foreach (CampfireSnapshot snapshot in campfireSnapshots)
            {
                if (snapshot == null)
                {
                    continue;
                }

                // Saves without a recorded position cannot be compared; the snapshot is reported
                // and skipped before any index lookup.
                if (snapshot.position == null)
                {
                    LogInfoIfEnabled($"[SegmentDiag] Segment {snapshot.segmentIndex} ('{snapshot.campfireName}'): save has no campfire position (made before this was captured). Nothing to compare.");
                    continue;
                }

                if (snapshot.segmentIndex < 0 || snapshot.segmentIndex >= mapHandler.segments.Length)
                {
                    LogInfoIfEnabled($"[SegmentDiag] Segment {snapshot.segmentIndex} ('{snapshot.campfireName}'): segment index out of range for current map ({mapHandler.segments.Length} segments). Skipping.");
                    continue;
                }

                try
                {
                    MapHandler.MapSegment segment = mapHandler.segments[snapshot.segmentIndex];
                    if (segment == null || segment.segmentCampfire == null)
                    {
                        LogInfoIfEnabled($"[SegmentDiag] Segment {snapshot.segmentIndex} ('{snapshot.campfireName}'): no live segment/campfire found to compare against.");
                        continue;
                    }

                    Campfire campfire = segment.segmentCampfire.GetComponentInChildren<Campfire>(true);
                    if (campfire == null)
                    {
                        LogInfoIfEnabled($"[SegmentDiag] Segment {snapshot.segmentIndex} ('{snapshot.campfireName}'): live segment has no Campfire component to compare against.");
                        continue;
                    }

                    Vector3 savedPosition = snapshot.position.ToUnity();
                    Vector3 livePosition = campfire.transform.position;
                    // Delta is live minus saved; for example, saved (0,0,0) and live (3,4,0) log a
                    // delta of (3,4,0) with magnitude 5.00.
                    Vector3 delta = livePosition - savedPosition;
                    LogInfoIfEnabled($"[SegmentDiag] Segment {snapshot.segmentIndex} ('{snapshot.campfireName}'): saved={savedPosition:F2} live={livePosition:F2} delta={delta:F2} magnitude={delta.magnitude:F2}m");
                }
                catch (Exception ex)
                {
                    LogWarningIfEnabled($"[SegmentDiag] Segment {snapshot.segmentIndex}: error comparing positions: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Coroutine that runs three restore passes: one at once, one after 0.2 s, and a final one
        /// 1.1 s later. Realtime waits are not affected by Time.timeScale. Only the final pass
        /// includes ground items, about 1.3 s after the first. A null envelope ends the routine
        /// before any pass runs.
        /// </summary>
        private IEnumerator RestoreWorldInteractablesRoutine(SaveEnvelope envelope)
        {
            if (envelope == null)
            {
                yield break;
            }

            RunWorldRestorePassSafely(envelope, "pass 1", false);
            yield return new WaitForSecondsRealtime(0.2f);

            RunWorldRestorePassSafely(envelope, "pass 2", false);
            yield return new WaitForSecondsRealtime(1.1f);

            RunWorldRestorePassSafely(envelope, "final pass", true);
        }

        /// <summary>
        /// Sets _groundItemGeometryCorrectionNeeded, which RestoreGroundItems reads. Correction is
        /// needed when the save has no build version or its version differs from
        /// Application.version by ordinal (case-sensitive) comparison. For example, saved "1.2"
        /// against current "1.3" gives true, and a missing version also gives true. A config entry
        /// that exists and is false forces the flag to false. A null config entry counts as
        /// enabled.
        /// </summary>
        private void UpdateGeometryCorrectionFlag(SaveEnvelope envelope, bool logResult)
        {
            string savedVersion = envelope?.metadata?.gameBuildVersion;
            bool versionMismatch = string.IsNullOrEmpty(savedVersion)
                || !string.Equals(savedVersion, Application.version, StringComparison.Ordinal);
            if (correctionEnabled != null && !correctionEnabled.Value)
            {
                _groundItemGeometryCorrectionNeeded = false;
                if (logResult)
                {
                    if (LogsEnabled) LogInfoIfEnabled("[GroundItemPlacement] Correction disabled via toggle button/config - skipping regardless of save/game version.");
                }
            }
            else
            {
                _groundItemGeometryCorrectionNeeded = versionMismatch;
                if (logResult)
                {
                    LogInfoIfEnabled(_groundItemGeometryCorrectionNeeded
                        ? $"[GroundItemPlacement] Save game version ('{savedVersion ?? "unknown (pre-dates version tracking)"}') differs from current ('{Application.version}') - ground item position correction ENABLED for this load."
                        : $"[GroundItemPlacement] Save matches current game version ('{Application.version}') - ground item position correction skipped (not needed).");
                }
            }
        }

        /// <summary>
        /// Runs one full restore pass inside a single try. An exception skips the rest of that pass
        /// only, and later passes still run. The flag update and diagnostics run on every pass, so
        /// their log lines appear once per pass.
        /// </summary>
        private void RunWorldRestorePassSafely(SaveEnvelope envelope, string passLabel, bool includeGroundItems)
        {
            try
            {
                UpdateGeometryCorrectionFlag(envelope, logResult: true);
                LogSegmentCampfirePositionDiagnostic(envelope.campfires);
                RestoreCampfires(envelope.campfires);
                RestoreContainerStates(envelope.containerStates, envelope.luggageStates);
                RestoreWorldObjects(envelope.worldObjects, envelope.formatVersion, envelope.players);
                // Temple data is read only from envelopes of format version 7 or later; older
                // saves skip this step.
                if (envelope.formatVersion >= 7)
                {
                    RestoreTemples(envelope.temples);
                }
                RestoreGloomFogState(envelope.gloomFog);
                RestoreLavaRising(envelope.lavaRising);
                // Final pass only: ground items are restored, and then world objects are restored
                // again, after the ground item changes.
                if (includeGroundItems)
                {
                    RestoreGroundItems(envelope.groundItems);
                    RestoreWorldObjects(envelope.worldObjects, envelope.formatVersion, envelope.players);
                }
            }
            catch (Exception ex)
            {
                if (enableLogs) Logger.LogWarning($"RestoreWorldInteractablesRoutine ({passLabel}) hit an error and was skipped: {ex}");
            }
        }

        /// <summary>
        /// Works in two phases over the same snapshot list. Luggage-type snapshots are matched
        /// against every Luggage, inactive ones included. Mirage snapshots are then matched against
        /// MirageLuggage objects found without the inactive flag, which Unity limits to active
        /// objects. Each search first allows a squared distance of 400 and then retries with no
        /// limit. A null or empty snapshot list does nothing.
        /// </summary>
        private void RestoreContainerStates(
            List<ContainerSnapshot> containerSnapshots,
            List<LuggageSnapshot> legacyLuggageSnapshots)
        {
            if (containerSnapshots == null || containerSnapshots.Count == 0)
            {
                return;
            }

            List<Luggage> luggageCandidates = new List<Luggage>(
                UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .Where(luggage => luggage != null));

            for (int i = 0; i < containerSnapshots.Count; i++)
            {
                ContainerSnapshot snapshot = containerSnapshots[i];
                if (snapshot == null || !IsLuggageContainerSnapshot(snapshot))
                {
                    continue;
                }

                // The 400 is a squared distance, so 20 units. A candidate 15 units away (225)
                // qualifies on the first try, and one 25 units away (625) only on the unlimited
                // retry. A path match is accepted at any distance on either try.
                Luggage candidate = FindLuggageForContainerSnapshot(snapshot, luggageCandidates, 400f)
                    ?? FindLuggageForContainerSnapshot(snapshot, luggageCandidates, float.MaxValue);
                if (candidate == null)
                {
                    continue;
                }

                // Removing the match stops a later snapshot from claiming the same luggage, so two
                // saved entries never drive one object.
                luggageCandidates.Remove(candidate);
                ApplyContainerSnapshot(candidate, snapshot);
            }

            // Without FindObjectsInactive.Include, inactive mirages are never candidates, even
            // though ApplyMirageContainerSnapshot can switch their active state.
            List<MirageLuggage> mirageCandidates = new List<MirageLuggage>(
                UnityEngine.Object.FindObjectsByType<MirageLuggage>(FindObjectsSortMode.None)
                    .Where(mirage => mirage != null));

            for (int i = 0; i < containerSnapshots.Count; i++)
            {
                ContainerSnapshot snapshot = containerSnapshots[i];
                if (snapshot == null || !IsMirageContainerSnapshot(snapshot))
                {
                    continue;
                }

                MirageLuggage candidate = FindMirageForContainerSnapshot(snapshot, mirageCandidates, 400f)
                    ?? FindMirageForContainerSnapshot(snapshot, mirageCandidates, float.MaxValue);
                if (candidate == null)
                {
                    continue;
                }

                mirageCandidates.Remove(candidate);
                ApplyMirageContainerSnapshot(candidate, snapshot);
            }
        }

        /// <summary>
        /// Same matching scheme as the luggage phase of RestoreContainerStates, but for
        /// LuggageSnapshot lists. It uses the 20-unit (400 squared) first try, then an unlimited
        /// retry, removes each match, and applies it through ApplyLuggageSnapshot. It returns early
        /// when there are no snapshots or no Luggage objects in the scene.
        /// </summary>
        private void RestoreLuggageStates(List<LuggageSnapshot> luggageSnapshots)
        {
            if (luggageSnapshots == null || luggageSnapshots.Count == 0)
            {
                return;
            }

            Luggage[] luggageObjects = UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (luggageObjects.Length == 0)
            {
                return;
            }

            List<Luggage> candidates = new List<Luggage>(luggageObjects);

            for (int i = 0; i < luggageSnapshots.Count; i++)
            {
                LuggageSnapshot snapshot = luggageSnapshots[i];
                if (snapshot == null)
                {
                    continue;
                }

                Luggage match = FindLuggageForSnapshot(snapshot, candidates, 400f);
                if (match == null)
                {
                    match = FindLuggageForSnapshot(snapshot, candidates, float.MaxValue);
                    if (match == null)
                    {
                        continue;
                    }
                }

                candidates.Remove(match);
                ApplyLuggageSnapshot(match, snapshot);
            }
        }

        /// <summary>
        /// An empty or whitespace type counts as luggage, so untyped snapshots go to the luggage
        /// phase. Otherwise it matches the full type names of Luggage, LuggageCursed or
        /// RespawnChest, or any name ending in ".Luggage", ".LuggageCursed" or ".RespawnChest",
        /// ignoring case. "X.MirageLuggage" does not end in ".Luggage", so mirage types fall to
        /// IsMirageContainerSnapshot instead.
        /// </summary>
        private static bool IsLuggageContainerSnapshot(ContainerSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return false;
            }

            string type = snapshot.containerType;
            if (string.IsNullOrWhiteSpace(type))
            {
                return true;
            }

            return (type.Equals(typeof(Luggage).FullName, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(typeof(LuggageCursed).FullName, StringComparison.OrdinalIgnoreCase) ||
                    type.Equals(typeof(RespawnChest).FullName, StringComparison.OrdinalIgnoreCase) ||
                    type.EndsWith(".Luggage", StringComparison.OrdinalIgnoreCase) ||
                    type.EndsWith(".LuggageCursed", StringComparison.OrdinalIgnoreCase) ||
                    type.EndsWith(".RespawnChest", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Untyped snapshots return false here, which keeps them in the luggage phase only.
        /// </summary>
        private static bool IsMirageContainerSnapshot(ContainerSnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.containerType))
            {
                return false;
            }

            return snapshot.containerType.Equals(typeof(MirageLuggage).FullName, StringComparison.OrdinalIgnoreCase) ||
                   snapshot.containerType.EndsWith(".MirageLuggage", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the container snapshot into a LuggageSnapshot so the shared luggage matcher can
        /// be reused. A missing position is replaced with a new Vector3Snapshot, so the matcher's
        /// ToUnity calls never run on null.
        /// </summary>
        private static Luggage FindLuggageForContainerSnapshot(
            ContainerSnapshot snapshot,
            List<Luggage> candidates,
            float maxDistanceSquared)
        {
            if (snapshot == null)
            {
                return null;
            }

            LuggageSnapshot compatibilitySnapshot = new LuggageSnapshot
            {
                objectName = snapshot.objectName,
                objectPath = snapshot.objectPath,
                position = snapshot.position ?? new Vector3Snapshot(),
                state = snapshot.state,
                isRespawnChest = snapshot.boolA || snapshot.boolB
            };

            return FindLuggageForSnapshot(compatibilitySnapshot, candidates, maxDistanceSquared);
        }

        /// <summary>
        /// Matching order: exact transform path at any distance, then the nearest candidate whose
        /// normalized name matches, within the squared limit. There is no final name-free tier as
        /// for luggage, so a named snapshot with no same-named mirage in range returns null. If the
        /// normalized snapshot name is blank, any candidate in range qualifies. A missing position
        /// is treated as the origin.
        /// </summary>
        private static MirageLuggage FindMirageForContainerSnapshot(
            ContainerSnapshot snapshot,
            List<MirageLuggage> candidates,
            float maxDistanceSquared)
        {
            if (snapshot == null || candidates == null || candidates.Count == 0)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(snapshot.objectPath))
            {
                for (int actualIndex = 0; actualIndex < candidates.Count; actualIndex++)
                {
                    MirageLuggage candidate = candidates[actualIndex];
                    if (candidate != null &&
                        string.Equals(BuildTransformPath(candidate.transform), snapshot.objectPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }
            }

            MirageLuggage best = null;
            float bestDistance = maxDistanceSquared;
            Vector3 snapshotPosition = snapshot.position != null ? snapshot.position.ToUnity() : Vector3.zero;
            string snapshotName = NormalizeObjectName(snapshot.objectName);

            for (int actualIndex = 0; actualIndex < candidates.Count; actualIndex++)
            {
                MirageLuggage candidate = candidates[actualIndex];
                if (candidate == null)
                {
                    continue;
                }

                string candidateName = NormalizeObjectName(candidate.name);
                if (!string.IsNullOrWhiteSpace(snapshotName) &&
                    !string.Equals(candidateName, snapshotName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                float distance = (candidate.transform.position - snapshotPosition).sqrMagnitude;
                // Because only greater distances are rejected, a candidate exactly at the limit is
                // accepted, and on equal distances the later candidate in the list wins.
                if (distance > bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                best = candidate;
            }

            return best;
        }

        /// <summary>
        /// A state above 0 means open. An active luggage is opened through the OpenLuggageRPC
        /// Photon call to all clients, or through the reflected local method when it has no
        /// PhotonView. If neither can be called or the call throws, the state is set directly
        /// instead. A closed snapshot leaves luggage that is already open as it is; otherwise the
        /// closed state is written directly.
        /// </summary>
        private static void ApplyContainerSnapshot(Luggage luggage, ContainerSnapshot snapshot)
        {
            if (luggage == null || snapshot == null)
            {
                return;
            }

            // Negative saved states are treated as 0 (closed); for example, -3 becomes 0.
            int desiredState = Mathf.Max(0, snapshot.state);
            int currentState = luggage.GetState();

            if (desiredState > 0)
            {
                // Inactive luggage skips the open call and gets its state set directly; the log
                // line below gives the reason.
                bool itemIsActive = luggage.gameObject.activeInHierarchy;
                if (!itemIsActive)
                {
                    if (Instance != null && Instance.enableLogs)
                    {
                        Instance.Logger.LogInfo($"[ContainerRestore] '{luggage.name}' is currently inactive - skipping OpenLuggageRPC (it would silently fail inside Unity's coroutine start) and setting the logical state directly instead.");
                    }

                    SetLuggageStateRaw(luggage, desiredState);
                    return;
                }

                bool openRpcSucceeded = false;
                try
                {
                    PhotonView photonView = GetPhotonView(luggage);
                    if (photonView != null)
                    {
                        photonView.RPC("OpenLuggageRPC", RpcTarget.All, false);
                        // The flag records only that the call went out without throwing, not that
                        // the luggage actually reached the open state.
                        openRpcSucceeded = true;
                    }
                    else if (LuggageOpenRpcMethod != null)
                    {
                        LuggageOpenRpcMethod.Invoke(luggage, new object[] { false });
                        openRpcSucceeded = true;
                    }
                }
                catch
                {
                }

                if (!openRpcSucceeded)
                {
                    SetLuggageStateRaw(luggage, desiredState);
                }
                return;
            }

            if (luggage.IsOpen)
            {
                if (Instance != null && Instance.enableLogs)
                {
                    Instance.Logger.LogInfo($"[ContainerRestore] '{luggage.name}' is already open and the snapshot wants it closed - skipping (no supported way to reverse an opened container).");
                }

                return;
            }

            SetLuggageStateRaw(luggage, desiredState);
        }

        /// <summary>
        /// The active state from boolA is applied first, even when the reflected set-state method
        /// is unavailable. Any state above 0 forces a normalized value of 1; otherwise floatA is
        /// clamped to 0..1. For example, state 0 with floatA 1.7 gives 1, and floatA -0.2 gives 0.
        /// </summary>
        private static void ApplyMirageContainerSnapshot(MirageLuggage mirage, ContainerSnapshot snapshot)
        {
            if (mirage == null || snapshot == null)
            {
                return;
            }

            mirage.gameObject.SetActive(snapshot.boolA);
            if (MirageLuggageSetStateMethod == null)
            {
                return;
            }

            try
            {
                // Failures are logged per mirage and not rethrown, so the remaining container
                // snapshots are still processed.
                float normalized = Mathf.Clamp01(snapshot.state > 0 ? 1f : snapshot.floatA);
                MirageLuggageSetStateMethod.Invoke(mirage, new object[] { normalized });
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[ContainerRestore] Failed to restore mirage state for '{mirage.name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the candidate nearest to the target within the squared limit, skipping null
        /// entries. With float.MaxValue, any non-null candidate qualifies; an empty list gives
        /// null. On equal distances, the later candidate wins.
        /// </summary>
        private static Luggage FindClosestLuggage(Vector3 targetPosition, List<Luggage> candidates, float maxDistanceSquared)
        {
            Luggage best = null;
            float bestDistance = maxDistanceSquared;

            for (var i = 0; i < candidates.Count; i++)
            {
                Luggage candidate = candidates[i];
                if (candidate == null)
                {
                    continue;
                }

                float distance = (candidate.transform.position - targetPosition).sqrMagnitude;
                if (distance > bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                best = candidate;
            }

            return best;
        }

        /// <summary>
        /// Tiers in order: exact transform path, ignoring case and distance; then same normalized
        /// name, nearest within the limit; then nearest of any name within the limit. Tiers two and
        /// three call snapshot.position.ToUnity(), so the snapshot needs a position; the container
        /// adapter always supplies one.
        /// </summary>
        private static Luggage FindLuggageForSnapshot(
            LuggageSnapshot snapshot,
            List<Luggage> candidates,
            float maxDistanceSquared)
        {
            if (snapshot == null || candidates == null || candidates.Count == 0)
            {
                return null;
            }

            // Prefer exact path match first.
            if (!string.IsNullOrWhiteSpace(snapshot.objectPath))
            {
                for (var i = 0; i < candidates.Count; i++)
                {
                    Luggage candidate = candidates[i];
                    if (candidate == null)
                    {
                        continue;
                    }

                    string candidatePath = BuildTransformPath(candidate.transform);
                    if (string.Equals(candidatePath, snapshot.objectPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }
            }

            // Then match by name + nearest distance.
            if (!string.IsNullOrWhiteSpace(snapshot.objectName))
            {
                Luggage namedBest = null;
                float namedBestDistance = maxDistanceSquared;
                // This tier is reached only when the raw saved name is non-blank; if its
                // normalized form is blank, the name filter below lets every candidate through.
                Vector3 snapshotPosition = snapshot.position.ToUnity();
                string snapshotName = NormalizeObjectName(snapshot.objectName);

                for (var i = 0; i < candidates.Count; i++)
                {
                    Luggage candidate = candidates[i];
                    if (candidate == null)
                    {
                        continue;
                    }

                    string candidateName = NormalizeObjectName(candidate.name);
                    if (!string.IsNullOrWhiteSpace(snapshotName) &&
                        !string.Equals(candidateName, snapshotName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    float distance = (candidate.transform.position - snapshotPosition).sqrMagnitude;
                    if (distance > namedBestDistance)
                    {
                        continue;
                    }

                    namedBestDistance = distance;
                    namedBest = candidate;
                }

                // When no same-named luggage lies within range, execution falls through, and a
                // differently named luggage can still be chosen by distance alone.
                if (namedBest != null)
                {
                    return namedBest;
                }
            }

            // Final fallback: nearest by distance.
            return FindClosestLuggage(snapshot.position.ToUnity(), candidates, maxDistanceSquared);
        }

        /// <summary>
        /// Applies a LuggageSnapshot with the same open rules as ApplyContainerSnapshot. It differs
        /// in two ways: a failed open call is logged, and a closed snapshot writes the state
        /// directly even when the luggage is already open.
        /// </summary>
        private void ApplyLuggageSnapshot(Luggage luggage, LuggageSnapshot snapshot)
        {
            if (luggage == null || snapshot == null)
            {
                return;
            }

            int desiredState = Mathf.Max(0, snapshot.state);
            if (desiredState > 0)
            {
                if (!luggage.gameObject.activeInHierarchy)
                {
                    SetLuggageStateRaw(luggage, desiredState);
                    return;
                }
                bool openRpcSucceeded = false;
                try
                {
                    PhotonView photonView = GetPhotonView(luggage);
                    if (photonView != null)
                    {
                        // Send one open event so all clients converge to open.
                        photonView.RPC("OpenLuggageRPC", RpcTarget.All, false);
                        openRpcSucceeded = true;
                    }
                    else if (LuggageOpenRpcMethod != null)
                    {
                        LuggageOpenRpcMethod.Invoke(luggage, new object[] { false });
                        openRpcSucceeded = true;
                    }
                }
                catch (Exception ex)
                {
                    if (enableLogs) Logger.LogWarning($"Failed to restore luggage open state: {ex.Message}");
                }

                if (!openRpcSucceeded)
                {
                    SetLuggageStateRaw(luggage, desiredState);
                }
            }
            else
            {
                SetLuggageStateRaw(luggage, desiredState);
            }
        }

        /// <summary>
        /// Matches saved ground items to live Item objects that pass IsGroundItemCandidate, spawns
        /// items for unmatched snapshots, then destroys every live candidate left unmatched. The
        /// two spawner caches are cleared before matching begins. A null list returns at once, but
        /// an empty non-null list skips matching and destroys every candidate.
        /// </summary>
        private void RestoreGroundItems(List<GroundItemSnapshot> itemSnapshots)
        {
            if (itemSnapshots == null)
            {
                return;
            }

            _spawnerCache = null;
            _genericSpawnerCache = null;

            List<Item> candidates = new List<Item>(
                UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
                    .Where(IsGroundItemCandidate));

            for (int i = 0; i < itemSnapshots.Count; i++)
            {
                GroundItemSnapshot snapshot = itemSnapshots[i];
                // Snapshots with itemId equal to ushort.MaxValue are neither matched nor spawned.
                if (snapshot == null || snapshot.itemId == ushort.MaxValue)
                {
                    continue;
                }
                try
                {
                    // The 16 is a squared distance (4 units) and limits the name and distance
                    // tiers only; an exact path match is accepted at any distance.
                    Item match = FindGroundItemForSnapshot(snapshot, candidates, 16f);
                    if (match != null)
                    {
                        candidates.Remove(match);
                        // With correction needed, the matched object's current position is passed
                        // on as the override; a null leaves the position choice to
                        // ApplyGroundItemSnapshot.
                        Vector3? correctedPosition = null;
                        if (_groundItemGeometryCorrectionNeeded)
                        {
                            correctedPosition = match.transform.position;
                            if (LogsEnabled) LogInfoIfEnabled($"[GroundItemMatch] itemId={snapshot.itemId}: geometry correction needed - preserving matched live object's current position instead of applying stale saved position.");
                        }
                        ApplyGroundItemSnapshot(match, snapshot, correctedPosition);
                        continue;
                    }

                    // No live candidate fitted this snapshot, so a new item is spawned; if
                    // spawning returns null, the snapshot is dropped without a log line.
                    Item spawned = TrySpawnGroundItem(snapshot);
                    if (spawned != null)
                    {
                        Vector3 spawnedPosition = spawned.transform.position;
                        // A freshly spawned item keeps the position it spawned at, passed in as
                        // the override.
                        ApplyGroundItemSnapshot(spawned, snapshot, spawnedPosition);
                    }
                }
                catch (Exception ex)
                {
                    if (enableLogs) Logger.LogWarning($"Failed to restore ground item snapshot (itemId={snapshot.itemId}): {ex.Message}");
                }
            }

            // Candidates still in the list matched no snapshot, since each match was removed
            // above, so they are destroyed. Each destroy sits in its own try, so one failure does
            // not stop the rest.
            for (int i = 0; i < candidates.Count; i++)
            {
                Item extra = candidates[i];
                if (extra == null)
                {
                    continue;
                }

                try
                {
                    // Offline, a local Destroy is enough. In a room, only objects whose PhotonView
                    // has a ViewID above 0, meaning Photon has assigned an id, are destroyed
                    // through the network; all others are destroyed locally.
                    if (!PhotonNetwork.InRoom)
                    {
                        UnityEngine.Object.Destroy(extra.gameObject);
                        continue;
                    }

                    PhotonView photonView = GetPhotonView(extra);
                    if (photonView != null && photonView.ViewID > 0)
                    {
                        PhotonNetwork.Destroy(extra.gameObject);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(extra.gameObject);
                    }
                }
                catch (Exception ex)
                {
                    if (enableLogs) Logger.LogWarning($"Failed to remove extra ground item: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Every tier considers only candidates with the same itemID as the snapshot. The tiers are
        /// exact path at any distance, then same normalized name nearest within the limit, then
        /// nearest of any name within the limit. When logging is on, a failed path match lists
        /// every same-ID candidate with its distance before the fallbacks run.
        /// </summary>
        private static Item FindGroundItemForSnapshot(
            GroundItemSnapshot snapshot,
            List<Item> candidates,
            float maxDistanceSquared)
        {
            if (snapshot == null || candidates == null || candidates.Count == 0)
            {
                return null;
            }

            // Prefer exact path match first.
            if (!string.IsNullOrWhiteSpace(snapshot.objectPath))
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    Item candidate = candidates[i];
                    if (candidate == null ||
                        candidate.itemID != snapshot.itemId)
                    {
                        continue;
                    }

                    string candidatePath = BuildTransformPath(candidate.transform);
                    if (string.Equals(candidatePath, snapshot.objectPath, StringComparison.OrdinalIgnoreCase))
                    {
                        if (LogsEnabled) LogInfoIfEnabled($"[GroundItemMatch] Exact path match SUCCEEDED for itemId={snapshot.itemId} at path '{snapshot.objectPath}'. Applying saved position as-is (no spawner/terrain correction attempted for already-matched live objects yet).");
                        return candidate;
                    }
                }
            }

            // Diagnostic: exact path match failed - log every same-itemId candidate so we can see
            // whether what we're falling back to (below, or the fresh spawn attempt after this)
            // is probably the same object or a different one that happens to share the itemId.
            if (Instance != null && Instance.enableLogs)
            {
                List<string> sameIdSummary = new List<string>();
                for (int i = 0; i < candidates.Count; i++)
                {
                    Item candidate = candidates[i];
                    if (candidate == null || candidate.itemID != snapshot.itemId)
                    {
                        continue;
                    }
                    // The squared distance is turned back into units for the log; for example, a
                    // squared distance of 9 prints as 3.00.
                    float distance = (candidate.transform.position - snapshot.position.ToUnity()).sqrMagnitude;
                    sameIdSummary.Add($"'{BuildTransformPath(candidate.transform)}' (dist={Mathf.Sqrt(distance):F2})");
                }

                LogWarningIfEnabled($"[GroundItemMatch] Exact path match failed for itemId={snapshot.itemId} at path '{snapshot.objectPath}' (name='{snapshot.objectName}'). Same-itemId candidates: [{string.Join(", ", sameIdSummary)}]");
            }

            // Then match by name + nearest distance.
            Item best = null;
            // Tiers two and three share best and bestDistance. Tier three runs only when tier two
            // found nothing, so bestDistance is still the original limit when it starts.
            float bestDistance = maxDistanceSquared;
            Vector3 snapshotPosition = snapshot.position.ToUnity();
            string snapshotName = NormalizeObjectName(snapshot.objectName);

            for (int i = 0; i < candidates.Count; i++)
            {
                Item candidate = candidates[i];
                if (candidate == null || candidate.itemID != snapshot.itemId)
                {
                    continue;
                }

                string candidateName = NormalizeObjectName(candidate.name);
                if (!string.IsNullOrWhiteSpace(snapshotName) &&
                    !string.Equals(candidateName, snapshotName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                float distance = (candidate.transform.position - snapshotPosition).sqrMagnitude;
                if (distance > bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                best = candidate;
            }

            if (best != null)
            {
                LogWarningIfEnabled($"[GroundItemMatch] Fallback (tier 2, name+distance) picked '{BuildTransformPath(best.transform)}' for saved path '{snapshot.objectPath}'.");
                return best;
            }

            // Final fallback: same item, nearest distance.
            for (int i = 0; i < candidates.Count; i++)
            {
                Item candidate = candidates[i];
                if (candidate == null || candidate.itemID != snapshot.itemId)
                {
                    continue;
                }

                float distance = (candidate.transform.position - snapshotPosition).sqrMagnitude;
                if (distance > bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                best = candidate;
            }

            if (best != null)
            {
                LogWarningIfEnabled($"[GroundItemMatch] Fallback (tier 3, itemId+distance ONLY - no name check) picked '{BuildTransformPath(best.transform)}' for saved path '{snapshot.objectPath}'. This is the ambiguous tier most likely to grab the wrong item among duplicates.");
            }

            return best;
        }

    }
}
