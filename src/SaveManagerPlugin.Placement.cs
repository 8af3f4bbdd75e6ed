/*
 * Decides where restored players land, tells the host which players are missing or still loading,
 * and polls the plugin's keys. A warp target is checked against terrain below the saved point and
 * may move to nearby ground, be flagged for placement at the host, or fall back to the segment
 * spawn; the host's final target is stored. Missing-player and waiting notices are built from the
 * Photon player list and throttled on unscaled time. Keys are read through an input backend found
 * by reflection: the new Input System first, then the legacy Input class. Other helpers map scene
 * names to level numbers and segments to indices, and check which level a save may load into.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Zorro.Core;
using ExitGames.Client.Photon;
using HarmonyLib;
using UI = UnityEngine.UI;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>Logs the live biome letters of the loaded segments next to the MapBaker BiomeIDs found
        /// at this level's index (modulo the level count), so a level order that does not match the biome
        /// ids shows up in the log.</summary>
        static void LogBiomeIdAlignmentDiagnostic(string sceneName, MapHandler handler)
        {
            // Diagnostic only: any failure, such as a missing MapBaker instance, is logged as a
            // warning and swallowed, so the caller continues.
            try
            {
                MapBaker baker = SingletonAsset<MapBaker>.Instance;
                // A scene not named Level_<n> yields -1, so nothing is logged for the airport or
                // other scenes.
                int index = ParseLevelNumber(sceneName) ?? -1;
                if (index < 0 || baker.BiomeIDs == null || baker.ScenePaths == null || baker.ScenePaths.Length == 0
                    || handler.biomes == null)
                {
                    return;
                }

                // The live segment order as letters.
                string segmentOrder = string.Concat(handler.biomes.Select(biome => biome.ToString()[0].ToString()));

                // Only this level's own slots: BiomeIDs is a flat list that wraps every ScenePaths entries.
                var matchingSlots = new List<string>();
                // Stepping by ScenePaths.Length visits index, index+n, index+2n and so on. For
                // example, index 2 with 5 scene paths and 12 BiomeIDs lists slots 2 and 7 only.
                for (int slot = index; slot < baker.BiomeIDs.Count; slot += baker.ScenePaths.Length)
                {
                    matchingSlots.Add(String.Format("[{0}]={1}", slot, baker.BiomeIDs[slot]));
                }

                // Routed through LogInfoIfEnabled rather than straight to the Logger.
                LogInfoIfEnabled(String.Format(
                    "[BiomeIDDiag] {0}: live biome letters '{1}', BiomeIDs at the same index modulo {2}: {3}.",
                    sceneName, segmentOrder, baker.ScenePaths.Length,
                    String.Join(" ", matchingSlots)));
            }
            catch (System.Exception ex)
            {
                LogWarningIfEnabled("[BiomeIDDiag] Failed: " + ex.Message);
            }
        }

        /// <summary>Probes the terrain below a position: true when walkable ground with a sufficient
        /// footprint lies within 6m below it. When physics can not answer (error), the check
        /// defaults to supported.</summary>
        bool HasSupportBeneath(Vector3 position)
        {
            try
            {
                // Pushes pending transform changes into physics, so the raycast sees objects moved
                // this frame at their new place.
                Physics.SyncTransforms();
                // The line starts 1m above the point, so ground slightly above the feet still
                // counts, and ends 6m below it. Only the terrain map layer is tested, and triggers
                // are ignored.
                RaycastHit hit = HelperFunctions.LineCheck(
                    position + Vector3.up * 1f,
                    position - Vector3.up * 6f,
                    HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);

                // Needs a hit, a surface normal with y above 0.5 (slopes steeper than 60 degrees
                // are rejected), and enough footprint at the hit point.
                return (bool)hit.transform &&
                    hit.normal.y > 0.5f &&
                    HasSufficientFootprint(hit.point);
            }
            catch (System.Exception)
            {
                // An exception counts as supported, so callers keep the saved position instead of
                // relocating because of a physics failure.
                return true;
            }
        }

        /// <summary>The current map segment's spawn point (reconnect spawn marker, else its campfire) -
        /// the last-resort host position when nothing near the saved position is ground.</summary>
        static bool TryGetSegmentSafeSpawn(out Vector3 spawn)
        {
            // Set before the try, so the out value is defined on every false return, including
            // after an exception.
            spawn = Vector3.zero;
            try
            {
                var segment = MapHandler.CurrentMapSegment;
                if (segment == null) return false;
                // The reconnect spawn marker wins over the campfire when both exist.
                if (segment.reconnectSpawnPos != null)
                {
                    spawn = segment.reconnectSpawnPos.position;
                    return true;
                }
                var campfire = segment.segmentCampfire;
                if (campfire != null)
                {
                    // Lifted 2m above the campfire transform rather than placed at its origin.
                    spawn = campfire.transform.position + Vector3.up * 2f;
                    return true;
                }
            }
            catch (System.Exception) { }
            // No segment, no marker and no campfire, or any exception, all end here with spawn
            // left at zero.
            return false;
        }

        /// <summary>The position a player is warped to: the saved position when it is backed by ground,
        /// otherwise nearby ground; non-hosts without nearby ground are placed next to the host, the host
        /// falls back to the segment spawn point. Records the host's final target.</summary>
        Vector3 ResolveWarpTarget(Vector3 saved, string playerName, bool isHost)
        {
            // Starts as the saved point. Each branch below may replace it, and whatever remains is
            // returned.
            Vector3 target = saved;

            // Ground-item geometry correction: move to the nearest safe ground around the saved position.
            bool movedToGround = false;
            // When the ground-item geometry correction flag is set, every player is first moved to
            // nearby safe ground. A success sets movedToGround, which skips the support check
            // below.
            if (_groundItemGeometryCorrectionNeeded && TryFindSafePlayerPosition(saved, playerName, out Vector3 geometryCorrection))
            {
                target = geometryCorrection;
                movedToGround = true;
            }

            // Nothing under the saved point on this map layout: nearby ground, else the host or the spawn point.
            if (!movedToGround && _placeOthersAtHost && !HasSupportBeneath(saved))
            {
                // Reached only when placement at the host is enabled and nothing supports the
                // saved point. Nearby ground is tried first, for the host and others alike.
                if (TryFindSafePlayerPosition(saved, playerName, out Vector3 airGround))
                {
                    target = airGround;
                    Logger.LogInfo(String.Format(
                        "[WarpSafety] '{0}': nothing under the saved position {1:F2} on this map layout - moved to nearby ground at {2:F2}.",
                        playerName, saved, target));
                }
                else if (!isHost)
                {
                    // HashSet.Add returns false for a name already recorded, so the warning is
                    // logged once per player. The returned target stays the saved point for this
                    // player.
                    if (_placeAtHostNames.Add(playerName))
                    {
                        Logger.LogWarning(String.Format(
                            "[WarpSafety] '{0}': nothing under the saved position {1:F2} and no ground nearby - they will be placed next to the host instead.",
                            playerName, saved));
                    }
                }
                else
                {
                    if (TryGetSegmentSafeSpawn(out Vector3 spawn))
                    {
                        target = spawn;
                        Logger.LogWarning(String.Format(
                            "[WarpSafety] '{0}': nothing under the saved position {1:F2} and no ground nearby - using the segment spawn point {2:F2}.",
                            playerName, saved, target));
                        // The toast appears once until the flag is reset, while the log line is
                        // written every time.
                        if (!_campfireFallbackToastShown)
                        {
                            _campfireFallbackToastShown = true;
                            ShowToast("No ground at the saved position (this map layout differs from the save). Placed at the segment's spawn point instead - if fog is near, use Timeout.",
                                new Color(1f, 0.6f, 0.2f),
                                14f);
                        }
                    }
                    else
                    {
                        // With neither ground nor a spawn point, the host keeps the unsupported
                        // saved point.
                        Logger.LogWarning(String.Format(
                            "[WarpSafety] '{0}': nothing under the saved position {1:F2} and no safe spawn point could be found - using the saved position anyway.",
                            playerName, saved));
                    }
                }
            }

            // Stored only for the host, and after all fallbacks, so it holds the position actually
            // returned.
            if (isHost)
            {
                _hostWarpTarget = target;
            }

            return target;
        }

        /// <summary>"A, B and C" - an empty string for no names.</summary>
        static string JoinNamesWithAnd(List<string> names)
        {
            // For example, [A, B, C] gives "A, B" plus " and C", that is "A, B and C"; [A, B]
            // gives "A and B".
            if (names.Count > 1)
            {
                return String.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
            }
            // A single name is returned as is, and an empty list gives an empty string. A null
            // list throws.
            return names.Count == 1 ? names[0] : String.Empty;
        }

        /// <summary>A player name that can not open or close rich-text tags.</summary>
        static string SafeRichName(string name)
        {
            // Null becomes empty, and angle brackets become look-alike guillemets, so a name such
            // as <b> can not start a TextMeshPro tag inside the colour markup around it.
            return (name ?? String.Empty).Replace("<", "‹").Replace(">", "›");
        }

        /// <summary>Toasts the saved players that are not in the room, listing everyone the save expects
        /// with the missing ones in red. At most once every 5 seconds.</summary>
        void ShowMissingPlayersNotice(List<PlayerSnapshot> savedPlayers)
        {
            try
            {
                // The 5-second throttle uses unscaled time, so it still counts while the game is
                // paused or slowed. The timestamp is updated only when a toast is actually shown
                // below.
                if (savedPlayers == null || savedPlayers.Count == 0 || Time.unscaledTime - _lastMissingPlayersNoticeAt < 5f) return;

                var expected = new List<string>();
                var missing = new List<string>();
                foreach (PlayerSnapshot snap in savedPlayers)
                {
                    // Skips null snapshots, blank names and repeated names, so two snapshots with
                    // the same name count once.
                    if (snap == null || String.IsNullOrWhiteSpace(snap.playerName) || expected.Contains(snap.playerName)) continue;
                    expected.Add(snap.playerName);
                    // A saved player counts as present when a room player has the same non-empty
                    // user id or the same nickname. Both comparisons are ordinal, so a nickname
                    // that differs only in case counts as missing.
                    bool present = PhotonNetwork.PlayerList.Any(player => player != null &&
                        ((!String.IsNullOrEmpty(snap.userId) && String.Equals(player.UserId, snap.userId, StringComparison.Ordinal))
                         || String.Equals(player.NickName, snap.playerName, StringComparison.Ordinal)));
                    if (!present) missing.Add(snap.playerName);
                }

                // When everyone is present there is no toast and the throttle timestamp is
                // untouched, so the next call checks again at once.
                if (missing.Count == 0) return;

                // Missing names are red inside the full expected list. For example, expected A, B,
                // C with B missing gives "A, <red>B</red> and C".
                string expectedText = JoinNamesWithAnd(expected
                    .Select(n => missing.Contains(n) ? "<color=#FF4040>" + SafeRichName(n) + "</color>" : SafeRichName(n))
                    .ToList());
                string missingText = JoinNamesWithAnd(missing
                    .Select(n => "<color=#FF4040>" + SafeRichName(n) + "</color>")
                    .ToList());
                _lastMissingPlayersNoticeAt = Time.unscaledTime;
                Logger.LogInfo("[Players] Save expects: " + String.Join(", ", expected) + ". Missing from the game: " + String.Join(", ", missing) + ".");
                // The verb agrees with the count: "is" for one missing player, "are" otherwise.
                ShowToast("Players expected: " + expectedText + ". " + missingText + " " + (missing.Count == 1 ? "is" : "are") + " missing.",
                    Color.yellow, 15f);
            }
            catch (System.Exception ex)
            {
                // Any failure is only logged, so the caller is never interrupted.
                Logger.LogWarning("[Players] Could not check for missing players: " + ex.Message);
            }
        }

        /// <summary>Nick names of the remote players in the room that have no character yet.</summary>
        List<string> GetPlayersWithoutCharacter()
        {
            var names = new List<string>();
            // The local player is skipped. A remote player counts as waiting when
            // FindCharacterForPhotonPlayer returns null for them.
            foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
            {
                if (player != null && !player.IsLocal && FindCharacterForPhotonPlayer(player) == null)
                {
                    names.Add(player.NickName);
                }
            }
            return names;
        }

        /// <summary>Checks which connected players have no character yet and shows the waiting notice
        /// for them.</summary>
        System.Collections.IEnumerator WaitForAllConnectedCharactersRoutine(float timeoutSeconds)
        {
            // Stays null if the lookup throws, which skips the notice.
            List<string> waitingFor = null;
            try
            {
                waitingFor = GetPlayersWithoutCharacter();
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning("[Waiting] Could not check connected players: " + ex.Message);
            }

            // A notice starts only when someone is waiting. This routine ends right after the
            // single check, and WaitingNoticeRoutine carries the notice from there.
            if (waitingFor != null && waitingFor.Count > 0)
            {
                StartWaitingNotice(waitingFor);
            }
            yield break;
        }

        string BuildWaitingNoticeText(List<string> names)
        {
            // Names are joined with commas, not "and". The dismiss key is read when the text is
            // built, so a later rebind is not reflected in text already built.
            return "Waiting for " + String.Join(", ", names) + " to join... (press " + UiGetWaitingContinueKey() + " to dismiss)";
        }

        void StartWaitingNotice(List<string> names)
        {
            // A second call while a notice runs is ignored, so only one WaitingNoticeRoutine is
            // active and the first name list stays.
            if (_waitingNoticeActive) return;

            // Cleared before the routine starts, so a continue press from an earlier notice can
            // not end this one at once.
            _waitingContinueRequested = false;
            _waitingNoticeActive = true;
            // Copied, so later changes to the caller's list do not alter the notice.
            _waitingNoticeNames = new List<string>(names);
            _waitingNoticeText = BuildWaitingNoticeText(names);
            Logger.LogInfo("[Waiting] Notice shown: waiting for " + String.Join(", ", names) + " (dismiss key: " + UiGetWaitingContinueKey() + ").");
            StartCoroutine(WaitingNoticeRoutine());
        }

        internal string UiGetWaitingContinueKey()
        {
            // A missing or blank config falls back to C. Stored values are also trimmed on read.
            return waitingContinueKey != null && !String.IsNullOrWhiteSpace(waitingContinueKey.Value) ? waitingContinueKey.Value.Trim() : "C";
        }

        internal void UiSetWaitingContinueKey(string value)
        {
            if (waitingContinueKey != null && !String.IsNullOrWhiteSpace(value))
            {
                // Blank input is ignored, so the binding can not be cleared from the menu.
                waitingContinueKey.Value = value.Trim();
            }
        }

        internal string UiGetManualSaveKey()
        {
            // Falls back to G when the entry is missing or blank.
            return manualSaveKey != null && !String.IsNullOrWhiteSpace(manualSaveKey.Value) ? manualSaveKey.Value : "G";
        }

        internal void UiSetManualSaveKey(string value)
        {
            if (manualSaveKey != null && !String.IsNullOrWhiteSpace(value)) manualSaveKey.Value = value.Trim();
        }

        internal string UiGetTimeoutKey()
        {
            // Falls back to T when the entry is missing or blank.
            return timeoutKey != null && !String.IsNullOrWhiteSpace(timeoutKey.Value) ? timeoutKey.Value.Trim() : "T";
        }

        internal void UiSetTimeoutKey(string value)
        {
            if (timeoutKey != null && !String.IsNullOrWhiteSpace(value)) timeoutKey.Value = value.Trim();
        }

        internal bool UiGetManualSaveQuick()
        {
            return manualSaveIsQuick != null && manualSaveIsQuick.Value;
        }

        internal void UiSetManualSaveQuick(bool value)
        {
            if (manualSaveIsQuick != null) manualSaveIsQuick.Value = value;
        }

        // Overlay "Run timer" colour and size, from the settings menu - color is a color name or hex
        internal bool UiGetRunTimer()
        {
            return showRunTimer != null && showRunTimer.Value;
        }

        internal void UiSetRunTimer(bool value)
        {
            if (showRunTimer != null) showRunTimer.Value = value;
        }

        internal string UiGetRunTimerColor()
        {
            // White when unset. The stored text is turned into a colour by ResolveRunTimerColor.
            return runTimerColor != null && !String.IsNullOrWhiteSpace(runTimerColor.Value) ? runTimerColor.Value : "White";
        }

        internal void UiSetRunTimerColor(string value)
        {
            if (runTimerColor != null && !String.IsNullOrWhiteSpace(value)) runTimerColor.Value = value;
        }

        internal int UiGetRunTimerSize()
        {
            // Clamped on read as well as on write, so a hand-edited 20 reads as 50 and 900 reads
            // as 500. A missing entry reads as 100.
            return Mathf.Clamp(runTimerSizePercent != null ? runTimerSizePercent.Value : 100, 50, 500);
        }

        internal void UiSetRunTimerSize(int value)
        {
            if (runTimerSizePercent != null) runTimerSizePercent.Value = Mathf.Clamp(value, 50, 500);
        }

        /// <summary>The timer's size as the clock's localScale multiplier (50..500%).</summary>
        internal float UiGetRunTimerScale()
        {
            // For example, 150 percent gives a scale of 1.5, and the minimum of 50 gives 0.5.
            return UiGetRunTimerSize() / 100f;
        }

        /// <summary>Resolves the config colour to a Unity color: a named colour or a hex code (#RRGGBB /
        /// RRGGBB) in ordinary RGB - shown at full opacity, the timer has no transparency option.</summary>
        internal Color ResolveRunTimerColor()
        {
            // Trimmed, then lower-cased only for the name lookup. Unknown text passes to the hex
            // parser unchanged.
            string raw = (UiGetRunTimerColor() ?? String.Empty).Trim();
            // A name maps to its hex so the alpha override below applies uniformly.
            string hex;
            switch (raw.ToLowerInvariant())
            {
                case "red": hex = "#FF6B6B"; break;
                case "orange": hex = "#FFA64D"; break;
                case "yellow": hex = "#FFE066"; break;
                case "lime": hex = "#B5FF4D"; break;
                case "green": hex = "#6BFF8A"; break;
                case "cyan": hex = "#6BF0FF"; break;
                case "blue": hex = "#6BA8FF"; break;
                case "purple": hex = "#C08CFF"; break;
                case "pink": hex = "#FF9ED8"; break;
                case "white": hex = "#FFFFFF"; break;
                default: hex = raw; break;
            }

            Color parsed;
            // Tried as given first, then with a leading #, so bare RRGGBB works. For example,
            // "FFA64D" fails the first parse and succeeds as "#FFA64D".
            if (!String.IsNullOrEmpty(hex) &&
                (ColorUtility.TryParseHtmlString(hex, out parsed) ||
                 ColorUtility.TryParseHtmlString("#" + hex, out parsed)))
            {
                // Alpha is forced to 1 even when the text carried one, so #FF000080 still draws
                // opaque.
                return new Color(parsed.r, parsed.g, parsed.b, 1f);
            }

            // Text that parses neither way falls back to white.
            return Color.white;
        }

        // Timeout: the key toggles the game pause - host only, in a run, with no menu open (cursor locked)
        // and no text field focused. Never while typing a save name or capturing a key.
        void TickTimeoutKey()
        {
            try
            {
                // No Timeout while the save-name prompt is open or a key is being captured, so
                // that key can be typed or bound without pausing the game.
                if (ManualSavePrompt.IsOpen || _keyCaptureCallback != null) return;
                if (!IsKeyPressedThisFrame(UiGetTimeoutKey())) return;

                // The first failing condition sets the reason. The order only decides which reason
                // gets logged.
                string blocked = null;
                // Outside a Photon room the host condition is false, so it does not block.
                if (!UiIsRunActive()) blocked = "not in a run";
                else if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) blocked = "only the host can use Timeout";
                else if (showUi || Cursor.lockState != CursorLockMode.Locked)
                    blocked = "a menu is open (the cursor is free)";
                else
                {
                    var es = EventSystem.current;
                    GameObject typing = es != null ? es.currentSelectedGameObject : null;
                    if (typing != null && typing.GetComponent<TMP_InputField>() != null)
                        blocked = "typing in a text field";
                }

                if (blocked != null)
                {
                    // Ignored presses are logged at most once per 5 seconds of unscaled time, so
                    // repeated presses do not flood the log.
                    if (Time.unscaledTime - _timeoutKeyIgnoredLogged > 5f)
                    {
                        _timeoutKeyIgnoredLogged = Time.unscaledTime;
                        LogInfoIfEnabled("[TimeoutKey] Key pressed but ignored: " + blocked + ".");
                    }
                    return;
                }

                // Reached only when every guard passed.
                UiToggleGamePause();
            }
            catch (System.Exception ex)
            {
                LogWarningIfEnabled("[TimeoutKey] Key check failed: " + ex.Message);
            }
        }

        // The manual save key: a quick save, or the save naming prompt.
        void TickManualSaveKey()
        {
            try
            {
                // Same guards as the Timeout key, plus a busy check for loading or saving.
                if (ManualSavePrompt.IsOpen || _keyCaptureCallback != null) return;
                if (!IsKeyPressedThisFrame(UiGetManualSaveKey())) return;

                // Busy loading or saving is checked before the menu state, so a save in progress
                // is the reason reported.
                string blocked = null;
                if (!UiIsRunActive()) blocked = "not in a run";
                else if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) blocked = "only the host can save";
                else if (isLoading || isSaving) blocked = "busy loading or saving";
                else if (showUi || Cursor.lockState != CursorLockMode.Locked)
                    blocked = "a menu is open (the cursor is free)";
                else
                {
                    var es = EventSystem.current;
                    GameObject typing = es != null ? es.currentSelectedGameObject : null;
                    if (typing != null && typing.GetComponent<TMP_InputField>() != null)
                        blocked = "typing in a text field";
                }

                if (blocked != null)
                {
                    if (Time.unscaledTime - _manualSaveIgnoredLogged > 5f)
                    {
                        _manualSaveIgnoredLogged = Time.unscaledTime;
                        LogInfoIfEnabled("[ManualSave] Key pressed but ignored: " + blocked + ".");
                    }
                    return;
                }

                // CanSaveNow first, then the quick toggle decides quick save versus the naming prompt.
                if (!CanSaveNow(true)) return;

                // Quick mode saves at once with a short green toast. Otherwise the naming prompt
                // opens with a default file name, and the save runs from its confirm callback.
                if (manualSaveIsQuick != null && manualSaveIsQuick.Value)
                {
                    ShowToast("Manual Quick Save", new Color(0.45f, 0.85f, 0.45f), 3f);
                    UiQuickSave();
                    return;
                }

                ManualSavePrompt.Open(
                    UiBuildDefaultSaveFileName(),
                    name => { UiNamedSave(name); });
            }
            catch (System.Exception ex)
            {
                // Failures are only logged, so one bad frame does not stop later key checks.
                LogWarningIfEnabled("[ManualSave] Key check failed: " + ex.Message);
            }
        }

        // Key capture for the settings menu: after Begin, the next key pressed replaces the binding;
        // Escape cancels and passes null.
        internal void UiBeginKeyCapture(System.Action<string> onKey)
        {
            // A set callback blocks both the save and Timeout keys, and makes TickWaitingKeys hand
            // the next key pressed to it.
            _keyCaptureCallback = onKey;
        }

        internal void UiCancelKeyCapture()
        {
            // Clears the callback without invoking it, unlike Escape, which invokes it with null.
            _keyCaptureCallback = null;
        }


        void TickWaitingKeys()
        {
            try
            {
                // While capturing, the waiting continue key is not checked, so the pressed key is
                // used only for the binding.
                if (_keyCaptureCallback != null)
                {
                    if (IsKeyPressedThisFrame("Escape"))
                    {
                        // Cleared before invoking, so a callback that starts another capture is
                        // not wiped out afterwards.
                        var cancel = _keyCaptureCallback;
                        _keyCaptureCallback = null;
                        cancel(null);
                        return;
                    }
                    // Escape is checked first, so it can never be bound. If no key went down this
                    // frame, capture stays armed for the next frame.
                    if (TryCaptureKeyPress(out string captured))
                    {
                        var callback = _keyCaptureCallback;
                        _keyCaptureCallback = null;
                        callback(captured);
                    }
                    return;
                }

                // Only the first press per notice is recorded. WaitingNoticeRoutine reads the
                // flag.
                if (_waitingNoticeActive && !_waitingContinueRequested && IsKeyPressedThisFrame(UiGetWaitingContinueKey()))
                {
                    _waitingContinueRequested = true;
                    Logger.LogInfo("[Waiting] Continue key pressed.");
                }
            }
            catch (System.Exception ex)
            {
                LogWarningIfEnabled("[Waiting] Key check failed: " + ex.Message);
            }
        }

        // Backends, both looked up by reflection once: the new Input System's Keyboard and the legacy
        // Input.GetKeyDown.
        static void EnsureInputReflection()
        {
            // The lookup runs once per process. The flag is set before the attempt, so a failed
            // lookup is not repeated every frame.
            if (_inputReflectionChecked) return;
            _inputReflectionChecked = true;
            try
            {
                // With an assembly-qualified name, Type.GetType returns null when the Input System
                // assembly is absent, leaving those fields null.
                var keyboardType = Type.GetType("UnityEngine.InputSystem.Keyboard, Unity.InputSystem");
                _isKeyEnumType = Type.GetType("UnityEngine.InputSystem.Key, Unity.InputSystem");
                if (keyboardType != null && _isKeyEnumType != null)
                {
                    _isKeyboardCurrent = keyboardType.GetProperty("current",
                        BindingFlags.Public | BindingFlags.Static);
                    // get_Item taking a Key is the keyboard indexer, which returns the control for
                    // that key.
                    _isKeyboardIndexer = keyboardType.GetMethod("get_Item", new[] { _isKeyEnumType });
                    _isKeyboardAllKeys = keyboardType.GetProperty("allKeys",
                        BindingFlags.Public | BindingFlags.Instance);
                }
            }
            catch (System.Exception) { }
            try
            {
                // A separate try, so a failure in the Input System lookup does not stop the legacy
                // lookup.
                var inputType = Type.GetType("UnityEngine.Input, UnityEngine.InputLegacyModule");
                if (inputType != null)
                {
                    _legacyGetKeyDown = inputType.GetMethod("GetKeyDown", new[] { typeof(KeyCode) });
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>Legacy Input.KeyCode name to the new Input System's Key name.</summary>
        static string ToInputSystemKeyName(string keyCodeName)
        {
            // For example, Alpha1 becomes Digit1 and KeypadPlus becomes NumpadPlus. Names already
            // spelled the same in both systems pass unchanged.
            if (keyCodeName.StartsWith("Alpha", StringComparison.Ordinal)) return "Digit" + keyCodeName.Substring(5);
            if (keyCodeName.StartsWith("Keypad", StringComparison.Ordinal)) return "Numpad" + keyCodeName.Substring(6);
            switch (keyCodeName)
            {
                case "LeftControl": return "LeftCtrl";
                case "RightControl": return "RightCtrl";
                case "Return": return "Enter";
                case "BackQuote": return "Backquote";
                default: return keyCodeName;
            }
        }

        static string FromInputSystemKeyName(string keyName)
        {
            // The inverse of ToInputSystemKeyName, so a captured Digit1 is stored as Alpha1 and
            // both backends can parse the stored name.
            if (keyName.StartsWith("Digit", StringComparison.Ordinal)) return "Alpha" + keyName.Substring(5);
            if (keyName.StartsWith("Numpad", StringComparison.Ordinal)) return "Keypad" + keyName.Substring(6);
            switch (keyName)
            {
                case "LeftCtrl": return "LeftControl";
                case "RightCtrl": return "RightControl";
                case "Enter": return "Return";
                case "Backquote": return "BackQuote";
                default: return keyName;
            }
        }

        static bool IsKeyPressedThisFrame(string keyName)
        {
            // A blank name never counts as pressed.
            if (String.IsNullOrWhiteSpace(keyName)) return false;
            EnsureInputReflection();

            try
            {
                if (_isKeyboardCurrent != null && _isKeyboardIndexer != null && _isKeyEnumType != null)
                {
                    object keyboard = _isKeyboardCurrent.GetValue(null, null);
                    if (keyboard != null)
                    {
                        object keyEnum = null;
                        // Case-insensitive parse after mapping. A name with no Input System key
                        // leaves keyEnum null and falls through to the legacy backend.
                        try { keyEnum = Enum.Parse(_isKeyEnumType, ToInputSystemKeyName(keyName), true); }
                        catch (ArgumentException) { }
                        if (keyEnum != null)
                        {
                            object keyControl = _isKeyboardIndexer.Invoke(keyboard, new[] { keyEnum });
                            object pressed = keyControl?.GetType().GetProperty("wasPressedThisFrame")?.GetValue(keyControl, null);
                            // A readable answer from the new backend is final, even when false.
                            // The legacy backend is reached only when the new one is absent or can
                            // not answer.
                            if (pressed is bool) return (bool)pressed;
                        }
                    }
                }
            }
            catch (System.Exception) { }

            try
            {
                KeyCode keyCode;
                // Legacy names are parsed case-insensitively into KeyCode, so "g" matches
                // KeyCode.G.
                if (_legacyGetKeyDown != null && Enum.TryParse(keyName, true, out keyCode))
                {
                    return (bool)_legacyGetKeyDown.Invoke(null, new object[] { keyCode });
                }
            }
            catch (System.Exception) { }

            return false;
        }

        static bool TryCaptureKeyPress(out string keyName)
        {
            keyName = null;
            EnsureInputReflection();

            try
            {
                if (_isKeyboardCurrent != null && _isKeyboardAllKeys != null)
                {
                    object keyboard = _isKeyboardCurrent.GetValue(null, null);
                    // allKeys is read through the non-generic IEnumerable, so no Input System
                    // types are needed at compile time.
                    var controls = keyboard != null ? _isKeyboardAllKeys.GetValue(keyboard, null) as IEnumerable : null;
                    if (controls != null)
                    {
                        foreach (object control in controls)
                        {
                            Type controlType = control.GetType();
                            object pressed = controlType.GetProperty("wasPressedThisFrame")?.GetValue(control, null);
                            // The first key found pressed this frame wins, in allKeys order.
                            if (!(pressed is bool) || !(bool)pressed) continue;
                            string keyCode = controlType.GetProperty("keyCode")?.GetValue(control, null)?.ToString();
                            // Controls without a key code, or with None, are skipped.
                            if (String.IsNullOrEmpty(keyCode) || keyCode == "None") continue;
                            keyName = FromInputSystemKeyName(keyCode);
                            return true;
                        }
                    }
                }
            }
            catch (System.Exception) { }

            try
            {
                if (_legacyGetKeyDown != null)
                {
                    // The legacy fallback scans every KeyCode, skipping None, mouse buttons and
                    // joystick buttons, so only keyboard keys can be bound.
                    foreach (KeyCode keyCode in Enum.GetValues(typeof(KeyCode)))
                    {
                        string name = keyCode.ToString();
                        if (keyCode == KeyCode.None || name.StartsWith("Mouse", StringComparison.Ordinal) ||
                            name.StartsWith("Joystick", StringComparison.Ordinal)) continue;
                        if ((bool)_legacyGetKeyDown.Invoke(null, new object[] { keyCode }))
                        {
                            keyName = name;
                            return true;
                        }
                    }
                }
            }
            catch (System.Exception) { }

            return false;
        }

        // Whether the index-derived level fits the saved biome group at least as well as every other
        // loadable level. Without biome group data (or on an error) only the biome ids are compared.
        static bool IndexDerivedLevelIsBestMatch(string level, SaveMetadata metadata, string levelBiomeId, out string detail)
        {
            detail = string.Empty;
            try
            {
                MapBaker baker = SingletonAsset<MapBaker>.Instance;
                // GetSavedGroupTypes also reports whether the save held biome ids and its cargo
                // slot count. Both are passed to every GroupQualifies call below.
                string[] savedGroupTypes = GetSavedGroupTypes(metadata, out bool hasSavedBiomeIDs, out int savedGroupCargoSlots);
                LevelGroup candidateGroup = GetLevelGroup(level, baker);
                // Without group data, the level passes when the save has no biome id or the ids
                // are compatible.
                if (candidateGroup == null)
                {
                    detail = "no biome data for this level; comparing the biome ids only.";
                    return string.IsNullOrWhiteSpace(metadata.biomeId) || BiomeIdsCompatible(metadata.biomeId, levelBiomeId);
                }

                // Null types print as "?" in the detail text only.
                string candidateTypes = string.Join("/", candidateGroup.types.Select(type => type ?? "?"));
                string savedTypes = string.Join("/", savedGroupTypes.Select(type => type ?? "?"));

                // A level whose own group does not qualify fails outright, whatever the other
                // levels score.
                if (!GroupQualifies(candidateGroup, savedGroupTypes, hasSavedBiomeIDs, savedGroupCargoSlots, out int candidateScore))
                {
                    detail = "biome group " + candidateTypes + " does not fit the saved group " + savedTypes + ".";
                    return false;
                }

                int bestScore = candidateScore;
                int levelCount = baker.ScenePaths != null ? baker.ScenePaths.Length : 0;
                // Every level that can be loaded is scored the same way, and the highest
                // qualifying score is kept. For example, a candidate score of 3 against others
                // scoring 2 and 4 gives a best of 4, so the check fails.
                for (int i = 0; i < levelCount; i++)
                {
                    string otherLevel = baker.GetLevel(i);
                    if (string.IsNullOrWhiteSpace(otherLevel) || !Application.CanStreamedLevelBeLoaded(otherLevel)) continue;

                    LevelGroup otherGroup = GetLevelGroup(otherLevel, baker);
                    if (otherGroup != null
                        && GroupQualifies(otherGroup, savedGroupTypes, hasSavedBiomeIDs, savedGroupCargoSlots, out int otherScore)
                        && otherScore > bestScore)
                    {
                        bestScore = otherScore;
                    }
                }

                detail = String.Format("biome group {0} vs saved group {1}: score {2}, best loadable level scores {3}.",
                    candidateTypes, savedTypes, candidateScore, bestScore);
                // Ties pass, so a level equal to the best is accepted.
                return candidateScore >= bestScore;
            }
            catch (Exception ex)
            {
                detail = "group check failed (" + ex.Message + "); comparing the biome ids only.";
                // Errors fall back to the same biome id comparison used when group data is
                // missing.
                return string.IsNullOrWhiteSpace(metadata.biomeId) || BiomeIdsCompatible(metadata.biomeId, levelBiomeId);
            }
        }

        static bool SaveNeedsNonAirportScene(SaveMetadata metadata)
        {
            // Each field alone can demand a non-airport scene, and null metadata never does.
            if (metadata == null) return false;
            // For example, level number 0, level name Airport and segment 0 return false, while
            // segment 1 alone returns true.
            if (metadata.levelNumber.HasValue && metadata.levelNumber.Value > 0) return true;
            if (!string.IsNullOrWhiteSpace(metadata.levelName) && !metadata.levelName.Equals("Airport", StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrWhiteSpace(metadata.sceneName) && !metadata.sceneName.Equals("Airport", StringComparison.OrdinalIgnoreCase)) return true;
            return metadata.currentSegment > 0;
        }

        static void AddSceneCandidate(HashSet<string> output, string sceneName)
        {
            if (string.IsNullOrWhiteSpace(sceneName)) return;
            // The airport is never a candidate, and the set drops duplicates.
            if (sceneName.Equals("Airport", StringComparison.OrdinalIgnoreCase)) return;
            output.Add(sceneName);
        }

        static bool CanUseSceneCandidate(string sceneName, string activeScene)
        {
            if (string.IsNullOrWhiteSpace(sceneName)) return false;
            // The active scene counts even when Application.CanStreamedLevelBeLoaded would say no.
            if (string.Equals(sceneName, activeScene, StringComparison.OrdinalIgnoreCase)) return true;
            return Application.CanStreamedLevelBeLoaded(sceneName);
        }

        static bool IsInAirportScene()
        {
            Scene active = SceneManager.GetActiveScene();
            // Compared by scene name, ignoring case.
            return string.Equals(active.name, "Airport", StringComparison.OrdinalIgnoreCase);
        }

        static string ResolveLevelName(string sceneName, int? dailyLevelIndex)
        {
            // A Level_ name is already a level name. Anything else needs the daily index.
            if (!string.IsNullOrWhiteSpace(sceneName) && sceneName.StartsWith("Level_", StringComparison.OrdinalIgnoreCase))
            {
                return sceneName;
            }

            if (!dailyLevelIndex.HasValue) return sceneName;

            try
            {
                var baker = SingletonAsset<MapBaker>.Instance;
                // Adds NextLevelService.debugLevelIndexOffset to the index before asking MapBaker.
                // Any failure returns the scene name unchanged.
                return baker.GetLevel(dailyLevelIndex.Value + NextLevelService.debugLevelIndexOffset);
            }
            catch
            {
                return sceneName;
            }
        }

        static int? ParseLevelNumber(string sceneOrLevelName)
        {
            if (string.IsNullOrWhiteSpace(sceneOrLevelName)) return null;
            if (!sceneOrLevelName.StartsWith("Level_", StringComparison.OrdinalIgnoreCase)) return null;

            int parsed;
            // The text after "Level_" is parsed with the invariant culture, so "Level_3" gives 3
            // and "Level_3b" gives null.
            if (int.TryParse(sceneOrLevelName.Substring("Level_".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>Active map-segment index: the map handler's current segment field, else its current
        /// segment mapped to an index; 0 without a map handler.</summary>
        static int GetActiveSegmentIndex(MapHandler mapHandler)
        {
            try
            {
                // The reflected field is preferred. A missing field or a failed read drops to the
                // segment mapping below.
                if (mapHandler != null && MapHandlerCurrentSegmentField != null)
                {
                    return (int)MapHandlerCurrentSegmentField.GetValue(mapHandler);
                }
            }
            catch (System.Exception) { }

            // No map handler gives 0.
            return mapHandler != null ? SegmentToIndex(mapHandler.GetCurrentSegment()) : 0;
        }

        /// <summary>Maps a Segment enum value to an index: values from 5 up move down by one.</summary>
        static int SegmentToIndex(Segment segment)
        {
            int v = (int)segment;
            // For example, 3 stays 3, 5 becomes 4 and 6 becomes 5, so both 4 and 5 map to 4.
            return v >= 5 ? v - 1 : v;
        }

        /// <summary>Whether the Void biome is currently active; false when it can not be read.</summary>
        static bool IsVoidBiomeActiveNow()
        {
            // An exception while reading the flag counts as not active.
            try { return Peak.VoidBiome.VoidBiomeActive; }
            catch (System.Exception) { return false; }
        }
    }
}
