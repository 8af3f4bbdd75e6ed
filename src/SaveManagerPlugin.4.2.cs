/*
 * Builds default save-file names and captures a full snapshot of the running game for saving.
 * CaptureSnapshot records scene, seed, segment, level-service and run metadata, then makes one
 * ScanWorldForSave pass whose buckets feed the per-category capture methods before the envelope is
 * returned. CaptureRunMetadata is shared with the file-name builder, so names and snapshots read
 * the day/night, run-timer and fog sources the same way. Each source is read inside its own try
 * block, so one failing lookup leaves only its values null while the rest still fill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Builds a name of the form date-time-segment-runtime, with "-Apocalypse" appended when
        /// TfaApocalypse.IsRun holds. Segment and biome start from fixed defaults and are replaced
        /// only when the map handler or level service can supply them.
        /// </summary>
        internal string UiBuildDefaultSaveFileName()
        {
            var segment = Segment.Beach_0.ToString();
            var biomeId = string.Empty;
            float? runTimeSeconds;

            // The MapHandler.Exists check runs before the scene search, so no search happens when
            // no map handler is present.
            if (MapHandler.Exists)
            {
                var mapHandler = FindFirstObjectByType<MapHandler>();
                if (mapHandler != null)
                    segment = ResolveSegmentNameForSave(mapHandler.GetCurrentSegment().ToString());
            }

            // Any exception from the level service is swallowed here and biomeId stays empty. This
            // means a missing service never blocks building a name.
            try
            {
                var nextLevelService = GameHandler.GetService<NextLevelService>();
                if (nextLevelService != null && nextLevelService.HasReceivedLevelIndex)
                {
                    // The debug offset is added to the index before it is resolved to a biome, the
                    // same way CaptureSnapshot does it.
                    var nextLevelIndex = nextLevelService.NextLevelIndexOrFallback;
                    biomeId = ResolveSaveBiomeId(nextLevelIndex + NextLevelService.debugLevelIndexOffset);
                }
            }
            catch
            {
            }

            int? runDay;
            bool? runTimerActive;
            float? timeOfDay;
            string inGameTime;
            float? fogProgressPercent;
            int? fogCurrentID;
            float? fogCurrentSize;
            bool? fogHasArrived;
            bool? fogIsMoving;
            float? fogCurrentWaitTime;
            float? gloomFogHeight;
            // Of the values captured here, only the run time goes into the name. The call still
            // fills every out parameter because the method's signature requires them all.
            CaptureRunMetadata(
                out runDay,
                out runTimeSeconds,
                out runTimerActive,
                out timeOfDay,
                out inGameTime,
                out fogProgressPercent,
                out fogCurrentID,
                out fogCurrentSize,
                out fogHasArrived,
                out fogIsMoving,
                out fogCurrentWaitTime,
                out gloomFogHeight);

            // A blank label or a lone "-" becomes "Unknown" in SanitizeDefaultFileNamePart.
            var segmentLabel = SanitizeDefaultFileNamePart(ToDisplaySegmentName(segment, biomeId));
            var now = DateTime.Now;
            var datePart = now.ToString("yyMMdd", CultureInfo.InvariantCulture);
            // "hhmmtt" gives a 12-hour clock with an AM/PM marker, which is lowercased. For
            // example, 15:07 becomes "0307pm". InvariantCulture keeps the marker text the same on
            // every system locale.
            var timePart = now.ToString("hhmmtt", CultureInfo.InvariantCulture).ToLowerInvariant();
            var runTimePart = FormatDurationForFileName(runTimeSeconds);
            return datePart + "-" + timePart + "-" + segmentLabel + "-" + runTimePart +
                   (TfaApocalypse.IsRun ? "-Apocalypse" : string.Empty);
        }

        /// <summary>
        /// The expedition label is joined with a double dash, so it stays apart from the single
        /// dashes inside the base name.
        /// </summary>
        internal string UiBuildDefaultSaveFileNameWithExpedition()
        {
            var expeditionLabel = GetOrCreateCurrentExpeditionPrefix();
            var baseName = UiBuildDefaultSaveFileName();
            return expeditionLabel + "--" + baseName;
        }

        /// <summary>
        /// Spaces are stripped and slashes turned into dashes before SanitizeFileName runs. For
        /// example, "Alpine / Mesa" becomes "Alpine-Mesa" before that call.
        /// </summary>
        private static string SanitizeDefaultFileNamePart(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value == "-")
                return "Unknown";
            return SanitizeFileName(value.Replace(" ", string.Empty).Replace("/", "-"));
        }

        /// <summary>
        /// A null, NaN or infinite time is treated as zero, and negative values are raised to zero.
        /// Hours are not wrapped at 24. For example, 3725.4 s gives "010205", 90000 s gives
        /// "250000", and NaN gives "000000". Totals of 100 hours or more produce a longer,
        /// three-digit hour part.
        /// </summary>
        private static string FormatDurationForFileName(float? runTimeSeconds)
        {
            var seconds = runTimeSeconds.HasValue && !float.IsNaN(runTimeSeconds.Value) && !float.IsInfinity(runTimeSeconds.Value)
                ? runTimeSeconds.Value
                : 0f;
            var duration = TimeSpan.FromSeconds(Math.Max(0d, seconds));
            var totalHours = (int)duration.TotalHours;
            return string.Format(CultureInfo.InvariantCulture, "{0:D2}{1:D2}{2:D2}", totalHours, duration.Minutes, duration.Seconds);
        }

        private static Character GetZombieSpawnedFromCharacter(MushroomZombie zombie)
        {
            // Reads the field through reflection. It returns null for a null zombie, when the
            // reflected field is null, or when the stored value is not a Character.
            return zombie != null ? MushroomZombieSpawnedFromCharacterField?.GetValue(zombie) as Character : null;
        }

        /// <summary>
        /// Scans all activated objects once and buckets them by save type.
        /// This avoids re-scanning the whole scene for each object type.
        /// </summary>
        private WorldScanResult ScanWorldForSave()
        {
            // Each type check below is independent rather than else-if, so a component matching
            // several listed types lands in every matching bucket.
            var result = new WorldScanResult();

            // This overload leaves out inactive objects, so only active components are bucketed
            // here.
            var monoBehaviours = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            for (var i = 0; i < monoBehaviours.Length; i++)
            {
                var mb = monoBehaviours[i];
                if (mb == null)
                {
                    continue;
                }

                if (mb is Player playerObj)
                {
                    result.players.Add(playerObj);
                }

                if (mb is MirageLuggage mirageLuggageObj)
                {
                    result.mirageLuggages.Add(mirageLuggageObj);
                }

                if (mb is Item itemObj)
                {
                    result.items.Add(itemObj);
                }

                if (mb is Campfire campfireObj)
                {
                    result.campfires.Add(campfireObj);
                }

                if (mb is WobbleSpinBounce wobbleSpinBounceObj)
                {
                    result.wobbleSpinBounces.Add(wobbleSpinBounceObj);
                }

                if (mb is ShittyPiton shittyPitonObj)
                {
                    result.pitons.Add(shittyPitonObj);
                }

                if (mb is ClimbingSpikeComponent climbingSpikeComponentObj)
                {
                    result.pitonLegacies.Add(climbingSpikeComponentObj);
                }

                if (mb is RopeAnchor ropeAnchorObj)
                {
                    result.ropeAnchors.Add(ropeAnchorObj);
                }

                if (mb is Rope ropeObj)
                {
                    result.ropes.Add(ropeObj);
                }

                if (mb is RopeAnchorWithRope ropeAnchorWithRopeObj)
                {
                    result.ropeAnchorWithRopes.Add(ropeAnchorWithRopeObj);
                }

                if (mb is ScoutCannon scoutCannonObj)
                {
                    result.scoutCannons.Add(scoutCannonObj);
                }

                if (mb is MagicBeanVine magicBeanVineObj)
                {
                    result.magicBeanVines.Add(magicBeanVineObj);
                }

                if (mb is CloudFungus cloudFungusObj)
                {
                    result.cloudFunguses.Add(cloudFungusObj);
                }

                if (mb is CheckpointFlag checkpointFlagObj)
                {
                    result.checkpointFlags.Add(checkpointFlagObj);
                }

                if (mb is CheckpointConstructable checkpointConstructableObj)
                {
                    result.checkpointConstructables.Add(checkpointConstructableObj);
                }

                if (mb is ShelfShroom shelfShroomObj)
                {
                    result.shelfShrooms.Add(shelfShroomObj);
                }

                if (mb is RopeShooter ropeShooterObj)
                {
                    result.ropeShooters.Add(ropeShooterObj);
                }

                // Only zombies that are not NPC zombies and have a source character are kept.
                // Other MushroomZombie instances are not bucketed.
                if (mb is MushroomZombie zombieObj && !zombieObj.isNPCZombie && GetZombieSpawnedFromCharacter(zombieObj) != null)
                {
                    result.playerZombies.Add(zombieObj);
                }
            }

            // Luggage and temple configs are searched separately with FindObjectsInactive.Include,
            // so inactive ones are captured too, unlike the main pass.
            var luggages = FindObjectsByType<Luggage>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (var i = 0; i < luggages.Length; i++)
            {
                var luggage = luggages[i];
                if (luggage != null)
                {
                    result.luggages.Add(luggage);
                }
            }

            var temples = FindObjectsByType<TempleConfig>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (var i = 0; i < temples.Length; i++)
            {
                var c = temples[i];
                if (c != null)
                {
                    result.templeConfigs.Add(c);
                }
            }

            return result;
        }

        /// <summary>
        /// Metadata is filled before the world scan. Player count is written only after
        /// CapturePlayers, because it comes from the captured list rather than from the scan.
        /// </summary>
        private SaveEnvelope CaptureSnapshot(string saveName)
        {
            var scene = SceneManager.GetActiveScene();
            var sceneName = scene.name;
            var levelGeneration = FindFirstObjectByType<LevelGeneration>();
            // A missing LevelGeneration records a seed of 0.
            var levelSeed = levelGeneration != null ? levelGeneration.seed : 0;
            var currentSegment = 0;
            var currentSegmentName = Segment.Beach_0.ToString();
            if (MapHandler.Exists)
            {
                var mapHandler = FindFirstObjectByType<MapHandler>();
                if (mapHandler != null)
                {
                    var currentSegmentEnum = mapHandler.GetCurrentSegment();
                    // The segment is stored both as its enum integer and as a resolved name. Both
                    // keep their Beach_0 defaults when no map handler is found.
                    currentSegment = (int)currentSegmentEnum;
                    currentSegmentName = ResolveSegmentNameForSave(currentSegmentEnum.ToString());
                }
            }
            // dailyLevelIndex stays null unless the service exists and has received an index.
            // ResolveLevelName is then called with null.
            int? dailyLevelIndex = null;
            var biomeId = string.Empty;
            try
            {
                var nextLevelService = GameHandler.GetService<NextLevelService>();
                if (nextLevelService != null && nextLevelService.HasReceivedLevelIndex)
                {
                    dailyLevelIndex = nextLevelService.NextLevelIndexOrFallback;
                    // The raw index is stored in metadata, while the biome is resolved from the
                    // index plus the debug offset.
                    biomeId = ResolveSaveBiomeId(dailyLevelIndex.Value + NextLevelService.debugLevelIndexOffset);
                }
            }
            catch (Exception ex)
            {
                if (enableLogs)
                    Logger.LogWarning("Could not capture NextLevelService metadata: " + ex.Message);
            }

            var levelName = ResolveLevelName(sceneName, dailyLevelIndex);
            var levelNumber = ParseLevelNumber(levelName);
            int? runDay;
            float? runTimeSeconds;
            bool? runTimerActive;
            float? timeOfDay;
            string inGameTime;
            float? fogProgressPercent;
            int? fogCurrentID;
            float? fogCurrentSize;
            bool? fogHasArrived;
            bool? fogIsMoving;
            float? fogCurrentWaitTime;
            float? gloomFogHeight;
            CaptureRunMetadata(
                out runDay,
                out runTimeSeconds,
                out runTimerActive,
                out timeOfDay,
                out inGameTime,
                out fogProgressPercent,
                out fogCurrentID,
                out fogCurrentSize,
                out fogHasArrived,
                out fogIsMoving,
                out fogCurrentWaitTime,
                out gloomFogHeight);

            var snapshot = new SaveEnvelope
            {
                metadata = new SaveMetadata
                {
                    saveName = saveName,
                    savedAtUtc = DateTime.UtcNow,
                    sceneName = sceneName,
                    levelName = levelName,
                    levelNumber = levelNumber,
                    dailyLevelIndex = dailyLevelIndex,
                    biomeId = biomeId,
                    levelSeed = levelSeed,
                    currentSegment = currentSegment,
                    currentSegmentName = currentSegmentName,
                    ascent = Ascents.currentAscent,
                    runDay = runDay,
                    runTimeSeconds = runTimeSeconds,
                    runTimerActive = runTimerActive,
                    timeOfDay = timeOfDay,
                    inGameTime = inGameTime,
                    fogProgressPercent = fogProgressPercent,
                    fogCurrentID = fogCurrentID,
                    fogCurrentSize = fogCurrentSize,
                    fogHasArrived = fogHasArrived,
                    fogIsMoving = fogIsMoving,
                    fogCurrentWaitTime = fogCurrentWaitTime,
                    gloomFogHeight = gloomFogHeight,
                    expeditionName = GetOrCreateCurrentExpeditionPrefix(),
                    gameBuildVersion = Application.version
                }
            };

            // One scan is shared by every capture step below, so the scene is not searched again
            // for each category.
            var worldScan = ScanWorldForSave();

            // The capture steps write into lists already held by the envelope instead of returning
            // new ones.
            CapturePlayers(snapshot.players, worldScan.players);
            snapshot.metadata.playerCount = snapshot.players.Count;
            CaptureCampfires(snapshot.campfires);
            CaptureLuggageStates(snapshot.luggageStates, worldScan.luggages);
            CaptureContainerStates(snapshot.containerStates, worldScan.luggages, worldScan.mirageLuggages);
            CaptureGroundItems(snapshot.groundItems, worldScan.items);
            CaptureWorldObjects(snapshot.worldObjects, worldScan);
            CaptureTemples(snapshot.temples, worldScan);
            CaptureGloomFogState(snapshot);
            CaptureLavaRising(snapshot);
            // Spawn history is assigned last. It comes back as a list even when its capture fails.
            snapshot.spawnHistory = CaptureSpawnHistories();

            return snapshot;
        }

        /// <summary>
        /// Each tracker with spawn history becomes one snapshot holding the item ID, position and
        /// Euler rotation of every item it spawned.
        /// </summary>
        private List<SpawnHistorySnapshot> CaptureSpawnHistories()
        {
            var result = new List<SpawnHistorySnapshot>();
            // One try block covers the whole loop. An exception partway through keeps the
            // snapshots already added and drops the rest.
            try
            {
                var trackers = FindObjectsByType<Peak.SpawnedItemTracker>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                foreach (var t in trackers)
                {
                    // Trackers reporting no history are skipped, so they produce no entry at all,
                    // not even an empty one.
                    if (t == null || !t.HasSpawnHistory) continue;
                    var snap = new SpawnHistorySnapshot { spawnerId = t.SpawnerId.ToString() };
                    foreach (var item in t.SpawnedItems)
                    {
                        // Destroyed or null spawned items are skipped, so a snapshot may hold
                        // fewer records than the tracker's list.
                        if (item == null) continue;
                        var it = item.transform;
                        snap.items.Add(new SpawnRecordSnapshot
                        {
                            itemId = item.itemID,
                            position = new Vector3Snapshot(it.position),
                            rotationEuler = new Vector3Snapshot(it.eulerAngles)
                        });
                    }
                    result.Add(snap);
                }
                if (enableLogs)
                    Logger.LogInfo(string.Format("Captured spawn history for {0} spawner(s).", result.Count));
            }
            catch (Exception ex)
            {
                if (enableLogs)
                    Logger.LogWarning("Could not capture spawn histories: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Static method, so warnings go through the static Instance. Nothing is logged when
        /// Instance is null.
        /// </summary>
        private static void CaptureRunMetadata(
            out int? runDay,
            out float? runTimeSeconds,
            out bool? runTimerActive,
            out float? timeOfDay,
            out string inGameTime,
            out float? fogProgressPercent,
            out int? fogCurrentID,
            out float? fogCurrentSize,
            out bool? fogHasArrived,
            out bool? fogIsMoving,
            out float? fogCurrentWaitTime,
            out float? gloomFogHeight)
        {
            // Every out parameter gets its default before any try block. C# requires this before
            // the method can return, and it is the value left behind when a source is missing or
            // throws. inGameTime defaults to an empty string, not null.
            runDay = null;
            runTimeSeconds = null;
            runTimerActive = null;
            timeOfDay = null;
            inGameTime = string.Empty;
            fogProgressPercent = null;
            fogCurrentID = null;
            fogCurrentSize = null;
            fogHasArrived = null;
            fogIsMoving = null;
            fogCurrentWaitTime = null;
            gloomFogHeight = null;

            try
            {
                // The cached singleton is used first. The scene search runs only when it is null.
                var dayNightManager = DayNightManager.instance ?? FindFirstObjectByType<DayNightManager>();
                if (dayNightManager != null)
                {
                    // A negative day count is recorded as 0.
                    runDay = Mathf.Max(0, dayNightManager.dayCount);
                    timeOfDay = dayNightManager.timeOfDay;

                    // The clock string from GetDayNightTimeString is preferred. The manager's own
                    // float-to-string conversion is used only when that string is null or
                    // whitespace.
                    var backpackClockValue = GetDayNightTimeString(dayNightManager);
                    if (!string.IsNullOrWhiteSpace(backpackClockValue))
                    {
                        inGameTime = backpackClockValue;
                    }
                    else
                    {
                        inGameTime = dayNightManager.FloatToTimeString(dayNightManager.timeOfDay);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Instance != null)
                {
                    Instance.Logger.LogWarning("Could not capture day/night metadata: " + ex.Message);
                }
            }

            try
            {
                var runManager = RunManager.Instance ?? FindFirstObjectByType<RunManager>();
                if (runManager != null)
                {
                    // Negative elapsed time is clamped to 0.
                    runTimeSeconds = Mathf.Max(0f, runManager.timeSinceRunStarted);
                    runTimerActive = TryGetRunTimerActive(runManager);
                }
            }
            catch (Exception ex)
            {
                if (Instance != null)
                {
                    Instance.Logger.LogWarning("Could not capture run timer metadata: " + ex.Message);
                }
            }

            try
            {
                var orbFogHandler = Singleton<OrbFogHandler>.Instance;
                // Fog values are read only when the ascent has fog enabled. Otherwise every fog
                // output stays null.
                if (orbFogHandler != null && Ascents.fogEnabled)
                {
                    fogCurrentID = orbFogHandler.currentID;
                    fogCurrentSize = orbFogHandler.currentSize;
                    fogHasArrived = orbFogHandler.hasArrived;
                    fogIsMoving = orbFogHandler.isMoving;
                    fogCurrentWaitTime = orbFogHandler.currentWaitTime;

                    // Arrived fog counts as 100% without reading the origins.
                    if (orbFogHandler.hasArrived)
                    {
                        fogProgressPercent = 100f;
                    }
                    else
                    {
                        // The origin array is read by reflection. A missing field, a non-array
                        // value, an out-of-range ID or a null origin leaves progress null.
                        var fogOrigins = OrbFogHandlerOriginsField?.GetValue(orbFogHandler) as FogSphereOrigin[];
                        var currentId = orbFogHandler.currentID;
                        if (fogOrigins != null && currentId >= 0 && currentId < fogOrigins.Length && fogOrigins[currentId] != null)
                        {
                            var originSize = fogOrigins[currentId].size;
                            // Progress is how far the size has shrunk from the origin size toward
                            // the origin size minus 30. For example, origin 130 and current 80
                            // give (130 − 80) / 100 = 50%. Clamp01 keeps the result within 0–100.
                            var totalMovement = originSize - 30f;
                            // A span of 0.01 or less yields 0% instead of dividing by a near-zero
                            // value.
                            fogProgressPercent = totalMovement <= 0.01f
                                ? 0f
                                : Mathf.Clamp01((originSize - orbFogHandler.currentSize) / totalMovement) * 100f;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (Instance != null)
                {
                    Instance.Logger.LogWarning("Could not capture fog progress: " + ex.Message);
                }
            }

            try
            {
                // Gloom fog height is read from the first Fog found, independent of the fogEnabled
                // check above.
                var fog = FindFirstObjectByType<Fog>();
                if (fog != null)
                {
                    gloomFogHeight = fog.fogHeight;
                }
            }
            catch (Exception ex)
            {
                if (Instance != null)
                {
                    Instance.Logger.LogWarning("Could not capture Gloom fog height: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns null, meaning unknown, when there is no run manager, when the reflected field is
        /// missing, when reading it throws, or when the value is not a bool.
        /// </summary>
        private static bool? TryGetRunTimerActive(RunManager runManager)
        {
            if (runManager == null || RunManagerTimerActiveField == null)
            {
                return null;
            }

            try
            {
                var value = RunManagerTimerActiveField.GetValue(runManager);
                if (value is bool typedValue)
                {
                    return typedValue;
                }
            }
            catch
            {
                // Keep metadata capture resilient across game updates.
            }

            return null;
        }

        /// <summary>
        /// Capture runs in three stages: the prescanned or freshly found players, then players
        /// reached through Character components, then the reflected player handler. Each stage runs
        /// only if the earlier ones captured nobody.
        /// </summary>
        private void CapturePlayers(List<PlayerSnapshot> output, List<Player> prescannedPlayers)
        {
            // A null or empty prescan triggers a new active-object search instead of being
            // trusted.
            var players = prescannedPlayers != null && prescannedPlayers.Count > 0
                ? prescannedPlayers.ToArray()
                : FindObjectsByType<Player>(FindObjectsSortMode.None);
            foreach (var player in players)
            {
                // A failure on one player is logged and skipped, so the other players are still
                // captured.
                try
                {
                    output.Add(CapturePlayer(player));
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Failed to snapshot player: " + ex.Message);
                }
            }

            if (output.Count > 0)
            {
                return;
            }

            var characters = FindObjectsByType<Character>(FindObjectsSortMode.None);
            foreach (var character in characters)
            {
                if (character == null)
                {
                    continue;
                }

                // The Player is looked for on the character's own object first, then on its
                // parents.
                var fallbackPlayer = character.GetComponent<Player>() ?? character.GetComponentInParent<Player>();
                if (fallbackPlayer == null)
                {
                    continue;
                }

                try
                {
                    output.Add(CapturePlayer(fallbackPlayer));
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Failed to snapshot fallback player: " + ex.Message);
                }

                // The Character fallback stops after its first successful capture, so it yields at
                // most one player.
                if (output.Count > 0)
                {
                    break;
                }
            }

            if (output.Count > 0)
            {
                return;
            }

            foreach (var player in EnumeratePlayersFromHandler())
            {
                if (player == null)
                {
                    continue;
                }

                try
                {
                    output.Add(CapturePlayer(player));
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Failed to snapshot handler fallback player: " + ex.Message);
                }

                // The handler fallback likewise stops after its first captured player.
                if (output.Count > 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Lazily looks up PlayerHandler.GetAllPlayers by name and calls it with no target and no
        /// arguments. Any missing type, missing method, thrown exception or non-enumerable result
        /// yields nothing.
        /// </summary>
        private static IEnumerable<Player> EnumeratePlayersFromHandler()
        {
            var handlerType = AccessTools.TypeByName("PlayerHandler");
            if (handlerType == null)
            {
                yield break;
            }

            var getAllPlayers = AccessTools.Method(handlerType, "GetAllPlayers");
            if (getAllPlayers == null)
            {
                yield break;
            }

            // The call sits in a try/catch apart from the yield statements, because C# does not
            // allow yield return inside a try block that has a catch clause.
            object resultObj;
            try
            {
                resultObj = getAllPlayers.Invoke(null, null);
            }
            catch
            {
                yield break;
            }

            if (resultObj is not IEnumerable enumerable)
            {
                yield break;
            }

            foreach (var item in enumerable)
            {
                // Entries that are not Player instances are skipped silently.
                var player = item as Player;
                if (player != null)
                {
                    yield return player;
                }
            }
        }

        /// <summary>
        /// Identity comes from the Photon view's owner. Without an owner only the view's owner
        /// actor number is kept, and the name stays "Unknown" and the user ID null.
        /// </summary>
        private PlayerSnapshot CapturePlayer(Player player)
        {
            var playerName = "Unknown";
            var actorNumber = 0;
            string userId = null;
            var photonView = GetPhotonView(player);
            // The player's own view is tried first. The character's view is used only when the
            // player has none.
            if (photonView == null && player != null && player.character != null)
            {
                photonView = GetPhotonView(player.character);
            }

            if (photonView != null)
            {
                var owner = photonView.Owner;
                if (owner != null)
                {
                    playerName = owner.NickName;
                    actorNumber = owner.ActorNumber;
                    userId = owner.UserId;
                }
                else
                {
                    actorNumber = photonView.OwnerActorNr;
                }
            }

            var character = player.character;
            // Position and rotation come from the character when present, otherwise from the
            // Player's own transform.
            var position = character != null ? GetCharacterPosition(character) : player.transform.position;
            var rotation = character != null ? character.transform.eulerAngles : player.transform.eulerAngles;
            CaptureCharacterVelocity(character, out var velocity, out var angularVelocity);

            InventorySnapshot inventory;
            try
            {
                inventory = CaptureInventory(player, character);
            }
            catch (Exception ex)
            {
                var plugin = Instance;
                if (plugin != null)
                {
                    plugin.Logger.LogWarning("Inventory capture fallback for player '" + playerName + "': " + ex.Message);
                }

                inventory = new InventorySnapshot();
            }

            return new PlayerSnapshot
            {
                playerName = playerName,
                actorNumber = actorNumber,
                userId = userId,
                position = new Vector3Snapshot(position),
                rotation = new Vector3Snapshot(rotation),
                velocity = new Vector3Snapshot(velocity),
                angularVelocity = new Vector3Snapshot(angularVelocity),
                character = CaptureCharacter(character),
                inventory = inventory,
                skeletonStateSaved = character != null && character.data != null,
                isSkeleton = character != null && character.data != null && character.data.isSkeleton,
                hazardStateSaved = character != null && character.data != null && character.refs != null && character.refs.afflictions != null,
                petrifyAmount = ReadPetrifyAmount(character),
                stuckThornIndices = ReadStuckThornIndices(character)
            };
        }


    }
}
