/*
 * Finds, spawns and positions world objects described by save snapshots. It also reads, writes and
 * clears the player's backpack slot data, finds the live player that matches a saved player, and
 * keeps the save browser's file list up to date. Matching a world object first tries an exact
 * transform path and then the nearest candidate with the same normalized name inside a squared
 * radius. The list refresh reuses a cache of parsed entries keyed by full path and checked against
 * write time and length; BuildSaveListEntry also fills the save-name player cache as a side
 * effect. TryReadSaveEnvelope checks the format and replaces null collections, so a successful
 * read hands callers non-null lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace GarreLor;

public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
{
    /// <summary>
    /// Returns null for a null snapshot or a null or empty candidate list. When the saved path is
    /// non-blank, the first candidate whose transform path equals it, ignoring case, wins outright.
    /// Otherwise the nearest candidate with a matching normalized name inside maxDistanceSquared
    /// wins. Example: with a limit of 16 (4 units) and same-named candidates at squared distances 9
    /// and 20, the one at 9 is chosen; with only the one at 20, null is returned.
    /// </summary>
    private static T FindWorldObjectForSnapshot<T>(WorldObjectSnapshot snapshot, List<T> candidates, float maxDistanceSquared) where T : Component
    {
        if (snapshot == null || candidates == null || candidates.Count == 0)
            return null;

        // Exact path match first.
        if (!string.IsNullOrWhiteSpace(snapshot.objectPath))
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                T candidate = candidates[i];
                // Destroyed Unity objects compare equal to null, so stale entries in the list are
                // skipped here and in the loops below.
                if (candidate == null)
                    continue;

                if (!string.Equals(BuildTransformPath(candidate.transform), snapshot.objectPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                return candidate;
            }
        }

        // This is diagnostic only. It lists every candidate that passes the same name filter, with
        // its real distance, but it does not apply the distance cap, so the list can include
        // objects the fallback will reject.
        if (Instance != null && Instance.enableLogs)
        {
            string normalized = NormalizeObjectName(snapshot.objectName);
            List<string> dbgList = new List<string>();
            for (int i = 0; i < candidates.Count; i++)
            {
                T c = candidates[i];
                if (c == null)
                    continue;
                if (!string.IsNullOrWhiteSpace(normalized) && !string.Equals(NormalizeObjectName(c.name), normalized, StringComparison.OrdinalIgnoreCase))
                    continue;
                float d2 = (c.transform.position - snapshot.position.ToUnity()).sqrMagnitude;
                dbgList.Add($"'{BuildTransformPath(c.transform)}' (dist={Mathf.Sqrt(d2):F2})");
            }
            LogWarningIfEnabled($"[WorldObjectMatch] Exact path match failed for '{snapshot.kind ?? "?"}' snapshot at path '{snapshot.objectPath}' (name='{snapshot.objectName}'). Falling back to nearest-of-{dbgList.Count} within 4u: [{string.Join(", ", dbgList)}]");
        }

        T best = null;
        // Seeding the best distance with the limit means only candidates at or inside the radius
        // can win. The <= comparison lets a later candidate at an equal distance replace an
        // earlier one, so ties go to the last one in list order.
        float bestDistanceSquared = maxDistanceSquared;
        Vector3 target = snapshot.position.ToUnity();
        string normalizedName = NormalizeObjectName(snapshot.objectName);

        for (int i = 0; i < candidates.Count; i++)
        {
            T candidate = candidates[i];
            if (candidate == null)
                continue;

            // When the saved name normalizes to blank, this filter is skipped and any candidate in
            // range can match.
            if (!string.IsNullOrWhiteSpace(normalizedName) &&
                !string.Equals(NormalizeObjectName(candidate.name), normalizedName, StringComparison.OrdinalIgnoreCase))
                continue;

            float distanceSquared = (candidate.transform.position - target).sqrMagnitude;
            if (distanceSquared <= bestDistanceSquared)
            {
                bestDistanceSquared = distanceSquared;
                best = candidate;
            }
        }
        // Logged only when the fallback found something. A null result is returned without a
        // second message.
        if (Instance != null && Instance.enableLogs && best != null)
        {
            LogWarningIfEnabled($"[WorldObjectMatch] Fallback picked '{BuildTransformPath(best.transform)}' for saved path '{snapshot.objectPath}'.");
        }
        return best;
    }

    /// <summary>
    /// Runs only on the master client while in a Photon room, and only for a non-blank normalized
    /// name. It tries each networked prefab name in turn. A spawn that lacks T is destroyed through
    /// Photon, and an exception moves on to the next name. Only after both names fail does it copy
    /// a loaded prefab asset locally. Example: for the name Rope it tries 0_Items/Rope, then Rope,
    /// then a loaded asset.
    /// </summary>
    private static T TrySpawnWorldObjectFromSnapshot<T>(WorldObjectSnapshot snapshot) where T : Component
    {
        if (snapshot == null || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            return null;

        string normalizedName = NormalizeObjectName(snapshot.objectName);
        if (string.IsNullOrWhiteSpace(normalizedName))
            return null;

        Vector3 position = snapshot.position.ToUnity();
        // The saved rotation holds Euler angles in degrees, which is what Quaternion.Euler
        // expects.
        Quaternion rotation = Quaternion.Euler(snapshot.rotation.ToUnity());

        string[] candidateNames = new[]
        {
            "0_Items/" + normalizedName,
            normalizedName
        };

        for (int i = 0; i < candidateNames.Length; i++)
        {
            try
            {
                GameObject spawned = PhotonNetwork.Instantiate(candidateNames[i], position, rotation);
                if (spawned == null)
                    continue;

                T component = spawned.GetComponent<T>();
                if (component != null)
                    return component;

                // Destroying through Photon removes the networked instance for every client, not
                // just this one.
                PhotonNetwork.Destroy(spawned);
            }
            catch
            {
                // Try next prefab name candidate.
            }
        }

        GameObject localPrefab = FindLoadedPrefabForComponent<T>(normalizedName);
        if (localPrefab != null)
        {
            // Object.Instantiate creates the copy on this client only and does not register it
            // with Photon.
            GameObject localSpawn = UnityEngine.Object.Instantiate(localPrefab, position, rotation);
            if (localSpawn != null)
            {
                T component = localSpawn.GetComponent<T>();
                if (component != null)
                    return component;
            }
        }

        return null;
    }

    /// <summary>
    /// Does nothing if any argument is null. The position is set before the world-space Euler
    /// angles.
    /// </summary>
    private static void ApplyTransformSnapshot(Transform transform, Vector3Snapshot position, Vector3Snapshot rotation)
    {
        if (transform == null || position == null || rotation == null)
            return;

        transform.position = position.ToUnity();
        transform.eulerAngles = rotation.ToUnity();
    }

    /// <summary>
    /// FindObjectsOfTypeAll also returns loaded assets. Objects whose scene is invalid are treated
    /// as prefab assets, and scene instances are ignored. An exact normalized-name match, ignoring
    /// case, stops the scan at once. Otherwise the first object whose name contains the target, or
    /// is contained in it, is kept as a fallback. Example: for target Lamp, an asset named lamp is
    /// exact and LampBig is fuzzy.
    /// </summary>
    private static GameObject FindLoadedPrefabForComponent<T>(string prefabName) where T : Component
    {
        if (string.IsNullOrWhiteSpace(prefabName))
            return null;

        string target = NormalizeObjectName(prefabName);
        GameObject exact = null;
        GameObject fuzzy = null;

        GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
        foreach (GameObject go in all)
        {
            if (go == null)
                continue;
            // Skip scene instances; prefab assets live in an invalid scene.
            if (go.scene.IsValid())
                continue;

            // Quick reject: object must contain the required component type.
            if (go.GetComponent<T>() == null)
                continue;

            string candidate = NormalizeObjectName(go.name);
            if (string.Equals(candidate, target, StringComparison.OrdinalIgnoreCase))
            {
                exact = go;
                break;
            }
            // Only the first fuzzy hit in enumeration order is kept. Later fuzzy hits never
            // replace it, but a later exact hit still does.
            if (fuzzy == null && (candidate.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0
                || target.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                fuzzy = go;
            }
        }

        return exact ?? fuzzy;
    }

    /// <summary>
    /// Returns true only when the slot has instance data that contains a Backpack entry of type
    /// BackpackData. In every other case the out value is null.
    /// </summary>
    private static bool TryGetBackpackData(Player player, out BackpackData backpackData)
    {
        backpackData = null;
        if (player == null)
        {
            return false;
        }

        ItemInstanceData slotInstanceData = GetBackpackSlotInstanceData(player);
        if (slotInstanceData == null || slotInstanceData.data == null)
        {
            return false;
        }

        if (!slotInstanceData.data.TryGetValue(DataEntryKey.Backpack, out DataEntryValue value))
        {
            return false;
        }

        backpackData = value as BackpackData;
        return backpackData != null;
    }

    /// <summary>
    /// An ItemSlot is read directly. Any other slot type is read through reflection: first a
    /// property named data, then a field named data, each accepted only if its type can hold
    /// ItemInstanceData. A getter that throws falls through to the field lookup, and a field read
    /// that throws returns null.
    /// </summary>
    private static ItemInstanceData GetBackpackSlotInstanceData(Player player)
    {
        if (player == null || player.backpackSlot == null)
        {
            return null;
        }

        // Slot types other than ItemSlot are handled through reflection.
        if (player.backpackSlot is ItemSlot slot)
        {
            return slot.data;
        }

        object slotObject = player.backpackSlot;
        Type slotType = slotObject.GetType();

        // NonPublic is included so that private members are found as well.
        PropertyInfo dataProperty = slotType.GetProperty("data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (dataProperty != null && typeof(ItemInstanceData).IsAssignableFrom(dataProperty.PropertyType))
        {
            try
            {
                object dataValue = dataProperty.GetValue(slotObject);
                return dataValue as ItemInstanceData;
            }
            catch
            {
                // Fall through to field lookup.
            }
        }

        FieldInfo dataField = slotType.GetField("data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (dataField != null && typeof(ItemInstanceData).IsAssignableFrom(dataField.FieldType))
        {
            try
            {
                object dataValue = dataField.GetValue(slotObject);
                return dataValue as ItemInstanceData;
            }
            catch
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Mirrors GetBackpackSlotInstanceData for writing. The property is used only if it is
    /// writable. Returns true only when a value was actually assigned, and false for a null player
    /// or slot, no usable member, or a field write that throws.
    /// </summary>
    private static bool SetBackpackSlotInstanceData(Player player, ItemInstanceData instanceData)
    {
        if (player == null || player.backpackSlot == null)
        {
            return false;
        }

        // Slot types other than ItemSlot are handled through reflection.
        if (player.backpackSlot is ItemSlot slot)
        {
            slot.data = instanceData;
            return true;
        }

        object slotObject = player.backpackSlot;
        Type slotType = slotObject.GetType();

        PropertyInfo dataProperty = slotType.GetProperty("data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (dataProperty != null && dataProperty.CanWrite && typeof(ItemInstanceData).IsAssignableFrom(dataProperty.PropertyType))
        {
            try
            {
                dataProperty.SetValue(slotObject, instanceData);
                return true;
            }
            catch
            {
                // Fall through to field lookup.
            }
        }

        FieldInfo dataField = slotType.GetField("data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (dataField != null && typeof(ItemInstanceData).IsAssignableFrom(dataField.FieldType))
        {
            try
            {
                dataField.SetValue(slotObject, instanceData);
                return true;
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Prefers the slot's own parameterless EmptyOut, called directly on an ItemSlot or through
    /// reflection otherwise. If that method is missing or throws, the data is set to null instead,
    /// and the result of that fallback is ignored.
    /// </summary>
    private static void ClearBackpackSlot(Player player)
    {
        if (player == null || player.backpackSlot == null)
        {
            return;
        }

        if (player.backpackSlot is ItemSlot slot)
        {
            slot.EmptyOut();
            return;
        }

        object slotObject = player.backpackSlot;
        MethodInfo emptyOutMethod = slotObject.GetType().GetMethod("EmptyOut", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (emptyOutMethod != null)
        {
            try
            {
                emptyOutMethod.Invoke(slotObject, null);
                return;
            }
            catch
            {
                // Fall through to manual reset.
            }
        }

        SetBackpackSlotInstanceData(player, null);
    }

    /// <summary>
    /// Looks at every live Player object in unsorted order. A positive actor number is tried first
    /// against the owner of each PhotonView. If nothing matches, it falls back to the owner's
    /// nickname, ignoring case. Players without a PhotonView or an owner never match. Returns null
    /// when neither rule matches.
    /// </summary>
    private Player FindPlayer(PlayerSnapshot snapshot)
    {
        Player[] players = UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None);
        if (snapshot.actorNumber > 0)
        {
            Player actorMatch = players.FirstOrDefault(p =>
            {
                PhotonView view = GetPhotonView(p);
                Photon.Realtime.Player owner = view != null ? view.Owner : null;
                return owner != null && owner.ActorNumber == snapshot.actorNumber;
            });
            if (actorMatch != null)
            {
                return actorMatch;
            }
        }

        return players.FirstOrDefault(p =>
        {
            PhotonView view = GetPhotonView(p);
            Photon.Realtime.Player owner = view != null ? view.Owner : null;
            return owner != null && string.Equals(owner.NickName, snapshot.playerName, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Rebuilds saveEntries newest-first by UTC write time. Both lists are cleared first, so a
    /// missing directory leaves them empty. An exception leaves whatever was added before it, logs
    /// it, and shows a red status for 6 seconds.
    /// </summary>
    private void RefreshSaveFileList()
    {
        saveEntries.Clear();
        // Rebuild the save-name player cache alongside the entries.
        saveEntryPlayerNames.Clear();

        try
        {
            if (!EnsureSaveDirectoryReady(showMissingStatus: false))
            {
                return;
            }

            HashSet<string> seenPaths = new();
            foreach (FileInfo file in new DirectoryInfo(saveDirectory)
                .GetFiles(SaveFilePattern, SearchOption.TopDirectoryOnly)
                .OrderByDescending(file => file.LastWriteTimeUtc))
            {
                seenPaths.Add(file.FullName);

                // Reuse the parsed entry while the file is unchanged, so unchanged
                // files are not read and deserialized again.
                if (saveListEntryCache.TryGetValue(file.FullName, out var cached)
                    && cached.lastWrite == file.LastWriteTimeUtc
                    && cached.length == file.Length)
                {
                    saveEntries.Add(cached.entry);
                    if (cached.playerNames != null)
                        saveEntryPlayerNames[file.FullName] = cached.playerNames;
                    continue;
                }

                SaveListEntry entry = BuildSaveListEntry(file);
                // The player-name dictionary was cleared at the start of the refresh. The only
                // value that can exist here is the one BuildSaveListEntry just stored for a
                // compatible file, so incompatible files are cached with null names.
                saveEntryPlayerNames.TryGetValue(file.FullName, out List<string> cachedNames);
                saveListEntryCache[file.FullName] = (file.LastWriteTimeUtc, file.Length, entry, cachedNames);
                saveEntries.Add(entry);
            }

            // Drop cache entries for files that no longer exist.
            if (saveListEntryCache.Count > seenPaths.Count)
            {
                // Trailing separators are trimmed on both sides so that a folder path with or
                // without a final slash compares equal.
                string scannedFolder = (saveDirectory ?? string.Empty).TrimEnd('\\', '/');
                List<string> stale = saveListEntryCache.Keys
                    .Where(path => !seenPaths.Contains(path) &&
                                   // Only prune rows for the folder we just scanned —
                                   // entries for other browsed folders must stay.
                                   (string.Equals((Path.GetDirectoryName(path) ?? string.Empty).TrimEnd('\\', '/'),
                                                  scannedFolder, StringComparison.OrdinalIgnoreCase)
                                    || !File.Exists(path)))
                    .ToList();
                foreach (string path in stale)
                    saveListEntryCache.Remove(path);
            }

            // Reached only after a complete scan. An early return or an exception skips this step.
            PruneExpeditionNotesForLiveEntries();
        }
        catch (Exception ex)
        {
            if (enableLogs) Logger.LogError($"Failed to refresh save file list: {ex}");
            SetStatus(BuildSaveFailureStatus(ex), Color.red, 6f);
        }
    }

    /// <summary>
    /// The entry starts as incompatible with the reason "Unknown format". It becomes compatible
    /// only when pluginName matches exactly (ordinal, case-sensitive) and both metadata and a
    /// non-empty players list exist. Any read or parse exception turns into a "Corrupted JSON"
    /// reason with the exception type name. Blank metadata fields are filled in on the deserialized
    /// copy only; the file is never written.
    /// </summary>
    private SaveListEntry BuildSaveListEntry(FileInfo fileInfo)
    {
        SaveListEntry entry = new SaveListEntry
        {
            fileName = fileInfo.Name,
            fullPath = fileInfo.FullName,
            fileTime = fileInfo.LastWriteTime,
            fileSize = fileInfo.Length,
            isCompatible = false,
            incompatibilityReason = "Unknown format"
        };

        try
        {
            string rawJson = File.ReadAllText(fileInfo.FullName);
            JObject root = JObject.Parse(rawJson);
            // Records, for this path, whether the root has a tfaApocalypse key. It runs before the
            // format check, so files from other formats are marked as well.
            TfaApocalypse.Mark(fileInfo.FullName, root["tfaApocalypse"] != null);

            JToken pluginNameToken = root["pluginName"];
            string pluginName = pluginNameToken?.Value<string>();
            if (!string.Equals(pluginName, PluginName, StringComparison.Ordinal))
            {
                // A root with both a names key and a posX key is labelled legacy. Any other
                // mismatch is labelled foreign.
                bool looksLegacy = root["names"] != null && root["posX"] != null;
                entry.incompatibilityReason = looksLegacy
                    ? "Legacy save format (old/other plugin)"
                    : "Not a PEAK Expedition Save Manager file";
                return entry;
            }

            SaveEnvelope envelope = root.ToObject<SaveEnvelope>();
            if (envelope == null || envelope.metadata == null || envelope.players == null)
            {
                entry.incompatibilityReason = "Missing required save data";
                return entry;
            }

            if (envelope.players.Count == 0)
            {
                entry.incompatibilityReason = "Save has no player snapshots";
                return entry;
            }

            entry.isCompatible = true;
            entry.incompatibilityReason = null;
            entry.metadata = envelope.metadata;
            entry.metadata.currentSegmentName = NormalizeSegmentName(entry.metadata.currentSegmentName);

            // Null snapshots and blank names are dropped, so this list can be shorter than
            // playerCount.
            List<string> playerNames = envelope.players
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.playerName))
                .Select(p => p.playerName)
                .ToList();
            saveEntryPlayerNames[entry.fullPath] = playerNames;

            if (string.IsNullOrWhiteSpace(entry.metadata.saveName))
            {
                entry.metadata.saveName = StripPeaksaveExtension(fileInfo.Name);
            }

            // Example: a metadata playerCount of 0 with 3 player snapshots becomes 3.
            if (entry.metadata.playerCount <= 0)
            {
                entry.metadata.playerCount = envelope.players.Count;
            }

            if (entry.metadata.levelNumber == null)
            {
                entry.metadata.levelNumber = ParseLevelNumber(entry.metadata.levelName);
            }
        }
        catch (Exception ex)
        {
            entry.incompatibilityReason = $"Corrupted JSON: {ex.GetType().Name}";
        }

        return entry;
    }

    /// <summary>
    /// Applies the same format checks as BuildSaveListEntry but reports shorter reasons. The
    /// envelope can already be set when false is returned, for example when metadata is missing, so
    /// callers must go by the return value. On success, every collection in the envelope and in
    /// each non-null nested snapshot is non-null, and the reason stays empty.
    /// </summary>
    private static bool TryReadSaveEnvelope(string fullPath, out SaveEnvelope envelope, out string reason)
    {
        envelope = null;
        reason = string.Empty;

        if (!File.Exists(fullPath))
        {
            reason = "File not found";
            return false;
        }

        try
        {
            string rawJson = File.ReadAllText(fullPath);
            JObject root = JObject.Parse(rawJson);

            JToken pluginNameToken = root["pluginName"];
            string pluginName = pluginNameToken?.Value<string>();
            if (!string.Equals(pluginName, PluginName, StringComparison.Ordinal))
            {
                reason = "Wrong save format";
                return false;
            }

            envelope = root.ToObject<SaveEnvelope>();
            if (envelope == null || envelope.metadata == null || envelope.players == null)
            {
                reason = "Missing required save sections";
                return false;
            }

            if (envelope.players.Count == 0)
            {
                reason = "Save has no player snapshots";
                return false;
            }

            // Null entries inside the players, ground items, containers, luggage and world object
            // lists stay in place; the loops below just skip them. Only null temples are removed.
            envelope.campfires ??= new List<CampfireSnapshot>();
            envelope.luggageStates ??= new List<LuggageSnapshot>();
            envelope.containerStates ??= new List<ContainerSnapshot>();
            envelope.groundItems ??= new List<GroundItemSnapshot>();
            envelope.worldObjects ??= new List<WorldObjectSnapshot>();
            envelope.temples ??= new List<TempleSnapshot>();
            envelope.lavaRising ??= new List<LavaRisingSnapshot>();
            envelope.metadata.currentSegmentName = NormalizeSegmentName(envelope.metadata.currentSegmentName);

            for (int i = 0; i < envelope.players.Count; i++)
            {
                PlayerSnapshot player = envelope.players[i];
                if (player == null)
                    continue;

                player.velocity ??= new Vector3Snapshot();
                player.angularVelocity ??= new Vector3Snapshot();
                player.character ??= new CharacterSnapshot();
                player.character.checkpointFlagPaths ??= new List<string>();
                player.character.statuses ??= new List<CharacterStatusSnapshot>();
                player.inventory ??= new InventorySnapshot();
                player.inventory.mainSlots ??= new List<ItemSlotSnapshot>();
                player.inventory.backpackSlots ??= new List<ItemSlotSnapshot>();
                player.inventory.tempSlot ??= ItemSlotSnapshot.Empty();

                // The temp slot is set to an empty snapshot first, so it is never null when
                // normalized here.
                NormalizeSlotData(player.inventory.tempSlot);

                for (int slotIndex = 0; slotIndex < player.inventory.mainSlots.Count; slotIndex++)
                {
                    NormalizeSlotData(player.inventory.mainSlots[slotIndex]);
                }

                for (int slotIndex = 0; slotIndex < player.inventory.backpackSlots.Count; slotIndex++)
                {
                    NormalizeSlotData(player.inventory.backpackSlots[slotIndex]);
                }
            }

            for (int i = 0; i < envelope.groundItems.Count; i++)
            {
                GroundItemSnapshot item = envelope.groundItems[i];
                if (item == null)
                    continue;

                item.velocity ??= new Vector3Snapshot();
                item.angularVelocity ??= new Vector3Snapshot();
                item.dataEntries ??= new List<ItemDataEntrySnapshot>();
            }

            for (int i = 0; i < envelope.containerStates.Count; i++)
            {
                ContainerSnapshot container = envelope.containerStates[i];
                if (container == null)
                    continue;

                container.position ??= new Vector3Snapshot();
            }

            for (int i = 0; i < envelope.luggageStates.Count; i++)
            {
                LuggageSnapshot luggage = envelope.luggageStates[i];
                if (luggage == null)
                    continue;

                luggage.position ??= new Vector3Snapshot();
            }

            for (int i = 0; i < envelope.worldObjects.Count; i++)
            {
                WorldObjectSnapshot stand = envelope.worldObjects[i];
                if (stand == null)
                    continue;

                stand.floatListA ??= new List<float>();
            }

            // The loop runs backwards so that RemoveAt never shifts an index that is still to be
            // visited. Example: for [T0, null, T2], the null at index 1 is removed and index 0 is
            // then read unchanged.
            for (int i = envelope.temples.Count - 1; i >= 0; i--)
            {
                TempleSnapshot temple = envelope.temples[i];
                if (temple == null)
                {
                    envelope.temples.RemoveAt(i);
                    continue;
                }
                temple.columnPositions ??= new List<Vector3Snapshot>();
                temple.columnQuarterTurns ??= new List<int>();
                temple.arrowShooterActive ??= new List<bool>();
            }

            return true;
        }
        catch (JsonException)
        {
            reason = "Corrupted JSON";
            return false;
        }
        catch (Exception ex)
        {
            reason = ex.GetType().Name;
            return false;
        }
    }

    private static void NormalizeSlotData(ItemSlotSnapshot snapshot)
    {
        if (snapshot == null)
        {
            return;
        }

        snapshot.dataEntries ??= new List<ItemDataEntrySnapshot>();
    }

    /// <summary>
    /// Deletes the file, then the sidecar, then refreshes the list. If the file delete throws, the
    /// sidecar is left alone, the list is not refreshed and a red status is shown.
    /// </summary>
    private void TryDeleteSave(string fullPath)
    {
        try
        {
            File.Delete(fullPath);
            TfaBridge.DeleteSidecar(fullPath);
            RefreshSaveFileList();
            SetStatus("Deleted save file.", Color.yellow, 2.5f);
        }
        catch (Exception ex)
        {
            if (enableLogs) Logger.LogError($"Failed to delete save file '{fullPath}': {ex}");
            SetStatus("Delete failed.", Color.red, 3f);
        }
    }

    /// <summary>
    /// The group is taken from the entries of the last refresh, not from a new directory scan, and
    /// it matches the group key ignoring case. Each file is deleted on its own, so one failure is
    /// counted and the loop continues. The list is refreshed once at the end.
    /// </summary>
    private void TryDeleteExpedition(string prefix)
    {
        if (string.IsNullOrEmpty(prefix))
            return;

        List<SaveListEntry> group = saveEntries
            .Where(e => string.Equals(GetExpeditionGroupKey(e.fileName), prefix, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (group.Count == 0)
        {
            SetStatus("Expedition already gone.", Color.yellow, 2.5f);
            return;
        }

        int deleted = 0;
        int failed = 0;
        foreach (SaveListEntry entry in group)
        {
            try
            {
                File.Delete(entry.fullPath);
                TfaBridge.DeleteSidecar(entry.fullPath);
                deleted++;
            }
            catch (Exception ex)
            {
                failed++;
                if (enableLogs) Logger.LogError($"Failed to delete save file '{entry.fullPath}' while deleting expedition '{prefix}': {ex}");
            }
        }

        RefreshSaveFileList();

        if (failed == 0)
        {
            // Example: 3 deletions with no failures show "Deleted expedition (3 save files).", and
            // a single deletion shows "(1 save file)".
            SetStatus($"Deleted expedition ({deleted} save file{(deleted == 1 ? "" : "s")}).", Color.yellow, 2.5f);
        }
        else
        {
            SetStatus($"Deleted {deleted} file(s), {failed} failed.", Color.red, 3f);
        }
    }
}
