/*
 * Restores a saved character's state into the live game: checkpoint flags, velocity, inventory,
 * the equipped item, gloom fog and run metadata. Inventory restore unequips the held item, empties
 * every slot, rebuilds the main and backpack slots from the snapshot through ItemDatabase,
 * broadcasts SyncInventoryRPC, and then re-equips a slot and starts a watchdog coroutine that
 * clears stale held-item references. Most game internals are reached through reflected fields,
 * methods and a constructor; when one of those is null, the step that needs it returns without
 * effect. Run metadata is applied once per load, guarded by runMetadataRestoredThisLoad. Gloom fog
 * state is written only by the master client, or when not in a room.
 */
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Core.CLI;
using Zorro.Core.Serizalization;
using Debug = UnityEngine.Debug;
using Peak.Network.NetCode;

namespace GarreLor;

public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
{
    /// <summary>
    /// Replaces the character's checkpoint flag list with the scene's CheckpointFlag objects whose
    /// transform paths match the saved paths, in saved order. Saved paths with no match in the
    /// scene are dropped. For example, saved ["Map/Flag2", "Map/Gone"] with only Flag2 present
    /// leaves a list of one flag.
    /// </summary>
    private static void ApplyCharacterCheckpointFlags(Character character, List<String> checkpointFlagPaths)
    {
        if (character == null || character.data == null || CharacterDataCheckpointFlagsField == null)
        {
            return;
        }

        // Any exception is swallowed, so the list can be left cleared or partly filled.
        try
        {
            // The field is read as a non-generic IList so it can be cleared and filled without
            // naming its element type.
            var checkpointFlags = CharacterDataCheckpointFlagsField.GetValue(character.data) as IList;
            if (checkpointFlags == null)
            {
                return;
            }

            // Clearing happens before the empty-path check, so a null or empty path list leaves
            // the character with no flags rather than keeping the old ones.
            checkpointFlags.Clear();
            if (checkpointFlagPaths == null || checkpointFlagPaths.Count == 0)
            {
                return;
            }

            var sceneCheckpointFlags = UnityEngine.Object.FindObjectsByType<CheckpointFlag>(FindObjectsSortMode.None);
            // Paths are compared ignoring case. When two scene flags share a path, only the first
            // one found is indexed; the others can never be restored.
            var pathToCheckpointFlag = new Dictionary<string, CheckpointFlag>(StringComparer.OrdinalIgnoreCase);
            foreach (var checkpointFlag in sceneCheckpointFlags)
            {
                if (checkpointFlag == null)
                {
                    continue;
                }

                var path = BuildTransformPath(checkpointFlag.transform);
                if (string.IsNullOrWhiteSpace(path) || pathToCheckpointFlag.ContainsKey(path))
                {
                    continue;
                }

                pathToCheckpointFlag[path] = checkpointFlag;
            }

            for (var i = 0; i < checkpointFlagPaths.Count; i++)
            {
                var path = checkpointFlagPaths[i];
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                if (pathToCheckpointFlag.TryGetValue(path, out var checkpointFlag) && checkpointFlag != null)
                {
                    checkpointFlags.Add(checkpointFlag);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Null snapshots become zero vectors, so a save without velocity data restores the character
    /// at rest. Both the average and last-frame average are set to the same value, so the two agree
    /// right after the restore.
    /// </summary>
    private static void ApplyCharacterVelocity(Character character, Vector3Snapshot velocitySnapshot, Vector3Snapshot angularVelocitySnapshot)
    {
        if (character == null || character.data == null)
        {
            return;
        }

        var avgVelocity = velocitySnapshot?.ToUnity() ?? Vector3.zero;
        var angularVelocity = angularVelocitySnapshot?.ToUnity() ?? Vector3.zero;

        character.data.avarageVelocity = avgVelocity;
        character.data.avarageLastFrameVelocity = avgVelocity;

        // Only the hip rigidbody receives linear and angular velocity here. If it is missing, the
        // data fields are still set.
        var rigidbody = character.refs != null && character.refs.hip != null ? character.refs.hip.Rig : null;
        if (rigidbody == null)
        {
            return;
        }

        try
        {
            rigidbody.linearVelocity = avgVelocity;
            rigidbody.angularVelocity = angularVelocity;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Picks the slot to equip in priority order: the saved selectedSlotId, then
    /// equippedMainSlotIndex, then the first main slot whose prefab itemID equals heldItemId, where
    /// ushort.MaxValue means nothing was held. For example, selectedSlotId 7 with three slots is
    /// out of range, so a valid equippedMainSlotIndex of 1 is used instead. If nothing matches,
    /// nothing is equipped and no watchdog starts.
    /// </summary>
    private static void ApplyEquippedSelection(Player player, Character character, InventorySnapshot snapshot)
    {
        if (player == null || character == null || snapshot == null)
        {
            return;
        }

        var characterItems = character.refs != null ? character.refs.items : null;
        if (characterItems == null)
        {
            return;
        }
        
        int? slotToEquip = null;

        if (snapshot.selectedSlotId.HasValue && IsValidMainSlot(player, snapshot.selectedSlotId.Value))
        {
            slotToEquip = snapshot.selectedSlotId.Value;
        }
        else if (snapshot.equippedMainSlotIndex.HasValue && IsValidMainSlot(player, snapshot.equippedMainSlotIndex.Value))
        {
            slotToEquip = snapshot.equippedMainSlotIndex.Value;
        }
        else if (snapshot.heldItemId != ushort.MaxValue && player.itemSlots != null)
        {
            for (var i = 0; i < player.itemSlots.Length; i++)
            {
                var slot = player.itemSlots[i];
                if (slot != null && slot.prefab != null && slot.prefab.itemID == snapshot.heldItemId)
                {
                    slotToEquip = i;
                    break;
                }
            }
        }

        if (slotToEquip.HasValue)
        {
            // The index was already checked against itemSlots bounds, or came from the itemSlots
            // loop. The equip result is not checked.
            TryEquipSlot(characterItems, (byte)slotToEquip.Value);

            // A static method has no MonoBehaviour to run a coroutine on, so the watchdog runs on
            // Instance. If Instance is null, no watchdog runs.
            var host = Instance;
            if (host != null)
            {
                host.StartCoroutine(HeldItemWatchdog(character));
            }
        }
    }

    /// <summary>
    /// Unequips whatever the character is currently holding before the inventory is restored.
    /// </summary>
    /// <param name="character">The character to remove the item from.</param>
    /// <returns>If the operation was successful.</returns> 
    private static bool TryUnequipForRestore(Character character)
    {
        // Unequips by invoking the equip method with an empty optionable (value 0, flag 0).
        // RepairHeldItemReference then clears a currentItem left pointing at a destroyed object or
        // a prefab.
        try
        {
            var items = (character != null && character.refs != null) ? character.refs.items : null;

            if (items == null || CharacterItemsEquipSlotMethod == null)
            {
                return false;
            }

            var unequipSlot = CreateOptionableByte(0, false);
            if (unequipSlot == null)
            {
                return false;
            }

            CharacterItemsEquipSlotMethod.Invoke(items, new object[] { unequipSlot });

            RepairHeldItemReference(character, "after unequip");

            return true;
        }
        catch (Exception ex)
        {
            SaveManagerPlugin.LogWarningIfEnabled("[HeldItemDiag] Unequip before restore failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Logs the state of the item a character is holding.
    /// </summary>
    /// <param name="character">The character object to be checked.</param>
    /// <param name="label">A label, identifying more what is being checked.</param>
    private static void LogHeldItemState(Character character, string label)
    {
        try
        {
            if (character == null || character.data == null)
            {
                return;
            }

            var held = character.data.currentItem;
            // ReferenceEquals catches a true C# null. Unity's overloaded == also reports destroyed
            // objects as null, so the next check separates destroyed items from missing ones.
            if (ReferenceEquals(held, null))
            {
                LogInfoIfEnabled("[HeldItemDiag] '" + character.characterName + "' " + label + ": currentItem=null.");
                return;
            }

            if (held == null)
            {
                LogInfoIfEnabled("[HeldItemDiag] '" + character.characterName + "' " + label + ": currentItem is a DESTROYED object.");
                return;
            }

            var view = held.GetComponent<PhotonView>();
            // viewId is -1 when the item has no PhotonView. sceneValid is false for objects
            // outside a loaded scene, and itemState is logged as its integer value.
            LogInfoIfEnabled(string.Format("[HeldItemDiag] '{0}' {1}: currentItem='{2}' sceneValid={3} viewId={4} state={5}.",
                character.characterName, label, held.name, held.gameObject.scene.IsValid(), view != null ? view.ViewID : -1, (int)held.itemState));
        }
        catch (Exception ex)
        {
            SaveManagerPlugin.LogWarningIfEnabled("[HeldItemDiag] Could not read held item: " + ex.Message);
        }
    }

    /// <summary>
    /// Checks if the reference to the held item is valid (not destroyed and not a prefab) and clears it if it is not.
    /// </summary>
    /// <param name="character">The character to check.</param>
    /// <param name="label">A label, identifying more what is being checked.</param>
    /// <returns>If the reference was cleared.</returns>
    private static bool RepairHeldItemReference(Character character, string label)
    {
        // Uses the same two-stage null test as LogHeldItemState. A destroyed reference or a prefab
        // asset is cleared and reported as true. A live scene item is left untouched and reported
        // as false, and so is a real null.
        try
        {
            if (character == null || character.data == null)
            {
                return false;
            }

            var item = character.data.currentItem;
            if (ReferenceEquals(item, null))
            {
                return false;
            }

            if (item == null)
            {
                character.data.currentItem = null;
                SaveManagerPlugin.LogInfoIfEnabled("[HeldItemDiag] '" + character.characterName + "' " + label + ": cleared a destroyed currentItem reference.");
                return true;
            }

            // Scene.IsValid is false for an object that does not belong to a loaded scene, such as
            // a prefab asset referenced directly.
            if (!item.gameObject.scene.IsValid())
            {
                SaveManagerPlugin.LogInfoIfEnabled("[HeldItemDiag] '" + character.characterName + "' " + label + ": currentItem '" + item.name + "' is a prefab asset, not a live item - clearing it.");
                character.data.currentItem = null;
                return true;
            }
        }
        catch (Exception ex)
        {
            SaveManagerPlugin.LogWarningIfEnabled("[HeldItemDiag] Repair failed: " + ex.Message);
        }

        return false;
    }

    /// <summary>
    /// Checks the validity of the held item reference at set times after restoring a save.
    /// </summary>
    /// <param name="character">The character being checked</param>
    /// <returns>A coroutine</returns>
    private static IEnumerator HeldItemWatchdog(Character character)
    {
        // The checkpoints are absolute times from the start, so each wait is the difference from
        // the previous one: 0.5, 1.5 and 3 seconds, giving checks at 0.5s, 2s and 5s. Realtime
        // waits are not affected by Time.timeScale.
        var elapsed = 0f;
        foreach (var checkpoint in new[] { 0.5f, 2f, 5f })
        {
            yield return new WaitForSecondsRealtime(checkpoint - elapsed);
            elapsed = checkpoint;

            // Unity's null check also stops the watchdog once the character has been destroyed, so
            // the final log runs only when the character survived all three checks.
            if (character == null)
            {
                yield break;
            }

            RepairHeldItemReference(character, string.Format("watchdog +{0:F1}s", checkpoint));
        }

        LogHeldItemState(character, "watchdog final");
    }

    private static bool IsValidMainSlot(Player player, int slotIndex)
    {
        // False for a null player or slot array, a negative index, or an index at or past the slot
        // count.
        return player != null && player.itemSlots != null && slotIndex >= 0 && slotIndex < player.itemSlots.Length;
    }

    /// <summary>
    /// Returns true when the reflected call did not throw, which does not confirm the item was
    /// actually equipped.
    /// </summary>
    private static bool TryEquipSlot(CharacterItems items, byte slotId)
    {
        if (items == null || CharacterItemsEquipSlotMethod == null)
        {
            return false;
        }

        var equipValue = CreateOptionableByte(slotId, true);
        if (equipValue == null)
        {
            return false;
        }

        try
        {
            CharacterItemsEquipSlotMethod.Invoke(items, new[] { equipValue });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates an optionable byte using constructors.
    /// </summary>
    /// <param name="value">A value (byte)</param>
    /// <param name="hasValue">If there IS a value.</param>
    /// <returns>The optionable byte</returns>
    private static object CreateOptionableByte(byte value, bool hasValue)
    {
        // The reflected constructor takes the value and a presence flag passed as byte 1 or 0, not
        // a bool. A null result from a missing constructor or a throwing call makes callers abort
        // their equip or unequip.
        if (OptionableByteConstructor == null)
        {
            return null;
        }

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
    /// Tries to get the selected slot (number, not guid) of a character.
    /// </summary>
    /// <param name="character">The character.</param>
    /// <param name="selectedSlot">The selected slot (output)</param>
    /// <returns>If the reading was successful.</returns>
    private static bool TryGetCharacterSelectedSlot(Character character, out int selectedSlot)
    {
        // selectedSlot stays -1 on every failure path, including a missing reflected field, an
        // exception, or an empty optionable.
        selectedSlot = -1;

        var items = (character != null && character.refs != null) ? character.refs.items : null;
        if (items == null || CharacterItemsCurrentSelectedSlotField == null)
        {
            return false;
        }

        try
        {
            var selectedOptionable = CharacterItemsCurrentSelectedSlotField.GetValue(items);
            if (TryReadOptionableByte(selectedOptionable, out var value))
            {
                selectedSlot = value;
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Tries to read the optionable byte.
    /// </summary>
    /// <param name="optionableValue">The optionable value</param>
    /// <param name="value">The value of the optionable byte (output)</param>
    /// <returns>If the reading was successful.</returns>
    private static bool TryReadOptionableByte(object optionableValue, out byte value)
    {
        // Reads the value directly when the object is a typed Optionable<byte>. Otherwise it falls
        // back to reflected fields.
        value = 0;
        if (optionableValue == null)
        {
            return false;
        }

        if (optionableValue is Optionable<byte> optionable)
        {
            if (!optionable.IsSome)
            {
                return false;
            }

            value = optionable.Value;
            return true;
        }

        try
        {
            // If the has-value field itself is missing, the presence check is skipped and the
            // value field is read anyway.
            if (OptionableByteHasValueField != null)
            {
                var hasValueObject = OptionableByteHasValueField.GetValue(optionableValue);
                // The presence flag may be stored as a byte, where any value above 0 counts as
                // present, or as a bool. Any other type counts as absent.
                var hasValue = hasValueObject is byte numericHasValue
                    ? numericHasValue > 0
                    : hasValueObject is bool boolHasValue && boolHasValue;

                if (!hasValue)
                {
                    return false;
                }
            }

            if (OptionableByteValueField != null)
            {
                var numericValue = OptionableByteValueField.GetValue(optionableValue);
                if (numericValue is byte byteValue)
                {
                    value = byteValue;
                    return true;
                }

                // An int value is accepted only within 0 to 255. For example, 300 makes the read
                // fail rather than wrap to 44.
                if (numericValue is int intValue && intValue >= 0 && intValue <= byte.MaxValue)
                {
                    value = (byte)intValue;
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Restores an inventory to a character and player.
    /// </summary>
    /// <param name="player">The player object.</param>
    /// <param name="character">The character object.</param>
    /// <param name="snapshot">The inventory snapshot of said character/player.</param>
    private void ApplyInventory(Player player, Character character, InventorySnapshot snapshot)
    {
        // Steps run in this order: unequip, empty all slots, fill the main slots, restore the
        // backpack, broadcast the sync, then equip. Equipping comes last so the chosen slot
        // already holds its restored item.
        if (player == null || snapshot == null)
        {
            return;
        }

        var beforePhotonView = GetPhotonView(player);
        // The held item is only touched when the player's PhotonView is local or there is no view
        // at all, so a remote player's held item is not unequipped here.
        var characterLive = character != null && (beforePhotonView == null || beforePhotonView.IsMine);

        if (characterLive)
        {
            LogHeldItemState(character, "before inventory apply");
            TryUnequipForRestore(character);
        }

        if (player.itemSlots != null)
        {
            for (var i = 0; i < player.itemSlots.Length; i++)
            {
                // Every main slot is emptied first, so player slots beyond the snapshot's count
                // end up empty rather than keeping earlier items.
                player.itemSlots[i].EmptyOut();
            }
        }

        var tempFullSlot = player.tempFullSlot;
        if (tempFullSlot != null)
        {
            tempFullSlot.EmptyOut();
        }

        // The backpack slot is cleared and its type set to None. The backpack branch below sets a
        // type again when the snapshot had a backpack.
        ClearBackpackSlot(player);
        if (player.backpackSlot != null)
        {
            player.backpackSlot.backpackType = BackpackSlot.BackpackType.None;
        }

        var slotCount = player.itemSlots != null ? player.itemSlots.Length : 0;

        var photonView = GetPhotonView(player);
        // A missing PhotonView counts as owned. isMine decides whether delayed resends are
        // scheduled.
        var isMine = photonView == null || photonView.IsMine;

        if (enableLogs)
        Logger.LogInfo($"[InvDiag] '{character?.characterName}': isMine={isMine} hasPhotonView={photonView != null} itemSlotsLen={slotCount} snapshotMainSlots={snapshot.mainSlots.Count} snapshotHasBackpack={snapshot.hasBackpack} backpackSlotNull={player.backpackSlot == null}");

        var mainSlotsApplied = 0;
        // The loop is bounded by both counts. For example, a four-slot snapshot on a three-slot
        // player drops saved slot 3, and a shorter snapshot leaves the trailing slots empty.
        for (var i = 0; i < snapshot.mainSlots.Count && i < slotCount; i++)
        {
            var slotSnapshot = snapshot.mainSlots[i];
            SetItemSlot(player.itemSlots[i], slotSnapshot);
            if (slotSnapshot != null && slotSnapshot.HasItem())
            {
                // SetItemSlot does nothing when the item lookup fails, so a still-null prefab
                // after a non-empty snapshot slot marks that failure.
                if (player.itemSlots[i].prefab == null)
                {
                    if (enableLogs)
                    Logger.LogWarning($"[InvDiag] '{character?.characterName}': main slot {i} expected itemId={slotSnapshot.itemId} but slot is empty after SetItemSlot (ItemDatabase lookup likely failed).");
                }
                else
                {
                    mainSlotsApplied++;
                }
            }
        }
        if (enableLogs)
        Logger.LogInfo($"[InvDiag] '{character?.characterName}': main slots applied {mainSlotsApplied}/{snapshot.mainSlots.Count}.");

        if (snapshot.hasBackpack && player.backpackSlot != null)
        {
            // With a resolvable backpack item, the slot type comes from its Backpack component and
            // the item is set with fresh instance data. Otherwise the type is set to Default and
            // no item is placed, but backpack contents are still restored below.
            if (snapshot.backpackItemSlot != null && snapshot.backpackItemSlot.HasItem() && ItemDatabase.TryGetItem(snapshot.backpackItemSlot.itemId, out var backpackItem) && backpackItem != null)
            {
                if (backpackItem is Backpack backpack)
                {
                    player.backpackSlot.backpackType = backpack.backpackType;
                }
                player.backpackSlot.SetItem(backpackItem, CreateItemInstanceData(snapshot.backpackItemSlot));
            }
            else
            {
                player.backpackSlot.backpackType = BackpackSlot.BackpackType.Default;
                if (enableLogs)
                Logger.LogWarning($"[InvDiag] '{character?.characterName}': backpack snapshot has no itemID (a save from before this was tracked) - can't resolve which backpack item to restore.");
            }

            // Reuses the instance data already on the backpack slot. Otherwise it creates new data
            // and stores it, re-reading the slot if storing reports failure. hasInstanceData only
            // feeds the log.
            var backpackInstanceData = GetBackpackSlotInstanceData(player);
            var hasInstanceData = backpackInstanceData != null;
            if (backpackInstanceData == null)
            {
                backpackInstanceData = CreateItemInstanceData();
                hasInstanceData = SetBackpackSlotInstanceData(player, backpackInstanceData);
                if (!hasInstanceData)
                {
                    backpackInstanceData = GetBackpackSlotInstanceData(player);
                }
            }

            if (enableLogs)
            Logger.LogInfo($"[InvDiag] '{character?.characterName}': SetBackpackSlotInstanceData succeeded={hasInstanceData} instanceDataNull={backpackInstanceData == null}");

            // Finds or creates the BackpackData entry, so the saved backpack slots have somewhere
            // to go even when the instance data is new.
            var hasBackpackData = TryEnsureBackpackData(backpackInstanceData, out var backpackData);
            if (enableLogs)
            Logger.LogInfo($"[InvDiag] '{character?.characterName}': TryEnsureBackpackData succeeded={hasBackpackData} backpackSlotsLen={(hasBackpackData && backpackData.itemSlots != null ? backpackData.itemSlots.Length : -1)} snapshotBackpackSlots={snapshot.backpackSlots.Count}");
            if (hasBackpackData)
            {
                var backpackSlotCount = backpackData.itemSlots != null ? backpackData.itemSlots.Length : 0;
                var backpackSlotsApplied = 0;
                // Each item is added at its saved index, so gaps are kept. For example, a snapshot
                // of [empty, rope] puts the rope at index 1. Saved slots beyond the backpack's own
                // slot count are dropped.
                for (var i = 0; i < snapshot.backpackSlots.Count && i < backpackSlotCount; i++)
                {
                    var slotSnapshot = snapshot.backpackSlots[i];
                    if (slotSnapshot.HasItem())
                    {
                        Item item = null;
                        if (ItemDatabase.TryGetItem(slotSnapshot.itemId, out item) && item != null)
                        {
                            backpackData.AddItem(item, CreateItemInstanceData(slotSnapshot), (byte)i);
                            backpackSlotsApplied++;
                        }
                        else if (enableLogs)
                        {
                            Logger.LogWarning($"[InvDiag] '{character?.characterName}': backpack slot {i} expected itemId={slotSnapshot.itemId} but ItemDatabase lookup failed.");
                        }
                    }
                }
                if (enableLogs)
                Logger.LogInfo($"[InvDiag] '{character?.characterName}': backpack slots applied {backpackSlotsApplied}/{snapshot.backpackSlots.Count}.");
            }
        }
        else if (enableLogs) {
            Logger.LogInfo($"[InvDiag] '{character?.characterName}': skipped backpack restore (hasBackpack={snapshot.hasBackpack}, backpackSlotNull={player.backpackSlot == null}).");
        }

        if (player.itemSlots != null)
        {
            // The payload is built from the live slots after the restore, so it reflects what was
            // actually applied, including failed lookups.
            var syncPayload = new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot).ToManagedArray();
            var syncView = GetPhotonView(player);
            if (syncView != null)
            {
                syncView.RPC("SyncInventoryRPC", RpcTarget.All, syncPayload, true);
                if (enableLogs)
                Logger.LogInfo($"[InvDiag] '{character?.characterName}': SyncInventoryRPC sent (payload {syncPayload.Length} bytes).");
                // When the player is not owned locally, the same sync is repeated on a schedule.
                if (!isMine)
                {
                    StartCoroutine(ResendInventoryRpcAfterDelay(syncView, player, character?.characterName));
                }
            }
            else if (enableLogs)
            {
                Logger.LogWarning($"[InvDiag] '{character?.characterName}': SyncInventoryRPC NOT sent - GetPhotonView returned null.");
            }
        }

        ApplyEquippedSelection(player, character, snapshot);
    }

    /// <summary>
    /// Each wait follows the previous one, so resends happen at about 2.5, 7.5, 17.5 and 37.5
    /// seconds after the start. Resending stops if the view is destroyed. A failed attempt is
    /// logged and later attempts still run.
    /// </summary>
    private IEnumerator ResendInventoryRpcAfterDelay(PhotonView photonView, Player player, string characterName)
    {
        float[] delaysSeconds = { 2.5f, 5f, 10f, 20f };
        for (var i = 0; i < delaysSeconds.Length; i++)
        {
            yield return new WaitForSecondsRealtime(delaysSeconds[i]);

            if (photonView == null)
            {
                yield break;
            }

            try
            {
                // Rebuilt at each resend, so items the player took or dropped since the restore are kept.
                var payload = new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot).ToManagedArray();
                photonView.RPC("SyncInventoryRPC", RpcTarget.All, payload, true);
                if (enableLogs)
                Logger.LogInfo($"[InvDiag] '{characterName}': SyncInventoryRPC resent after delay #{i + 1} ({delaysSeconds[i]}s, payload {payload.Length} bytes).");
            }
            catch (Exception ex)
            {
                if (enableLogs)
                Logger.LogWarning($"[InvDiag] '{characterName}': delayed SyncInventoryRPC resend #{i + 1} failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Sets an item slot using an item slot snapshot.
    /// </summary>
    /// <param name="slot">The slot the item will be placed in.</param>
    /// <param name="snapshot">The item slot snapshot.</param>
    private static void SetItemSlot(ItemSlot slot, ItemSlotSnapshot snapshot)
    {
        // Does nothing for an empty snapshot or a failed ItemDatabase lookup, leaving the slot as
        // it was.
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

    private static ItemInstanceData CreateItemInstanceData()
    {
        // Each call makes a new GUID, so restored items get their own instance data and never
        // share the data of items from before the restore.
        var instanceData = new ItemInstanceData(Guid.NewGuid());
        ItemInstanceDataHandler.AddInstanceData(instanceData);
        return instanceData;
    }

    private static ItemInstanceData CreateItemInstanceData(ItemSlotSnapshot snapshot)
    {
        var instanceData = CreateItemInstanceData();
        ApplyItemUsageData(instanceData, snapshot);
        return instanceData;
    }

    private static void ApplyItemUsageData(ItemInstanceData data, ItemSlotSnapshot snapshot)
    {
        if (data == null || snapshot == null)
        {
            return;
        }

        // Only the snapshot's generic data entries are copied onto the new instance data.
        ApplyGenericItemData(data, snapshot.dataEntries);
    }

    /// <summary>
    /// Returns the existing BackpackData entry, initializing it when it has no slots, or registers
    /// and initializes a new one. Returns false only for null instance data or a failed
    /// registration.
    /// </summary>
    private static bool TryEnsureBackpackData(ItemInstanceData instanceData, out BackpackData backpackData)
    {
        backpackData = null;
        if (instanceData == null)
        {
            return false;
        }

        if (instanceData.TryGetDataEntry<BackpackData>(DataEntryKey.BackpackData, out backpackData) && backpackData != null)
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

    private void CaptureGloomFogState(SaveEnvelope envelope)
    {
        try
        {
            // The height and three reflected fields are read together. A missing Fog, envelope or
            // field leaves envelope.gloomFog unchanged, and a cast that does not match the field
            // type throws and is logged.
            var fog = UnityEngine.Object.FindFirstObjectByType<Fog>();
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
            SaveManagerPlugin.LogWarningIfEnabled("[GloomFog] Could not capture fog state: " + ex.Message);
        }
    }

    private void RestoreGloomFogState(GloomFogSnapshot snapshot)
    {
        // ReferenceEquals skips only the exact snapshot object applied last time. A different
        // object with equal values is applied again.
        if (snapshot == null || ReferenceEquals(snapshot, _lastRestoredFogState))
        {
            return;
        }

        // In a room, only the master client writes fog state. Offline play is allowed through.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            return;
        }

        try
        {
            var fog = UnityEngine.Object.FindFirstObjectByType<Fog>();
            if (fog == null || FogCurrentStopField == null || FogWaitingField == null || FogSinceStopField == null)
            {
                return;
            }

            fog.fogHeight = snapshot.fogHeight;
            FogCurrentStopField.SetValue(fog, snapshot.currentStop);
            FogWaitingField.SetValue(fog, snapshot.waiting);
            FogSinceStopField.SetValue(fog, snapshot.sinceStop);

            var photonView = fog.GetComponent<PhotonView>();
            if (photonView != null && PhotonNetwork.InRoom)
            {
                // Only the height is sent, to Others, because the master already holds the values
                // it just set. The stop, waiting and sinceStop fields stay local to the master.
                photonView.RPC("RPCA_SyncFog", RpcTarget.Others, snapshot.fogHeight);
            }

            // The snapshot is marked as applied only after every step succeeds, so a failed
            // restore can be tried again with the same object.
            _lastRestoredFogState = snapshot;
            LogInfoIfEnabled(string.Format("[GloomFog] Restored fog state: height {0:F2}, stop {1}, waiting={2}, sinceStop {3:F1}s.",
                snapshot.fogHeight, snapshot.currentStop, snapshot.waiting, snapshot.sinceStop));
        }
        catch (Exception ex)
        {
            SaveManagerPlugin.LogWarningIfEnabled("[GloomFog] Could not restore fog state: " + ex.Message);
        }
    }

    /// <summary>
    /// Logs the live fog height against the restored target at set times after a restore.
    /// </summary>
    /// <param name="target">The restored fog height</param>
    /// <returns>Coroutine</returns>
    private IEnumerator LogGloomFogReadback(float target)
    {
        // The checkpoints are absolute, so waits of 2, 4 and 9 seconds give readings at 2s, 6s and
        // 15s after the restore.
        var checkpoints = new[] { 2f, 6f, 15f };
        var elapsed = 0f;

        foreach (var checkpoint in checkpoints)
        {
            yield return new WaitForSecondsRealtime(checkpoint - elapsed);
            elapsed = checkpoint;

            var fog = UnityEngine.Object.FindFirstObjectByType<Fog>();
            LogInfoIfEnabled(fog == null
                ? string.Format("[GloomFog] {0:F0}s after restore: no Fog in scene.", checkpoint)
                : string.Format("[GloomFog] {0:F0}s after restore: fogHeight={1:F2} (restored target {2:F2}, delta {3:F2}).",
                    checkpoint, fog.fogHeight, target, fog.fogHeight - target));
        }
    }

    private void RestoreRunMetadata(SaveMetadata metadata)
    {
        if (metadata == null)
        {
            return;
        }

        // The flag is set before any work, so a load whose restore failed part-way still counts as
        // done and is not retried.
        if (runMetadataRestoredThisLoad)
        {
            if (enableLogs)
            Logger.LogInfo("[LoadDiag] RestoreRunMetadata already ran for this load attempt - skipping the repeat call (this is expected once per load now that the cross-level bridge falls through into the shared player-restore path).");
            return;
        }

        runMetadataRestoredThisLoad = true;

        // Day/night, orb fog, gloom fog and the run timer are each in their own try block, so a
        // failure in one still lets the later ones run. Every metadata value is optional and
        // skipped when absent.
        try
        {
            var dayNightManager = DayNightManager.instance ?? UnityEngine.Object.FindFirstObjectByType<DayNightManager>();
            if (dayNightManager != null)
            {
                if (metadata.runDay.HasValue)
                {
                    // A negative saved day is clamped to 0.
                    dayNightManager.dayCount = Mathf.Max(0, metadata.runDay.Value);
                }

                if (metadata.timeOfDay.HasValue)
                {
                    dayNightManager.setTimeOfDay(metadata.timeOfDay.Value);
                }

                // Prefers the saved time string, then a string formatted from timeOfDay, and
                // otherwise an empty string. UpdateCycle then applies the new state.
                var timeString = !string.IsNullOrWhiteSpace(metadata.inGameTime)
                    ? metadata.inGameTime
                    : (metadata.timeOfDay.HasValue ? dayNightManager.FloatToTimeString(metadata.timeOfDay.Value) : string.Empty);
                SetDayNightTimeString(dayNightManager, timeString);
                dayNightManager.UpdateCycle();
            }
        }
        catch (Exception ex)
        {
            if (enableLogs)
            Logger.LogWarning("Failed to restore day/night metadata: " + ex.Message);
        }

        try
        {
            var orbFogHandler = OrbFogHandler.Instance ?? UnityEngine.Object.FindFirstObjectByType<OrbFogHandler>();
            // The whole orb fog block is skipped when fogCurrentID is missing, even if the size or
            // movement values were saved.
            if (orbFogHandler != null && metadata.fogCurrentID.HasValue)
            {
                orbFogHandler.SetFogOrigin(metadata.fogCurrentID.Value);

                if (metadata.fogCurrentSize.HasValue)
                {
                    orbFogHandler.currentSize = metadata.fogCurrentSize.Value;
                }

                if (metadata.fogHasArrived.HasValue)
                {
                    orbFogHandler.hasArrived = metadata.fogHasArrived.Value;
                }

                if (metadata.fogIsMoving.HasValue)
                {
                    orbFogHandler.isMoving = metadata.fogIsMoving.Value;
                }

                if (metadata.fogCurrentWaitTime.HasValue)
                {
                    orbFogHandler.currentWaitTime = metadata.fogCurrentWaitTime.Value;
                }

                // Only the host broadcasts RPC_InitFog with the values just applied. Other clients
                // change their local handler only.
                if (Peak.Network.NetCode.Session.IsHost)
                {
                    var orbPhotonView = orbFogHandler.GetComponent<PhotonView>();
                    if (orbPhotonView != null)
                    {
                        orbPhotonView.RPC("RPC_InitFog", RpcTarget.All, orbFogHandler.currentID, orbFogHandler.currentSize, orbFogHandler.hasArrived, orbFogHandler.isMoving);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (enableLogs)
            Logger.LogWarning("Failed to restore fog metadata: " + ex.Message);
        }

        try
        {
            if (metadata.gloomFogHeight.HasValue)
            {
                var fog = UnityEngine.Object.FindFirstObjectByType<Fog>();
                if (fog == null && enableLogs)
                {
                    Logger.LogInfo(string.Format("[GloomFog] Save has fogHeight {0:F2} but no Fog exists in the scene at restore time - NOT restored.", metadata.gloomFogHeight.Value));
                }

                if (fog != null)
                {
                    if (enableLogs)
                    Logger.LogInfo(string.Format("[GloomFog] Restoring saved fogHeight {0:F2} (live value was {1:F2}, isHost={2}).", metadata.gloomFogHeight.Value, fog.fogHeight, Peak.Network.NetCode.Session.IsHost));
                    // The readback coroutine logs the live height against this target at 2s, 6s
                    // and 15s.
                    StartCoroutine(LogGloomFogReadback(metadata.gloomFogHeight.Value));
                    fog.fogHeight = metadata.gloomFogHeight.Value;

                    if (Peak.Network.NetCode.Session.IsHost)
                    {
                        var photonView = fog.GetComponent<PhotonView>();
                        if (photonView != null)
                        {
                            // This path sends to All, including the host, unlike
                            // RestoreGloomFogState, which sends to Others.
                            photonView.RPC("RPCA_SyncFog", RpcTarget.All, fog.fogHeight);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (enableLogs)
            Logger.LogWarning("Failed to restore Gloom fog height: " + ex.Message);
        }

        // Without a saved run time, the timer-active value is ignored as well.
        if (!metadata.runTimeSeconds.HasValue)
        {
            return;
        }

        try
        {
            var runManager = RunManager.Instance ?? UnityEngine.Object.FindFirstObjectByType<RunManager>();
            if (runManager == null)
            {
                return;
            }

            var safeSeconds = Mathf.Max(0f, metadata.runTimeSeconds.Value);
            // A save without the timer-active flag restores the timer as running.
            var timerActive = metadata.runTimerActive.GetValueOrDefault(true);

            // The clamped value is used, so a saved -3 seconds becomes 0. SyncTimeMaster is called
            // after the time and flag are set, so it sees the restored values.
            runManager.timeSinceRunStarted = safeSeconds;
            RunManagerTimerActiveField?.SetValue(runManager, timerActive);
            runManager.SyncTimeMaster();
        }
        catch (Exception ex)
        {
            if (enableLogs)
            Logger.LogWarning("Failed to restore run timer metadata: " + ex.Message);
        }
    }
}
