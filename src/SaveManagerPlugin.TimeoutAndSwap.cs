/*
 * Runs the host-side Timeout feature and the player-swap tools. Toggling the Timeout freezes the
 * run timer, both fogs and the day cycle by broadcasting the host's current values to every
 * client. It then moves players to a Gloom-protected spot, relighting a spent entry campfire if
 * needed, and rings that spot with colored flares whose item data is written directly. While the
 * Timeout holds, pickups near the spot are blocked through a static check that reads the plugin
 * instance. Swaps snapshot both players of each pair first and apply the exchange later in a
 * coroutine, so each side receives the other's pre-swap state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using TMPro;
using Object = UnityEngine.Object;

namespace GarreLor;

public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
{
    /// <summary>
    /// Picks the flare color for one slot of the ring. With the setting "cycle", the slot wraps
    /// into the preset table even when negative: for four presets, slot -1 gives ((-1 % 4) + 4) % 4
    /// = 3 and slot 5 gives 1. Any other setting, or a preset lookup that fails, falls through to
    /// the single configured color.
    /// </summary>
    private Color GetTimeoutFlareColorForSlot(int slotIndex)
    {
        // A missing config entry acts as "red".
        var colorSetting = timeoutFlareColor?.Value ?? "red";
        if (string.Equals((colorSetting ?? string.Empty).Trim(), "cycle", StringComparison.OrdinalIgnoreCase))
        {
            var idx = ((slotIndex % FlareCycleColors.Length) + FlareCycleColors.Length) % FlareCycleColors.Length;
            if (TryGetFlarePresetColor(FlareCycleColors[idx], out var cycleColor))
            {
                return cycleColor;
            }
        }

        return ParseTimeoutFlareColor();
    }

    /// <summary>
    /// Resolves the configured color in three steps: a named flare preset, then an HTML color
    /// string such as "#00FF88", and finally plain red when the text is blank or unparseable.
    /// </summary>
    private Color ParseTimeoutFlareColor()
    {
        var raw = timeoutFlareColor?.Value ?? "red";
        if (!TryGetFlarePresetColor(raw, out var color))
        {
            if (string.IsNullOrWhiteSpace(raw) || !ColorUtility.TryParseHtmlString(raw.Trim(), out color))
            {
                color = Color.red;
            }
        }

        // Forces full opacity, so a string with an alpha part such as "#FF000040" still gives a
        // solid flare color.
        color.a = 1f;
        return color;
    }

    /// <summary>
    /// Writes a color into an item's data under the given key. An existing color entry is updated
    /// in place; otherwise a new color entry is registered. A null data object is ignored.
    /// </summary>
    private static void SetItemColorData(ItemInstanceData data, DataEntryKey key, Color color)
    {
        if (data == null)
        {
            return;
        }

        if (TryGetRawDataEntry(data, key, out var entry) && entry != null && entry is ColorItemData existingColorData)
        {
            existingColorData.Value = color;
            return;
        }

        var colorData = data.RegisterNewEntry<ColorItemData>(key);
        if (colorData != null)
        {
            colorData.Value = color;
        }
    }

    /// <summary>
    /// Logs every DataEntryKey with its numeric value, then dumps the first non-null ring flare and
    /// up to three other flares in the scene for side-by-side comparison. Any exception is caught
    /// and logged as a warning, so a diagnostics failure never interrupts the Timeout that calls
    /// it.
    /// </summary>
    private void LogTimeoutFlareDiagnostics(Item[] ringFlares)
    {
        try
        {
            var names = string.Join(", ", Enum.GetValues(typeof(DataEntryKey)).Cast<DataEntryKey>().Select(k => ((int)k) + "=" + k.ToString()));
            LogInfoIfEnabled("[FlareDiag] DataEntryKey values: " + names);

            var ringFlare = ringFlares.FirstOrDefault(f => f != null);
            if (ringFlare != null)
            {
                DumpFlareItem("RING flare", ringFlare);
            }

            var dumped = 0;
            foreach (var candidate in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
            {
                // Ring flares are excluded, and the rest are matched by a case-insensitive
                // substring of the flare prefab name.
                if (candidate == null || IsTimeoutFlare(candidate) || candidate.name.IndexOf(TimeoutFlarePrefabName, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                DumpFlareItem("OTHER flare (" + candidate.itemState + ")", candidate);
                dumped++;
                // The dump stops after three flares, because a scene with many flares would flood
                // the log.
                if (dumped >= 3)
                {
                    break;
                }
            }

            if (dumped == 0)
            {
                LogInfoIfEnabled("[FlareDiag] No other flares in the world to compare with. Light one by hand, drop it, then start a Timeout to get a comparison.");
            }
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled("[FlareDiag] Diagnostics failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Logs the item's component types, including inactive children, with repeats collapsed into
    /// counts: three Renderer components print as "Rendererx3". It then logs one line per data
    /// entry that can be turned into a snapshot; entries that can't are skipped silently.
    /// </summary>
    private void DumpFlareItem(string label, Item item)
    {
        var components = string.Join(", ", item.GetComponentsInChildren<Component>(true)
            .Where(c => c != null)
            .Select(c => c.GetType().Name)
            .GroupBy(n => n)
            .Select(g => g.Count() > 1 ? g.Key + "x" + g.Count() : g.Key));
        LogInfoIfEnabled("[FlareDiag] " + label + " '" + item.name + "' components: " + components);

        if (item.data == null || item.data.data == null)
        {
            LogInfoIfEnabled("[FlareDiag] " + label + ": no item data.");
            return;
        }

        foreach (var kvp in item.data.data)
        {
            if (!TryCreateItemDataEntrySnapshot(kvp.Key, kvp.Value, out var snapshot))
            {
                continue;
            }

            // Keeps only the text before the first comma, so an assembly-qualified type name
            // prints as just the type name; a missing type prints "?".
            var valueType = (snapshot.valueType ?? "?").Split(',')[0];
            var colorVal = snapshot.colorValue != null ? snapshot.colorValue.ToUnity().ToString() : "-";
            LogInfoIfEnabled(string.Format("[FlareDiag]   {0}: {1}({2}) {3} int={4} float={5} bool={6} color={7}",
                label, snapshot.keyName, snapshot.keyValue, valueType, snapshot.intValue, snapshot.floatValue, snapshot.boolValue, colorVal));
        }
    }

    /// <summary>
    /// Writes a bool into an item's data under the given key. An existing optionable bool gets both
    /// its has-data flag and its value set through reflected fields, and either write is skipped if
    /// its field wasn't found. An existing plain bool is updated in place. Any other case registers
    /// a new plain bool entry.
    /// </summary>
    private static void SetItemBoolData(ItemInstanceData data, DataEntryKey key, bool value)
    {
        if (data == null)
        {
            return;
        }

        if (TryGetRawDataEntry(data, key, out var entry) && entry != null)
        {
            if (entry is OptionableBoolItemData existingOptionableData)
            {
                OptionableBoolHasDataField?.SetValue(existingOptionableData, true);
                OptionableBoolValueField?.SetValue(existingOptionableData, value);
                return;
            }

            if (entry is BoolItemData existingBoolData)
            {
                existingBoolData.Value = value;
                return;
            }
        }

        var boolData = data.RegisterNewEntry<BoolItemData>(key);
        if (boolData != null)
        {
            boolData.Value = value;
        }
    }

    /// <summary>
    /// Decides whether a pickup is refused. It never blocks when no plugin instance exists or no
    /// Timeout is active. The ring's own flares and the Timeout bugle are always blocked during a
    /// Timeout, even with the block setting off. Other items are blocked only when the setting is
    /// on or absent, the item is in the Ground state, and it lies within the block radius of the
    /// safe spot. The comparison uses &lt;=, so an item exactly at the radius counts as inside.
    /// </summary>
    internal static bool ShouldBlockPickupDuringTimeout(Item item)
    {
        var plugin = Instance;
        if (plugin == null || item == null || !IsGamePaused)
        {
            return false;
        }

        if (plugin.IsTimeoutFlare(item) || plugin.IsTimeoutBugle(item))
        {
            return true;
        }

        if (plugin.blockTimeoutPickupsEnabled != null && !plugin.blockTimeoutPickupsEnabled.Value)
        {
            return false;
        }

        // The state is compared by its enum name, so held or stashed items near the spot stay
        // usable.
        if (!string.Equals(item.itemState.ToString(), "Ground", StringComparison.Ordinal))
        {
            return false;
        }

        return Vector3.Distance(item.transform.position, plugin._pauseSafeSpot) <= TimeoutPickupBlockRadius;
    }

    /// <summary>
    /// Reports a refused pickup. The log line is throttled to at most one every 3 seconds of
    /// unscaled time, so repeated grab attempts don't spam the log and a changed time scale doesn't
    /// affect the throttle. The on-screen notice appears only when the requester is the local
    /// character.
    /// </summary>
    internal static void NotifyPickupBlocked(Item item, Character requester)
    {
        var plugin = Instance;
        if (plugin == null)
        {
            return;
        }

        if (Time.unscaledTime - plugin._lastPickupBlockedLogTime > 3f)
        {
            plugin._lastPickupBlockedLogTime = Time.unscaledTime;
            LogInfoIfEnabled("[GamePause] Blocked a pickup of '" + (item != null ? item.name : "?") + "' by '" + (requester != null ? requester.characterName : "?") + "' near the Timeout spot.");
        }

        if (requester != null && requester.IsLocal)
        {
            plugin.SetStatus("Items near the Timeout spot can't be picked up until the Timeout ends.", UnityEngine.Color.yellow, 2.5f);
        }
    }

    /// <summary>
    /// Looks up the Photon view on the player and falls back to the character's view. It returns
    /// the owner's nickname, or "Player" when there is no view, no owner or an empty nickname.
    /// </summary>
    private static string GetPlayerNameForSwap(Player player)
    {
        var view = GetPhotonView(player);
        if (view == null && player.character != null)
        {
            view = GetPhotonView(player.character);
        }

        var name = view != null && view.Owner != null ? view.Owner.NickName : null;
        return string.IsNullOrEmpty(name) ? "Player" : name;
    }

    /// <summary>
    /// Uses the same view lookup as the name. It returns the owner's actor number, then the view's
    /// recorded owner actor, and 0 when no view exists. This number is the key that the swap UI
    /// sends back in its pairs.
    /// </summary>
    private static int GetPlayerActorForSwap(Player player)
    {
        var view = GetPhotonView(player);
        if (view == null && player.character != null)
        {
            view = GetPhotonView(player.character);
        }

        return view != null ? (view.Owner != null ? view.Owner.ActorNumber : view.OwnerActorNr) : 0;
    }

    /// <summary>
    /// One living player offered in the swap picker: the actor number the UI sends back, and the
    /// name it shows.
    /// </summary>
    internal sealed class SwapCandidate
    {
        public int actor;
        public string name;
    }

    /// <summary>
    /// Two players to swap, each with the snapshot taken before anything moved.
    /// </summary>
    private sealed class SwapPair
    {
        public Player a;
        public Player b;
        public PlayerSnapshot snapA;
        public PlayerSnapshot snapB;
    }

    /// <summary>
    /// Lists every living player for the swap picker. The list is empty outside a running level,
    /// and players without a character or data, or who are dead, are left out.
    /// </summary>
    internal List<SwapCandidate> UiGetSwapCandidates()
    {
        var result = new List<SwapCandidate>();
        if (!UiIsRunActive())
        {
            return result;
        }

        foreach (var player in EnumeratePlayersFromHandler())
        {
            var character = player != null ? player.character : null;
            if (character == null || character.data == null || character.data.dead)
            {
                continue;
            }

            result.Add(new SwapCandidate { actor = GetPlayerActorForSwap(player), name = GetPlayerNameForSwap(player) });
        }

        return result;
    }

    internal bool UiCanSwapPlayers()
    {
        // Offline play counts as host, so swapping works when not in a Photon room.
        return UiIsRunActive() && !isLoading && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient);
    }

    /// <summary>
    /// Validates the request in a fixed order: empty pairs, no swap mode chosen, not the host, not
    /// in a running level. The first failure sets the message and returns false. Each pair's state
    /// is captured now, but the swap itself is applied later by a coroutine. A true result means
    /// the swap has started, not that it has finished.
    /// </summary>
    internal bool UiSwapPlayers(List<KeyValuePair<int, int>> pairs, bool swapItems, bool swapPositions, out string message)
    {
        message = string.Empty;

        if (pairs == null || pairs.Count == 0)
        {
            message = "Choose who to swap first.";
            return false;
        }

        if (!swapItems && !swapPositions)
        {
            message = "Choose Swap Positions, Swap Items, or both.";
            return false;
        }

        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
        {
            message = "Only the host can swap players.";
            return false;
        }

        if (!UiIsRunActive() || isLoading)
        {
            message = "Players can only be swapped in a running level.";
            return false;
        }

        try
        {
            // Rebuilds the actor lookup from the players living right now, so anyone who died or
            // left since the picker was filled fails the check below.
            var playersByActor = new Dictionary<int, Player>();
            foreach (var player in EnumeratePlayersFromHandler())
            {
                var character = player != null ? player.character : null;
                if (character != null && character.data != null && !character.data.dead)
                {
                    playersByActor[GetPlayerActorForSwap(player)] = player;
                }
            }

            var swapPairs = new List<SwapPair>();
            var used = new HashSet<int>();
            var names = new List<string>();
            foreach (var pair in pairs)
            {
                // Rejects a pair that names one actor twice, an actor that appears in an earlier
                // pair, or an actor that isn't found. Because of the used set, A-B followed by B-C
                // fails on the second pair. One bad pair cancels the whole request before any swap
                // begins.
                if (pair.Key == pair.Value || !used.Add(pair.Key) || !used.Add(pair.Value)
                    || !playersByActor.TryGetValue(pair.Key, out var playerA)
                    || !playersByActor.TryGetValue(pair.Value, out var playerB))
                {
                    message = "A chosen player is no longer available.";
                    return false;
                }

                // Both snapshots are taken before anything moves, so the second half of a pair
                // still sees the first player's original items and position.
                swapPairs.Add(new SwapPair { a = playerA, b = playerB, snapA = CapturePlayer(playerA), snapB = CapturePlayer(playerB) });
                names.Add(GetPlayerNameForSwap(playerA) + " and " + GetPlayerNameForSwap(playerB));
            }

            StartCoroutine(SwapPlayersRoutine(swapPairs, swapItems, swapPositions));

            // Two position-only pairs produce, for example, "Swapped Ann and Bo, Cy and Di
            // (positions only)."
            message = "Swapped " + string.Join(", ", names) + (swapItems && swapPositions ? " (positions and items)." : swapItems ? " (items only)." : " (positions only).");
            ShowToast(message, Color.green, 5f);
            return true;
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled("[PlayerSwap] failed: " + ex);
            message = "The swap failed; see the log.";
            return false;
        }
    }

    /// <summary>
    /// For each pair, gives A the snapshot of B and B the snapshot of A, then waits 0.05 s of real
    /// time before the next pair. Real time is used so the wait still passes when the game's time
    /// scale is frozen.
    /// </summary>
    private IEnumerator SwapPlayersRoutine(List<SwapPair> pairs, bool swapItems, bool swapPositions)
    {
        foreach (var pair in pairs)
        {
            ApplySwapHalf(pair.a, pair.snapB, swapItems, swapPositions);
            ApplySwapHalf(pair.b, pair.snapA, swapItems, swapPositions);
            yield return new WaitForSecondsRealtime(0.05f);
        }
    }

    /// <summary>
    /// Applies one side of a swap in this order: the inventory, then the warp and facing, then the
    /// equipped slot. Exceptions are caught and logged per player, so the routine goes on with the
    /// remaining halves.
    /// </summary>
    private void ApplySwapHalf(Player player, PlayerSnapshot from, bool swapItems, bool swapPositions)
    {
        try
        {
            var character = player.character;
            if (character == null || from == null)
            {
                return;
            }

            if (swapItems)
            {
                ApplyInventory(player, character, from.inventory);
            }

            if (swapPositions)
            {
                var targetPosition = from.position.ToUnity();
                var view = GetPhotonView(character);
                var owner = view != null ? view.Owner : null;
                // An owned character is warped by an RPC sent to all clients; a character without
                // an owned view is moved by setting its transform directly.
                if (view != null && owner != null)
                {
                    view.RPC("WarpPlayerRPC", RpcTarget.All, targetPosition, false);
                }
                else
                {
                    character.transform.position = targetPosition;
                }

                SchedulePostWarpProxySnap();

                if (from.character != null)
                {
                    // A locally owned character gets its rotation and look values set here, and
                    // its look directions recalculated through a reflected method if that method
                    // was found. A character with no view gets only its rotation. A remote
                    // character's owner is asked to turn it through an event.
                    if (view != null && view.IsMine)
                    {
                        character.transform.eulerAngles = from.rotation.ToUnity();
                        character.data.lookValues = from.character.lookValues.ToUnity();
                        RecalculateLookDirectionsMethod?.Invoke(character, null);
                    }
                    else if (view == null)
                    {
                        character.transform.eulerAngles = from.rotation.ToUnity();
                    }
                    else if (owner != null)
                    {
                        RaiseSetOrientationEvent(owner.ActorNumber, from.rotation.ToUnity(), from.character.lookValues.ToUnity());
                    }
                }
            }

            if (swapItems)
            {
                ApplyEquippedSelection(player, character, from.inventory);
            }
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled("[PlayerSwap] could not swap " + GetPlayerNameForSwap(player) + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Builds a safer copy of a captured character state. The copy is grounded, not sprinting, has
    /// no extra stamina, and has full stamina taken from the live character's maximum, or the
    /// captured value when no character is given. Death, pass-out state, look values and checkpoint
    /// flags are copied unchanged. Every status is copied except Hunger, which is set to 0; null
    /// status entries are dropped.
    /// </summary>
    private static CharacterSnapshot BuildSafetyCharacterSnapshot(Character character, CharacterSnapshot captured)
    {
        var snapshot = new CharacterSnapshot
        {
            dead = captured.dead,
            passedOut = captured.passedOut,
            fullyPassedOut = captured.fullyPassedOut,
            isGrounded = true,
            isSprinting = false,
            currentStamina = character != null ? character.GetMaxStamina() : captured.currentStamina,
            extraStamina = 0f,
            sinceGrounded = captured.sinceGrounded,
            lookValues = captured.lookValues,
            checkpointFlagPaths = captured.checkpointFlagPaths,
            statuses = new List<CharacterStatusSnapshot>()
        };

        if (captured.statuses != null)
        {
            foreach (var status in captured.statuses)
            {
                if (status == null)
                {
                    continue;
                }

                var isHunger = string.Equals(status.statusType, "Hunger", StringComparison.OrdinalIgnoreCase);
                snapshot.statuses.Add(new CharacterStatusSnapshot
                {
                    statusType = status.statusType,
                    amount = isHunger ? 0f : status.amount
                });
            }
        }

        return snapshot;
    }

    internal bool UiGetGamePaused()
    {
        return IsGamePaused;
    }

    /// <summary>
    /// Flips the Timeout and returns the resulting state. Starting a Timeout outside a running game
    /// is refused with a notice, and the unchanged state is returned. Stopping is always allowed.
    /// </summary>
    internal bool UiToggleGamePause()
    {
        var pausing = !IsGamePaused;

        if (pausing && !UiIsRunActive())
        {
            SetStatus("Timeout is only available once a game has started.", UnityEngine.Color.yellow, 3f);
            return IsGamePaused;
        }

        if (pausing)
        {
            // Records whether a load was in progress when the Timeout began, and installs the
            // TfaTimeout hooks before any state changes.
            _pauseStartedDuringLoad = isLoading;
            TfaTimeout.Install();
        }

        try
        {
            if (pausing)
            {
                // The run time is captured only when pausing. On resume the same frozen value is
                // broadcast again, so every clock restarts from the paused time rather than from a
                // value that drifted.
                _pausedAtRunTime = RunManager.Instance != null ? RunManager.Instance.TimeSinceRunStarted : 0f;
            }

            // The flag is set before the broadcasts, so the returned value reflects the new state
            // even if a later step throws.
            IsGamePaused = pausing;

            var runManager = RunManager.Instance;
            if (runManager != null && runManager.photonView != null)
            {
                // Each broadcast sends the host's current values to all clients in both
                // directions, with the active flag passed as !pausing, so everyone stops and
                // restarts on the same timer, fog and day values.
                runManager.photonView.RPC("RPC_SyncTime", RpcTarget.All, _pausedAtRunTime, !pausing);
            }

            var orbFog = OrbFogHandler.Instance;
            if (orbFog != null)
            {
                var orbView = orbFog.GetComponent<PhotonView>();
                if (orbView != null)
                {
                    orbView.RPC("RPC_InitFog", RpcTarget.All, orbFog.currentID, orbFog.currentSize, orbFog.hasArrived, !pausing);
                }
            }

            var gloomFog = UnityEngine.Object.FindFirstObjectByType<Fog>();
            if (gloomFog != null)
            {
                var fogView = gloomFog.GetComponent<PhotonView>();
                if (fogView != null)
                {
                    fogView.RPC("RPCA_SyncFog", RpcTarget.All, gloomFog.fogHeight);
                }
            }

            var dayNight = DayNightManager.instance;
            if (dayNight != null)
            {
                var dayNightView = dayNight.GetComponent<PhotonView>();
                if (dayNightView != null)
                {
                    dayNightView.RPC("RPCA_SyncTime", RpcTarget.All, dayNight.dayCount, dayNight.timeOfDay);
                }
            }

            // Pause and resume run their side effects in mirror order. When resuming, the flare
            // ring and fanfare stop before players are restored, and arrow shooters re-arm only
            // after the grace delay so returning players aren't hit at once.
            if (pausing)
            {
                LogGloomFieldHeights("pause start");
                StartCoroutine(RebroadcastLavaWhilePaused());
                SetArrowShootersPaused(true);
                ClearOrbFogForTimeout();
                PauseMovePlayersToSafety();
                StartTimeoutFlareRing();
                StartTimeoutFanfare();
                BumpStat(statTimeout);
            }
            else
            {
                StopTimeoutFlareRing();
                StopTimeoutFanfare();
                ResumeRestorePlayersFromSafety();
                StartCoroutine(RearmArrowShootersAfterDelay(1.5f));
                LogGloomFieldHeights("pause end");
            }

            UpdatePauseBanner(pausing);
            LogInfoIfEnabled(pausing
                ? "[GamePause] Paused: timer, fog, day/night frozen and players moved to the entry campfire for all players."
                : "[GamePause] Resumed: players restored to their pre-pause positions/state.");
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled("[GamePause] Failed to toggle pause: " + ex.Message);
        }

        return IsGamePaused;
    }

    /// <summary>
    /// Builds the pause file path from the expedition prefix. A prefix "Run3" gives
    /// "Run3-pause.peaksave.json" in the save directory, and a blank prefix gives
    /// "PauseState-pause.peaksave.json".
    /// </summary>
    private string GetPauseFilePath()
    {
        var prefix = GetOrCreateCurrentExpeditionPrefix();
        var fileName = (string.IsNullOrWhiteSpace(prefix) ? "PauseState" : prefix) + "-pause.peaksave.json";
        return Path.Combine(saveDirectory, fileName);
    }

    /// <summary>
    /// Captures run metadata, fog state and all players into one envelope, then sets the player
    /// count from the captured list. The save name falls back to "PauseState" only when the prefix
    /// is null.
    /// </summary>
    private SaveEnvelope CapturePauseSnapshot()
    {
        CaptureRunMetadata(out var runDay, out var runTime, out var runTimerActive,
            out var timeOfDay, out var inGameTime,
            out var fogProgress, out var fogId, out var fogSize, out var fogArrived, out var fogMoving, out var fogWaitTime,
            out var gloomFogHeight);

        var envelope = new SaveEnvelope
        {
            metadata = new SaveMetadata
            {
                saveName = (GetOrCreateCurrentExpeditionPrefix() ?? "PauseState") + "-pause",
                savedAtUtc = DateTime.UtcNow,
                runDay = runDay,
                runTimeSeconds = runTime,
                runTimerActive = runTimerActive,
                timeOfDay = timeOfDay,
                inGameTime = inGameTime,
                fogProgressPercent = fogProgress,
                fogCurrentID = fogId,
                fogCurrentSize = fogSize,
                fogHasArrived = fogArrived,
                fogIsMoving = fogMoving,
                fogCurrentWaitTime = fogWaitTime,
                gloomFogHeight = gloomFogHeight,
                expeditionName = GetOrCreateCurrentExpeditionPrefix(),
                gameBuildVersion = Application.version
            }
        };

        CapturePlayers(envelope.players, null);
        envelope.metadata.playerCount = envelope.players.Count;
        return envelope;
    }

    /// <summary>
    /// Moves a character by the same rule as a swap: an owned view gets WarpPlayerRPC sent to all,
    /// otherwise the transform is set directly. It logs the target with two decimals. A null
    /// character is ignored.
    /// </summary>
    private void WarpCharacterTo(Character character, Vector3 position, string playerNameForLog)
    {
        if (character == null)
        {
            return;
        }

        var characterView = GetPhotonView(character);
        var owner = characterView != null ? characterView.Owner : null;
        if (characterView != null && owner != null)
        {
            characterView.RPC("WarpPlayerRPC", RpcTarget.All, position, false);
        }
        else
        {
            character.transform.position = position;
        }

        LogInfoIfEnabled(string.Format("[GamePause] Warped '{0}' to {1:F2}.", playerNameForLog, position));
    }

    /// <summary>
    /// Returns true only when a map handler exists and reports the Peak biome; any exception counts
    /// as false.
    /// </summary>
    private static bool IsCurrentBiomeCitadel()
    {
        try
        {
            var mapHandler = UnityEngine.Object.FindFirstObjectByType<MapHandler>();
            return mapHandler != null && mapHandler.GetCurrentBiome() == Biome.BiomeType.Peak;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Clears the Hot status for living players. The status type is resolved by name at runtime,
    /// case-insensitively, so if no such member exists nothing happens. Values at or below 0.01 are
    /// left alone. A failure for one player is swallowed, so the others are still processed.
    /// </summary>
    private static void ClearHotStatusForPause(Player[] players)
    {
        if (players == null || !Enum.TryParse<CharacterAfflictions.STATUSTYPE>("Hot", true, out var hotType))
        {
            return;
        }

        foreach (var player in players)
        {
            var c = player != null ? player.character : null;
            if (c == null || c.data == null || c.data.dead || c.refs == null || c.refs.afflictions == null)
            {
                continue;
            }

            try
            {
                if (c.refs.afflictions.GetCurrentStatus(hotType) > 0.01f)
                {
                    c.refs.afflictions.SetStatus(hotType, 0f, false);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Clears Hunger in the same way as Hot. Any value above 0.01 is zeroed, but only values above
    /// 0.05 are logged: 0.03 is cleared silently, while 0.2 is cleared and logged.
    /// </summary>
    private static void ClearHungerForPause(Player[] players)
    {
        if (players == null || !Enum.TryParse<CharacterAfflictions.STATUSTYPE>("Hunger", true, out var hungerType))
        {
            return;
        }

        foreach (var player in players)
        {
            var c = player != null ? player.character : null;
            if (c == null || c.data == null || c.data.dead || c.refs == null || c.refs.afflictions == null)
            {
                continue;
            }

            try
            {
                var hunger = c.refs.afflictions.GetCurrentStatus(hungerType);
                if (hunger > 0.01f)
                {
                    if (hunger > 0.05f)
                    {
                        LogInfoIfEnabled(string.Format("[GamePause] Hunger of '{0}' held at zero for the Timeout (was {1:F3}).", c.characterName, hunger));
                    }

                    c.refs.afflictions.SetStatus(hungerType, 0f, false);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Chooses where to park players. It keeps the entry spawn outside the Peak biome, when no safe
    /// zones exist, or when a lit non-candle zone covers the spawn. A zone covers it within max(3,
    /// radius / 2): 5 m for a radius of 10, and 3 m for a radius of 4. Otherwise it picks the lit
    /// zone nearest the local character, or nearest the spawn when there is none. Any exception
    /// falls back to the spawn.
    /// </summary>
    private static Vector3 PreferLitGloomSafeZone(Vector3 entrySpawn)
    {
        try
        {
            if (GloomSafeZone.ALL_GLOOM_SAFE_ZONES.Count == 0 || !IsCurrentBiomeCitadel())
            {
                return entrySpawn;
            }

            GloomSafeZone nearestLit = null;
            var nearestDistance = float.MaxValue;
            var reference = Character.localCharacter != null ? Character.localCharacter.Center : entrySpawn;

            foreach (var zone in GloomSafeZone.ALL_GLOOM_SAFE_ZONES)
            {
                if (zone == null || !zone.isLit || zone.isCandle)
                {
                    continue;
                }

                if (Vector3.Distance(zone.transform.position, entrySpawn) <= Mathf.Max(3f, zone.statusProtectionRadius * 0.5f))
                {
                    return entrySpawn;
                }

                var distance = Vector3.Distance(zone.transform.position, reference);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestLit = zone;
                }
            }

            // With no lit zone anywhere, it tries to relight the entry campfire and still parks
            // players at the spawn.
            if (nearestLit == null)
            {
                TryRelightEntryCampfireForPause(entrySpawn);
                return entrySpawn;
            }

            // Players are placed 2 m along world +x from the zone center rather than on top of it.
            var parked = nearestLit.transform.position + Vector3.right * 2f;
            LogInfoIfEnabled(string.Format(
                "[GamePause] Entry campfire isn't lit (no Gloom protection) - parking players at lit safe zone '{0}' ({1:F0}m from the host, protection radius {2:F1}) instead.",
                nearestLit.name, nearestDistance, nearestLit.statusProtectionRadius));
            return parked;
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled("[GamePause] Lit safe-zone lookup failed, using the entry campfire: " + ex.Message);
            return entrySpawn;
        }
    }

    /// <summary>
    /// Works only inside a Photon room. It finds the nearest non-candle safe zone, lit or not,
    /// closer to the spawn than the pickup-block radius. It then relights that zone's campfire only
    /// if the campfire is in the Spent state. Anything else logs a warning and leaves the fire as
    /// it is.
    /// </summary>
    private static void TryRelightEntryCampfireForPause(Vector3 entrySpawn)
    {
        try
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            GloomSafeZone entryZone = null;
            var nearest = TimeoutPickupBlockRadius;
            foreach (var zone in GloomSafeZone.ALL_GLOOM_SAFE_ZONES)
            {
                if (zone == null || zone.isCandle)
                {
                    continue;
                }

                var distance = Vector3.Distance(zone.transform.position, entrySpawn);
                if (distance < nearest)
                {
                    nearest = distance;
                    entryZone = zone;
                }
            }

            var campfire = entryZone != null ? entryZone.GetComponent<Campfire>() : null;
            if (campfire == null || campfire.state != Campfire.FireState.Extinguished)
            {
                LogWarningIfEnabled("[GamePause] Entry campfire isn't lit and couldn't be relit (no Spent campfire safe zone within 25m of the entry spawn) - players parked there will NOT be protected from the Gloom.");
                return;
            }

            var campfireView = campfire.GetComponent<PhotonView>();
            if (campfireView == null)
            {
                return;
            }

            // The light RPC is sent as buffered so clients joining during the Timeout also see the
            // fire lit. The campfire is remembered so it can be put back to Spent afterwards.
            campfireView.RPC("Light_Rpc", RpcTarget.AllBuffered, false, 0f);
            _pauseRelitCampfire = campfire;
            LogInfoIfEnabled(string.Format(
                "[GamePause] Entry campfire '{0}' was Spent (no Gloom protection) - relit it for the Timeout via Light_Rpc (protection radius {1:F1}, {2:F1}m from the spawn point).",
                campfire.name, entryZone.statusProtectionRadius, nearest));
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled("[GamePause] Relighting the entry campfire failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Clears the remembered campfire before doing anything else, so a second call does nothing
    /// even if the RPC below throws. The buffered extinguish is sent only inside a room.
    /// </summary>
    private static void ExtinguishPauseRelitCampfire()
    {
        var campfire = _pauseRelitCampfire;
        _pauseRelitCampfire = null;
        if (campfire == null)
        {
            return;
        }

        try
        {
            var view = campfire.GetComponent<PhotonView>();
            if (view != null && PhotonNetwork.InRoom)
            {
                view.RPC("Extinguish_Rpc", RpcTarget.AllBuffered);
                LogInfoIfEnabled("[GamePause] Put entry campfire '" + campfire.name + "' back to Spent (Extinguish_Rpc).");
            }
        }
        catch (Exception ex)
        {
            LogWarningIfEnabled("[GamePause] Extinguishing the relit campfire failed: " + ex.Message);
        }
    }

    private static void SetMagicBeanVineCurrentLength(MagicBeanVine vine, float value)
    {
        SetFloatFieldValue(vine, MagicBeanVineCurrentLengthField, UnityEngine.Mathf.Max(0f, value));
    }
    private static bool GetCloudFungusAlreadyBroke(CloudFungus fungus)
    {
        return GetBoolFieldValue(fungus, CloudFungusAlreadyBrokeField, false);
    }
    private static float GetCloudFungusTimeAlive(CloudFungus fungus)
    {
        return GetFloatFieldValue(fungus, CloudFungusTimeAliveField, 0f);
    }
    private static void SetCloudFungusAlreadyBroke(CloudFungus fungus, bool value)
    {
        SetBoolFieldValue(fungus, CloudFungusAlreadyBrokeField, value);
    }
    private static void SetCloudFungusTimeAlive(CloudFungus fungus, float value)
    {
        SetFloatFieldValue(fungus, CloudFungusTimeAliveField, UnityEngine.Mathf.Max(0f, value));
    }
    private static float[] GetCheckpointStatuses(CheckpointFlag flag)
    {
        if (flag == null)
        {
            return Array.Empty<float>();
        }
        if (CheckpointFlagStatusesField != null)
        {
            try
            {
                object value = CheckpointFlagStatusesField.GetValue(flag);
                if (value is float[] floatArray && floatArray != null)
                {
                    return floatArray;
                }
            }
            catch
            {
            }
        }
        return Array.Empty<float>();
    }
    private static void SetCheckpointStatuses(CheckpointFlag flag, float[] statuses)
    {
        if (flag == null || CheckpointFlagStatusesField == null || statuses == null)
        {
            return;
        }
        try
        {
            CheckpointFlagStatusesField.SetValue(flag, statuses);
        }
        catch
        {
        }
    }
    private static Character? GetCheckpointPlanter(CheckpointFlag flag)
    {
        if (flag == null)
        {
            return null;
        }
        if (CheckpointFlagPlanterField != null)
        {
            try
            {
                object? value = CheckpointFlagPlanterField.GetValue(flag);
                return value is Character ch ? ch : null;
            }
            catch
            {
                return null;
            }
        }
        return null;
    }
    private static void SetCheckpointPlanter(CheckpointFlag flag, Character? planter)
    {
        if (flag == null || CheckpointFlagPlanterField == null)
        {
            return;
        }
        try
        {
            CheckpointFlagPlanterField.SetValue(flag, planter);
        }
        catch
        {
        }
    }
    private static int GetMirageLuggageVisualState(MirageLuggage mirage)
    {
        if (mirage == null)
        {
            return 0;
        }
        Renderer[]? renderers = null;
        if (MirageLuggageRenderersField != null)
        {
            try
            {
                renderers = MirageLuggageRenderersField.GetValue(mirage) as Renderer[];
            }
            catch
            {
            }
        }
        if (renderers == null || renderers.Length == 0)
        {
            return mirage.gameObject.activeSelf ? 1 : 0;
        }
        foreach (Renderer renderer in renderers)
        {
            if (!(renderer == null) && renderer.enabled)
            {
                return 1;
            }
        }
        return 0;
    }
    private static float GetFloatFieldValue(object? target, FieldInfo? field, float fallback)
    {
        if (target == null || field == null)
        {
            return fallback;
        }
        try
        {
            object raw = field.GetValue(target);
            if (raw is float value)
            {
                return value;
            }
            if (raw is int value4)
            {
                return (float)value4;
            }
        }
        catch
        {
        }
        return fallback;
    }
    private static bool GetBoolFieldValue(object? target, FieldInfo? field, bool fallback)
    {
        if (target == null || field == null)
        {
            return fallback;
        }
        try
        {
            object raw = field.GetValue(target);
            if (raw is bool value)
            {
                return value;
            }
        }
        catch
        {
        }
        return fallback;
    }
    private static void SetFloatFieldValue(object? target, FieldInfo? field, float value)
    {
        if (target == null || field == null)
        {
            return;
        }
        try
        {
            field.SetValue(target, value);
        }
        catch
        {
        }
    }
    private static void SetBoolFieldValue(object? target, FieldInfo? field, bool value)
    {
        if (target == null || field == null)
        {
            return;
        }
        try
        {
            field.SetValue(target, value);
        }
        catch
        {
        }
    }
    private static bool IsGroundRopeShooterCandidate(RopeShooter? ropeShooter)
    {
        if (ropeShooter == null)
        {
            return false;
        }
        if (!ropeShooter.gameObject.activeInHierarchy)
        {
            return false;
        }
        if (ropeShooter.item != null)
        {
            return IsGroundItemCandidate(((ItemComponent)ropeShooter).item);
        }
        Transform transform = ropeShooter.transform;
        if (transform == null)
        {
            return false;
        }
        if (transform.GetComponentInParent<Player>() != null || transform.GetComponentInParent<global::Character>() != null)
        {
            return false;
        }
        Scene scene = transform.gameObject.scene;
        Scene val = scene;
        return val.IsValid();
    }
    private static Campfire[] FindNonSegmentCampfires(List<Campfire>? prescannedCampfires)
    {
        Campfire[] allCampfires = prescannedCampfires?.ToArray() ?? Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None);
        if (allCampfires.Length == 0)
        {
            return Array.Empty<Campfire>();
        }
        HashSet<Campfire> segmentCampfires = GetSegmentCampfires();
        return [.. allCampfires.Where(campfire => campfire != null && !segmentCampfires.Contains(campfire))];
    }
    private static HashSet<Campfire> GetSegmentCampfires()
    {
        HashSet<Campfire> campfires = new HashSet<Campfire>();
        MapHandler? mapHandler = Object.FindFirstObjectByType<MapHandler>();
        if (mapHandler == null || mapHandler.segments == null)
        {
            return campfires;
        }
        for (int i = 0; i < mapHandler.segments.Length; i++)
        {
            MapHandler.MapSegment? segment = mapHandler.segments[i];
            if (segment != null && !(segment.segmentCampfire == null))
            {
                Campfire? campfire = segment.segmentCampfire.GetComponentInChildren<Campfire>(true);
                if (campfire != null)
                {
                    campfires.Add(campfire);
                }
            }
        }
        return campfires;
    }
    private static WobbleSpinBounce[] FindBounceFungusObjects(List<WobbleSpinBounce>? prescannedWobbleSpinBounces)
    {
        WobbleSpinBounce[] allBounceObjects = prescannedWobbleSpinBounces?.ToArray() ?? Object.FindObjectsByType<WobbleSpinBounce>(FindObjectsSortMode.None);
        if (allBounceObjects.Length == 0)
        {
            return Array.Empty<WobbleSpinBounce>();
        }
        return [.. allBounceObjects.Where(IsBounceFungusCandidate)];
    }
    private static bool IsBounceFungusCandidate(WobbleSpinBounce? component)
    {
        if (component == null || !component.gameObject.activeInHierarchy)
        {
            return false;
        }
        Transform transform = component.transform;
        if (transform == null)
        {
            return false;
        }
        Scene scene = transform.gameObject.scene;
        Scene val = scene;
        if (!val.IsValid())
        {
            return false;
        }
        if (transform.GetComponentInParent<Player>() != null || transform.GetComponentInParent<global::Character>() != null)
        {
            return false;
        }
        string name = NormalizeObjectName(component.name);
        if (!string.IsNullOrWhiteSpace(name) && (name.IndexOf("fung", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("bounce", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("mushroom", StringComparison.OrdinalIgnoreCase) >= 0))
        {
            return true;
        }
        return component.GetComponent<PhotonView>() != null;
    }
    private static int GetChainLauncherAmmo(RopeShooter? ropeShooter)
    {
        if (ropeShooter == null)
        {
            return 0;
        }
        try
        {
            object raw;
            if (RopeShooterAmmoProperty != null)
            {
                raw = RopeShooterAmmoProperty.GetValue(ropeShooter, null);
                if (raw is int ammo)
                {
                    return Mathf.Max(0, ammo);
                }
            }
        }
        catch
        {
        }
        if (ropeShooter.item != null && ItemTotalUsesField != null)
        {
            try
            {
                object raw2 = ItemTotalUsesField.GetValue(((ItemComponent)ropeShooter).item);
                if (raw2 is int props)
                {
                    return Mathf.Max(0, props);
                }
            }
            catch
            {
            }
        }
        return 0;
    }
    private static void SetChainLauncherAmmo(RopeShooter? ropeShooter, int ammo)
    {
        if (ropeShooter == null)
        {
            return;
        }
        int clampedAmmo = Mathf.Max(0, ammo);
        bool itemDataWritten = false;
        try
        {
            if (RopeShooterAmmoProperty != null && RopeShooterAmmoProperty.CanWrite)
            {
                RopeShooterAmmoProperty.SetValue(ropeShooter, clampedAmmo, null);
                itemDataWritten = true;
            }
        }
        catch
        {
        }
        if (!itemDataWritten && ropeShooter.item != null && ItemTotalUsesField != null)
        {
            try
            {
                ItemTotalUsesField.SetValue(((ItemComponent)ropeShooter).item, clampedAmmo);
            }
            catch
            {
            }
        }
    }

    private static string NormalizeSaveDisplayName(string? value)
    {
        string normalized = string.IsNullOrWhiteSpace(value) ? "Save" : value!.Trim();
        if (normalized.Length > 64)
        {
            normalized = normalized.Substring(0, 64).Trim();
        }
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            return normalized;
        }
        return "Save";
    }

    private string BuildUniqueSavePath(string saveName)
    {
        string baseFileName = SanitizeFileName(saveName);
        if (string.IsNullOrWhiteSpace(baseFileName))
        {
            baseFileName = "save";
        }
        string candidatePath = Path.Combine(saveDirectory, baseFileName + ".peaksave.json");
        int suffix = 2;
        while (File.Exists(candidatePath) && suffix < 10000)
        {
            candidatePath = Path.Combine(saveDirectory, $"{baseFileName}_{suffix}.peaksave.json");
            suffix++;
        }
        return candidatePath;
    }

    private string GetOrCreateCurrentExpeditionPrefix()
    {
        Guid currentRunId = Guid.Empty;
        try
        {
            RunManager? runManager = RunManager.Instance;
            if (runManager != null)
            {
                currentRunId = runManager.RunId;
            }
        }
        catch
        {

        }

        if (expeditionRunIdSyncPending)
        {
            if (currentRunId != Guid.Empty)
            {
                lastExpeditionRunId = currentRunId;
                expeditionRunIdSyncPending = false;
                if (enableLogs) Logger.LogInfo($"[Expedition] Synced run id after load: {currentRunId}");
            }
            return currentExpeditionPrefix;
        }

        bool expeditionChanged = currentRunId != Guid.Empty && currentRunId != lastExpeditionRunId;
        if (string.IsNullOrEmpty(currentExpeditionPrefix) || expeditionChanged)
        {
            currentExpeditionPrefix = GenerateExpeditionPrefix();
            lastExpeditionRunId = currentRunId;
            if (enableLogs) Logger.LogInfo($"[Expedition] New expedition started: {currentExpeditionPrefix}");
        }
        return currentExpeditionPrefix;
    }

    internal string UiPeekCurrentExpeditionPrefix() => currentExpeditionPrefix;

    internal string? UiPeekLastLoadedSavePath() => lastLoadedSaveFullPath;

    private string ExpeditionNotesPath => Path.Combine(saveDirectory, "ExpeditionNotes.json");

    private void EnsureExpeditionNotesLoaded()
    {
        lock (expeditionNotesLock)
        {
            if (expeditionNotes != null)
            {
                return;
            }
            expeditionNotes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!string.IsNullOrEmpty(saveDirectory) && File.Exists(ExpeditionNotesPath))
                {
                    string json = File.ReadAllText(ExpeditionNotesPath);
                    Dictionary<string, string>? loaded = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                    if (loaded != null)
                    {
                        foreach (KeyValuePair<string, string> kvp in loaded)
                        {
                            if (!string.IsNullOrEmpty(kvp.Key) && !string.IsNullOrWhiteSpace(kvp.Value))
                            {
                                expeditionNotes[kvp.Key] = kvp.Value;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled("[ExpeditionNotes] Failed to load " + ExpeditionNotesPath + ": " + ex.Message);
            }
        }
    }

    internal string? UiGetExpeditionNote(string? prefix)
    {
        if (string.IsNullOrEmpty(prefix))
        {
            return null;
        }
        EnsureExpeditionNotesLoaded();
        lock (expeditionNotesLock)
        {
            return expeditionNotes.TryGetValue(prefix, out string? note) ? note : null;
        }
    }
}
