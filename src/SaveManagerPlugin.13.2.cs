/*
 * Finds level scenes and biome orders, and picks where warped players land when a saved run is
 * restored. EnsureLevelSceneAvailableRoutine is a coroutine: when a level scene cannot be loaded
 * yet, it asks MapBundleService for the bundle that covers the level's number and polls until the
 * scene becomes loadable, then reports the outcome through lastEnsureSceneOk. Biome orders come
 * from an embedded text table overlaid with a JSON cache file in the config folder.
 * TickLevelCacheRecorder periodically compares the live MapHandler order against that cache, and
 * RecordLevelBiomes rewrites the file with every entry that differs from the table.
 * TryGetExpectedBiome and CachedLevelMatchesSave use the merged cache to judge whether a level
 * fits a save's segment, while ResolveWarpTarget, HasSupportBeneath and TryGetSegmentSafeSpawn
 * choose a landing point.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Core.Serizalization;
using Zorro.UI;
using System.IO;
using UnityEngine.EventSystems;

namespace GarreLor {
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback {
        /// <summary>
        /// The path is rebuilt on each access and points straight into the BepInEx config folder,
        /// so GetLevelBiomeCache and RecordLevelBiomes always read and write the same file.
        /// </summary>
        private static string LevelCachePath => Path.Combine(Paths.ConfigPath, LevelCacheFileName);

        /// <summary>
        /// An iterator cannot return a value, so callers read lastEnsureSceneOk after the coroutine
        /// ends; it is reset first so a true left over from an earlier call never passes for this
        /// scene.
        /// </summary>
        private System.Collections.IEnumerator EnsureLevelSceneAvailableRoutine(string sceneName) {
            lastEnsureSceneOk = false;
            // The scene is already loadable, for example because its bundle was loaded earlier, so
            // the coroutine finishes at once with the flag set.
            if (UnityEngine.Application.CanStreamedLevelBeLoaded(sceneName)) {
                lastEnsureSceneOk = true;
                yield break;
            }

            // The level number picks the bundle; a name with no number leaves the flag false and
            // loads nothing.
            int? levelNumber = ParseLevelNumber(sceneName);
            if (!levelNumber.HasValue) {
                Logger.LogWarning($"[LoadDiag] Cannot work out a level number from '{sceneName}' to load its asset bundle.");
                yield break;
            }

            MapBundleService.MapBundleData bundle = null;
            // The try covers only the lookup and holds no yield, since C# forbids yield return
            // inside a try that has a catch. A thrown lookup or load is logged and then handled
            // like a missing bundle instead of ending the coroutine with an exception.
            try {
                var mapBundleService = GameHandler.GetService<MapBundleService>();
                bundle = mapBundleService?.LoadBundlesNearestIndex(levelNumber.Value, false);
            } catch (Exception error) {
                Logger.LogWarning("[LoadDiag] LoadBundlesNearestIndex threw: " + error.Message);
            }

            if (bundle == null) {
                Logger.LogWarning($"[LoadDiag] No asset bundle covers level {levelNumber.Value} (or MapBundleService is unavailable).");
                yield break;
            }

            Logger.LogInfo($"[LoadDiag] Loading the asset bundle for '{sceneName}'...");

            // Poll until the scene can be loaded, the bundle has stopped loading for longer than the
            // grace period, or the time limit runs out.
            float deadline = Time.realtimeSinceStartup + 30f;
            // Stays -1 while the bundle is still loading, then holds the time of the first poll
            // that saw it idle.
            float idleSince = -1f;
            // With a 30 s deadline and 0.1 s waits, the loop polls about 300 times at most.
            // Example: if the bundle stops loading at t=2.0 s, the idle clock starts on the next
            // poll, and the loop gives up on the first poll more than 1.5 s later, near t=3.6 s,
            // well before the deadline.
            while (Time.realtimeSinceStartup < deadline) {
                if (UnityEngine.Application.CanStreamedLevelBeLoaded(sceneName)) {
                    lastEnsureSceneOk = true;
                    Logger.LogInfo($"[LoadDiag] '{sceneName}' is now loadable.");
                    yield break;
                }

                // idleSince is not reset if Loading turns true again, so the grace period counts
                // from the first idle poll seen.
                if (!bundle.Loading) {
                    if (idleSince < 0f) {
                        idleSince = Time.realtimeSinceStartup;
                    } else if (Time.realtimeSinceStartup - idleSince > 1.5f) {
                        break;
                    }
                }

                // A real-time wait, so a paused or slowed timeScale does not stretch the polling
                // or the deadline.
                yield return new WaitForSecondsRealtime(0.1f);
            }

            // This is reached through the deadline or the idle break; lastEnsureSceneOk stays
            // false in both cases.
            Logger.LogWarning($"[LoadDiag] '{sceneName}' still is not loadable after loading its bundle.");
        }
        /// <summary>
        /// Parsed once and stored in _embeddedLevelTable, so later calls share one instance.
        /// GetLevelBiomeCache copies it rather than editing it, which keeps it a fixed baseline to
        /// compare against.
        /// </summary>
        private static Dictionary<string, string> GetEmbeddedLevelTable() {
            if (_embeddedLevelTable != null) {
                return _embeddedLevelTable;
            }

            // Keys compare case-insensitively, so "level_3" and "Level_3" find the same row.
            var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each row is a scene name, '=', then a comma-separated biome name for each segment
            // slot, in the same column order that TryGetExpectedBiome assigns to slots.
            const string data = @"
Level_0=Shore,Tropics,Alpine,Volcano
Level_1=Shore,Roots,Mesa,Swamp
Level_2=Shore,Tropics,Mesa,Volcano
Level_3=Shore,Roots,Alpine,Swamp
Level_4=Shore,Roots,Mesa,Volcano
Level_5=Shore,Tropics,Alpine,Swamp
Level_6=Shore,Roots,Alpine,Volcano
Level_7=Shore,Tropics,Mesa,Swamp
Level_8=Shore,Tropics,Alpine,Volcano
Level_9=Shore,Roots,Mesa,Swamp
Level_10=Shore,Tropics,Alpine,Volcano
Level_11=Shore,Roots,Mesa,Swamp
Level_12=Shore,Roots,Alpine,Volcano
Level_13=Shore,Tropics,Mesa,Swamp
Level_14=Shore,Roots,Mesa,Volcano
Level_15=Shore,Tropics,Alpine,Swamp
Level_16=Shore,Tropics,Mesa,Volcano
Level_17=Shore,Roots,Mesa,Swamp
Level_18=Shore,Tropics,Alpine,Volcano
Level_19=Shore,Tropics,Mesa,Swamp
Level_20=Shore,Roots,Mesa,Volcano
Level_21=Shore,Tropics,Alpine,Swamp
Level_22=Shore,Tropics,Alpine,Volcano
Level_23=Shore,Roots,Mesa,Swamp
Level_24=Shore,Tropics,Alpine,Volcano
Level_25=Shore,Tropics,Mesa,Swamp
Level_26=Shore,Roots,Alpine,Volcano
Level_27=Shore,Tropics,Alpine,Swamp
Level_28=Shore,Roots,Mesa,Volcano
Level_29=Shore,Tropics,Mesa,Swamp
Level_30=Shore,Tropics,Alpine,Volcano
Level_31=Shore,Roots,Mesa,Swamp
Level_32=Shore,Tropics,Alpine,Volcano
Level_33=Shore,Tropics,Mesa,Swamp
Level_34=Shore,Roots,Alpine,Volcano
Level_35=Shore,Roots,Alpine,Swamp
Level_36=Shore,Tropics,Mesa,Volcano
Level_37=Shore,Roots,Mesa,Swamp
Level_38=Shore,Tropics,Alpine,Volcano
Level_39=Shore,Roots,Alpine,Swamp
Level_40=Shore,Tropics,Mesa,Volcano
Level_41=Shore,Tropics,Alpine,Swamp
Level_42=Shore,Roots,Mesa,Volcano
Level_43=Shore,Tropics,Alpine,Swamp
Level_44=Shore,Roots,Alpine,Volcano
Level_45=Shore,Tropics,Mesa,Swamp
Level_46=Shore,Roots,Mesa,Volcano
Level_47=Shore,Roots,Alpine,Swamp
Level_48=Shore,Tropics,Alpine,Volcano
Level_49=Shore,Tropics,Mesa,Swamp
Level_50=Shore,Roots,Mesa,Volcano
Level_51=Shore,Tropics,Alpine,Swamp
Level_52=Shore,Tropics,Mesa,Volcano
Level_53=Shore,Roots,Mesa,Swamp
Level_54=Shore,Tropics,Alpine,Volcano
Level_55=Shore,Tropics,Alpine,Swamp
Level_56=Shore,Roots,Mesa,Volcano
Level_57=Shore,Tropics,Alpine,Swamp
Level_58=Shore,Roots,Mesa,Volcano
Level_59=Shore,Tropics,Mesa,Swamp
Level_60=Shore,Tropics,Alpine,Volcano
Level_61=Shore,Roots,Alpine,Swamp
Level_62=Shore,Tropics,Mesa,Volcano
Level_63=Shore,Roots,Alpine,Swamp
Level_64=Shore,Roots,Mesa,Volcano
Level_65=Shore,Tropics,Mesa,Swamp
Level_66=Shore,Tropics,Alpine,Volcano
Level_67=Shore,Roots,Alpine,Swamp
Level_68=Shore,Roots,Mesa,Volcano
Level_69=Shore,Tropics,Alpine,Swamp
Level_70=Shore,Tropics,Mesa,Volcano
Level_71=Shore,Roots,Alpine,Swamp
Level_72=Shore,Roots,Mesa,Volcano
Level_73=Shore,Tropics,Alpine,Swamp
Level_74=Shore,Tropics,Alpine,Volcano
Level_75=Shore,Roots,Mesa,Swamp
Level_76=Shore,Roots,Alpine,Volcano
Level_77=Shore,Tropics,Mesa,Swamp
Level_78=Shore,Roots,Alpine,Volcano
Level_79=Shore,Tropics,Mesa,Swamp
Level_80=Shore,Tropics,Alpine,Volcano
Level_81=Shore,Roots,Mesa,Swamp
Level_82=Shore,Tropics,Mesa,Volcano
Level_83=Shore,Tropics,Alpine,Swamp
Level_84=Shore,Roots,Mesa,Volcano
Level_85=Shore,Roots,Mesa,Swamp
Level_86=Shore,Tropics,Alpine,Volcano
Level_87=Shore,Tropics,Mesa,Swamp
Level_88=Shore,Roots,Mesa,Volcano
Level_89=Shore,Tropics,Alpine,Swamp
Level_90=Shore,Roots,Mesa,Volcano
Level_91=Shore,Roots,Alpine,Swamp
Level_92=Shore,Tropics,Mesa,Volcano
Level_93=Shore,Tropics,Alpine,Swamp
Level_94=Shore,Roots,Alpine,Volcano
Level_95=Shore,Roots,Mesa,Swamp
Level_96=Shore,Tropics,Alpine,Volcano
Level_97=Shore,Roots,Mesa,Swamp
Level_98=Shore,Tropics,Mesa,Volcano
Level_99=Shore,Tropics,Alpine,Swamp
Level_100=Shore,Roots,Mesa,Volcano
Level_101=Shore,Roots,Alpine,Swamp
Level_102=Shore,Tropics,Alpine,Volcano
Level_103=Shore,Roots,Mesa,Swamp
Level_104=Shore,Roots,Mesa,Volcano
Level_105=Shore,Tropics,Alpine,Swamp
Level_106=Shore,Tropics,Mesa,Volcano
Level_107=Shore,Roots,Mesa,Swamp
Level_108=Shore,Tropics,Alpine,Volcano
Level_109=Shore,Roots,Mesa,Swamp
Level_110=Shore,Roots,Alpine,Volcano
Level_111=Shore,Tropics,Alpine,Swamp
Level_112=Shore,Tropics,Mesa,Volcano
Level_113=Shore,Roots,Mesa,Swamp
Level_114=Shore,Roots,Alpine,Volcano
Level_115=Shore,Tropics,Mesa,Swamp
Level_116=Shore,Roots,Mesa,Volcano
Level_117=Shore,Roots,Alpine,Swamp
Level_118=Shore,Tropics,Mesa,Volcano
Level_119=Shore,Roots,Alpine,Swamp
Level_120=Shore,Roots,Mesa,Volcano
Level_121=Shore,Tropics,Alpine,Swamp
Level_122=Shore,Roots,Mesa,Volcano
Level_123=Shore,Tropics,Mesa,Swamp
Level_124=Shore,Tropics,Alpine,Volcano
Level_125=Shore,Roots,Alpine,Swamp
Level_126=Shore,Tropics,Mesa,Volcano
Level_127=Shore,Roots,Mesa,Swamp
Level_128=Shore,Roots,Alpine,Volcano
Level_129=Shore,Tropics,Alpine,Swamp
Level_130=Shore,Tropics,Mesa,Volcano
Level_131=Shore,Roots,Mesa,Swamp
Level_132=Shore,Tropics,Alpine,Volcano
Level_133=Shore,Roots,Alpine,Swamp
Level_134=Shore,Roots,Mesa,Volcano
Level_135=Shore,Tropics,Alpine,Swamp
Level_136=Shore,Tropics,Alpine,Volcano
Level_137=Shore,Roots,Mesa,Swamp
Level_138=Shore,Tropics,Alpine,Volcano
Level_139=Shore,Roots,Alpine,Swamp
Level_140=Shore,Roots,Mesa,Volcano
Level_141=Shore,Tropics,Mesa,Swamp
Level_142=Shore,Tropics,Alpine,Volcano
Level_143=Shore,Roots,Alpine,Swamp
Level_144=Shore,Roots,Mesa,Volcano
Level_145=Shore,Tropics,Alpine,Swamp
Level_146=Shore,Roots,Alpine,Volcano
Level_147=Shore,Roots,Mesa,Swamp
Level_148=Shore,Tropics,Alpine,Volcano
Level_149=Shore,Roots,Mesa,Swamp
Level_150=Shore,Roots,Alpine,Volcano
Level_151=Shore,Tropics,Alpine,Swamp
Level_152=Shore,Roots,Mesa,Volcano
Level_153=Shore,Tropics,Mesa,Swamp
Level_154=Shore,Tropics,Alpine,Volcano
Level_155=Shore,Roots,Alpine,Swamp
Level_156=Shore,Roots,Mesa,Volcano
Level_157=Shore,Tropics,Alpine,Swamp
Level_158=Shore,Tropics,Alpine,Volcano
Level_159=Shore,Roots,Mesa,Swamp
Level_160=Shore,Tropics,Alpine,Volcano
Level_161=Shore,Roots,Alpine,Swamp
Level_162=Shore,Tropics,Mesa,Volcano
Level_163=Shore,Tropics,Mesa,Swamp
Level_164=Shore,Roots,Alpine,Volcano
Level_165=Shore,Roots,Mesa,Swamp
Level_166=Shore,Tropics,Mesa,Volcano
Level_167=Shore,Roots,Alpine,Swamp
Level_168=Shore,Roots,Alpine,Volcano
Level_169=Shore,Tropics,Mesa,Swamp
Level_170=Shore,Roots,Mesa,Volcano
Level_171=Shore,Roots,Alpine,Swamp
Level_172=Shore,Tropics,Alpine,Volcano
Level_173=Shore,Roots,Mesa,Swamp
Level_174=Shore,Roots,Alpine,Volcano
Level_175=Shore,Tropics,Mesa,Swamp
Level_176=Shore,Roots,Mesa,Volcano
Level_177=Shore,Tropics,Alpine,Swamp
Level_178=Shore,Roots,Alpine,Volcano
Level_179=Shore,Roots,Mesa,Swamp
Level_180=Shore,Tropics,Mesa,Volcano
Level_181=Shore,Roots,Alpine,Swamp
Level_182=Shore,Roots,Alpine,Volcano
Level_183=Shore,Tropics,Mesa,Swamp
Level_184=Shore,Tropics,Mesa,Volcano
Level_185=Shore,Roots,Alpine,Swamp
Level_186=Shore,Roots,Mesa,Volcano
Level_187=Shore,Tropics,Alpine,Swamp
Level_188=Shore,Tropics,Alpine,Volcano
Level_189=Shore,Roots,Mesa,Swamp
Level_190=Shore,Tropics,Alpine,Volcano
Level_191=Shore,Roots,Mesa,Swamp
Level_192=Shore,Roots,Mesa,Volcano
Level_193=Shore,Tropics,Alpine,Swamp
Level_194=Shore,Roots,Alpine,Volcano
Level_195=Shore,Tropics,Mesa,Swamp
Level_196=Shore,Roots,Alpine,Volcano
Level_197=Shore,Tropics,Alpine,Swamp
Level_198=Shore,Roots,Mesa,Volcano
Level_199=Shore,Tropics,Alpine,Swamp
Level_200=Shore,Tropics,Mesa,Volcano
Level_201=Shore,Roots,Mesa,Swamp
Level_202=Shore,Roots,Alpine,Volcano
Level_203=Shore,Tropics,Alpine,Swamp
Level_204=Shore,Tropics,Mesa,Volcano
Level_205=Shore,Roots,Alpine,Swamp
Level_206=Shore,Roots,Mesa,Volcano
Level_207=Shore,Tropics,Alpine,Swamp
";
            // Splitting on '\n' and then trimming also strips the '\r' of Windows line endings, in
            // case the source file was saved with them.
            foreach (string rawLine in data.Split('\n')) {
                string line = rawLine.Trim();
                // Blank lines are skipped, including the ones produced by the verbatim string's
                // leading and trailing newlines, and so are lines starting with "//".
                if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal)) {
                    continue;
                }
                int separator = line.IndexOf('=');
                // A line with no '=' (index -1) or with '=' first (index 0, an empty key) is
                // ignored instead of producing a bad entry.
                if (separator <= 0) {
                    continue;
                }
                // Assigning through the indexer means a repeated key keeps its last value instead
                // of throwing the way Add would.
                table[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            _embeddedLevelTable = table;
            return table;
        }
        /// <summary>
        /// Built once and stored in _levelBiomeCache: the embedded rows are copied first, then
        /// valid entries from the cache file overwrite them, so a recorded live order wins over the
        /// table.
        /// </summary>
        private static Dictionary<string, string> GetLevelBiomeCache() {
            if (_levelBiomeCache != null) {
                return _levelBiomeCache;
            }

            // A copy, so entries added later by RecordLevelBiomes never change the embedded table
            // that differences are measured against.
            _levelBiomeCache = new Dictionary<string, string>(GetEmbeddedLevelTable(), StringComparer.OrdinalIgnoreCase);
            try {
                if (File.Exists(LevelCachePath)) {
                    var saved = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(LevelCachePath));
                    if (saved != null) {
                        // A file with no version key is accepted as-is. Only a version that is
                        // present and differs from Application.version discards the whole file.
                        string cachedVersion = saved.TryGetValue(LevelCacheGameVersionKey, out string versionValue) ? versionValue : null;
                        if (cachedVersion != null && !string.Equals(cachedVersion, Application.version, StringComparison.Ordinal)) {
                            LogInfoIfEnabled($"[LevelCache] Ignoring the level cache file: it was written for game version {cachedVersion}, this is {Application.version}.");
                        } else {
                            foreach (var pair in saved) {
                                // Keys starting with '_' are skipped, as are blank keys or values,
                                // so a stray entry cannot replace a table row with an empty order.
                                if (string.IsNullOrWhiteSpace(pair.Key) || pair.Key.StartsWith("_", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(pair.Value)) {
                                    continue;
                                }
                                _levelBiomeCache[pair.Key] = pair.Value;
                            }
                        }
                    }
                }
            } catch (Exception e) {
                // A missing, unreadable or malformed file leaves the cache equal to the embedded
                // table. Because _levelBiomeCache was assigned before the try, the file is not
                // read again for the rest of the process.
                LogWarningIfEnabled("[LevelCache] Could not read the level cache: " + e.Message);
            }
            return _levelBiomeCache;
        }

        /// <summary>
        /// Remember a level's live biome order. When it differs from the embedded table, the differing
        /// entries are written to the cache file in the config folder and a warning is logged.
        /// </summary>
        private static void RecordLevelBiomes(string sceneName, MapHandler handler) {
            try {
                // Only scenes named Level_... that have a non-empty live biome list are recorded;
                // anything else returns quietly.
                if (handler == null || handler.biomes == null || handler.biomes.Count == 0 || string.IsNullOrEmpty(sceneName) || !sceneName.StartsWith("Level_", StringComparison.OrdinalIgnoreCase)) {
                    return;
                }

                // For example, biomes Shore, Roots, Mesa, Swamp become "Shore,Roots,Mesa,Swamp",
                // the same format as a table row, so an ordinal compare is enough.
                string live = string.Join(",", handler.biomes);
                var cache = GetLevelBiomeCache();
                // An unchanged order returns before any disk write, which keeps repeated calls
                // cheap.
                if (cache.TryGetValue(sceneName, out string known) && string.Equals(known, live, StringComparison.Ordinal)) {
                    return;
                }
                // The in-memory cache is updated before the write, so matching uses the live order
                // even if saving the file fails.
                cache[sceneName] = live;

                // Only worth persisting when it differs from the embedded table, which is the whole point.
                var embedded = GetEmbeddedLevelTable();
                // The file is rebuilt from the whole cache each time, so levels recorded earlier
                // stay alongside the new one, while entries equal to the table are left out.
                var differing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in cache) {
                    if (!embedded.TryGetValue(pair.Key, out string expected) || !string.Equals(expected, pair.Value, StringComparison.Ordinal)) {
                        differing[pair.Key] = pair.Value;
                    }
                }
                // The version key lets a reader ignore a file that was written for a different version of the game.
                differing[LevelCacheGameVersionKey] = Application.version;
                // Replaces the file entirely; a write failure falls into the catch and is only
                // logged.
                File.WriteAllText(LevelCachePath, JsonConvert.SerializeObject(differing, Formatting.Indented));

                LogWarningIfEnabled($"[LevelCache] {sceneName} differs from the embedded table (table: {(embedded.TryGetValue(sceneName, out string was) ? was : "none")}, live: {live}) - recorded in the cache file. If this keeps happening the game's levels changed: re-run extract_level_biomes.py.");
            } catch (Exception e) {
                LogWarningIfEnabled("[LevelCache] Could not record the level: " + e.Message);
            }
        }

        /// <summary>
        /// Throttled to one check every 5 s of unscaled time, so frequent calls cost little. It
        /// also skips the FindFirstObjectByType scene search until a new Level_ scene is active.
        /// </summary>
        private void TickLevelCacheRecorder() {
            if (Time.unscaledTime < _nextLevelRecordCheck) {
                return;
            }
            _nextLevelRecordCheck = Time.unscaledTime + 5f;

            string sceneName = SceneManager.GetActiveScene().name;
            if (string.IsNullOrEmpty(sceneName) || !sceneName.StartsWith("Level_", StringComparison.OrdinalIgnoreCase)) {
                return;
            }
            if (string.Equals(sceneName, _lastRecordedLevelScene, StringComparison.OrdinalIgnoreCase)) {
                return; // already checked this level for this process
            }
            // Finds the scene's MapHandler by searching the scene; its biome list may still be
            // empty just after loading.
            MapHandler handler = UnityEngine.Object.FindFirstObjectByType<MapHandler>();
            if (handler == null || handler.biomes == null || handler.biomes.Count == 0) {
                return; // try again on the next check
            }
            RecordLevelBiomes(sceneName, handler);
            // Set only once the handler has biomes, so a level whose MapHandler was not ready is
            // retried on the next check. Coming back to a scene with the same name later in the
            // process is not checked again.
            _lastRecordedLevelScene = sceneName;
        }

        /// <summary>
        /// The segment slot and biome type the save's current segment belongs to.
        /// </summary>
        private static bool TryGetExpectedBiome(SaveMetadata metadata, out int slot, out Biome.BiomeType type) {
            // Defaults are assigned first because out parameters must be set on every return path,
            // including the false ones.
            slot = -1;
            type = Biome.BiomeType.Shore;
            if (metadata == null) {
                return false;
            }

            // If the display name comes out empty but the raw segment name contains "Citadel", the
            // label falls back to Citadel, so that segment still maps to a slot.
            string label = ToDisplaySegmentName(metadata.currentSegmentName, metadata.biomeId);
            if (string.IsNullOrEmpty(label) && !string.IsNullOrEmpty(metadata.currentSegmentName) && metadata.currentSegmentName.IndexOf("Citadel", StringComparison.OrdinalIgnoreCase) >= 0) {
                label = "Citadel";
            }
            // Slots follow the table's columns: Shore is 0, Tropics or Roots is 1, Alpine or Mesa
            // is 2, Volcano or Citadel is 3. Any other label returns false with the defaults.
            label = CanonicalBiomeLabel(label);
            switch (label) {
                case "Shore":
                    slot = 0;
                    type = Biome.BiomeType.Shore;
                    return true;
                case "Tropics":
                    slot = 1;
                    type = Biome.BiomeType.Tropics;
                    return true;
                case "Roots":
                    slot = 1;
                    type = Biome.BiomeType.Roots;
                    return true;
                case "Alpine":
                    slot = 2;
                    type = Biome.BiomeType.Alpine;
                    return true;
                case "Mesa":
                    slot = 2;
                    type = Biome.BiomeType.Mesa;
                    return true;
                case "Volcano":
                    slot = 3;
                    type = Biome.BiomeType.Volcano;
                    return true;
                case "Citadel":
                    slot = 3;
                    type = Biome.BiomeType.Citadel;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether the cached biome order of a level has the save's biome in the save's slot, or null when
        /// either side is unknown.
        /// </summary>
        private static bool? CachedLevelMatchesSave(string levelName, SaveMetadata metadata) {
            if (string.IsNullOrEmpty(levelName) || !TryGetExpectedBiome(metadata, out int slot, out Biome.BiomeType type)) {
                return null;
            }
            // Uses the merged cache, so a live order that RecordLevelBiomes recorded overrides the
            // embedded row.
            if (!GetLevelBiomeCache().TryGetValue(levelName, out string order)) {
                return null;
            }
            string[] biomes = order.Split(',');
            // Guards against a short cached order: a row such as "Shore,Roots" has no slot 2 and
            // yields null instead of an index exception.
            if (slot >= biomes.Length) {
                return null;
            }
            // Example: a save in Roots (slot 1) against Level_1's "Shore,Roots,Mesa,Swamp"
            // compares "Roots" with "Roots" and returns true. A Citadel save against Level_0
            // compares "Volcano" with "Citadel" and returns false.
            return string.Equals(biomes[slot], type.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Logs the live level's biome letters next to the baked BiomeIDs found at the same level index.
        /// </summary>
        private static void LogBiomeIdAlignmentDiagnostic(string sceneName, MapHandler handler) {
            try {
                MapBaker baker = SingletonAsset<MapBaker>.Instance;
                // A name without a level number becomes -1 and returns early through the check
                // below.
                int levelIndex = ParseLevelNumber(sceneName).GetValueOrDefault(-1);
                if (levelIndex < 0 || baker.BiomeIDs == null || baker.ScenePaths == null || baker.ScenePaths.Length == 0 || handler.biomes == null) {
                    return;
                }

                // Takes the first letter of each biome, so Shore, Roots, Mesa, Swamp logs as
                // "SRMS".
                string liveLetters = string.Concat(handler.biomes.Select(bt => bt.ToString()[0].ToString()));
                var sameIndex = new List<string>();
                // Visits every BiomeIDs entry whose index matches the level index modulo the
                // number of scene paths. With 10 scene paths and level 3, that is indices 3, 13,
                // 23 and so on, up to the end of the list.
                for (int i = levelIndex; i < baker.BiomeIDs.Count; i += baker.ScenePaths.Length) {
                    sameIndex.Add($"[{i}]={baker.BiomeIDs[i]}");
                }
                LogInfoIfEnabled($"[BiomeIDDiag] {sceneName}: live biome letters '{liveLetters}', BiomeIDs at the same index modulo {baker.ScenePaths.Length}: {string.Join(" ", sameIndex)}.");
            } catch (Exception e) {
                // Any failure, including a missing baker or handler, is only logged, so this
                // diagnostic never breaks the caller.
                LogWarningIfEnabled("[BiomeIDDiag] Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Casts from 1 unit above the position down to 6 units below it against the terrain map
        /// layer, so ground up to about 6 units under the point counts as support.
        /// </summary>
        private bool HasSupportBeneath(Vector3 position) {
            try {
                // Pushes recent transform changes into the physics scene, so the cast sees objects
                // that moved this frame.
                Physics.SyncTransforms();
                RaycastHit hit = HelperFunctions.LineCheck(
                    position + Vector3.up * 1.0f,
                    position - Vector3.up * 6.0f,
                    HelperFunctions.LayerType.TerrainMap,
                    0f,
                    QueryTriggerInteraction.Ignore);
                // A hit counts only if it has a transform, faces mostly upward and passes
                // HasSufficientFootprint. A normal.y above 0.5 means a slope under 60 degrees.
                return hit.transform && hit.normal.y > 0.5f && HasSufficientFootprint(hit.point);
            } catch (Exception) {
                // An exception counts as support, so a failed check keeps the saved position
                // instead of moving the player.
                return true;
            }
        }

        /// <summary>
        /// Starts from the saved position and replaces it at most once. The ground-item correction
        /// comes first; otherwise, when placing others at the host is enabled and nothing is under
        /// the point, the fallbacks are nearby ground, then for the host the segment spawn. A
        /// non-host with no nearby ground keeps the saved position and is added to
        /// _placeAtHostNames.
        /// </summary>
        private UnityEngine.Vector3 ResolveWarpTarget(UnityEngine.Vector3 saved, string playerName, bool isHost) {
            UnityEngine.Vector3 target = saved;
            bool resolved = false;

            // When the geometry correction is flagged and a safe spot is found, resolved is set
            // and the support check below is skipped.
            if (_groundItemGeometryCorrectionNeeded && TryFindSafePlayerPosition(saved, playerName, out var groundSafe)) {
                target = groundSafe;
                resolved = true;
            }

            // Nothing under the saved position means this map instance has no floor there.
            if (!resolved && _placeOthersAtHost && !HasSupportBeneath(saved)) {
                if (TryFindSafePlayerPosition(saved, playerName, out var nearby)) {
                    target = nearby;
                    Logger.LogInfo($"[WarpSafety] '{playerName}': nothing under the saved position {saved:F2} on this map layout - moved to nearby ground at {target:F2}.");
                } else if (!isHost) {
                    // Warn only once per player.
                    if (_placeAtHostNames.Add(playerName)) {
                        Logger.LogWarning($"[WarpSafety] '{playerName}': nothing under the saved position {saved:F2} and no ground nearby - they will be placed next to the host instead.");
                    }
                } else {
                    // For the host, the fallback after nearby ground is the current segment's
                    // spawn point rather than another player's position.
                    if (TryGetSegmentSafeSpawn(out var segmentSpawn)) {
                        target = segmentSpawn;
                        Logger.LogWarning($"[WarpSafety] '{playerName}': nothing under the saved position {saved:F2} and no ground nearby - using the segment spawn point {target:F2}.");
                        if (!_campfireFallbackToastShown) {
                            // Once per session.
                            _campfireFallbackToastShown = true;
                            ShowToast("No ground at the saved position (this map layout differs from the save). Placed at the segment's spawn point instead - if fog is near, use Timeout.", new Color(1f, 0.6f, 0.2f), 14f);
                        }
                    } else {
                        Logger.LogWarning($"[WarpSafety] '{playerName}': nothing under the saved position {saved:F2} and no safe spawn point could be found - using the saved position anyway.");
                    }
                }
            }

            // Whichever branch chose the host's final target, it is stored in _hostWarpTarget,
            // including the unchanged saved position.
            if (isHost) {
                _hostWarpTarget = target;
            }
            return target;
        }


        /// <summary>
        /// The segment's reconnect spawn point, or failing that a little above its campfire.
        /// </summary>
        private static bool TryGetSegmentSafeSpawn(out UnityEngine.Vector3 spawn) {
            spawn = UnityEngine.Vector3.zero;
            // Any exception while reading the map state is swallowed and reported as false, with
            // spawn left at zero.
            try {
                MapHandler.MapSegment segment = MapHandler.CurrentMapSegment;
                if (segment == null) {
                    return false;
                }
                // When set, reconnectSpawnPos is used; the campfire is tried only without it,
                // raised 2 units.
                if (segment.reconnectSpawnPos != null) {
                    spawn = segment.reconnectSpawnPos.position;
                    return true;
                }
                UnityEngine.GameObject campfire = segment.segmentCampfire;
                if (campfire != null) {
                    spawn = campfire.transform.position + UnityEngine.Vector3.up * 2f;
                    return true;
                }
            } catch (Exception) {
            }
            return false;
        }

        /// <summary>
        /// Examples: an empty list gives "", [A] gives "A", [A, B] gives "A and B", and [A, B, C]
        /// gives "A, B and C", with no comma before "and". A null list throws on names.Count.
        /// </summary>
        private static string JoinNamesWithAnd(System.Collections.Generic.List<string> names) {
            if (names.Count <= 1) return names.Count == 1 ? names[0] : string.Empty;
            return string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
        }

        /// <summary>
        /// A player name is free text that ends up inside rich-text notifications, so angle
        /// brackets are swapped out lest a name like "<color=red>" change the whole line.
        /// </summary>
        private static string SafeRichName(string name) {
            // Null becomes empty. For example, "<b>x" turns into "‹b›x", which displays as typed
            // text instead of acting as a bold tag.
            return (name ?? string.Empty).Replace("<", "‹").Replace(">", "›");
        }
    }
}
