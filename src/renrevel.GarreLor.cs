/*
 * Restores one saved player onto their live character, then keeps their held-item reference valid
 * afterwards. ApplyPlayerSnapshotRoutine is the entry point. It first revives or wakes the
 * character over RPC when the save disagrees with the live state. It then applies inventory,
 * skeleton, character fields (including statuses and checkpoint flags) and hazard state in a fixed
 * order. Next it warps, orients and sets velocity on the character, and finally equips the saved
 * slot. Each step checks PhotonView ownership: the owning client writes fields directly, while
 * remote characters are changed through RPCs or events sent to their owner. Reflection helpers
 * build and read Optionable<byte> values for slot selection.
 */
using BepInEx;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Zorro.Core;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Coroutine that applies one snapshot to one player. It yields only once, after all work,
        /// so every restore step runs in a single frame. If the character is missing or destroyed,
        /// it ends without yielding.
        /// </summary>
        private IEnumerator ApplyPlayerSnapshotRoutine(Player player, PlayerSnapshot snapshot)
        {
            Character character = player.character;
            // Unity's overloaded == treats a destroyed character as null, so a destroyed character
            // is skipped like a missing one.
            if (!(character == null))
            {
                try
                {
                    // Set when the revive RPC already carried the saved position, so the separate
                    // warp further down is not sent a second time.
                    bool alreadyWarpedByRevive = false;
                    // Revives only when the live character is dead and the save says alive; a save
                    // that says dead never kills a living character here. ApplyCharacterSnapshot
                    // writes the dead field later either way.
                    if (character.data.dead && snapshot.character != null && !snapshot.character.dead)
                    {
                        PhotonView revivePhotonView = GetPhotonView(character);
                        if (revivePhotonView != null)
                        {
                            // Uses the same warp-target resolution as the normal warp, so a
                            // revived player lands where an unrevived one would be warped.
                            Vector3 revivePosition = ResolveWarpTarget(snapshot.position.ToUnity(), snapshot.playerName, (character == Character.localCharacter));
                            revivePhotonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, new object[]{revivePosition, false, -1});
                            alreadyWarpedByRevive = true;
                            if (enableLogs)
                                base.Logger.LogInfo("[LoadDiag] '" + snapshot.playerName + "' was dead but the save says they should be alive - revived via RPCA_ReviveAtPosition before restoring inventory.");
                        }
                        else if (enableLogs)
                        {
                            base.Logger.LogWarning("[LoadDiag] '" + snapshot.playerName + "' was dead and needs reviving, but no PhotonView was found - falling back to the direct (host-local-only) field write in ApplyCharacterSnapshot, which may not reach their own client.");
                        }
                    }
                    // Wakes only living characters that are passed out when the save says they
                    // were up. A dead character is left to the revive branch above.
                    if (!character.data.dead && (character.data.passedOut || character.data.fullyPassedOut) && snapshot.character != null && !snapshot.character.passedOut && !snapshot.character.fullyPassedOut)
                    {
                        PhotonView unPassOutPhotonView = GetPhotonView(character);
                        if (unPassOutPhotonView != null)
                        {
                            unPassOutPhotonView.RPC("RPCA_UnPassOut", RpcTarget.All, Array.Empty<object>());
                            if (enableLogs)
                                base.Logger.LogInfo("[LoadDiag] '" + snapshot.playerName + "' was passed out but the save says they should be up - restored via RPCA_UnPassOut before restoring inventory.");
                        }
                        else if (enableLogs)
                        {
                            base.Logger.LogWarning("[LoadDiag] '" + snapshot.playerName + "' was passed out and needs restoring, but no PhotonView was found - falling back to the direct (host-local-only) field write in ApplyCharacterSnapshot, which may not reach their own client.");
                        }
                    }
                    // The order matters. Skeleton state is applied before ApplyCharacterSnapshot,
                    // so its dead check sees the pre-snapshot value. Hazard state is applied after
                    // it, so its dead check sees the saved value, and its petrify and poison
                    // changes land after the statuses have been cleared and rewritten.
                    ApplyInventory(player, character, snapshot.inventory);
                    ApplySkeletonState(character, snapshot);
                    ApplyCharacterSnapshot(character, snapshot.character);
                    ApplyHazardState(character, snapshot);
                    Vector3 warpPosition = ResolveWarpTarget(snapshot.position.ToUnity(), snapshot.playerName, (character == Character.localCharacter));
                    PhotonView photonView = GetPhotonView(character);
                    // Owner is null when there is no PhotonView. A null owner sends the warp down
                    // the direct-transform path and skips the remote orientation event.
                    Photon.Realtime.Player photonPlayer = ((photonView != null) ? photonView.Owner : null);
                    // Three-way choice. Remote players listed in _placeAtHostNames are left where
                    // they are, unless the revive already moved them. Revived players are not
                    // warped again. Everyone else is warped to the resolved saved position.
                    if (character != Character.localCharacter && _placeAtHostNames.Contains(snapshot.playerName) && !alreadyWarpedByRevive)
                    {
                        if (enableLogs)
                            base.Logger.LogInfo("[WarpDiag] '" + snapshot.playerName + "': skipping the warp to the saved position - this load's map layout is suspect, so they are placed next to the host instead.");
                    }
                    else if (alreadyWarpedByRevive)
                    {
                        if (enableLogs)
                            base.Logger.LogInfo($"[WarpDiag] '{snapshot.playerName}': skipping the separate warp - RPCA_ReviveAtPosition already warped them to {warpPosition} while reviving.");
                    }
                    else
                    {
                        if (enableLogs)
                            base.Logger.LogInfo($"[WarpDiag] '{snapshot.playerName}': target warp position={warpPosition}, current position before warp={GetCharacterPosition(character)}, hasPhotonView={photonView != null}, hasOwner={photonPlayer != null}.");
                        // The networked warp needs both a view and an owner. Without them, only
                        // this client's transform is moved.
                        if (photonView != null && photonPlayer != null)
                        {
                            photonView.RPC("WarpPlayerRPC", RpcTarget.All, warpPosition, false);
                        }
                        else
                        {
                            character.transform.position = warpPosition;
                        }
                        if (enableLogs)
                        {
                            // Diagnostic checks at 2 s and 6 s are scheduled only when logging is
                            // on; they do not change position.
                            base.StartCoroutine(LogPositionAfterDelay(character, snapshot.playerName, warpPosition, 2f));
                            base.StartCoroutine(LogPositionAfterDelay(character, snapshot.playerName, warpPosition, 6f));
                            base.StartCoroutine(LogCharacterSpreadAfterWarp(character, snapshot.playerName, "load", warpPosition));
                        }
                        SchedulePostWarpProxySnap();
                    }
                    // Orientation follows ownership. The owner sets rotation and look values
                    // directly and recomputes look directions. A character without a view gets
                    // rotation only. A remote character gets both values through an event
                    // addressed to its owner's actor number.
                    if (photonView != null && photonView.IsMine)
                    {
                        character.transform.eulerAngles = snapshot.rotation.ToUnity();
                        if (snapshot.character != null)
                            character.data.lookValues = snapshot.character.lookValues.ToUnity();
                        // The null-conditional call skips the recompute when the reflected method
                        // was not found.
                        RecalculateLookDirectionsMethod?.Invoke(character, null);
                    }
                    else if (photonView == null)
                    {
                        character.transform.eulerAngles = snapshot.rotation.ToUnity();
                    }
                    else if (photonPlayer != null)
                    {
                        RaiseSetOrientationEvent(photonPlayer.ActorNumber, snapshot.rotation.ToUnity(), (snapshot.character != null) ? snapshot.character.lookValues.ToUnity() : character.data.lookValues);
                    }
                    ApplyCharacterVelocity(character, snapshot.velocity, snapshot.angularVelocity);
                    // Equipping runs last, after position and velocity, and starts the held-item
                    // watchdog when a slot is chosen.
                    ApplyEquippedSelection(player, character, snapshot.inventory);
                }
                catch (Exception ex)
                {
                    if (enableLogs)
                        base.Logger.LogWarning($"ApplyPlayerSnapshotRoutine failed for '{snapshot.playerName}': {ex}");
                }
                // The short real-time pause is outside the try block because C# forbids yield
                // return inside a try that has a catch clause.
                yield return new WaitForSecondsRealtime(0.05f);
            }
        }

        /// <summary>
        /// Returns petrify clamped to 0..100: 140 reads as 100, −5 as 0. A null character or data,
        /// or any exception, gives 0.
        /// </summary>
        private static int ReadPetrifyAmount(Character character)
        {
            try
            {
                if (character != null && character.data != null)
                    return Mathf.Clamp(character.data.petrifyAmount, 0, 100);
            }
            catch (Exception) { }
            return 0;
        }

        /// <summary>
        /// Returns a new list filled from the live thorn indices. The result is a separate list, so
        /// later thorn removal on the character does not change it. Missing references or an
        /// exception give an empty list, never null.
        /// </summary>
        private static List<ushort> ReadStuckThornIndices(Character character)
        {
            List<ushort> indices = new List<ushort>();
            try
            {
                List<ushort> live = (character != null && character.refs != null && character.refs.afflictions != null)
                    ? character.refs.afflictions.thornData.stuckThornIndices
                    : null;
                if (live != null)
                    indices.AddRange(live);
            }
            catch (Exception) { }
            return indices;
        }

        private static void ApplyHazardStateToReconnectData(ref ReconnectData data, PlayerSnapshot snapshot)
        {
            // Leaves the reconnect data unchanged for snapshots that did not record hazard state,
            // so older saves keep whatever the data already held.
            if (snapshot == null || !snapshot.hazardStateSaved)
                return;
            try
            {
                // Copies the saved indices into a new list, and a null saved list becomes an empty
                // one, so the reconnect data never shares the snapshot's list.
                data.thornState = new ThornSyncData
                {
                    stuckThornIndices = new List<ushort>(snapshot.stuckThornIndices ?? new List<ushort>())
                };

                // The write goes through a boxed object and is cast back into the ref parameter.
                // When ReconnectData is a value type, a direct SetValue on it would change only a
                // temporary copy.
                object dataObject = data;
                // Looks for a field named petrify first, then a writable property of that name. If
                // neither exists, only the thorn state is written.
                FieldInfo petrifyField = typeof(ReconnectData).GetField("petrify", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (petrifyField != null)
                {
                    // Convert.ChangeType turns the clamped int into whatever type the member
                    // declares. Clamping to 0..100 keeps the value within the range of any numeric
                    // type it might be.
                    petrifyField.SetValue(dataObject, Convert.ChangeType(Mathf.Clamp(snapshot.petrifyAmount, 0, 100), petrifyField.FieldType));
                    data = (ReconnectData)dataObject;
                }
                else
                {
                    PropertyInfo petrifyProperty = typeof(ReconnectData).GetProperty("petrify", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (petrifyProperty != null && petrifyProperty.CanWrite)
                    {
                        petrifyProperty.SetValue(dataObject, Convert.ChangeType(Mathf.Clamp(snapshot.petrifyAmount, 0, 100), petrifyProperty.PropertyType), null);
                        data = (ReconnectData)dataObject;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[HazardDiag] Could not put petrify/thorns into the reconnect data: " + ex.Message);
            }
        }

        /// <summary>
        /// Resets thorns and poison and sets petrify on a living character. What it can change
        /// depends on whether this client owns the character.
        /// </summary>
        private static void ApplyHazardState(Character character, PlayerSnapshot snapshot)
        {
            try
            {
                if (character == null || character.data == null || character.refs == null || character.refs.afflictions == null || snapshot == null)
                    return;
                // Dead characters are skipped entirely. The dead flag was already set from the
                // save by ApplyCharacterSnapshot, so this follows the saved state.
                if (character.data.dead)
                    return;

                CharacterAfflictions afflictions = character.refs.afflictions;
                PhotonView photonView = GetPhotonView(character);
                // Characters without a PhotonView are treated as owned, matching the ownership
                // test used by the status and orientation code.
                bool canChangeDirectly = photonView == null || photonView.IsMine;

                List<ushort> currentThorns = afflictions.thornData.stuckThornIndices;
                int removedThorns = 0;
                if (currentThorns != null && currentThorns.Count > 0)
                {
                    // Iterates over an array copy because RemoveThornRPC may change the live list,
                    // and changing a List during foreach throws.
                    foreach (ushort thornIndex in currentThorns.ToArray())
                    {
                        // Every current thorn is removed, even on remote characters. Re-adding
                        // below happens only for owned ones, so a remote player ends up with no
                        // thorns after a load.
                        afflictions.RemoveThornRPC((int)thornIndex, false);
                        removedThorns++;
                    }
                }
                int addedThorns = 0;
                // Saved thorns are re-added only when the snapshot recorded hazard state and this
                // client owns the character.
                if (snapshot.hazardStateSaved && canChangeDirectly && snapshot.stuckThornIndices != null)
                {
                    foreach (ushort thornIndex in snapshot.stuckThornIndices)
                    {
                        afflictions.AddThorn(-1, thornIndex, true);
                        addedThorns++;
                    }
                }
                if (snapshot.hazardStateSaved)
                {
                    int petrifyAmount = Mathf.Clamp(snapshot.petrifyAmount, 0, 100);
                    if (canChangeDirectly)
                    {
                        character.data.SetPetrify(petrifyAmount);
                    }
                    else
                    {
                        // For a remote character the clamped petrify value is sent to its owner
                        // alone. With no view or no owner, petrify is left unchanged.
                        Photon.Realtime.Player owner = (photonView != null) ? photonView.Owner : null;
                        if (photonView != null && owner != null)
                        {
                            photonView.RPC("RPC_SyncPetrify", owner, new object[] { petrifyAmount });
                        }
                    }
                }

                if (canChangeDirectly)
                {
                    // Poison is cleared only for owned characters; remote characters keep theirs.
                    afflictions.ClearPoisonAfflictions();
                }

                LogInfoIfEnabled($"[HazardDiag] '{snapshot.playerName}' ({(canChangeDirectly ? "own" : "remote")} character): removed {removedThorns} stuck thorn(s), re-added {addedThorns}, petrify {(snapshot.hazardStateSaved ? snapshot.petrifyAmount.ToString() : "reset by status restore")}, venom clear {(canChangeDirectly ? "done" : "not possible for a remote player")}.");
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[HazardDiag] Could not restore hazard state: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets skeleton state only for saves that recorded it, for living characters, and only
        /// when the live value differs, so an unchanged state triggers no SetSkeleton call.
        /// </summary>
        private static void ApplySkeletonState(Character character, PlayerSnapshot snapshot)
        {
            try
            {
                if (character == null || character.data == null || snapshot == null || !snapshot.skeletonStateSaved)
                    return;
                if (character.data.dead)
                    return;
                if (character.data.isSkeleton == snapshot.isSkeleton)
                    return;
                character.data.SetSkeleton(snapshot.isSkeleton);
                LogInfoIfEnabled($"[SkeletonDiag] '{snapshot.playerName}': set skeleton={snapshot.isSkeleton} to match the save.");
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[SkeletonDiag] Could not restore skeleton state: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the saved core flags and stamina onto character data, then restores statuses and
        /// checkpoint flags. These field writes affect only this client's copy; the RPCs in the
        /// routine above are what reach other clients.
        /// </summary>
        private void ApplyCharacterSnapshot(Character character, CharacterSnapshot snapshot)
        {
            if (character == null || snapshot == null)
                return;

            character.data.dead = snapshot.dead;
            character.data.passedOut = snapshot.passedOut;
            character.data.fullyPassedOut = snapshot.fullyPassedOut;
            character.data.isGrounded = snapshot.isGrounded;
            // Climbing flags are always cleared, whatever was saved, because the character is
            // about to be warped off any surface it held.
            character.data.isClimbing = false;
            character.data.isRopeClimbing = false;
            character.data.isVineClimbing = false;
            character.data.isSprinting = snapshot.isSprinting;
            character.data.currentStamina = snapshot.currentStamina;
            character.SetExtraStamina(snapshot.extraStamina);
            character.data.sinceGrounded = snapshot.sinceGrounded;
            ApplyCharacterStatuses(character, snapshot.statuses);
            ApplyCharacterCheckpointFlags(character, snapshot.checkpointFlagPaths);
        }

        /// <summary>
        /// Builds a desired value per status from the save, then applies it. Owners replace their
        /// statuses outright; remote owners are sent the difference.
        /// </summary>
        private static void ApplyCharacterStatuses(Character character, List<CharacterStatusSnapshot> statusSnapshots)
        {
            if (character == null || character.refs == null || character.refs.afflictions == null)
                return;

            CharacterAfflictions afflictions = character.refs.afflictions;
            // Sizes the arrays to the live status array, falling back to the enum's member count
            // when that array is null, so indices match the game's own layout.
            int statusCount = ((afflictions.currentStatuses != null) ? afflictions.currentStatuses.Length : Enum.GetNames(typeof(CharacterAfflictions.STATUSTYPE)).Length);
            float[] desired = new float[statusCount];

            if (statusSnapshots != null)
            {
                for (int i = 0; i < statusSnapshots.Count; i++)
                {
                    CharacterStatusSnapshot snapshot = statusSnapshots[i];
                    CharacterAfflictions.STATUSTYPE statusType;
                    if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.statusType))
                        continue;
                    // Names are parsed case-insensitively. Unknown names, statuses in
                    // SkippedSavedStatuses and indices beyond statusCount are dropped and stay 0.
                    if (!Enum.TryParse<CharacterAfflictions.STATUSTYPE>(snapshot.statusType, true, out statusType) || SkippedSavedStatuses.Contains(statusType))
                        continue;
                    if ((int)statusType >= statusCount)
                        continue;
                    // Negative amounts become 0. If a status appears twice, the later entry wins.
                    desired[(int)statusType] = Mathf.Max(0f, snapshot.amount);
                }
            }

            PhotonView photonView = GetPhotonView(character);
            if (photonView == null || photonView.IsMine)
            {
                // The owner path clears everything, sets only positive values and pushes once, so
                // statuses missing from the save end at zero.
                afflictions.ClearAllStatus(false, false);
                for (int j = 0; j < statusCount; j++)
                {
                    if (desired[j] > 0f)
                    {
                        afflictions.SetStatus((CharacterAfflictions.STATUSTYPE)j, desired[j], false);
                    }
                }
                afflictions.PushStatuses();
                return;
            }

            // For remote characters the delta is desired minus current. For example, desired 0.3
            // with current 0.5 sends −0.2. Entries the current array lacks count as 0.
            float[] current = afflictions.currentStatuses;
            float[] delta = new float[statusCount];
            for (int i = 0; i < statusCount; i++)
            {
                float currentValue = (current != null && i < current.Length) ? current[i] : 0f;
                delta[i] = desired[i] - currentValue;
            }

            try
            {
                // The delta array goes only to the character's owner. A send failure is logged and
                // otherwise ignored.
                photonView.RPC("RPC_ApplyStatusesFromFloatArray", photonView.Owner, new object[] { delta });
            }
            catch (Exception ex)
            {
                if (Instance != null && Instance.enableLogs)
                    Instance.Logger.LogWarning("ApplyCharacterStatuses: failed to send status delta RPC for '" + character.characterName + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the character's checkpoint flag list from saved transform paths by matching
        /// them against flags in the current scene.
        /// </summary>
        private static void ApplyCharacterCheckpointFlags(Character character, List<string> checkpointFlagPaths)
        {
            if (character == null || character.data == null || CharacterDataCheckpointFlagsField == null)
                return;

            try
            {
                IList checkpointFlags = CharacterDataCheckpointFlagsField.GetValue(character.data) as IList;
                if (checkpointFlags == null)
                    return;

                // The list is cleared before anything else, so a null or empty save leaves the
                // character with no checkpoint flags.
                checkpointFlags.Clear();
                if (checkpointFlagPaths == null || checkpointFlagPaths.Count == 0)
                    return;

                CheckpointFlag[] checkpointFlags2 = UnityEngine.Object.FindObjectsByType<CheckpointFlag>(FindObjectsSortMode.None);
                // Paths match case-insensitively. When two scene flags share a path, the first one
                // found is used.
                Dictionary<string, CheckpointFlag> byPath = new Dictionary<string, CheckpointFlag>(StringComparer.OrdinalIgnoreCase);
                foreach (CheckpointFlag flag in checkpointFlags2)
                {
                    if (flag == null)
                        continue;
                    string path = BuildTransformPath(flag.transform);
                    if (string.IsNullOrWhiteSpace(path))
                        continue;
                    if (!byPath.ContainsKey(path))
                        byPath.Add(path, flag);
                }

                for (int i = 0; i < checkpointFlagPaths.Count; i++)
                {
                    string path = checkpointFlagPaths[i];
                    if (string.IsNullOrWhiteSpace(path))
                        continue;
                    // Saved paths with no matching flag in the scene are skipped without notice.
                    if (byPath.TryGetValue(path, out CheckpointFlag flag) && flag != null)
                        checkpointFlags.Add(flag);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Missing snapshots mean zero velocity. The averaged velocity fields are set even when the
        /// hip rigidbody is missing; only the rigidbody writes need it.
        /// </summary>
        private static void ApplyCharacterVelocity(Character character, Vector3Snapshot velocitySnapshot, Vector3Snapshot angularVelocitySnapshot)
        {
            if (character == null || character.data == null)
                return;

            Vector3 velocity = (velocitySnapshot != null) ? velocitySnapshot.ToUnity() : Vector3.zero;
            Vector3 angularVelocity = (angularVelocitySnapshot != null) ? angularVelocitySnapshot.ToUnity() : Vector3.zero;

            character.data.avarageVelocity = velocity;
            character.data.avarageLastFrameVelocity = velocity;

            Rigidbody rigidbody = (character.refs != null && character.refs.hip != null) ? character.refs.hip.Rig : null;
            if (rigidbody == null)
                return;

            try
            {
                rigidbody.linearVelocity = velocity;
                rigidbody.angularVelocity = angularVelocity;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Chooses a slot in priority order: the saved selected slot, then the equipped main-slot
        /// index (each only if inside itemSlots), then the first slot whose prefab itemID equals
        /// heldItemId.
        /// </summary>
        private static void ApplyEquippedSelection(Player player, Character character, InventorySnapshot snapshot)
        {
            if (player == null || character == null || snapshot == null)
                return;

            CharacterItems items = (character.refs != null) ? character.refs.items : null;
            if (items == null)
                return;

            int? desiredSlot = null;
            if (snapshot.selectedSlotId.HasValue && IsValidMainSlot(player, snapshot.selectedSlotId.Value))
            {
                desiredSlot = snapshot.selectedSlotId.Value;
            }
            else if (snapshot.equippedMainSlotIndex.HasValue && IsValidMainSlot(player, snapshot.equippedMainSlotIndex.Value))
            {
                desiredSlot = snapshot.equippedMainSlotIndex.Value;
            }
            else if (snapshot.heldItemId != 65535 && player.itemSlots != null)
            {
                for (int i = 0; i < player.itemSlots.Length; i++)
                {
                    ItemSlot slot = player.itemSlots[i];
                    if (slot == null || slot.prefab == null)
                        continue;
                    if (slot.prefab.itemID != snapshot.heldItemId)
                        continue;
                    desiredSlot = i;
                    break;
                }
            }

            if (desiredSlot.HasValue)
            {
                // The byte cast is safe for any slot index within itemSlots that fits in a byte.
                // The watchdog starts only when a slot was chosen, and only when a plugin instance
                // exists to run it.
                TryEquipSlot(items, (byte)desiredSlot.Value);
                SaveManagerPlugin instance = Instance;
                if (instance != null)
                {
                    instance.StartCoroutine(HeldItemWatchdog(character));
                }
            }
        }

        /// <summary>
        /// Equips an Optionable&lt;byte&gt; with no value to empty the hands, then drops any stale
        /// held-item reference. Returns false when the reflected members are missing or the call
        /// throws.
        /// </summary>
        private static bool TryUnequipForRestore(Character character)
        {
            try
            {
                CharacterItems items = (character != null && character.refs != null) ? character.refs.items : null;
                if (items == null || CharacterItemsEquipSlotMethod == null)
                    return false;

                object unequipValue = CreateOptionableByte(0, false);
                if (unequipValue == null)
                    return false;

                CharacterItemsEquipSlotMethod.Invoke(items, new object[] { unequipValue });
                RepairHeldItemReference(character, "after unequip");
                return true;
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[HeldItemDiag] Unequip before restore failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Logs one of three cases, using Unity null semantics: no reference at all, a reference to
        /// a destroyed object, or a live item with its scene, view ID and state.
        /// </summary>
        private static void LogHeldItemState(Character character, string label)
        {
            try
            {
                if (character == null || character.data == null)
                    return;
                Item item = character.data.currentItem;
                // Casting to object checks for a true null. The next check, using Unity's
                // overloaded ==, also catches destroyed objects.
                if ((object)item == null)
                {
                    LogInfoIfEnabled($"[HeldItemDiag] '{character.characterName}' {label}: currentItem=null.");
                    return;
                }
                if (item == null)
                {
                    LogInfoIfEnabled($"[HeldItemDiag] '{character.characterName}' {label}: currentItem is a DESTROYED object.");
                    return;
                }
                PhotonView itemView = item.GetComponent<PhotonView>();
                LogInfoIfEnabled($"[HeldItemDiag] '{character.characterName}' {label}: currentItem='{item.name}' sceneValid={item.gameObject.scene.IsValid()} viewId={(itemView != null ? itemView.ViewID : -1)} state={(int)item.itemState}.");
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[HeldItemDiag] Could not read held item: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears currentItem when it refers to a destroyed object or to an object outside any
        /// valid scene, such as a prefab asset. Returns true only when something was cleared.
        /// </summary>
        private static bool RepairHeldItemReference(Character character, string label)
        {
            try
            {
                if (character == null || character.data == null)
                    return false;
                Item item = character.data.currentItem;
                if ((object)item == null)
                    return false;
                if (item == null)
                {
                    character.data.currentItem = null;
                    LogInfoIfEnabled($"[HeldItemDiag] '{character.characterName}' {label}: cleared a destroyed currentItem reference.");
                    return true;
                }
                if (!item.gameObject.scene.IsValid())
                {
                    LogInfoIfEnabled($"[HeldItemDiag] '{character.characterName}' {label}: currentItem '{item.name}' is a prefab asset, not a live item - clearing it.");
                    character.data.currentItem = null;
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[HeldItemDiag] Repair failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Checks the held-item reference at 0.5, 2 and 5 seconds real time after start, waiting
        /// 0.5, 1.5 and 3 seconds in turn, then logs the final state. It stops early if the
        /// character is destroyed.
        /// </summary>
        private static IEnumerator HeldItemWatchdog(Character character)
        {
            float elapsed = 0f;
            foreach (float checkpoint in new[] { 0.5f, 2f, 5f })
            {
                yield return new WaitForSecondsRealtime(checkpoint - elapsed);
                elapsed = checkpoint;
                if (character == null)
                    yield break;
                RepairHeldItemReference(character, $"watchdog +{checkpoint:F1}s");
            }
            LogHeldItemState(character, "watchdog final");
        }

        /// <summary>
        /// Accepts 0 up to itemSlots.Length − 1. With 3 slots, index 3 and any negative index are
        /// rejected.
        /// </summary>
        private static bool IsValidMainSlot(Player player, int slotIndex)
        {
            return player != null && player.itemSlots != null && slotIndex >= 0 && slotIndex < player.itemSlots.Length;
        }

        /// <summary>
        /// Returns false when the reflected EquipSlot or the Optionable constructor is unavailable,
        /// or the call throws; otherwise the equip was invoked.
        /// </summary>
        private static bool TryEquipSlot(CharacterItems items, byte slotId)
        {
            if (items == null || CharacterItemsEquipSlotMethod == null)
                return false;

            object equipValue = CreateOptionableByte(slotId, true);
            if (equipValue == null)
                return false;

            try
            {
                CharacterItemsEquipSlotMethod.Invoke(items, new object[] { equipValue });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Calls the reflected constructor with the value and a 1/0 byte flag for whether a value
        /// is present. Returns null when the constructor is missing or fails, and callers treat
        /// that as failure.
        /// </summary>
        private static object CreateOptionableByte(byte value, bool hasValue)
        {
            if (OptionableByteConstructor == null)
                return null;

            try
            {
                return OptionableByteConstructor.Invoke(new object[] { value, hasValue ? (byte)1 : (byte)0 });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the currently selected slot through reflection. Returns false with −1 when there
        /// is no selection or the field cannot be read.
        /// </summary>
        private static bool TryGetCharacterSelectedSlot(Character character, out int selectedSlot)
        {
            selectedSlot = -1;
            CharacterItems items = (character != null && character.refs != null) ? character.refs.items : null;
            if (items == null || CharacterItemsCurrentSelectedSlotField == null)
                return false;

            try
            {
                object raw = CharacterItemsCurrentSelectedSlotField.GetValue(items);
                if (TryReadOptionableByte(raw, out byte slotValue))
                {
                    selectedSlot = slotValue;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Reads the direct Optionable&lt;byte&gt; type first. Otherwise it falls back to the
        /// reflected fields: the has-value field may be a byte (nonzero means present) or a bool.
        /// If that field is missing, the check is skipped.
        /// </summary>
        private static bool TryReadOptionableByte(object optionableValue, out byte value)
        {
            value = 0;
            if (optionableValue == null)
                return false;

            if (optionableValue is Optionable<byte> typed)
            {
                if (!typed.IsSome)
                    return false;
                value = typed.Value;
                return true;
            }

            try
            {
                if (OptionableByteHasValueField != null)
                {
                    object hasValueObject = OptionableByteHasValueField.GetValue(optionableValue);
                    bool hasValue =
                        (hasValueObject is byte b && b > 0) ||
                        (hasValueObject is bool z && z);
                    if (!hasValue)
                        return false;
                }

                if (OptionableByteValueField != null)
                {
                    object valueObject = OptionableByteValueField.GetValue(optionableValue);
                    if (valueObject is byte b)
                    {
                        value = b;
                        return true;
                    }
                    // An int value is accepted only within 0..255, so 300 or −1 yields false
                    // rather than a wrapped byte.
                    if (valueObject is int i && i >= 0 && i <= 255)
                    {
                        value = (byte)i;
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
