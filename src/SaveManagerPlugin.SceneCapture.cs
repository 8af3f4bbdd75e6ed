/*
 * Turns the live scene into save snapshots and runs save loads under a time limit. Containers,
 * ground items and placed world objects are each copied into their own snapshot list, keyed by a
 * normalized name, a transform path and a position. A prescanned list or scan result from the
 * caller is used when given, so one scene search can feed several capture passes. Loading drives a
 * core coroutine one step at a time behind an isLoading guard and a deadline. Quicksave user IDs
 * are hashed, and default reconnect data can be built for a restored player.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using ExitGames.Client.Photon.StructWrapping;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        private void CaptureContainerStates(List<ContainerSnapshot> output, List<Luggage> prescannedLuggages, List<MirageLuggage> prescannedMirageLuggages)
        {
            // A null output list makes the whole capture a no-op, including the scene search.
            if (output == null)
                return;

            // Unlike the ground-item and world-object passes, this pass replaces the list's
            // contents instead of appending to it.
            output.Clear();
            // Without a prescanned list, every Luggage is searched for, including inactive ones,
            // so hidden containers are still recorded.
            List<Luggage> luggages = prescannedLuggages ?? new List<Luggage>(FindObjectsByType<Luggage>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            foreach (Luggage luggage in luggages)
            {
                // Unity's overloaded equality also treats destroyed objects as null, so stale
                // references in a prescanned list are skipped.
                if (luggage == null)
                    continue;
                // Each container is wrapped on its own, so one failure logs a warning and drops
                // only that entry, not the rest of the pass.
                try
                {
                    ContainerSnapshot containerSnapshot = new ContainerSnapshot();
                    containerSnapshot.containerType = luggage.GetType().FullName;
                    containerSnapshot.objectName = NormalizeObjectName(luggage.name);
                    containerSnapshot.objectPath = BuildTransformPath(luggage.transform);
                    containerSnapshot.position = new Vector3Snapshot(luggage.transform.position);
                    containerSnapshot.state = GetLuggageState(luggage);
                    // Respawn chests also store whether they are spent in boolA, and boolB is
                    // always set false for them.
                    if (luggage is RespawnChest respawnChest)
                    {
                        containerSnapshot.boolA = respawnChest.IsSpent;
                        containerSnapshot.boolB = false;
                    }
                    output.Add(containerSnapshot);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(string.Format("Failed to capture container state for '{0}': {1}", luggage.name, ex.Message));
                }
            }

            // This fallback search also includes inactive objects, like the Luggage search
            // above.
            List<MirageLuggage> mirageLuggages = prescannedMirageLuggages ?? new List<MirageLuggage>(FindObjectsByType<MirageLuggage>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            foreach (MirageLuggage mirageLuggage in mirageLuggages)
            {
                if (!(mirageLuggage == null))
                {
                    try
                    {
                        ContainerSnapshot containerSnapshot = new ContainerSnapshot();
                        containerSnapshot.containerType = mirageLuggage.GetType().FullName;
                        containerSnapshot.objectName = NormalizeObjectName(mirageLuggage.name);
                        containerSnapshot.objectPath = BuildTransformPath(mirageLuggage.transform);
                        containerSnapshot.position = new Vector3Snapshot(mirageLuggage.transform.position);
                        containerSnapshot.state = GetMirageLuggageVisualState(mirageLuggage);
                        // boolA holds the mirage container's own active flag; its visual state
                        // goes into the state field.
                        containerSnapshot.boolA = mirageLuggage.gameObject.activeSelf;
                        output.Add(containerSnapshot);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(string.Format("Failed to capture MirageLuggage state: {0}", ex.Message));
                    }
                }
            }
        }

        private void CaptureGroundItems(List<GroundItemSnapshot> output, List<Item> prescannedItems)
        {
            if (output == null)
                return;

            // The output list is not cleared here, so snapshots are appended to whatever the
            // caller already put in it.
            List<Item> items = prescannedItems ?? new List<Item>(FindObjectsByType<Item>(FindObjectsSortMode.None));
            foreach (Item item in items)
            {
                // Items that fail the candidate check get no snapshot at all.
                if (!IsGroundItemCandidate(item))
                    continue;
                Transform transform = item.transform;
                GroundItemSnapshot snapshot = new GroundItemSnapshot();
                snapshot.itemId = item.itemID;
                snapshot.objectName = NormalizeObjectName(item.name);
                snapshot.objectPath = BuildTransformPath(transform);
                snapshot.position = new Vector3Snapshot(transform.position);
                snapshot.rotation = new Vector3Snapshot(transform.eulerAngles);
                // Items without a rigidbody are saved with zero linear and angular velocity and
                // with isKinematic false.
                snapshot.velocity = item.rig != null ? new Vector3Snapshot(item.rig.linearVelocity) : new Vector3Snapshot(Vector3.zero);
                snapshot.angularVelocity = item.rig != null ? new Vector3Snapshot(item.rig.angularVelocity) : new Vector3Snapshot(Vector3.zero);
                snapshot.isKinematic = item.rig != null && item.rig.isKinematic;
                ItemInstanceData instanceData;
                // Usage data comes from the item's instance data when it can be read; the
                // reflected total-uses field is only a fallback.
                if (TryGetItemInstanceData(item, out instanceData))
                {
                    CaptureItemUsageData(instanceData, snapshot);
                }
                else if (ItemTotalUsesField != null)
                {
                    try
                    {
                        int itemTotalUses = (int)ItemTotalUsesField.GetValue(item);
                        // A negative total-uses value leaves itemUses null, and a read or cast
                        // failure is swallowed the same way, so the item is still saved.
                        if (itemTotalUses >= 0)
                            snapshot.itemUses = new int?(itemTotalUses);
                    }
                    catch
                    {
                    }
                }
                output.Add(snapshot);
            }
        }

        private void CaptureWorldObjects(List<WorldObjectSnapshot> output, SaveManagerPlugin.WorldScanResult worldScan)
        {
            if (output == null)
                return;

            // Only one piton kind is recorded: if any ShittyPiton exists, the
            // ClimbingSpikeComponent list is skipped entirely.
            ShittyPiton[] pitons = worldScan.pitons.ToArray();
            if (pitons != null && pitons.Length != 0)
            {
                CaptureWorldObjectSnapshots(pitons, "Piton", output, (Action<ShittyPiton, WorldObjectSnapshot>)((_, __) => { }));
            }
            else
            {
                CaptureWorldObjectSnapshots(worldScan.pitonLegacies.ToArray(), "PitonLegacy", output, (Action<ClimbingSpikeComponent, WorldObjectSnapshot>)((_, __) => { }));
            }

            // Each kind reuses the generic boolA, floatA, floatB, intA and stringA slots with its
            // own meaning, so restore code must read them per kind string.
            CaptureWorldObjectSnapshots(worldScan.ropeAnchors.ToArray(), "RopeAnchor", output, (Action<RopeAnchor, WorldObjectSnapshot>)((component, snapshot) =>
            {
                snapshot.boolA = component.Ghost;
            }));
            // Rope stores antigrav in boolA and its segment count in floatA.
            CaptureWorldObjectSnapshots(worldScan.ropes.ToArray(), "Rope", output, (Action<Rope, WorldObjectSnapshot>)((component, snapshot) =>
            {
                snapshot.boolA = component.antigrav;
                snapshot.floatA = component.Segments;
            }));
            CaptureWorldObjectSnapshots(worldScan.ropeAnchorWithRopes.ToArray(), "RopeAnchorWithRope", output, (Action<RopeAnchorWithRope, WorldObjectSnapshot>)((component, snapshot) =>
            {
                snapshot.floatA = component.ropeSegmentLength;
                // boolA is true when either the rope instance or the rope reference is set.
                snapshot.boolA = component.ropeInstance != null || component.rope != null;
            }));
            CaptureWorldObjectSnapshots(worldScan.scoutCannons.ToArray(), "ScoutCannon", output, (Action<ScoutCannon, WorldObjectSnapshot>)((component, snapshot) =>
            {
                snapshot.boolA = component.lit;
            }));
            // Portable stoves are the campfires left after the non-segment filter, saved under a
            // kind name of their own.
            CaptureWorldObjectSnapshots(FindNonSegmentCampfires(worldScan.campfires), "PortableStove", output, (Action<Campfire, WorldObjectSnapshot>)((component, snapshot) =>
            {
                // The fire state's integer value is clamped into 0 to 2, so an enum value of 3
                // would be stored as 2. boolA is true only for Lit, and a negative burn time is
                // stored as 0.
                int fireState = Mathf.Clamp((int)component.state, 0, 2);
                snapshot.floatA = fireState;
                snapshot.boolA = component.state == Campfire.FireState.Lit;
                snapshot.floatB = Mathf.Max(0f, component.beenBurningFor);
            }));
            CaptureWorldObjectSnapshots(worldScan.magicBeanVines.ToArray(), "MagicBeanVine", output, (Action<MagicBeanVine, WorldObjectSnapshot>)((component, snapshot) =>
            {
                // A negative vine length is floored to 0.
                snapshot.floatA = Mathf.Max(0f, GetMagicBeanVineCurrentLength(component));
            }));
            CaptureWorldObjectSnapshots(worldScan.cloudFunguses.ToArray(), "CloudFungus", output, (Action<CloudFungus, WorldObjectSnapshot>)((component, snapshot) =>
            {
                snapshot.boolA = GetCloudFungusAlreadyBroke(component);
                snapshot.floatA = Mathf.Max(0f, GetCloudFungusTimeAlive(component));
            }));
            CaptureWorldObjectSnapshots(worldScan.checkpointFlags.ToArray(), "CheckpointFlag", output, (Action<CheckpointFlag, WorldObjectSnapshot>)CaptureCheckpointFlagState);
            CaptureWorldObjectSnapshots(worldScan.checkpointConstructables.ToArray(), "CheckpointConstructable", output, (Action<CheckpointConstructable, WorldObjectSnapshot>)((_, __) => { }));
            CaptureWorldObjectSnapshots(FindBounceFungusObjects(worldScan.wobbleSpinBounces), "BounceFungus", output, (Action<WobbleSpinBounce, WorldObjectSnapshot>)((_, __) => { }));
            CaptureWorldObjectSnapshots(worldScan.shelfShrooms.ToArray(), "ShelfShroom", output, (Action<ShelfShroom, WorldObjectSnapshot>)((_, __) => { }));
            // Only rope shooters that pass the ground candidate check are saved as ChainLauncher.
            CaptureWorldObjectSnapshots(worldScan.ropeShooters.Where(IsGroundRopeShooterCandidate).ToArray(), "ChainLauncher", output, (Action<RopeShooter, WorldObjectSnapshot>)((component, snapshot) =>
            {
                // Ammo is kept both as a flag and as a count: 3 gives boolA true and floatA 3, and
                // 0 or less gives false with the raw count.
                int chainLauncherAmmo = GetChainLauncherAmmo(component);
                snapshot.boolA = chainLauncherAmmo > 0;
                snapshot.floatA = chainLauncherAmmo;
            }));
            CaptureWorldObjectSnapshots(worldScan.playerZombies.ToArray(), "PlayerZombie", output, (Action<MushroomZombie, WorldObjectSnapshot>)((zombie, snapshot) =>
            {
                // The owning player is traced from the zombie to the character it came from, then
                // to its PhotonView and its owner.
                Character spawnedFromCharacter = GetZombieSpawnedFromCharacter(zombie);
                PhotonView photonView = spawnedFromCharacter != null ? GetPhotonView(spawnedFromCharacter) : null;
                Photon.Realtime.Player player = photonView?.Owner;
                // When any link in that chain is missing, the snapshot keeps actor number 0 and an
                // empty nickname.
                snapshot.intA = player != null ? player.ActorNumber : 0;
                snapshot.stringA = player != null ? player.NickName : "";
            }));
        }

        /// <summary>
        /// Shared by every world-object kind: it writes the common identity and transform fields,
        /// then lets the callback add kind-specific data.
        /// </summary>
        private static void CaptureWorldObjectSnapshots<T>(T[] components, string kind, List<WorldObjectSnapshot> output, Action<T, WorldObjectSnapshot> applyExtra)
            where T : Component
        {
            // A null array or output list adds nothing and raises no error.
            if (components == null || output == null)
                return;

            foreach (T component in components)
            {
                // Null and destroyed components are skipped, so output order follows the input
                // array minus those gaps.
                if (!(component == null))
                {
                    Transform transform = component.transform;
                    WorldObjectSnapshot snapshot = new WorldObjectSnapshot();
                    snapshot.kind = kind;
                    snapshot.objectName = NormalizeObjectName(component.name);
                    snapshot.objectPath = BuildTransformPath(transform);
                    snapshot.position = new Vector3Snapshot(transform.position);
                    snapshot.rotation = new Vector3Snapshot(transform.eulerAngles);
                    // The callback runs after the base fields are set, so it may also overwrite
                    // them.
                    if (applyExtra != null)
                        applyExtra(component, snapshot);
                    output.Add(snapshot);
                }
            }
        }

        /// <summary>
        /// Records the flag's checkpoint status values and who planted it, for use as a callback in
        /// the world-object pass.
        /// </summary>
        private static void CaptureCheckpointFlagState(CheckpointFlag flag, WorldObjectSnapshot snapshot)
        {
            float[] checkpointStatuses;
            Character planter;

            if (flag == null || snapshot == null)
                return;

            checkpointStatuses = GetCheckpointStatuses(flag);
            // floatListA stays unset when there are no statuses, and each stored value is floored
            // at 0.
            if (checkpointStatuses != null && checkpointStatuses.Length > 0)
            {
                snapshot.floatListA = new List<float>(checkpointStatuses.Length);
                for (int index = 0; index < checkpointStatuses.Length; index++)
                {
                    snapshot.floatListA.Add(Mathf.Max(0f, checkpointStatuses[index]));
                }
            }

            planter = GetCheckpointPlanter(flag);
            if (planter != null)
            {
                PhotonView planterView = GetPhotonView(planter);
                Photon.Realtime.Player planterPlayer = planterView != null ? planterView.Owner : null;
                // A planter with a networked owner is saved by actor number and nickname.
                // Otherwise stringA gets the planter's normalized object name and intA keeps its
                // default.
                if (planterPlayer != null)
                {
                    snapshot.intA = planterPlayer.ActorNumber;
                    snapshot.stringA = planterPlayer.NickName;
                }
                else
                {
                    snapshot.stringA = NormalizeObjectName(planter.name);
                }
                // The planter's transform path is stored whenever a planter exists, whichever
                // identity branch ran.
                snapshot.stringB = BuildTransformPath(planter.transform);
            }
        }

        /// <summary>
        /// Wraps the core load coroutine with a single-load guard, a 180-second deadline and error
        /// reporting.
        /// </summary>
        private IEnumerator LoadSaveRoutine(string fullPath)
        {
            // A second call during a load exits at once and leaves isLoading alone, so the finally
            // below only runs for the load that set it.
            if (isLoading)
                yield break;

            this.isLoading = true;
            SetStatus("Loading save...", Color.cyan, 10f);
            // Real time since startup is used, so the deadline still runs out while game time is
            // scaled or paused.
            float watchdogDeadline = Time.realtimeSinceStartup + 180f;
            try
            {
                IEnumerator routine = this.LoadSaveRoutineCore(fullPath);
                // The inner routine is stepped by hand because C# forbids yield return inside a
                // try that has a catch. Only MoveNext is guarded, and the yield comes after the
                // guarded block.
                while (true)
                {
                    // The deadline is checked only between steps, so a single step that blocks is
                    // not cut short.
                    if (Time.realtimeSinceStartup > watchdogDeadline)
                    {
                        Logger.LogError("Load watchdog timeout for '" + fullPath + "': load did not complete within 180s.");
                        SetStatus("Load timed out. Please try again.", Color.red, 6f);
                        break;
                    }

                    object current;
                    try
                    {
                        if (!routine.MoveNext())
                            break;
                        current = routine.Current;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(string.Format("Load failed for '{0}': {1}", fullPath, ex));
                        SetStatus(BuildLoadFailureStatus(ex), Color.red, 6f);
                        break;
                    }

                    // Whatever the core routine yields, such as waits or nested coroutines, is
                    // passed through unchanged to Unity's scheduler.
                    yield return current;
                }
            }
            finally
            {
                // Runs when the loop ends by completion, timeout or error, so the guard is always
                // released and the file list refreshed.
                this.isLoading = false;
                this.RefreshSaveFileList();
            }
        }

        /// <summary>
        /// Throws MissingFieldException instead of doing nothing, so a renamed or missing field
        /// causes a visible failure.
        /// </summary>
        private static void ReflectionSetField(object target, Type type, string fieldName, object value)
        {
            // Private fields declared only on a base class are not returned by this lookup, so the
            // given type must declare the field itself.
            FieldInfo f = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (f == null) throw new MissingFieldException(type.FullName, fieldName);
            f.SetValue(target, value);
        }

        /// <summary>
        /// Hashes a user ID for quicksave paths; empty values and values that are already
        /// 64 characters long are returned unchanged.
        /// </summary>
        private static string HashUserIdForQuicksave(string userId)
        {
            // A lowercase hex SHA-256 is exactly 64 characters, so such input is treated as
            // already hashed. Null and empty values come back unchanged.
            if (string.IsNullOrEmpty(userId) || userId.Length == 64)
                return userId;
            // The assembly scan runs once per process. After one search, even a failed one, the
            // cached result is reused and the fallback is used from then on.
            if (!sha256HashMethodSearched)
            {
                sha256HashMethodSearched = true;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string an = asm.GetName().Name;
                    // Framework and engine assemblies are skipped by name prefix to keep the
                    // one-time scan smaller.
                    if (an.StartsWith("System", StringComparison.Ordinal) || an.StartsWith("mscorlib", StringComparison.Ordinal) || an.StartsWith("Unity", StringComparison.Ordinal))
                        continue;
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException rtle) { types = rtle.Types.Where(t => t != null).ToArray(); }
                    catch { continue; }
                    foreach (Type t in types)
                    {
                        if (t.Name != "Utilities")
                            continue;
                        MethodInfo m = t.GetMethod("GetSha256Hash", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(string) }, null);
                        if (m != null) { cachedSha256HashMethod = m; break; }
                    }
                    if (cachedSha256HashMethod != null) break;
                }
                if (cachedSha256HashMethod == null)
                    LogWarningIfEnabled("[NativeQuicksave] Could not find the game's Utilities.GetSha256Hash; using a local SHA-256 (lowercase hex) instead.");
            }
            if (cachedSha256HashMethod != null)
                return (string)cachedSha256HashMethod.Invoke(null, new object[] { userId });
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(userId));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                // Each of the 32 hash bytes becomes two lowercase hex digits, giving the
                // 64-character form that the length check above accepts.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Resolves the hashed user ID through PlatformManager.Platform.UserID.
        /// </summary>
        private static string TryGetGamePlatformHashedUserId()
        {
            // The first assembly that has a type named PlatformManager ends the search, whatever
            // the result from there.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                // Unlike the hashing scan, a partial type load failure here skips the whole
                // assembly.
                try { t = asm.GetTypes().FirstOrDefault(ty => ty.Name == "PlatformManager"); }
                catch { continue; }
                if (t == null) continue;
                PropertyInfo platformProp = t.GetProperty("Platform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                object platform = platformProp?.GetValue(null, null);
                PropertyInfo userIdProp = platform?.GetType().GetProperty("UserID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object userId = userIdProp?.GetValue(platform, null);
                // A missing Platform property, null platform or missing UserID all pass null on,
                // which the hash function returns as null.
                return HashUserIdForQuicksave(userId?.ToString());
            }
            return null;
        }

        private static void ReflectionSetProperty(object target, Type type, string propertyName, object value)
        {
            PropertyInfo p = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // A missing property throws MissingMemberException, matching the field setter's
            // fail-loudly behaviour.
            if (p == null) throw new MissingMemberException(type.FullName, propertyName);
            p.SetValue(target, value, null);
        }

        private static void ReflectionSetStaticField(Type type, string fieldName, object value)
        {
            // Only static fields are looked up, and the target passed to SetValue is null to
            // match.
            FieldInfo f = type.GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            if (f == null) throw new MissingFieldException(type.FullName, fieldName);
            f.SetValue(null, value);
        }

        /// <summary>
        /// Builds reconnect data for a saved player from defaults plus the snapshot's position and
        /// life state, then applies hazard state.
        /// </summary>
        private ReconnectData BuildReconnectDataForPlayer(PlayerSnapshot snapshot, SaveMetadata metadata)
        {
            CharacterStats.SyncData scoutReport = new CharacterStats.SyncData(new List<EndScreen.TimelineInfo>());
            // A snapshot without character data is treated as alive and not passed out.
            bool dead = snapshot.character != null && snapshot.character.dead;
            bool fullyPassedOut = snapshot.character != null && snapshot.character.fullyPassedOut;
            // The segment number is cast through byte, so values above 255 wrap; for example 257
            // becomes segment 1.
            Segment seg = (Segment)(byte)metadata.currentSegment;
            // The slot count follows the local character's item slots and falls back to 3 when any
            // link in that chain is null.
            int slotCount = Character.localCharacter?.player?.itemSlots?.Length ?? 3;
            InventorySyncData.SlotData[] slots = new InventorySyncData.SlotData[slotCount];
            for (int i = 0; i < slotCount; i++)
                slots[i] = new InventorySyncData.SlotData { ItemID = 65535 };
            ReconnectData reconnectData = new ReconnectData
            {
                isValid = true,
                position = snapshot.position.ToUnity(),
                dead = dead,
                fullyPassedOut = fullyPassedOut,
                isSkeleton = snapshot.skeletonStateSaved && snapshot.isSkeleton,
                deathTimer = 0f,
                mapSegment = seg,
                lastRevivedSegment = seg,
                currentStatuses = new float[Enum.GetNames(typeof(CharacterAfflictions.STATUSTYPE)).Length],
                extraStamina = 0f,
                petrify = 0,
                thornState = new ThornSyncData { stuckThornIndices = new List<ushort>() },
                equippedSlot = 255,
                inventorySyncData = new InventorySyncData
                {
                    slotCount = (byte)slotCount,
                    slots = slots,
                    tempSlot = new InventorySyncData.SlotData { ItemID = 65535 },
                    backpackSlot = new InventorySyncData.SlotData { ItemID = 65535 },
                    backpackType = 0,
                    backpackInstanceData = null
                },
                scoutReport = scoutReport
            };
            // Hazard state is applied last and the data is passed by reference, so it can change
            // the defaults above before the value is returned.
            ApplyHazardStateToReconnectData(ref reconnectData, snapshot);
            return reconnectData;
        }

        private static CharacterSnapshot CaptureCharacter(Character character)
        {
            var snapshot = new CharacterSnapshot();
            if (character == null)
            {
                return snapshot;
            }

            snapshot.dead = character.data.dead;
            snapshot.passedOut = character.data.passedOut;
            snapshot.fullyPassedOut = character.data.fullyPassedOut;
            snapshot.isGrounded = character.data.isGrounded;
            snapshot.isClimbing = character.data.isClimbing;
            snapshot.isRopeClimbing = character.data.isRopeClimbing;
            snapshot.isVineClimbing = character.data.isVineClimbing;
            snapshot.isSprinting = character.data.isSprinting;
            snapshot.currentStamina = character.data.currentStamina;
            snapshot.extraStamina = character.data.extraStamina;
            snapshot.sinceGrounded = character.data.sinceGrounded;
            snapshot.lookValues = new Vector2Snapshot(character.data.lookValues);
            snapshot.checkpointFlagPaths = CaptureCharacterCheckpointPaths(character);
            snapshot.statuses = CaptureCharacterStatuses(character);

            return snapshot;
        }

        private static List<string> CaptureCharacterCheckpointPaths(Character character)
        {
            var result = new List<string>();
            if (character == null || character.data == null || CharacterDataCheckpointFlagsField == null)
            {
                return result;
            }

            try
            {
                if (CharacterDataCheckpointFlagsField.GetValue(character.data) is not IEnumerable checkpointCollection)
                {
                    return result;
                }

                foreach (var entry in checkpointCollection)
                {
                    var flag = entry as CheckpointFlag;
                    if (flag == null)
                    {
                        continue;
                    }

                    var path = BuildTransformPath(flag.transform);
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        result.Add(path);
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        private static void CaptureCharacterVelocity(Character character, out Vector3 velocity, out Vector3 angularVelocity)
        {
            velocity = Vector3.zero;
            angularVelocity = Vector3.zero;
            if (character == null)
            {
                return;
            }

            var rig = character.refs != null && character.refs.hip != null
                ? character.refs.hip.Rig
                : null;
            if (rig != null)
            {
                velocity = rig.linearVelocity;
                angularVelocity = rig.angularVelocity;
                return;
            }

            if (character.data != null)
            {
                velocity = character.data.avarageVelocity;
                angularVelocity = character.data.avarageLastFrameVelocity;
            }
        }

        private static List<CharacterStatusSnapshot> CaptureCharacterStatuses(Character character)
        {
            var result = new List<CharacterStatusSnapshot>();
            if (character == null || character.refs == null || character.refs.afflictions == null)
            {
                return result;
            }

            var afflictions = character.refs.afflictions;
            var values = Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE));
            for (var i = 0; i < values.Length; i++)
            {
                var statusType = (CharacterAfflictions.STATUSTYPE)values.GetValue(i);
                if (SkippedSavedStatuses.Contains(statusType))
                {
                    continue;
                }

                var amount = afflictions.GetCurrentStatus(statusType);
                if (amount <= 0f)
                {
                    continue;
                }

                result.Add(new CharacterStatusSnapshot
                {
                    statusType = statusType.ToString(),
                    amount = amount
                });
            }

            return result;
        }

        private static InventorySnapshot CaptureInventory(Player player, Character character)
        {
            var inventory = new InventorySnapshot();
            if (player == null)
            {
                return inventory;
            }

            if (player.itemSlots != null)
            {
                for (var i = 0; i < player.itemSlots.Length; i++)
                {
                    inventory.mainSlots.Add(CaptureItemSlot(player.itemSlots[i]));
                }
            }

            inventory.tempSlot = CaptureItemSlot(player.tempFullSlot);
            inventory.backpackItemSlot = CaptureItemSlot(player.backpackSlot);
            inventory.hasBackpack = player.backpackSlot != null && !((ItemSlot)player.backpackSlot).IsEmpty();

            if (inventory.hasBackpack && TryGetBackpackData(player, out var backpackSlotData) && backpackSlotData != null)
            {
                if (backpackSlotData.itemSlots != null)
                {
                    for (var i = 0; i < backpackSlotData.itemSlots.Length; i++)
                    {
                        inventory.backpackSlots.Add(CaptureItemSlot(backpackSlotData.itemSlots[i]));
                    }
                }
            }

            CaptureEquippedSelection(player, character, inventory);
            return inventory;
        }

        private static void CaptureEquippedSelection(Player player, Character character, InventorySnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            Item currentItem = character != null && character.data != null
                ? character.data.currentItem
                : null;

            if (currentItem != null)
            {
                snapshot.heldItemId = currentItem.itemID;
            }

            if (TryGetCharacterSelectedSlot(character, out var selectedSlotRaw))
            {
                snapshot.selectedSlotId = selectedSlotRaw;
                if (player != null && player.itemSlots != null && selectedSlotRaw >= 0 && selectedSlotRaw < player.itemSlots.Length)
                {
                    snapshot.equippedMainSlotIndex = selectedSlotRaw;
                }
            }

            if (!snapshot.equippedMainSlotIndex.HasValue && snapshot.heldItemId != 65535 && player != null && player.itemSlots != null)
            {
                for (var i = 0; i < player.itemSlots.Length; i++)
                {
                    var slot = player.itemSlots[i];
                    if (slot != null && slot.prefab != null && slot.prefab.itemID == snapshot.heldItemId)
                    {
                        snapshot.equippedMainSlotIndex = i;
                        break;
                    }
                }
            }

            if (snapshot.heldItemId != 65535 && player != null && player.tempFullSlot != null && player.tempFullSlot.prefab != null && player.tempFullSlot.prefab.itemID == snapshot.heldItemId)
            {
                snapshot.equippedTempSlot = true;
            }

            if (snapshot.heldItemId != 65535 && player != null && TryGetBackpackData(player, out var backpackData) && backpackData != null && backpackData.itemSlots != null)
            {
                for (var i = 0; i < backpackData.itemSlots.Length; i++)
                {
                    var slot = backpackData.itemSlots[i];
                    if (slot != null && slot.prefab != null && slot.prefab.itemID == snapshot.heldItemId)
                    {
                        snapshot.equippedBackpackSlotIndex = i;
                        break;
                    }
                }
            }
        }

        private static ItemSlotSnapshot CaptureItemSlot(ItemSlot slot)
        {
            if (slot == null || slot.prefab == null)
            {
                return ItemSlotSnapshot.Empty();
            }

            var snapshot = new ItemSlotSnapshot
            {
                itemId = slot.prefab.itemID
            };

            CaptureItemUsageData(slot.data, snapshot);
            return snapshot;
        }
    }
}
