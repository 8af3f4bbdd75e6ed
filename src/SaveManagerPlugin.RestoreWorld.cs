/*
 * Restores a saved expedition's world state on the master client or offline: temple layouts,
 * zombies of dead players, tracked world objects, checkpoint flags and backpack slot data. Each
 * temple snapshot is paired with a live temple by transform path. If the temple's shape agrees but
 * its layout does not, the creation RPC is re-sent with the saved seed, and the saved layout is
 * written directly when that still doesn't match. World objects go through one generic pass: each
 * snapshot is matched by path, then by nearest same-named candidate, and is spawned when nothing
 * matches. Live candidates left unmatched are destroyed. Backpack helpers reach the slot's data
 * through ItemSlot or, failing that, through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Zorro.Core;
using Zorro.UI.Elements;
namespace GarreLor
{
public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
{
    private void RestoreTemples(List<TempleSnapshot> snapshots)
    {
        if (snapshots == null || snapshots.Count == 0) return;
        // Only the master client, or a client outside a room, runs the restore; other room members
        // return here and receive the layout through the RPC.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;

        try
        {
            // Inactive temples are included, so a temple whose object is disabled at load time can
            // still be paired.
            TempleConfig[] liveTemples = UnityEngine.Object.FindObjectsByType<TempleConfig>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (liveTemples == null || liveTemples.Length == 0)
            {
                LogWarningIfEnabled($"[Temple] Save has {snapshots.Count} temple snapshot(s) but no live TempleConfig exists in the scene - nothing to restore.");
                return;
            }

            foreach (TempleSnapshot snapshot in snapshots)
            {
                if (snapshot == null) continue;
                // The snapshot count is passed along so the one-to-one fallback can tell whether
                // the save held exactly one temple.
                TempleConfig template = FindTempleForSnapshot(snapshot, liveTemples, snapshots.Count);
                if (template == null)
                {
                    LogWarningIfEnabled($"[Temple] No live TempleConfig found for '{Safe(snapshot.objectPath)}' - not restored.");
                    continue;
                }

                RestoreTemple(template, snapshot);
            }
        }
        catch (Exception ex)
        {
            // One catch covers the whole pass, so an error on one temple also skips every temple
            // after it.
            LogWarningIfEnabled($"[Temple] Restore hit an error and was skipped: {ex}");
        }
    }

    /// <summary>
    /// Pairing compares the full transform path ordinally, so case must agree. Without a path hit,
    /// a pair is made only when both the save and the scene hold exactly one temple; otherwise the
    /// result is null and the caller logs and skips.
    /// </summary>
    private static TempleConfig FindTempleForSnapshot(TempleSnapshot snapshot, TempleConfig[] live, int snapshotCount)
    {
        foreach (TempleConfig temple in live)
        {
            if (temple != null && string.Equals(BuildTransformPath(temple.transform), snapshot.objectPath, StringComparison.Ordinal))
                return temple;
        }

        // No path match: fall back to "exactly one on each side" matching.
        if (snapshotCount == 1 && live.Length == 1)
            return live[0];

        return null;
    }

    private void RestoreTemple(TempleConfig temple, TempleSnapshot snapshot)
    {
        int currentColumnCount = temple.columns != null ? temple.columns.Count : 0;
        int currentShooterCount = temple.arrowShooters != null ? temple.arrowShooters.Length : 0;
        // The matching and applying loops index the snapshot lists with the live indices, so all
        // three counts must agree first. A temple with 5 columns and 6 saved positions is
        // therefore left untouched rather than partly written.
        if (currentColumnCount != snapshot.columnPositions.Count
            || currentColumnCount != snapshot.columnQuarterTurns.Count
            || currentShooterCount != snapshot.arrowShooterActive.Count)
        {
            LogWarningIfEnabled($"[Temple] '{Safe(snapshot.objectPath)}' shape mismatch (live {currentColumnCount} columns/{currentShooterCount} shooters vs saved {snapshot.columnPositions.Count}/{snapshot.arrowShooterActive.Count}) - not restored.");
            return;
        }

        // If the live layout already equals the saved one, nothing is sent. This avoids
        // re-broadcasting the creation RPC on every load.
        if (TempleLayoutMatches(temple, snapshot)) return;

        bool replayed = false;
        if (snapshot.hasSeed)
            replayed = TryReplayTempleSeed(temple, snapshot);

        // The layout is checked again after the replay. If the seed path was skipped or produced a
        // different layout, the saved positions, rotations and shooter states are written on this
        // client.
        if (!TempleLayoutMatches(temple, snapshot))
        {
            ApplyTempleLayout(temple, snapshot);
            LogInfoIfEnabled(replayed
                ? $"[Temple] '{Safe(snapshot.objectPath)}': seed {snapshot.seed} replayed but the live layout still differed (shuffle changed, or the RPC hasn't executed locally yet) - applied the saved layout directly on this client."
                : $"[Temple] '{Safe(snapshot.objectPath)}': applied the saved layout directly on this client (no usable seed).");
        }
        else
        {
            LogInfoIfEnabled($"[Temple] '{Safe(snapshot.objectPath)}': restored via seed replay ({snapshot.seed}).");
        }
    }

    private bool TryReplayTempleSeed(TempleConfig temple, TempleSnapshot snapshot)
    {
        // Outside a room there is no RPC to send, so this returns false and the caller falls back
        // to applying the layout directly.
        if (!PhotonNetwork.InRoom) return false;
        try
        {
            PhotonView templeView = temple.GetComponent<PhotonView>();
            if (templeView == null) return false;

            // Drop the buffered CreateTemple_RPC before replaying it, so late joiners
            // don't get the old layout.
            try
            {
                // A failure to remove the old buffered call is only logged; the new seed is still
                // sent.
                PhotonNetwork.RemoveBufferedRPCs(templeView.ViewID, "CreateTemple_RPC");
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[Temple] RemoveBufferedRPCs failed (late joiners may still get the old layout): " + ex.Message);
            }
            // AllBuffered keeps this call in the room buffer, so players who join later also run
            // it with the saved seed. A true result means only that the RPC was sent, not that the
            // layout now matches.
            templeView.RPC("CreateTemple_RPC", RpcTarget.AllBuffered, snapshot.seed);
            return true;
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled("[Temple] Seed replay failed: " + ex.Message);
            return false;
        }
    }

    private static bool TempleLayoutMatches(TempleConfig temple, TempleSnapshot snapshot)
    {
        for (int i = 0; temple.columns != null && i < temple.columns.Count; i++)
        {
            GameObject column = temple.columns[i];
            if (column == null) continue;
            // A squared distance of 0.0004 allows 0.02 units of drift. A column 0.01 units off
            // counts as matching, and one 0.03 units off does not.
            if ((column.transform.position - snapshot.columnPositions[i].ToUnity()).sqrMagnitude > 0.0004f)
                return false;
            // Masking with 3 keeps the saved quarter-turn count in 0–3. For example, 5 becomes 1
            // and -1 becomes 3.
            if (GetTempleColumnQuarterTurns(column) != (snapshot.columnQuarterTurns[i] & 3))
                return false;
        }

        for (int i = 0; i < temple.arrowShooters.Length; i++)
        {
            GameObject shooter = temple.arrowShooters[i];
            // Null columns and shooters are skipped both here and when applying, so a destroyed
            // part never blocks a match.
            if (shooter != null && shooter.activeSelf != snapshot.arrowShooterActive[i])
                return false;
        }

        return true;
    }

    private static void ApplyTempleLayout(TempleConfig temple, TempleSnapshot snapshot)
    {
        for (int i = 0; temple.columns != null && i < temple.columns.Count; i++)
        {
            GameObject column = temple.columns[i];
            if (column == null) continue;
            column.transform.position = snapshot.columnPositions[i].ToUnity();
            // The quarter turns become a local Z rotation. For example, 2 & 3 = 2 gives 180
            // degrees.
            column.transform.localRotation = Quaternion.Euler(0f, 0f, (snapshot.columnQuarterTurns[i] & 3) * 90f);
        }

        for (int i = 0; i < temple.arrowShooters.Length; i++)
        {
            GameObject shooter = temple.arrowShooters[i];
            if (shooter != null) shooter.SetActive(snapshot.arrowShooterActive[i]);
        }
    }

    // Recreates a player's zombie from its snapshot when no live zombie spawned from that
    // player's character exists.
    private void RestorePlayerZombies(List<WorldObjectSnapshot> snapshots, List<PlayerSnapshot> players, List<MushroomZombie> existingZombies)
    {
        // Only snapshots of kind "PlayerZombie" are handled; in them, intA holds the actor number
        // and stringA the player name.
        if (snapshots == null) return;

        foreach (WorldObjectSnapshot snapshot in snapshots)
        {
            if (snapshot == null || !string.Equals(snapshot.kind, "PlayerZombie", StringComparison.Ordinal))
                continue;

            try
            {
                // A temporary player snapshot lets FindPlayer apply its actor-number-then-nickname
                // lookup to the zombie snapshot's fields.
                PlayerSnapshot snapshotPlayer = new PlayerSnapshot { actorNumber = snapshot.intA, playerName = snapshot.stringA };
                Player matchedPlayer = FindPlayer(snapshotPlayer);
                Character sourceCharacter = matchedPlayer?.character;
                if (sourceCharacter == null)
                {
                    LogWarningIfEnabled($"[WorldObjectMatch] PlayerZombie: could not find player '{snapshot.stringA}' (Actor {snapshot.intA}) to recreate their zombie.");
                    continue;
                }

                // If a live zombie already came from this character, it is not spawned again. This
                // keeps repeated restore passes from producing duplicates.
                bool alreadyExisting = existingZombies != null && existingZombies.Any(z => GetZombieSpawnedFromCharacter(z) == sourceCharacter);
                if (alreadyExisting) continue;

                PhotonView playerView = GetPhotonView(sourceCharacter);
                if (playerView == null) continue;

                // The zombie is network-instantiated at the character's centre with the
                // character's rotation.
                GameObject zombieGo = PhotonNetwork.Instantiate("MushroomZombie_Player", sourceCharacter.Center, sourceCharacter.transform.rotation);
                PhotonView zombieView = zombieGo != null ? zombieGo.GetComponent<PhotonView>() : null;
                if (zombieView == null) continue;

                // RPC_Arise receives the player's view ID so every client can link the new zombie
                // to that character.
                zombieView.RPC("RPC_Arise", RpcTarget.All, playerView.ViewID);
                LogInfoIfEnabled($"[WorldObjectMatch] PlayerZombie: recreated zombie for '{snapshot.stringA}'.");

                if (players != null)
                {
                    // The saved player state is matched by positive actor number or by exact,
                    // case-sensitive name. FindPlayer compares nicknames ignoring case, so a name
                    // that differs only in case finds the player here but not the player snapshot.
                    PlayerSnapshot playerSnapshot = players.FirstOrDefault(p => p != null && ((snapshot.intA > 0 && p.actorNumber == snapshot.intA) || string.Equals(p.playerName, snapshot.stringA, StringComparison.Ordinal)));
                    if (playerSnapshot != null)
                        StartCoroutine(ApplyPlayerSnapshotRoutine(matchedPlayer, playerSnapshot));
                }
            }
            catch (Exception ex)
            {
                // The catch is per snapshot, so one failed zombie does not stop the others.
                LogWarningIfEnabled($"[WorldObjectMatch] Failed to recreate player-zombie for '{snapshot?.stringA}': {ex.Message}");
            }
        }
    }

    // removeExtras = false leaves live objects without a matching snapshot alone instead of
    // destroying them.
    private void RestoreWorldObjectType<T>(List<WorldObjectSnapshot> snapshots, string kind, T[] candidates, Action<T, WorldObjectSnapshot> applySnapshot, bool removeExtras = true) where T : Component
    {
        if (snapshots == null || applySnapshot == null) return;

        // A working copy of the non-null candidates is made. Each matched object is removed from
        // it, so one live object never serves two snapshots and whatever is left over counts as
        // extra.
        List<T> remainingCandidates = candidates != null
            ? new List<T>(candidates.Where(c => c != null))
            : new List<T>();

        for (int i = 0; i < snapshots.Count; i++)
        {
            WorldObjectSnapshot snapshot = snapshots[i];
            // Kinds are compared ignoring case here, unlike the ordinal "PlayerZombie" check.
            if (snapshot == null || !string.Equals(snapshot.kind, kind, StringComparison.OrdinalIgnoreCase)) continue;

            // 16 is a squared distance, so the nearest-object fallback reaches 4 units from the
            // saved position.
            T match = FindWorldObjectForSnapshot(snapshot, remainingCandidates, 16f);
            bool matchedExistingObject = match != null;
            if (match == null)
            {
                try
                {
                    // Spawning succeeds only for the master client in a room. Elsewhere this gives
                    // null and the snapshot is skipped for this pass.
                    match = TrySpawnWorldObjectFromSnapshot<T>(snapshot);
                }
                catch (Exception ex)
                {
                    if (enableLogs)
                        Logger.LogWarning($"Failed to spawn world object '{kind}' from snapshot '{Safe(snapshot.objectName)}': {ex.Message}");
                    continue;
                }

                if (match != null && LogsEnabled)
                {
                    Vector3 savedPosition = snapshot.position?.ToUnity() ?? Vector3.zero;
                    LogInfoIfEnabled($"[WorldObjectMatch] kind={kind}: no live match found - spawned fresh at saved position {savedPosition:F2}. No correction available for this path yet, so this is exactly the raw saved coordinate; may be stale if level geometry changed since the save was made.");
                }
                else if (match == null && LogsEnabled)
                {
                    LogWarningIfEnabled($"[WorldObjectMatch] kind={kind}: no live match found AND fresh spawn failed - '{Safe(snapshot.objectName)}' was not restored at all this pass.");
                }
            }
            if (match == null) continue;
            // A freshly spawned object was never in the candidate list, so this removal only
            // affects matched live objects.
            remainingCandidates.Remove(match);

            // When a geometry correction is needed, a matched live object keeps its current
            // position instead of the saved one; the saved position is put back afterwards.
            Vector3Snapshot savedPositionBeforeCorrection = snapshot.position;
            // Only objects that were matched, not spawned, keep their live position, and only
            // while the geometry-correction flag is set.
            if (matchedExistingObject
                && _groundItemGeometryCorrectionNeeded)
            {
                // Writing the live position into the snapshot makes applySnapshot leave the object
                // where it is.
                snapshot.position = new Vector3Snapshot(match.transform.position);
                if (LogsEnabled)
                    LogInfoIfEnabled($"[WorldObjectMatch] kind={kind}: geometry correction needed - preserving matched live object's current position instead of applying stale saved position.");
            }

            try
            {
                applySnapshot(match, snapshot);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Failed to restore world object '{kind}' from snapshot '{Safe(snapshot.objectName)}': {ex.Message}");
            }
            finally
            {
                // The saved position is always written back, even when applySnapshot throws, so
                // the snapshot data is not changed for later passes.
                snapshot.position = savedPositionBeforeCorrection;
            }
        }

        // Live objects with no snapshot are destroyed by default, so the scene ends up holding
        // only what the save recorded.
        if (removeExtras)
            DestroyExtraTrackedObjects(remainingCandidates);
    }

    private static void DestroyExtraTrackedObjects<T>(List<T> remainingCandidates) where T : Component
    {
        if (remainingCandidates == null || remainingCandidates.Count == 0) return;

        for (int i = 0; i < remainingCandidates.Count; i++)
        {
            T candidate = remainingCandidates[i];
            if (candidate == null) continue;
            // Each destroy is attempted on its own, so a failure never leaves later candidates
            // alive.
            TryDestroyTrackedComponent(candidate);
        }
    }

    private static void TryDestroyTrackedComponent(Component component)
    {
        if (component == null) return;

        try
        {
            GameObject go = component.gameObject;
            // Objects with a positive view ID in a room are destroyed through Photon so the
            // removal reaches every client. Everything else is destroyed locally.
            if (PhotonNetwork.InRoom)
            {
                PhotonView view = go.GetComponent<PhotonView>();
                if (view != null && view.ViewID > 0)
                {
                    PhotonNetwork.Destroy(go);
                    return;
                }
            }

            UnityEngine.Object.Destroy(go);
        }
        catch
        {
        }
    }
    /// <summary>
    /// Applies the transform, checkpoint statuses and planter in that order. An empty status list
    /// leaves the current statuses as they are, and an owner that can't be found leaves the planter
    /// unchanged.
    /// </summary>
    private void ApplyCheckpointFlagSnapshot(CheckpointFlag flag, WorldObjectSnapshot snapshot)
    {
        if (flag == null || snapshot == null) return;

        ApplyTransformSnapshot(flag.transform, snapshot.position, snapshot.rotation);

        if (snapshot.floatListA != null && snapshot.floatListA.Count > 0)
        {
            float[] statuses = new float[snapshot.floatListA.Count];
            // Negative saved statuses are clamped to zero. For example, -0.5 becomes 0 and 0.7
            // stays 0.7.
            for (int i = 0; i < snapshot.floatListA.Count; i++)
                statuses[i] = Mathf.Max(0f, snapshot.floatListA[i]);

            SetCheckpointStatuses(flag, statuses);
        }

        Character owner = FindCheckpointOwner(snapshot);
        if (owner != null)
            SetCheckpointPlanter(flag, owner);
    }

    /// <summary>
    /// The owner is searched in three passes, in order of priority: the actor number in intA (only
    /// when it is positive), then the owner nickname in stringA ignoring case, then the character's
    /// transform path in stringB. The first hit wins.
    /// </summary>
    private Character FindCheckpointOwner(WorldObjectSnapshot snapshot)
    {
        if (snapshot == null) return null;

        Player[] players = UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None);
        if (players == null || players.Length == 0) return null;

        foreach (Player player in players)
        {
            if (player == null || player.character == null) continue;

            // The character's view is preferred, and the Player's view is used when the character
            // has none.
            PhotonView view = GetPhotonView(player.character) ?? GetPhotonView(player);
            Photon.Realtime.Player owner = view != null ? view.Owner : null;
            if (snapshot.intA > 0 && owner != null && owner.ActorNumber == snapshot.intA)
                return player.character;
        }

        if (!string.IsNullOrWhiteSpace(snapshot.stringA))
        {
            foreach (Player player in players)
            {
                if (player == null || player.character == null) continue;

                PhotonView view = GetPhotonView(player.character) ?? GetPhotonView(player);
                Photon.Realtime.Player owner = view != null ? view.Owner : null;
                if (owner != null && string.Equals(owner.NickName, snapshot.stringA, StringComparison.OrdinalIgnoreCase))
                    return player.character;
            }
        }

        if (!string.IsNullOrWhiteSpace(snapshot.stringB))
        {
            foreach (Player player in players)
            {
                if (player == null || player.character == null) continue;
                if (string.Equals(BuildTransformPath(player.character.transform), snapshot.stringB, StringComparison.OrdinalIgnoreCase))
                    return player.character;
            }
        }

        return null;
    }

    /// <summary>
    /// An exact transform path, ignoring case, wins outright. Otherwise the nearest candidate with
    /// the same normalized name is chosen within the squared-distance limit. A blank saved name
    /// lets every candidate compete by distance alone.
    /// </summary>
    private static T FindWorldObjectForSnapshot<T>(WorldObjectSnapshot snapshot, List<T> candidates, float maxDistanceSquared) where T : Component
    {
        if (snapshot == null || candidates == null || candidates.Count == 0) return null;

        if (!string.IsNullOrWhiteSpace(snapshot.objectPath))
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                T candidate = candidates[i];
                if (candidate == null) continue;
                if (string.Equals(BuildTransformPath(candidate.transform), snapshot.objectPath, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
        }

        // Exact path lookup failed: log the name-matching candidates with their distances.
        if (Instance != null && Instance.enableLogs)
        {
            // The diagnostic list is built only when logs are enabled, so the extra name
            // normalising and path building cost nothing otherwise.
            string normalizedNameForDiag = NormalizeObjectName(snapshot.objectName);
            var nameMatches = new List<string>();
            for (int i = 0; i < candidates.Count; i++)
            {
                T c = candidates[i];
                if (c == null) continue;
                if (!string.IsNullOrWhiteSpace(normalizedNameForDiag) && !string.Equals(NormalizeObjectName(c.name), normalizedNameForDiag, StringComparison.OrdinalIgnoreCase))
                    continue;
                float d = (c.transform.position - snapshot.position.ToUnity()).sqrMagnitude;
                nameMatches.Add($"'{BuildTransformPath(c.transform)}' (dist={Mathf.Sqrt(d):F2})");
            }
            LogWarningIfEnabled($"[WorldObjectMatch] Exact path match failed for '{snapshot.kind ?? "?"}' snapshot at path '{snapshot.objectPath}' (name='{snapshot.objectName}'). Falling back to nearest-of-{nameMatches.Count} within {4f}u: [{string.Join(", ", nameMatches)}]");
        }

        T best = null;
        // Starting at the limit rejects anything farther away. With a limit of 16, candidates 1
        // and 3 units away (squared 1 and 9) qualify and the 1-unit one wins, while one 5 units
        // away (squared 25) is rejected.
        float bestDistance = maxDistanceSquared;
        Vector3 target = snapshot.position.ToUnity();
        string normalizedName = NormalizeObjectName(snapshot.objectName);
        for (int i = 0; i < candidates.Count; i++)
        {
            T candidate = candidates[i];
            if (candidate == null) continue;
            if (!string.IsNullOrWhiteSpace(normalizedName) && !string.Equals(NormalizeObjectName(candidate.name), normalizedName, StringComparison.OrdinalIgnoreCase))
                continue;

            float distance = (candidate.transform.position - target).sqrMagnitude;
            // Because the comparison is <=, an exact distance tie goes to the later candidate in
            // the list.
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }

        if (Instance != null && Instance.enableLogs && best != null)
        {
            LogWarningIfEnabled($"[WorldObjectMatch] Fallback picked '{BuildTransformPath(best.transform)}' for saved path '{snapshot.objectPath}'.");
        }

        return best;
    }

    private static T TrySpawnWorldObjectFromSnapshot<T>(WorldObjectSnapshot snapshot) where T : Component
    {
        // Spawning happens only on the master client in a room, so only one client creates
        // networked objects.
        if (snapshot == null || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return null;

        string normalizedName = NormalizeObjectName(snapshot.objectName);
        if (string.IsNullOrWhiteSpace(normalizedName)) return null;

        Vector3 position = snapshot.position.ToUnity();
        Quaternion rotation = Quaternion.Euler(snapshot.rotation.ToUnity());

        // The "0_Items/" prefixed path is tried before the bare name. The first instantiated
        // object carrying T is returned.
        string[] candidateNames =
        {
            $"0_Items/{normalizedName}",
            normalizedName
        };

        for (int i = 0; i < candidateNames.Length; i++)
        {
            try
            {
                GameObject spawned = PhotonNetwork.Instantiate(candidateNames[i], position, rotation);
                if (spawned == null) continue;
                T component = spawned.GetComponent<T>();
                if (component != null) return component;
                PhotonNetwork.Destroy(spawned);
            }
            catch
            {
            }
        }

        GameObject prefab = FindLoadedPrefabForComponent<T>(normalizedName);
        if (prefab != null)
        {
            // This fallback uses Unity's local Instantiate, so the copy exists only on this
            // client.
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (spawned != null)
            {
                T component = spawned.GetComponent<T>();
                if (component != null) return component;
            }
        }

        return null;
    }

    private static void ApplyTransformSnapshot(Transform transform, Vector3Snapshot position, Vector3Snapshot rotation)
    {
        // If any argument is null, nothing is applied, so position and rotation are never set
        // separately.
        if (transform == null || position == null || rotation == null) return;
        transform.position = position.ToUnity();
        // Rotations are stored as Euler angles and applied in world space.
        transform.eulerAngles = rotation.ToUnity();
    }

    private static GameObject FindLoadedPrefabForComponent<T>(string prefabName) where T : Component
    {
        if (string.IsNullOrWhiteSpace(prefabName)) return null;

        string normalizedName = NormalizeObjectName(prefabName);
        GameObject containsMatch = null;
        GameObject[] allGameObjects = Resources.FindObjectsOfTypeAll<GameObject>();
        foreach (GameObject go in allGameObjects)
        {
            if (go == null) continue;
            Scene scene = go.scene;
            // A GameObject with no valid scene is a loaded asset such as a prefab rather than a
            // scene instance, so scene objects are skipped.
            if (scene.IsValid()) continue;
            if (go.GetComponent<T>() == null) continue;

            string candidateName = NormalizeObjectName(go.name);
            // An exact normalized-name match returns at once. Otherwise the first prefab whose
            // name contains the target, or is contained in it, is kept. For example, a target
            // "Crate" would accept "Crate Large" if no exact "Crate" prefab exists.
            if (string.Equals(candidateName, normalizedName, StringComparison.OrdinalIgnoreCase))
                return go;

            if (containsMatch == null && (candidateName.IndexOf(normalizedName, StringComparison.OrdinalIgnoreCase) >= 0 || normalizedName.IndexOf(candidateName, StringComparison.OrdinalIgnoreCase) >= 0))
                containsMatch = go;
        }

        return containsMatch;
    }

    private static bool TryGetBackpackData(Player player, out BackpackData backpackData)
    {
        backpackData = null;
        if (player == null) return false;

        ItemInstanceData backpackSlotData = GetBackpackSlotInstanceData(player);
        if (backpackSlotData == null || backpackSlotData.data == null) return false;
        // The result is true only when the slot data holds a BackpackData entry of the right type;
        // an entry of any other type gives false.
        if (!backpackSlotData.data.TryGetValue(DataEntryKey.BackpackData, out DataEntryValue data)) return false;

        backpackData = data as BackpackData;
        return backpackData != null;
    }

    private static ItemInstanceData GetBackpackSlotInstanceData(Player player)
    {
        if (player == null || player.backpackSlot == null) return null;

        // The typed ItemSlot path is tried first. Reflection is used only for other slot types
        // that expose a member named data.
        if (player.backpackSlot is ItemSlot itemSlot)
            return itemSlot.data;

        object boxedSlot = player.backpackSlot;
        Type slotType = boxedSlot.GetType();

        // A property named data is tried before a field of that name, at any visibility. It must
        // be typed as ItemInstanceData. Errors thrown by a getter are swallowed, and the result
        // becomes null.
        PropertyInfo dataProperty = slotType.GetProperty("data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (dataProperty != null && typeof(ItemInstanceData).IsAssignableFrom(dataProperty.PropertyType))
        {
            try
            {
                return dataProperty.GetValue(boxedSlot, null) as ItemInstanceData;
            }
            catch
            {
            }
        }

        FieldInfo dataField = slotType.GetField("data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (dataField != null && typeof(ItemInstanceData).IsAssignableFrom(dataField.FieldType))
        {
            try
            {
                return dataField.GetValue(boxedSlot) as ItemInstanceData;
            }
            catch
            {
            }
        }

        return null;
    }

    private static bool SetBackpackSlotInstanceData(Player player, ItemInstanceData instanceData)
    {
        if (player == null || player.backpackSlot == null) return false;

        if (player.backpackSlot is ItemSlot itemSlot)
        {
            itemSlot.data = instanceData;
            return true;
        }

        object boxedSlot = player.backpackSlot;
        Type slotType = boxedSlot.GetType();

        PropertyInfo dataProperty = slotType.GetProperty("data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // A property is used only if it is writable. The result is true only when an assignment
        // actually happened.
        if (dataProperty != null && dataProperty.CanWrite && typeof(ItemInstanceData).IsAssignableFrom(dataProperty.PropertyType))
        {
            try
            {
                dataProperty.SetValue(boxedSlot, instanceData, null);
                return true;
            }
            catch
            {
            }
        }

        FieldInfo dataField = slotType.GetField("data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (dataField != null && typeof(ItemInstanceData).IsAssignableFrom(dataField.FieldType))
        {
            try
            {
                dataField.SetValue(boxedSlot, instanceData);
                return true;
            }
            catch
            {
            }
        }

        return false;
    }

    private static void ClearBackpackSlot(Player player)
    {
        if (player == null || player.backpackSlot == null) return;

        if (player.backpackSlot is ItemSlot itemSlot)
        {
            itemSlot.EmptyOut();
            return;
        }

        object boxedSlot = player.backpackSlot;
        // Only a parameterless EmptyOut is looked up. If it is missing or throws, the slot is
        // cleared by setting its data to null.
        MethodInfo emptyOutMethod = boxedSlot.GetType().GetMethod("EmptyOut", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (emptyOutMethod != null)
        {
            try
            {
                emptyOutMethod.Invoke(boxedSlot, null);
                return;
            }
            catch
            {
            }
        }

        SetBackpackSlotInstanceData(player, null);
    }

    private Player FindPlayer(PlayerSnapshot snapshot)
    {
        Player[] players = UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None);
        // A positive actor number is tried first. Zero or a negative number goes straight to the
        // nickname lookup.
        if (snapshot.actorNumber > 0)
        {
            Player byActor = players.FirstOrDefault(p =>
            {
                // The view is read from the Player component itself, not its character, unlike the
                // checkpoint owner search.
                PhotonView view = GetPhotonView(p);
                Photon.Realtime.Player owner = view != null ? view.Owner : null;
                return owner != null && owner.ActorNumber == snapshot.actorNumber;
            });
            if (byActor != null) return byActor;
        }

        // The nickname is compared ignoring case. If neither lookup hits, the result is null,
        // which callers treat as player not found.
        return players.FirstOrDefault(p =>
        {
            PhotonView view = GetPhotonView(p);
            Photon.Realtime.Player owner = view != null ? view.Owner : null;
            return owner != null && string.Equals(owner.NickName, snapshot.playerName, StringComparison.OrdinalIgnoreCase);
        });
    }
}
}
