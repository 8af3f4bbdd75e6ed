/*
 * Restores saved scene objects, captures temple puzzle state and writes scene diagnostics to the
 * log. Restoration scans every active MonoBehaviour once and sorts it into typed lists on a
 * WorldScanResult. Each list is then passed with the saved snapshots and a per-type apply delegate
 * to RestoreWorldObjectType, and player zombies are handled last by RestorePlayerZombies. Temple
 * capture reads column transforms, arrow-shooter activity and a seed recorded through
 * RecordTempleSeed. Before capturing, it calls LogTempleSceneDiagnostics, which runs once per
 * active scene name (tracked in _templeDiagScene) and calls the gloom hazard, gloom driver and
 * gloom height logs.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using Peak;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;


namespace GarreLor;

public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
{
    // Scene object restoration. Position, rotation and the visible state are stored
    // explicitly per object type.
    private void RestoreWorldObjects(
        List<WorldObjectSnapshot> snapshots,
        int formatVersion,
        List<PlayerSnapshot> players)
    {
        // A null or empty snapshot list returns before the scene scan, so no live object is moved
        // or changed.
        if (snapshots == null || snapshots.Count == 0)
        {
            return;
        }

        WorldScanResult scene = new WorldScanResult();
        // This overload of FindObjectsByType leaves out inactive objects, so only active
        // components can be matched to a snapshot.
        var components = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
        foreach (MonoBehaviour behaviour in components)
        {
            // The Unity null check also skips components whose objects were destroyed but are
            // still listed.
            if (behaviour == null)
            {
                continue;
            }

            // The type tests are separate ifs rather than an else-if chain, so a component that
            // matches more than one tested type through inheritance is added to every matching
            // list.
            if (behaviour is ShittyPiton piton)
                scene.pitons.Add(piton);

            if (behaviour is ClimbingSpikeComponent pitonLegacy)
                scene.pitonLegacies.Add(pitonLegacy);

            if (behaviour is RopeAnchor ropeAnchor)
                scene.ropeAnchors.Add(ropeAnchor);

            if (behaviour is Rope rope)
                scene.ropes.Add(rope);

            if (behaviour is RopeAnchorWithRope ropeAnchorWithRope)
                scene.ropeAnchorWithRopes.Add(ropeAnchorWithRope);

            if (behaviour is ScoutCannon scoutCannon)
                scene.scoutCannons.Add(scoutCannon);

            if (behaviour is Campfire campfire)
                scene.campfires.Add(campfire);

            if (behaviour is MagicBeanVine magicBeanVine)
                scene.magicBeanVines.Add(magicBeanVine);

            if (behaviour is CloudFungus cloudFungus)
                scene.cloudFunguses.Add(cloudFungus);

            if (behaviour is CheckpointFlag checkpointFlag)
                scene.checkpointFlags.Add(checkpointFlag);

            if (behaviour is CheckpointConstructable checkpointConstructable)
                scene.checkpointConstructables.Add(checkpointConstructable);

            if (behaviour is WobbleSpinBounce bounce)
                scene.wobbleSpinBounces.Add(bounce);

            if (behaviour is ShelfShroom shelfShroom)
                scene.shelfShrooms.Add(shelfShroom);

            if (behaviour is RopeShooter chainLauncher)
                scene.ropeShooters.Add(chainLauncher);

            // Only non-NPC zombies with a resolvable source character are collected. They bypass
            // RestoreWorldObjectType and are matched against player snapshots at the end.
            if (behaviour is MushroomZombie zombie
                && !zombie.isNPCZombie
                && GetZombieSpawnedFromCharacter(zombie) != null)
            {
                scene.playerZombies.Add(zombie);
            }
        }

        // Each call pairs snapshots with live candidates under a type key string. The trailing
        // flag is true for every type except ScoutCannon.
        RestoreWorldObjectType(snapshots, "Piton", scene.pitons.ToArray(), delegate(ShittyPiton component, WorldObjectSnapshot snapshot)
        {
            ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
        }, true);
        RestoreWorldObjectType(snapshots, "PitonLegacy", scene.pitonLegacies.ToArray(), delegate(ClimbingSpikeComponent component, WorldObjectSnapshot snapshot)
        {
            ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
        }, true);
        RestoreWorldObjectType(snapshots, "RopeAnchor", scene.ropeAnchors.ToArray(), delegate(RopeAnchor component, WorldObjectSnapshot snapshot)
        {
            ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
            // boolA carries the anchor's Ghost flag.
            component.Ghost = snapshot.boolA;
        }, true);
        RestoreWorldObjectType(snapshots, "Rope", scene.ropes.ToArray(), delegate(Rope component, WorldObjectSnapshot snapshot)
        {
            ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
            component.antigrav = snapshot.boolA;
            // A floatA of zero or less means no segment count was recorded, so the rope keeps its
            // current Segments value instead of being set to zero.
            if (snapshot.floatA > 0f)
            {
                component.Segments = snapshot.floatA;
            }
        }, true);
        RestoreWorldObjectType(snapshots, "RopeAnchorWithRope", scene.ropeAnchorWithRopes.ToArray(), delegate(RopeAnchorWithRope component, WorldObjectSnapshot snapshot)
        {
            ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
            if (snapshot.floatA > 0f)
            {
                component.ropeSegmentLength = snapshot.floatA;
            }
            // boolA records that a rope was attached. A rope is spawned only when none exists yet,
            // so restoring twice does not create a second rope.
            if (snapshot.boolA && component.ropeInstance == null)
            {
                component.SpawnRope();
            }
        }, true);
        RestoreWorldObjectType(snapshots, "ScoutCannon", scene.scoutCannons.ToArray(), delegate(ScoutCannon component, WorldObjectSnapshot snapshot)
        {
            ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
            // The restore can light a cannon but never unlight one; an unlit snapshot leaves an
            // already lit cannon lit.
            if (snapshot.boolA && !component.lit)
            {
                component.RPCA_Light();
            }
        }, false);

        // Stove snapshots are matched only against the campfires that FindNonSegmentCampfires
        // returns from the scanned list.
        RestoreWorldObjectType(snapshots, "PortableStove",
            FindNonSegmentCampfires(scene.campfires),
            delegate(Campfire component, WorldObjectSnapshot snapshot)
        {
            ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
            // floatA holds the fire state as a number. It is rounded and clamped to 0..2 before
            // the enum cast, so 1.6 becomes 2, -3 becomes 0 and 7 becomes 2.
            Campfire.FireState state = (Campfire.FireState)Mathf.Clamp(Mathf.RoundToInt(snapshot.floatA), 0, 2);
            component.state = state;
            // A negative saved burn time is raised to zero.
            component.beenBurningFor = Mathf.Max(0f, snapshot.floatB);

            // Each branch sets all three particle systems to match the restored state. Every
            // system is null-checked because any of them may be unassigned on a given campfire.
            switch (state)
            {
                case Campfire.FireState.Unlit:
                    if (component.fireParticles != null)
                    {
                        component.fireParticles.Stop();
                    }
                    if (component.smokeParticlesLit != null)
                    {
                        component.smokeParticlesLit.Stop();
                    }
                    if (component.smokeParticlesOff != null)
                    {
                        component.smokeParticlesOff.Play();
                    }
                    break;

                case Campfire.FireState.Lit:
                    if (component.fireParticles != null)
                    {
                        component.fireParticles.Play();
                    }
                    if (component.smokeParticlesOff != null)
                    {
                        component.smokeParticlesOff.Stop();
                    }
                    if (component.smokeParticlesLit != null)
                    {
                        component.smokeParticlesLit.Play();
                    }
                    break;

                case Campfire.FireState.Extinguished:
                    if (component.fireParticles != null)
                    {
                        component.fireParticles.Stop();
                    }
                    if (component.smokeParticlesOff != null)
                    {
                        component.smokeParticlesOff.Stop();
                    }
                    if (component.smokeParticlesLit != null)
                    {
                        component.smokeParticlesLit.Stop();
                    }
                    // The log-hiding method is reached by reflection. If it was not resolved, the
                    // null-conditional call skips it and the logs stay as they were.
                    CampfireHideLogsMethod?.Invoke(component, null);
                    break;
            }

            // This runs for every state after the particles are set. It is also skipped when the
            // reflected method is unavailable.
            CampfireUpdateLitMethod?.Invoke(component, null);
        }, true);

        RestoreWorldObjectType(snapshots, "MagicBeanVine", scene.magicBeanVines.ToArray(), delegate(MagicBeanVine component, WorldObjectSnapshot snapshot)
        {
            ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
            // A floatA of zero or less leaves the vine length alone. Otherwise the saved length is
            // clamped between the initial length (at least 0) and the maximum. When the maximum
            // reads as 0 or less, the saved value becomes the maximum, leaving only the lower
            // bound. For example, initial 2, max 0 and saved 5 gives 5, while initial 2, max 10
            // and saved 1 gives 2.
            if (snapshot.floatA > 0f)
            {
                float minLength = Mathf.Max(0f, GetMagicBeanVineInitialLength(component));
                float maxLength = GetMagicBeanVineMaxLength(component);
                if (maxLength <= 0f)
                {
                    maxLength = snapshot.floatA;
                }
                SetMagicBeanVineCurrentLength(component, Mathf.Clamp(snapshot.floatA, minLength, maxLength));
            }
        }, true);

        RestoreWorldObjectType(snapshots, "CloudFungus", scene.cloudFunguses.ToArray(), delegate(CloudFungus component, WorldObjectSnapshot snapshot)
        {
            ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
            // boolA restores the broken flag and floatA the time alive; a negative time alive is
            // raised to zero.
            SetCloudFungusAlreadyBroke(component, snapshot.boolA);
            SetCloudFungusTimeAlive(component, Mathf.Max(0f, snapshot.floatA));
        }, true);

        RestoreWorldObjectType(snapshots, "CheckpointFlag", scene.checkpointFlags.ToArray(), delegate(CheckpointFlag component, WorldObjectSnapshot snapshot)
        {
            // Checkpoint flags apply their whole snapshot through ApplyCheckpointFlagSnapshot
            // instead of the transform-only pattern used by most other types.
            ApplyCheckpointFlagSnapshot(component, snapshot);
        }, true);

        RestoreWorldObjectType(snapshots, "CheckpointConstructable", scene.checkpointConstructables.ToArray(), delegate(CheckpointConstructable component, WorldObjectSnapshot snapshot)
        {
            ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
        }, true);

        // Only the WobbleSpinBounce components that FindBounceFungusObjects selects are candidates
        // for the BounceFungus key.
        RestoreWorldObjectType(snapshots, "BounceFungus", FindBounceFungusObjects(scene.wobbleSpinBounces), delegate(WobbleSpinBounce component, WorldObjectSnapshot snapshot)
        {
            ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
        }, true);

        // Shelf fungi were added after format 4; never infer their absence from a legacy save.
        if (formatVersion >= 5)
        {
            RestoreWorldObjectType(snapshots, "ShelfShroom", scene.shelfShrooms.ToArray(), delegate(ShelfShroom component, WorldObjectSnapshot snapshot)
            {
                ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
            }, true);
        }

        // Only rope shooters that pass IsGroundRopeShooterCandidate are offered to the
        // ChainLauncher snapshots.
        RopeShooter[] chainLauncherCandidates = scene.ropeShooters.Where(IsGroundRopeShooterCandidate).ToArray();

        RestoreWorldObjectType(snapshots, "ChainLauncher", chainLauncherCandidates, delegate(RopeShooter component, WorldObjectSnapshot snapshot)
        {
            ApplyTransformSnapshot(component.transform, snapshot.position, snapshot.rotation);
            // A positive floatA is taken as the ammo count, rounded and kept at zero or more.
            // Otherwise boolA counts as one round or none. Traced: 2.4 gives 2, 0.3 rounds to 0,
            // and 0 with boolA true gives 1.
            int ammo = snapshot.floatA > 0f
                ? Mathf.Max(0, Mathf.RoundToInt(snapshot.floatA))
                : (snapshot.boolA ? 1 : 0);

            SetChainLauncherAmmo(component, ammo);
        }, true);

        // Player zombies are restored last and use the player snapshots to find their source
        // characters.
        RestorePlayerZombies(snapshots, players, scene.playerZombies);
    }

    /// <summary>
    /// Stores the seed for a temple so CaptureTemples can save it later. A null temple is ignored,
    /// and a second call for the same temple overwrites the earlier seed.
    /// </summary>
    internal static void RecordTempleSeed(TempleConfig temple, int seed)
    {
        if (temple == null)
        {
            return;
        }
        TempleSeeds.GetOrCreateValue(temple).seed = seed;
    }

    /// <summary>
    /// Returns false with seed 0 when no seed was recorded. Callers must check the result, because
    /// 0 is also a valid recorded seed.
    /// </summary>
    private static bool TryGetTempleSeed(TempleConfig temple, out int seed)
    {
        seed = 0;
        if (temple != null && TempleSeeds.TryGetValue(temple, out TempleSeedBox box))
        {
            seed = box.seed;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The local z angle is wrapped to 0..360, divided by 90 and rounded, and "&amp; 3" folds 4
    /// back to 0. Traced: 100 degrees gives 1.11 and then 1, and 350 degrees gives 3.89, then 4,
    /// then 0.
    /// </summary>
    private static int GetTempleColumnQuarterTurns(GameObject column)
    {
        float z = Mathf.Repeat(column.transform.localEulerAngles.z, 360f);
        return Mathf.RoundToInt(z / 90f) & 3;
    }


    /// <summary>
    /// Builds one TempleSnapshot per TempleConfig in the scan. A null output list or scan result
    /// returns without logging anything.
    /// </summary>
    private void CaptureTemples(List<TempleSnapshot> output, WorldScanResult worldScan)
    {
        if (output == null || worldScan == null)
        {
            return;
        }
        // The diagnostics run before capturing and take the temple count, so a scene with no
        // temples still gets its census logged.
        LogTempleSceneDiagnostics(worldScan.templeConfigs.Count);
        foreach (TempleConfig temple in worldScan.templeConfigs)
        {
            if (temple == null)
            {
                continue;
            }
            // Each temple has its own try block, so a failure logs a warning and drops only that
            // temple's snapshot.
            try
            {
                TempleSnapshot snapshot = new TempleSnapshot
                {
                    objectPath = BuildTransformPath(temple.transform)
                };

                // hasSeed tells a real seed apart from the default 0 written when nothing was
                // recorded.
                snapshot.hasSeed = TryGetTempleSeed(temple, out int configuredSeed);

                snapshot.seed = configuredSeed;

                if (temple.columns != null)
                {
                    foreach (GameObject column in temple.columns)
                    {
                        // A missing column still adds a zero position and zero turns, so the
                        // snapshot lists stay index-aligned with temple.columns.
                        if (column == null)
                        {
                            snapshot.columnPositions.Add(new Vector3Snapshot());
                            snapshot.columnQuarterTurns.Add(0);
                            continue;
                        }
                        snapshot.columnPositions.Add(new Vector3Snapshot(column.transform.position));
                        snapshot.columnQuarterTurns.Add(GetTempleColumnQuarterTurns(column));
                    }
                }


                if (temple.arrowShooters != null)
                {
                    foreach (GameObject shooter in temple.arrowShooters)
                    {
                        // A null shooter is recorded as inactive, which keeps this list
                        // index-aligned with temple.arrowShooters as well.
                        snapshot.arrowShooterActive.Add(shooter != null && shooter.activeSelf);
                    }
                }

                output.Add(snapshot);
                LogInfoIfEnabled($"[Temple] Captured '{Safe(snapshot.objectPath)}': {snapshot.columnPositions.Count} column(s), {snapshot.arrowShooterActive.Count} arrow shooter(s), seed {(snapshot.hasSeed ? snapshot.seed.ToString() : "unknown")}.");
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[Temple] Failed to capture temple: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Logs a census of the scene the first time it is called for each active scene name. Returning
    /// to a scene with the same name does not repeat it unless another scene was diagnosed in
    /// between.
    /// </summary>
    private void LogTempleSceneDiagnostics(int templeCount)
    {
        string scene = SceneManager.GetActiveScene().name;
        if (string.Equals(_templeDiagScene, scene, StringComparison.Ordinal))
        {
            return;
        }
        _templeDiagScene = scene;

        try
        {
            LogInfoIfEnabled($"[TempleDiag] Scene '{scene}': save-time scan found {templeCount} TempleConfig component(s).");
            LogGloomHazardDiagnostics();
            LogStatusFieldGloomDrivers();
            LogGloomFieldHeights("at first save in scene");

            if (MapHandler.Exists)
            {
                MapHandler map = FindFirstObjectByType<MapHandler>();
                if (map != null)
                {
                    // If the segment index is outside the segments collection, the exception is
                    // swallowed and segment stays null, so the field dump is skipped.
                    int idx = (int)map.GetCurrentSegment();
                    object segment = null;
                    try { segment = map.segments[idx]; } catch (Exception) { }
                    if (segment != null)
                    {
                        StringBuilder sb = new StringBuilder();
                        // Dumps every instance field of the current segment. A Unity object is
                        // shown as type:name, or "destroyed" if it is Unity-null; strings,
                        // primitives and enums use ToString; anything else shows only its type
                        // name.
                        FieldInfo[] fields = segment.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        foreach (FieldInfo field in fields)
                        {
                            object v;
                            try { v = field.GetValue(segment); } catch (Exception) { continue; }
                            string repr;
                            if (v == null) repr = "null";
                            else if (v is UnityEngine.Object uo) repr = uo != null ? uo.GetType().Name + ":" + uo.name : "destroyed";
                            else if (v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) repr = v.ToString();
                            else repr = v.GetType().Name;
                            sb.Append(field.Name).Append('=').Append(repr).Append("; ");
                        }
                        LogInfoIfEnabled($"[TempleDiag] Current segment index {idx} ({map.GetCurrentSegment()}) {segment.GetType().Name} fields: {sb}");
                    }
                }
            }

            // This inner try keeps a biome logging failure from skipping the gloom census below.
            try
            {
                GameObject biomes = GameObject.Find("Map");
                if (biomes != null)
                {
                    foreach (Transform biome in biomes.transform)
                    {
                        // Only direct children of Map whose names start with "Biome_" are listed.
                        // Each lists its first 14 children with their on or off state, then "..."
                        // if a 15th exists.
                        if (!biome.name.StartsWith("Biome_", StringComparison.OrdinalIgnoreCase))
                            continue;
                        StringBuilder fmts = new StringBuilder();
                        int cap = 0;
                        foreach (Transform child in biome)
                        {
                            if (cap++ >= 14)
                            {
                                fmts.Append("...");
                                break;
                            }
                            fmts.Append(child.name).Append(child.gameObject.activeSelf ? "(on) " : "(off) ");
                        }
                        LogInfoIfEnabled($"[BiomeDiag] {biome.name} (activeSelf={biome.gameObject.activeSelf}): {fmts}");
                    }
                }

                NextLevelService nls = GameHandler.GetService<NextLevelService>();
                // The daily index is logged only after the service reports it has received one.
                if (nls != null && nls.HasReceivedLevelIndex)
                {
                    int daily = nls.NextLevelIndexOrFallback;
                    MapHandler mh = FindFirstObjectByType<MapHandler>();
                    if (mh != null && mh.segments != null)
                    {
                        LogInfoIfEnabled($"[BiomeDiag] GetCurrentBiome()={mh.GetCurrentBiome()}, GetCurrentSegment()={mh.GetCurrentSegment()}.");
                    }
                    // The biome ID lookup adds the service's debug offset to the daily index.
                    LogInfoIfEnabled($"[BiomeDiag] dailyLevelIndex={daily}, biomeId='{SingletonAsset<MapBaker>.Instance.GetBiomeID(daily + NextLevelService.debugLevelIndexOffset)}'.");
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[BiomeDiag] failed: {ex.Message}");
            }

            // The census under the gloom object runs only when the scan found no temples.
            if (templeCount == 0)
            {
                // GameObject.Find returns only active objects, so an inactive Gloom object reads
                // as absent here.
                GameObject gloom = GameObject.Find("Map/Biome_4/Gloom");
                if (gloom == null)
                {
                    LogInfoIfEnabled("[TempleDiag] Map/Biome_4/Gloom is not active - no census taken.");
                }
                else
                {
                    Dictionary<string, int> types = new Dictionary<string, int>();
                    // Passing true includes inactive children. Components are counted by full type
                    // name.
                    foreach (MonoBehaviour behaviour in gloom.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if (behaviour == null)
                        {
                            continue;
                        }
                        string type = behaviour.GetType().FullName;
                        types[type] = types.TryGetValue(type, out int count) ? count + 1 : 1;
                    }

                    // At most 60 types are listed, most frequent first.
                    LogInfoIfEnabled("[TempleDiag] MonoBehaviour types under Map/Biome_4/Gloom (including inactive): " + string.Join(", ", types.OrderByDescending(kv => kv.Value).Take(60).Select(kv => kv.Key + " x" + kv.Value)));
                    foreach (KeyValuePair<string, int> candidate in types)
                    {
                        string name = candidate.Key;
                        // Type names containing any of these four keywords are logged again on
                        // their own lines.
                        if (name.IndexOf("Temple", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("Column", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("Puzzle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("Arrow", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            LogInfoIfEnabled($"[TempleDiag] Relevant type: {name} x{candidate.Value}");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled($"[TempleDiag] Diagnostic failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Matches every MonoBehaviour in the scene, inactive ones included, by short type name against
    /// GloomHazardTypeKeywords, and counts matches by full type name.
    /// </summary>
    private void LogGloomHazardDiagnostics()
    {
        try
        {
            Dictionary<string, int> gloomLike = new Dictionary<string, int>();
            int detailedTypes = 0;
            foreach (MonoBehaviour behaviour in FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (behaviour == null)
                {
                    continue;
                }
                Type type = behaviour.GetType();
                string name = type.Name;
                bool action = false;
                foreach (string keyword in GloomHazardTypeKeywords)
                {
                    if (name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        action = true;
                        break;
                    }
                }
                if (!action)
                {
                    continue;
                }

                gloomLike[type.FullName] = gloomLike.TryGetValue(type.FullName, out int count) ? count + 1 : 1;
                // Fields are dumped only for the first two instances of each type and for at most
                // 14 instances in total. For example, a third instance of a type, or any instance
                // after 14 have been dumped, is only counted.
                if (gloomLike[type.FullName] > 2 || detailedTypes >= 14)
                {
                    continue;
                }
                detailedTypes++;

                StringBuilder detail = new StringBuilder();
                int fieldCount = 0;
                // Walks up the inheritance chain until MonoBehaviour, so fields declared on base
                // classes are included, within a cap of 45 fields per component.
                for (Type current = type; current != null && current != typeof(MonoBehaviour) && fieldCount < 45; current = current.BaseType)
                {
                    foreach (FieldInfo field in current.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (fieldCount >= 45)
                        {
                            break;
                        }
                        object value;
                        try { value = field.GetValue(behaviour); } catch (Exception) { continue; }
                        string rendered;
                        // Values that are not null, Unity objects, strings, vectors, primitives or
                        // enums are skipped without counting toward the 45-field cap.
                        if (value == null) rendered = "null";
                        else if (value is UnityEngine.Object uo) rendered = uo != null ? uo.GetType().Name + ":" + uo.name : "destroyed";
                        else if (value is string || value is Vector3 || value.GetType().IsPrimitive || value.GetType().IsEnum) rendered = value.ToString();
                        else continue;
                        detail.Append(field.Name).Append('=').Append(rendered).Append("; ");
                        fieldCount++;
                    }
                }

                LogInfoIfEnabled($"[GloomDiag] {type.FullName} at {BuildTransformPath(behaviour.transform)} (enabled={behaviour.enabled}, activeInHierarchy={behaviour.gameObject.activeInHierarchy}): {detail}");
            }
            LogInfoIfEnabled("[GloomDiag] Fog/Gloom-like component types in scene: " + (gloomLike.Count == 0 ? "none" : string.Join(", ", gloomLike.Select(kv => kv.Key + " x" + kv.Value))));
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled("[GloomDiag] failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Lists every StatusFieldGloom, inactive ones included, with its world height to two decimals
    /// and its enabled and active state.
    /// </summary>
    private static string DescribeGloomFieldHeights()
    {
        StringBuilder sb = new StringBuilder();
        foreach (Peak.StatusFieldGloom gloom in FindObjectsByType<Peak.StatusFieldGloom>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (gloom == null)
            {
                continue;
            }
            sb.Append($"'{gloom.name}' y={gloom.transform.position.y:F2} (enabled={gloom.enabled}, active={gloom.gameObject.activeInHierarchy}); ");
        }
        // An empty builder means no gloom field was found, so a fixed message is returned instead
        // of an empty string.
        return sb.Length == 0 ? "no StatusFieldGloom in scene" : sb.ToString();
    }

    /// <summary>
    /// Wraps the description in a try so a failure while scanning only produces a warning.
    /// </summary>
    internal static void LogGloomFieldHeights(string label)
    {
        try
        {
            LogInfoIfEnabled($"[GloomHeight] {label}: {DescribeGloomFieldHeights()}");
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled($"[GloomHeight] failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Logs gloom heights 2, 10, 30 and 60 seconds after the coroutine starts. Each wait is the gap
    /// since the previous checkpoint (2, 8, 20 and 30 seconds), and real-time waits are not
    /// affected by time scale.
    /// </summary>
    private IEnumerator LogGloomHeightsAfterLoad()
    {
        float elapsed = 0f;
        foreach (float checkpoint in new float[] { 2f, 10f, 30f, 60f })
        {
            yield return new WaitForSecondsRealtime(checkpoint - elapsed);
            elapsed = checkpoint;
            LogGloomFieldHeights($"{checkpoint:F0}s after load");
        }
    }

    /// <summary>
    /// Reads a fixed list of public properties when the component has them and they are readable
    /// and non-indexed, and swallows any getter exception. It then appends up to maxFields
    /// renderable fields.
    /// </summary>
    private static string DescribeComponentForDiag(Component component, int maxFields)
    {
        StringBuilder sb = new StringBuilder();
        Type type = component.GetType();

        foreach (string property in new string[] { "enabled", "speed", "NormalizedTime", "ElapsedTime", "IsPlaying", "Duration" })
        {
            try
            {
                PropertyInfo info = type.GetProperty(property, BindingFlags.Public | BindingFlags.Instance);
                if (info != null && info.CanRead && info.GetIndexParameters().Length == 0)
                {
                    sb.Append(property).Append('=').Append(info.GetValue(component)).Append("; ");
                }
            }
            catch (Exception) { }
        }

        int count = 0;
        // The walk stops at Unity's base component classes, so their built-in fields never use up
        // the field budget.
        for (Type current = type; current != null && current != typeof(MonoBehaviour) && current != typeof(Behaviour) && current != typeof(Component) && current != typeof(UnityEngine.Object) && count < maxFields; current = current.BaseType)
        {
            // DeclaredOnly keeps the same field out of this type and its base
            foreach (FieldInfo field in current.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (count >= maxFields)
                {
                    break;
                }
                object value;
                try { value = field.GetValue(component); } catch (Exception) { continue; }
                string rendered;
                if (value == null) rendered = "null";
                else if (value is UnityEngine.Object uo) rendered = uo != null ? uo.GetType().Name + ":" + uo.name : "destroyed";
                else if (value is string || value is Vector3 || value.GetType().IsPrimitive || value.GetType().IsEnum) rendered = value.ToString();
                else continue;
                sb.Append(field.Name).Append('=').Append(rendered).Append("; ");
                count++;
            }
        }
        return sb.ToString();
    }

    private void LogStatusFieldGloomDrivers()
    {
        try
        {
            // Only the first three non-null gloom fields are described. Later ones still pass
            // through the loop but are skipped, because the counter keeps rising.
            int described = 0;
            foreach (Peak.StatusFieldGloom gloom in FindObjectsByType<Peak.StatusFieldGloom>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (gloom == null || described++ >= 3)
                {
                    continue;
                }
                LogInfoIfEnabled($"[GloomDriver] StatusFieldGloom '{BuildTransformPath(gloom.transform)}' pos={gloom.transform.position} localPos={gloom.transform.localPosition} size={gloom.size} statusType={gloom.statusType} amountPerSecond={gloom.statusAmountPerSecond}.");

                Transform parent = gloom.transform;
                // Covers the gloom's own transform as depth 0 and up to three ancestors, stopping
                // early at the hierarchy root.
                for (int depth = 0; depth <= 3 && parent != null; depth++, parent = parent.parent)
                {
                    StringBuilder comps = new StringBuilder();
                    foreach (Component component in parent.GetComponents<Component>())
                    {
                        // Transforms, renderers, mesh filters and colliders are left out of the
                        // component list.
                        if (component == null || component is Transform || component is Renderer || component is MeshFilter || component is Collider)
                        {
                            continue;
                        }
                        comps.Append('[').Append(component.GetType().FullName).Append(": ").Append(DescribeComponentForDiag(component, 25)).Append("] ");
                    }
                    LogInfoIfEnabled($"[GloomDriver] depth {depth} '{parent.name}' localPos={parent.localPosition}: {comps}");
                }
            }
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled($"[GloomDriver] failed: {ex.Message}");
        }
    }

}
