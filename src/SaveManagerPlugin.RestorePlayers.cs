/*
 * Restores a saved expedition into the running game and pushes the result to the other players
 * over Photon. Player restore goes through ApplyInventory: it empties every slot, rebuilds the
 * main slots and backpack from saved item ids through ItemDatabase, and broadcasts a
 * SyncInventoryRPC payload, which ResendInventoryRpcAfterDelay sends again, rebuilt from the
 * inventory as it then stands, for characters that are not locally owned. World restore runs
 * through RestoreWorldInteractablesRoutine, which calls
 * RunWorldRestorePassSafely three times to reapply campfires, containers, world objects, temples,
 * gloom fog and lava, adding ground items only on the last pass. RestoreRunMetadata sets
 * day/night, orb fog, gloom fog height and the run timer once per load, guarded by
 * runMetadataRestoredThisLoad. Reflection handles such as FogCurrentStopField and
 * CampfireUpdateLitMethod are read, set or invoked only when they are non-null.
 */
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using Peak.Network.NetCode;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace GarreLor
{
    /// <summary>
    /// Custom Multi-Slot Save Manager for PEAK (True Final Ascent).
    /// </summary>
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Replaces a player's entire inventory with a snapshot in three stages: it clears
        /// everything, rebuilds the main slots and then the backpack, and finally broadcasts the
        /// result and reapplies the equipped selection. Snapshot entries beyond the live slot
        /// counts are dropped. A null player or snapshot returns before anything is touched, so the
        /// live inventory stays as it was.
        /// </summary>
        private void ApplyInventory(Player player, Character character, InventorySnapshot snapshot)
        {
            if (player == null || snapshot == null)
            {
                return;
            }

            PhotonView characterView = GetPhotonView(player);
            // The held item is unequipped only when this client controls the character. A
            // character with no PhotonView counts as local here, and so does one whose view
            // reports IsMine. This happens before any slot is emptied.
            if (character != null && (characterView == null || characterView.IsMine))
            {
                LogHeldItemState(character, "before inventory apply");
                TryUnequipForRestore(character);
            }

            // Every main slot and the temporary full slot are emptied before any item is set.
            // SetItemSlot never clears a slot, so without this step a slot that is empty in the
            // snapshot would keep its current item.
            if (player.itemSlots != null)
            {
                for (int i = 0; i < player.itemSlots.Length; i++)
                {
                    player.itemSlots[i].EmptyOut();
                }
            }

            if (player.tempFullSlot != null)
            {
                player.tempFullSlot.EmptyOut();
            }

            // The backpack slot is cleared and its type reset to None. It becomes a backpack again
            // further down only when the snapshot has hasBackpack set and the player has a
            // backpack slot.
            ClearBackpackSlot(player);
            if (player.backpackSlot != null)
            {
                player.backpackSlot.backpackType = BackpackSlot.BackpackType.None;
            }

            // The live slot count is read once and caps the refill loop. For example, a snapshot
            // with 5 main slots applied to a player with 4 live slots restores only indices 0 to
            // 3, and a player with null itemSlots gets no main slots at all.
            int localItemSlotLengthBefore = player.itemSlots != null ? player.itemSlots.Length : 0;
            PhotonView inventoryPhotonView = GetPhotonView(player);
            // The same ownership rule as above is computed again here. Later it decides whether
            // delayed resends of the inventory payload are scheduled.
            bool characterIsMineForInventory = inventoryPhotonView == null || inventoryPhotonView.IsMine;
            if (enableLogs)
            {
                Logger.LogInfo($"[InvDiag] '{character.characterName}': isMine={characterIsMineForInventory} hasPhotonView={inventoryPhotonView != null} itemSlotsLen={localItemSlotLengthBefore} snapshotMainSlots={snapshot.mainSlots.Count} snapshotHasBackpack={snapshot.hasBackpack} backpackSlotNull={player.backpackSlot == null}");
            }

            // This counter includes only slots whose saved item actually landed in the slot, so
            // the logged ratio shows how many lookups failed.
            int mainSlotsApplied = 0;
            for (int i = 0; i < snapshot.mainSlots.Count && i < localItemSlotLengthBefore; i++)
            {
                ItemSlotSnapshot slotSnapshot = snapshot.mainSlots[i];
                SetItemSlot(player.itemSlots[i], slotSnapshot);
                if (slotSnapshot != null && slotSnapshot.HasItem())
                {
                    // SetItemSlot quietly skips ids that ItemDatabase cannot resolve. A null
                    // prefab right after the call is therefore how a failed lookup shows up here,
                    // and that slot is logged instead of counted.
                    if (player.itemSlots[i].prefab == null)
                    {
                        if (enableLogs)
                        {
                            Logger.LogWarning($"[InvDiag] '{character.characterName}': main slot {i} expected itemId={slotSnapshot.itemId} but slot is empty after SetItemSlot (ItemDatabase lookup likely failed).");
                        }
                    }
                    else
                    {
                        mainSlotsApplied++;
                    }
                }
            }

            if (enableLogs)
            {
                Logger.LogInfo($"[InvDiag] '{character.characterName}': main slots applied {mainSlotsApplied}/{snapshot.mainSlots.Count}.");
            }

            if (snapshot.hasBackpack && player.backpackSlot != null)
            {
                ItemInstanceData backpackInstanceData;
                bool setInstanceDataResult;
                bool hasData;
                BackpackData backpackData;
                Item backpackItem = null;
                // The backpack item is looked up by its saved id. If the item is a Backpack, the
                // slot also takes its backpackType. The item is then placed with fresh instance
                // data that carries the saved data entries.
                if (snapshot.backpackItemSlot != null && snapshot.backpackItemSlot.HasItem() && ItemDatabase.TryGetItem(snapshot.backpackItemSlot.itemId, out backpackItem) && backpackItem != null)
                {
                    Backpack backpack = backpackItem as Backpack;
                    if (backpack != null)
                    {
                        player.backpackSlot.backpackType = backpack.backpackType;
                    }

                    player.backpackSlot.SetItem(backpackItem, CreateItemInstanceData(snapshot.backpackItemSlot));
                }
                else
                {
                    // When the saved backpack has no resolvable id, the slot is only marked as a
                    // Hiking backpack and no item is set. The contents restore below still runs
                    // against whatever instance data the slot ends up with.
                    player.backpackSlot.backpackType = BackpackSlot.BackpackType.Hiking;
                    if (enableLogs)
                    {
                        Logger.LogWarning($"[InvDiag] '{character.characterName}': backpack snapshot has no itemID (a save from before this was tracked) - can't resolve which backpack item to restore.");
                    }
                }

                // Existing instance data on the slot, for example data from SetItem above, is
                // reused. Otherwise a new registered entry is assigned to the slot. If that
                // assignment fails, the slot's own data is read again so that the contents go into
                // whatever the slot really holds, which may be null.
                backpackInstanceData = GetBackpackSlotInstanceData(player);
                setInstanceDataResult = backpackInstanceData != null;
                if (backpackInstanceData == null)
                {
                    backpackInstanceData = CreateItemInstanceData();
                    setInstanceDataResult = SetBackpackSlotInstanceData(player, backpackInstanceData);
                    if (!setInstanceDataResult)
                    {
                        backpackInstanceData = GetBackpackSlotInstanceData(player);
                    }
                }

                if (enableLogs)
                {
                    Logger.LogInfo($"[InvDiag] '{character.characterName}': SetBackpackSlotInstanceData succeeded={setInstanceDataResult} instanceDataNull={backpackInstanceData == null}");
                }

                // Adding items by index needs a BackpackData entry with initialised slots. This
                // call creates or initialises one when the instance data allows it.
                hasData = TryEnsureBackpackData(backpackInstanceData, out backpackData);
                if (enableLogs)
                {
                    Logger.LogInfo($"[InvDiag] '{character.characterName}': TryEnsureBackpackData succeeded={hasData} backpackSlotsLen={(hasData && backpackData.itemSlots != null ? backpackData.itemSlots.Length : -1)} snapshotBackpackSlots={snapshot.backpackSlots.Count}");
                }

                if (hasData)
                {
                    int localBackpackLength = backpackData.itemSlots != null ? backpackData.itemSlots.Length : 0;
                    int backpackApplied = 0;
                    // Empty saved slots and unresolvable ids are skipped, but each restored item
                    // keeps its original index. For example, saved backpack slot 2 goes into
                    // backpack slot 2 even when slots 0 and 1 were empty. The loop bound keeps i
                    // inside the live backpack length, and that index is what gets cast to byte.
                    for (int i = 0; i < snapshot.backpackSlots.Count && i < localBackpackLength; i++)
                    {
                        ItemSlotSnapshot slotSnapshot = snapshot.backpackSlots[i];
                        if (!slotSnapshot.HasItem())
                        {
                            continue;
                        }

                        Item item = null;
                        if (!ItemDatabase.TryGetItem(slotSnapshot.itemId, out item) || item == null)
                        {
                            if (enableLogs)
                            {
                                Logger.LogWarning($"[InvDiag] '{character.characterName}': backpack slot {i} expected itemId={slotSnapshot.itemId} but ItemDatabase lookup failed.");
                            }
                            continue;
                        }

                        backpackData.AddItem(item, CreateItemInstanceData(slotSnapshot), (byte)i);
                        backpackApplied++;
                    }

                    if (enableLogs)
                    {
                        Logger.LogInfo($"[InvDiag] '{character.characterName}': backpack slots applied {backpackApplied}/{snapshot.backpackSlots.Count}.");
                    }
                }
            }
            else if (enableLogs)
            {
                Logger.LogInfo($"[InvDiag] '{character.characterName}': skipped backpack restore (hasBackpack={snapshot.hasBackpack}, backpackSlotNull={player.backpackSlot == null}).");
            }

            // The final state of the main slots, backpack slot and temporary slot is serialised
            // into one InventorySyncData payload. RpcTarget.All sends it to every client, this one
            // included.
            if (player.itemSlots != null)
            {
                byte[] payload = IBinarySerializable.ToManagedArray(
                    new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot));
                PhotonView photonView = GetPhotonView(player);
                if (photonView != null)
                {
                    photonView.RPC("SyncInventoryRPC", RpcTarget.All, payload, true);
                    if (enableLogs)
                    {
                        Logger.LogInfo($"[InvDiag] '{character.characterName}': SyncInventoryRPC sent (payload {payload.Length} bytes).");
                    }
                    // When another client controls the character, the inventory is sent again on
                    // the delay schedule of ResendInventoryRpcAfterDelay. Each resend is rebuilt
                    // from the player's slots at that moment, so items the player took, dropped or
                    // used since the restore are not undone.
                    if (!characterIsMineForInventory)
                    {
                        StartCoroutine(ResendInventoryRpcAfterDelay(photonView, player, character.characterName));
                    }
                }
                else if (enableLogs)
                {
                    Logger.LogWarning($"[InvDiag] '{character.characterName}': SyncInventoryRPC NOT sent - GetPhotonView returned null.");
                }
            }

            // The equipped selection is applied only after all slots hold their restored items.
            ApplyEquippedSelection(player, character, snapshot);
        }

        /// <summary>
        /// Resends the player's inventory four times, each time as it stands then. Each wait is
        /// measured from the previous send, so the sends come about 2.5, 7.5, 17.5 and 37.5
        /// seconds after the start.
        /// WaitForSecondsRealtime ignores Time.timeScale, so pausing or slowing the game does not
        /// stretch the schedule.
        /// </summary>
        private IEnumerator ResendInventoryRpcAfterDelay(PhotonView photonView, Player player, string characterName)
        {
            float[] delaysSeconds = { 2.5f, 5.0f, 10.0f, 20.0f };
            for (int i = 0; i < delaysSeconds.Length; i++)
            {
                yield return new WaitForSecondsRealtime(delaysSeconds[i]);
                // Unity's overloaded null check is also true for a destroyed PhotonView, so a
                // character removed between sends ends the coroutine instead of throwing.
                if (photonView == null)
                {
                    yield break;
                }
                // A failed send is logged and the later scheduled sends still go ahead.
                try
                {
                    byte[] payload = IBinarySerializable.ToManagedArray(
                        new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot));
                    photonView.RPC("SyncInventoryRPC", RpcTarget.All, payload, true);
                    if (enableLogs)
                    {
                        Logger.LogInfo($"[InvDiag] '{characterName}': SyncInventoryRPC resent after delay #{i + 1} ({delaysSeconds[i]}s, payload {payload.Length} bytes).");
                    }
                }
                catch (Exception ex)
                {
                    if (enableLogs)
                    {
                        Logger.LogWarning($"[InvDiag] '{characterName}': delayed SyncInventoryRPC resend #{i + 1} failed: {ex.Message}");
                    }
                }
            }
        }
        /// <summary>
        /// Writes one saved item into a slot, or does nothing when the slot or snapshot is null,
        /// the snapshot has no item, or ItemDatabase does not know the id. Because it never empties
        /// a slot, callers that want an exact copy must clear the slot first, as ApplyInventory
        /// does.
        /// </summary>
        private static void SetItemSlot(ItemSlot slot, ItemSlotSnapshot snapshot)
        {
            if (slot == null || snapshot == null || !snapshot.HasItem())
            {
                return;
            }

            Item item = null;
            if (ItemDatabase.TryGetItem(snapshot.itemId, out item) && item != null)
            {
                slot.SetItem(item, CreateItemInstanceData(snapshot));
            }
        }

        /// <summary>
        /// Each call creates instance data with a new random Guid and registers it with
        /// ItemInstanceDataHandler before returning it. This gives every restored item, and every
        /// backpack container, its own entry rather than a shared one.
        /// </summary>
        private static ItemInstanceData CreateItemInstanceData()
        {
            ItemInstanceData data = new ItemInstanceData(Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(data);
            return data;
        }

        /// <summary>
        /// Builds fresh registered instance data and copies the snapshot's saved data entries into
        /// it. A null snapshot yields plain new data.
        /// </summary>
        private static ItemInstanceData CreateItemInstanceData(ItemSlotSnapshot snapshot)
        {
            ItemInstanceData data = CreateItemInstanceData();
            ApplyItemUsageData(data, snapshot);
            return data;
        }

        private static void ApplyItemUsageData(ItemInstanceData data, ItemSlotSnapshot snapshot)
        {
            if (data == null || snapshot == null)
            {
                return;
            }

            ApplyGenericItemData(data, snapshot.dataEntries);
        }

        /// <summary>
        /// Makes sure the instance data carries an initialised BackpackData entry. An existing
        /// entry is kept, and it is initialised only when it has no slot array or an empty one, so
        /// a backpack that already has slots keeps their contents. With no entry, a new one is
        /// registered and initialised. The method returns false, with backpackData null, only when
        /// the instance data is null or registration returns null.
        /// </summary>
        private static bool TryEnsureBackpackData(ItemInstanceData instanceData, out BackpackData backpackData)
        {
            backpackData = null;
            if (instanceData == null)
            {
                return false;
            }

            if (instanceData.TryGetDataEntry(DataEntryKey.BackpackData, out backpackData) && backpackData != null)
            {
                if (backpackData.itemSlots == null || backpackData.itemSlots.Length == 0)
                {
                    backpackData.Init();
                }

                return true;
            }

            backpackData = instanceData.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackData);
            if (backpackData == null)
            {
                return false;
            }

            backpackData.Init();
            return true;
        }

        /// <summary>
        /// Copies the gloom fog's height and its current-stop, waiting and since-stop values into
        /// the envelope. The last three are read through reflection handles and unboxed as int,
        /// bool and float. If the Fog, the envelope or any handle is missing, envelope.gloomFog
        /// stays as it was. A failed read or cast is caught and only logged.
        /// </summary>
        private void CaptureGloomFogState(SaveEnvelope envelope)
        {
            try
            {
                Fog fog = UnityEngine.Object.FindFirstObjectByType<Fog>();
                if (fog == null || envelope == null || FogCurrentStopField == null || FogWaitingField == null || FogSinceStopField == null)
                {
                    return;
                }

                envelope.gloomFog = new GloomFogSnapshot
                {
                    fogHeight = fog.fogHeight,
                    currentStop = (int)FogCurrentStopField.GetValue(fog),
                    waiting = (bool)FogWaitingField.GetValue(fog),
                    sinceStop = (float)FogSinceStopField.GetValue(fog)
                };
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[GloomFog] Could not capture fog state: " + ex.Message);
            }
        }

        /// <summary>
        /// The world restore passes hand in the same snapshot object each time. This reference
        /// check lets only the first successful pass apply it, and later passes return immediately.
        /// </summary>
        private void RestoreGloomFogState(GloomFogSnapshot snapshot)
        {
            if (snapshot == null || ReferenceEquals(snapshot, _lastRestoredFogState))
            {
                return;
            }

            // Inside a room only the master client writes fog state, and other clients wait for
            // its RPC. Outside a room the state is applied locally.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            try
            {
                Fog fog = UnityEngine.Object.FindFirstObjectByType<Fog>();
                if (fog == null || FogCurrentStopField == null || FogWaitingField == null || FogSinceStopField == null)
                {
                    return;
                }

                // Height and the three reflected values are written locally, but only the height
                // goes to other clients through RPCA_SyncFog. The stop, waiting and since-stop
                // values therefore exist only on the client that ran this.
                fog.fogHeight = snapshot.fogHeight;
                FogCurrentStopField.SetValue(fog, snapshot.currentStop);
                FogWaitingField.SetValue(fog, snapshot.waiting);
                FogSinceStopField.SetValue(fog, snapshot.sinceStop);
                PhotonView fogView = fog.GetComponent<PhotonView>();
                if (fogView != null && PhotonNetwork.InRoom)
                {
                    fogView.RPC("RPCA_SyncFog", RpcTarget.Others, snapshot.fogHeight);
                }

                // The snapshot is remembered only after every write has succeeded. A pass that
                // throws earlier leaves the snapshot to be tried again on the next pass.
                _lastRestoredFogState = snapshot;
                LogInfoIfEnabled($"[GloomFog] Restored fog state: height {snapshot.fogHeight:F2}, stop {snapshot.currentStop}, waiting={snapshot.waiting}, sinceStop {snapshot.sinceStop:F1}s.");
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[GloomFog] Could not restore fog state: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs the live fog height next to the restored target at three checkpoints after the
        /// start: 2 seconds, 6 seconds and 15 seconds. Each wait covers only the
        /// gap since the previous checkpoint; for example, it waits 2 seconds and then 4 more to
        /// reach 6. This is diagnostic only and changes nothing.
        /// </summary>
        private IEnumerator LogGloomFogReadback(float target)
        {
            float[] checkpoints = { 2f, 6f, 15f };
            float elapsed = 0f;
            foreach (float checkpoint in checkpoints)
            {
                yield return new WaitForSecondsRealtime(checkpoint - elapsed);
                elapsed = checkpoint;
                Fog fog = UnityEngine.Object.FindFirstObjectByType<Fog>();
                LogInfoIfEnabled(fog == null
                    ? $"[GloomFog] {checkpoint:F0}s after restore: no Fog in scene."
                    : $"[GloomFog] {checkpoint:F0}s after restore: fogHeight={fog.fogHeight:F2} (restored target {target:F2}, delta {fog.fogHeight - target:F2}).");
            }
        }

        /// <summary>
        /// Applies the saved run-wide state: day count and time of day, orb fog, gloom fog height
        /// and the run timer. Each section has its own try block, so a failure in one does not stop
        /// the next, and a null saved value leaves the matching live value unchanged.
        /// </summary>
        private void RestoreRunMetadata(SaveMetadata metadata)
        {
            if (metadata == null)
            {
                return;
            }

            if (runMetadataRestoredThisLoad)
            {
                if (enableLogs)
                {
                    Logger.LogInfo("[LoadDiag] RestoreRunMetadata already ran for this load attempt - skipping the repeat call (this is expected once per load now that the cross-level bridge falls through into the shared player-restore path).");
                }
                return;
            }

            // The flag is set before any work is done. A load attempt that throws partway through
            // still counts as restored, and later calls return at the check above.
            runMetadataRestoredThisLoad = true;
            try
            {
                // The day count is clamped at 0. The displayed time string comes from the saved
                // text if there is any, otherwise from timeOfDay through FloatToTimeString,
                // otherwise it is empty. UpdateCycle runs after all three values are set.
                DayNightManager dayNight = DayNightManager.instance ?? UnityEngine.Object.FindFirstObjectByType<DayNightManager>();
                if (dayNight != null)
                {
                    if (metadata.runDay.HasValue)
                    {
                        dayNight.dayCount = Mathf.Max(0, metadata.runDay.Value);
                    }

                    if (metadata.timeOfDay.HasValue)
                    {
                        dayNight.setTimeOfDay(metadata.timeOfDay.Value);
                    }

                    string inGameTime = !string.IsNullOrWhiteSpace(metadata.inGameTime)
                        ? metadata.inGameTime
                        : metadata.timeOfDay.HasValue
                            ? dayNight.FloatToTimeString(metadata.timeOfDay.Value)
                            : string.Empty;
                    SetDayNightTimeString(dayNight, inGameTime);
                    dayNight.UpdateCycle();
                }
            }
            catch (Exception ex)
            {
                if (enableLogs)
                {
                    Logger.LogWarning("Failed to restore day/night metadata: " + ex.Message);
                }
            }

            try
            {
                // Orb fog is restored only when a fog id was saved. SetFogOrigin runs first, and
                // the optional size, arrival, moving and wait-time values are applied after it.
                // The host then sends RPC_InitFog with the values now live, so fields missing from
                // the save go out with whatever SetFogOrigin left.
                OrbFogHandler fog = Singleton<OrbFogHandler>.Instance ?? UnityEngine.Object.FindFirstObjectByType<OrbFogHandler>();
                if (fog != null && metadata.fogCurrentID.HasValue)
                {
                    fog.SetFogOrigin(metadata.fogCurrentID.Value);
                    if (metadata.fogCurrentSize.HasValue)
                    {
                        fog.currentSize = metadata.fogCurrentSize.Value;
                    }

                    if (metadata.fogHasArrived.HasValue)
                    {
                        fog.hasArrived = metadata.fogHasArrived.Value;
                    }

                    if (metadata.fogIsMoving.HasValue)
                    {
                        fog.isMoving = metadata.fogIsMoving.Value;
                    }

                    if (metadata.fogCurrentWaitTime.HasValue)
                    {
                        fog.currentWaitTime = metadata.fogCurrentWaitTime.Value;
                    }

                    if (Session.IsHost)
                    {
                        PhotonView view = fog.GetComponent<PhotonView>();
                        if (view != null)
                        {
                            view.RPC("RPC_InitFog", RpcTarget.All, fog.currentID, fog.currentSize, fog.hasArrived, fog.isMoving);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (enableLogs)
                {
                    Logger.LogWarning("Failed to restore fog metadata: " + ex.Message);
                }
            }

            try
            {
                if (metadata.gloomFogHeight.HasValue)
                {
                    Fog foundFog = UnityEngine.Object.FindFirstObjectByType<Fog>();
                    if (foundFog == null && enableLogs)
                    {
                        Logger.LogInfo($"[GloomFog] Save has fogHeight {metadata.gloomFogHeight.Value:F2} but no Fog exists in the scene at restore time - NOT restored.");
                    }

                    if (foundFog != null)
                    {
                        if (enableLogs)
                        {
                            Logger.LogInfo($"[GloomFog] Restoring saved fogHeight {metadata.gloomFogHeight.Value:F2} (live value was {foundFog.fogHeight:F2}, isHost={Session.IsHost}).");
                        }

                        // The readback coroutine starts just before the height is written. Its
                        // logged deltas therefore show whether the restored height held over the
                        // following seconds.
                        StartCoroutine(LogGloomFogReadback(metadata.gloomFogHeight.Value));

                        foundFog.fogHeight = metadata.gloomFogHeight.Value;
                        // Only the host sends the new height to everyone. RestoreGloomFogState
                        // also writes gloom fog height from the separate envelope.gloomFog
                        // snapshot during the world passes.
                        if (Session.IsHost)
                        {
                            PhotonView fogView = foundFog.GetComponent<PhotonView>();
                            if (fogView != null)
                            {
                                fogView.RPC("RPCA_SyncFog", RpcTarget.All, foundFog.fogHeight);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (enableLogs)
                {
                    Logger.LogWarning("Failed to restore Gloom fog height: " + ex.Message);
                }
            }

            // The run timer is the last section, so returning early here skips nothing else.
            if (!metadata.runTimeSeconds.HasValue)
            {
                return;
            }

            try
            {
                RunManager runManager = RunManager.Instance ?? UnityEngine.Object.FindFirstObjectByType<RunManager>();
                if (runManager == null)
                {
                    return;
                }

                // A negative saved time becomes 0, and a save without the timer-active flag
                // resumes with the timer running. The active flag is written through reflection
                // only when that handle exists, and SyncTimeMaster runs after both values are set.
                float restoredTime = Mathf.Max(0f, metadata.runTimeSeconds.Value);
                bool restoredTimerActive = metadata.runTimerActive ?? true;
                runManager.timeSinceRunStarted = restoredTime;
                RunManagerTimerActiveField?.SetValue(runManager, restoredTimerActive);
                runManager.SyncTimeMaster();
            }
            catch (Exception ex)
            {
                if (enableLogs)
                {
                    Logger.LogWarning("Failed to restore run timer metadata: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends the saved campfire state to the other clients, but only inside a room and only
        /// when it differs from the campfire's live state. Callers must invoke this before
        /// assigning the state locally; otherwise the states always match and nothing is sent.
        /// AllBuffered RPCs are also delivered to players who join later. A saved Cold state sends
        /// no RPC.
        /// </summary>
        private static void TrySyncCampfireStateOverNetwork(Campfire campfire, Campfire.FireState savedState, float burningFor)
        {
            try
            {
                if (!PhotonNetwork.InRoom || campfire == null || campfire.state == savedState)
                {
                    return;
                }

                PhotonView netView = campfire.GetComponent<PhotonView>();
                if (netView == null)
                {
                    return;
                }

                if (savedState == Campfire.FireState.Lit)
                {
                    netView.RPC("Light_Rpc", RpcTarget.AllBuffered, false, burningFor);
                    LogInfoIfEnabled($"[CampfireDiag] '{campfire.name}': sent Light_Rpc (burningFor {burningFor:F1}).");
                }
                else if (savedState == Campfire.FireState.Extinguished)
                {
                    netView.RPC("Extinguish_Rpc", RpcTarget.AllBuffered);
                    LogInfoIfEnabled($"[CampfireDiag] '{campfire.name}': sent Extinguish_Rpc.");
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[CampfireDiag] Network sync failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies each saved campfire to its map segment's campfire. A snapshot whose segment
        /// index falls outside the live segment array, or whose segment has no campfire, is
        /// skipped. The saved state is clamped into 0 to 2, so a stored 5 becomes 2, and a negative
        /// burn time becomes 0.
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
                if (snapshot.segmentIndex < 0 || snapshot.segmentIndex >= mapHandler.segments.Length)
                {
                    continue;
                }

                MapHandler.MapSegment segment = mapHandler.segments[snapshot.segmentIndex];
                if (segment == null || segment.segmentCampfire == null)
                {
                    continue;
                }

                Campfire campfire = segment.segmentCampfire.GetComponentInChildren<Campfire>(includeInactive: true);
                if (campfire == null)
                {
                    continue;
                }

                // The network sync must come before the local assignment below, because it sends
                // only when the saved state differs from the live one.
                TrySyncCampfireStateOverNetwork(campfire, (Campfire.FireState)Mathf.Clamp(snapshot.state, 0, 2), Mathf.Max(0f, snapshot.beenBurningFor));

                campfire.state = (Campfire.FireState)Mathf.Clamp(snapshot.state, 0, 2);
                campfire.beenBurningFor = Mathf.Max(0f, snapshot.beenBurningFor);
                campfire.advanceToSegment = ClampSegment(snapshot.advanceToSegment);

                // The particle effects are switched by hand to match the state. The Extinguished
                // case additionally invokes the log-hiding method, and the lit-update method is
                // invoked for every state afterwards. Each effect and method is skipped when it is
                // null.
                switch (campfire.state)
                {
                    case Campfire.FireState.Cold:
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

                    case Campfire.FireState.Extinguished:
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

                        CampfireHideLogsMethod?.Invoke(campfire, null);

                        break;
                }

                CampfireUpdateLitMethod?.Invoke(campfire, null);
            }
        }

        /// <summary>
        /// Diagnostic only, with no side effects: for each saved campfire it logs the saved
        /// position, the live position and the distance between them. For example, saved (10, 0, 5)
        /// and live (10, 0, 7) log delta (0, 0, 2) and magnitude 2.00m. Snapshots without a
        /// position, with an out-of-range segment, or without a live campfire are logged and
        /// skipped.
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

                    Campfire campfire = segment.segmentCampfire.GetComponentInChildren<Campfire>(includeInactive: true);
                    if (campfire == null)
                    {
                        LogInfoIfEnabled($"[SegmentDiag] Segment {snapshot.segmentIndex} ('{snapshot.campfireName}'): live segment has no Campfire component to compare against.");
                        continue;
                    }

                    Vector3 saved = snapshot.position.ToUnity();
                    Vector3 live = campfire.transform.position;
                    Vector3 delta = live - saved;
                    LogInfoIfEnabled($"[SegmentDiag] Segment {snapshot.segmentIndex} ('{snapshot.campfireName}'): saved={saved:F2} live={live:F2} delta={delta:F2} magnitude={delta.magnitude:F2}m");
                }
                catch (Exception ex)
                {
                    LogWarningIfEnabled($"[SegmentDiag] Segment {snapshot.segmentIndex}: error comparing positions: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Runs the world restore three times, 0.2 seconds and then 1.1 seconds of real time apart.
        /// Ground items are restored only in the final pass, which then runs the world-object
        /// restore again after them. A null envelope does nothing.
        /// </summary>
        private IEnumerator RestoreWorldInteractablesRoutine(SaveEnvelope envelope)
        {
            if (envelope != null)
            {
                RunWorldRestorePassSafely(envelope, "pass 1", includeGroundItems: false);
                yield return new WaitForSecondsRealtime(0.2f);
                RunWorldRestorePassSafely(envelope, "pass 2", includeGroundItems: false);
                yield return new WaitForSecondsRealtime(1.1f);
                RunWorldRestorePassSafely(envelope, "final pass", includeGroundItems: true);
            }
        }

        /// <summary>
        /// Decides whether ground item positions need geometry correction for this load. Correction
        /// is needed when the save records no build version or one that is not an ordinal match for
        /// Application.version; for example, "1.2" against "1.3" turns it on. A correction setting
        /// that is present and turned off forces the flag to false in every case. Every world pass
        /// calls this again, so the result is logged once per pass.
        /// </summary>
        private void UpdateGeometryCorrectionFlag(SaveEnvelope envelope, bool logResult)
        {
            string sourceBuild = envelope != null ? envelope.metadata?.gameBuildVersion : null;
            bool needed = string.IsNullOrEmpty(sourceBuild) || !string.Equals(sourceBuild, Application.version, StringComparison.Ordinal);
            if (correctionEnabled != null && !correctionEnabled.Value)
            {
                _groundItemGeometryCorrectionNeeded = false;
                if (logResult && LogsEnabled)
                {
                    LogInfoIfEnabled("[GroundItemPlacement] Correction disabled via toggle button/config - skipping regardless of save/game version.");
                }
            }
            else
            {
                _groundItemGeometryCorrectionNeeded = needed;
                if (logResult)
                {
                    LogInfoIfEnabled(_groundItemGeometryCorrectionNeeded
                        ? $"[GroundItemPlacement] Save game version ('{sourceBuild ?? "unknown (pre-dates version tracking)"}') differs from current ('{Application.version}') - ground item position correction ENABLED for this load."
                        : $"[GroundItemPlacement] Save matches current game version ('{Application.version}') - ground item position correction skipped (not needed).");
                }
            }
        }

        /// <summary>
        /// Runs one world restore pass in a fixed order. An exception skips the rest of that pass
        /// only, and the outer routine still runs its later passes. Temples are restored only for
        /// saves with formatVersion 7 or higher.
        /// </summary>
        private void RunWorldRestorePassSafely(SaveEnvelope envelope, string passLabel, bool includeGroundItems)
        {
            try
            {
                UpdateGeometryCorrectionFlag(envelope, logResult: true);
                // The position diagnostic reads the live campfires before RestoreCampfires changes
                // anything.
                LogSegmentCampfirePositionDiagnostic(envelope.campfires);
                RestoreCampfires(envelope.campfires);
                RestoreContainerStates(envelope.containerStates, envelope.luggageStates);
                RestoreWorldObjects(envelope.worldObjects, envelope.formatVersion, envelope.players);
                if (envelope.formatVersion >= 7)
                {
                    RestoreTemples(envelope.temples);
                }

                RestoreGloomFogState(envelope.gloomFog);
                RestoreLavaRising(envelope.lavaRising);

                if (includeGroundItems)
                {
                    RestoreGroundItems(envelope.groundItems);
                    RestoreWorldObjects(envelope.worldObjects, envelope.formatVersion, envelope.players);
                }
            }
            catch (Exception ex)
            {
                if (enableLogs)
                {
                    Logger.LogWarning($"RestoreWorldInteractablesRoutine ({passLabel}) hit an error and was skipped: {ex}");
                }
            }
        }
    }
}
