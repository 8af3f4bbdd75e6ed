/*
 * Captures world objects into snapshots, drives a save load under a time limit, and builds the
 * game's native Quicksave state through reflection. CaptureWorldObjects reads a WorldScanResult
 * kind by kind and passes each array to CaptureWorldObjectSnapshots, which records the shared
 * transform fields and lets a per-kind callback add extra values. LoadSaveRoutine steps through
 * LoadSaveRoutineCore while isLoading blocks a second load, and it always clears that flag when it
 * ends. TryInstallNativeQuicksaveData turns a SaveEnvelope into run progress plus one record per
 * player, built by BuildReconnectDataForPlayer with hashed user IDs. It writes Quicksave's static
 * fields only after every part has been built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Zorro.UI.Elements;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UnityEngine.UI;
using HarmonyLib;
using ExitGames.Client.Photon;

namespace GarreLor
{
    /// <summary>
    /// Peak Expedition Save Manager
    /// </summary>
    [BepInPlugin("com.renrevel.peakexpeditionsavemanager", "Expedition Save Manager", "2.2.0")]
    [BepInDependency("com.modauthor.peak.truefinalascent", BepInDependency.DependencyFlags.HardDependency)]
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        public static SaveManagerPlugin Instance;
        /// <summary>
        /// Re-entry guard for LoadSaveRoutine. It is set when a load starts and cleared in that
        /// routine's finally block or by EndMidLoadTimeoutRoutine.
        /// </summary>
        private bool isLoading;
        /// <summary>
        /// Holds the game's SHA-256 helper once it has been found, so the assembly scan in
        /// HashUserIdForQuicksave runs at most once per process.
        /// </summary>
        private static MethodInfo cachedSha256HashMethod;
        /// <summary>
        /// Set before the search starts, so a failed search is not repeated and later calls go
        /// straight to the local SHA-256 fallback.
        /// </summary>
        private static bool sha256HashMethodSearched;
        /// <summary>
        /// Nicknames of connected players who had no saved record and were given a fresh one during
        /// the latest native install. It is cleared at the start of each install.
        /// </summary>
        private readonly List<string> _syntheticPlayerNames = new List<string>();
        /// <summary>
        /// Adds snapshots in a fixed kind order, and each kind string tags its records. A null
        /// output list stops the capture before any kind is read.
        /// </summary>
        private void CaptureWorldObjects(List<WorldObjectSnapshot> output, WorldScanResult worldScan)
        {
            if (output == null)
                return;

            // Legacy climbing spikes are captured only when the scan found no ShittyPiton, so a
            // single capture holds only one of the two piton kinds.
            var pitons = worldScan.pitons.ToArray();
            if (pitons != null && pitons.Length > 0)
                CaptureWorldObjectSnapshots<ShittyPiton>(pitons, "Piton", output, (component, snapshot) => { });
            else
                CaptureWorldObjectSnapshots<ClimbingSpikeComponent>(worldScan.pitonLegacies.ToArray(), "PitonLegacy", output, (component, snapshot) => { });

            // For rope anchors, boolA carries the Ghost flag.
            CaptureWorldObjectSnapshots<RopeAnchor>(worldScan.ropeAnchors.ToArray(), "RopeAnchor", output, (component, snapshot) =>
            {
                snapshot.boolA = component.Ghost;
            });
            // For ropes, boolA holds antigrav and floatA holds the segment count.
            CaptureWorldObjectSnapshots<Rope>(worldScan.ropes.ToArray(), "Rope", output, (component, snapshot) =>
            {
                snapshot.boolA = component.antigrav;
                snapshot.floatA = component.Segments;
            });
            // boolA is true when a rope is attached through either ropeInstance or rope. floatA
            // keeps the segment length needed to rebuild the rope.
            CaptureWorldObjectSnapshots<RopeAnchorWithRope>(worldScan.ropeAnchorWithRopes.ToArray(), "RopeAnchorWithRope", output, (component, snapshot) =>
            {
                snapshot.floatA = component.ropeSegmentLength;
                snapshot.boolA = component.ropeInstance != null || component.rope != null;
            });
            CaptureWorldObjectSnapshots<ScoutCannon>(worldScan.scoutCannons.ToArray(), "ScoutCannon", output, (component, snapshot) =>
            {
                snapshot.boolA = component.lit;
            });
            // Only campfires that FindNonSegmentCampfires lets through are saved, under the kind
            // "PortableStove". floatA holds the fire state as an integer clamped to 0..2, so an
            // enum value of 5 would be stored as 2. floatB holds the burn time, floored at 0.
            CaptureWorldObjectSnapshots<Campfire>(FindNonSegmentCampfires(worldScan.campfires), "PortableStove", output, (component, snapshot) =>
            {
                snapshot.floatA = Mathf.Clamp((int)component.state, 0, 2);
                snapshot.boolA = component.state == Campfire.FireState.Lit;
                snapshot.floatB = Mathf.Max(0f, component.beenBurningFor);
            });
            // The vine length is floored at 0, so a negative reading from the getter is saved as
            // 0.
            CaptureWorldObjectSnapshots<MagicBeanVine>(worldScan.magicBeanVines.ToArray(), "MagicBeanVine", output, (component, snapshot) =>
            {
                snapshot.floatA = Mathf.Max(0f, GetMagicBeanVineCurrentLength(component));
            });
            // boolA records whether the fungus has already broken, and floatA records how long it
            // has lived, floored at 0.
            CaptureWorldObjectSnapshots<CloudFungus>(worldScan.cloudFunguses.ToArray(), "CloudFungus", output, (component, snapshot) =>
            {
                snapshot.boolA = GetCloudFungusAlreadyBroke(component);
                snapshot.floatA = Mathf.Max(0f, GetCloudFungusTimeAlive(component));
            });
            // Flags use a named method because they also store checkpoint statuses and planter
            // identity.
            CaptureWorldObjectSnapshots<CheckpointFlag>(worldScan.checkpointFlags.ToArray(), "CheckpointFlag", output, CaptureCheckpointFlagState);
            CaptureWorldObjectSnapshots<CheckpointConstructable>(worldScan.checkpointConstructables.ToArray(), "CheckpointConstructable", output, (component, snapshot) => { });
            // Only the WobbleSpinBounce components chosen by FindBounceFungusObjects are saved, as
            // "BounceFungus".
            CaptureWorldObjectSnapshots<WobbleSpinBounce>(FindBounceFungusObjects(worldScan.wobbleSpinBounces), "BounceFungus", output, (component, snapshot) => { });
            CaptureWorldObjectSnapshots<ShelfShroom>(worldScan.shelfShrooms.ToArray(), "ShelfShroom", output, (component, snapshot) => { });
            // Rope shooters are filtered by IsGroundRopeShooterCandidate and saved as
            // "ChainLauncher". floatA keeps the ammo count and boolA is true only when that count
            // is above zero.
            CaptureWorldObjectSnapshots<RopeShooter>(worldScan.ropeShooters.Where(IsGroundRopeShooterCandidate).ToArray(), "ChainLauncher", output, (component, snapshot) =>
            {
                var ammo = GetChainLauncherAmmo(component);
                snapshot.boolA = ammo > 0;
                snapshot.floatA = ammo;
            });
            // The origin player is resolved from character to PhotonView to owner. If any link is
            // missing, intA stays 0 and stringA is empty.
            CaptureWorldObjectSnapshots<MushroomZombie>(worldScan.playerZombies.ToArray(), "PlayerZombie", output, (zombie, snapshot) =>
            {
                var characterAtOrigin = GetZombieSpawnedFromCharacter(zombie);
                var originPhotonView = characterAtOrigin != null ? GetPhotonView(characterAtOrigin) : null;
                var originPlayer = originPhotonView != null ? originPhotonView.Owner : null;
                snapshot.intA = originPlayer != null ? originPlayer.ActorNumber : 0;
                snapshot.stringA = originPlayer != null ? originPlayer.NickName : "";
            });
        }

        /// <summary>
        /// Builds one snapshot per component with kind, normalized name, transform path, world
        /// position and Euler rotation, then lets applyExtra add type-specific values before the
        /// snapshot is appended. A null array or output list adds nothing.
        /// </summary>
        private static void CaptureWorldObjectSnapshots<T>(
            T[] components,
            string kind,
            List<WorldObjectSnapshot> output,
            Action<T, WorldObjectSnapshot> applyExtra)
            where T : UnityEngine.Component
        {
            if (components == null || output == null)
                return;

            foreach (var component in components)
            {
                // Unity's overloaded equality also treats destroyed objects as null, so stale scan
                // entries are skipped here and not read.
                if (component == null)
                    continue;

                var transform = component.transform;
                var snapshot = new WorldObjectSnapshot
                {
                    kind = kind,
                    objectName = NormalizeObjectName(component.name),
                    objectPath = BuildTransformPath(transform),
                    position = new Vector3Snapshot(transform.position),
                    rotation = new Vector3Snapshot(transform.eulerAngles)
                };

                // The callback runs before Add, so every extra field is set on the snapshot by the
                // time it enters the list. A null callback leaves only the common fields.
                applyExtra?.Invoke(component, snapshot);
                output.Add(snapshot);
            }
        }

        /// <summary>
        /// Stores the flag's checkpoint statuses, each floored at 0, in floatListA. A null or empty
        /// status array leaves floatListA untouched. If there is a planter, it also records who
        /// planted the flag.
        /// </summary>
        private static void CaptureCheckpointFlagState(CheckpointFlag flag, WorldObjectSnapshot snapshot)
        {
            if (flag == null || snapshot == null)
                return;

            var checkpointStatuses = GetCheckpointStatuses(flag);
            if (checkpointStatuses != null && checkpointStatuses.Length > 0)
            {
                snapshot.floatListA = new List<float>(checkpointStatuses.Length);
                for (int i = 0; i < checkpointStatuses.Length; i++)
                {
                    snapshot.floatListA.Add(Mathf.Max(0f, checkpointStatuses[i]));
                }
            }

            var planter = GetCheckpointPlanter(flag);
            if (planter != null)
            {
                // A planter with a Photon owner is stored by actor number and nickname. Without an
                // owner only its normalized object name is kept. The transform path goes into
                // stringB in both cases.
                var planterView = GetPhotonView(planter);
                var planterPlayer = planterView != null ? planterView.Owner : null;
                if (planterPlayer != null)
                {
                    snapshot.intA = planterPlayer.ActorNumber;
                    snapshot.stringA = planterPlayer.NickName;
                }
                else
                {
                    snapshot.stringA = NormalizeObjectName(planter.name);
                }

                snapshot.stringB = BuildTransformPath(planter.transform);
            }
        }

        /// <summary>
        /// Starts a load unless one is already running. A second call while isLoading is set ends
        /// at once without changing the status text.
        /// </summary>
        private IEnumerator LoadSaveRoutine(string fullPath)
        {
            if (isLoading)
                yield break;

            isLoading = true;
            SetStatus("Loading save...", Color.cyan, 10f);

            // Watchdog: stop driving the inner load after a fixed time so that
            // `isLoading` is always cleared and later loads are not blocked.
            float watchdogDeadline = Time.realtimeSinceStartup + 180f;
            // Data loads step by step on an inner enumerator, with a real-time limit checked
            // before each step. A single step that runs long is not cut short; the limit is only
            // checked between steps.
            try
            {
                var enumerator = LoadSaveRoutineCore(fullPath);
                while (true)
                {
                    if (Time.realtimeSinceStartup > watchdogDeadline)
                    {
                        Logger.LogError($"Load watchdog timeout for '{fullPath}': load did not complete within 180s.");
                        SetStatus("Load timed out. Please try again.", Color.red, 6f);
                        break;
                    }
                    object current;
                    // C# iterators can't yield inside a try that has a catch, so only MoveNext and
                    // Current are wrapped. The yield sits outside, and an exception from the inner
                    // load becomes a red status instead of ending the coroutine.
                    try
                    {
                        if (!enumerator.MoveNext())
                            break;
                        current = enumerator.Current;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Load failed for '{fullPath}': {ex}");
                        SetStatus(BuildLoadFailureStatus(ex), Color.red, 6f);
                        break;
                    }
                    // Passes the inner routine's yield value on to Unity, so waits such as frame
                    // or timed delays behave as if the inner routine were run directly.
                    yield return current;
                }
            }
            finally
            {
                // The finally block runs on a normal finish, on an error and on a timeout break
                // alike. It clears the guard and refreshes the save list.
                isLoading = false;
                RefreshSaveFileList();
            }
        }

        /// <summary>
        /// Clears the load guard and ends without yielding anything. The envelope argument is not
        /// read.
        /// </summary>
        private IEnumerator EndMidLoadTimeoutRoutine(SaveEnvelope envelope)
        {
            isLoading = false;
            yield break;
        }

        /// <summary>
        /// Writes an instance field of any visibility. When the field is absent it throws
        /// MissingFieldException, which the caller's catch turns into a failure reason.
        /// </summary>
        private static void ReflectionSetField(object target, Type type, string fieldName, object value)
        {
            FieldInfo field = type.GetField(
                fieldName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null)
                throw new MissingFieldException(type.FullName, fieldName);
            field.SetValue(target, value);
        }

        /// <summary>
        /// Returns null or empty input unchanged. A 64-character input, the length of SHA-256 in
        /// hex, is taken to be hashed already and is returned as it is.
        /// </summary>
        private static string HashUserIdForQuicksave(string userId)
        {
            if (string.IsNullOrEmpty(userId))
                return userId;

            if (userId.Length == 64)
                return userId;

            if (!sha256HashMethodSearched)
            {
                sha256HashMethodSearched = true;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var name = asm.GetName().Name;
                    // System, mscorlib and Unity assemblies are skipped, because the search is for
                    // the game's own Utilities type.
                    if (name.StartsWith("System", StringComparison.Ordinal)
                        || name.StartsWith("mscorlib", StringComparison.Ordinal)
                        || name.StartsWith("Unity", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    Type[] types;
                    // If an assembly only partly loads, its loadable types are still searched. Any
                    // other failure skips that assembly.
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                    catch (Exception) { continue; }

                    foreach (var t in types)
                    {
                        if (t.Name != "Utilities")
                            continue;
                        var method = t.GetMethod(
                            "GetSha256Hash",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                            null,
                            new Type[] { typeof(string) },
                            null);
                        if (method != null)
                        {
                            cachedSha256HashMethod = method;
                            break;
                        }
                    }
                    if (cachedSha256HashMethod != null)
                        break;
                }
                if (cachedSha256HashMethod == null)
                {
                    LogWarningIfEnabled("[NativeQuicksave] Could not find the game's Utilities.GetSha256Hash; using a local SHA-256 (lowercase hex) instead.");
                }
            }

            // The game's own hash method is preferred, so the stored hashes are produced the same
            // way the game produces them.
            if (cachedSha256HashMethod != null)
                return (string)cachedSha256HashMethod.Invoke(null, new object[] { userId });

            // The fallback is UTF-8 bytes hashed with SHA-256 and written as lowercase hex, two
            // digits per byte. The 32-byte digest becomes 64 characters, and a byte value of 10 is
            // written as "0a".
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(userId));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// The first assembly that has a type named PlatformManager decides the result. It reads
        /// the static Platform and then its UserID, and hashes that value. The result is null when
        /// no assembly has the type, or when Platform or UserID can't be read.
        /// </summary>
        private static string TryGetGamePlatformHashedUserId()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type platformManager = null;
                try { platformManager = asm.GetTypes().FirstOrDefault(t => t.Name == "PlatformManager"); }
                catch (Exception) { continue; }
                if (platformManager == null)
                    continue;
                var platform = platformManager.GetProperty("Platform", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null, null);
                var userId = platform?.GetType().GetProperty("UserID", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(platform, null);
                return HashUserIdForQuicksave(userId != null ? userId.ToString() : null);
            }
            return null;
        }

        /// <summary>
        /// Property version of ReflectionSetField. It throws MissingMemberException when the
        /// property does not exist.
        /// </summary>
        private static void ReflectionSetProperty(object target, Type type, string propertyName, object value)
        {
            PropertyInfo property = type.GetProperty(
                propertyName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property == null)
                throw new MissingMemberException(type.FullName, propertyName);
            property.SetValue(target, value, null);
        }

        /// <summary>
        /// Writes a static field. The value goes straight into the type's shared state for every
        /// later reader.
        /// </summary>
        private static void ReflectionSetStaticField(Type type, string fieldName, object value)
        {
            FieldInfo field = type.GetField(
                fieldName,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null)
                throw new MissingFieldException(type.FullName, fieldName);
            field.SetValue(null, value);
        }

        /// <summary>
        /// Builds the reconnect record the game restores a player from. Position, the dead and
        /// passed-out flags, and the saved segment come from the snapshot. Statuses, stamina,
        /// thorns, inventory and scout report start empty, and hazard state is applied last.
        /// </summary>
        private ReconnectData BuildReconnectDataForPlayer(PlayerSnapshot snapshot, SaveMetadata metadata)
        {
            var emptyScoutReport = new CharacterStats.SyncData(new List<EndScreen.TimelineInfo>());
            var dead = snapshot.character != null && snapshot.character.dead;
            var skeleton = snapshot.character != null && snapshot.character.fullyPassedOut;
            // The saved segment is converted through byte before becoming a Segment. It is used
            // for both the map segment and the last revived segment.
            var reconnectSegment = (Segment)(byte)metadata.currentSegment;

            // Falls back to 3 slots when there is no local character, player or slot array, so the
            // empty inventory always has a size.
            var slotCount = Character.localCharacter?.player?.itemSlots?.Length ?? 3;
            var noItemSlots = new InventorySyncData.SlotData[slotCount];
            // Every empty slot, and the temp and backpack slots below, use ItemID 65535.
            for (int i = 0; i < slotCount; i++)
                noItemSlots[i] = new InventorySyncData.SlotData { ItemID = 65535 };
            var reconnect = new ReconnectData
            {
                isValid = true,
                position = snapshot.position.ToUnity(),
                dead = dead,
                fullyPassedOut = skeleton,
                isSkeleton = snapshot.skeletonStateSaved && snapshot.isSkeleton,
                deathTimer = 0f,
                mapSegment = reconnectSegment,
                lastRevivedSegment = reconnectSegment,
                currentStatuses = new float[Enum.GetNames(typeof(CharacterAfflictions.STATUSTYPE)).Length],
                extraStamina = 0f,
                petrify = 0,
                thornState = new ThornSyncData()
                {
                    stuckThornIndices = new System.Collections.Generic.List<ushort>()
                },
                equippedSlot = 255,
                inventorySyncData = new InventorySyncData()
                {
                    slotCount = (byte)slotCount,
                    slots = noItemSlots,
                    tempSlot = new InventorySyncData.SlotData { ItemID = 65535 },
                    backpackSlot = new InventorySyncData.SlotData { ItemID = 65535 },
                    backpackType = 0,
                    backpackInstanceData = null
                },
                scoutReport = emptyScoutReport
            };
            // Hazard state is applied after the object initializer, so it overrides any defaults
            // set above.
            ApplyHazardStateToReconnectData(ref reconnect, snapshot);
            return reconnect;
        }

        /// <summary>
        /// Installs a save into the game's native Quicksave state. Returns false with a
        /// reason string if the save or the current state can't be used.
        /// </summary>
        private bool TryInstallNativeQuicksaveData(SaveEnvelope envelope, string targetScene, out string failReason)
        {
            // Every failure path returns false before Quicksave's static fields are touched. Those
            // fields are written only at the end of the try block.
            failReason = null;

            // Players without a user ID can't be matched to a game record, so they are left out
            // entirely.
            var saveablePlayers = envelope.players.Where(p => p != null && !string.IsNullOrEmpty(p.userId)).ToList();
            if (saveablePlayers.Count == 0)
            {
                failReason = "No players in this save have a stored user ID (this save predates UserID capture - resave to enable this).";
                return false;
            }

            string localUserId = null;
            try
            {
                localUserId = Peak.Network.NetCode.Session.AuthValues.UserId;
            }
            catch (Exception ex)
            {
                failReason = "Could not read local user ID: " + ex.Message;
                return false;
            }

            // The host must have a saved record. The anchor lookup later relies on this check,
            // which is why its First call can't come up empty.
            if (string.IsNullOrEmpty(localUserId) || !saveablePlayers.Any(p => string.Equals(p.userId, localUserId, StringComparison.Ordinal)))
            {
                failReason = "Could not find the host's own saved player record by user ID.";
                return false;
            }

            // The nested types are non-public and found by name. If either is missing, the method
            // fails before building anything.
            var quicksaveType = typeof(Peak.Quicksave);
            var saveDataType = quicksaveType.GetNestedType("SaveData", BindingFlags.NonPublic);
            var playerRunDataType = quicksaveType.GetNestedType("PlayerRunData", BindingFlags.NonPublic);
            if (saveDataType == null || playerRunDataType == null)
            {
                failReason = "Could not locate Quicksave's internal save types via reflection (game version may have changed).";
                return false;
            }

            try
            {
                // The struct is boxed into an object once, so every reflective SetValue writes to
                // the same boxed copy. With a typed local, each call would change a temporary box
                // and the writes would be lost.
                object runProgress = default(Peak.Quicksave.RunProgress);
                var runProgressType = typeof(Peak.Quicksave.RunProgress);
                // Each install gets a new run ID. A missing run timer or time of day falls back to
                // 0.
                ReflectionSetField(runProgress, runProgressType, "runId", Guid.NewGuid().ToString());
                ReflectionSetField(runProgress, runProgressType, "runTimer", envelope.metadata.runTimeSeconds ?? 0f);
                ReflectionSetField(runProgress, runProgressType, "timeOfDay", envelope.metadata.timeOfDay ?? 0f);
                ReflectionSetField(runProgress, runProgressType, "levelName", targetScene);
                ReflectionSetField(runProgress, runProgressType, "biomeReached", (Segment)(byte)envelope.metadata.currentSegment);
                ReflectionSetField(runProgress, runProgressType, "ascent", envelope.metadata.ascent);

                // SpawnHistory is non-public, so its list type is built with MakeGenericType and
                // filled through a reflected Add.
                var spawnHistoryType = runProgressType.GetNestedType("SpawnHistory", BindingFlags.NonPublic);
                var spawnHistoryListType = typeof(List<>).MakeGenericType(spawnHistoryType);
                var spawnHistory = Activator.CreateInstance(spawnHistoryListType);
                var spawnHistoryAdd = spawnHistoryListType.GetMethod("Add");
                if (envelope.spawnHistory != null)
                {
                    foreach (var entry in envelope.spawnHistory)
                    {
                        // Entries without an ID are skipped, and so is an ID that Hash128.Parse
                        // rejects. Each skip is independent, and the other entries are still
                        // installed.
                        if (entry == null || string.IsNullOrEmpty(entry.spawnerId))
                            continue;
                        Hash128 spawnerHash;
                        try { spawnerHash = Hash128.Parse(entry.spawnerId); }
                        catch (Exception ex)
                        {
                            Logger.LogWarning($"Could not parse spawner ID '{entry.spawnerId}', skipping its spawn history: {ex.Message}");
                            continue;
                        }
                        // A null item list gives an empty record array. Rotations are rebuilt from
                        // the saved Euler angles.
                        var recordCount = entry.items?.Count ?? 0;
                        var recordArray = new Peak.SpawnedItemTracker.SpawnRecord[recordCount];
                        for (int i = 0; i < recordCount; i++)
                        {
                            var r = entry.items[i];
                            recordArray[i] = new Peak.SpawnedItemTracker.SpawnRecord
                            {
                                itemId = r.itemId,
                                position = r.position.ToUnity(),
                                rotation = UnityEngine.Quaternion.Euler(r.rotationEuler.ToUnity())
                            };
                        }
                        var historyEntry = Activator.CreateInstance(spawnHistoryType);
                        ReflectionSetField(historyEntry, spawnHistoryType, "spawnerId", spawnerHash);
                        ReflectionSetField(historyEntry, spawnHistoryType, "spawnedItems", recordArray);
                        spawnHistoryAdd.Invoke(spawnHistory, new object[] { historyEntry });
                    }
                }
                Logger.LogInfo($"[NativeQuicksave] Installed spawn history for {((System.Collections.ICollection)spawnHistory).Count} spawner(s) (prevents duplicate item spawns).");
                ReflectionSetField(runProgress, runProgressType, "spawnHistory", spawnHistory);
                // Luggage IDs and loose items start as empty lists, not null, in the installed
                // run.
                ReflectionSetField(runProgress, runProgressType, "openLuggageViewIds", new List<int>());
                ReflectionSetField(runProgress, runProgressType, "looseItems", new List<Peak.SpawnedItemTracker.SpawnRecord>());
                // The lobby mode follows the current session: Offline when offline, otherwise
                // PeerToPeer.
                ReflectionSetProperty(runProgress, runProgressType, "LobbyType",
                    Peak.Network.NetCode.Session.IsOffline ? Peak.Quicksave.LobbyMode.Offline : Peak.Quicksave.LobbyMode.PeerToPeer);

                var playerRunDataListType = typeof(List<>).MakeGenericType(playerRunDataType);
                var playerSaves = Activator.CreateInstance(playerRunDataListType);
                var playerSavesAdd = playerRunDataListType.GetMethod("Add");
                // One achievement placeholder is serialized and the same array is given to every
                // player record. If building it throws, an empty array is used.
                byte[] scratchAchievementData;
                try
                {
                    var achievementProgress = SerializableRunBasedValues.ConstructNew();
                    scratchAchievementData = CustomTypeRPCSerialization.SerializeAchievementProgress(achievementProgress);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"Could not build a fresh achievement-progress placeholder, using empty bytes instead: {ex.Message}");
                    scratchAchievementData = Array.Empty<byte>();
                }

                // This is a copy, so players added below don't change saveablePlayers, which the
                // membership test still checks.
                var allPlayers = new List<PlayerSnapshot>(saveablePlayers);

                // Connected players who are not in this save get a clean record placed at the host.
                _syntheticPlayerNames.Clear();
                // A failure while adding missing players only logs a warning. Saved players, and
                // any extra records added before the failure, are still installed.
                try
                {
                    var anchorSnapshot = saveablePlayers.First(p => string.Equals(p.userId, localUserId, StringComparison.Ordinal));

                    // Connected players are only considered when UiGetTransportNonSavedPlayers is
                    // true. Otherwise the loop runs over an empty array.
                    var livePlayers = UiGetTransportNonSavedPlayers() ? PhotonNetwork.PlayerList : new Photon.Realtime.Player[0];
                    foreach (var livePlayer in livePlayers)
                    {
                        // The local player is skipped because the host's own record comes from the
                        // save.
                        if (livePlayer == null || livePlayer.IsLocal)
                            continue;
                        var liveUserId = livePlayer.UserId;
                        if (string.IsNullOrEmpty(liveUserId))
                        {
                            Logger.LogWarning($"[NativeQuicksave] Live player '{livePlayer.NickName}' has no user id - cannot create a record for them.");
                            continue;
                        }
                        // Players who already have a saved record keep it and get no fresh one.
                        if (saveablePlayers.Any(p => string.Equals(p.userId, liveUserId, StringComparison.Ordinal)))
                            continue;

                        // The fresh record copies the host's saved position and rotation, with a
                        // default character and an empty inventory.
                        allPlayers.Add(new PlayerSnapshot
                        {
                            playerName = livePlayer.NickName,
                            actorNumber = livePlayer.ActorNumber,
                            userId = liveUserId,
                            position = anchorSnapshot.position,
                            rotation = anchorSnapshot.rotation,
                            character = new CharacterSnapshot(),
                            inventory = new InventorySnapshot()
                        });
                        _syntheticPlayerNames.Add(livePlayer.NickName);
                        Logger.LogInfo($"[NativeQuicksave] '{livePlayer.NickName}' is not in this save - adding a clean record for them.");
                    }

                    if (_syntheticPlayerNames.Count > 0)
                    {
                        // One name uses "is" and two or more use "are". The names are joined with
                        // commas.
                        ShowToast(string.Join(", ", _syntheticPlayerNames) + " " + (_syntheticPlayerNames.Count == 1 ? "is" : "are") + " not in this save - restoring as a fresh scout at the host.", Color.yellow, 10f);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"[NativeQuicksave] Could not add records for players missing from the save: {ex.Message}");
                }

                // Each player is serialized on their own, so one failure drops only that player's
                // record.
                foreach (var p in allPlayers)
                {
                    byte[] reconnectDataBytes;
                    try
                    {
                        reconnectDataBytes = BuildReconnectDataForPlayer(p, envelope.metadata).Serialize();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning($"Failed to serialize reconnect data for '{p.playerName}', skipping them: {ex}");
                        continue;
                    }

                    var saveDataEntry = Activator.CreateInstance(playerRunDataType);
                    // A null hash becomes an empty string, so the property write and the log line
                    // below never get null.
                    var hashedUserId = HashUserIdForQuicksave(p.userId) ?? string.Empty;
                    ReflectionSetProperty(saveDataEntry, playerRunDataType, "HashedUserId", hashedUserId);
                    // Math.Min keeps Substring within bounds when the hash is shorter than 8
                    // characters or empty.
                    Logger.LogInfo($"[NativeQuicksave] Player record '{p.playerName}': hashed user id {hashedUserId.Substring(0, Math.Min(8, hashedUserId.Length))}... (length {hashedUserId.Length}).");
                    ReflectionSetField(saveDataEntry, playerRunDataType, "reconnectData", reconnectDataBytes);
                    ReflectionSetField(saveDataEntry, playerRunDataType, "achievementData", scratchAchievementData);
                    playerSavesAdd.Invoke(playerSaves, new object[] { saveDataEntry });
                }

                // Zero here means every player failed to serialize, and an install with no player
                // records is refused.
                var playerCount = (int)playerRunDataListType.GetProperty("Count").GetValue(playerSaves);
                if (playerCount == 0)
                {
                    failReason = "Failed to build any player records for the native quicksave.";
                    return false;
                }

                var saveData = Activator.CreateInstance(saveDataType);
                // Version 4 is used unless SaveData declares a constant k_CurrentVersion.
                // IsLiteral makes sure GetRawConstantValue is only called on a const, and any
                // error keeps the default.
                int saveVersion = 4;
                try
                {
                    var versionField = saveDataType.GetField("k_CurrentVersion", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                    if (versionField != null && versionField.IsLiteral)
                        saveVersion = (int)versionField.GetRawConstantValue();
                }
                catch (Exception) { }
                ReflectionSetField(saveData, saveDataType, "version", saveVersion);
                ReflectionSetField(saveData, saveDataType, "rawAppVersion", UnityEngine.Application.version);
                ReflectionSetField(saveData, saveDataType, "run", runProgress);
                byte[] runSettingsBytes;
                try
                {
                    // Run settings are read from the live scene, not from the save. A throw, null
                    // or empty result ends the install before the statics are written.
                    runSettingsBytes = RunSettings.GetSerializedRunSettings();
                }
                catch (Exception ex)
                {
                    failReason = "Could not read live run settings: " + ex.Message;
                    Logger.LogError($"TryInstallNativeQuicksaveData failed reading run settings: {ex}");
                    return false;
                }
                if (runSettingsBytes == null || runSettingsBytes.Length == 0)
                {
                    failReason = "Could not read valid run settings from the current scene (GameUtils not available here yet).";
                    return false;
                }
                ReflectionSetField(saveData, saveDataType, "runSettings", runSettingsBytes);
                ReflectionSetField(saveData, saveDataType, "playerSaves", playerSaves);

                // Log the host record hash next to the game's platform hash so a mismatch is visible.
                try
                {
                    var hostHash = HashUserIdForQuicksave(localUserId);
                    var gameHash = TryGetGamePlatformHashedUserId();
                    Logger.LogInfo($"[NativeQuicksave] Host record hash {(hostHash != null && hostHash.Length >= 8 ? hostHash.Substring(0, 8) : "?")}..., game platform hash {(gameHash != null && gameHash.Length >= 8 ? gameHash.Substring(0, 8) : "unavailable")}... match={string.Equals(hostHash, gameHash, StringComparison.Ordinal)}.");
                }
                catch (Exception ex)
                {
                    Logger.LogInfo($"[NativeQuicksave] Host hash check skipped: {ex.Message}");
                }

                // The loaded data is set before the has-data flag, and ShouldUseSaveData comes
                // last. That way a reader that sees the flag also finds the data in place.
                ReflectionSetStaticField(quicksaveType, "_loadedData", saveData);
                ReflectionSetStaticField(quicksaveType, "_hasLoadedData", true);
                Peak.Quicksave.ShouldUseSaveData = true;
            }
            catch (Exception ex)
            {
                // Any reflection error while building, such as a missing field, property or nested
                // type, ends here with its message in failReason.
                failReason = "Failed to build/install native quicksave state via reflection: " + ex.Message;
                Logger.LogError($"TryInstallNativeQuicksaveData failed: {ex}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends event 198 reliably to every client, the sender included. The payload is the target
        /// actor number, the Euler angles and the look values, in that order.
        /// </summary>
        private void RaiseSetOrientationEvent(int targetActorNumber, Vector3 eulerAngles, Vector3 lookValues)
        {
            var payload = new object[] { targetActorNumber, eulerAngles, lookValues };
            var options = new RaiseEventOptions { Receivers = ReceiverGroup.All };
            PhotonNetwork.RaiseEvent(198, payload, options, SendOptions.SendReliable);
        }

    }
}
