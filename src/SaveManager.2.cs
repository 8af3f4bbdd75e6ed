using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using Peak.Network.NetCode;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

// ─────────────────────────────────────────────────────────────────────────────
// Expedition Save Manager v2.2.0.
namespace GarreLor;

public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
{
    // ───────────── Waiting Room
    // Shows the waiting notice until every player has a character, the
    // Continue key is pressed, or 30 minutes have passed.
    private IEnumerator WaitingRoomNoticeLoop()
    {
        float startedAt = Time.realtimeSinceStartup;
        string summary = null;
        string endReason = "dismissed with the Continue key";
        while (true)
        {
            List<string> missing = null;
            try { missing = GetPlayersWithoutCharacter(); } catch (Exception) { }
            if (missing == null)
            {
                endReason = "the player check failed";
                break;
            }
            if (missing.Count == 0)
            {
                // Everyone has spawned: whoever joined or left while the
                // notice was up gets a summary before it hides.
                List<string> joined = new List<string>();
                List<string> left = new List<string>();
                try
                {
                    foreach (string name in _waitingNoticeNames)
                    {
                        bool present = PhotonNetwork.PlayerList.Any(p => NameMatches(p.NickName, name));
                        (present ? joined : left).Add(name);
                    }
                }
                catch (Exception) { }
                List<string> parts = new List<string>();
                if (joined.Count > 0) parts.Add(string.Join(", ", joined) + (joined.Count == 1 ? " has" : " have") + " joined");
                if (left.Count > 0) parts.Add(string.Join(", ", left) + " left the game");
                summary = parts.Count > 0 ? string.Join("; ", parts) + "." : null;
                endReason = "everyone joined or left";
                break;
            }
            if (_waitingContinueRequested) break;
            if (Time.realtimeSinceStartup - startedAt > 1800f)
            {
                endReason = "the 30 minute limit was reached";
                break;
            }
            // Keep the missing list fresh so the final summary is right.
            _waitingNoticeNames = missing;
            _waitingNoticeText = BuildWaitingNoticeText(missing);
            yield return new WaitForSecondsRealtime(0.5f);
        }
        _waitingNoticeActive = false;
        Logger.LogInfo(string.Format("[Waiting] Notice ended after {0:F1}s: {1}.",
            Time.realtimeSinceStartup - startedAt, endReason));
        if (summary != null) ShowToast(summary, Color.green, 6f);
    }
}

[HarmonyPatch(typeof(SpawnPoint), "GetSpawnPoint", new Type[] { typeof(int) })]
internal static class SpawnPoint_GetSpawnPoint_EmptyListGuard_Patch
{
    // SpawnPoint.GetSpawnPoint divides by the number of registered spawn
    // points; with an empty allSpawnPoints list that is a division by zero.
    private static bool loggedOnce;

    [HarmonyPrefix]
    private static bool Prefix(int actorNumber, ref SpawnPoint __result)
    {
        if (SpawnPoint.allSpawnPoints != null && SpawnPoint.allSpawnPoints.Count != 0)
            return true;

        if (!loggedOnce)
        {
            loggedOnce = true;
            SaveManagerPlugin.LogWarningIfEnabled("[SpawnPointGuard] SpawnPoint.GetSpawnPoint(" + actorNumber + ") called with zero registered spawn points - returning null instead of dividing by zero. (Logged once per session.)");
        }
        __result = null;
        return false;
    }
}

[HarmonyPatch(typeof(MapHandler), "PreviousCampfire", MethodType.Getter)]
internal static class MapHandler_PreviousCampfire_BeachFallback_Patch
{
    // On the Beach there is no previous segment, so PreviousCampfire is null.
    // Fall back to the current campfire, or to any campfire in the scene.
    private static bool loggedOnce;

    [HarmonyPostfix]
    private static void Postfix(ref Campfire __result)
    {
        if (__result != null) return;
        try
        {
            Campfire fallback = null;
            try { fallback = MapHandler.CurrentCampfire; } catch (Exception) { }
            if (fallback == null)
                fallback = UnityEngine.Object.FindFirstObjectByType<Campfire>(FindObjectsInactive.Include);
            if (fallback != null)
            {
                __result = fallback;
                if (!loggedOnce)
                {
                    loggedOnce = true;
                    SaveManagerPlugin.LogWarningIfEnabled("[MapHandlerGuard] MapHandler.PreviousCampfire was null (Beach has no previous segment) - substituted CurrentCampfire instead. (Logged once per session.)");
                }
            }
        }
        catch (Exception e)
        {
            SaveManagerPlugin.LogWarningIfEnabled("[MapHandlerGuard] PreviousCampfire Beach fallback failed: " + e.Message);
        }
    }
}

internal static class SpawnedItemTracker_SpawnAndTrackFromItemHistory_ExceptionGuard_Patch
{
    [HarmonyFinalizer]
    private static Exception Finalizer(Peak.SpawnedItemTracker __instance, Exception __exception, ref List<PhotonView> __result)
    {
        if (__exception == null)
            return null;

        SaveManagerPlugin.LogWarningIfEnabled(
            "[SpawnHistoryGuard] SpawnedItemTracker.SpawnAndTrackFromItemHistory threw on '"
            + __instance?.name + "': " + __exception.Message
            + ". Swallowing so segment setup / character spawn can continue instead of retrying forever.");
        __result = new List<PhotonView>();
        return null;
    }
}

[HarmonyPatch(typeof(SingleItemSpawner), "TrySpawnItems")]
internal static class SingleItemSpawner_TrySpawnItems_ExceptionGuard_Patch
{
    [HarmonyFinalizer]
    private static Exception Finalizer(SingleItemSpawner __instance, Exception __exception)
    {
        if (__exception == null)
            return null;

        SaveManagerPlugin.LogWarningIfEnabled(
            "[SpawnHistoryGuard] SingleItemSpawner.TrySpawnItems threw on '"
            + __instance?.name + "': " + __exception.Message
            + ". Swallowing so segment setup / character spawn can continue instead of retrying forever.");
        return null;
    }
}

[HarmonyPatch(typeof(OrbFogHandler), "Update")]
internal static class OrbFogHandler_Update_PauseGuard_Patch
{
    // The orb fog advances by Time.deltaTime - skip while the game is paused.
    [HarmonyPrefix]
    private static bool Prefix() { return !SaveManagerPlugin.IsGamePaused; }
}

[HarmonyPatch(typeof(Fog), "Update")]
internal static class Fog_Update_PauseGuard_Patch
{
    // The regular fog controller ticks by deltaTime while active - skip while paused.
    [HarmonyPrefix]
    private static bool Prefix() { return !SaveManagerPlugin.IsGamePaused; }
}

[HarmonyPatch(typeof(DayNightManager), "Update")]
internal static class DayNightManager_Update_PauseGuard_Patch
{
    // DayNightManager.Update advances timeOfDay and dayCount. This patch
    // freezes both across the method (prefix snapshots, postfix restores)
    // whenever the game is paused, so nothing rolls over.
    private static float _frozenTimeOfDay;
    private static int _frozenDayCount;

    [HarmonyPrefix]
    private static void Prefix(DayNightManager __instance)
    {
        if (SaveManagerPlugin.IsGamePaused)
        {
            _frozenTimeOfDay = __instance.timeOfDay;
            _frozenDayCount = __instance.dayCount;
        }
    }

    [HarmonyPostfix]
    private static void Postfix(DayNightManager __instance)
    {
        if (SaveManagerPlugin.IsGamePaused)
        {
            __instance.timeOfDay = _frozenTimeOfDay;
            __instance.dayCount = _frozenDayCount;
        }
    }
}

[HarmonyPatch(typeof(TempleConfig), "CreateTemple_RPC")]
internal static class TempleConfig_CreateTemple_RPC_RecordSeed_Patch
{
    // Record the seed each temple was built with, so a save can carry it.
    [HarmonyPostfix]
    private static void Postfix(TempleConfig __instance, int seed)
    {
        try { SaveManagerPlugin.RecordTempleSeed(__instance, seed); }
        catch (Exception) { }
    }
}


[HarmonyPatch(typeof(Peak.StatusFieldGloom), "Update")]
internal static class StatusFieldGloom_Update_PauseGuard_Patch
{
    // The gloom status field accumulates time by Time.deltaTime - skip while
    // the game is paused.
    [HarmonyPrefix]
    private static bool Prefix() { return !SaveManagerPlugin.IsGamePaused; }
}

[HarmonyPatch(typeof(Peak.StatusFieldGloom), "TickStatus")]
internal static class StatusFieldGloom_TickStatus_PauseGuard_Patch
{
    // Defence in depth: TickStatus is skipped while paused as well.
    [HarmonyPrefix]
    private static bool Prefix() { return !SaveManagerPlugin.IsGamePaused; }
}

[HarmonyPatch(typeof(Peak.GhostBall), "Update")]
internal static class GhostBall_Update_PauseGuard_Patch
{
    // The ghost-ball timers tick by Time.deltaTime.
    [HarmonyPrefix]
    private static bool Prefix() { return !SaveManagerPlugin.IsGamePaused; }
}

[HarmonyPatch(typeof(Peak.GhostBall), "FixedUpdate")]
internal static class GhostBall_FixedUpdate_PauseGuard_Patch
{
    // The ghost ball's physics step is paused as well.
    [HarmonyPrefix]
    private static bool Prefix() { return !SaveManagerPlugin.IsGamePaused; }
}

[HarmonyPatch(typeof(LavaRising), "Update")]
internal static class LavaRising_Update_PauseGuard_Patch
{
    // The rising lava moves by deltaTime; skip its Update entirely while
    // paused - the rise resumes where it stopped once the pause ends.
    [HarmonyPrefix]
    private static bool Prefix() { return !SaveManagerPlugin.IsGamePaused; }
}

static class VoidBiomeAccess
{
    private static Type _type;
    private static bool _resolved;

    private static Type ResolveType()
    {
        if (_resolved)
            return _type;
        _resolved = true;
        _type = AccessTools.TypeByName("Peak.VoidBiome") ?? AccessTools.TypeByName("VoidBiome");
        if (_type == null)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    foreach (Type type in assembly.GetTypes())
                    {
                        if (type.Name != "VoidBiome")
                            continue;
                        _type = type;
                        return _type;
                    }
                }
                catch (Exception) { }
            }
        }
        return _type;
    }

    internal static bool IsActive()
    {
        try
        {
            Type type = ResolveType();
            if (type == null)
                return false;
            object raw = AccessTools.Property(type, "VoidBiomeActive")?.GetValue(null, null)
                ?? AccessTools.Field(type, "VoidBiomeActive")?.GetValue(null);
            return raw is bool v && v;
        }
        catch (Exception) { return false; }
    }

    internal static bool TryGetSpawnPosition(int seatNumber, out Vector3 position)
    {
        position = Vector3.zero;
        try
        {
            Type type = ResolveType();
            if (type == null)
                return false;
            object instance = AccessTools.Property(type, "instance")?.GetValue(null, null)
                ?? AccessTools.Field(type, "instance")?.GetValue(null);
            MethodInfo method = AccessTools.Method(type, "GetSpawnPosition", new Type[] { typeof(int) });
            if (instance == null || method == null)
                return false;
            object raw = method.Invoke(instance, new object[] { seatNumber });
            if (raw is Vector3 value)
            {
                position = value;
                return true;
            }
        }
        catch (Exception) { }
        return false;
    }
}

[HarmonyPatch(typeof(CharacterSpawner), "SpawnMyPlayerCharacter")]
internal static class CharacterSpawner_SpawnMyPlayerCharacter_VoidSpawn_Patch
{
    // Loading into The Void: the Void has no campfire, so while save data is
    // in use and the Void is active, the spawn (spawn point + offset) is
    // steered to the Void's own spawn position for this seat. The save's
    // stored position then overwrites (or confirms) this.
    private static bool loggedOnce;

    [HarmonyPrefix]
    private static void Prefix(ref Transform spawnOverride, ref Vector3 spawnOffset)
    {
        try
        {
            if (!Peak.Quicksave.ShouldUseSaveData || !VoidBiomeAccess.IsActive())
                return;
            SpawnPoint spawn = SpawnPoint.LocalSpawnPoint;
            if (spawn == null)
                return;
            if (!VoidBiomeAccess.TryGetSpawnPosition(Session.SeatNumber, out Vector3 voidPos))
                return;
            spawnOverride = spawn.transform;
            spawnOffset = voidPos - spawn.transform.position;
            if (!loggedOnce)
            {
                loggedOnce = true;
                SaveManagerPlugin.LogInfoIfEnabled("[VoidSpawn] Loading into the Void: spawning the host at the Void spawn position " + voidPos + " (the Void has no campfire to spawn at).");
            }
        }
        catch (Exception e)
        {
            SaveManagerPlugin.LogWarningIfEnabled("[VoidSpawn] Could not redirect the host spawn: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(BugleSFX), "UpdateTooting")]
internal static class BugleSFX_UpdateTooting_TimeoutFanfare_Patch
{
    // Skip horn playback for a bugle that belongs to the seat-timeout
    // handling; every other bugle plays as usual.
    [HarmonyPrefix]
    private static bool Prefix(BugleSFX __instance)
    {
        try { return !SaveManagerPlugin.IsTimeoutBugleSfx(__instance); }
        catch (Exception) { return true; }
    }
}

[HarmonyPatch(typeof(Item), "RequestPickup")]
internal static class Item_RequestPickup_TimeoutBlock_Patch
{
    // Guard for the seat-timeout pickup block (see
    // SaveManagerPlugin.ShouldBlockPickupDuringTimeout): deny the request to
    // the requester, notify, and skip the original.
    [HarmonyPrefix]
    private static bool Prefix(Item __instance, PhotonView characterView)
    {
        try
        {
            if (!SaveManagerPlugin.ShouldBlockPickupDuringTimeout(__instance)) return true;
            Photon.Realtime.Player requester = characterView != null ? characterView.Owner : null;
            if (__instance.photonView != null && requester != null)
                __instance.photonView.RPC("DenyPickupRPC", requester);
            Character requesterCharacter = characterView != null ? characterView.GetComponent<Character>() : null;
            SaveManagerPlugin.NotifyPickupBlocked(__instance, requesterCharacter);
            // Skip Item.RequestPickup.
            return false;
        }
        catch (Exception) { return true; }
    }
}

// ───────────── The Apocalypse, captured with a save (0.14.0)
// A standard-mode attempt played with the Apocalypse settings saves the room
// values into new Apocalypse saves; each of them reloads with those values.
internal sealed class TfaApocalypseEntry
{
    public int format = 1;
    public string capturedUtc;
    public string tfaVersion;
    public List<TfaRoomValue> roomValues = new List<TfaRoomValue>();
    public TfaWeatherSnapshot weather;
}

internal static class TfaApocalypse
{
    // Thin wrappers so every line carries [TFA Apocalypse].
    private const string Tag = "[TFA Apocalypse] ";
    private static void Log(string message) { SaveManagerPlugin.LogInfoIfEnabled(Tag + message); }
    private static void Warn(string message) { SaveManagerPlugin.LogWarningIfEnabled(Tag + message); }

    internal const string NameSuffix = "-Apocalypse";
    private const string EntryName = "tfaApocalypse";
    // Paths of save files known to carry an Apocalypse entry.
    private static readonly HashSet<string> marked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    internal static bool IsRun { get { return TfaBridge.IsApocalypseStandardRun; } }

    // New Apocalypse saves carry "-Apocalypse" at the end of their name
    // (case-insensitive check for "Apocalypse", so a repeated save does not
    // double it); new non-Apocalypse saves are unchanged.
    internal static string EnsureName(string name)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(name) || !IsRun)
                return name;
            if (name.IndexOf("Apocalypse", StringComparison.OrdinalIgnoreCase) >= 0)
                return name;
            return name.TrimEnd() + NameSuffix;
        }
        catch (Exception) { return name; }
    }

    internal static void Mark(string fullPath, bool hasEntry)
    {
        if (string.IsNullOrEmpty(fullPath))
            return;
        lock (marked)
        {
            if (hasEntry) marked.Add(fullPath);
            else marked.Remove(fullPath);
        }
    }

    internal static bool Has(string fullPath)
    {
        if (string.IsNullOrEmpty(fullPath))
            return false;
        lock (marked)
        {
            return marked.Contains(fullPath);
        }
    }

    // Null = this attempt carries no Apocalypse choice.
    internal static string CaptureEntryJson()
    {
        try
        {
            if (!IsRun) return null;
            TfaApocalypseEntry entry = new TfaApocalypseEntry
            {
                capturedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                tfaVersion = TfaBridge.InstalledVersion,
                roomValues = TfaBridge.CaptureApocalypseValues(),
                weather = TfaWeather.Capture()
            };
            Log("Apocalypse settings captured for the save: " + entry.roomValues.Count.ToString() + " values.");
            return Newtonsoft.Json.JsonConvert.SerializeObject(entry, Newtonsoft.Json.Formatting.None);
        }
        catch (Exception e)
        {
            SaveManagerPlugin.LogWarningIfEnabled("[TFA Apocalypse] Could not capture the Apocalypse settings: " + e.Message);
            return null;
        }
    }

    // Insert the entry before the save file's closing brace.
    internal static string InsertEntry(string saveFileContents, string entryJson)
    {
        try
        {
            if (string.IsNullOrEmpty(entryJson) || string.IsNullOrEmpty(saveFileContents))
                return saveFileContents;
            int idx = saveFileContents.LastIndexOf('}');
            if (idx < 0)
                return saveFileContents;
            string body = saveFileContents.Substring(0, idx).TrimEnd();
            string sep = body.EndsWith("{", StringComparison.Ordinal) ? "\r\n  " : ",\r\n  ";
            return body + sep + "\"" + EntryName + "\": " + entryJson + "\r\n}";
        }
        catch (Exception) { return saveFileContents; }
    }

    // The Apocalypse values of a save; null when the file cannot be read.
    internal static TfaApocalypseEntry ReadEntry(string fullPath)
    {
        try
        {
            JToken token = JObject.Parse(File.ReadAllText(fullPath))[EntryName];
            return token is null ? null : token.ToObject<TfaApocalypseEntry>();
        }
        catch (Exception e)
        {
            SaveManagerPlugin.LogWarningIfEnabled("[TFA Apocalypse] Could not read the Apocalypse entry of '" + fullPath + "': " + e.Message);
            return null;
        }
    }

    // Applies the save's Apocalypse choice to the room for a load. Loading
    // with the Apocalypse requires a readable entry; its recorded weather is
    // scheduled for restoring, and any earlier scheduled restore is cancelled.
    internal static void ApplyForLoad(string fullPath, bool withApocalypse)
    {
        try
        {
            if (!TfaBridge.IsInstalled)
                return;
            TfaApocalypseEntry entry = withApocalypse ? ReadEntry(fullPath) : null;
            if (withApocalypse && entry == null)
            {
                Warn("The save has no readable Apocalypse entry - Apocalypse is left as it is.");
                return;
            }
            TfaWeather.CancelRestore();
            TfaBridge.ApplyApocalypseToRoom(entry != null ? entry.roomValues : null, withApocalypse);
            if (withApocalypse && entry != null && entry.weather != null)
                TfaWeather.ScheduleRestore(fullPath, entry.weather);
        }
        catch (Exception e)
        {
            Warn("Could not apply the Apocalypse choice: " + e.Message);
        }
    }
}
