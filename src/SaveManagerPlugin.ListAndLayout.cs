/*
 * Scans the save folder into list rows, reads and repairs save envelopes for loading, deletes
 * single saves or whole expeditions, picks the scene a save should load into, and places players
 * who arrive after a load. RefreshSaveFileList fills saveEntries and saveEntryPlayerNames from a
 * cache keyed by full path. It calls BuildSaveListEntry only for files whose write time or size
 * changed. TryReadSaveEnvelope is the stricter reader used at load time, and it fills every absent
 * list so the restore code can loop without null checks. ResolveTargetScene sets
 * _lastResolvedSceneWasLiteral, which CheckLiveBiomeDiffersFromSave later reads together with
 * _loadUsedFallbackScene, and both late-arrival coroutines stop as soon as _loadGeneration moves
 * on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarreLor
{
	public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
	{
		/// <summary>
		/// Rebuilds saveEntries newest-first from the top level of the save folder, reusing cached
		/// rows whose last write time and length are unchanged. An exception stops the scan where
		/// it is and shows a red status, so the list can be partial.
		/// </summary>
		private void RefreshSaveFileList()
		{
			saveEntries.Clear();
            // The entries are rebuilt just below; carrying the names from the previous scan
            // would let the search field match files that just left the folder.
            saveEntryPlayerNames.Clear();
			try
			{
				// When the folder is not ready the list stays empty, because both collections were
				// cleared above.
				if (!EnsureSaveDirectoryReady(showStatus: false))
				{
					return;
				}
				// Every path found in this scan, used afterwards to tell current cache rows from
				// stale ones.
				HashSet<string> seenPaths = new HashSet<string>();
				FileInfo[] files = new DirectoryInfo(saveDirectory)
					.GetFiles(SaveFilePattern, SearchOption.TopDirectoryOnly)
					.OrderByDescending(file => file.LastWriteTimeUtc)
					.ToArray();
				foreach (FileInfo fileInfo in files)
				{
					seenPaths.Add(fileInfo.FullName);
					SaveListEntry entry;
					// A cache hit needs both the write time and the byte length to match, so a
					// rewrite that changes the size is still detected when the timestamps are
					// equal.
					if (saveListEntryCache.TryGetValue(fileInfo.FullName, out var cached)
						&& cached.lastWriteUtc == fileInfo.LastWriteTimeUtc
						&& cached.length == fileInfo.Length)
					{
						entry = cached.entry;
						// Cached names are null for rows that were not compatible, so those rows
						// add nothing for the search field.
						if (cached.players != null)
						{
							saveEntryPlayerNames[fileInfo.FullName] = cached.players;
						}
					}
					else
					{
						// For a compatible save, BuildSaveListEntry writes the player names into
						// saveEntryPlayerNames itself. They are read back here so the cache row
						// carries them on the next hit.
						entry = BuildSaveListEntry(fileInfo);
						List<string> names;
						saveEntryPlayerNames.TryGetValue(fileInfo.FullName, out names);
						saveListEntryCache[fileInfo.FullName] = (fileInfo.LastWriteTimeUtc, fileInfo.Length, entry, names);
					}
					saveEntries.Add(entry);
				}
				// Forget cache rows for files that are gone or that belong to the scanned folder
				// but were not seen; rows of other folders whose files still exist stay.
				if (saveListEntryCache.Count > seenPaths.Count)
				{
					// Trailing separators are trimmed on both sides so a folder written as
					// "Saves/" and a directory name "Saves" compare equal. The prune runs only
					// when the cache holds more rows than this scan saw, because every seen path
					// is already in the cache.
					string scannedFolder = (saveDirectory ?? string.Empty).TrimEnd('\\', '/');
					List<string> stale = saveListEntryCache.Keys
						.Where(path => !seenPaths.Contains(path)
							&& (string.Equals(
									(Path.GetDirectoryName(path) ?? string.Empty).TrimEnd('\\', '/'),
									scannedFolder,
									StringComparison.OrdinalIgnoreCase)
								|| !File.Exists(path)))
						.ToList();
					foreach (string path in stale)
					{
						saveListEntryCache.Remove(path);
					}
				}
				// Runs only once the full list is built, and it is skipped when the scan throws.
				PruneExpeditionNotesForLiveEntries();
			}
			catch (Exception ex)
			{
				if (enableLogs) Logger.LogError($"Failed to refresh save file list: {ex}");
				SetStatus(BuildSaveFailureStatus(ex), Color.red, 6f);
			}
		}

		/// <summary>
		/// Probes one file for the list. The row starts as incompatible with "Unknown format", and
		/// only a file whose pluginName equals PluginName and that has metadata and at least one
		/// player becomes compatible. Any read, parse or conversion failure keeps the row
		/// incompatible, with the exception type name in the reason, and nothing is thrown to the
		/// caller.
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
				// The whole file is read and parsed even for a list row, so every cache miss costs
				// a full read.
				JObject root = JObject.Parse(File.ReadAllText(fileInfo.FullName));
                // A save whose sidecar carries the apocalypse marker counts as an apocalypse save
                // even when its JSON lacks the tfaApocalypse section.
				TfaApocalypse.Mark(fileInfo.FullName, root["tfaApocalypse"] != null
					|| TfaBridge.SidecarHasApocalypse(fileInfo.FullName));
				// Marking happens before this check, so every parsed file gets a mark, including
				// files that turn out incompatible. The comparison is ordinal, so a pluginName
				// that differs only in case is rejected.
				JToken pluginNameToken = root["pluginName"];
				string pluginName = pluginNameToken != null ? pluginNameToken.Value<string>() : null;
				if (!string.Equals(pluginName, PluginName, StringComparison.Ordinal))
				{
					// A root with both names and posX is reported as the legacy layout, and any
					// other foreign JSON gets the generic reason.
					if (root["names"] != null && root["posX"] != null)
					{
						entry.incompatibilityReason = "Legacy save format (old/other plugin)";
					}
					else
					{
						entry.incompatibilityReason = "Not a PEAK Expedition Save Manager file";
					}
					return entry;
				}
				// A type mismatch during conversion throws here, and the catch below turns it into
				// a "Corrupted JSON" row.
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
				// The list row gets the same segment-name normalization that TryReadSaveEnvelope
				// applies.
				entry.metadata.currentSegmentName = NormalizeSegmentName(entry.metadata.currentSegmentName);
                // Remember the names now, while we already hold the envelope: the search field's
                // player match must not have to probe-load a row's file again later.
                List<string> namesForSearch = envelope.players
                    .Where(p => p != null && !string.IsNullOrWhiteSpace(p.playerName))
                    .Select(p => p.playerName)
                    .ToList();
                saveEntryPlayerNames[entry.fullPath] = namesForSearch;
				// Missing display fields are filled from other data: the file name without its
				// extension, the snapshot count, or a number parsed from levelName. For example,
				// playerCount 0 with three snapshots becomes 3.
				if (string.IsNullOrWhiteSpace(entry.metadata.saveName))
				{
					entry.metadata.saveName = StripPeaksaveExtension(fileInfo.Name);
				}
				if (entry.metadata.playerCount <= 0)
				{
					entry.metadata.playerCount = envelope.players.Count;
				}
				if (!entry.metadata.levelNumber.HasValue)
				{
					entry.metadata.levelNumber = ParseLevelNumber(entry.metadata.levelName);
				}
			}
			catch (Exception ex)
			{
				entry.incompatibilityReason = "Corrupted JSON: " + ex.GetType().Name;
			}
			return entry;
		}

		/// <summary>
		/// Strict load-time reader. It rejects a missing file, a foreign pluginName, missing
		/// sections or zero players, and gives a short reason for each. Otherwise it returns an
		/// envelope in which every list and nested snapshot that the restore code walks is
		/// non-null. Unlike BuildSaveListEntry, it does not touch the list cache or the search
		/// names.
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
				JObject root = JObject.Parse(File.ReadAllText(fullPath));
				JToken pluginNameToken = root["pluginName"];
				string pluginName = pluginNameToken != null ? pluginNameToken.Value<string>() : null;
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
				// Saves written without these sections deserialize them as null. Empty lists
				// replace them so the restore loops simply do nothing.
				if (envelope.campfires == null)
				{
					envelope.campfires = new List<CampfireSnapshot>();
				}
				if (envelope.luggageStates == null)
				{
					envelope.luggageStates = new List<LuggageSnapshot>();
				}
				if (envelope.containerStates == null)
				{
					envelope.containerStates = new List<ContainerSnapshot>();
				}
				if (envelope.groundItems == null)
				{
					envelope.groundItems = new List<GroundItemSnapshot>();
				}
				if (envelope.worldObjects == null)
				{
					envelope.worldObjects = new List<WorldObjectSnapshot>();
				}
				if (envelope.temples == null)
				{
					envelope.temples = new List<TempleSnapshot>();
				}
                if (envelope.lavaRising == null)
                {
                    envelope.lavaRising = new List<LavaRisingSnapshot>();
                }
				envelope.metadata.currentSegmentName = NormalizeSegmentName(envelope.metadata.currentSegmentName);
				// Null players are left in the list and skipped. Only present players get their
				// velocity, character, status and inventory fields defaulted.
				for (int i = 0; i < envelope.players.Count; i++)
				{
					PlayerSnapshot player = envelope.players[i];
					if (player == null)
					{
						continue;
					}
					if (player.velocity == null)
					{
						player.velocity = new Vector3Snapshot();
					}
					if (player.angularVelocity == null)
					{
						player.angularVelocity = new Vector3Snapshot();
					}
					if (player.character == null)
					{
						player.character = new CharacterSnapshot();
					}
					if (player.character.checkpointFlagPaths == null)
					{
						player.character.checkpointFlagPaths = new List<string>();
					}
					if (player.character.statuses == null)
					{
						player.character.statuses = new List<CharacterStatusSnapshot>();
					}
					if (player.inventory == null)
					{
						player.inventory = new InventorySnapshot();
					}
					if (player.inventory.mainSlots == null)
					{
						player.inventory.mainSlots = new List<ItemSlotSnapshot>();
					}
					if (player.inventory.backpackSlots == null)
					{
						player.inventory.backpackSlots = new List<ItemSlotSnapshot>();
					}
					// A missing temp slot becomes ItemSlotSnapshot.Empty() rather than null, so it
					// can be normalized and applied like any other slot.
					if (player.inventory.tempSlot == null)
					{
						player.inventory.tempSlot = ItemSlotSnapshot.Empty();
					}
					NormalizeSlotData(player.inventory.tempSlot);
					for (int j = 0; j < player.inventory.mainSlots.Count; j++)
					{
						NormalizeSlotData(player.inventory.mainSlots[j]);
					}
					for (int j = 0; j < player.inventory.backpackSlots.Count; j++)
					{
						NormalizeSlotData(player.inventory.backpackSlots[j]);
					}
				}
				// Ground, container, luggage and world-object lists keep their null entries; only
				// present entries get defaults.
				for (int i = 0; i < envelope.groundItems.Count; i++)
				{
					GroundItemSnapshot ground = envelope.groundItems[i];
					if (ground == null)
					{
						continue;
					}
					if (ground.velocity == null)
					{
						ground.velocity = new Vector3Snapshot();
					}
					if (ground.angularVelocity == null)
					{
						ground.angularVelocity = new Vector3Snapshot();
					}
					if (ground.dataEntries == null)
					{
						ground.dataEntries = new List<ItemDataEntrySnapshot>();
					}
				}
				for (int i = 0; i < envelope.containerStates.Count; i++)
				{
					ContainerSnapshot container = envelope.containerStates[i];
					if (container != null && container.position == null)
					{
						container.position = new Vector3Snapshot();
					}
				}
				for (int i = 0; i < envelope.luggageStates.Count; i++)
				{
					LuggageSnapshot luggage = envelope.luggageStates[i];
					if (luggage != null && luggage.position == null)
					{
						luggage.position = new Vector3Snapshot();
					}
				}
				for (int i = 0; i < envelope.worldObjects.Count; i++)
				{
					WorldObjectSnapshot worldObject = envelope.worldObjects[i];
					if (worldObject != null && worldObject.floatListA == null)
					{
						worldObject.floatListA = new List<float>();
					}
				}
				// Temples are walked backwards because null entries are removed, and a forward
				// loop would skip the element after each removal. For example, in [A, null, B] the
				// null at index 1 is removed after B has already been visited.
				for (int i = envelope.temples.Count - 1; i >= 0; i--)
				{
					TempleSnapshot temple = envelope.temples[i];
					if (temple == null)
					{
						envelope.temples.RemoveAt(i);
						continue;
					}
					if (temple.columnPositions == null)
					{
						temple.columnPositions = new List<Vector3Snapshot>();
					}
					if (temple.columnQuarterTurns == null)
					{
						temple.columnQuarterTurns = new List<int>();
					}
					if (temple.arrowShooterActive == null)
					{
						temple.arrowShooterActive = new List<bool>();
					}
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

		/// <summary>
		/// Gives a slot an empty data-entry list. Null slots are ignored.
		/// </summary>
		private static void NormalizeSlotData(ItemSlotSnapshot snapshot)
		{
			if (snapshot != null && snapshot.dataEntries == null)
			{
				snapshot.dataEntries = new List<ItemDataEntrySnapshot>();
			}
		}

		/// <summary>
		/// Deletes the save, then its sidecar, then rescans so the list drops the row. If
		/// File.Delete throws, the sidecar is kept and the list is not refreshed.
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
		/// Deletes every listed save whose expedition group key equals prefix, ignoring case.
		/// Failures are counted per file, so one file that cannot be deleted does not stop the
		/// rest, and the list is rescanned once at the end. For example, three files with one
		/// failure give "Deleted 2 file(s), 1 failed."
		/// </summary>
		private void TryDeleteExpedition(string prefix)
		{
			if (string.IsNullOrEmpty(prefix))
			{
				return;
			}
			// Only rows already in saveEntries are matched, so files added to the folder since the
			// last refresh are not deleted.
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
				SetStatus($"Deleted expedition ({deleted} save file{(deleted == 1 ? "" : "s")}).", Color.yellow, 2.5f);
			}
			else
			{
				SetStatus($"Deleted {deleted} file(s), {failed} failed.", Color.red, 3f);
			}
		}
		/// <summary>
		/// Builds an ordered list of scene candidates and returns the first one that
		/// CanUseSceneCandidate accepts for the active scene, or an empty string when none is
		/// usable. The order is sceneName, levelName, Level_N from levelNumber, and then the level
		/// derived from dailyLevelIndex. A duplicate keeps the position where it first appeared.
		/// </summary>
		private static string ResolveTargetScene(SaveMetadata metadata)
		{
			if (metadata == null)
				return string.Empty;
			List<string> orderedCandidates = new List<string>();
			HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			Scene activeScene = SceneManager.GetActiveScene();
			string activeSceneName = activeScene.name;

			// Trims each name and drops blank or already-seen ones. The set ignores case, so
			// "Level_3" and "level_3 " count once.
			void AddCandidate(string candidate)
			{
				if (string.IsNullOrWhiteSpace(candidate))
					return;
				string normalized = candidate.Trim();
				if (!seen.Add(normalized))
					return;
				orderedCandidates.Add(normalized);
			}

			AddCandidate(metadata.sceneName);
			AddCandidate(metadata.levelName);
            // The level number gives a Level_N candidate for saves whose scene fields are blank.
            if (metadata.levelNumber.HasValue)
            {
                AddCandidate($"Level_{metadata.levelNumber.Value}");
            }
            // Candidates before this index come from the save's own fields, and
            // _lastResolvedSceneWasLiteral records whether the chosen candidate is one of them.
            int literalCandidateCount = orderedCandidates.Count;
            // Reset before resolving, so a resolution that finds nothing, or that picks the
            // derived level, never keeps a value from an earlier load.
            _lastResolvedSceneWasLiteral = false;
			if (metadata.dailyLevelIndex.HasValue)
			{
				try
				{
                    // dailyLevelIndex plus the debug offset is a level index
					int helperLevelIndex = metadata.dailyLevelIndex.Value + NextLevelService.debugLevelIndexOffset;
					// Any exception from here on, for example with MapBaker.Instance not yet set,
					// only drops the derived candidate.
					string derivedLevel = MapBaker.Instance.GetLevel(helperLevelIndex);
                    // Accept the index-derived level only if the biome its scene belongs to is the
                    // save's biome. Some plugins hold a biome out of the level pool, so the pool
                    // shifts and the same index now points at an unrelated level.
                    MapBaker baker = MapBaker.Instance;
                    // The biome is read by the level number parsed from the derived name when that
                    // number fits BiomeIDs, and by the raw index otherwise. For example, "Level_5"
                    // with eight BiomeIDs reads BiomeIDs[5], while an unparseable name gives -1
                    // and falls back to GetBiomeID(helperLevelIndex).
                    int liveLevelIndex = ParseLevelNumber(derivedLevel).GetValueOrDefault(-1);
                    string derivedBiome = (liveLevelIndex >= 0 && baker.BiomeIDs != null && liveLevelIndex < baker.BiomeIDs.Count)
                        ? baker.BiomeIDs[liveLevelIndex]
                        : baker.GetBiomeID(helperLevelIndex);
					bool biomeMatches = IndexDerivedLevelIsBestMatch(derivedLevel, metadata, derivedBiome, out string verdict);
                    LogInfoIfEnabled("[LoadDiag] dailyLevelIndex-derived '" + derivedLevel + "': " + verdict);
					// When added, the derived level always follows the literal candidates, so it
					// is used only when none of them is usable.
					if (biomeMatches)
                    {
                        AddCandidate(derivedLevel);
                    }
                    else
                    {
                        LogWarningIfEnabled("[LoadDiag] Skipping dailyLevelIndex-derived scene '" + derivedLevel + "' for save '" + metadata.saveName
                            + "' - biome mismatch (saved biomeId='" + metadata.biomeId + "', currently resolves to '" + derivedBiome
                            + "'). The level pool likely changed since this save was made (e.g. biomes put on hold), so this candidate can no longer be trusted.");
                    }
				}
				catch (Exception ex)
				{
					LogWarningIfEnabled("[LoadDiag] Could not resolve dailyLevelIndex-derived scene: " + ex.Message);
				}
			}
            string resolved = string.Empty;
            LogInfoIfEnabled($"[LoadDiag] Scene resolution for '{metadata.saveName}': sceneName='{metadata.sceneName}', levelName='{metadata.levelName}', levelNumber={(metadata.levelNumber.HasValue ? metadata.levelNumber.Value.ToString() : "-")}, dailyLevelIndex={(metadata.dailyLevelIndex.HasValue ? metadata.dailyLevelIndex.Value.ToString() : "-")}, biomeId='{metadata.biomeId}', activeScene='{activeSceneName}', candidates={orderedCandidates.Count}.");
            // Every candidate is tested and logged even after one is chosen, so the log shows all
            // of them, and the first usable one wins.
            foreach (string candidate in orderedCandidates)
            {
                bool usable = CanUseSceneCandidate(candidate, activeSceneName);
                LogInfoIfEnabled($"[LoadDiag]   candidate '{candidate}': usable={usable}, CanStreamedLevelBeLoaded={Application.CanStreamedLevelBeLoaded(candidate)}");
                if (usable && resolved.Length == 0)
                {
                    resolved = candidate;
                    // For example, with candidates [sceneName, Level_4, derived],
                    // literalCandidateCount is 2, so choosing the derived one at index 2 leaves
                    // the flag false.
                    _lastResolvedSceneWasLiteral = orderedCandidates.IndexOf(candidate) < literalCandidateCount;
                }
            }
            if (resolved.Length == 0)
            {
                LogInfoIfEnabled("[LoadDiag]   no candidate is loadable right now. Scenes in the currently loaded asset bundles:");
                LogLoadedBundleScenes();
            }
            return resolved;
		}

        /// <summary>
        /// Log every scene in every currently-loaded AssetBundle. When a save cannot be loaded, this
        /// shows exactly which scene names DO exist in the running level pool, so we can tell whether
        /// the save's scene was really missing or was just not in our candidate list (and which
        /// bundle/mod bundled it).
        /// </summary>
        private static void LogLoadedBundleScenes()
        {
            // AssetBundle is reached through reflection. Each step that cannot be resolved logs a
            // line and returns, or falls back to "?" for a bundle name. Any exception becomes a
            // single warning.
            try
            {
                System.Type abType = System.Type.GetType("UnityEngine.AssetBundle, UnityEngine.AssetBundleModule");
                if (abType == null) { LogInfoIfEnabled("[LoadDiag]   (AssetBundle type not available for diagnostics)"); return; }

                MethodInfo getAll = abType.GetMethod("GetAllLoadedAssetBundles", BindingFlags.Public | BindingFlags.Static);
                IEnumerable bundles = getAll != null ? getAll.Invoke(null, null) as IEnumerable : null;
                if (bundles == null) { LogInfoIfEnabled("[LoadDiag]   (could not list loaded asset bundles)"); return; }

                PropertyInfo nameProp = abType.GetProperty("name");
                MethodInfo getScenePaths = abType.GetMethod("GetAllScenePaths");

                int count = 0;
                foreach (object bundle in bundles)
                {
                    count++;
                    string bundleName = nameProp != null ? (nameProp.GetValue(bundle) as string) : null;
                    if (bundleName == null) bundleName = "?";

                    string[] scenePaths = getScenePaths != null ? getScenePaths.Invoke(bundle, null) as string[] : null;
                    string sceneList;
                    if (scenePaths == null || scenePaths.Length == 0)
                    {
                        sceneList = "(no scenes)";
                    }
                    else
                    {
                        string[] names = scenePaths.Select(path => System.IO.Path.GetFileNameWithoutExtension(path)).ToArray();
                        // Only the first 80 scene names of a bundle are joined, while the count in
                        // the message is the full total.
                        sceneList = string.Join(", ", names.Take(80));
                    }
                    LogInfoIfEnabled($"[LoadDiag]   loaded asset bundle '{bundleName}' ({(scenePaths != null ? scenePaths.Length : 0)} scenes): {sceneList}");
                }

                if (count == 0)
                {
                    LogInfoIfEnabled("[LoadDiag]   no asset bundles are loaded.");
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[LoadDiag] Could not list loaded asset bundles: " + ex.Message);
            }
        }

        /// <summary>
        /// Compare the save's biome with the biome of the level we actually loaded. Logs the result
        /// for diagnosis and, if they differ, shows a toast so players know what happened.
        /// </summary>
        /// <returns>true when the live biome differs from the save's biome.</returns>
        private bool CheckLiveBiomeDiffersFromSave(SaveMetadata metadata)
        {
            try
            {
                // Uses the first MapHandler found in the loaded scenes. With none yet, or with no
                // metadata, the check reports no mismatch and shows no toast.
                MapHandler mh = UnityEngine.Object.FindFirstObjectByType<MapHandler>();
                if (mh == null || metadata == null)
                    return false;

                string saved = ToDisplaySegmentName(metadata.currentSegmentName, metadata.biomeId);
                // A citadel segment may come back without a display label; name it from the segment.
                if (string.IsNullOrEmpty(saved)
                    && !string.IsNullOrEmpty(metadata.currentSegmentName)
                    && metadata.currentSegmentName.IndexOf("Citadel", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    saved = "Citadel";
                }
                // Normalize the label so both sides compare alike.
                saved = CanonicalBiomeLabel(saved);

                var curBiome = mh.GetCurrentBiome();
                // A live Mesa biome is labelled Citadel, the same label the saved side uses for
                // citadel segments.
                string live = CanonicalBiomeLabel(curBiome == Biome.BiomeType.Mesa ? "Citadel" : curBiome.ToString());
                string all = mh.biomes != null ? string.Join(",", mh.biomes) : "?";

                // One scene can hold several biomes, so the full per-level biome list is logged too.
                string loadedScene = SceneManager.GetActiveScene().name;
                // Both diagnostics run on every check, whether or not a mismatch follows.
                RecordLevelBiomes(loadedScene, mh);
                LogBiomeIdAlignmentDiagnostic(loadedScene, mh);
                // When the scene came from the save's own scene fields and no fallback scene was
                // used, the loaded level is the save's level, so a label difference is no mismatch.
                bool sameLevelAsSave = _lastResolvedSceneWasLiteral && !_loadUsedFallbackScene;
                // No mismatch is reported when the saved label is empty, so a save without a
                // segment or biome never warns.
                bool mismatch = !sameLevelAsSave && !string.IsNullOrEmpty(saved) && !string.Equals(saved, live, StringComparison.OrdinalIgnoreCase);

                Logger.LogInfo($"[BiomeCheck] Saved biome '{(string.IsNullOrEmpty(saved) ? "?" : saved)}' (biomeId '{metadata.biomeId}'), live biome '{live}', live level biomes [{all}], mismatch={mismatch} (same level as the save={sameLevelAsSave}).");

                if (mismatch)
                {
                    ShowToast("Biome mismatch: this save was made in " + saved + ", but this level's segment is " + live + ". The map layout differs from the save, so every saved position is checked for ground first (anyone without ground is placed next to the host)." + (_loadUsedFallbackScene ? " The level cache now knows this level - load the save again to try a better-matching one." : ""), new Color(1f, 0.6f, 0.2f), 12f);
                }

                // Callers get true only when the toast above was shown.
                return mismatch;
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[BiomeCheck] Failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Scans Character.AllCharacters for the character whose PhotonView owner has the same
        /// ActorNumber. Returns null while that player's character has not spawned.
        /// </summary>
        private static Character FindCharacterForPhotonPlayer(Photon.Realtime.Player livePlayer)
        {
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null) continue;
                PhotonView view = GetPhotonView(c);
                Photon.Realtime.Player owner = view != null ? view.Owner : null;
                if (owner != null && owner.ActorNumber == livePlayer.ActorNumber)
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Where players are placed next to the host: the host's warp target when one is set,
        /// otherwise the host's current position.
        /// </summary>
        private Vector3 GetHostPlacementAnchor()
        {
            // Without a local character the anchor is the world origin, unless a warp target is
            // set.
            Character local = Character.localCharacter;
            Vector3 current = local != null ? local.transform.position : Vector3.zero;
            return _hostWarpTarget ?? current;
        }

        /// <summary>
        /// Place a player in a ring around the host; spread slots keep two placements from
        /// stacking in the same spot, and the ground search snaps each one onto real ground.
        /// </summary>
        private void PlaceCharacterNextToHost(Character character, string playerName, int slot, int slotCount)
        {
            Vector3 anchor = GetHostPlacementAnchor();
            // Slot i of n sits at 360/n × i degrees around the anchor, at a fixed horizontal
            // distance and 0.3 higher. For example, slot 2 of 3 lies at 240 degrees, and slotCount
            // 0 is treated as 1.
            float angle = (360f / Mathf.Max(1, slotCount)) * slot * Mathf.Deg2Rad;
            Vector3 target = anchor + new Vector3(Mathf.Cos(angle) * 1.5f, 0.3f, Mathf.Sin(angle) * 1.5f);
            // When the ground search finds nothing, the unadjusted ring point is used.
            if (TryFindSafePlayerPosition(target, playerName, out Vector3 safe))
            {
                target = safe;
            }
            WarpCharacterTo(character, target, playerName);
            // The name is recorded so PlaceWhenReadyRoutine never places the same player twice.
            _placedNextToHostNames.Add(playerName);
            Logger.LogInfo($"[PlaceAtHost] Placed '{playerName}' at {target:F2} next to the host ({anchor:F2}).");
        }

        /// <summary>
        /// Polls for up to 15 minutes. The coroutine ends on any new load and the moment its
        /// player leaves the room.
        /// </summary>
        private IEnumerator PlaceWhenReadyRoutine(Photon.Realtime.Player livePlayer, int generation)
        {
            // The limit uses realtimeSinceStartup, so a paused game or a timeScale of zero does
            // not stretch it.
            float deadline = Time.realtimeSinceStartup + 900f;
            while (Time.realtimeSinceStartup < deadline && generation == _loadGeneration)
            {
                bool stillInRoom = false;
                // A failure while reading PlayerList counts as the player having left, and the
                // routine ends.
                try
                {
                    stillInRoom = PhotonNetwork.PlayerList.Any(p => p != null && p.ActorNumber == livePlayer.ActorNumber);
                }
                catch (Exception)
                {
                }
                if (!stillInRoom)
                {
                    yield break;
                }
                Character character = FindCharacterForPhotonPlayer(livePlayer);
                // A character that is still warping is left alone and checked again a second
                // later.
                if (character != null && !character.warping)
                {
                    // A short grace period first: the player may still be mid-fall onto the
                    // level from its scene spawn, and yanking the body underneath it mid-step
                    // looks like a physics glitch.
                    yield return new WaitForSecondsRealtime(1.5f);
                    if (generation != _loadGeneration)
                    {
                        yield break;
                    }
                    // The character is looked up again after the wait, since it may have despawned
                    // in the meantime.
                    character = FindCharacterForPhotonPlayer(livePlayer);
                    if (character != null
                        && !_placedNextToHostNames.Contains(livePlayer.NickName))
                    {
                        _lateHostPlacements++;
                        // _lateHostPlacements counts the late placements made so far, and each new
                        // arrival takes slot k of k+1. For example, the first late joiner gets
                        // slot 1 of 2, which is 180 degrees around the host.
                        PlaceCharacterNextToHost(character, livePlayer.NickName, _lateHostPlacements, _lateHostPlacements + 1);
                        ShowToast($"{livePlayer.NickName} joined and was placed next to the host.", Color.green, 8f);
                    }
                    // Once a character has been found the routine ends, placed or not, so a player
                    // whose name is already recorded is skipped for good.
                    yield break;
                }
                yield return new WaitForSecondsRealtime(1f);
            }
        }

        /// <summary>
        /// Waits up to the same 900 seconds for a player from the save to appear with a character
        /// that is not warping. It then restores that player from the snapshot after a fixed
        /// two-second grace. A FindPlayer failure counts as not found yet and is retried each
        /// second, and a new load ends the wait.
        /// </summary>
        private IEnumerator LateSavedPlayerRoutine(PlayerSnapshot snapshot, int generation)
        {
            float deadline = Time.realtimeSinceStartup + 900f;
            while (Time.realtimeSinceStartup < deadline && generation == _loadGeneration)
            {
                Player player = null;
                try
                {
                    player = FindPlayer(snapshot);
                }
                catch (Exception)
                {
                }
                if (player != null
                    && player.character != null
                    && !player.character.warping)
                {
                    // Grace like the placement path: the arrival is likely still mid-fall
                    // onto the level when the load completes.
                    yield return new WaitForSecondsRealtime(2f);
                    if (generation != _loadGeneration)
                    {
                        yield break;
                    }
                    Logger.LogInfo($"[LatePlayer] '{snapshot.playerName}' joined after the load - restoring them from the save.");
                    yield return StartCoroutine(ApplyPlayerSnapshotRoutine(player, snapshot));
                    // The toast appears only after ApplyPlayerSnapshotRoutine has run to its end.
                    ShowToast($"{snapshot.playerName} joined and was placed where the save says.", Color.green, 8f);
                    yield break;
                }
                yield return new WaitForSecondsRealtime(1f);
            }
        }

        internal bool UiGetTransportNonSavedPlayers()
        {
            // With no config entry bound, the setting reads as true.
            return transportNonSavedPlayers == null || transportNonSavedPlayers.Value;
        }

        internal void UiSetTransportNonSavedPlayers(bool value)
        {
            // With no config entry bound, the value is dropped.
            if (transportNonSavedPlayers != null)
            {
                transportNonSavedPlayers.Value = value;
            }
        }

        /// <summary>
        /// Fill one id slot with a biome name, or null if the letter cannot belong to that slot.
        /// </summary>
        private static string TypeFromIdLetter(int slot, char letter)
        {
            // Slot 0 is always Shore, whatever the letter. Slots 1 to 3 each accept two letters,
            // compared without case, and any other slot or letter gives null. For example, slot 2
            // with 'a' gives Alpine.
            letter = char.ToUpperInvariant(letter);
            switch (slot)
            {
                case 0:
                    return "Shore";
                case 1:
                    if (letter == 'R') return "Roots";
                    if (letter == 'T') return "Tropics";
                    return null;
                case 2:
                    if (letter == 'M') return "Mesa";
                    if (letter == 'A') return "Alpine";
                    return null;
                case 3:
                    if (letter == 'S') return "Swamp";
                    if (letter == 'V') return "Volcano";
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Describe a level's biome types: each slot with a variant other than "None" appears as
        /// "Type/Variant", and the variant text is recorded per biome label in variantByBiome.
        /// </summary>
        internal static string DescribeLevelBiomesWithVariants(
            MapBaker baker,
            int levelIndex,
            IEnumerable<string> types,
            out Dictionary<string, string> variantByBiome)
        {
            // Pairs each type with the variant at the same index in
            // selectedBiomes[levelIndex].variantNames. A null baker, an out-of-range index or a
            // short variant list leaves the types without variants, and a null type appears as
            // "?".
            variantByBiome = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] typeArray = types.ToArray();
            MapBaker.BiomeResult biomeResult = (baker != null && baker.selectedBiomes != null && levelIndex >= 0 && levelIndex < baker.selectedBiomes.Count)
                ? baker.selectedBiomes[levelIndex]
                : null;
            List<string> pieces = new List<string>(typeArray.Length);
            for (int i = 0; i < typeArray.Length; i++)
            {
                string rawType = typeArray[i] ?? "?";
                string variantText = string.Empty;
                if (biomeResult != null && biomeResult.variantNames != null && i < biomeResult.variantNames.Count)
                {
                    string rawVariant = biomeResult.variantNames[i];
                    if (!string.IsNullOrWhiteSpace(rawVariant) && !rawVariant.Trim().Equals("None", StringComparison.OrdinalIgnoreCase))
                    {
                        string biomeLabel = VariantBiomeLabel(rawType);
                        // BuildVariantText gets a single tagged key of the form
                        // MapBaker|Slot{i}|{variant}. When it returns nothing, PrettyVariantName
                        // of the raw variant is used instead.
                        variantText = BuildVariantText(biomeLabel, new List<string> { "MapBaker|Slot" + i + "|" + rawVariant.Trim() });
                        if (string.IsNullOrEmpty(variantText))
                        {
                            variantText = PrettyVariantName(rawVariant);
                        }
                        // A later slot with the same biome label overwrites the earlier entry.
                        variantByBiome[biomeLabel] = variantText;
                    }
                }
                pieces.Add(variantText.Length > 0 ? rawType + "/" + variantText : rawType);
            }
            return string.Join(", ", pieces);
        }
    }
}
