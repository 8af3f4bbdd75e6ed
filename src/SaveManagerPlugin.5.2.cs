using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using UnityEngine.UI;
using Zorro.Core.Serizalization;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        #region ItemInstanceData Usage Helpers

        private static void CaptureItemUsageData(ItemInstanceData? data, ItemSlotSnapshot? snapshot)
        {
            if (data == null || snapshot == null)
                return;

            if (TryReadItemUsageInt(data, DataEntryKey.UsesRemaining, out int usesRemaining))
                snapshot.itemUses = usesRemaining;

            if (TryReadItemUsageInt(data, DataEntryKey.PetterItemUsesLeft, out int petterUsesLeft))
                snapshot.petterItemUses = petterUsesLeft;

            if (TryReadItemUsageFloat(data, DataEntryKey.Remainingspray, out float remainingPercentage))
                snapshot.useRemainingPercentage = remainingPercentage;

            if (TryReadItemUsageBool(data, DataEntryKey.Consumed, out bool consumed))
                snapshot.used = consumed;

            if (TryReadItemUsageFloat(data, DataEntryKey.FuelSeconds, out float fuelSeconds))
                snapshot.fuel = fuelSeconds;

            if (TryReadItemUsageInt(data, DataEntryKey.CookedAmount, out int cookedAmount))
                snapshot.cookedAmount = cookedAmount;

            if (TryReadItemUsageBool(data, DataEntryKey.FlareLit, out bool flareLit))
                snapshot.flareActive = flareLit;

            if (TryReadItemUsageFloat(data, DataEntryKey.ScreamTime, out float screamTime))
                snapshot.screamTime = screamTime;

            if (TryReadItemUsageBool(data, DataEntryKey.SpawnedBees, out bool spawnedBees))
                snapshot.spawnedBees = spawnedBees;

            CaptureGenericItemData(data, snapshot.dataEntries);
        }

        private static void CaptureItemUsageData(ItemInstanceData? data, GroundItemSnapshot? snapshot)
        {
            if (data == null || snapshot == null)
                return;

            if (TryReadItemUsageInt(data, DataEntryKey.UsesRemaining, out int usesRemaining))
                snapshot.itemUses = usesRemaining;

            if (TryReadItemUsageInt(data, DataEntryKey.PetterItemUsesLeft, out int petterUsesLeft))
                snapshot.petterItemUses = petterUsesLeft;

            if (TryReadItemUsageFloat(data, DataEntryKey.Remainingspray, out float remainingPercentage))
                snapshot.useRemainingPercentage = remainingPercentage;

            if (TryReadItemUsageBool(data, DataEntryKey.Consumed, out bool consumed))
                snapshot.used = consumed;

            if (TryReadItemUsageFloat(data, DataEntryKey.FuelSeconds, out float fuelSeconds))
                snapshot.fuel = fuelSeconds;

            if (TryReadItemUsageInt(data, DataEntryKey.CookedAmount, out int cookedAmount))
                snapshot.cookedAmount = cookedAmount;

            if (TryReadItemUsageBool(data, DataEntryKey.FlareLit, out bool flareLit))
                snapshot.flareActive = flareLit;

            if (TryReadItemUsageFloat(data, DataEntryKey.ScreamTime, out float screamTime))
                snapshot.screamTime = screamTime;

            if (TryReadItemUsageBool(data, DataEntryKey.SpawnedBees, out bool spawnedBees))
                snapshot.spawnedBees = spawnedBees;

            CaptureGenericItemData(data, snapshot.dataEntries);
        }

        private static bool TryReadItemUsageInt(ItemInstanceData data, DataEntryKey key, out int value)
        {
            value = 0;

            if (!TryGetRawDataEntry(data, key, out var rawValue) || rawValue == null)
                return false;

            if (rawValue is OptionableIntItemData optionableInt &&
                TryReadOptionableInt(optionableInt, out int optionableValue))
            {
                value = optionableValue;
                return true;
            }

            if (rawValue is IntItemData intValue)
            {
                value = intValue.Value;
                return true;
            }

            if (rawValue is FloatItemData floatValue)
            {
                value = Mathf.RoundToInt(floatValue.Value);
                return true;
            }

            if (rawValue is BoolItemData boolValue)
            {
                value = boolValue.Value ? 1 : 0;
                return true;
            }

            return false;
        }

        private static bool TryReadItemUsageFloat(ItemInstanceData data, DataEntryKey key, out float value)
        {
            value = 0f;

            if (!TryGetRawDataEntry(data, key, out var rawValue) || rawValue == null)
                return false;

            if (rawValue is OptionableIntItemData optionableInt &&
                TryReadOptionableInt(optionableInt, out int optionableValue))
            {
                value = optionableValue;
                return true;
            }

            if (rawValue is FloatItemData floatValue)
            {
                value = floatValue.Value;
                return true;
            }

            if (rawValue is IntItemData intValue)
            {
                value = intValue.Value;
                return true;
            }

            return false;
        }

        private static bool TryReadItemUsageBool(ItemInstanceData data, DataEntryKey key, out bool value)
        {
            value = false;

            if (!TryGetRawDataEntry(data, key, out var rawValue) || rawValue == null)
                return false;

            if (rawValue is OptionableBoolItemData optionableBool &&
                TryReadOptionableBool(optionableBool, out bool optionableValue))
            {
                value = optionableValue;
                return true;
            }

            if (rawValue is BoolItemData boolValue)
            {
                value = boolValue.Value;
                return true;
            }

            if (rawValue is IntItemData intValue)
            {
                value = intValue.Value > 0;
                return true;
            }

            return false;
        }

        private static bool TryReadOptionableInt(OptionableIntItemData? data, out int value)
        {
            value = 0;
            if (data == null)
                return false;

            bool hasData = true;

            if (OptionableIntHasDataField != null)
            {
                try
                {
                    object? rawHasData = OptionableIntHasDataField.GetValue(data);
                    if (rawHasData is bool boolHasData)
                        hasData = boolHasData;
                }
                catch
                {
                }
            }

            if (!hasData)
                return false;

            if (OptionableIntValueField != null)
            {
                try
                {
                    object? rawValue = OptionableIntValueField.GetValue(data);
                    if (rawValue is int intValue)
                    {
                        value = intValue;
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        private static bool TryReadOptionableBool(OptionableBoolItemData? data, out bool value)
        {
            value = false;
            if (data == null)
                return false;

            bool hasData = true;

            if (OptionableBoolHasDataField != null)
            {
                try
                {
                    object? rawHasData = OptionableBoolHasDataField.GetValue(data);
                    if (rawHasData is bool boolHasData)
                        hasData = boolHasData;
                }
                catch
                {
                }
            }

            if (!hasData)
                return false;

            if (OptionableBoolValueField != null)
            {
                try
                {
                    object? rawValue = OptionableBoolValueField.GetValue(data);
                    if (rawValue is bool boolValue)
                    {
                        value = boolValue;
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        private static bool TryGetRawDataEntry(ItemInstanceData data, DataEntryKey key, out DataEntryValue? value)
        {
            value = null;
            if (data == null || data.data == null)
                return false;

            try
            {
                if (data.data.TryGetValue(key, out DataEntryValue? rawValue) && rawValue != null)
                {
                    value = rawValue;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private static void CaptureGenericItemData(ItemInstanceData? data, List<ItemDataEntrySnapshot>? output)
        {
            if (data == null || output == null || data.data == null)
                return;

            output.Clear();

            foreach (KeyValuePair<DataEntryKey, DataEntryValue> pair in data.data)
            {
                if (TryCreateItemDataEntrySnapshot(pair.Key, pair.Value, out ItemDataEntrySnapshot? entry))
                    output.Add(entry);
            }
        }

        private static bool TryCreateItemDataEntrySnapshot(DataEntryKey key, DataEntryValue? value, out ItemDataEntrySnapshot? snapshot)
        {
            snapshot = null;
            if (value == null)
                return false;

            snapshot = new ItemDataEntrySnapshot
            {
                keyValue = (int)key,
                keyName = key.ToString(),
                valueType = value.GetType().AssemblyQualifiedName,
                hasValue = true
            };

            switch (value)
            {
                case IntItemData intValue:
                    snapshot.intValue = intValue.Value;
                    break;
                case FloatItemData floatValue:
                    snapshot.floatValue = floatValue.Value;
                    break;
                case BoolItemData boolValue:
                    snapshot.boolValue = boolValue.Value;
                    break;
                case OptionableIntItemData optionableIntValue:
                    snapshot.hasValue = TryReadOptionableInt(optionableIntValue, out int optionableIntResult);
                    if (snapshot.hasValue)
                        snapshot.intValue = optionableIntResult;
                    break;
                case OptionableBoolItemData optionableBoolValue:
                    snapshot.hasValue = TryReadOptionableBool(optionableBoolValue, out bool optionableBoolResult);
                    if (snapshot.hasValue)
                        snapshot.boolValue = optionableBoolResult;
                    break;
                case ColorItemData colorValue:
                    snapshot.hasColorValue = true;
                    snapshot.colorValue = new Vector4Snapshot(new Vector4(colorValue.Value.r, colorValue.Value.g, colorValue.Value.b, colorValue.Value.a));
                    break;
                case BackpackData backpackValue:
                    if (backpackValue.itemSlots != null)
                    {
                        for (int i = 0; i < backpackValue.itemSlots.Length; i++)
                            snapshot.backpackSlots.Add(CaptureItemSlot(backpackValue.itemSlots[i]));
                    }
                    break;
                default:
                    try
                    {
                        snapshot.serializedJson = JsonConvert.SerializeObject(value, Formatting.None);
                    }
                    catch
                    {
                        snapshot.serializedJson = value.ToString();
                        snapshot.stringValue = value.ToString();
                    }
                    break;
            }

            return true;
        }

        private static void ApplyGenericItemData(ItemInstanceData? data, List<ItemDataEntrySnapshot>? snapshots)
        {
            if (data == null || snapshots == null || snapshots.Count == 0)
                return;

            foreach (ItemDataEntrySnapshot? entry in snapshots)
            {
                if (entry == null)
                    continue;

                if (!TryResolveDataEntryKey(entry, out DataEntryKey key) ||
                    !TryCreateDataEntryValue(entry, out DataEntryValue? value) ||
                    value == null)
                {
                    if (Instance != null && Instance.enableLogs) Instance.Logger.LogWarning(
                        $"ApplyGenericItemData: could not reconstruct entry keyName={entry.keyName} keyValue={entry.keyValue} valueType={entry.valueType} - this entry will be skipped.");
                    continue;
                }

                try
                {
                    if (data.data == null)
                        data.data = new Dictionary<DataEntryKey, DataEntryValue>();

                    data.data[key] = value;
                }
                catch (Exception ex)
                {
                    if (Instance != null && Instance.enableLogs) Instance.Logger.LogWarning($"ApplyGenericItemData: failed to write entry key={key}: {ex.Message}");
                }
            }
        }

        private static bool TryCreateDataEntryValue(ItemDataEntrySnapshot? entry, out DataEntryValue? value)
        {
            value = null;
            if (entry == null)
                return false;

            Type? valueType = ResolveDataEntryValueType(entry.valueType);
            if (valueType == null || !typeof(DataEntryValue).IsAssignableFrom(valueType))
                return false;

            try
            {
                if (valueType == typeof(IntItemData))
                {
                    value = new IntItemData
                    {
                        Value = entry.intValue ?? 0
                    };
                }
                else if (valueType == typeof(FloatItemData))
                {
                    value = new FloatItemData
                    {
                        Value = entry.floatValue ?? 0f
                    };
                }
                else if (valueType == typeof(BoolItemData))
                {
                    value = new BoolItemData
                    {
                        Value = entry.boolValue ?? false
                    };
                }
                else if (valueType == typeof(OptionableIntItemData))
                {
                    value = new OptionableIntItemData
                    {
                        HasData = entry.hasValue,
                        Value = entry.intValue ?? 0
                    };
                }
                else if (valueType == typeof(OptionableBoolItemData))
                {
                    value = new OptionableBoolItemData
                    {
                        HasData = entry.hasValue,
                        Value = entry.boolValue ?? false
                    };
                }
                else if (valueType == typeof(ColorItemData))
                {
                    Vector4 color = entry.colorValue != null ? entry.colorValue.ToUnity() : Vector4.zero;
                    value = new ColorItemData
                    {
                        Value = new Color(color.x, color.y, color.z, entry.hasColorValue ? color.w : 1f)
                    };
                }
                else if (valueType == typeof(BackpackData))
                {
                    var backpackData = new BackpackData();
                    backpackData.Init();

                    if (entry.backpackSlots != null)
                    {
                        int count = backpackData.itemSlots != null ? backpackData.itemSlots.Length : 0;
                        Item? itemPrefab = null;
                        for (int i = 0; i < entry.backpackSlots.Count && i < count; i++)
                        {
                            ItemSlotSnapshot? slotSnapshot = entry.backpackSlots[i];
                            if (slotSnapshot == null || !slotSnapshot.HasItem())
                                continue;

                            if (ItemDatabase.TryGetItem(slotSnapshot.itemId, out itemPrefab) && itemPrefab != null)
                            {
                                backpackData.AddItem(itemPrefab, CreateItemInstanceData(slotSnapshot), (byte)i);
                            }
                        }
                    }

                    value = backpackData;
                }
                else
                {
                    string? raw = entry.serializedJson;
                    if (string.IsNullOrWhiteSpace(raw))
                        return false;

                    object? deserialized = JsonConvert.DeserializeObject(raw, valueType);
                    value = deserialized as DataEntryValue;
                    return value != null;
                }

                return true;
            }
            catch (Exception ex)
            {
                if (Instance != null && Instance.enableLogs) Instance.Logger.LogWarning($"TryCreateDataEntryValue: failed for keyName={entry.keyName} valueType={entry.valueType}: {ex.Message}");
                return false;
            }
        }

        private static Type? ResolveDataEntryValueType(string? assemblyQualifiedTypeName)
        {
            if (string.IsNullOrWhiteSpace(assemblyQualifiedTypeName))
                return null;

            Type? type = Type.GetType(assemblyQualifiedTypeName, false);
            if (type != null)
                return type;

            string typeName = assemblyQualifiedTypeName;
            int commaIndex = assemblyQualifiedTypeName.IndexOf(',');
            if (commaIndex >= 0)
                typeName = assemblyQualifiedTypeName.Substring(0, commaIndex).Trim();

            return AccessTools.TypeByName(typeName);
        }

        #endregion

        #region Snapshot Capture

        private void CaptureCampfires(List<CampfireSnapshot> output)
        {
            var mapHandler = UnityEngine.Object.FindFirstObjectByType<MapHandler>();
            if (mapHandler == null || mapHandler.segments == null)
                return;

            for (int i = 0; i < mapHandler.segments.Length; i++)
            {
                try
                {
                    var seg = mapHandler.segments[i];
                    if (seg == null || seg.segmentCampfire == null) continue;

                    var fire = seg.segmentCampfire.GetComponentInChildren<Campfire>(true);
                    if (fire == null) continue;

                    output.Add(new CampfireSnapshot
                    {
                        segmentIndex = i,
                        campfireName = fire.name,
                        state = (int)fire.state,
                        beenBurningFor = fire.beenBurningFor,
                        advanceToSegment = (int)fire.advanceToSegment,
                        position = new Vector3Snapshot(fire.transform.position)
                    });
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"Could not snapshot campfire for segment {i}: {ex.Message}");
                }
            }
        }

        private void CaptureLuggageStates(List<LuggageSnapshot> output, List<Luggage>? prescannedLuggages = null)
        {
            if (output == null)
                return;

            var luggages = prescannedLuggages ?? new List<Luggage>(UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsInactive.Include, FindObjectsSortMode.None));

            foreach (var luggage in luggages)
            {
                if (luggage == null)
                    continue;

                try
                {
                    var snapshot = new LuggageSnapshot
                    {
                        objectName = NormalizeObjectName(luggage.name),
                        objectPath = BuildTransformPath(luggage.transform),
                        position = new Vector3Snapshot(luggage.transform.position),
                        state = GetLuggageState(luggage)
                    };

                    var respawnChest = luggage as RespawnChest;
                    if (respawnChest != null)
                    {
                        snapshot.isRespawnChest = true;
                        snapshot.respawnChestSpent = respawnChest.IsSpent;
                        snapshot.respawnChestRevivedPlayers = false;
                    }

                    output.Add(snapshot);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Failed to capture luggage state: " + ex.Message);
                }
            }
        }

        private void CaptureContainerStates(List<ContainerSnapshot> output, List<Luggage>? prescannedLuggages = null, List<MirageLuggage>? prescannedMirageLuggages = null)
        {
            if (output == null)
                return;

            output.Clear();

            var luggages = prescannedLuggages ?? new List<Luggage>(UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            foreach (var luggage in luggages)
            {
                if (luggage == null)
                    continue;

                try
                {
                    var row = new ContainerSnapshot
                    {
                        containerType = luggage.GetType().FullName,
                        objectName = NormalizeObjectName(luggage.name),
                        objectPath = BuildTransformPath(luggage.transform),
                        position = new Vector3Snapshot(luggage.transform.position),
                        state = GetLuggageState(luggage)
                    };

                    var respawnChest = luggage as RespawnChest;
                    if (respawnChest != null)
                    {
                        row.boolA = respawnChest.IsSpent;
                        row.boolB = false;
                    }

                    output.Add(row);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Failed to capture container state for '" + luggage.name + "': " + ex.Message);
                }
            }

            // Mirage Luggage does not inherit from Luggage, so capture it separately.
            var mirageLuggages = prescannedMirageLuggages ?? new List<MirageLuggage>(
                UnityEngine.Object.FindObjectsByType<MirageLuggage>(FindObjectsSortMode.None));

            foreach (var mirage in mirageLuggages)
            {
                if (mirage == null)
                    continue;

                try
                {
                    var row = new ContainerSnapshot
                    {
                        containerType = mirage.GetType().FullName,
                        objectName = NormalizeObjectName(mirage.name),
                        objectPath = BuildTransformPath(mirage.transform),
                        position = new Vector3Snapshot(mirage.transform.position),
                        state = GetMirageLuggageVisualState(mirage),
                        boolA = mirage.gameObject.activeSelf
                    };

                    output.Add(row);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Failed to capture MirageLuggage state: " + ex.Message);
                }
            }
        }

        private void CaptureGroundItems(List<GroundItemSnapshot> output, List<Item>? prescannedItems = null)
        {
            if (output == null)
                return;

            var items = prescannedItems ?? new List<Item>(UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None));

            foreach (var item in items)
            {
                if (!IsGroundItemCandidate(item))
                    continue;

                var t = item.transform;
                var snapshot = new GroundItemSnapshot
                {
                    itemId = item.itemID,
                    objectName = NormalizeObjectName(item.name),
                    objectPath = BuildTransformPath(t),
                    position = new Vector3Snapshot(t.position),
                    rotation = new Vector3Snapshot(t.eulerAngles),
                    velocity = item.rig != null ? new Vector3Snapshot(item.rig.linearVelocity) : new Vector3Snapshot(Vector3.zero),
                    angularVelocity = item.rig != null ? new Vector3Snapshot(item.rig.angularVelocity) : new Vector3Snapshot(Vector3.zero),
                    isKinematic = item.rig != null && item.rig.isKinematic
                };

                if (TryGetItemInstanceData(item, out ItemInstanceData itemData))
                    CaptureItemUsageData(itemData, snapshot);
                else if (ItemTotalUsesField != null)
                {
                    try
                    {
                        object? rawUses = ItemTotalUsesField.GetValue(item);
                        if (rawUses is int uses && uses >= 0)
                            snapshot.itemUses = uses;
                    }
                    catch
                    {
                    }
                }

                output.Add(snapshot);
            }
        }
        #endregion
    }
}
