/*
 * Part of the save-manager plugin that deals with loading a shared save. It warns the host when
 * players recorded in the save are not in the room. It shows a dismissible notice for connected
 * players who have no character yet. It reads single key presses through reflection, preferring
 * Unity's Input System and falling back to the legacy Input class. It also provides helpers that
 * decide which scene a save needs and whether a level's biome group fits the saved one. The
 * waiting notice and key capture share the _waitingNoticeActive, _waitingContinueRequested and
 * _keyCaptureCallback fields, which only change when TickWaitingKeys runs; its presses are
 * edge-triggered, so it must be called every frame or presses are lost.
 */
using System;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Drawing;
using TMPro;
using System.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using Zorro.Core.CLI;
using Zorro.Core;
using UnityEngine.SceneManagement;
using System.Globalization;
using Peak;
using Object = UnityEngine.Object;
using Zorro.UI;
using Zorro.Core.Serizalization;

namespace GarreLor;

public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
{
    private void ShowMissingPlayersNotice(List<PlayerSnapshot> savedPlayers)
    {
        try
        {
            // A null or empty list means the save recorded no players, so there is nothing to
            // compare.
            if (savedPlayers == null || savedPlayers.Count == 0)
            {
                return;
            }
            // Throttle: at most one notice every 5 seconds of unscaled time. The timestamp is only
            // set when a notice is actually shown, so a run that finds everyone present does not
            // delay the next check.
            if (Time.unscaledTime - _lastMissingPlayersNoticeAt < 5f)
            {
                return;
            }

            var names = new List<string>();
            var missing = new List<string>();
            foreach (var snap in savedPlayers)
            {
                // Duplicate names are skipped, so a save listing "Ann", "Ben", "Ben" checks and
                // shows Ben only once.
                if (snap == null || string.IsNullOrWhiteSpace(snap.playerName) || names.Contains(snap.playerName))
                {
                    continue;
                }
                names.Add(snap.playerName);

                // A snapshot counts as connected if its userId matches ordinally, or if its name
                // matches a player's nickname. A rejoin under a new user id is therefore still
                // found by name.
                bool stillConnected = PhotonNetwork.PlayerList.Any(lp => lp != null
                    && ((!string.IsNullOrEmpty(snap.userId) && string.Equals(lp.UserId, snap.userId, StringComparison.Ordinal))
                        || string.Equals(lp.NickName, snap.playerName, StringComparison.Ordinal)));
                if (!stillConnected)
                {
                    missing.Add(snap.playerName);
                }
            }
            if (missing.Count == 0)
            {
                return; // everyone from the save is connected; no absentees expected at all
            }

            // The expected list keeps the save's order and colours absent names red. With Ann
            // present and Ben absent it reads "Players expected: Ann and <red>Ben</red>.
            // <red>Ben</red> is missing."
            string namesLine = JoinNamesWithAnd(names.Select(n => missing.Contains(n)
                ? "<color=#FF4040>" + SafeRichName(n) + "</color>" : SafeRichName(n)).ToList());
            string missingLine = JoinNamesWithAnd(missing.Select(n => "<color=#FF4040>" + SafeRichName(n) + "</color>").ToList());

            _lastMissingPlayersNoticeAt = Time.unscaledTime;
            Logger.LogInfo("[Players] Save expects: " + string.Join(", ", names) + ". Missing from the game: " + string.Join(", ", missing) + ".");
            ShowToast("Players expected: " + namesLine + ". " + missingLine + " " + (missing.Count == 1 ? "is" : "are") + " missing.", UnityEngine.Color.yellow, 15f);
        }
        catch (Exception exception)
        {
            // Any failure is only logged, so a broken snapshot or Photon state never stops the
            // load.
            Logger.LogWarning("[Players] Could not check for missing players: " + exception.Message);
        }
    }

    private List<string> GetPlayersWithoutCharacter()
    {
        var names = new List<string>();
        foreach (var player in PhotonNetwork.PlayerList)
        {
            // The local player is skipped because only remote players are being waited for.
            if (player == null || player.IsLocal)
            {
                continue;
            }

            if (FindCharacterForPhotonPlayer(player) == null)
            {
                names.Add(player.NickName);
            }
        }
        return names;
    }

    /// <summary>
    /// Makes a single check and then ends. If any remote player lacks a character, it hands the
    /// names to StartWaitingNotice. It does not poll or wait itself.
    /// </summary>
    private IEnumerator WaitForAllConnectedCharactersRoutine(float timeoutSeconds)
    {
        List<string> waitingFor = null;
        try
        {
            waitingFor = GetPlayersWithoutCharacter();
        }
        catch (Exception exception)
        {
            Logger.LogWarning("[Waiting] Could not check connected players: " + exception.Message);
        }

        if (waitingFor != null && waitingFor.Count > 0)
        {
            StartWaitingNotice(waitingFor);
        }
        yield break;
    }

    private string BuildWaitingNoticeText(List<string> names)
    {
        return "Waiting for " + string.Join(", ", names) + " to join... (press " + UiGetWaitingContinueKey() + " to dismiss)";
    }

    private void StartWaitingNotice(List<string> names)
    {
        // Only one notice runs at a time. Later calls are ignored, even if they bring different
        // names.
        if (_waitingNoticeActive)
        {
            return;
        }
        // The continue flag is cleared before the routine starts, so a key press from an earlier
        // notice cannot dismiss this one straight away.
        _waitingContinueRequested = false;
        _waitingNoticeActive = true;
        // The list is copied, so changes the caller makes to its own list later do not alter the
        // stored names.
        _waitingNoticeNames = new List<string>(names);
        _waitingNoticeText = BuildWaitingNoticeText(names);
        Logger.LogInfo("[Waiting] Notice shown: waiting for " + string.Join(", ", names) + " (dismiss key: " + UiGetWaitingContinueKey() + ").");
        StartCoroutine(WaitingNoticeRoutine());
    }

    // -------- Key remapping for the waiting notice --------

    /// <summary>Current dismiss key name, e.g. "C" or "Return"; "C" when unset.</summary>
    internal string UiGetWaitingContinueKey()
    {
        // The name is not checked here. A name that neither input path can parse makes
        // IsKeyPressedThisFrame return false, and the notice can then not be dismissed by key.
        return waitingContinueKey != null && !string.IsNullOrWhiteSpace(waitingContinueKey.Value)
            ? waitingContinueKey.Value.Trim() : "C";
    }

    /// <summary>Rewrites the remembered dismiss key (settings UI) and persists it too.</summary>
    internal void UiSetWaitingContinueKey(string value)
    {
        // Blank values are ignored, so the key can never be set to empty through this method.
        if (waitingContinueKey != null && !string.IsNullOrWhiteSpace(value))
        {
            waitingContinueKey.Value = value.Trim();
        }
    }

    /// <summary>Asks for the next pressed key, reported to the callback; Escape cancels.</summary>
    internal void UiBeginKeyCapture(Action<string> onKey)
    {
        // Replaces any capture already pending. The earlier callback is dropped without being
        // called.
        _keyCaptureCallback = onKey;
    }

    internal void UiCancelKeyCapture()
    {
        _keyCaptureCallback = null;
    }

    /// <summary>Per-frame key handling: either captures a remap key or checks the waiting keys.</summary>
    private void TickWaitingKeys()
    {
        try
        {
            // While a capture is pending, it takes the whole frame. The continue-key check below
            // is skipped, so pressing the dismiss key while remapping does not also dismiss the
            // notice.
            if (_keyCaptureCallback != null)
            {
                if (IsKeyPressedThisFrame("Escape"))
                {
                    // The field is cleared before the callback runs, so the callback may start a
                    // new capture without it being wiped. Escape reports null to mean cancelled.
                    var cancel = _keyCaptureCallback;
                    _keyCaptureCallback = null;
                    cancel(null);
                    return;
                }
                if (TryCaptureKeyPress(out var pressed))
                {
                    var done = _keyCaptureCallback;
                    _keyCaptureCallback = null;
                    done(pressed);
                }
                return;
            }

            // The flag is set only once per notice. Holding or repeating the key adds nothing,
            // because the check is edge-triggered.
            if (_waitingNoticeActive && !_waitingContinueRequested && IsKeyPressedThisFrame(UiGetWaitingContinueKey()))
            {
                _waitingContinueRequested = true;
                Logger.LogInfo("[Waiting] Continue key pressed.");
            }
        }
        catch (Exception exception)
        {
            LogWarningIfEnabled("[Waiting] Key check failed: " + exception.Message);
        }
    }

    /// <summary>Resolves the reflection targets once: Keyboard.current[Key] and Input.GetKeyDown(KeyCode).</summary>
    private static void EnsureInputReflection()
    {
        if (_inputReflectionChecked)
        {
            return;
        }
        // The flag is set before resolving, so a failed lookup is not retried every frame. Any
        // handle left null makes the callers skip that input path.
        _inputReflectionChecked = true;

        try
        {
            var keyboardType = Type.GetType("UnityEngine.InputSystem.Keyboard, Unity.InputSystem");
            _isKeyEnumType = Type.GetType("UnityEngine.InputSystem.Key, Unity.InputSystem");
            if (keyboardType != null && _isKeyEnumType != null)
            {
                _isKeyboardCurrent = keyboardType.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                // The keyboard indexer is looked up as the get_Item method taking a Key, the
                // compiled form of Keyboard.current[Key].
                _isKeyboardIndexer = keyboardType.GetMethod("get_Item", new[] { _isKeyEnumType });
                _isKeyboardAllKeys = keyboardType.GetProperty("allKeys", BindingFlags.Public | BindingFlags.Instance);
            }
        }
        catch (Exception)
        {
        }

        try
        {
            var inputType = Type.GetType("UnityEngine.Input, UnityEngine.InputLegacyModule");
            _legacyGetKeyDown = inputType?.GetMethod("GetKeyDown", new[] { typeof(KeyCode) });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>KeyCode name -> InputSystem.Key name (digits and numpad renamed, enum accepts the rest verbatim).</summary>
    private static string ToInputSystemKeyName(string keyCodeName)
    {
        // Prefix swaps keep the rest of the name as it is. "Alpha1" becomes "Digit1" (5 characters
        // cut) and "Keypad7" becomes "Numpad7" (6 characters cut).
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

    /// <summary>InputSystem.Key name -> KeyCode name (inverse of ToInputSystemKeyName).</summary>
    private static string FromInputSystemKeyName(string keyName)
    {
        // Reverses the renames above, so a captured "Digit3" is stored as "Alpha3". Keys saved
        // from either input path then share the KeyCode naming.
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

    /// <summary>Edge-triggered key test: true only on the frame the key went down.</summary>
    private static bool IsKeyPressedThisFrame(string keyName)
    {
        if (string.IsNullOrWhiteSpace(keyName))
        {
            return false;
        }

        EnsureInputReflection();
        try
        {
            // The Input System is tried first. If the keyboard exists and the name parses as a
            // Key, its wasPressedThisFrame result is final and the legacy path is not asked.
            if (_isKeyboardCurrent != null && _isKeyboardIndexer != null && _isKeyEnumType != null)
            {
                object keyboard = _isKeyboardCurrent.GetValue(null, null);
                if (keyboard != null)
                {
                    object keyEnumValue = null;
                    // Parsing ignores case. A name that is not a Key, for example a mouse KeyCode,
                    // falls through to the legacy GetKeyDown check.
                    try { keyEnumValue = Enum.Parse(_isKeyEnumType, ToInputSystemKeyName(keyName), true); }
                    catch (ArgumentException) { }
                    if (keyEnumValue != null)
                    {
                        object keyControl = _isKeyboardIndexer.Invoke(keyboard, new object[] { keyEnumValue });
                        object pressed = keyControl?.GetType()?.GetProperty("wasPressedThisFrame")?.GetValue(keyControl, null);
                        return pressed is bool && (bool)pressed;
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        try
        {
            // Legacy path: it is used when the Input System is missing, has no current keyboard,
            // or cannot parse the name. Any reflection error ends in false.
            if (_legacyGetKeyDown != null && Enum.TryParse<KeyCode>(keyName, true, out KeyCode keyCode))
            {
                return (bool)_legacyGetKeyDown.Invoke(null, new object[] { keyCode });
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    /// <summary>Checks all known keys for one pressed this frame; returns its KeyCode-compatible name.</summary>
    private static bool TryCaptureKeyPress(out string keyName)
    {
        keyName = null;
        EnsureInputReflection();

        try
        {
            if (_isKeyboardCurrent != null && _isKeyboardAllKeys != null)
            {
                object keyboard = _isKeyboardCurrent.GetValue(null, null);
                if (keyboard != null && _isKeyboardAllKeys.GetValue(keyboard, null) is IEnumerable allKeys)
                {
                    // Returns the first key in allKeys order that went down this frame. If several
                    // keys are pressed in the same frame, only that one is reported.
                    foreach (object keyControl in allKeys)
                    {
                        Type keyControlType = keyControl.GetType();
                        object pressed = keyControlType.GetProperty("wasPressedThisFrame")?.GetValue(keyControl, null);
                        if (!(pressed is bool) || !(bool)pressed)
                        {
                            continue;
                        }
                        string name = keyControlType.GetProperty("keyCode")?.GetValue(keyControl, null)?.ToString();
                        // Controls whose keyCode is missing or "None" are skipped, so they can
                        // never be saved as the dismiss key.
                        if (string.IsNullOrEmpty(name) || name == "None")
                        {
                            continue;
                        }
                        keyName = FromInputSystemKeyName(name);
                        return true;
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        try
        {
            if (_legacyGetKeyDown != null)
            {
                // The legacy scan walks the KeyCode enum in order. It skips None and every Mouse*
                // and Joystick* value, so only keyboard keys can be captured.
                foreach (KeyCode keyCode in Enum.GetValues(typeof(KeyCode)))
                {
                    string name = keyCode.ToString();
                    if (keyCode == KeyCode.None || name.StartsWith("Mouse", StringComparison.Ordinal) || name.StartsWith("Joystick", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if ((bool)_legacyGetKeyDown.Invoke(null, new object[] { keyCode }))
                    {
                        keyName = name;
                        return true;
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    /// <summary>
    /// Does the saved level's biome group fit the saved group and score at least as well as
    /// every loadable level? Without biome data for the level, only the biome ids are compared.
    /// </summary>
    private static bool IndexDerivedLevelIsBestMatch(string level, SaveMetadata metadata, string levelBiomeId, out string detail)
    {
        detail = string.Empty;
        try
        {
            MapBaker mapBaker = SingletonAsset<MapBaker>.Instance;
            // The saved group types, the void flag and the legacy index all come from the
            // metadata. They are reused below for the level and for every candidate, so all are
            // scored against the same target.
            string[] types = GetSavedGroupTypes(metadata, out bool voidBiome, out int legacyIndex);
            var group = GetLevelGroup(level, mapBaker);
            if (group == null)
            {
                detail = "no biome data for this level; comparing the biome ids only.";
                // Without group data, an empty saved biome id is accepted as a match, as is an id
                // that BiomeIdsCompatible allows.
                return string.IsNullOrWhiteSpace(metadata.biomeId) || BiomeIdsCompatible(metadata.biomeId, levelBiomeId);
            }

            string groupText = string.Join("/", group.types.Select(t => t ?? "?"));
            string savedText = string.Join("/", types.Select(t => t ?? "?"));
            if (!GroupQualifies(group, types, voidBiome, legacyIndex, out int score))
            {
                detail = "biome group " + groupText + " does not fit the saved group " + savedText + ".";
                return false;
            }

            // The level's own score is the baseline, and only higher-scoring loadable levels raise
            // it. Example: the level scores 3 and one other loadable level scores 5, so it returns
            // false; a tie at 3 returns true.
            int best = score;
            int count = mapBaker.ScenePaths != null ? mapBaker.ScenePaths.Length : 0;
            for (int i = 0; i < count; i++)
            {
                string candidate = mapBaker.GetLevel(i);
                // Levels that are blank or cannot be streamed-loaded are not candidates, so only
                // scenes that could actually be opened can beat the saved level.
                if (string.IsNullOrWhiteSpace(candidate) || !Application.CanStreamedLevelBeLoaded(candidate))
                {
                    continue;
                }
                var candidateGroup = GetLevelGroup(candidate, mapBaker);
                if (candidateGroup != null && GroupQualifies(candidateGroup, types, voidBiome, legacyIndex, out int candidateScore) && candidateScore > best)
                {
                    best = candidateScore;
                }
            }

            detail = "biome group " + groupText + " vs saved group " + savedText + ": score " + score + ", best loadable level scores " + best + ".";
            return score >= best;
        }
        catch (Exception exception)
        {
            // On any error it falls back to the same biome-id comparison as the no-data case.
            detail = "group check failed (" + exception.Message + "); comparing the biome ids only.";
            return string.IsNullOrWhiteSpace(metadata.biomeId) || BiomeIdsCompatible(metadata.biomeId, levelBiomeId);
        }
    }

    private static bool SaveNeedsNonAirportScene(SaveMetadata metadata)
    {
        if (metadata == null)
        {
            return false;
        }

        // The checks run in order, and the first that shows a real level returns true. Example:
        // levelNumber 0 but sceneName "Level_3" still returns true through the sceneName test.
        if (metadata.levelNumber.HasValue && metadata.levelNumber.Value > 0)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(metadata.levelName) && !metadata.levelName.Equals("Airport", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(metadata.sceneName) && !metadata.sceneName.Equals("Airport", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return metadata.currentSegment > 0;
    }

    private static void AddSceneCandidate(HashSet<string> output, string sceneName)
    {
        // Blank names and Airport (compared ignoring case) are left out, so the airport scene is
        // never offered as a level to load.
        if (!string.IsNullOrWhiteSpace(sceneName) && !sceneName.Equals("Airport", StringComparison.OrdinalIgnoreCase))
        {
            output.Add(sceneName);
        }
    }

    private static bool CanUseSceneCandidate(string sceneName, string activeScene)
    {
        if (string.IsNullOrWhiteSpace(sceneName))
        {
            return false;
        }

        // The active scene is accepted even if the streamed-load check would reject it, because it
        // is already open.
        if (string.Equals(sceneName, activeScene, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return Application.CanStreamedLevelBeLoaded(sceneName);
    }

    private static bool IsInAirportScene()
    {
        Scene activeScene = SceneManager.GetActiveScene();
        return string.Equals((activeScene).name, "Airport", StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveLevelName(string sceneName, int? dailyLevelIndex)
    {
        // Names already starting with "Level_" (ignoring case) are returned unchanged. Only other
        // names are resolved through the daily index.
        if (!string.IsNullOrWhiteSpace(sceneName) && sceneName.StartsWith("Level_", StringComparison.OrdinalIgnoreCase))
        {
            return sceneName;
        }

        if (!dailyLevelIndex.HasValue)
        {
            return sceneName;
        }

        try
        {
            MapBaker mapBaker = SingletonAsset<MapBaker>.Instance;
            // The lookup index is the daily index plus NextLevelService.debugLevelIndexOffset. Any
            // exception falls back to the scene name passed in.
            string candidate = mapBaker.GetLevel(dailyLevelIndex.Value + NextLevelService.debugLevelIndexOffset);
            return candidate;
        }
        catch
        {
            return sceneName;
        }
    }

    private static int? ParseLevelNumber(string sceneOrLevelName)
    {
        if (string.IsNullOrWhiteSpace(sceneOrLevelName))
        {
            return null;
        }

        if (!sceneOrLevelName.StartsWith("Level_", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only the text after "Level_" is parsed, using invariant culture. "Level_12" gives 12,
        // while "Level_12a" and "Level_" give null.
        string suffix = sceneOrLevelName.Substring("Level_".Length);
        if (int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
        {
            return number;
        }

        return null;
    }

    private static int SegmentToIndex(Segment segment)
    {
        var raw = (int)segment;
        // Values below 5 are kept as they are, and values of 5 or more drop by one. So 4 gives 4,
        // 5 gives 4 and 6 gives 5.
        return raw >= 5 ? raw - 1 : raw;
    }

    private static int GetActiveSegmentIndex(MapHandler mapHandler)
    {
        try
        {
            if (mapHandler != null && MapHandlerCurrentSegmentField != null)
            {
                // The reflected field's value is used directly when it is available. Its value is
                // not remapped.
                return (int)MapHandlerCurrentSegmentField.GetValue(mapHandler);
            }
        }
        catch (Exception)
        {
        }

        // If the field is missing or reading it fails, GetCurrentSegment is mapped through
        // SegmentToIndex. A null handler gives 0.
        return mapHandler != null ? SegmentToIndex(mapHandler.GetCurrentSegment()) : 0;
    }

    private static bool IsVoidBiomeActiveNow()
    {
        try
        {
            // A failure reading the static flag is treated as not active, so callers never see an
            // exception here.
            return VoidBiome.VoidBiomeActive;
        }
        catch (Exception)
        {
            return false;
        }
    }

}
