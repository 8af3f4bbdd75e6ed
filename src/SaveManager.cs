/*
 * Saves and restores a co-op expedition, and keeps the session steady while the host waits for
 * players to return. After a load, the plugin's coroutines move returning players next to the
 * host, keep a ring of lit flares around the pause spot, and keep the waiting notice current. The
 * Harmony patches below read the static SaveManagerPlugin.IsGamePaused flag. While it is set they
 * skip the Update and tick methods of fog, gloom, ghost balls and rising lava, and they hold the
 * time of day still. Other patches catch exceptions and null results from the game's spawn code so
 * that segment setup can finish. They also move the host's spawn into the Void biome, record
 * temple seeds, and block pickups during the timeout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Peak;
using Peak.Network.NetCode;
using Peak.UI.Indicators;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.PerFrameAction;
namespace GarreLor;

public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
{
    // After a full load, moves the non-host players next to the host. Anyone whose character is not ready yet is
    // handed to PlaceWhenReadyRoutine.
    private IEnumerator PlaceNonHostPlayersAtHostRoutine(SaveEnvelope envelope)
    {
        // Without a local character there is no host to place anyone next to.
        var localCharacter = Character.localCharacter;
        if (localCharacter == null)
        {
            yield break;
        }

        // Read once before the loop. It decides placement for every live player whose snapshot is
        // not flagged as the host.
        var transportNonSaved = UiGetTransportNonSavedPlayers();
        var envelopeHumanPlayers = new List<Photon.Realtime.Player>();
        try
        {
            foreach (var player in PhotonNetwork.PlayerList)
            {
                // Skips null entries, the local player and any name already in
                // _placedNextToHostNames, so no one is moved twice.
                if (player == null || player.IsLocal || _placedNextToHostNames.Contains(player.NickName))
                {
                    continue;
                }

                // Matches a live player to a snapshot by rebuilding the Photon nickname from the
                // saved nickname and the stamina value cast to int, which truncates it. The
                // formatted name must equal NickName exactly and the snapshot must carry wasHost.
                var snapshotWasHost = envelope.players.Any(s => s != null &&
                                                                FormatPhotonNickname(s.playerName,
                                                                    (int)s.character.currentStamina) == player.NickName &&
                                                                s.wasHost);
                // A player whose snapshot was the host is placed only if their name is in
                // _placeAtHostNames. Every other player follows the single transportNonSaved flag.
                var placeAt = snapshotWasHost
                    ? _placeAtHostNames.Contains(player.NickName)
                    : transportNonSaved;
                if (placeAt)
                {
                    envelopeHumanPlayers.Add(player);
                }
            }
        }
        catch (Exception ex)
        {
            // Players added before the exception stay in the list and are still placed.
            Logger.LogWarning("[PlaceAtHost] Could not list players: " + ex.Message);
        }

        if (envelopeHumanPlayers.Count == 0)
        {
            yield break;
        }

        // Longest wait for the local character to finish warping.
        const float maxWaitSeconds = 8f;

        // Check every quarter of a second whether the local character is still warping.
        var waited = 0f;
        // Waits at most 32 checks (8 s / 0.25 s) and stops as soon as warping clears. It uses real
        // time, so a changed timeScale does not stretch the wait.
        while (waited < maxWaitSeconds && localCharacter.warping)
        {
            yield return new WaitForSecondsRealtime(0.25f);
            waited += 0.25f;
        }

        // The load generation that deferred placements belong to.
        var generation = _loadGeneration;

        var placedNames = new List<string>();
        // targetIndex is the position in the full list, so deferred players still count toward the
        // total passed to PlaceCharacterNextToHost.
        for (int targetIndex = 0; targetIndex < envelopeHumanPlayers.Count; targetIndex++)
        {
            var livePlayer = envelopeHumanPlayers[targetIndex];
            var joiningCharacter = FindCharacterForPhotonPlayer(livePlayer);
            if (joiningCharacter == null || joiningCharacter.warping)
            {
                // Not spawned or still warping: place them once they are ready.
                StartCoroutine(PlaceWhenReadyRoutine(livePlayer, generation));
                continue;
            }

            PlaceCharacterNextToHost(joiningCharacter, livePlayer.NickName, targetIndex, envelopeHumanPlayers.Count);
            placedNames.Add(livePlayer.NickName);
        }

        // Only players placed right away are named. Deferred ones are left out of the toast.
        if (placedNames.Count > 0)
        {
            ShowToast("Placed " + string.Join(", ", placedNames) + " next to the host.", Color.yellow, 10f);
        }
    }
    // While the game is paused, the host keeps a ring of lit flares around the pause spot. In continuous mode missing
    // or unlit flares are replaced, and the whole ring is renewed on a timer.
    private IEnumerator TimeoutFlareRingRoutine()
    {
        // Wait a second before the ring is set up.
        yield return new WaitForSecondsRealtime(1f);

        // When a config entry is null the defaults are 12 flares and 7 m. Count is clamped to
        // 4..40, so a setting of 50 gives 40. Radius is clamped between 3 and
        // TimeoutPickupBlockRadius.
        var count = Mathf.Clamp(timeoutFlareCount != null ? timeoutFlareCount.Value : 12, 4, 40);
        var radius = Mathf.Clamp(timeoutFlareRadius != null ? timeoutFlareRadius.Value : 7f, 3f,
            TimeoutPickupBlockRadius);
        var center = _pauseSafeSpot;

        // One fixed ground point per slot; slots without solid ground stay empty.
        var points = new Vector3[count];
        var pointValid = new bool[count];
        var validCount = 0;
        for (int i = 0; i < count; i++)
        {
            // Slots are spaced evenly around the circle. With 12 flares, slot i sits at i × 30
            // degrees.
            var angle = (Mathf.PI * 2f) * i / count;
            var guess = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            // The search starts at the circle point and passes the centre height along with it.
            if (TryFindFlareGroundPoint(guess, center.y, out var point))
            {
                points[i] = point;
                pointValid[i] = true;
                validCount++;
            }
        }

        if (validCount == 0)
        {
            LogWarningIfEnabled(
                "[GamePause] Timeout flare ring skipped: no solid ground found around the Timeout spot at that radius.");
            yield break;
        }

        LogInfoIfEnabled(string.Format(
            "[GamePause] Timeout flare ring: {0} of {1} flares, radius {2:F1}m around {3:F1}.",
            validCount, count, radius, center));

        // Every array is indexed by slot, so a slot's flare, spawn attempt and light attempt stay
        // aligned with its ground point.
        var flares = new Item[count];
        // Continuous mode is on when the config entry is missing.
        var continuous = timeoutFlareContinuous == null || timeoutFlareContinuous.Value;
        var spawnTried = new bool[count];
        var lightTried = new bool[count];
        var diagnosed = false;

        // Periodic refresh of the whole ring, only in continuous mode.
        var ringRefreshEnabled = continuous;
        var ringRefreshSeconds = Mathf.Clamp(
            timeoutFlareRefreshSeconds != null ? timeoutFlareRefreshSeconds.Value : 60, 20, 600);
        // Uses unscaled time, so the refresh timer still runs if the time scale is frozen.
        var nextRingRefresh = Time.unscaledTime + ringRefreshSeconds;
        // The loop ends when the pause ends, the room is left, this client stops being master or
        // the run ends. The flares are then destroyed after it.
        while (IsGamePaused && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && UiIsRunActive())
        {
            for (int i = 0; i < count; i++)
            {
                if (!pointValid[i])
                {
                    continue;
                }

                // A destroyed Unity object compares equal to null. In continuous mode, a flare
                // that despawned is therefore spawned again here.
                if (flares[i] == null)
                {
                    // Without continuous mode each slot gets a single spawn attempt.
                    if (!continuous && spawnTried[i])
                    {
                        continue;
                    }

                    spawnTried[i] = true;
                    flares[i] = SpawnTimeoutFlare(points[i], i);
                    // Gives up only when the spawn returned null and
                    // _timeoutFlareSpawnFailedLogged is set. A null without that flag leaves the
                    // slot empty, and continuous mode tries it again on the next pass.
                    if (flares[i] == null && _timeoutFlareSpawnFailedLogged)
                    {
                        // Spawning the flare itself failed, so there is nothing any of the rest can work with either.
                        DestroyTimeoutFlares();
                        // Cleared before leaving, so the field does not keep pointing at a
                        // finished routine.
                        _timeoutFlareRoutine = null;
                        yield break;
                    }
                }
                else if (!(TryReadItemUsageBool(flares[i].data, DataEntryKey.FlareLit, out var flareIsLit) && flareIsLit))
                {
                    // Not lit yet - ignite it; the next pass checks again.
                    if (!continuous && lightTried[i])
                    {
                        continue;
                    }

                    lightTried[i] = true;
                    LightTimeoutFlare(flares[i], i);
                }
            }

            if (ringRefreshEnabled && Time.unscaledTime >= nextRingRefresh)
            {
                nextRingRefresh = Time.unscaledTime + ringRefreshSeconds;

                // Drop the despawned ones from the tracking list so the next refresh doesn't try to clean
                // up Items whose networked destroy already fired.
                _timeoutFlares.RemoveAll(f => f == null);

                // Spawn the replacements first; the old flares are removed a moment later.
                var oldFlares = new Item[count];
                for (int i = 0; i < count; i++)
                {
                    if (!pointValid[i])
                    {
                        continue;
                    }

                    // A replacement uses the same ground point and slot index as the flare it
                    // replaces.
                    var replacement = SpawnTimeoutFlare(points[i], i);
                    // If the replacement fails, the slot keeps its current flare and oldFlares[i]
                    // stays null.
                    if (replacement != null)
                    {
                        oldFlares[i] = flares[i];
                        flares[i] = replacement;
                    }
                }

                LogInfoIfEnabled("[GamePause] Timeout flare ring renewed.");

                // Old and new flares overlap for two seconds, so the ring never goes dark during
                // the swap.
                yield return new WaitForSecondsRealtime(2f);

                // Only these are removed, not whatever is tracked at removal time: a slot that failed to
                // spawn keeps the flare it still has, or the clean-up would open a gap in the ring for good.
                foreach (var oldFlare in oldFlares)
                {
                    RemoveTimeoutFlare(oldFlare);
                }
            }

            // Once, after a grace period, log how the ring turned out.
            if (!diagnosed)
            {
                diagnosed = true;
                // This grace wait happens once, in the first pass. No slot is checked or relit
                // while it runs.
                yield return new WaitForSecondsRealtime(1.5f);
                LogTimeoutFlareDiagnostics(flares);
            }

            // Passes run 3 s of real time apart, so a missing or unlit flare is usually handled
            // within a few seconds.
            yield return new WaitForSecondsRealtime(3f);
        }

        _timeoutFlareRoutine = null;
        DestroyTimeoutFlares();
    }
    // Keeps the wait-for-players notice up to date until everyone has a character, the player dismisses it, the
    // player check fails or 30 minutes have passed.
    private IEnumerator WaitingNoticeRoutine()
    {
        // realtimeSinceStartup ignores the time scale, so the 30 minute limit holds even when the
        // game is frozen.
        var startTime = Time.realtimeSinceStartup;
        string exitWord = null;
        // The default reason, kept when the loop ends through the Continue key.
        string toastText = "dismissed with the Continue key";
        while (true)
        {
            List<string> stillMissing = null;
            try
            {
                stillMissing = GetPlayersWithoutCharacter();
            }
            catch (Exception)
            {
                // Treated as a failed check below.
            }

            // A thrown exception also leaves stillMissing null, so both cases end the notice the
            // same way.
            if (stillMissing == null)
            {
                toastText = "the player check failed";
                break;
            }

            if (stillMissing.Count == 0)
            {
                // Everyone has a character: say who joined and who left.
                var joinedFromNotice = new List<string>();
                var leftFromNotice = new List<string>();
                try
                {
                    // Sorts every name the notice last showed. A name still in the room counts as
                    // joined, because no one is missing any more; a name gone from the room counts
                    // as left.
                    foreach (var name in _waitingNoticeNames)
                    {
                        // Compares NickName exactly, so a player who rejoins under a different
                        // nickname is reported as having left.
                        var stillInRoom = PhotonNetwork.PlayerList.Any(p => p.NickName == name);
                        (stillInRoom ? joinedFromNotice : leftFromNotice).Add(name);
                    }
                }
                catch (Exception)
                {
                    // Keep whatever names were sorted so far.
                }

                var parts = new List<string>();
                if (joinedFromNotice.Count > 0)
                {
                    parts.Add(string.Join(", ", joinedFromNotice) +
                              (joinedFromNotice.Count == 1 ? " has" : " have") + " joined");
                }

                if (leftFromNotice.Count > 0)
                {
                    parts.Add(string.Join(", ", leftFromNotice) + " left the game");
                }

                // For example, joined ["A"] and left ["B","C"] give "A has joined; B, C left the
                // game." When no names were shown, exitWord stays null and no toast appears.
                exitWord = parts.Count > 0 ? string.Join("; ", parts) + "." : null;
                toastText = "everyone joined or left";
                break;
            }

            // The player dismissed the notice with the Continue key.
            if (_waitingContinueRequested)
            {
                break;
            }

            // 1800 s is 30 minutes, measured from when the routine started.
            if (Time.realtimeSinceStartup - startTime > 1800f)
            {
                toastText = "the 30 minute limit was reached";
                break;
            }

            // Keep the notice in step with who is still missing.
            _waitingNoticeNames = stillMissing;
            _waitingNoticeText = BuildWaitingNoticeText(stillMissing);

            // Re-check twice a second.
            yield return new WaitForSecondsRealtime(0.5f);
        }

        // The notice flag is cleared on every exit path. A toast appears only when names were
        // sorted.
        _waitingNoticeActive = false;
        Logger.LogInfo(string.Format("[Waiting] Notice ended after {0:F1}s: {1}.",
            Time.realtimeSinceStartup - startTime, toastText));

        if (exitWord != null)
        {
            ShowToast(exitWord, Color.green, 6f);
        }
    }
}

/// <summary>
/// A Harmony prefix that returns true runs the original method. Returning false skips it and leaves
/// __result as the caller's value.
/// </summary>
[HarmonyPatch(typeof(SpawnPoint), nameof(SpawnPoint.GetSpawnPoint), typeof(int))]
internal static class SpawnPoint_GetSpawnPoint_EmptyListGuard_Patch
{
    /// <summary>
    /// Static, so the warning is written at most once per process.
    /// </summary>
    private static bool loggedOnce;

    [HarmonyPrefix]
    private static bool Prefix(int actorNumber, ref SpawnPoint __result)
    {
        // With no registered spawn point, SpawnPoint.GetSpawnPoint would divide by zero. Return null instead and
        // skip the original.
        if (SpawnPoint.allSpawnPoints != null && SpawnPoint.allSpawnPoints.Count != 0)
        {
            return true;
        }

        if (!loggedOnce)
        {
            loggedOnce = true;
            SaveManagerPlugin.LogWarningIfEnabled(string.Format(
                "[SpawnPointGuard] SpawnPoint.GetSpawnPoint({0}) called with zero registered spawn points - returning null instead of dividing by zero. (Logged once per session.)",
                actorNumber));
        }

        // Callers get null instead of an exception when no spawn point exists.
        __result = null;
        return false;
    }
}

// On the Beach there is no previous segment, so MapHandler.PreviousCampfire returns null. Substitute the current
// campfire, or any campfire in the scene, so the spawn code has one to work with.
[HarmonyPatch(typeof(MapHandler), "PreviousCampfire", MethodType.Getter)]
internal static class MapHandler_PreviousCampfire_BeachFallback_Patch
{
    private static bool loggedOnce;

    [HarmonyPostfix]
    private static void Postfix(ref Campfire __result)
    {
        // Only a null result is replaced. A real previous campfire is never touched.
        if (__result != null)
        {
            return;
        }

        try
        {
            Campfire fallback = null;
            try
            {
                // The getter may throw before anything is registered, which is why it sits in its
                // own try.
                fallback = MapHandler.CurrentCampfire;
            }
            catch (Exception)
            {
                // Not registered yet - fall through to a scene search.
            }

            if (fallback == null)
            {
                // Includes inactive objects. This returns whichever Campfire Unity finds first,
                // not necessarily the nearest one.
                fallback = UnityEngine.Object.FindFirstObjectByType<Campfire>(FindObjectsInactive.Include);
            }

            if (fallback != null)
            {
                __result = fallback;
                if (!loggedOnce)
                {
                    loggedOnce = true;
                    SaveManagerPlugin.LogWarningIfEnabled(
                        "[MapHandlerGuard] MapHandler.PreviousCampfire was null (Beach has no previous segment) - substituted CurrentCampfire instead. (Logged once per session.)");
                }
            }
        }
        catch (Exception ex)
        {
            // On failure __result stays null, as the original returned it.
            SaveManagerPlugin.LogWarningIfEnabled("[MapHandlerGuard] PreviousCampfire Beach fallback failed: " + ex.Message);
        }
    }
}

// When SpawnAndTrackFromItemHistory throws, the exception is logged and swallowed and an empty list is returned,
// so segment setup and the character spawn can go on.
[HarmonyPatch(typeof(SpawnedItemTracker), nameof(SpawnedItemTracker.SpawnAndTrackFromItemHistory))]
internal static class SpawnedItemTracker_SpawnAndTrackFromItemHistory_ExceptionGuard_Patch
{
    /// <summary>
    /// A Harmony finalizer runs after the original even when it threw. Returning null suppresses
    /// the exception, and returning it would rethrow.
    /// </summary>
    [HarmonyFinalizer]
    private static Exception Finalizer(
        SpawnedItemTracker __instance,
        Exception __exception,
        ref List<PhotonView> __result)
    {
        if (__exception == null)
        {
            return null; // Nothing thrown - leave the original result alone.
        }

        SaveManagerPlugin.LogWarningIfEnabled(
            "[SpawnHistoryGuard] SpawnedItemTracker.SpawnAndTrackFromItemHistory threw on '" +
            (__instance == null ? null : __instance.name) + "': " + __exception.Message +
            ". Swallowing so segment setup / character spawn can continue instead of retrying forever.");
        // The caller receives an empty list, so no views are reported as tracked.
        __result = new List<PhotonView>();
        return null; // Swallow the exception.
    }
}

// The same guard for SingleItemSpawner.TrySpawnItems.
[HarmonyPatch(typeof(SingleItemSpawner), nameof(SingleItemSpawner.TrySpawnItems))]
internal static class SingleItemSpawner_TrySpawnItems_ExceptionGuard_Patch
{
    /// <summary>
    /// Only the exception is suppressed. Whatever TrySpawnItems did before it threw stays done.
    /// </summary>
    [HarmonyFinalizer]
    private static Exception Finalizer(SingleItemSpawner __instance, Exception __exception)
    {
        if (__exception == null)
        {
            return null; // Nothing thrown - leave the original result alone.
        }

        SaveManagerPlugin.LogWarningIfEnabled(
            "[SpawnHistoryGuard] SingleItemSpawner.TrySpawnItems threw on '" +
            (__instance == null ? null : __instance.name) + "': " + __exception.Message +
            ". Swallowing so segment setup / character spawn can continue instead of retrying forever.");
        return null; // Swallow the exception.
    }
}

// The orb fog does not update while the game is paused.
[HarmonyPatch(typeof(OrbFogHandler), nameof(OrbFogHandler.Update))]
internal static class OrbFogHandler_Update_PauseGuard_Patch
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        // Returning false skips the whole Update for that frame.
        return !SaveManagerPlugin.IsGamePaused;
    }
}

// The fog does not update while the game is paused, so its position and lifetime stay frozen until resume.
[HarmonyPatch(typeof(Fog), nameof(Fog.Update))]
internal static class Fog_Update_PauseGuard_Patch
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        return !SaveManagerPlugin.IsGamePaused;
    }
}

// While the game is paused, the time of day and the day counter are snapshotted before Update and written back
// after it, so neither advances.
[HarmonyPatch(typeof(DayNightManager), nameof(DayNightManager.Update))]
internal static class DayNightManager_Update_PauseGuard_Patch
{
    /// <summary>
    /// Static fields are shared by every DayNightManager instance. Each prefix and postfix pair
    /// runs around a single call, so the values belong to that instance.
    /// </summary>
    private static float _frozenTimeOfDay;
    private static int _frozenDayCount;

    [HarmonyPrefix]
    private static void Prefix(DayNightManager __instance)
    {
        if (SaveManagerPlugin.IsGamePaused)
        {
            // Captured again on every paused frame, so each frame restores the values from just
            // before its own Update.
            _frozenTimeOfDay = __instance.timeOfDay;
            _frozenDayCount = __instance.dayCount;
        }
    }

    [HarmonyPostfix]
    private static void Postfix(DayNightManager __instance)
    {
        if (SaveManagerPlugin.IsGamePaused)
        {
            // Written back after Update runs, which undoes any advance that frame made.
            __instance.timeOfDay = _frozenTimeOfDay;
            __instance.dayCount = _frozenDayCount;
        }
    }
}

// Records the temple seed whenever CreateTemple_RPC runs, so it reaches the save.
[HarmonyPatch(typeof(TempleConfig), nameof(TempleConfig.CreateTemple_RPC))]
internal static class TempleConfig_CreateTemple_RPC_RecordSeed_Patch
{
    [HarmonyPostfix]
    private static void Postfix(TempleConfig __instance, int seed)
    {
        // Errors are swallowed so the RPC itself is not disturbed. On failure that seed is simply
        // not recorded.
        try
        {
            SaveManagerPlugin.RecordTempleSeed(__instance, seed);
        }
        catch (Exception)
        {
        }
    }
}

// Gloom status fields neither update nor tick while the game is paused.
[HarmonyPatch(typeof(StatusFieldGloom), "Update")]
internal static class StatusFieldGloom_Update_PauseGuard_Patch
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        return !SaveManagerPlugin.IsGamePaused;
    }
}

/// <summary>
/// TickStatus is skipped as well, so paused gloom fields apply no status.
/// </summary>
[HarmonyPatch(typeof(StatusFieldGloom), "TickStatus")]
internal static class StatusFieldGloom_TickStatus_PauseGuard_Patch
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        return !SaveManagerPlugin.IsGamePaused;
    }
}

// Ghost balls neither move nor deal damage while the game is paused.
[HarmonyPatch(typeof(GhostBall), "Update")]
internal static class GhostBall_Update_PauseGuard_Patch
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        return !SaveManagerPlugin.IsGamePaused;
    }
}

/// <summary>
/// FixedUpdate is also skipped, so ghost ball physics stop too, not only the per-frame logic.
/// </summary>
[HarmonyPatch(typeof(GhostBall), "FixedUpdate")]
internal static class GhostBall_FixedUpdate_PauseGuard_Patch
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        return !SaveManagerPlugin.IsGamePaused;
    }
}

// Rising lava stays where it is while the game is paused.
[HarmonyPatch(typeof(LavaRising), "Update")]
internal static class LavaRising_Update_PauseGuard_Patch
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        return !SaveManagerPlugin.IsGamePaused;
    }
}

// Resolves the Void biome runtime type once: by name first, then by scanning the loaded assemblies.
internal static class VoidBiomeAccess
{
    /// <summary>
    /// Cached result of the search. It is null when no type was found.
    /// </summary>
    private static Type _type;
    private static bool _resolved;

    private static Type ResolveType()
    {
        if (_resolved)
        {
            return _type;
        }

        // Set before the search, so a failed lookup is not repeated on later calls and null stays
        // cached.
        _resolved = true;
        // Tries the namespaced name first, then the bare name.
        _type = AccessTools.TypeByName("Peak.VoidBiome") ?? AccessTools.TypeByName("VoidBiome");
        if (_type == null)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // GetTypes can throw for some assemblies, so each assembly is caught on its
                    // own. The first type named VoidBiome in any namespace wins.
                    foreach (var type in assembly.GetTypes())
                    {
                        if (type.Name == "VoidBiome")
                        {
                            _type = type;
                            return _type;
                        }
                    }
                }
                catch (Exception)
                {
                    // Some dynamic assemblies throw when scanned; skip them.
                }
            }
        }

        return _type;
    }

    // True while the current map is the Void biome. Reads the static VoidBiomeActive flag; false when the type or the
    // member cannot be found, so it never blocks the normal spawn path.
    internal static bool IsActive()
    {
        try
        {
            var voidType = ResolveType();
            if (voidType == null)
            {
                return false;
            }

            // Tries a static property first, then a static field. A null target is used because
            // the member is static.
            var value = AccessTools.Property(voidType, "VoidBiomeActive")?.GetValue(null, null)
                ?? AccessTools.Field(voidType, "VoidBiomeActive")?.GetValue(null);
            // A missing member or a non-bool value yields false.
            return value is bool active && active;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Void biome spawn position for a seat number, via GetSpawnPosition(int) on the static instance. Returns false on
    // any failure so callers fall back to the campfire spawn.
    internal static bool TryGetSpawnPosition(int seatNumber, out Vector3 position)
    {
        position = Vector3.zero;
        try
        {
            var voidType = ResolveType();
            if (voidType == null)
            {
                return false;
            }

            // The static instance is read the same way: property first, then field.
            var instance = AccessTools.Property(voidType, "instance")?.GetValue(null, null)
                ?? AccessTools.Field(voidType, "instance")?.GetValue(null);
            // Only the overload that takes exactly one int is looked up.
            var getSpawnPosition = AccessTools.Method(voidType, "GetSpawnPosition", new[] { typeof(int) });
            if (instance == null || getSpawnPosition == null)
            {
                return false;
            }

            // The boxed Vector3 is unboxed by the pattern below. Any other return type falls
            // through to false.
            var result = getSpawnPosition.Invoke(instance, new object[] { seatNumber });
            if (result is Vector3 void_position)
            {
                position = void_position;
                return true;
            }
        }
        catch (Exception)
        {
            // Fall back to the campfire spawn.
        }

        return false;
    }
}

// The Void biome has no campfire to spawn at. When save data is loaded into an active Void biome, the host's own
// character is aimed at the Void biome's spawn position through spawnOverride and spawnOffset.
[HarmonyPatch(typeof(CharacterSpawner), nameof(CharacterSpawner.SpawnMyPlayerCharacter))]
internal static class CharacterSpawner_SpawnMyPlayerCharacter_VoidSpawn_Patch
{
    private static bool loggedOnce;

    [HarmonyPrefix]
    private static void Prefix(ref Transform spawnOverride, ref Vector3 spawnOffset)
    {
        try
        {
            // Only a spawn that loads save data into the Void is redirected.
            if (!Quicksave.ShouldUseSaveData || !VoidBiomeAccess.IsActive())
            {
                return;
            }

            var spawnPoint = SpawnPoint.LocalSpawnPoint;
            if (spawnPoint == null)
            {
                return;
            }

            // Session.SeatNumber selects which Void spawn slot this client uses.
            if (!VoidBiomeAccess.TryGetSpawnPosition(Session.SeatNumber, out var voidPosition))
            {
                return;
            }

            // Aim the host at the Void spawn by anchoring spawnOverride to the real spawn point and computing the
            // offset toward the Void position. The spawn point's rotation is left alone.
            spawnOverride = spawnPoint.transform;
            // The offset is the difference between the two positions, so the override position
            // plus the offset equals voidPosition. A spawn point at (10,0,5) and a Void position
            // at (12,3,5) give an offset of (2,3,0).
            spawnOffset = voidPosition - spawnPoint.transform.position;
            if (!loggedOnce)
            {
                loggedOnce = true;
                SaveManagerPlugin.LogInfoIfEnabled(string.Format(
                    "[VoidSpawn] Loading into the Void: spawning the host at the Void spawn position {0} (the Void has no campfire to spawn at).",
                    voidPosition));
            }
        }
        catch (Exception ex)
        {
            // The error is logged, not rethrown, so the spawn itself still runs.
            SaveManagerPlugin.LogWarningIfEnabled("[VoidSpawn] Could not redirect the host spawn: " + ex.Message);
        }
    }
}

// One recorded entry of the True Final Ascent apocalypse state.
internal sealed class TfaApocalypseEntry
{
    public string capturedUtc;
    public string tfaVersion;
    public TfaWeatherSnapshot weather;
    public TfaWeatherProps props;
    /// <summary>
    /// A new entry starts at format 1.
    /// </summary>
    public int format = 1;
    /// <summary>
    /// Starts as an empty list on construction, so a freshly built entry never has null roomValues.
    /// </summary>
    public List<TfaRoomValue> roomValues = new();
}

// Skips UpdateTooting for the bugle that SaveManagerPlugin treats as the timeout bugle.
[HarmonyPatch(typeof(BugleSFX), nameof(BugleSFX.UpdateTooting))]
internal static class BugleSFX_UpdateTooting_TimeoutFanfare_Patch
{
    [HarmonyPrefix]
    private static bool Prefix(BugleSFX __instance)
    {
        try
        {
            // True lets the original run. False skips UpdateTooting for that bugle only.
            return !SaveManagerPlugin.IsTimeoutBugleSfx(__instance);
        }
        catch (Exception)
        {
            // On error, let the game play the bugle as usual.
            return true;
        }
    }
}

// While the timeout runs, pickups of items that SaveManagerPlugin blocks are denied to the requesting player
// and reported.
[HarmonyPatch(typeof(Item), nameof(Item.RequestPickup))]
internal static class Item_RequestPickup_TimeoutBlock_Patch
{
    [HarmonyPrefix]
    private static bool Prefix(Item __instance, PhotonView characterView)
    {
        try
        {
            // Items that are not blocked return true and go through the game's own pickup.
            if (!SaveManagerPlugin.ShouldBlockPickupDuringTimeout(__instance))
            {
                return true; // Normal handling.
            }

            // Deny the pickup to the requesting player.
            var requester = characterView != null ? characterView.Owner : null;
            // The denial RPC is sent only to the requesting client, and only when both the item's
            // view and the requester exist. The notification below runs either way.
            if (__instance.photonView != null && requester != null)
            {
                __instance.photonView.RPC("DenyPickupRPC", requester);
            }

            // May be null when the view is missing or has no Character. The value is passed on as
            // it is.
            var pickupCharacter = characterView != null ? characterView.GetComponent<Character>() : null;
            SaveManagerPlugin.NotifyPickupBlocked(__instance, pickupCharacter);
            // Skipping the original means the item is never handed over.
            return false;
        }
        catch (Exception)
        {
            // On error, fall back to the normal pickup.
            return true;
        }
    }
}
