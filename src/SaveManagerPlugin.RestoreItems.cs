/*
 * Restores saved expedition state into the live scene and runs the per-frame checks for a timeout
 * pause. Container snapshots are matched to live luggage and mirage objects, and each matched
 * object is opened or given its saved state. Ground item snapshots are matched to live items or
 * spawned fresh, then given their saved pose, physics and usage data, and any live items left
 * unmatched are destroyed. Matching works by exact transform path first, then by normalized name
 * and distance, then by distance alone. Each matched object is removed from the candidate pool so
 * that no two snapshots claim it. A timer method refreshes the pause banner's elapsed-time text,
 * and a watchdog ends the timeout once the player has been outside an active session for a second.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Linq;   
using System.Linq.Expressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine.EventSystems;
using TMPro;
using System.Reflection.Emit;
using Zorro.Core;
using Zorro.Core.Serizalization;
namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Runs two separate passes, luggage first and mirages second, and each pass keeps its own
        /// shrinking candidate list. Snapshot order decides priority: an earlier snapshot takes its
        /// best match, and later snapshots can only pick from what remains. Returns at once on a
        /// null or empty list, so no scene search is done.
        /// </summary>
        private void RestoreContainerStates(List<ContainerSnapshot> containerSnapshots, List<LuggageSnapshot> legacyLuggageSnapshots)
        {
            if (containerSnapshots == null || containerSnapshots.Count == 0)
            {
                return;
            }

            // Inactive luggage is included because an inactive container can still be given its
            // logical state.
            List<Luggage> luggageCandidates = new List<Luggage>(FindObjectsByType<Luggage>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(luggage => luggage != null));
            for (int i = 0; i < containerSnapshots.Count; i++)
            {
                ContainerSnapshot snapshot = containerSnapshots[i];
                if (snapshot == null || !IsLuggageContainerSnapshot(snapshot))
                {
                    continue;
                }

                // Searches within 20 units first (the limit is squared, so 400), and only falls
                // back to the nearest match at any distance when nothing is that close. This keeps
                // a snapshot from taking a far-off container while a near one exists.
                Luggage matched = FindLuggageForContainerSnapshot(snapshot, luggageCandidates, 20f * 20f)
                                  ?? FindLuggageForContainerSnapshot(snapshot, luggageCandidates, float.MaxValue);
                if (matched == null)
                {
                    continue;
                }

                // Removing the matched object keeps a later snapshot from claiming the same
                // container.
                luggageCandidates.Remove(matched);
                ApplyContainerSnapshot(matched, snapshot);
            }

            // This search passes no inactive flag, so only active mirages are candidates in this
            // pass.
            List<MirageLuggage> mirageCandidates = new List<MirageLuggage>(FindObjectsByType<MirageLuggage>(FindObjectsSortMode.None)
                .Where(mirage => mirage != null));
            for (int i = 0; i < containerSnapshots.Count; i++)
            {
                ContainerSnapshot snapshot = containerSnapshots[i];
                if (snapshot == null || !IsMirageContainerSnapshot(snapshot))
                {
                    continue;
                }

                MirageLuggage matched = FindMirageForContainerSnapshot(snapshot, mirageCandidates, 20f * 20f)
                                        ?? FindMirageForContainerSnapshot(snapshot, mirageCandidates, float.MaxValue);
                if (matched == null)
                {
                    continue;
                }

                mirageCandidates.Remove(matched);
                ApplyMirageContainerSnapshot(matched, snapshot);
            }
        }
        /// <summary>
        /// Restores the per-luggage snapshot list with the same claim-and-remove matching as the
        /// container pass. When the scene has no luggage, it returns before looping.
        /// </summary>
        private void RestoreLuggageStates(List<LuggageSnapshot> luggageSnapshots)
        {
            if (luggageSnapshots == null || luggageSnapshots.Count == 0)
            {
                return;
            }

            Luggage[] luggageArray = FindObjectsByType<Luggage>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (luggageArray.Length == 0)
            {
                return;
            }

            List<Luggage> candidates = new List<Luggage>(luggageArray);
            for (int i = 0; i < luggageSnapshots.Count; i++)
            {
                LuggageSnapshot snapshot = luggageSnapshots[i];
                if (snapshot == null)
                {
                    continue;
                }

                // The radius is squared: 20 * 20 = 400 means a 20-unit limit, compared against
                // sqrMagnitude with no square root.
                const float primaryRadius = 20f * 20f;
                Luggage matched = FindLuggageForSnapshot(snapshot, candidates, primaryRadius);
                if (matched == null)
                {
                    // Retries with no distance limit, so any remaining candidate of the same name,
                    // or else the nearest one, can be taken.
                    matched = FindLuggageForSnapshot(snapshot, candidates, float.MaxValue);
                    if (matched == null)
                    {
                        continue;
                    }
                }

                candidates.Remove(matched);

                ApplyLuggageSnapshot(matched, snapshot);
            }
        }

        /// <summary>
        /// A blank container type counts as luggage, so a snapshot that carries no type still goes
        /// through the luggage pass. Otherwise it matches the full type names of the three
        /// luggage-like types, or any type name that ends with those simple names, ignoring case.
        /// </summary>
        private static bool IsLuggageContainerSnapshot(ContainerSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return false;
            }

            string containerType = snapshot.containerType;
            if (string.IsNullOrWhiteSpace(containerType))
            {
                return true;
            }

            if (containerType.Equals(typeof(Luggage).FullName, StringComparison.OrdinalIgnoreCase)
                || containerType.Equals(typeof(LuggageCursed).FullName, StringComparison.OrdinalIgnoreCase)
                || containerType.Equals(typeof(RespawnChest).FullName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The suffix test also accepts a type name that carries a different namespace. For
            // example, "X.RespawnChest" matches even though it is not the exact full name.
            return containerType.EndsWith(".Luggage", StringComparison.OrdinalIgnoreCase)
                   || containerType.EndsWith(".LuggageCursed", StringComparison.OrdinalIgnoreCase)
                   || containerType.EndsWith(".RespawnChest", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike the luggage check, a blank type returns false, so an untyped snapshot is never
        /// treated as a mirage.
        /// </summary>
        private static bool IsMirageContainerSnapshot(ContainerSnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.containerType))
            {
                return false;
            }

            return snapshot.containerType.Equals(typeof(MirageLuggage).FullName, StringComparison.OrdinalIgnoreCase)
                   || snapshot.containerType.EndsWith(".MirageLuggage", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the fields used for matching into a temporary LuggageSnapshot so that the luggage
        /// matcher can be reused. A missing position becomes a default-constructed one, and the
        /// chest flag is true when either boolA or boolB is set.
        /// </summary>
        private static Luggage FindLuggageForContainerSnapshot(ContainerSnapshot snapshot, List<Luggage> candidates, float maxDistanceSquared)
        {
            if (snapshot == null)
            {
                return null;
            }

            LuggageSnapshot luggageSnapshot = new LuggageSnapshot
            {
                objectName = snapshot.objectName,
                objectPath = snapshot.objectPath,
                position = snapshot.position ?? new Vector3Snapshot(),
                state = snapshot.state,
                isRespawnChest = snapshot.boolA || snapshot.boolB
            };

            return FindLuggageForSnapshot(luggageSnapshot, candidates, maxDistanceSquared);
        }

        /// <summary>
        /// Tries an exact transform-path match first, ignoring case and distance. It then picks the
        /// nearest candidate whose normalized name equals the snapshot's, within
        /// maxDistanceSquared. A blank saved name lets every candidate pass the name test.
        /// </summary>
        private static MirageLuggage FindMirageForContainerSnapshot(ContainerSnapshot snapshot, List<MirageLuggage> candidates, float maxDistanceSquared)
        {
            if (snapshot == null || candidates == null || candidates.Count == 0)
            {
                return null;
            }
            if (!string.IsNullOrWhiteSpace(snapshot.objectPath))
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    MirageLuggage candidate = candidates[i];
                    if (candidate != null && string.Equals(BuildTransformPath(candidate.transform), snapshot.objectPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }
            }
            MirageLuggage best = null;
            float bestDistance = maxDistanceSquared;
            // A missing saved position is measured from the world origin.
            Vector3 targetPosition = snapshot.position != null ? snapshot.position.ToUnity() : Vector3.zero;
            string normalizedName = NormalizeObjectName(snapshot.objectName);

            for (int i = 0; i < candidates.Count; i++)
            {
                MirageLuggage candidate = candidates[i];
                if (candidate == null)
                {
                    continue;
                }

                string candidateName = NormalizeObjectName(candidate.name);
                if (!string.IsNullOrWhiteSpace(normalizedName)
                    && !string.Equals(candidateName, normalizedName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                float distance = (candidate.transform.position - targetPosition).sqrMagnitude;
                // Because the test is <= and bestDistance starts at the limit, a candidate exactly
                // on the limit is accepted, and on a tie the later candidate wins.
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// A negative saved state is clamped to 0. For any state above 0 it tries to open the
        /// container for everyone through its PhotonView. Without a view, it calls the open method
        /// through reflection. Only if neither runs does it write the raw state.
        /// </summary>
        private static void ApplyContainerSnapshot(Luggage luggage, ContainerSnapshot snapshot)
        {
            if (luggage == null || snapshot == null)
            {
                return;
            }

            int snapshotState = Mathf.Max(0, snapshot.state);
            if (snapshotState > 0)
            {
                bool isActive = luggage.gameObject.activeInHierarchy;
                // An inactive container gets only its raw state written, as the log line explains.
                if (!isActive)
                {
                    if (Instance != null && Instance.enableLogs) Instance.Logger.LogInfo($"[ContainerRestore] '{luggage.name}' is currently inactive - skipping OpenLuggageRPC (it would silently fail inside Unity's coroutine start) and setting the logical state directly instead.");
                    SetLuggageStateRaw(luggage, snapshotState);
                    return;
                }
                bool openedByRpc = false;
                try
                {
                    PhotonView photonView = GetPhotonView(luggage);
                    if (photonView != null)
                    {
                        // The RPC is sent to RpcTarget.All, so every client, including this one,
                        // runs the open. The false argument is the same one passed to the
                        // reflective fallback.
                        photonView.RPC("OpenLuggageRPC", RpcTarget.All, false);
                        openedByRpc = true;
                    }
                    else if (LuggageOpenRpcMethod != null)
                    {
                        LuggageOpenRpcMethod.Invoke(luggage, new object[] { false });
                        openedByRpc = true;
                    }
                }
                catch { }
                // Also covers a call that threw, since openedByRpc is set only after the call
                // returns.
                if (!openedByRpc)
                {
                    SetLuggageStateRaw(luggage, snapshotState);
                }
                return;
            }
            // A closed snapshot never closes an open container. The raw state is written only
            // while the container is still closed.
            if (luggage.IsOpen)
            {
                if (Instance != null && Instance.enableLogs) Instance.Logger.LogInfo($"[ContainerRestore] '{luggage.name}' is already open and the snapshot wants it closed - skipping (no supported way to reverse an opened container).");
                return;
            }
            SetLuggageStateRaw(luggage, snapshotState);
        }

        /// <summary>
        /// Sets the mirage's active flag from boolA first, so it is shown or hidden even when the
        /// state setter cannot be found.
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
                // Any opened state forces a full value of 1. Otherwise floatA is used, clamped to
                // 0..1; for example, a floatA of 1.4 becomes 1 and -0.2 becomes 0.
                float normalized = Mathf.Clamp01(snapshot.state > 0 ? 1f : snapshot.floatA);
                MirageLuggageSetStateMethod.Invoke(mirage, new object[] { normalized });
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[ContainerRestore] Failed to restore mirage state for '{mirage.name}': {ex.Message}");
            }
        }
        /// <summary>
        /// Returns the nearest non-null candidate within maxDistanceSquared, or null. Ties go to
        /// the later candidate because only a strictly greater distance is skipped.
        /// </summary>
        private static Luggage FindClosestLuggage(Vector3 targetPosition, List<Luggage> candidates, float maxDistanceSquared)
        {
            Luggage best = null;
            float bestDistance = maxDistanceSquared;

            for (int i = 0; i < candidates.Count; i++)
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
        /// Tries three tiers in order. First comes an exact transform path, which ignores distance.
        /// Next, when a name was saved, comes the nearest candidate with the same normalized name
        /// within the limit. Last comes the nearest candidate of any name within the limit.
        /// </summary>
        private static Luggage FindLuggageForSnapshot(LuggageSnapshot snapshot, List<Luggage> candidates, float maxDistanceSquared)
        {
            if (snapshot == null || candidates == null || candidates.Count == 0)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(snapshot.objectPath))
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    Luggage candidate = candidates[i];
                    if (candidate != null && string.Equals(BuildTransformPath(candidate.transform), snapshot.objectPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(snapshot.objectName))
            {
                Luggage best = null;
                float bestDistance = maxDistanceSquared;
                // The saved position is used here without a null check. The container path always
                // supplies a position before it gets here.
                Vector3 targetPosition = snapshot.position.ToUnity();
                string normalizedName = NormalizeObjectName(snapshot.objectName);

                for (int i = 0; i < candidates.Count; i++)
                {
                    Luggage candidate = candidates[i];
                    if (candidate == null)
                    {
                        continue;
                    }

                    string candidateName = NormalizeObjectName(candidate.name);
                    if (!string.IsNullOrWhiteSpace(normalizedName)
                        && !string.Equals(candidateName, normalizedName, StringComparison.OrdinalIgnoreCase))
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

                // When no same-named candidate is in range, it moves on to the name-blind nearest
                // search below.
                if (best != null)
                {
                    return best;
                }
            }

            return FindClosestLuggage(snapshot.position.ToUnity(), candidates, maxDistanceSquared);
        }

        /// <summary>
        /// Follows the same open-or-write-state rule as the container version, including the
        /// inactive-object shortcut. A failed open is logged as a warning instead of being silently
        /// ignored.
        /// </summary>
        private void ApplyLuggageSnapshot(Luggage luggage, LuggageSnapshot snapshot)
        {
            if (luggage == null || snapshot == null)
            {
                return;
            }

            int snapshotState = Mathf.Max(0, snapshot.state);
            if (snapshotState > 0)
            {
                if (!luggage.gameObject.activeInHierarchy)
                {
                    SetLuggageStateRaw(luggage, snapshotState);
                    return;
                }
                bool openedByRpc = false;
                try
                {
                    PhotonView photonView = GetPhotonView(luggage);
                    if (photonView != null)
                    {
                        photonView.RPC("OpenLuggageRPC", RpcTarget.All, false);
                        openedByRpc = true;
                    }
                    else if (LuggageOpenRpcMethod != null)
                    {
                        LuggageOpenRpcMethod.Invoke(luggage, new object[] { false });
                        openedByRpc = true;
                    }
                }
                catch (Exception ex)
                {
                    if (enableLogs) Logger.LogWarning("Failed to restore luggage open state: " + ex.Message);
                }
                // When the RPC or reflective call throws, openedByRpc stays false, so the raw
                // state is still written.
                if (!openedByRpc)
                {
                    SetLuggageStateRaw(luggage, snapshotState);
                }
            }
            else
            {
                SetLuggageStateRaw(luggage, snapshotState);
            }
        }
        /// <summary>
        /// Matches each saved item to a live item within 4 units, or spawns a new one. When the
        /// loop ends, every live candidate that no snapshot claimed is destroyed, so the scene ends
        /// up holding only the saved items. A null list returns before anything is removed, but an
        /// empty list still clears all candidates.
        /// </summary>
        private void RestoreGroundItems(List<GroundItemSnapshot> itemSnapshots)
        {
            if (itemSnapshots == null)
            {
                return;
            }

            // Clearing the spawner caches makes spawn placement during this restore search the
            // current scene, not a list filled during an earlier restore.
            _spawnerCache = null;
            _genericSpawnerCache = null;

            List<Item> availableItems = new List<Item>(FindObjectsByType<Item>(FindObjectsSortMode.None)
                .Where(IsGroundItemCandidate));
            for (int i = 0; i < itemSnapshots.Count; i++)
            {
                GroundItemSnapshot snapshot = itemSnapshots[i];
                // An itemId of ushort.MaxValue is skipped. Such an entry is neither matched nor
                // spawned, so it cannot protect a live item from removal.
                if (snapshot == null || snapshot.itemId == ushort.MaxValue)
                {
                    continue;
                }

                try
                {
                    // The limit is squared: 4 * 4 = 16 means a 4-unit radius.
                    Item matched = FindGroundItemForSnapshot(snapshot, availableItems, 4f * 4f);
                    if (matched != null)
                    {
                        availableItems.Remove(matched);
                        Vector3? liveHoverAnchorOverride = null;
                        if (_groundItemGeometryCorrectionNeeded)
                        {
                            // When geometry correction is needed, the matched item keeps its
                            // current live position, while its rotation, physics and usage data
                            // still come from the snapshot.
                            liveHoverAnchorOverride = matched.transform.position;
                            if (LogsEnabled) LogInfoIfEnabled($"[GroundItemMatch] itemId={snapshot.itemId}: geometry correction needed - preserving matched live object's current position instead of applying stale saved position.");
                        }
                        ApplyGroundItemSnapshot(matched, snapshot, liveHoverAnchorOverride);
                        continue;
                    }
                    Item spawned = TrySpawnGroundItem(snapshot);
                    if (spawned != null)
                    {
                        // The spawned item's own position is passed as the override, so any
                        // correction chosen in TrySpawnGroundItem is not overwritten by the saved
                        // position.
                        Vector3 correctedPosition = spawned.transform.position;
                        ApplyGroundItemSnapshot(spawned, snapshot, correctedPosition);
                    }
                }
                catch (Exception ex)
                {
                    if (enableLogs) Logger.LogWarning($"Failed to restore ground item snapshot (itemId={snapshot.itemId}): {ex.Message}");
                }
            }

            // Whatever is left here matched no snapshot. Each exception is caught per item, so one
            // failure does not stop the remaining removals.
            for (int i = 0; i < availableItems.Count; i++)
            {
                Item extra = availableItems[i];
                if (extra == null)
                {
                    continue;
                }

                try
                {
                    if (PhotonNetwork.InRoom)
                    {
                        PhotonView extraView = GetPhotonView(extra);
                        // Only an object with a positive view ID is destroyed over the network.
                        // All other objects, and every object when not in a room, are destroyed
                        // locally.
                        if (extraView != null && extraView.ViewID > 0)
                        {
                            PhotonNetwork.Destroy(extra.gameObject);
                            continue;
                        }
                    }
                    UnityEngine.Object.Destroy(extra.gameObject);
                }
                catch (Exception ex)
                {
                    if (enableLogs) Logger.LogWarning("Failed to remove extra ground item: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Every tier requires the same itemID. The tiers run in order: exact transform path
        /// (ignoring distance), then normalized name plus nearest within the limit, then nearest
        /// within the limit with no name check.
        /// </summary>
        private static Item FindGroundItemForSnapshot(GroundItemSnapshot snapshot, List<Item> candidates, float maxDistanceSquared)
        {
            if (snapshot == null || candidates == null || candidates.Count == 0)
            {
                return null;
            }
            if (!string.IsNullOrWhiteSpace(snapshot.objectPath))
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    Item candidate = candidates[i];
                    if (candidate == null || candidate.itemID != snapshot.itemId)
                    {
                        continue;
                    }
                    string builtPath = BuildTransformPath(candidate.transform);
                    if (string.Equals(builtPath, snapshot.objectPath, StringComparison.OrdinalIgnoreCase))
                    {
                        if (LogsEnabled) SaveManagerPlugin.LogInfoIfEnabled($"[GroundItemMatch] Exact path match SUCCEEDED for itemId={snapshot.itemId} at path '{snapshot.objectPath}'. Applying saved position as-is (no spawner/terrain correction attempted for already-matched live objects yet).");
                        return candidate;
                    }
                }
            }

            // This block only builds a diagnostic list of same-ID candidates with their distances.
            // It does not change which item is returned.
            if (Instance != null && Instance.enableLogs)
            {
                List<string> sameIdPaths = new List<string>();
                for (int i = 0; i < candidates.Count; i++)
                {
                    Item c = candidates[i];
                    if (c == null || c.itemID != snapshot.itemId)
                    {
                        continue;
                    }
                    float d = (c.transform.position - snapshot.position.ToUnity()).sqrMagnitude;
                    sameIdPaths.Add($"'{BuildTransformPath(c.transform)}' (dist={Mathf.Sqrt(d):F2})");
                }
                LogWarningIfEnabled($"[GroundItemMatch] Exact path match failed for itemId={snapshot.itemId} at path '{snapshot.objectPath}' (name='{snapshot.objectName}'). Same-itemId candidates: [{string.Join(", ", sameIdPaths)}]");
            }
            Item best = null;
            // In the third tier, bestDistance still holds the original limit, because it changes
            // only when a candidate is chosen, and none was chosen in the second tier.
            float bestDistance = maxDistanceSquared;
            Vector3 targetPosition = snapshot.position.ToUnity();
            string normalizedName = NormalizeObjectName(snapshot.objectName);

            for (int i = 0; i < candidates.Count; i++)
            {
                Item candidate = candidates[i];
                if (candidate == null || candidate.itemID != snapshot.itemId)
                {
                    continue;
                }

                string candidateName = NormalizeObjectName(candidate.name);
                if (!string.IsNullOrWhiteSpace(normalizedName)
                    && !string.Equals(candidateName, normalizedName, StringComparison.OrdinalIgnoreCase))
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

            if (best != null)
            {
                LogWarningIfEnabled($"[GroundItemMatch] Fallback (tier 2, name+distance) picked '{BuildTransformPath(best.transform)}' for saved path '{snapshot.objectPath}'.");
                return best;
            }

            // The third tier repeats the distance search without the name filter. This lets a
            // renamed or differently suffixed instance of the same item be taken.
            for (int i = 0; i < candidates.Count; i++)
            {
                Item candidate = candidates[i];
                if (candidate == null || candidate.itemID != snapshot.itemId)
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

            if (best != null)
            {
                LogWarningIfEnabled($"[GroundItemMatch] Fallback (tier 3, itemId+distance ONLY - no name check) picked '{BuildTransformPath(best.transform)}' for saved path '{snapshot.objectPath}'. This is the ambiguous tier most likely to grab the wrong item among duplicates.");
            }
            return best;
        }
        /// <summary>
        /// Writes position and rotation to the transform directly, then sets the kinematic flag
        /// through the networked call with the same pose. When the override is null, the saved
        /// position is used.
        /// </summary>
        private static void ApplyGroundItemSnapshot(Item item, GroundItemSnapshot snapshot, Vector3? positionOverride = null)
        {
            if (item == null || snapshot == null)
            {
                return;
            }
            Vector3 position = positionOverride ?? snapshot.position.ToUnity();
            Quaternion rotation = Quaternion.Euler(snapshot.rotation.ToUnity());
            Transform itemTransform = item.transform;
            itemTransform.position = position;
            itemTransform.rotation = rotation;
            try
            {
                // When the networked call throws, only the local rigidbody's kinematic flag is
                // set. The transform pose has already been written above.
                item.SetKinematicNetworked(snapshot.isKinematic, position, rotation);
            }
            catch
            {
                if (item.rig != null)
                {
                    item.rig.isKinematic = snapshot.isKinematic;
                }
            }
            if (item.rig != null)
            {
                try
                {
                    // A missing saved velocity or angular velocity resets motion to zero instead
                    // of keeping the live motion.
                    item.rig.linearVelocity = snapshot.velocity != null ? snapshot.velocity.ToUnity() : Vector3.zero;
                    item.rig.angularVelocity = snapshot.angularVelocity != null ? snapshot.angularVelocity.ToUnity() : Vector3.zero;
                }
                catch { }
            }

            ApplyItemUsageData(item, snapshot);
        }

        /// <summary>
        /// Applies the generic data entries first, then the remaining-use percentage, then total
        /// uses. Each step runs only when its value was saved, and a failing step is swallowed
        /// without blocking the others.
        /// </summary>
        private static void ApplyItemUsageData(Item item, GroundItemSnapshot snapshot)
        {
            if (item == null || snapshot == null)
            {
                return;
            }

            ItemInstanceData itemData = EnsureItemInstanceData(item);
            if (itemData != null)
            {
                ApplyGenericItemData(itemData, snapshot.dataEntries);
            }

            if (snapshot.useRemainingPercentage.HasValue)
            {
                try
                {
                    item.SetUseRemainingPercentage(snapshot.useRemainingPercentage.Value);
                }
                catch { }
            }

            if (!snapshot.itemUses.HasValue || ItemTotalUsesField == null)
            {
                return;
            }

            try
            {
                // Negative saved uses are clamped to 0; for example, -3 is stored as 0.
                ItemTotalUsesField.SetValue(item, Mathf.Max(0, snapshot.itemUses.Value));
            }
            catch { }
        }

        /// <summary>
        /// Reads the item's data field through reflection. It returns false, with data set to null,
        /// when the field is unknown, the read throws, or the value is not ItemInstanceData.
        /// </summary>
        private static bool TryGetItemInstanceData(Item item, out ItemInstanceData data)
        {
            data = null;
            if (item == null || ItemDataField == null)
            {
                return false;
            }

            try
            {
                object value = ItemDataField.GetValue(item);
                data = value as ItemInstanceData;
                return data != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the existing data object if there is one. Otherwise it creates a new one and
        /// tries to store it on the item. The new object is returned even when the field is unknown
        /// or the store throws.
        /// </summary>
        private static ItemInstanceData EnsureItemInstanceData(Item item)
        {
            if (item == null)
            {
                return null;
            }

            if (TryGetItemInstanceData(item, out ItemInstanceData data))
            {
                return data;
            }

            data = CreateItemInstanceData();
            if (ItemDataField != null)
            {
                try
                {
                    ItemDataField.SetValue(item, data);
                }
                catch { }
            }

            return data;
        }

        /// <summary>
        /// Looks up the item template by its saved ID, returning null when there is none. When
        /// geometry correction is needed, it tries three placements in order: a matching
        /// SingleItemSpawner, then a nearby spawn point, then a terrain raycast. If all three fail,
        /// it keeps the saved position.
        /// </summary>
        private Item TrySpawnGroundItem(GroundItemSnapshot snapshot)
        {
            try
            {
                Item template = null;
                if (!ItemDatabase.TryGetItem(snapshot.itemId, out template) || template == null)
                {
                    return null;
                }
                Vector3 position = snapshot.position.ToUnity();
                Quaternion rotation;
                if (_groundItemGeometryCorrectionNeeded)
                {
                    Vector3 correctedPosition;
                    if (TryFindMatchingSpawnerPosition(snapshot, template.name, out correctedPosition))
                    {       
                        if (LogsEnabled) LogInfoIfEnabled($"[GroundItemPlacement] itemId {snapshot.itemId}: using nearby matching SingleItemSpawner's live position instead of saved ({position:F2} -> {correctedPosition:F2}).");
                        position = correctedPosition;
                    }
                    else if (TryFindNearestSpawnPointPosition(position, snapshot.itemId, out correctedPosition))
                    {                    
                        if (LogsEnabled) LogInfoIfEnabled($"[GroundItemPlacement] itemId {snapshot.itemId}: using nearby Spawner spawn-point position instead of saved ({position:F2} -> {correctedPosition:F2}).");
                        position = correctedPosition;
                    }
                    else if (TryRaycastToTerrain(position, out correctedPosition))
                    {                    
                        if (LogsEnabled) LogInfoIfEnabled($"[GroundItemPlacement] itemId {snapshot.itemId}: no matching spawner/spawn-point nearby, snapping to terrain via raycast instead of saved Y ({position:F2} -> {correctedPosition:F2}).");
                        position = correctedPosition;
                    }
                    else
                    {
                        if (LogsEnabled) LogInfoIfEnabled($"[GroundItemPlacement] itemId {snapshot.itemId}: no spawner, spawn-point, or terrain hit found - using stale saved position as last resort ({position:F2}).");
                    }
                }
                // Rotation always comes from the snapshot, whichever position was chosen.
                rotation = Quaternion.Euler(snapshot.rotation.ToUnity());
                GameObject instance = null;
                if (PhotonNetwork.InRoom)
                {                                     
                    // In a room it tries to instantiate the networked prefab under "0_Items/" and
                    // then under the bare name, stopping at the first that succeeds. Each failure
                    // is swallowed.
                    string[] prefabNames = new string[] { "0_Items/" + template.name, template.name };
                    for (int i = 0; i < prefabNames.Length && instance == null; i++)
                    {
                        try
                        {
                            instance = PhotonNetwork.Instantiate(prefabNames[i], position, rotation, 0);
                        }
                        catch { }
                    }
                }
                // Falls back to a local copy of the template when not in a room or when both
                // networked names failed. A local copy is not networked.
                if (instance == null)
                {
                    instance = UnityEngine.Object.Instantiate(template.gameObject, position, rotation);
                }
                return instance != null ? instance.GetComponent<Item>() : null;
            }
            catch (Exception ex)
            {
                if (enableLogs) Logger.LogWarning($"Failed to spawn ground item {snapshot?.itemId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Finds the nearest SingleItemSpawner whose prefab name equals the item's, ignoring case,
        /// and uses it only if it lies within 2 units horizontally. The spawner list is built on
        /// first use and reused until RestoreGroundItems clears it.
        /// </summary>
        private bool TryFindMatchingSpawnerPosition(GroundItemSnapshot snapshot, string itemPrefabName, out Vector3 position)
        {
            position = Vector3.zero;

            if (_spawnerCache == null)
            {
                _spawnerCache = new List<SingleItemSpawner>(FindObjectsByType<SingleItemSpawner>(FindObjectsSortMode.None));
            }

            if (_spawnerCache.Count == 0 || snapshot?.position == null || string.IsNullOrEmpty(itemPrefabName))
            {
                return false;
            }

            Vector3 itemPosition = snapshot.position.ToUnity();

            SingleItemSpawner closestNamedSpawner = null;
            float closestSqrDistance = float.MaxValue;

            foreach (SingleItemSpawner spawner in _spawnerCache)
            {
                if (spawner == null || spawner.prefab == null)
                {
                    continue;
                }

                if (!string.Equals(spawner.prefab.name, itemPrefabName, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Vector3 spawnerPos = spawner.transform.position;
                float dx = spawnerPos.x - itemPosition.x;
                float dz = spawnerPos.z - itemPosition.z;
                // Height is ignored, so an item saved at a different height above the same spot
                // still matches. For example, a spawner at (10, 5, 10) and a saved item at (11, 0,
                // 11) give 1 + 1 = 2, which is within the limit of 4.
                float sqr = dx * dx + dz * dz;

                // Because the test is strict, on equal distances the first spawner in the list is
                // kept.
                if (sqr < closestSqrDistance)
                {
                    closestSqrDistance = sqr;
                    closestNamedSpawner = spawner;
                }
            }

            if (closestNamedSpawner != null && closestSqrDistance <= 2f * 2f)
            {
                // Places the item 0.1 units above the spawner. In the example, the position
                // becomes (10, 5.1, 10).
                position = closestNamedSpawner.transform.position + Vector3.up * 0.1f;
                return true;
            }

            return false;
        }
        /// <summary>
        /// Updates the banner text only while paused, with the banner present and the timer setting
        /// on. It uses unscaled time, so the count keeps running even if the time scale is stopped.
        /// </summary>
        private void TickTimeoutTimer()
        {
            if (!IsGamePaused || _pauseBanner == null || _pauseTimerText == null)
            {
                return;
            }

            if (!UiGetTimeoutTimerEnabled())
            {
                return;
            }

            int elapsed = Mathf.Max(0, (int)(Time.unscaledTime - _timeoutTimerStart));
            // Skipping an unchanged whole-second value means the text is rewritten at most once
            // per second.
            if (elapsed == _timeoutTimerShownSeconds)
            {
                return;
            }
            _timeoutTimerShownSeconds = elapsed;

            // Formats hours only when there is at least one. For example, 3725 seconds gives 1, 2
            // and 5 and shows "1:02:05", while 125 seconds shows "2:05".
            int hours = elapsed / 3600;
            int minutes = (elapsed % 3600) / 60;
            int seconds = elapsed % 60;

            _pauseTimerText.text = hours > 0
                ? $"{hours}:{minutes:00}:{seconds:00}"
                : $"{minutes}:{seconds:00}";
        }

        /// <summary>
        /// Ends a timeout that is no longer backed by an active session. The first orphaned call
        /// only records the time, and the timeout ends once a later call sees at least one unscaled
        /// second since then. Any call that finds the game unpaused or normally active resets the
        /// mark, so the orphaned state must hold for that whole second.
        /// </summary>
        private void CheckTimeoutOrphaned()
        {
            if (!IsGamePaused)
            {
                _timeoutOrphanedSince = -1f;
                return;
            }

            // The session counts as normally active while loading, or while in a room outside the
            // Airport scene.
            bool normallyActive = isLoading || (PhotonNetwork.InRoom && !IsInAirportScene());
            if (normallyActive)
            {
                _timeoutOrphanedSince = -1f;
                return;
            }

            if (_timeoutOrphanedSince < 0f)
            {
                _timeoutOrphanedSince = Time.unscaledTime;
                return;
            }

            if (Time.unscaledTime - _timeoutOrphanedSince >= 1.0f)
            {
                // The mark is reset before ending the timeout, so a later pause starts with a
                // fresh one-second wait.
                _timeoutOrphanedSince = -1f;
                EndTimeoutWithoutRestore("left the room or returned to the Airport during a Timeout");
            }
        }
    }
}
