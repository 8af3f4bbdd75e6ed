/*
 * Turns the current scene into serializable save rows for luggage-type containers and for loose
 * items lying in the world. Each method takes an optional prescanned list, so a caller that has
 * already searched the scene can reuse it; otherwise it runs its own scene search. Rows record the
 * type or item id, normalized name, transform path and position, plus a few extra fields per kind.
 * Container capture empties its output list before filling it, while ground item capture only
 * appends.
 */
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

        #region Snapshot Capture


        private void CaptureContainerStates(List<ContainerSnapshot> output, List<Luggage>? prescannedLuggages = null, List<MirageLuggage>? prescannedMirageLuggages = null)
        {
            if (output == null)
                return;

            // Any rows from an earlier capture are dropped, so the list holds only this pass.
            output.Clear();

            // Including inactive objects means disabled containers are recorded too.
            var luggages = prescannedLuggages ?? new List<Luggage>(UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            foreach (var luggage in luggages)
            {
                if (luggage == null)
                    continue;

                // Each row gets its own try block, so one failing container only logs a warning
                // and the rest are still captured.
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

                    // For a RespawnChest, boolA stores whether it is spent and boolB is always
                    // false. Other luggage keeps the default values of both flags.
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
                UnityEngine.Object.FindObjectsByType<MirageLuggage>(FindObjectsInactive.Include, FindObjectsSortMode.None));

            foreach (var mirage in mirageLuggages)
            {
                if (mirage == null)
                    continue;

                try
                {
                    // For mirage rows, boolA stores the object's own active flag. The search
                    // includes inactive objects, so a hidden mirage is still captured and saved as
                    // hidden.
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

            // This search uses the overload without FindObjectsInactive, which in Unity skips
            // inactive objects, so disabled items produce no rows.
            var items = prescannedItems ?? new List<Item>(UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None));

            foreach (var item in items)
            {
                if (!IsGroundItemCandidate(item))
                    continue;

                var t = item.transform;
                // When the item has no rigidbody, both velocities are saved as zero and
                // isKinematic as false.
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

                // Usage data comes from the item's instance data when that is available. Otherwise
                // the total-uses field is read by reflection.
                if (TryGetItemInstanceData(item, out ItemInstanceData itemData))
                    CaptureItemUsageData(itemData, snapshot);
                else if (ItemTotalUsesField != null)
                {
                    try
                    {
                        object? rawUses = ItemTotalUsesField.GetValue(item);
                        // Only a non-negative int is stored. Any other value, or an exception
                        // during reflection, leaves itemUses at its default.
                        if (rawUses is int uses && uses >= 0)
                            snapshot.itemUses = uses;
                    }
                    catch
                    {
                    }
                }

                // Rows are appended to whatever is already in output, so the caller must clear it
                // between captures.
                output.Add(snapshot);
            }
        }
        #endregion
    }
}
