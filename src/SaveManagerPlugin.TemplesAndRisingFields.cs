/*
 * Records temple puzzle layouts and rising lava or fog fields into save data, restores the rising
 * fields and pushes their state to other players, and writes one-off diagnostic logs. During a
 * save, CaptureTemples and CaptureLavaRising fill snapshot objects. RestoreLavaRising runs only on
 * the master client or offline; it matches each snapshot to a live LavaRising by transform path
 * and passes the match to ApplyLavaRisingState, which may reset the field and starts a coroutine
 * when remote clients need a two-step resync. The diagnostics dump reflected field values of fog,
 * gloom and map segment components once per scene, sample gloom field heights at fixed times after
 * a load, and trace body part heights after a teleport. State shared across calls lives in the
 * instance fields _templeDiagScene, _lastRestoredLavaSnapshots and _proxySnapScheduled, and each
 * step that touches game objects catches its exceptions and logs them as warnings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using Zorro.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using RaycastHit = UnityEngine.RaycastHit;
using Vector3 = UnityEngine.Vector3;
using Peak;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Appends one TempleSnapshot per non-null TempleConfig found by the save-time world scan.
        /// The caller owns the output list, and existing entries are kept. Nothing is added when
        /// either argument is null.
        /// </summary>
        private void CaptureTemples(List<TempleSnapshot> output, SaveManagerPlugin.WorldScanResult worldScan)
        {
            // A null list or scan leaves the output unchanged, and the diagnostics below are
            // skipped too.
            if (output == null || worldScan == null)
                return;

            // Runs the scene diagnostics before any temple is read, so they are logged even when
            // the scan found no temples. The method itself limits them to once per scene.
            LogTempleSceneDiagnostics(worldScan.templeConfigs.Count);
            foreach (TempleConfig config in worldScan.templeConfigs)
            {
                if (config == null)
                    continue;

                // Each temple is captured in its own try block, so one failing temple is skipped
                // with a warning and the others are still captured.
                try
                {
                    TempleSnapshot snapshot = new TempleSnapshot { objectPath = BuildTransformPath(config.transform) };
                    int seed;
                    // When TryGetTempleSeed fails, hasSeed is false and seed keeps whatever the
                    // out parameter was set to. Readers should check hasSeed before using seed.
                    snapshot.hasSeed = TryGetTempleSeed(config, out seed);
                    snapshot.seed = seed;

                    if (config.columns != null)
                    {
                        foreach (GameObject column in config.columns)
                        {
                            // A missing column still adds a default position and zero quarter
                            // turns, so entry i of both lists always belongs to column i of
                            // config.columns. For example, columns [A, null, C] give three
                            // positions, the middle one being the default value.
                            if (column == null)
                            {
                                snapshot.columnPositions.Add(new Vector3Snapshot());
                                snapshot.columnQuarterTurns.Add(0);
                            }
                            else
                            {
                                snapshot.columnPositions.Add(new Vector3Snapshot(column.transform.position));
                                snapshot.columnQuarterTurns.Add(GetTempleColumnQuarterTurns(column));
                            }
                        }
                    }

                    if (config.arrowShooters != null)
                    {
                        // A null or inactive shooter is stored as false, which keeps the list the
                        // same length as config.arrowShooters.
                        foreach (GameObject shooter in config.arrowShooters)
                            snapshot.arrowShooterActive.Add(shooter != null && shooter.activeSelf);
                    }

                    // The snapshot is added before the log line, so a failure while formatting the
                    // log still leaves the temple in the output.
                    output.Add(snapshot);
                    LogInfoIfEnabled(string.Format("[Temple] Captured '{0}': {1} column(s), {2} arrow shooter(s), seed {3}.",
                        Safe(snapshot.objectPath), snapshot.columnPositions.Count, snapshot.arrowShooterActive.Count,
                        snapshot.hasSeed ? snapshot.seed.ToString() : "unknown"));
                }
                catch (Exception ex)
                {
                    LogWarningIfEnabled("[Temple] Failed to capture temple: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Logs scene, gloom, map segment and biome diagnostics at most once for each active scene
        /// name. When templeCount is zero, it also counts the component types found under the gloom
        /// biome object. All failures end up in the outer catch or in the inner biome catch, so a
        /// failure is never thrown to CaptureTemples.
        /// </summary>
        private void LogTempleSceneDiagnostics(int templeCount)
        {
            string sceneName = SceneManager.GetActiveScene().name;
            // The scene name is stored before any logging runs. A scene whose diagnostics fail
            // partway is therefore not retried, and returning to a scene with the same name logs
            // nothing.
            if (string.Equals(_templeDiagScene, sceneName, StringComparison.Ordinal))
                return;

            _templeDiagScene = sceneName;
            try
            {
                LogInfoIfEnabled(string.Format("[TempleDiag] Scene '{0}': save-time scan found {1} TempleConfig component(s).", sceneName, templeCount));
                LogGloomHazardDiagnostics();
                LogStatusFieldGloomDrivers();
                LogGloomFieldHeights("at first save in scene");

                if (MapHandler.Exists)
                {
                    MapHandler mapHandler = Object.FindFirstObjectByType<MapHandler>();
                    if (mapHandler != null)
                    {
                        // The current segment value is cast to an int and used as an index into
                        // the segments collection.
                        int segmentIndex = (int)mapHandler.GetCurrentSegment();
                        object segment = null;
                        // An index outside the collection throws, and the empty catch turns that
                        // into a null segment, so the field dump is skipped.
                        try
                        {
                            segment = mapHandler.segments[segmentIndex];
                        }
                        catch (Exception)
                        {
                        }

                        if (segment != null)
                        {
                            StringBuilder fields = new StringBuilder();
                            // Dumps every instance field, public or not. Unity objects show as
                            // Type:name, and strings, primitives and enums show as their value.
                            // Any other value shows only its type name, so nested data is never
                            // walked.
                            foreach (FieldInfo field in segment.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                            {
                                object value;
                                try
                                {
                                    value = field.GetValue(segment);
                                }
                                catch (Exception)
                                {
                                    continue;
                                }

                                string text;
                                if (value == null)
                                {
                                    text = "null";
                                }
                                else
                                {
                                    // The cast to object tests for a real C# reference. Unity's
                                    // overloaded inequality then tells live objects from destroyed
                                    // ones, which are logged as "destroyed" instead of throwing on
                                    // .name.
                                    Object unityObject = value as Object;
                                    if ((object)unityObject != null)
                                        text = unityObject != null ? unityObject.GetType().Name + ":" + unityObject.name : "destroyed";
                                    else if (value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
                                        text = value.ToString();
                                    else
                                        text = value.GetType().Name;
                                }
                                fields.Append(field.Name).Append('=').Append(text).Append("; ");
                            }
                            LogInfoIfEnabled(string.Format("[TempleDiag] Current segment index {0} ({1}) {2} fields: {3}",
                                segmentIndex, mapHandler.GetCurrentSegment(), segment.GetType().Name, fields));
                        }
                    }
                }

                try
                {
                    // Lists each direct child of Map whose name starts with Biome_, ignoring case,
                    // together with that child's own children and their activeSelf flags.
                    GameObject map = GameObject.Find("Map");
                    if (map != null)
                    {
                        foreach (Transform biome in map.transform)
                        {
                            if (!biome.name.StartsWith("Biome_", StringComparison.OrdinalIgnoreCase))
                                continue;

                            StringBuilder children = new StringBuilder();
                            int childCount = 0;
                            foreach (Transform child in biome)
                            {
                                // childCount is compared before it is incremented, so children 0
                                // to 13 are listed and the fifteenth child adds "..." and ends the
                                // loop. A biome with exactly 14 children gets no ellipsis.
                                if (childCount++ >= 14)
                                {
                                    children.Append("...");
                                    break;
                                }
                                children.Append(child.name).Append(child.gameObject.activeSelf ? "(on) " : "(off) ");
                            }
                            LogInfoIfEnabled(string.Format("[BiomeDiag] {0} (activeSelf={1}): {2}", biome.name, biome.gameObject.activeSelf, children));
                        }
                    }

                    // The level and biome lines are logged only after the service reports that it
                    // has received a level index.
                    NextLevelService nextLevelService = GameHandler.GetService<NextLevelService>();
                    if (nextLevelService != null && nextLevelService.HasReceivedLevelIndex)
                    {
                        int levelIndex = nextLevelService.NextLevelIndexOrFallback;
                        MapHandler mapHandler = Object.FindFirstObjectByType<MapHandler>();
                        if (mapHandler != null && mapHandler.segments != null)
                        {
                            LogInfoIfEnabled(string.Format("[BiomeDiag] GetCurrentBiome()={0}, GetCurrentSegment()={1}.", mapHandler.GetCurrentBiome(), mapHandler.GetCurrentSegment()));
                        }
                        // The biome ID is looked up with the level index plus the service's debug
                        // offset, so the logged biomeId matches that shifted index and not the raw
                        // dailyLevelIndex shown beside it.
                        LogInfoIfEnabled(string.Format("[BiomeDiag] dailyLevelIndex={0}, biomeId='{1}'.", levelIndex,
                            SingletonAsset<MapBaker>.Instance.GetBiomeID(levelIndex + NextLevelService.debugLevelIndexOffset)));
                    }
                }
                catch (Exception ex)
                {
                    LogWarningIfEnabled("[BiomeDiag] failed: " + ex.Message);
                }

                // With no temples found, this takes a census of the components under the Biome_4
                // gloom object, including inactive ones, to show what the scene holds instead.
                if (templeCount == 0)
                {
                    GameObject gloom = GameObject.Find("Map/Biome_4/Gloom");
                    if (gloom == null)
                    {
                        LogInfoIfEnabled("[TempleDiag] Map/Biome_4/Gloom is not active - no census taken.");
                    }
                    else
                    {
                        Dictionary<string, int> typeCounts = new Dictionary<string, int>();
                        foreach (MonoBehaviour behaviour in gloom.GetComponentsInChildren<MonoBehaviour>(true))
                        {
                            if (behaviour == null)
                                continue;
                            string typeName = behaviour.GetType().FullName;
                            int count;
                            // Counts components by full type name. The first occurrence stores 1,
                            // and each later one stores the previous count plus 1.
                            typeCounts[typeName] = typeCounts.TryGetValue(typeName, out count) ? count + 1 : 1;
                        }

                        // The full census line is limited to the 60 most frequent types. The loop
                        // that follows still checks every type for the four keywords.
                        LogInfoIfEnabled("[TempleDiag] MonoBehaviour types under Map/Biome_4/Gloom (including inactive): " +
                            string.Join(", ", typeCounts.OrderByDescending(kv => kv.Value).Take(60).Select(kv => kv.Key + " x" + kv.Value)));

                        foreach (KeyValuePair<string, int> entry in typeCounts)
                        {
                            string typeName = entry.Key;
                            // The four substring tests ignore case, so a type such as ArrowTrap or
                            // templecolumn is reported whichever test matches first.
                            if (typeName.IndexOf("Temple", StringComparison.OrdinalIgnoreCase) >= 0
                                || typeName.IndexOf("Column", StringComparison.OrdinalIgnoreCase) >= 0
                                || typeName.IndexOf("Puzzle", StringComparison.OrdinalIgnoreCase) >= 0
                                || typeName.IndexOf("Arrow", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                LogInfoIfEnabled(string.Format("[TempleDiag] Relevant type: {0} x{1}", typeName, entry.Value));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[TempleDiag] Diagnostic failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Scans every MonoBehaviour in loaded scenes, inactive ones included, whose short type
        /// name contains one of the GloomHazardTypeKeywords, ignoring case. It logs a per-type
        /// count plus field dumps for a limited sample.
        /// </summary>
        private void LogGloomHazardDiagnostics()
        {
            try
            {
                Dictionary<string, int> typeCounts = new Dictionary<string, int>();
                int detailedCount = 0;
                // Scanning every MonoBehaviour is expensive. The scene guard in the caller keeps
                // this to once per scene.
                foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (behaviour == null)
                        continue;

                    Type type = behaviour.GetType();
                    string typeName = type.Name;
                    bool matches = false;
                    foreach (string keyword in GloomHazardTypeKeywords)
                    {
                        if (typeName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            matches = true;
                            break;
                        }
                    }
                    if (!matches)
                        continue;

                    int count;
                    typeCounts[type.FullName] = typeCounts.TryGetValue(type.FullName, out count) ? count + 1 : 1;
                    // The count is incremented before this test, so the first two instances of
                    // each type get a detailed dump. The total stops at 14 dumps, but the
                    // remaining instances are still counted.
                    if (typeCounts[type.FullName] > 2 || detailedCount >= 14)
                        continue;

                    detailedCount++;
                    StringBuilder fields = new StringBuilder();
                    int fieldCount = 0;
                    // Walks from the concrete type up through its base classes and stops at
                    // MonoBehaviour. DeclaredOnly keeps a base-class field from being listed
                    // twice, and fieldCount limits the dump to 45 fields across all levels.
                    for (Type current = type; current != null && current != typeof(MonoBehaviour) && fieldCount < 45; current = current.BaseType)
                    {
                        foreach (FieldInfo field in current.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                        {
                            if (fieldCount >= 45)
                                break;

                            object value;
                            try
                            {
                                value = field.GetValue(behaviour);
                            }
                            catch (Exception)
                            {
                                continue;
                            }

                            string text;
                            if (value == null)
                            {
                                text = "null";
                            }
                            else
                            {
                                // Unlike the segment dump, values that are not Unity objects,
                                // strings, Vector3, primitives or enums are skipped entirely and
                                // do not count toward the 45-field limit.
                                Object unityObject = value as Object;
                                if ((object)unityObject != null)
                                    text = unityObject != null ? unityObject.GetType().Name + ":" + unityObject.name : "destroyed";
                                else if (value is string || value is Vector3 || value.GetType().IsPrimitive || value.GetType().IsEnum)
                                    text = value.ToString();
                                else
                                    continue;
                            }
                            fields.Append(field.Name).Append('=').Append(text).Append("; ");
                            fieldCount++;
                        }
                    }

                    LogInfoIfEnabled(string.Format("[GloomDiag] {0} at {1} (enabled={2}, activeInHierarchy={3}): {4}",
                        type.FullName, BuildTransformPath(behaviour.transform), behaviour.enabled, behaviour.gameObject.activeInHierarchy, fields));
                }

                LogInfoIfEnabled("[GloomDiag] Fog/Gloom-like component types in scene: " +
                    (typeCounts.Count == 0 ? "none" : string.Join(", ", typeCounts.Select(kv => kv.Key + " x" + kv.Value))));
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[GloomDiag] failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds one entry per StatusFieldGloom, inactive ones included, with its world y to two
        /// decimals, for example 'Fog' y=512.30. When none exist, it returns a fixed message so the
        /// log line is never empty.
        /// </summary>
        private static string DescribeGloomFieldHeights()
        {
            StringBuilder builder = new StringBuilder();
            foreach (StatusFieldGloom field in Object.FindObjectsByType<StatusFieldGloom>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (field == null)
                    continue;
                builder.Append(string.Format("'{0}' y={1:F2} (enabled={2}, active={3}); ",
                    field.name, field.transform.position.y, field.enabled, field.gameObject.activeInHierarchy));
            }
            return builder.Length == 0 ? "no StatusFieldGloom in scene" : builder.ToString();
        }

        internal static void LogGloomFieldHeights(string label)
        {
            try
            {
                LogInfoIfEnabled("[GloomHeight] " + label + ": " + DescribeGloomFieldHeights());
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[GloomHeight] failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Coroutine that logs gloom heights 2, 10, 30 and 60 seconds after it starts. It uses
        /// unscaled time, so a paused or slowed game does not delay the samples.
        /// </summary>
        private IEnumerator LogGloomHeightsAfterLoad()
        {
            float elapsed = 0f;
            // Each wait is the gap since the previous checkpoint, so the successive waits are 2,
            // 8, 20 and 30 seconds, adding up to 60.
            foreach (float checkpoint in new float[] { 2f, 10f, 30f, 60f })
            {
                yield return new WaitForSecondsRealtime(checkpoint - elapsed);
                elapsed = checkpoint;
                LogGloomFieldHeights(string.Format("{0:F0}s after load", checkpoint));
            }
        }

        /// <summary>
        /// Describes any component for logging. It first probes a fixed set of public, non-indexed
        /// property names, then lists declared fields up the inheritance chain until maxFields
        /// values have been written.
        /// </summary>
        private static string DescribeComponentForDiag(Component component, int maxFields)
        {
            StringBuilder builder = new StringBuilder();
            Type type = component.GetType();

            // A property that is missing on this type is skipped. A getter that throws is
            // swallowed, so components without these members still produce output.
            foreach (string propertyName in new string[] { "enabled", "speed", "NormalizedTime", "ElapsedTime", "IsPlaying", "Duration" })
            {
                try
                {
                    PropertyInfo property = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                    if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
                        builder.Append(propertyName).Append('=').Append(property.GetValue(component)).Append("; ");
                }
                catch (Exception)
                {
                }
            }

            int fieldCount = 0;
            // The walk stops at the first Unity base class it reaches, so inherited engine fields
            // are never listed. Only fields that are actually written count toward maxFields.
            for (Type current = type;
                 current != null && current != typeof(MonoBehaviour) && current != typeof(Behaviour) && current != typeof(Component) && current != typeof(Object) && fieldCount < maxFields;
                 current = current.BaseType)
            {
                foreach (FieldInfo field in current.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (fieldCount >= maxFields)
                        break;

                    object value;
                    try
                    {
                        value = field.GetValue(component);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    string text;
                    if (value == null)
                    {
                        text = "null";
                    }
                    else
                    {
                        Object unityObject = value as Object;
                        if ((object)unityObject != null)
                            text = unityObject != null ? unityObject.GetType().Name + ":" + unityObject.name : "destroyed";
                        else if (value is string || value is Vector3 || value.GetType().IsPrimitive || value.GetType().IsEnum)
                            text = value.ToString();
                        else
                            continue;
                    }
                    builder.Append(field.Name).Append('=').Append(text).Append("; ");
                    fieldCount++;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// For the first three StatusFieldGloom objects found, logs the field's own settings, then
        /// the components on its transform and on up to three parents. This shows which component
        /// is moving or driving the fog volume.
        /// </summary>
        private void LogStatusFieldGloomDrivers()
        {
            try
            {
                int fieldIndex = 0;
                foreach (StatusFieldGloom gloomField in Object.FindObjectsByType<StatusFieldGloom>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    // fieldIndex increases only for non-null fields, so exactly the first three
                    // live fields are described and the rest are skipped.
                    if (gloomField == null || fieldIndex++ >= 3)
                        continue;

                    LogInfoIfEnabled(string.Format("[GloomDriver] StatusFieldGloom '{0}' pos={1} localPos={2} size={3} statusType={4} amountPerSecond={5}.",
                        BuildTransformPath(gloomField.transform), gloomField.transform.position, gloomField.transform.localPosition,
                        gloomField.size, gloomField.statusType, gloomField.statusAmountPerSecond));

                    Transform current = gloomField.transform;
                    // depth counts the field itself as 0, so four levels are logged: the field and
                    // its parent, grandparent and great-grandparent. The walk ends early at the
                    // scene root.
                    for (int depth = 0; depth <= 3 && current != null; current = current.parent)
                    {
                        StringBuilder components = new StringBuilder();
                        foreach (Component component in current.GetComponents<Component>())
                        {
                            // Transforms, renderers, mesh filters and colliders are left out
                            // because they appear on most objects. Each remaining component is
                            // described with up to 25 fields.
                            if (component == null || component is Transform || component is Renderer || component is MeshFilter || component is Collider)
                                continue;
                            components.Append("[").Append(component.GetType().FullName).Append(": ").Append(DescribeComponentForDiag(component, 25)).Append("] ");
                        }
                        LogInfoIfEnabled(string.Format("[GloomDriver] depth {0} '{1}' localPos={2}: {3}", depth, current.name, current.localPosition, components));
                        depth++;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[GloomDriver] failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces envelope.lavaRising with a new list holding every LavaRising, inactive ones
        /// included, keyed by transform path, along with its started and ended flags and its two
        /// timers.
        /// </summary>
        private void CaptureLavaRising(SaveEnvelope envelope)
        {
            try
            {
                if (envelope == null)
                    return;

                // The list is replaced even when no fields exist, so a save from a scene with no
                // rising fields writes an empty list and not an older one.
                envelope.lavaRising = new List<LavaRisingSnapshot>();
                foreach (LavaRising lava in Object.FindObjectsByType<LavaRising>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (lava == null)
                        continue;

                    envelope.lavaRising.Add(new LavaRisingSnapshot
                    {
                        objectPath = BuildTransformPath(lava.transform),
                        started = lava.started,
                        ended = lava.ended,
                        timeTraveled = lava.timeTraveled,
                        secondsWaitedToStart = lava.secondsWaitedToStart
                    });
                    LogInfoIfEnabled(string.Format("[LavaRising] Captured '{0}' ({1}): started={2}, ended={3}, timeTraveled={4:F1}/{5:F0}s, waited={6:F1}/{7:F0}s.",
                        lava.name, lava.risingFieldType, lava.started, lava.ended, lava.timeTraveled, lava.travelTime, lava.secondsWaitedToStart, lava.initialWaitTime));
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[LavaRising] Could not capture: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores saved rising-field state onto the live fields. It exits early for a null or
        /// empty list, for the same list instance it last applied, and for non-master clients in a
        /// room; offline play still restores.
        /// </summary>
        private void RestoreLavaRising(List<LavaRisingSnapshot> snapshots)
        {
            // This is a reference comparison. Passing the same list object again is a no-op, but a
            // freshly deserialized list with identical contents is applied again.
            if (snapshots == null || snapshots.Count == 0 || snapshots == _lastRestoredLavaSnapshots)
                return;
            // Only the master client applies the state. It then pushes the result to the others
            // through RPC_SyncLava in ApplyLavaRisingState.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
                return;

            try
            {
                LavaRising[] liveFields = Object.FindObjectsByType<LavaRising>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                if (liveFields == null || liveFields.Length == 0)
                    return;

                int restored = 0;
                foreach (LavaRisingSnapshot snapshot in snapshots)
                {
                    if (snapshot == null)
                        continue;

                    LavaRising match = null;
                    foreach (LavaRising candidate in liveFields)
                    {
                        // Matching uses the exact, case-sensitive transform path recorded at
                        // capture time. A renamed or re-parented field will not match by path.
                        if (candidate != null && string.Equals(BuildTransformPath(candidate.transform), snapshot.objectPath, StringComparison.Ordinal))
                        {
                            match = candidate;
                            break;
                        }
                    }

                    // Falls back to the only live field when there is exactly one snapshot and
                    // exactly one field, so a path change in a single-field scene still restores.
                    if (match == null && snapshots.Count == 1 && liveFields.Length == 1)
                        match = liveFields[0];

                    if (match == null)
                    {
                        LogWarningIfEnabled("[LavaRising] No live LavaRising for '" + Safe(snapshot.objectPath) + "' - not restored.");
                    }
                    else
                    {
                        ApplyLavaRisingState(match, snapshot);
                        restored++;
                    }
                }

                // The list is remembered only when something was applied. If the fields are not
                // loaded yet, a later call with the same list can still succeed.
                if (restored > 0)
                    _lastRestoredLavaSnapshots = snapshots;
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled(string.Format("[LavaRising] Restore failed: {0}", ex));
            }
        }

        /// <summary>
        /// Moves a not-yet-started field back to its starting height and clears its shown-message
        /// flag. For gloom fields, it also clears the fog amount and the global HeightFogAmount
        /// shader value.
        /// </summary>
        private static void ResetLavaFieldToStart(LavaRising target)
        {
            try
            {
                // The starting height is read through reflection. A missing field gives 0, and a
                // height of 0 is treated as unknown, so the lava is not moved.
                float startHeight = LavaStartHeightField != null ? (float)LavaStartHeightField.GetValue(target) : 0f;
                if (target.lava != null && startHeight != 0f)
                {
                    Vector3 position = target.lava.transform.position;
                    position.y = startHeight;
                    target.lava.position = position;
                    target.lava.transform.position = position;
                }

                // The null-conditional calls skip these writes when the reflected members were not
                // found, leaving the message flag and fog amount unchanged.
                LavaShownMessageField?.SetValue(target, false);
                if (target.risingFieldType == LavaRising.RisingFieldType.Gloom)
                {
                    LavaGloomAmountField?.SetValue(target, 0f);
                    Shader.SetGlobalFloat("HeightFogAmount", 0f);
                }
                LogInfoIfEnabled(string.Format("[LavaRising] Reset '{0}' to its starting height {1:F2} (the save was made before it started).", target.name, startHeight));
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[LavaRising] Could not reset the field to its start: " + ex.Message);
            }
        }

        /// <summary>
        /// Coroutine that resyncs remote clients in two steps. It first sends a started state with
        /// 0.01 seconds of travel, then after 0.5 seconds of real time sends the saved state.
        /// </summary>
        private static IEnumerator ResetRemoteLavaFieldRoutine(PhotonView view, LavaRisingSnapshot snapshot)
        {
            view.RPC("RPC_SyncLava", RpcTarget.Others, true, false, 0.01f, snapshot.secondsWaitedToStart);
            yield return new WaitForSecondsRealtime(0.5f);
            // Stops if the PhotonView was destroyed during the wait, for example by a scene
            // change, instead of sending an RPC on a destroyed view.
            if (view == null)
                yield break;
            view.RPC("RPC_SyncLava", RpcTarget.Others, snapshot.started, snapshot.ended, snapshot.timeTraveled, snapshot.secondsWaitedToStart);
        }

        /// <summary>
        /// Pushes the saved flags and timers into the live field through RecieveLavaData, then
        /// adjusts the visual state the snapshot implies, and finally sends the state to other
        /// players.
        /// </summary>
        private static void ApplyLavaRisingState(LavaRising target, LavaRisingSnapshot snapshot)
        {
            // Read before RecieveLavaData overwrites started and ended. It records whether the
            // field was running before the restore.
            bool wasRunning = target.started || target.ended;
            target.RecieveLavaData(snapshot.started, snapshot.ended, snapshot.timeTraveled, snapshot.secondsWaitedToStart);

            // A snapshot taken before the field started moves the lava back to its start height,
            // since the live field may already have risen.
            if (!snapshot.started)
                ResetLavaFieldToStart(target);

            // A started field is marked as having shown its message. For gloom fields, fog is
            // forced to full (amount 1) so the restored scene matches a field that is already
            // rising.
            if (snapshot.started)
            {
                LavaShownMessageField?.SetValue(target, true);
                if (target.risingFieldType == LavaRising.RisingFieldType.Gloom)
                {
                    LavaGloomAmountField?.SetValue(target, 1f);
                    Shader.SetGlobalFloat("HeightFogAmount", 1f);
                }
            }

            // A finished field is placed at the y of its top transform. Only the height changes; x
            // and z are kept.
            if (snapshot.ended && target.lava != null && target.topTransform != null)
            {
                Vector3 position = target.lava.transform.position;
                position.y = target.topTransform.position.y;
                target.lava.position = position;
                target.lava.transform.position = position;
            }

            // Nothing is sent when offline. Going back from running to not started on remote
            // clients uses the delayed two-step coroutine; every other case sends the saved state
            // in one RPC.
            PhotonView view = target.photonView;
            if (view != null && PhotonNetwork.InRoom)
            {
                SaveManagerPlugin plugin = Instance;
                if (!snapshot.started && wasRunning && plugin != null)
                    plugin.StartCoroutine(ResetRemoteLavaFieldRoutine(view, snapshot));
                else
                    view.RPC("RPC_SyncLava", RpcTarget.Others, snapshot.started, snapshot.ended, snapshot.timeTraveled, snapshot.secondsWaitedToStart);
            }

            LogInfoIfEnabled(string.Format("[LavaRising] Restored '{0}' ({1}): started={2}, ended={3}, timeTraveled={4:F1}/{5:F0}s, waited={6:F1}.",
                target.name, target.risingFieldType, snapshot.started, snapshot.ended, snapshot.timeTraveled, target.travelTime, snapshot.secondsWaitedToStart));
        }

        /// <summary>
        /// While the game is paused, sends the state of every active, started and unfinished field
        /// to other players every 0.5 seconds of real time. It stops as soon as the pause ends or
        /// this client stops being master in a room.
        /// </summary>
        private IEnumerator RebroadcastLavaWhilePaused()
        {
            while (IsGamePaused)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                // The pause and master checks are repeated after each wait, since either can
                // change during the half second.
                if (!IsGamePaused || (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient))
                    yield break;

                try
                {
                    // Inactive fields are excluded here, unlike in capture and restore, and fields
                    // that are finished or not started are not sent.
                    foreach (LavaRising lava in Object.FindObjectsByType<LavaRising>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    {
                        if (lava != null && lava.started && !lava.ended && lava.photonView != null)
                            lava.photonView.RPC("RPC_SyncLava", RpcTarget.Others, lava.started, lava.ended, lava.timeTraveled, lava.secondsWaitedToStart);
                    }
                }
                catch (Exception ex)
                {
                    LogWarningIfEnabled("[LavaRising] Pause rebroadcast failed: " + ex.Message);
                    yield break;
                }
            }
        }

        /// <summary>
        /// After a teleport, logs a character's position at 1, 3, 8 and 15 seconds, in real
        /// time. Each line gives the offset of the
        /// character's center from the target and the span of body part heights, with the floor
        /// height below. It stops if the character goes away or a sample throws.
        /// </summary>
        private IEnumerator LogCharacterSpreadAfterWarp(Character character, string playerName, string label, Vector3 target)
        {
            float elapsed = 0f;
            // Waits are the differences between checkpoints, so the first three waits are 1, 2 and
            // 5 seconds, and the last is 7 seconds.
            foreach (float checkpoint in new float[] { 1f, 3f, 8f, 15f })
            {
                yield return new WaitForSecondsRealtime(checkpoint - elapsed);
                elapsed = checkpoint;
                if (character == null || character.data == null)
                    yield break;

                try
                {
                    Vector3 center = character.Center;
                    float minY = float.MaxValue;
                    float maxY = float.MinValue;
                    string lowest = "?";
                    // Tries every BodypartType and skips parts the character lacks or that throw.
                    // If none are found, the log shows the float extremes and "?" as the lowest
                    // part.
                    foreach (BodypartType partType in Enum.GetValues(typeof(BodypartType)))
                    {
                        try
                        {
                            Bodypart part = character.GetBodypart(partType);
                            if (part == null || part.transform == null)
                                continue;
                            float y = part.transform.position.y;
                            if (y < minY)
                            {
                                minY = y;
                                lowest = partType.ToString();
                            }
                            if (y > maxY)
                                maxY = y;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    string floor = "none";
                    RaycastHit hit;
                    // Casts from 1 unit above the center down 8 units against terrain only,
                    // ignoring triggers, so it finds floors from 1 above to 7 below the center.
                    if (Physics.Raycast(center + Vector3.up, Vector3.down, out hit, 8f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                        floor = string.Format("{0:F2} ({1})", hit.point.y, hit.collider.name);

                    PhotonView view = GetPhotonView(character);
                    // dy is center.y minus target.y. For example, target.y 100.00 and center.y
                    // 101.50 log dy 1.50, meaning the character is 1.5 units above the warp
                    // target.
                    LogInfoIfEnabled(string.Format("[PostWarpDiag] {0} '{1}' +{2:F0}s: isMine={3}, target.y={4:F2}, center={5} (dy {6:F2}), body parts y {7:F2}..{8:F2} (lowest {9}), floor under center y={10}, grounded={11}.",
                        label, playerName, checkpoint, view != null && view.IsMine, target.y, center.ToString("F2"), center.y - target.y,
                        minY, maxY, lowest, floor, character.data.isGrounded));
                }
                catch (Exception ex)
                {
                    LogWarningIfEnabled("[PostWarpDiag] failed: " + ex.Message);
                    yield break;
                }
            }
        }

        /// <summary>
        /// Schedules one proxy snap. Calls made while one is pending are ignored, so several warps
        /// in quick succession cause a single snap.
        /// </summary>
        private void SchedulePostWarpProxySnap()
        {
            if (_proxySnapScheduled)
                return;
            _proxySnapScheduled = true;
            StartCoroutine(PostWarpProxySnapRoutine());
        }

        /// <summary>
        /// Waits 2.5 seconds of real time, then snaps remote characters to their synced values,
        /// unless the game is paused by then.
        /// </summary>
        private IEnumerator PostWarpProxySnapRoutine()
        {
            yield return new WaitForSecondsRealtime(2.5f);
            // The flag is cleared before the pause check, so a snap skipped because of a pause
            // does not block a later SchedulePostWarpProxySnap call.
            _proxySnapScheduled = false;
            if (IsGamePaused)
                yield break;

            try
            {
                CharacterSyncer.SnapToRemoteValues();
                LogInfoIfEnabled("[PostWarpDiag] Ran CharacterSyncer.SnapToRemoteValues() after the warps settled.");
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[PostWarpDiag] SnapToRemoteValues failed: " + ex.Message);
            }
        }
    }
}
