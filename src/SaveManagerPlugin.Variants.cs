/*
 * Gathers map-variant and biome-composition data from the running level for expedition saves. It
 * then turns that data into labels and compares it with other levels. CaptureVariantsIntoMetadata
 * reads active variant objects through CaptureBiomeVariants and, when the scene yields nothing for
 * the current biome, fills gaps from MapBaker's baked table via TryGetMapBakerVariants.
 * BuildVariantText and PrettyVariantName shorten the raw "owner|group|object" entries into
 * readable names. VariantBiomeLabel and CanonicalBiomeLabel fold alternate biome names onto one
 * key so capture, lookup and display agree. GetLevelGroup, GetSavedGroupTypes and GroupQualifies
 * score a save's composition against a level, and the logging methods run once per session through
 * the static flags _mapBakerTableExported and _levelTableLogged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        // Builds the save's per-biome summary, appending the saved variant where one is known.
        internal static string DescribeSavedBiomesWithVariants(string[] savedTypes, Dictionary<string, string> savedVariants)
        {
            var fragments = new System.Collections.Generic.List<string>();
            foreach (string biomeType in savedTypes)
            {
                // A null entry is shown as "?" rather than skipped, so the summary keeps one
                // fragment per saved slot.
                string biome = biomeType ?? "?";
                string variant;
                // The lookup key is folded through VariantBiomeLabel while the printed name stays
                // as saved. For example, {"Beach","Alpine"} with variants {"Shore":"Red Beach"}
                // gives "Beach/Red Beach, Alpine".
                fragments.Add(savedVariants != null && savedVariants.TryGetValue(VariantBiomeLabel(biome), out variant) ? biome + "/" + variant : biome);
            }

            return string.Join(", ", fragments);
        }

        // Describes a level scene's biomes with their baked variants. Empty when the data
        // is not available.
        internal static string DescribeSceneBiomesWithVariants(string scene)
        {
            try
            {
                int? levelNumber = ParseLevelNumber(scene);
                MapBaker baker = Zorro.Core.SingletonAsset<MapBaker>.Instance;
                // The level number indexes both selectedBiomes and ScenePaths, so it must fall
                // inside both tables. An unparsable scene name also ends here with an empty
                // result.
                if (!levelNumber.HasValue || baker == null || baker.selectedBiomes == null || baker.ScenePaths == null || levelNumber.Value < 0 || levelNumber.Value >= baker.selectedBiomes.Count || levelNumber.Value >= baker.ScenePaths.Length)
                {
                    return string.Empty;
                }

                MapBaker.BiomeResult biomeResult = baker.selectedBiomes[levelNumber.Value];
                if (biomeResult == null || biomeResult.biomeTypes == null)
                {
                    return string.Empty;
                }

                Dictionary<string, string> variants;
                // The per-biome dictionary produced alongside the text is not needed here and is
                // discarded.
                return DescribeLevelBiomesWithVariants(baker, levelNumber.Value, biomeResult.biomeTypes.ConvertAll(t => t.ToString()), out variants);
            }
            catch (Exception)
            {
                // Any failure collapses to the empty string, which is the same "not available"
                // result as the guard clauses give.
                return string.Empty;
            }
        }

        // The metadata variant text per biome, e.g. {"Tropics":"Cactus"}.
        internal static Dictionary<string, string> GetSavedVariantTexts(SaveMetadata metadata)
        {
            // Biome labels are matched ignoring case.
            var variants = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (metadata == null || metadata.biomeVariants == null)
            {
                // Callers always get a dictionary, never null, so they can call TryGetValue
                // directly.
                return variants;
            }

            foreach (KeyValuePair<string, List<string>> item in metadata.biomeVariants)
            {
                // Biomes whose entries produce no readable text are left out entirely rather than
                // stored as empty strings.
                string text = BuildVariantText(item.Key, item.Value);
                if (!string.IsNullOrEmpty(text))
                {
                    variants[item.Key] = text;
                }
            }

            return variants;
        }

        // Logs the current segment with its biome, the hierarchy path of its parent object and
        // the siblings a few levels up, so it becomes visible which parent a segment landed on.
        private static void LogSegmentDiagnostic()
        {
            try
            {
                MapHandler handler = UnityEngine.Object.FindFirstObjectByType<MapHandler>();
                if (handler == null || handler.segments == null)
                {
                    return;
                }

                // The current segment enum is used directly as an index into segments. An index
                // outside the array gives no segment object, and the log then shows "?" for its
                // biome.
                int currentIndex = (int)handler.GetCurrentSegment();
                object currentSegment = (currentIndex >= 0 && currentIndex < handler.segments.Length) ? handler.segments[currentIndex] : null;
                GameObject currentParent = currentSegment != null ? GetSegmentParentObject(currentSegment) : null;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("[SegmentDiag] segment=").Append(handler.GetCurrentSegment()).Append(" (index ").Append(currentIndex).Append(") currentBiome=").Append(handler.GetCurrentBiome()).Append(" segmentBiomeField=").Append(currentSegment != null ? GetSegmentBiomeLabel(currentSegment, currentIndex) : "?").Append(" savedName=").Append(ResolveSegmentNameForSave(handler.GetCurrentSegment().ToString()));
                if (currentParent == null)
                {
                    sb.Append(" parent=none");
                }
                else
                {
                    List<string> pathParts = new List<string>();
                    // Walks from the parent up to the scene root and inserts at the front, so the
                    // joined path reads root first.
                    for (Transform t = currentParent.transform; t != null; t = t.parent)
                    {
                        pathParts.Insert(0, t.name);
                    }

                    sb.Append(" parentPath='").Append(string.Join("/", pathParts)).Append("' parentActive=").Append(currentParent.activeInHierarchy);
                    Transform up = currentParent.transform;
                    // Climbs at most four ancestors. For each one it lists up to twelve children
                    // of that ancestor's parent, which bounds the size of the log message.
                    for (int depth = 0; up != null && up.parent != null && depth < 4; depth++)
                    {
                        List<string> siblings = new List<string>();
                        for (int i = 0; i < up.parent.childCount && i < 12; i++)
                        {
                            Transform c = up.parent.GetChild(i);
                            // The flag is activeSelf, so a child marked "(on)" can still be hidden
                            // by an inactive ancestor.
                            siblings.Add(c.name + (c.gameObject.activeSelf ? "(on)" : "(off)"));
                        }

                        sb.Append("\n[SegmentDiag]   under '").Append(up.parent.name).Append("': ").Append(string.Join(", ", siblings));
                        up = up.parent;
                    }
                }

                // Everything goes out as one multi-line message so the lines of one diagnostic
                // stay together in the log.
                LogInfoIfEnabled(sb.ToString());
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[SegmentDiag] failed: " + ex.Message);
            }
        }

        // The label variants are stored and looked up under: "Beach" shares the Shore entry,
        // every other label goes through CanonicalBiomeLabel.
        private static string VariantBiomeLabel(string label)
        {
            // The comparison trims and ignores case, so " beach " also maps to "Shore".
            if (label != null && label.Trim().Equals("Beach", StringComparison.OrdinalIgnoreCase))
            {
                return "Shore";
            }

            return CanonicalBiomeLabel(label);
        }

        // Records the level's active variants in the save metadata, falling back to MapBaker's
        // baked variants when the scene shows none for the current biome.
        private void CaptureVariantsIntoMetadata(SaveEnvelope envelope, int? levelNumber)
        {
            // The segment diagnostic is logged before capture so it appears even when capture
            // fails.
            LogSegmentDiagnostic();
            try
            {
                MapHandler handler = UnityEngine.Object.FindFirstObjectByType<MapHandler>();
                string currentVariant;
                // Replaces the whole biomeVariants dictionary with what the scene shows now,
                // discarding anything the metadata held before.
                envelope.metadata.biomeVariants = CaptureBiomeVariants(handler, out currentVariant);
                envelope.metadata.currentVariant = currentVariant;
                // The baked fallback is tried only when the scene gave no current variant, tfaView
                // is false, a level number is known and a MapHandler exists.
                if (string.IsNullOrEmpty(currentVariant) && !tfaView && levelNumber.HasValue && handler != null)
                {
                    Dictionary<string, List<string>> bakedVariants;
                    string bakedCurrent;
                    if (TryGetMapBakerVariants(levelNumber.Value, handler.GetCurrentBiome().ToString(), out bakedVariants, out bakedCurrent))
                    {
                        foreach (KeyValuePair<string, List<string>> item in bakedVariants)
                        {
                            // Biomes already read from the scene keep their entries. Baked data
                            // only fills biomes the scene did not report.
                            if (!envelope.metadata.biomeVariants.ContainsKey(item.Key))
                            {
                                envelope.metadata.biomeVariants[item.Key] = item.Value;
                            }
                        }

                        // Overwrites the current variant with the baked one. This can still be
                        // empty when the baked table has variants for other biomes but not the
                        // current one.
                        envelope.metadata.currentVariant = bakedCurrent;
                    }
                }

                LogInfoIfEnabled("[Variants] Variant capture ran: " + envelope.metadata.biomeVariants.Count + " biome(s) with variants, current variant = '" + (envelope.metadata.currentVariant ?? string.Empty) + "'.");
                foreach (KeyValuePair<string, List<string>> item in envelope.metadata.biomeVariants)
                {
                    LogInfoIfEnabled("[Variants] " + item.Key + ": " + string.Join("; ", item.Value));
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including a missing metadata object, are logged and swallowed, so
                // the save goes on with whatever was set before the failure.
                LogWarningIfEnabled("[Variants] Skipped: " + ex.Message);
            }
        }

        // Writes MapBaker's baked biome types and variant names per level scene to a JSON file
        // in the config folder, once per session.
        private static void ExportMapBakerVariantTable(MapBaker baker)
        {
            if (_mapBakerTableExported || baker == null || baker.selectedBiomes == null || baker.ScenePaths == null)
            {
                return;
            }

            // The flag is set before the write, so a failed write is logged once and not retried
            // in this session.
            _mapBakerTableExported = true;
            try
            {
                System.Text.StringBuilder json = new System.Text.StringBuilder("{\n");
                bool first = true;
                // Runs only to the shorter of the two tables, because each level needs both its
                // scene path and its biome result.
                for (int level = 0; level < baker.ScenePaths.Length && level < baker.selectedBiomes.Count; level++)
                {
                    MapBaker.BiomeResult result = baker.selectedBiomes[level];
                    if (result == null || result.biomeTypes == null || result.variantNames == null)
                    {
                        continue;
                    }

                    List<string> pairs = new List<string>();
                    for (int slot = 0; slot < result.biomeTypes.Count; slot++)
                    {
                        // A slot with no variant name still gets an entry, with nothing after the
                        // colon.
                        string variant = slot < result.variantNames.Count ? result.variantNames[slot] : string.Empty;
                        // Backslashes are escaped before quotes. In the other order, the
                        // backslashes added for quotes would be doubled again.
                        pairs.Add("\"" + (result.biomeTypes[slot].ToString() + ":" + variant).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
                    }

                    // Each level becomes one line, shaped like "<scene file name>":
                    // ["<type>:<variant>", ...]. The first flag keeps a comma from preceding the
                    // first line.
                    json.Append(first ? " " : ",\n ").Append('"').Append(Path.GetFileNameWithoutExtension(baker.ScenePaths[level])).Append("\": [").Append(string.Join(", ", pairs)).Append(']');
                    first = false;
                }

                json.Append("\n}\n");
                // The file is rewritten each session, not appended to.
                File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "zaldaNor.levelvariants.json"), json.ToString());
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[MapBakerDiag] could not write the variant table: " + ex.Message);
            }
        }

        // MapBaker's baked variants for a level, grouped by biome. Only used when the scene at
        // that index really is the requested level.
        internal static bool TryGetMapBakerVariants(int levelNumber, string currentBiomeLabel, out Dictionary<string, List<string>> perBiome, out string currentText)
        {
            // Both outputs are set before any check, so every false return still hands back an
            // empty dictionary and empty text.
            perBiome = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            currentText = string.Empty;
            try
            {
                MapBaker baker = Zorro.Core.SingletonAsset<MapBaker>.Instance;
                if (baker == null || baker.selectedBiomes == null || baker.ScenePaths == null || levelNumber < 0 || levelNumber >= baker.selectedBiomes.Count || levelNumber >= baker.ScenePaths.Length)
                {
                    return false;
                }

                // The scene stored at this index must parse back to the same level number.
                // Otherwise the tables are ordered differently, and the data would belong to
                // another level.
                if (ParseLevelNumber(Path.GetFileNameWithoutExtension(baker.ScenePaths[levelNumber])) != levelNumber)
                {
                    return false;
                }

                MapBaker.BiomeResult result = baker.selectedBiomes[levelNumber];
                if (result == null || result.biomeTypes == null || result.variantNames == null)
                {
                    return false;
                }

                // Only slots present in both lists are read, so extra biome types without a
                // variant name are ignored.
                for (int slot = 0; slot < result.biomeTypes.Count && slot < result.variantNames.Count; slot++)
                {
                    string variant = result.variantNames[slot];
                    // Blank names and "None" in any case mean the slot has no variant.
                    if (string.IsNullOrWhiteSpace(variant) || variant.Trim().Equals("None", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string label = VariantBiomeLabel(result.biomeTypes[slot].ToString());
                    List<string> entries;
                    if (!perBiome.TryGetValue(label, out entries))
                    {
                        entries = new List<string>();
                        perBiome[label] = entries;
                    }

                    // Entries use the same three-part "owner|group|name" shape as scene-captured
                    // ones, so BuildVariantText can match on the last part either way.
                    entries.Add("MapBaker|Slot" + slot + "|" + variant.Trim());
                }

                List<string> currentEntries;
                if (perBiome.TryGetValue(VariantBiomeLabel(currentBiomeLabel), out currentEntries))
                {
                    // The current biome label is folded the same way as the keys. A "Beach"
                    // current biome therefore finds the "Shore" entries.
                    currentText = BuildVariantText(VariantBiomeLabel(currentBiomeLabel), currentEntries);
                }

                // Returns true whenever any biome had a variant, even if the current biome had
                // none and currentText stays empty.
                return perBiome.Count > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Logs MapBaker's table sizes and the baked data at each index the level could map to.
        private static void LogMapBakerVariantDiagnostic(int? dailyLevelIndex, int? levelNumber)
        {
            try
            {
                MapBaker baker = Zorro.Core.SingletonAsset<MapBaker>.Instance;
                if (baker == null)
                {
                    LogInfoIfEnabled("[MapBakerDiag] MapBaker is not available.");
                    return;
                }

                // The one-time JSON export rides on this diagnostic, so it only happens when this
                // method runs with a MapBaker present.
                ExportMapBakerVariantTable(baker);
                // A value of -1 marks a missing table in the log, as distinct from an empty one.
                int biomeCount = baker.selectedBiomes != null ? baker.selectedBiomes.Count : -1;
                int sceneCount = baker.ScenePaths != null ? baker.ScenePaths.Length : -1;
                int idCount = baker.BiomeIDs != null ? baker.BiomeIDs.Count : -1;
                LogInfoIfEnabled("[MapBakerDiag] BiomeIDs=" + idCount + " ScenePaths=" + sceneCount + " selectedBiomes=" + biomeCount + " dailyLevelIndex=" + (dailyLevelIndex.HasValue ? dailyLevelIndex.Value.ToString() : "-") + " levelNumber=" + (levelNumber.HasValue ? levelNumber.Value.ToString() : "-"));
                if (biomeCount <= 0)
                {
                    return;
                }

                List<KeyValuePair<string, int>> candidates = new List<KeyValuePair<string, int>>();
                if (dailyLevelIndex.HasValue)
                {
                    // The daily index is shifted by NextLevelService.debugLevelIndexOffset before
                    // use, and the shifted value is what the candidates are built from.
                    int dailyIndex = dailyLevelIndex.Value + NextLevelService.debugLevelIndexOffset;
                    candidates.Add(new KeyValuePair<string, int>("dailyIndex", dailyIndex));
                    // A negative shifted index stays negative under %, and the range check below
                    // then reports it as out of range.
                    candidates.Add(new KeyValuePair<string, int>("dailyIndex % selectedBiomes", dailyIndex % biomeCount));
                    if (sceneCount > 0)
                    {
                        candidates.Add(new KeyValuePair<string, int>("dailyIndex % ScenePaths", dailyIndex % sceneCount));
                    }
                }

                if (levelNumber.HasValue)
                {
                    candidates.Add(new KeyValuePair<string, int>("levelNumber", levelNumber.Value));
                }

                foreach (KeyValuePair<string, int> candidate in candidates)
                {
                    int index = candidate.Value;
                    // Each candidate is only checked against selectedBiomes. BiomeIDs and
                    // ScenePaths may be shorter, which is why those lookups fall back to "-".
                    if (index < 0 || index >= biomeCount)
                    {
                        LogInfoIfEnabled("[MapBakerDiag]   " + candidate.Key + " = " + index + ": out of range");
                        continue;
                    }

                    MapBaker.BiomeResult result = baker.selectedBiomes[index];
                    string biomeId = baker.BiomeIDs != null && index < baker.BiomeIDs.Count ? baker.BiomeIDs[index] : "-";
                    string scene = baker.ScenePaths != null && index < baker.ScenePaths.Length ? baker.ScenePaths[index] : "-";
                    string types = result != null && result.biomeTypes != null ? string.Join(",", result.biomeTypes) : "-";
                    string variants = result != null && result.variantNames != null ? string.Join("; ", result.variantNames) : "-";
                    LogInfoIfEnabled("[MapBakerDiag]   " + candidate.Key + " = " + index + ": biomeId=" + biomeId + " scene=" + scene + " types=" + types + " variants=[" + variants + "]");
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[MapBakerDiag] failed: " + ex.Message);
            }
        }

        // Reads the active variant objects under each segment's parent, grouped by biome, and
        // the variant text of the current biome.
        internal static Dictionary<string, List<string>> CaptureBiomeVariants(MapHandler handler, out string currentVariantText)
        {
            currentVariantText = string.Empty;
            // Biome keys ignore case, so segments reporting "Alpine" and "alpine" merge into one
            // list.
            Dictionary<string, List<string>> perBiome = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (handler == null || handler.segments == null)
                {
                    return perBiome;
                }

                HashSet<string> levelBiomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (handler.biomes != null)
                {
                    foreach (Biome.BiomeType biome in handler.biomes)
                    {
                        // The level's biome list is folded with the same label function as the
                        // segments. Otherwise "Beach" and "Shore" would not be recognised as the
                        // same biome.
                        levelBiomes.Add(VariantBiomeLabel(biome.ToString()));
                    }
                }

                for (int index = 0; index < handler.segments.Length; index++)
                {
                    object segment = handler.segments[index];
                    GameObject parent = GetSegmentParentObject(segment);
                    if (parent == null)
                    {
                        continue;
                    }

                    string label = VariantBiomeLabel(GetSegmentBiomeLabel(segment, index));
                    // Inactive parents of biomes the level does not use are skipped; the Peak is always read.
                    if (levelBiomes.Count > 0 && !levelBiomes.Contains(label) && !parent.activeInHierarchy && !string.Equals(label, "Peak", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    List<string> entries = new List<string>();
                    // Passing true also finds selectors on inactive objects, which the check above
                    // may have let through.
                    foreach (VariantObjectSelector selector in parent.GetComponentsInChildren<VariantObjectSelector>(true))
                    {
                        // Collects every VariantObject below the selector, including ones under
                        // nested objects, once per selector, and reuses them for all four groups.
                        VariantObject[] variantObjects = selector.GetComponentsInChildren<VariantObject>(true);
                        foreach (VariantObject.Group group in new[] { VariantObject.Group.A, VariantObject.Group.B, VariantObject.Group.C, VariantObject.Group.D })
                        {
                            List<VariantObject> choices = new List<VariantObject>();
                            foreach (VariantObject variantObject in variantObjects)
                            {
                                // Objects with a zero spawn chance can never be picked, so they do
                                // not count as choices.
                                if (variantObject != null && variantObject.group == group && variantObject.spawnChance > 0f)
                                {
                                    choices.Add(variantObject);
                                }
                            }

                            // A group with a single choice is not a variant.
                            if (choices.Count < 2)
                            {
                                continue;
                            }

                            foreach (VariantObject choice in choices)
                            {
                                // Among the choices, the active one or ones are taken as the
                                // rolled variant. Each is recorded as "selector|group|object".
                                if (choice.gameObject.activeSelf)
                                {
                                    entries.Add(selector.name + "|" + group + "|" + choice.name);
                                }
                            }
                        }
                    }

                    foreach (VariationSwapper swapper in parent.GetComponentsInChildren<VariationSwapper>(true))
                    {
                        // A swapper with fewer than two variations has nothing to choose between.
                        if (swapper.Variations == null || swapper.Variations.Length < 2)
                        {
                            continue;
                        }

                        foreach (VariationSwapper.Variation variation in swapper.Variations)
                        {
                            // A variation counts as chosen when its parent object is itself
                            // active. These entries carry "Swap" in the middle, which
                            // BuildVariantText uses to list them first.
                            if (variation != null && variation.parent != null && variation.parent.activeSelf)
                            {
                                entries.Add(swapper.name + "|Swap|" + variation.parent.name);
                            }
                        }
                    }

                    if (entries.Count == 0)
                    {
                        continue;
                    }

                    List<string> existing;
                    // Several segments can share a biome label, so later segments append to the
                    // existing list rather than replacing it.
                    if (perBiome.TryGetValue(label, out existing))
                    {
                        existing.AddRange(entries);
                    }
                    else
                    {
                        perBiome[label] = entries;
                    }
                }

                string currentLabel = VariantBiomeLabel(handler.GetCurrentBiome().ToString());
                List<string> currentEntries;
                if (perBiome.TryGetValue(currentLabel, out currentEntries))
                {
                    // The current biome's text is built from the merged list, so it includes
                    // entries from every segment with that label.
                    currentVariantText = BuildVariantText(currentLabel, currentEntries);
                }
            }
            catch (Exception ex)
            {
                // On failure the dictionary keeps whatever was gathered before the exception, and
                // currentVariantText may stay empty.
                LogWarningIfEnabled("[Variants] Could not read the biome variants: " + ex.Message);
            }

            return perBiome;
        }

        // The segment's biome read by reflection from its "biome" property or "_biome"/"biome"
        // field, falling back to the segment enum name.
        private static string GetSegmentBiomeLabel(object segment, int index)
        {
            try
            {
                // Non-public members are included because the segment's biome may be held in a
                // private field.
                const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
                Type segmentType = segment.GetType();
                // The property is tried first. The "_biome" field and then the "biome" field are
                // tried only when the property is missing or returns null.
                System.Reflection.PropertyInfo property = segmentType.GetProperty("biome", flags);
                object value = property != null ? property.GetValue(segment, null) : null;
                if (value == null)
                {
                    foreach (string fieldName in new[] { "_biome", "biome" })
                    {
                        System.Reflection.FieldInfo field = segmentType.GetField(fieldName, flags);
                        value = field != null ? field.GetValue(segment) : null;
                        if (value != null)
                        {
                            break;
                        }
                    }
                }

                if (value != null)
                {
                    return value.ToString();
                }
            }
            catch (Exception)
            {
            }

            // Any reflection failure or null value falls back to the Segment name for this index.
            // For an index that is not a defined value, this prints as the number.
            return ((Segment)index).ToString();
        }

        private static string LettersOnly(string value)
        {
            // Null becomes "", and everything but letters is dropped before lowercasing, so
            // "Red_Sand 2" becomes "redsand".
            return new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(value ?? string.Empty, c => char.IsLetter(c)))).ToLowerInvariant();
        }

        // The variant names known per biome label (as VariantBiomeLabel gives it), in the order
        // BuildVariantText lists them.
        private static readonly Dictionary<string, string[]> KnownBiomeVariants = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Shore", new[] { "Default", "Red Sand", "Blue Sand" } },
            { "Mesa", new[] { "Default", "Scorpions Hell", "Cacus Hell", "Tumbler Hell" } }
        };

        // Readable variant text for a biome: the known variant names the entries mention (at
        // most three), otherwise the prettified object names, swapper entries first.
        internal static string BuildVariantText(string biomeLabel, List<string> entries)
        {
            // No entries means no text. This is also how CaptureBiomeVariants and
            // TryGetMapBakerVariants leave currentText empty.
            if (entries == null || entries.Count == 0)
            {
                return string.Empty;
            }

            string[] knownVariants;
            if (!string.IsNullOrEmpty(biomeLabel) && KnownBiomeVariants.TryGetValue(biomeLabel, out knownVariants))
            {
                List<string> names = new List<string>();
                foreach (string known in knownVariants)
                {
                    // Matching compares letters only. An entry whose last part is "RedSand_01"
                    // matches the known name "Red Sand", because "redsand01" reduced to letters
                    // contains "redsand".
                    string knownLetters = LettersOnly(known);
                    foreach (string entry in entries)
                    {
                        string[] parts = entry.Split('|');
                        if (!LettersOnly(parts[parts.Length - 1]).Contains(knownLetters))
                        {
                            continue;
                        }

                        // Some known names are shown under a different display name. The match
                        // itself still uses the known spelling.
                        string name = known.Equals("Red Sand", StringComparison.OrdinalIgnoreCase) ? "Red Beach"
                            : known.Equals("Blue Sand", StringComparison.OrdinalIgnoreCase) ? "Blue Beach"
                            : known.Equals("Scorpions Hell", StringComparison.OrdinalIgnoreCase) ? "Scorpion Hell"
                            : known.Equals("Cacus Hell", StringComparison.OrdinalIgnoreCase) ? "Cactus Hell"
                            : known.Equals("Tumbler Hell", StringComparison.OrdinalIgnoreCase) ? "Tumble Hell"
                            : known;
                        if (!names.Contains(name))
                        {
                            names.Add(name);
                        }

                        // One matching entry is enough for each known name. Names come out in the
                        // order of the known list, not the order of the entries.
                        break;
                    }
                }

                if (names.Count > 1)
                {
                    // "Default" is dropped when a real variant also matched, so it appears only on
                    // its own.
                    names.Remove("Default");
                }

                if (names.Count > 0)
                {
                    // At most three known names are shown, with no ellipsis. The fallback below
                    // adds one.
                    return string.Join(", ", System.Linq.Enumerable.Take(names, 3));
                }
            }

            List<string> prettyNames = new List<string>();
            // Swapper entries come first, so whole-area swaps lead the label ahead of individual
            // object choices.
            IEnumerable<string> ordered = System.Linq.Enumerable.Concat(System.Linq.Enumerable.Where(entries, e => e.Contains("|Swap|")), System.Linq.Enumerable.Where(entries, e => !e.Contains("|Swap|")));
            foreach (string entry in ordered)
            {
                string[] parts = entry.Split('|');
                string name = PrettyVariantName(parts[parts.Length - 1]);
                // Names that prettify to nothing are dropped, and repeats from several segments
                // are shown once.
                if (name.Length > 0 && !prettyNames.Contains(name))
                {
                    prettyNames.Add(name);
                }
            }

            string joined = string.Join(", ", System.Linq.Enumerable.Take(prettyNames, 3));
            // A trailing ", ..." signals that more than three distinct names were found.
            return prettyNames.Count > 3 ? joined + ", ..." : joined;
        }

        internal static string PrettyVariantName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            // Any spelling of "no variant", whatever its case, spacing or punctuation, reads as
            // "Default".
            if (LettersOnly(raw) == "novariant")
            {
                return "Default";
            }

            // Traced example: "CactusHell_Variant(Clone)" loses "(Clone)" and its underscore,
            // gains a space at the lower-to-upper case change, loses the whole word "Variant", and
            // ends as "Cactus Hell".
            string name = raw.Replace("(Clone)", string.Empty).Replace('_', ' ').Replace('-', ' ');
            name = System.Text.RegularExpressions.Regex.Replace(name, "([a-z0-9])([A-Z])", "$1 $2");
            name = System.Text.RegularExpressions.Regex.Replace(name, "\\b(Variant|Variation|Var)\\b", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return System.Text.RegularExpressions.Regex.Replace(name, "\\s+", " ").Trim();
        }

        internal static string VariantListSuffix(SaveMetadata metadata)
        {
            // The three leading spaces separate the suffix from the text it is appended to.
            // Metadata with no current variant adds nothing.
            return metadata != null && !string.IsNullOrWhiteSpace(metadata.currentVariant) ? "   Variant: " + metadata.currentVariant : string.Empty;
        }

        // Maps alternate biome spellings to one label: the kiln/caldera names to Volcano,
        // gloom/swamp to Citadel. Other labels pass through unchanged.
        private static string CanonicalBiomeLabel(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                // Null and empty labels are returned unchanged, so VariantBiomeLabel can pass them
                // through.
                return label;
            }

            // Matching trims and ignores case, but an unmatched label is returned exactly as
            // given, untrimmed.
            switch (label.Trim().ToLowerInvariant())
            {
                case "thekiln":
                case "kiln":
                case "caldera":
                    return "Volcano";
                case "gloom":
                case "citadel":
                case "swamp":
                    return "Citadel";
            }

            return label;
        }

        // Whether a saved biome id fits the level's id: the first two letters must match, the
        // third may swap Alpine/Mesa and the fourth Volcano/Swamp. Missing ids always fit.
        private static bool BiomeIdsCompatible(string savedId, string levelId)
        {
            if (string.IsNullOrWhiteSpace(savedId) || string.IsNullOrWhiteSpace(levelId))
            {
                // A missing id on either side never blocks a match.
                return true;
            }

            if (savedId.Length < 4 || levelId.Length < 4)
            {
                // Ids shorter than four letters cannot be compared slot by slot, so only an exact
                // match, ignoring case, counts.
                return string.Equals(savedId, levelId, StringComparison.OrdinalIgnoreCase);
            }

            char[] saved = savedId.ToUpperInvariant().ToCharArray();
            char[] level = levelId.ToUpperInvariant().ToCharArray();
            if (saved[0] != level[0] || saved[1] != level[1])
            {
                return false;
            }

            // For example, "STAV" fits "STMS" because both swap pairs apply, but it does not fit
            // "TSAV" because the first two letters differ. Letters after the fourth are never
            // compared.
            bool outerOk = saved[2] == level[2] || ((saved[2] == 'A' || saved[2] == 'M') && (level[2] == 'A' || level[2] == 'M'));
            bool innerOk = saved[3] == level[3] || ((saved[3] == 'V' || saved[3] == 'S') && (level[3] == 'V' || level[3] == 'S'));
            return outerOk && innerOk;
        }

        // The biome id to record for this run: the first letters of the biomes the handler
        // has loaded when there are at least four, otherwise MapBaker's id for the level.
        private static string ResolveSaveBiomeId(int dailyLevelIndexWithOffset)
        {
            try
            {
                MapHandler handler = UnityEngine.Object.FindFirstObjectByType<MapHandler>();
                // Fewer than four loaded biomes is taken as an incomplete list, so MapBaker's id
                // is used instead.
                if (handler != null && handler.biomes != null && handler.biomes.Count >= 4)
                {
                    // Builds the id from the first character of each biome enum name, in the
                    // handler's order. More than four loaded biomes give a longer id.
                    return new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(handler.biomes, b => b.ToString()[0])));
                }
            }
            catch (Exception)
            {
            }

            // Also reached when reading the handler throws. This MapBaker call is outside the try,
            // so a failure here reaches the caller.
            return Zorro.Core.SingletonAsset<MapBaker>.Instance.GetBiomeID(dailyLevelIndexWithOffset);
        }

        // The level's biome composition: from the level biome table when it lists the level
        // (then .certain is set), otherwise from its baked biome id, and null for levels with
        // neither.
        private static LevelGroup GetLevelGroup(string levelName, MapBaker baker)
        {
            string table;
            // The cached table value is a comma-separated list of type names. Only its first four
            // entries are used.
            if (GetLevelBiomeCache().TryGetValue(levelName, out table))
            {
                string[] parts = table.Split(',');
                var fromTable = new LevelGroup { certain = true };
                for (int i = 0; i < 4 && i < parts.Length; i++)
                {
                    fromTable.types[i] = parts[i].Trim();
                }

                return fromTable;
            }

            // An unparsable level name becomes -1, and the check below turns that into null.
            int levelIndex = ParseLevelNumber(levelName) ?? -1;
            if (levelIndex < 0 || baker.BiomeIDs == null || levelIndex >= baker.BiomeIDs.Count || string.IsNullOrEmpty(baker.BiomeIDs[levelIndex]))
            {
                return null;
            }

            string id = baker.BiomeIDs[levelIndex];
            var group = new LevelGroup();
            for (int slot = 0; slot < 4 && slot < id.Length; slot++)
            {
                // Each letter is decoded with its slot number, because TypeFromIdLetter takes the
                // slot as well as the letter.
                group.types[slot] = TypeFromIdLetter(slot, id[slot]);
            }

            return group;
        }

        // The saved biome composition: slots 1-3 from the saved biome id letters, with the
        // expected biome's slot taken from the metadata when it is known.
        private static string[] GetSavedGroupTypes(SaveMetadata metadata, out bool haveExpected, out int expectedSlot)
        {
            string[] savedTypes = new string[4];
            string savedId = metadata != null ? metadata.biomeId : null;
            if (!string.IsNullOrEmpty(savedId))
            {
                // Slot 0 is never filled and stays null, and GroupQualifies starts at slot 1, so
                // it never takes part in a comparison.
                for (int slot = 1; slot < 4 && slot < savedId.Length; slot++)
                {
                    savedTypes[slot] = TypeFromIdLetter(slot, savedId[slot]);
                }
            }

            Biome.BiomeType expectedType;
            haveExpected = TryGetExpectedBiome(metadata, out expectedSlot, out expectedType);
            // The expected biome from the metadata overrides the id letter for its slot, because
            // it is the more specific source.
            if (haveExpected && expectedSlot >= 1 && expectedSlot < 4)
            {
                savedTypes[expectedSlot] = expectedType.ToString();
            }

            return savedTypes;
        }

        // Whether a candidate level fits the saved composition, scoring the matching slots:
        // slot 1 must match; on the expected slot an uncertain candidate holding Alpine or
        // Volcano may swap Alpine/Mesa (slot 2) or Volcano/Swamp (slot 3); other differing
        // slots are ignored.
        private static bool GroupQualifies(LevelGroup candidate, string[] saved, bool haveExpected, int expectedSlot, out int score)
        {
            score = 0;
            for (int slot = 1; slot < 4; slot++)
            {
                string savedType = saved[slot];
                string candidateType = candidate.types[slot];
                // A slot unknown on either side is skipped and neither scores nor fails.
                if (savedType == null || candidateType == null)
                {
                    continue;
                }

                if (string.Equals(savedType, candidateType, StringComparison.OrdinalIgnoreCase))
                {
                    // Scoring gives 4 for the expected slot, 3 for slot 1 and 1 otherwise. Saved
                    // Tropics, Mesa, Volcano against an identical candidate with expected slot 2
                    // scores 3 + 4 + 1 = 8.
                    score += (haveExpected && slot == expectedSlot) ? 4 : (slot == 1 ? 3 : 1);
                    continue;
                }

                if (slot == 1)
                {
                    // A differing slot 1 always disqualifies, whatever the other slots hold.
                    return false;
                }

                if (!haveExpected || slot != expectedSlot)
                {
                    // Differences outside the expected slot are tolerated but add nothing to the
                    // score.
                    continue;
                }

                bool tfaRemix = candidateType == "Alpine" || candidateType == "Volcano";
                bool classMatch = (slot == 2 && ((savedType == "Mesa" && candidateType == "Alpine") || (savedType == "Alpine" && candidateType == "Mesa"))) || (slot == 3 && ((savedType == "Swamp" && candidateType == "Volcano") || (savedType == "Volcano" && candidateType == "Swamp")));
                // The swap is accepted only for a candidate built from id letters, not from the
                // table, whose slot holds Alpine or Volcano and forms one of the two swap pairs
                // with the saved type. An accepted swap adds no score.
                if (candidate.certain || !classMatch || !tfaRemix)
                {
                    return false;
                }
            }

            return true;
        }

        // Logs once how the game's baked biome ids compare with the embedded level table.
        private static void LogLevelBiomeTableOnce()
        {
            if (_levelTableLogged)
            {
                return;
            }

            // The flag is set before the work, so a failure is logged once and the comparison is
            // not retried.
            _levelTableLogged = true;
            try
            {
                MapBaker baker = Zorro.Core.SingletonAsset<MapBaker>.Instance;
                int total = baker.ScenePaths != null ? baker.ScenePaths.Length : 0;
                Dictionary<string, string> table = GetEmbeddedLevelTable();
                // A count mismatch is only warned about. The comparison still runs over the levels
                // the table does cover.
                if (total != table.Count)
                {
                    LogWarningIfEnabled(string.Format("[LevelTable] The game has {0} level scenes but the embedded table covers {1}. Re-run extract_level_biomes.py and update the table.", total, table.Count));
                }

                int exact = 0;
                int compatible = 0;
                int checkedCount = 0;
                var mismatches = new List<string>();
                int i;
                for (i = 0; i < total; i++)
                {
                    string sceneName = baker.GetLevel(i);
                    string tableTypes;
                    // Levels the table lacks, or that have no baked id, are skipped and not
                    // counted in checkedCount.
                    if (!table.TryGetValue(sceneName, out tableTypes) || baker.BiomeIDs == null || i >= baker.BiomeIDs.Count)
                    {
                        continue;
                    }

                    checkedCount++;
                    // The table's types become an id made of their first letters, with "?" for a
                    // blank entry. For example, "Shore, Tropics, Alpine, Volcano" becomes "STAV".
                    string tableId = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(tableTypes.Split(','), part => part.Trim().Length > 0 ? part.Trim()[0] : '?')));
                    string gameId = baker.BiomeIDs[i];
                    bool isExact = string.Equals(tableId, gameId, StringComparison.OrdinalIgnoreCase);
                    bool isCompatible = BiomeIdsCompatible(tableId, gameId);
                    if (isExact)
                    {
                        exact++;
                    }

                    // Compatible counts include exact matches, so compatible is never lower than
                    // exact.
                    if (isCompatible)
                    {
                        compatible++;
                    }

                    // At most 40 mismatch lines are kept so the summary message stays bounded.
                    // Each line is marked as a swap-letter-only difference or a real one.
                    if (!isExact && mismatches.Count < 40)
                    {
                        mismatches.Add(string.Format("{0}: table {1} / BiomeIDs[{2}] {3}{4}", sceneName, tableId, i, gameId, isCompatible ? " (variant letters only)" : " (DIFFERENT)"));
                    }
                }

                string summary = string.Format("BiomeIDs[n] vs the embedded table over {0} levels: exact {1}, compatible (Alpine/Mesa, Volcano/Swamp letters aside) {2}. {3}", checkedCount, exact, compatible, string.Join("; ", mismatches));
                LogInfoIfEnabled("[LevelTable] " + summary);
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[LevelTable] Failed: " + ex.Message);
            }
        }
    }
}
