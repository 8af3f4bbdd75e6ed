/*
 * Chooses a replacement level for a save whose own level cannot be loaded, gets that level's asset
 * bundle streaming, and keeps a table of the biomes each level holds.
 * FindFallbackSceneForUnresolvedSave scores every level in MapBaker's pool against the save's
 * recorded biome group and ranks the results; its caller can then run
 * EnsureLevelSceneAvailableRoutine, which reports success only through lastEnsureSceneOk. The
 * biome table is built lazily in static dictionaries: the embedded text table is parsed once, and
 * a JSON cache file stamped with the game version is layered over it. TickLevelCacheRecorder
 * writes the biomes of each newly active level into that file. CachedLevelMatchesSave reads the
 * table to check the save's current slot.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Object = UnityEngine.Object;
namespace GarreLor
{
    /// <summary>
    /// Expedition Save Manager — save and restore PEAK Expedition runs
    /// </summary>
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Find a level to load for a save whose recorded level cannot be loaded: the level whose biomes best
        /// match the saved ones, or else today's level.
        ///
        /// <para>
        /// Returns null when neither can be found or the lookup fails. <paramref name="note"/> explains the
        /// choice; <paramref name="isTodayFallback"/> is set when today's level is used.
        /// </para>
        /// </summary>
        private static string FindFallbackSceneForUnresolvedSave(SaveMetadata metadata, out string note, out bool isTodayFallback)
        {
            // The out values are set first so every exit, including the exception path, leaves
            // them defined: note stays empty and the flag false unless one of the two success
            // branches runs.
            note = string.Empty;
            isTodayFallback = false;

            try
            {
                MapBaker mapBaker = SingletonAsset<MapBaker>.Instance;
                string todayFallback = null;
                int todayNumber = -1;

                // Today's level is looked up in its own try, so a failure here loses only the
                // distance tie-break and the last-resort return, while the biome matching still
                // runs.
                try
                {
                    NextLevelService nextLevelService = GameHandler.GetService<NextLevelService>();
                    if (nextLevelService != null)
                    {
                        // The index is NextLevelIndexOrFallback plus the debug offset; the level
                        // number is then parsed from the returned name, and -1 (no number) later
                        // gives every candidate a distance of int.MaxValue.
                        todayFallback = mapBaker.GetLevel(nextLevelService.NextLevelIndexOrFallback + NextLevelService.debugLevelIndexOffset);
                        todayNumber = ParseLevelNumber(todayFallback) ?? -1;
                    }
                }
                catch (Exception ex)
                {
                    LogWarningIfEnabled("[LoadDiag] Could not determine today's level: " + ex.Message);
                }

                // A null pool is logged as -1, so it can be told apart from a pool that is present
                // but empty.
                LogInfoIfEnabled(string.Format(
                    "[LoadDiag] MapBaker pool sizes: BiomeIDs={0}, ScenePaths={1}, selectedBiomes={2}.",
                    mapBaker.BiomeIDs?.Count ?? -1,
                    mapBaker.ScenePaths?.Length ?? -1,
                    mapBaker.selectedBiomes?.Count ?? -1));

                // The biomes the save recorded, in segment order.
                int savedVisitedFour;
                // savedGroupKnown and savedVisitedFour go unchanged to GroupQualifies and into the
                // log, where an unknown group prints "?" for the slot.
                string[] savedGroup = GetSavedGroupTypes(metadata, out bool savedGroupKnown, out savedVisitedFour);

                string currentScene = SceneManager.GetActiveScene().name;
                var fallbacks = new List<FallbackLevelCandidate>();
                // A null ScenePaths gives zero passes, so nothing is ranked and only today's level
                // can be returned.
                int levelCount = mapBaker.ScenePaths != null ? mapBaker.ScenePaths.Length : 0;

                for (int i = 0; i < levelCount; i++)
                {
                    string levelName = mapBaker.GetLevel(i);
                    if (string.IsNullOrWhiteSpace(levelName))
                        continue;

                    // GroupQualifies both admits the level and yields the score used for ranking;
                    // a level with no group, or one that fails, is dropped entirely.
                    LevelGroup group = GetLevelGroup(levelName, mapBaker);
                    if (group == null || !GroupQualifies(group, savedGroup, savedGroupKnown, savedVisitedFour, out int score))
                        continue;

                    // Streamability is sampled once here. distance compares the loop index with
                    // today's parsed level number, for example index 40 against today 37 gives 3.
                    fallbacks.Add(new FallbackLevelCandidate
                    {
                        level = levelName,
                        score = score,
                        certain = group.certain,
                        streamable = Application.CanStreamedLevelBeLoaded(levelName),
                        isCurrent = string.Equals(levelName, currentScene, StringComparison.OrdinalIgnoreCase),
                        distance = todayNumber >= 0 ? Math.Abs(i - todayNumber) : int.MaxValue,
                        typesText = string.Join("/", group.types.Select(t => t ?? "?"))
                    });
                }

                // Candidates whose scene can already be streamed, without loading a bundle first.
                var loadable = fallbacks.Where(c => c.streamable).ToList();

                // Prefer levels that are already loadable, unless the best of them scores clearly worse than the
                // best overall; then keep the full set and let EnsureLevelSceneAvailableRoutine load its bundle.
                List<FallbackLevelCandidate> offered = fallbacks;
                // With a best overall score of 10 and a best loadable score of 8, the gap 2 is
                // under 3 and only loadable levels are offered; at a best loadable of 6 the gap is
                // 4 and the full set stays. Max on fallbacks cannot throw here because loadable is
                // a nonempty subset of it.
                if (loadable.Count > 0 && fallbacks.Max(c => c.score) - loadable.Max(c => c.score) < 3)
                    offered = loadable;

                // Descending order on a bool puts true first. LINQ ordering is stable, so levels
                // tied on every key keep MapBaker's index order.
                var ranked = offered
                    .OrderByDescending(c => c.score)          // best biome match first
                    .ThenByDescending(c => c.isCurrent)       // then stay on a level that is already here
                    .ThenByDescending(c => c.certain)         // prefer a level whose generated biomes are known
                    .ThenBy(c => c.distance)                  // then the nearest level to today
                    .ToList<FallbackLevelCandidate>();

                // Only the first eight ranked candidates are listed, to keep the log line bounded.
                LogInfoIfEnabled(string.Format(
                    "[LoadDiag] Fallback lookup: saved group {0} (save made in slot {1}); " +
                    "{2} of {3} levels qualify, {4} already loadable; using the {5} set. Top: {6}; today's level='{7}'.",
                    string.Join("/", savedGroup.Select(t => t ?? "?")),
                    savedGroupKnown ? savedVisitedFour.ToString() : "?",
                    fallbacks.Count,
                    levelCount,
                    loadable.Count,
                    ReferenceEquals(offered, loadable) ? "loadable" : "full",
                    string.Join(", ",
                        ranked.Take(8).Select(c =>
                            $"{c.level} [{c.typesText}] score {c.score}" +
                            (c.certain ? " live" : " id") +
                            (c.streamable ? "" : " (bundle not loaded)") +
                            (c.isCurrent ? " (current)" : ""))),
                    todayFallback ?? "?"));

                if (ranked.Count > 0)
                {
                    // The first ranked entry wins, even when its bundle is not loaded yet and it
                    // came from the full set.
                    FallbackLevelCandidate best = ranked[0];
                    note = "Saved level is no longer available; loading '" + best.level + "' (" + best.typesText +
                           "), which best matches the saved biomes. Positions will not match exactly.";
                    return best.level;
                }

                // Reached only when no level qualified, so the flag tells the caller that the
                // biome match failed.
                if (!string.IsNullOrWhiteSpace(todayFallback))
                {
                    isTodayFallback = true;
                    note = "Saved level is no longer available and no level matches its biomes; loading today's level '" +
                           todayFallback + "'. Positions will not match.";
                    return todayFallback;
                }
            }
            catch (Exception ex)
            {
                // The whole exception is logged, not just its message, so the stack trace is kept;
                // control then falls through to return null.
                LogWarningIfEnabled("[LoadDiag] Fallback scene lookup failed: " + ex);
            }

            // Null when no level qualified and today's level is unknown, or when the lookup threw.
            return null;
        }

        /// <summary>
        /// Co-routine that gets a level's asset bundle loaded well enough that
        /// <see cref="Application.CanStreamedLevelBeLoaded(String)"/> returns true for it.
        /// </summary>
        private IEnumerator EnsureLevelSceneAvailableRoutine(string sceneName)
        {
            // The field is the routine's only result, so it is cleared first and set true only on
            // the paths where the scene becomes streamable.
            lastEnsureSceneOk = false;

            // Fast path: nothing to load, and no bundle service is touched.
            if (Application.CanStreamedLevelBeLoaded(sceneName))
            {
                lastEnsureSceneOk = true;
                yield break;
            }

            // The bundle lookup works by level number, so a name without a parsable number ends
            // the routine with the flag still false.
            int? levelNumber = ParseLevelNumber(sceneName);
            if (!levelNumber.HasValue)
            {
                Logger.LogWarning("[LoadDiag] Cannot work out a level number from '" + sceneName + "' to load its asset bundle.");
                yield break;
            }

            MapBundleService.MapBundleData bundle = null;
            try
            {
                MapBundleService bundleService = GameHandler.GetService<MapBundleService>();
                // A missing service and a thrown exception both leave bundle null and are handled
                // by the same check below.
                bundle = bundleService != null ? bundleService.LoadBundlesNearestIndex(levelNumber.Value, false) : null;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[LoadDiag] LoadBundlesNearestIndex threw: " + ex.Message);
            }

            if (bundle == null)
            {
                Logger.LogWarning(string.Format(
                    "[LoadDiag] No asset bundle covers level {0} (or MapBundleService is unavailable).", levelNumber.Value));
                yield break;
            }

            Logger.LogInfo("[LoadDiag] Loading the asset bundle for '" + sceneName + "'...");

            // Thirty seconds of real time caps the whole wait, even while the bundle keeps
            // reporting that it is loading.
            float deadline = Time.realtimeSinceStartup + 30f;
            float idleSince = -1f;

            while (Time.realtimeSinceStartup < deadline)
            {
                // Streamability is checked before the idle test, so a bundle that finishes on this
                // pass counts as success, not as idleness.
                if (Application.CanStreamedLevelBeLoaded(sceneName))
                {
                    lastEnsureSceneOk = true;
                    Logger.LogInfo("[LoadDiag] '" + sceneName + "' is now loadable.");
                    yield break;
                }

                // Give up once the bundle has stopped loading for longer than the grace period.
                if (!bundle.Loading)
                {
                    // The first idle poll only stamps the time; with a stamp at 2.0 s, the loop
                    // breaks on the first later idle poll after 2.0 + 1.5.
                    if (idleSince < 0f)
                        idleSince = Time.realtimeSinceStartup;
                    else if (Time.realtimeSinceStartup - idleSince > 1.5f)
                        break;
                }

                // Real-time waits keep polling when Time.timeScale is zero, for example while the
                // game is paused.
                yield return new WaitForSecondsRealtime(0.1f);
            }

            // Reached after the deadline or the idle break; lastEnsureSceneOk is still false.
            Logger.LogWarning("[LoadDiag] '" + sceneName + "' still is not loadable after loading its bundle.");
        }

        /// <summary>
        /// The cache file sits in BepInEx's config folder under a fixed file name.
        /// </summary>
        private static string LevelCachePath => Path.Combine(Paths.ConfigPath, LevelCacheFileName);

        /// <summary>
        /// The embedded table, parsed once. Plain <c>Level_NNN=Biome,Biome,Biome,Biome</c> lines.
        /// </summary>
        private static Dictionary<string, string> GetEmbeddedLevelTable()
        {
            // Parsed once per process, and every later call returns the same dictionary.
            if (_embeddedLevelTable != null)
                return _embeddedLevelTable;

            var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // One entry per level: four comma-separated biome names whose positions are the slots
            // that CachedLevelMatchesSave indexes.
            const string tableText = @"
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
            // Splitting on '\n' can leave a trailing '\r' on each line; Trim removes it along with
            // the indentation.
            foreach (string line in tableText.Split('\n'))
            {
                string trimmed = line.Trim();
                // Blank lines and lines starting with // are skipped, so the text can hold
                // comments.
                if (trimmed.Length == 0 || trimmed.StartsWith("//", StringComparison.Ordinal))
                    continue;

                int eq = trimmed.IndexOf('=');
                // eq <= 0 rejects lines with no '=' and lines that start with '='. A line with an
                // empty value is still stored.
                if (eq <= 0)
                    continue;

                // Keys compare case-insensitively, and a repeated key keeps its last value. For
                // example "Level_3=Shore,Roots,Alpine,Swamp" stores the key Level_3 with the value
                // Shore,Roots,Alpine,Swamp.
                table[trimmed.Substring(0, eq).Trim()] = trimmed.Substring(eq + 1).Trim();
            }

            _embeddedLevelTable = table;
            return table;
        }

        /// <summary>
        /// The cache file layered over the table above. Read defensively: a cache file that cannot be read
        /// must never break the lookup.
        /// </summary>
        private static Dictionary<string, string> GetLevelBiomeCache()
        {
            // Built once; RecordLevelBiomes updates this same instance afterwards, so reads see
            // its changes without reloading.
            if (_levelBiomeCache != null)
                return _levelBiomeCache;

            // A copy of the embedded table, not the table itself, so entries from disk never alter
            // _embeddedLevelTable and the diff in RecordLevelBiomes stays correct.
            _levelBiomeCache = new Dictionary<string, string>(GetEmbeddedLevelTable(), StringComparer.OrdinalIgnoreCase);

            try
            {
                // A missing file is normal and simply leaves the embedded copy in place.
                if (File.Exists(LevelCachePath))
                {
                    Dictionary<string, string> fromDisk = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                        File.ReadAllText(LevelCachePath));

                    // The cache is only as good as the game version that wrote it. A cache from an older build
                    // can be wrong for every level a small game update touched, and because the cache overlays
                    // the embedded table its wrong entries would win.
                    string writtenBy = fromDisk != null && fromDisk.TryGetValue(LevelCacheGameVersionKey, out var v) ? v : null;
                    // A file with no version entry is accepted; a file stamped with a different
                    // version string (exact ordinal match) is ignored as a whole.
                    if (writtenBy != null && !string.Equals(writtenBy, Application.version, StringComparison.Ordinal))
                    {
                        LogInfoIfEnabled("[LevelCache] Ignoring the level cache file: it was written for game version "
                            + writtenBy + ", this is " + Application.version + ".");
                    }
                    else if (fromDisk != null)
                    {
                        // Blank keys, blank values and keys starting with an underscore are
                        // skipped; every other entry overrides the embedded value for that level.
                        foreach (var entry in fromDisk)
                            if (!string.IsNullOrWhiteSpace(entry.Key) && !entry.Key.StartsWith("_", StringComparison.Ordinal)
                                && !string.IsNullOrWhiteSpace(entry.Value))
                                _levelBiomeCache[entry.Key] = entry.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                // The field was assigned before the try, so unreadable or malformed JSON still
                // leaves the embedded copy cached, and the file is not read again this session.
                LogWarningIfEnabled("[LevelCache] Could not read the level cache: " + ex.Message);
            }

            return _levelBiomeCache;
        }

        /// <summary>
        /// Record the biomes of a loaded level in the cache file when they differ from what the cache holds.
        /// Only entries that differ from the embedded table are written, together with the game version.
        /// </summary>
        private static void RecordLevelBiomes(string sceneName, MapHandler handler)
        {
            try
            {
                // Only non-empty biome lists for scenes named Level_* are recorded; anything else
                // returns without touching the cache or the file.
                if (handler == null || handler.biomes == null || handler.biomes.Count == 0
                    || string.IsNullOrEmpty(sceneName) || !sceneName.StartsWith("Level_", StringComparison.OrdinalIgnoreCase))
                    return;

                // Joining the biome values with commas gives the same format as the table, so
                // ordinal string comparison works.
                string observed = string.Join(",", handler.biomes);

                Dictionary<string, string> cache = GetLevelBiomeCache();
                // The comparison is ordinal, so a difference in case alone counts as a change and
                // is written out.
                if (cache.TryGetValue(sceneName, out string known) && string.Equals(known, observed, StringComparison.Ordinal))
                    return; // already known

                // Only entries that disagree with the embedded table go into the file.
                cache[sceneName] = observed;

                // The diff is computed over the whole cache, so entries loaded from disk earlier
                // are written back as well.
                Dictionary<string, string> embedded = GetEmbeddedLevelTable();
                var diffs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // If live Level_3 is Shore,Roots,Mesa,Swamp and the table says
                // Shore,Roots,Alpine,Swamp, Level_3 goes into the file; a level that now matches
                // the table again drops out of it.
                foreach (var entry in cache)
                    if (!embedded.TryGetValue(entry.Key, out string inTable) || !string.Equals(inTable, entry.Value, StringComparison.Ordinal))
                        diffs[entry.Key] = entry.Value;

                // Stamping every write means GetLevelBiomeCache accepts this file only on the same
                // build.
                diffs[LevelCacheGameVersionKey] = Application.version;
                // The whole file is rewritten each time, never appended to.
                File.WriteAllText(LevelCachePath, JsonConvert.SerializeObject(diffs, Formatting.Indented));
                // The table's value is fetched again only for the warning; "none" is shown when
                // the level is not in the table.
                embedded.TryGetValue(sceneName, out string inTableNow);
                LogWarningIfEnabled($"[LevelCache] {sceneName} differs from the embedded table (table: {inTableNow ?? "none"}, live: {observed}) - recorded in the cache file. If this keeps happening the game's levels changed: re-run extract_level_biomes.py.");
            }
            catch (Exception ex)
            {
                // Errors are swallowed, so callers never see them. The in-memory entry may already
                // be updated even when the file write failed.
                LogWarningIfEnabled("[LevelCache] Could not record the level: " + ex.Message);
            }
        }

        /// <summary>
        /// At most every five seconds, check whether a level scene not yet recorded is active and record the
        /// biomes of its <c>MapHandler</c>.
        /// </summary>
        private void TickLevelCacheRecorder()
        {
            // unscaledTime ignores timeScale, so the five-second throttle keeps running while the
            // game is paused.
            if (Time.unscaledTime < _nextLevelRecordCheck)
                return;
            _nextLevelRecordCheck = Time.unscaledTime + 5f;

            string scene = SceneManager.GetActiveScene().name;
            // Non-level scenes return before the name check, so _lastRecordedLevelScene survives
            // menus, and re-entering the same level later is not recorded again.
            if (string.IsNullOrEmpty(scene) || !scene.StartsWith("Level_", StringComparison.OrdinalIgnoreCase)
                || string.Equals(scene, _lastRecordedLevelScene, StringComparison.OrdinalIgnoreCase))
                return;

            // Right after a scene switch the handler or its biomes may not exist yet. Returning
            // without marking the scene lets the next check retry it.
            MapHandler handler = FindFirstObjectByType<MapHandler>();
            if (handler == null || handler.biomes == null || handler.biomes.Count == 0)
                return;

            RecordLevelBiomes(scene, handler);
            // The scene is marked even if RecordLevelBiomes failed inside, because that method
            // swallows its errors.
            _lastRecordedLevelScene = scene;
        }

        /// <summary>
        /// The slot the save says this session is in (0 Shore, 1 Tropics/Roots, 2 Alpine/Mesa, 3 Volcano/Citadel),
        /// and the biome type the save says that slot holds.
        /// </summary>
        private static bool TryGetExpectedBiome(SaveMetadata metadata, out int slot, out Biome.BiomeType type)
        {
            // Defaults returned with false; callers must check the return value, not the slot.
            slot = -1;
            type = Biome.BiomeType.Shore;

            if (metadata == null)
                return false;

            // When the display helper yields nothing but the raw segment name contains "Citadel",
            // that label is used directly.
            string label = ToDisplaySegmentName(metadata.currentSegmentName, metadata.biomeId);
            if (string.IsNullOrEmpty(label) && !string.IsNullOrEmpty(metadata.currentSegmentName)
                && metadata.currentSegmentName.IndexOf("Citadel", StringComparison.OrdinalIgnoreCase) >= 0)
                label = "Citadel";

            label = CanonicalBiomeLabel(label);

            // Each label fixes both the slot index into a table entry and the biome type expected
            // there. A Citadel label yields Swamp, the name that slot-3 entries in the table use.
            switch (label)
            {
                case "Shore": slot = 0; type = Biome.BiomeType.Shore; return true;

                case "Tropics": slot = 1; type = Biome.BiomeType.Tropics; return true;
                case "Roots": slot = 1; type = Biome.BiomeType.Roots; return true;
                case "Alpine": slot = 2; type = Biome.BiomeType.Alpine; return true;
                case "Mesa": slot = 2; type = Biome.BiomeType.Mesa; return true;
                case "Volcano": slot = 3; type = Biome.BiomeType.Volcano; return true;
                case "Citadel": slot = 3; type = Biome.BiomeType.Swamp; return true;
            }

            // An unrecognised label returns false with slot -1.
            return false;
        }

        /// <summary>
        /// <c>true/false</c> when the cached entry for a level is readable and does/does not place the
        /// expected biome in the save's slot; <c>null</c> when there is nothing to say (no expected biome,
        /// no cache entry, or no such slot in it).
        /// </summary>
        private static bool? CachedLevelMatchesSave(string levelName, SaveMetadata metadata)
        {
            // With no levelName or no expected biome, the answer is unknown (null), not a
            // mismatch.
            if (string.IsNullOrEmpty(levelName) || !TryGetExpectedBiome(metadata, out int slot, out Biome.BiomeType want))
                return null;

            if (!GetLevelBiomeCache().TryGetValue(levelName, out string entry))
                return null;

            // A plain split with no trimming, so an entry with spaces after its commas would fail
            // to match.
            string[] types = entry.Split(',');
            if (slot >= types.Length)
                return null;

            // A save in an Alpine segment (slot 2) checked against Shore,Roots,Mesa,Swamp compares
            // "Mesa" with "Alpine" and returns false.
            return string.Equals(types[slot], want.ToString(), StringComparison.OrdinalIgnoreCase);
        }

    }
}
