/*
 * Manages the per-expedition notes file, the autosave and Timeout options, the usage counters, and
 * the host-only Timeout flare ring and bugle fanfare. Notes live in a shared dictionary guarded by
 * expeditionNotesLock. Each edit or prune copies the dictionary under the lock and then writes
 * that copy to disk as indented JSON outside the lock. The UI getters and setters wrap BepInEx
 * config entries, fall back to fixed defaults when an entry is null, and clamp numeric values. The
 * Start methods run host-only coroutines that spawn networked flares or a bugle at _pauseSafeSpot,
 * and the Stop methods stop them and destroy those objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
    /// <summary>
    /// Sets, replaces or clears the note for one expedition prefix, then rewrites the whole notes
    /// file from a snapshot.
    /// </summary>
    internal void UiSetExpeditionNote(string prefix, string note)
        {
            // A null or empty prefix is ignored entirely, so neither the dictionary nor the file
            // changes.
            if (string.IsNullOrEmpty(prefix))
            {
                return;
            }

            // The stored notes are loaded before the edit, so the snapshot written below contains
            // them as well as this change.
            EnsureExpeditionNotesLoaded();
            Dictionary<string, string> snapshot;
            lock (expeditionNotesLock)
            {
                // A null, empty or whitespace note deletes the entry instead of storing a blank.
                // Any other note is stored trimmed, so "  climb  " is saved as "climb".
                if (string.IsNullOrWhiteSpace(note))
                {
                    expeditionNotes.Remove(prefix);
                }
                else
                {
                    expeditionNotes[prefix] = note.Trim();
                }

                // The copy is taken inside the lock so serialization can run outside it. It uses a
                // case-insensitive comparer, so "Run1" and "run1" count as one key.
                snapshot = new Dictionary<string, string>(expeditionNotes, StringComparer.OrdinalIgnoreCase);
            }

            // If the directory is not ready, the change stays in memory only and is not written.
            if (!EnsureSaveDirectoryReady(false))
            {
                return;
            }

            // Write failures are only logged. The in-memory edit is kept either way.
            try
            {
                var json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
                File.WriteAllText(ExpeditionNotesPath, json);
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[ExpeditionNotes] Failed to save {ExpeditionNotesPath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Drops notes whose key matches no loaded save, using GetExpeditionGroupKey on each
        /// entry's file name, and rewrites the file when anything was removed.
        /// </summary>
        private void PruneExpeditionNotesForLiveEntries()
        {
            lock (expeditionNotesLock)
            {
                // Nothing to prune when no notes exist, which avoids building the live key set at
                // all.
                if (expeditionNotes == null || expeditionNotes.Count == 0)
                {
                    return;
                }
            }

            // Only prune when we have live data loaded. If no saves are loaded yet,
            // every note would look orphaned and we would nuke the file.
            if (saveEntries.Count == 0)
            {
                return;
            }

            // Matching is case-insensitive, the same as the notes dictionary, so a note saved as
            // "RUN" survives a live key of "run".
            var livePrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in saveEntries)
            {
                livePrefixes.Add(GetExpeditionGroupKey(entry.fileName));
            }

            Dictionary<string, string> snapshot;
            bool dirtied = false;
            lock (expeditionNotesLock)
            {
                // Orphaned keys are copied into a list first, because removing from the dictionary
                // while enumerating its Keys would throw.
                var orphaned = expeditionNotes.Keys.Where(key => !livePrefixes.Contains(key)).ToList();
                if (orphaned.Count == 0)
                {
                    return;
                }

                foreach (var key in orphaned)
                {
                    expeditionNotes.Remove(key);
                }

                dirtied = true;
                snapshot = new Dictionary<string, string>(expeditionNotes, StringComparer.OrdinalIgnoreCase);
            }

            // The file is rewritten only after an actual removal, and only when the save directory
            // can be prepared.
            if (!dirtied || !EnsureSaveDirectoryReady(false))
            {
                return;
            }

            try
            {
                var json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
                File.WriteAllText(ExpeditionNotesPath, json);
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[ExpeditionNotes] Failed to prune {ExpeditionNotesPath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Falls back to 10 slots when the config entry is not bound.
        /// </summary>
        internal int UiGetMaxAutosaveSlots()
        {
            return autoSaveMaxSlots?.Value ?? 10;
        }

        internal void UiSetMaxAutosaveSlots(int value)
        {
            if (autoSaveMaxSlots != null)
            {
                // Stored values are clamped to 1..100, so 0 is saved as 1 and 250 as 100. Without
                // a bound entry the call does nothing.
                autoSaveMaxSlots.Value = Mathf.Clamp(value, 1, 100);
            }
        }

        internal int UiGetAutosaveInterval()
        {
            return autoSaveIntervalSeconds?.Value ?? 300;
        }

        internal void UiSetAutosaveInterval(int value)
        {
            if (autoSaveIntervalSeconds != null)
            {
                // Clamped to 100..1000, so a requested 60 is stored as 100 and 5000 as 1000.
                autoSaveIntervalSeconds.Value = Mathf.Clamp(value, 100, 1000);
            }
        }

        internal bool UiGetAutosaveEnabled()
        {
            return autoSaveEnabled?.Value ?? true;
        }

        /// <summary>
        /// Takes an int flag: only 1 enables autosave, and every other value, including 2 or -1,
        /// disables it.
        /// </summary>
        internal void UiSetAutosaveEnabled(int value)
        {
            if (autoSaveEnabled != null)
            {
                autoSaveEnabled.Value = value == 1;
            }
        }

        internal bool UiGetCorrectionEnabled()
        {
            // A missing entry reads as enabled. Most Timeout toggles below follow the same
            // convention, while the sound and fanfare options read as disabled.
            return correctionEnabled == null || correctionEnabled.Value;
        }

        internal void UiSetCorrectionEnabled(bool value)
        {
            if (correctionEnabled != null)
            {
                correctionEnabled.Value = value;
            }
        }

        /// <summary>
        /// Flips the stored value and returns the resulting state. With no entry bound it changes
        /// nothing and returns true.
        /// </summary>
        internal bool UiToggleCorrectionEnabled()
        {
            if (correctionEnabled != null)
            {
                correctionEnabled.Value = !correctionEnabled.Value;
            }
            return UiGetCorrectionEnabled();
        }

        internal bool UiGetTimeoutFlareRingEnabled()
        {
            return timeoutFlareRingEnabled == null || timeoutFlareRingEnabled.Value;
        }

        internal void UiSetTimeoutFlareRingEnabled(bool value)
        {
            if (timeoutFlareRingEnabled != null)
            {
                timeoutFlareRingEnabled.Value = value;
            }
        }

        internal string UiGetExpeditionNoteColor()
        {
            // A missing or whitespace-only stored value falls back to "Pink". The setter below
            // ignores blank input, so it can never store a blank.
            return expeditionNoteColor != null && !string.IsNullOrWhiteSpace(expeditionNoteColor.Value)
                ? expeditionNoteColor.Value
                : "Pink";
        }

        internal void UiSetExpeditionNoteColor(string value)
        {
            if (expeditionNoteColor != null && !string.IsNullOrWhiteSpace(value))
            {
                expeditionNoteColor.Value = value;
            }
        }

        // Which color the Timeout flare ring burns in.
        internal string UiGetTimeoutFlareColor()
        {
            return timeoutFlareColor != null && !string.IsNullOrWhiteSpace(timeoutFlareColor.Value) ? timeoutFlareColor.Value : "red";
        }

        internal void UiSetTimeoutFlareColor(string value)
        {
            if (timeoutFlareColor != null && !string.IsNullOrWhiteSpace(value))
            {
                timeoutFlareColor.Value = value;
            }
        }

        // Color of the Timeout banner text (one of the 10 preset colors).
        internal string UiGetTimeoutTextColor()
        {
            return timeoutTextColor != null && !string.IsNullOrWhiteSpace(timeoutTextColor.Value) ? timeoutTextColor.Value : "Orange";
        }

        internal void UiSetTimeoutTextColor(string value)
        {
            if (timeoutTextColor != null && !string.IsNullOrWhiteSpace(value))
            {
                timeoutTextColor.Value = value;
            }
        }

        // The Timeout banner's text color: one of the 10 presets, at alpha 0.7.
        private Color ResolveTimeoutTextColor()
        {
            // Starts from a built-in orange, which is what "orange" and any unparseable name end
            // up with. Preset names are matched case-insensitively after trimming.
            var name = (UiGetTimeoutTextColor() ?? string.Empty).Trim();
            Color color = new Color(1f, 0.65f, 0.15f, 1f);
            string hex = null;

            switch (name.ToLowerInvariant())
            {
                case "red":     hex = "#FF6B6B"; break;
                case "orange":  break;
                case "yellow":  hex = "#FFE066"; break;
                case "lime":    hex = "#B5FF4D"; break;
                case "green":   hex = "#6BFF8A"; break;
                case "cyan":    hex = "#6BF0FF"; break;
                case "blue":    hex = "#6BA8FF"; break;
                case "purple":  hex = "#C08CFF"; break;
                case "pink":    hex = "#FF9ED8"; break;
                case "white":   hex = "#FFFFFF"; break;
                default:
                    // A non-preset name is first parsed as given and then with a leading '#'. For
                    // example "12AB34" fails the first parse and succeeds as "#12AB34", while
                    // "blurple" fails both and keeps the orange.
                    hex = name;  // anything else is tried as an HTML/hex color
                    break;
            }

            if (!string.IsNullOrEmpty(hex))
            {
                Color parsed;
                if (ColorUtility.TryParseHtmlString(hex, out parsed) ||
                    ColorUtility.TryParseHtmlString("#" + hex, out parsed))
                {
                    // Only RGB is taken from the parsed color, so any alpha given in the string is
                    // dropped.
                    color = new Color(parsed.r, parsed.g, parsed.b, 1f);
                }
            }

            // Every result, preset or parsed, ends up at alpha 0.7.
            color.a = 0.7f;
            return color;
        }

        // Whether the flare ring keeps relighting dead flares (on) or is lit once (off).
        internal bool UiGetTimeoutFlareContinuous()
        {
            // Defaults to continuous relighting when the entry is missing.
            return timeoutFlareContinuous == null || timeoutFlareContinuous.Value;
        }

        internal void UiSetTimeoutFlareContinuous(bool value)
        {
            if (timeoutFlareContinuous != null)
            {
                timeoutFlareContinuous.Value = value;
            }
        }
        /// <summary>
        /// Unlike most toggles, a missing entry reads as false here, so flares are muted by
        /// default.
        /// </summary>
        internal bool UiGetTimeoutFlareSoundEnabled() => timeoutFlareSoundEnabled != null && timeoutFlareSoundEnabled.Value;
        internal void UiSetTimeoutFlareSoundEnabled(bool value)
        {
            if (timeoutFlareSoundEnabled != null) timeoutFlareSoundEnabled.Value = value;
        }

        /// <summary>
        /// Unless the flare sound option is enabled, mutes the audio sources on a timeout flare.
        /// </summary>
        private void ApplyTimeoutFlareSoundSetting(Item item)
        {
            try
            {
                // Returns early when the item is gone or the flare sound is enabled. Otherwise
                // every AudioSource on the flare is muted.
                if (item == null || (timeoutFlareSoundEnabled != null && timeoutFlareSoundEnabled.Value))
                {
                    return;
                }

                // Passing true includes inactive children, so sources that are switched on later
                // are already muted.
                foreach (var source in item.GetComponentsInChildren<AudioSource>(true))
                {
                    if (source != null)
                    {
                        source.mute = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[GamePause] Timeout flare ring: could not mute a flare: {ex.Message}");
            }
        }

        /// <summary>
        /// Also mutes audio sources within 2 m of the flare that are not part of it. The scan
        /// lasts a few seconds so sources that appear late still get silenced.
        /// </summary>
        private IEnumerator MuteTimeoutFlareVfxRoutine(Item item)
        {
            // Instance IDs guard against muting or counting a source twice across scans. Realtime
            // waits and unscaled time keep the scan running for about 3 s even if Time.timeScale
            // is lowered, which gives roughly ten scans at 0.3 s intervals.
            var muted = new HashSet<int>();
            float end = Time.unscaledTime + 3f;
            while (Time.unscaledTime < end)
            {
                yield return new WaitForSecondsRealtime(0.3f);
                // Unity's null check also catches a flare that was destroyed meanwhile, which ends
                // the scan early without logging.
                if (item == null)
                {
                    yield break;
                }

                Vector3 flarePosition = item.transform.position;
                var sources = FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
                foreach (var source in sources)
                {
                    // The flare's own children are skipped here because
                    // ApplyTimeoutFlareSoundSetting has already handled them.
                    if (source == null || source.transform.IsChildOf(item.transform))
                    {
                        continue;
                    }

                    // The comparison uses squared distance: a source 1.5 m away gives 2.25 and is
                    // muted, while one 2.5 m away gives 6.25 and is skipped.
                    if ((source.transform.position - flarePosition).sqrMagnitude > 4f)
                    {
                        continue;
                    }

                    if (muted.Add(source.GetInstanceID()))
                    {
                        source.mute = true;
                    }
                }
            }

            LogInfoIfEnabled($"[GamePause] Timeout flare ring: muted {muted.Count} flare audio source(s) near {(item != null ? item.transform.position : Vector3.zero):F1}.");
        }

        // How many flares the Timeout ring spawns, clamped to 4..40.
        internal int UiGetTimeoutFlareCount()
        {
            // The getter clamps too, so an out-of-range value edited into the config, such as 100,
            // still reads as 40. A missing entry gives 12.
            return Mathf.Clamp(timeoutFlareCount?.Value ?? 12, 4, 40);
        }

        internal void UiSetTimeoutFlareCount(int value)
        {
            if (timeoutFlareCount != null)
            {
                timeoutFlareCount.Value = Mathf.Clamp(value, 4, 40);
            }
        }

    internal bool UiGetTimeoutPickupBlock()
    {
        // Pickup blocking is on unless the entry exists and is set false.
        return blockTimeoutPickupsEnabled == null || blockTimeoutPickupsEnabled.Value;
    }

    internal void UiSetTimeoutPickupBlock(bool value)
    {
        if (blockTimeoutPickupsEnabled != null) blockTimeoutPickupsEnabled.Value = value;
    }

    // True when the given item is our spawned timeout bugle (used to block pickup from it).
    internal bool IsTimeoutBugle(Item item)
    {
        // Uses Unity object equality, so a destroyed bugle never matches a live item.
        return item != null && _timeoutBugle != null && item == _timeoutBugle;
    }

    // True when this BugleSFX belongs to our timeout bugle.
    internal static bool IsTimeoutBugleSfx(BugleSFX sfx)
    {
        // Static so it can be called without a plugin reference. It compares GameObjects through
        // the plugin's Instance and is false while no bugle is spawned.
        var inst = Instance;
        return inst != null && sfx != null && inst._timeoutBugle != null &&
               sfx.gameObject == inst._timeoutBugle.gameObject;
    }

        internal bool UiGetTimeoutFanfareEnabled()
        {
            // The fanfare is off unless the entry exists and is true.
            return timeoutFanfareEnabled != null && timeoutFanfareEnabled.Value;
        }

        internal void UiSetTimeoutFanfareEnabled(bool value)
        {
            if (timeoutFanfareEnabled != null) timeoutFanfareEnabled.Value = value;
        }

        /// <summary>
        /// Adds one to a counter through its config entry. The cap at int.MaxValue prevents
        /// wrapping to a negative count, and a null entry is skipped.
        /// </summary>
        private static void BumpStat(ConfigEntry<int> entry)
        {
            try
            {
                if (entry != null && entry.Value < int.MaxValue)
                {
                    entry.Value = entry.Value + 1;
                }
            }
            catch
            {
                // Stats are cosmetic; never let a bump throw into a save/load/update routine.
            }
        }

        /// <summary>
        /// Every counter reads 0 when its config entry is not bound.
        /// </summary>
        internal int UiGetStatOpened() { return statOpened != null ? statOpened.Value : 0; }
        internal int UiGetStatSaved() { return statSaved != null ? statSaved.Value : 0; }
        internal int UiGetStatAutosaved() { return statAutosaved != null ? statAutosaved.Value : 0; }
        internal int UiGetStatManualSaved() { return statManualSaved != null ? statManualSaved.Value : 0; }
        internal int UiGetStatLoaded() { return statLoaded != null ? statLoaded.Value : 0; }
        internal int UiGetStatTimeout() { return statTimeout != null ? statTimeout.Value : 0; }
        internal int UiGetStatAirport() { return statAirport != null ? statAirport.Value : 0; }
        internal int UiGetStatApocalypseOpened() { return statApocalypseOpened != null ? statApocalypseOpened.Value : 0; }
        internal int UiGetStatApocalypseSaved() { return statApocalypseSaved != null ? statApocalypseSaved.Value : 0; }
        internal int UiGetStatTfaOpened() { return statTfaOpened != null ? statTfaOpened.Value : 0; }
        internal int UiGetStatTfaSaved() { return statTfaSaved != null ? statTfaSaved.Value : 0; }

        /// <summary>
        /// Bumps the TFA and Apocalypse open counters for a loaded save.
        /// </summary>
        private void BumpLoadedTfaStats(string fullPath)
        {
            try
            {
                // The first counter rises only when both tfaView and TfaBridge.IsInstalled are
                // true. The second rises only for a non-blank path that TfaApocalypse.Has accepts.
                if (tfaView && TfaBridge.IsInstalled) BumpStat(statTfaOpened);
                if (!string.IsNullOrWhiteSpace(fullPath) && TfaApocalypse.Has(fullPath)) BumpStat(statApocalypseOpened);
            }
            catch
            {
                // Stats are cosmetic; never let a bump throw into the load path.
            }
        }
        internal bool UiGetTimeoutTextEnabled()
        {
            // Banner text and the timer both default to shown when their entries are missing.
            return timeoutTextEnabled == null || timeoutTextEnabled.Value;
        }

        internal void UiSetTimeoutTextEnabled(bool value)
        {
            if (timeoutTextEnabled != null) timeoutTextEnabled.Value = value;
        }

        internal bool UiGetTimeoutTimerEnabled()
        {
            return timeoutTimerEnabled == null || timeoutTimerEnabled.Value;
        }

        internal void UiSetTimeoutTimerEnabled(bool value)
        {
            if (timeoutTimerEnabled != null) timeoutTimerEnabled.Value = value;
        }

        internal int UiGetTimeoutBannerSize()
        {
            // Banner size is a percentage clamped to 50..200 on read and on write, defaulting to
            // 100.
            return Mathf.Clamp(timeoutBannerSizePercent?.Value ?? 100, 50, 200);
        }

        internal void UiSetTimeoutBannerSize(int value)
        {
            if (timeoutBannerSizePercent != null)
            {
                timeoutBannerSizePercent.Value = Mathf.Clamp(value, 50, 200);
            }
        }

    /// <summary>
        /// Starts the pause fanfare (host only): once everyone has gathered at the safe spot,
        /// a bugle is spawned next to it and the fanfare notes are tooted on it.
        /// </summary>
        private void StartTimeoutFanfare()
        {
            // The fanfare needs the option set, the local client being master in a room, and a
            // safe spot at least 1 unit from the world origin.
            if (timeoutFanfareEnabled == null || !timeoutFanfareEnabled.Value)
            {
                return;
            }

            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || _pauseSafeSpot.sqrMagnitude < 1f)
            {
                return;
            }

            // Any earlier run and its bugle are removed first, so only one fanfare coroutine and
            // one bugle exist at a time. The spawn-failure flag is reset so that each start can
            // log one failure.
            StopTimeoutFanfare();
            _timeoutBugleSpawnFailedLogged = false;
            _timeoutFanfareRoutine = StartCoroutine(TimeoutFanfareRoutine());
        }

        /// <summary>
        /// Stops the fanfare and removes the bugle. Safe to call anytime.
        /// </summary>
        private void StopTimeoutFanfare()
        {
            // Clears the coroutine handle so a second Stop does not try to stop it again.
            if (_timeoutFanfareRoutine != null)
            {
                StopCoroutine(_timeoutFanfareRoutine);
                _timeoutFanfareRoutine = null;
            }

            DestroyTimeoutBugle();
        }

        /// <summary>
        /// Each living character must be within 12 m of the safe spot, since 144 is 12 squared.
        /// Players without a character or data, and dead ones, are ignored, so with no living
        /// players the check passes.
        /// </summary>
        private bool AllPlayersAtTimeoutSpot()
        {
            var players = FindObjectsByType<Player>(FindObjectsSortMode.None);
            foreach (var player in players)
            {
                Character character = player != null ? player.character : null;
                if (character == null || character.data == null || character.data.dead)
                {
                    continue;
                }

                float distance = (GetCharacterPosition(character) - _pauseSafeSpot).sqrMagnitude;
                if (distance > 144f)
                {
                    return false;
                }
            }
            return true;
        }

        private bool FanfareStillValid()
        {
            // Checked every frame and between notes. It ends the fanfare once the pause ends, the
            // room is left, host status is lost or UiIsRunActive turns false.
            return IsGamePaused && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && UiIsRunActive();
        }

        private IEnumerator TimeoutFanfareRoutine()
        {
            // allHereSince marks when everyone was first seen gathered, and -1 means not
            // currently. Loading or any player straying resets it. For example, if all arrive at
            // t=10, the loop breaks on the first frame at or after t=10.5.
            // FanfareArrivalTimeoutSeconds, measured from waitStart, caps the whole wait.
            float waitStart = Time.unscaledTime;
            float allHereSince = -1f;
            while (FanfareStillValid())
            {
                if (isLoading || !AllPlayersAtTimeoutSpot())
                {
                    allHereSince = -1f;
                }
                else if (allHereSince < 0f)
                {
                    allHereSince = Time.unscaledTime;
                }
                else if (Time.unscaledTime - allHereSince >= 0.5f)
                {
                    break;
                }

                if (Time.unscaledTime - waitStart >= FanfareArrivalTimeoutSeconds)
                {
                    LogInfoIfEnabled("[GamePause] Timeout fanfare: not everyone arrived in time - playing anyway.");
                    break;
                }

                yield return null;
            }

            // The loop can also end because the fanfare became invalid, and in that case nothing
            // is spawned.
            if (!FanfareStillValid())
            {
                yield break;
            }

            // The bugle goes down a little to the side of the gather spot.
            Vector3 spot = _pauseSafeSpot + new Vector3(2f, 0f, 0f);
            // If no walkable ground is found under the offset point, the bugle sits 0.3 above the
            // safe spot itself.
            if (!TryFindFlareGroundPoint(spot, _pauseSafeSpot.y, out Vector3 ground))
            {
                ground = _pauseSafeSpot + Vector3.up * 0.3f;
            }

            Item bugle = SpawnTimeoutBugle(ground);
            // Without a PhotonView no toot RPC can be sent, so the fanfare ends here.
            if (bugle == null || bugle.photonView == null)
            {
                yield break;
            }

            // The view is kept in a local so the closing toot can still be sent after
            // _timeoutBugle is cleared.
            PhotonView view = bugle.photonView;
            // Waits one frame and then 0.25 s of real time after spawning before the first note.
            yield return null;
            yield return new WaitForSecondsRealtime(0.25f);

            // Each note: pitch, how long it is held, pause after it.
            foreach (float[] note in TimeoutFanfareNotes)
            {
                // Playback stops early if the pause ends or if StopTimeoutFanfare has destroyed
                // the bugle.
                if (!FanfareStillValid() || _timeoutBugle == null)
                {
                    break;
                }

                // Each note is a start toot at note[0] for note[1] seconds, then an end toot and a
                // gap of note[2] seconds.
                SendBugleToot(view, true, note[0]);
                yield return new WaitForSecondsRealtime(note[1]);
                SendBugleToot(view, false, 0f);
                yield return new WaitForSecondsRealtime(note[2]);
            }

            // A final end toot covers a loop that broke between start and end. The handle is
            // cleared before the destroy, so a later StopTimeoutFanfare has no finished coroutine
            // left to stop.
            SendBugleToot(view, false, 0f);
            yield return new WaitForSecondsRealtime(0.6f);
            _timeoutFanfareRoutine = null;
            DestroyTimeoutBugle();
        }

        /// <summary>Broadcast one toot of the bugle to everyone: start = bugle blown,
        /// end = the note's length is up.</summary>
        private void SendBugleToot(PhotonView view, bool start, float pitch)
        {
            try
            {
                if (view == null) return;
                // RPC_StartToot is sent with 0 and the pitch to every client including this one,
                // and RPC_EndToot carries no arguments. RPC failures are only logged.
                if (start) view.RPC("RPC_StartToot", RpcTarget.All, 0, pitch);
                else view.RPC("RPC_EndToot", RpcTarget.All);
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[GamePause] Timeout fanfare: toot RPC failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Spawns the timeout bugle at the given position, pinned in place, and remembers it as ours.
        /// </summary>
        private Item SpawnTimeoutBugle(Vector3 position)
        {
            try
            {
                // Only the yaw is randomised, so the bugle stays upright.
                Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

                GameObject go = null;
                string[] candidates = new string[]
                {
                    "0_Items/Bugle",
                    TimeoutBuglePrefabName
                };
                // Prefab names are tried in order, and the first that instantiates wins. An
                // exception on one candidate just moves on to the next.
                for (int i = 0; i < candidates.Length && go == null; i++)
                {
                    try
                    {
                        go = PhotonNetwork.Instantiate(candidates[i], position, rotation, 0);
                    }
                    catch (Exception)
                    {
                        go = null;
                    }
                }
                if (go == null)
                {
                    // The failure is logged once per StartTimeoutFanfare, because the flag is
                    // reset there.
                    if (!_timeoutBugleSpawnFailedLogged)
                    {
                        _timeoutBugleSpawnFailedLogged = true;
                        LogWarningIfEnabled("[GamePause] Timeout fanfare: could not spawn the bugle prefab ('0_Items/Bugle'). Fanfare skipped.");
                    }
                    return null;
                }

                Item item = go.GetComponent<Item>();
                // An object lacking either Item or BugleSFX is destroyed over the network before
                // returning null, so no stray bugle remains.
                if (item == null || go.GetComponent<BugleSFX>() == null)
                {
                    PhotonNetwork.Destroy(go);
                    LogWarningIfEnabled("[GamePause] Timeout fanfare: spawned prefab has no Item/BugleSFX component. Fanfare skipped.");
                    return null;
                }

                // The bugle is recorded before the RPC, so IsTimeoutBugle and IsTimeoutBugleSfx
                // match it from this point on.
                _timeoutBugle = item;

                // Keep it still: kinematic at a fixed pose.
                if (item.photonView != null)
                {
                    // SetKinematicRPC sends the spawn pose to all clients, so every client holds
                    // the bugle at the same fixed position.
                    item.photonView.RPC("SetKinematicRPC", RpcTarget.All, true, position, rotation);
                }

                return item;
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[GamePause] Timeout fanfare: bugle spawn failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>Stops our bugle being blown and destroys it. Safe to call anytime.</summary>
        private void DestroyTimeoutBugle()
        {
            // The field is cleared before any destruction, so repeated or nested calls find null
            // and return.
            Item item = _timeoutBugle;
            _timeoutBugle = null;
            if (item == null)
            {
                return;
            }

            try
            {
                // As host in a room it ends any sounding note and destroys the bugle for everyone.
                // Otherwise it only destroys the local object.
                if (item.photonView != null && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                {
                    SendBugleToot(item.photonView, false, 0f);
                    PhotonNetwork.Destroy(item.gameObject);
                }
                else
                {
                    UnityEngine.Object.Destroy(item.gameObject);
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[GamePause] Timeout fanfare: could not remove the bugle: {ex.Message}");
            }
        }

    /// <summary>True when the given item is one of our spawned timeout-ring flares.</summary>
    internal bool IsTimeoutFlare(Item item)
    {
        // A linear scan with Unity equality against the ring list. It is false when the list is
        // empty.
        if (item == null || _timeoutFlares.Count == 0) return false;
        for (int i = 0; i < _timeoutFlares.Count; i++)
        {
            if (_timeoutFlares[i] == item) return true;
        }
        return false;
    }

        // =====================================================================
        // Timeout flare ring
        // =====================================================================

        /// <summary>
        /// Starts the flare ring routine at the Timeout safe spot (host only).
        /// </summary>
        private void StartTimeoutFlareRing()
        {
            // Only an entry explicitly set to false stops the ring, and a missing entry lets it
            // run. The fanfare, by contrast, needs its entry present and true.
            if (timeoutFlareRingEnabled != null && !timeoutFlareRingEnabled.Value)
            {
                return;
            }

            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || _pauseSafeSpot.sqrMagnitude < 1f)
            {
                return;
            }

            // Restarting clears any previous ring and coroutine, and resets the once-per-start
            // spawn-failure log.
            StopTimeoutFlareRing();
            _timeoutFlareSpawnFailedLogged = false;
            _timeoutFlareRoutine = StartCoroutine(TimeoutFlareRingRoutine());
        }

        private void StopTimeoutFlareRing()
        {
            if (_timeoutFlareRoutine != null)
            {
                StopCoroutine(_timeoutFlareRoutine);
                _timeoutFlareRoutine = null;
            }

            DestroyTimeoutFlares();
        }

        /// <summary>Removes every spawned ring flare (networked, so remote clients drop them too).</summary>
        private void DestroyTimeoutFlares()
        {
            if (_timeoutFlares.Count == 0) return;
            // Host authority is checked once for the whole loop. Flares without a PhotonView are
            // always destroyed locally.
            bool netAuthority = PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
            foreach (Item flare in _timeoutFlares)
            {
                if (flare == null) continue;
                try
                {
                    if (netAuthority && flare.photonView != null)
                    {
                        PhotonNetwork.Destroy(flare.gameObject);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(flare.gameObject);
                    }
                }
                catch (Exception)
                {
                }
            }
            // The list is cleared even when some destroys failed, so later calls start from an
            // empty ring.
            _timeoutFlares.Clear();
            LogInfoIfEnabled("[GamePause] Removed the Timeout flare ring.");
        }

        // Removes a single ring flare and forgets it. Used when a flare has burned out so only
        // the spent flare disappears, leaving the rest of the ring burning.
        private void RemoveTimeoutFlare(Item flare)
        {
            // The flare is removed from the ring list even if destroying it threw, so it is never
            // tried again.
            if (flare == null) return;
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && flare.photonView != null)
                {
                    PhotonNetwork.Destroy(flare.gameObject);
                }
                else
                {
                    UnityEngine.Object.Destroy(flare.gameObject);
                }
            }
            catch (Exception)
            {
            }
            _timeoutFlares.Remove(flare);
        }

        /// <summary>
        /// Casts straight down from 4 above referenceY for PauseLeashRadius, against every layer
        /// and ignoring triggers. It accepts only surfaces whose normal has y of at least 0.5,
        /// which means slopes of up to 60 degrees. For example, with referenceY 100 and a flat hit
        /// at 99.5, the ground is 99.65. On failure, ground keeps the input point.
        /// </summary>
        private static bool TryFindFlareGroundPoint(Vector3 around, float referenceY, out Vector3 ground)
        {
            ground = around;

            Vector3 from = new Vector3(around.x, referenceY + 4f, around.z);
            if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, PauseLeashRadius, ~0, QueryTriggerInteraction.Ignore)
                && hit.normal.y >= 0.5f)
            {
                ground = hit.point + Vector3.up * 0.15f;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Spawns one flare at the given position, pins it in place and lights it in the slot's color.
        /// </summary>
        private Item SpawnTimeoutFlare(Vector3 position, int slotIndex)
        {
            try
            {
                // Only the yaw is randomised, so the flare stays upright.
                Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

                GameObject go = null;
                string[] candidates = new string[]
                {
                    "0_Items/Flare",
                    TimeoutFlarePrefabName
                };
                // Prefab names are tried in order just as for the bugle, and the first successful
                // instantiate is kept.
                for (int i = 0; i < candidates.Length && go == null; i++)
                {
                    try
                    {
                        go = PhotonNetwork.Instantiate(candidates[i], position, rotation, 0);
                    }
                    catch (Exception)
                    {
                        go = null;
                    }
                }
                if (go == null)
                {
                    // Logged once per StartTimeoutFlareRing, because the flag is reset there. The
                    // same flag also covers exceptions below.
                    if (!_timeoutFlareSpawnFailedLogged)
                    {
                        _timeoutFlareSpawnFailedLogged = true;
                        LogWarningIfEnabled("[GamePause] Timeout flare ring: could not spawn the flare prefab ('0_Items/Flare'). Ring disabled for this Timeout.");
                    }
                    return null;
                }

                Item item = go.GetComponent<Item>();
                // A spawned object without Item is destroyed over the network and is never
                // tracked.
                if (item == null)
                {
                    PhotonNetwork.Destroy(go);
                    return null;
                }

                // The flare is tracked before it is pinned and lit, so even if lighting fails,
                // StopTimeoutFlareRing still removes it.
                _timeoutFlares.Add(item);

                // Pin it in place for everyone before lighting it.
                if (item.photonView != null)
                {
                    // The kinematic pose goes out before the color data, so every client has the
                    // flare pinned before it is lit.
                    item.photonView.RPC("SetKinematicRPC", RpcTarget.All, true, position, rotation);
                }

                LightTimeoutFlare(item, slotIndex);
                return item;
            }
            catch (Exception ex)
            {
                if (!_timeoutFlareSpawnFailedLogged)
                {
                    _timeoutFlareSpawnFailedLogged = true;
                    LogWarningIfEnabled($"[GamePause] Timeout flare ring: spawn failed: {ex.Message}");
                }
                return null;
            }
        }

        /// <summary>
        /// Colors a flare for its ring slot, stores the color and the ItemUsed flag in its item
        /// data, sends that data to all clients, and applies the mute setting.
        /// </summary>
        private void LightTimeoutFlare(Item item, int slotIndex)
        {
            try
            {
                if (item == null || item.data == null)
                {
                    return;
                }

                Color color = GetTimeoutFlareColorForSlot(slotIndex);

                // Tint the glow locally first.
                Flare flare = item.GetComponent<Flare>();
                // flareColor is set only on this client's Flare. Other clients get the color
                // through the item data sent below.
                if (flare != null)
                {
                    flare.flareColor = color;
                }

                // Store the color and the used flag in the item data and sync it to everyone.
                SetItemColorData(item.data, DataEntryKey.Color, color);
                SetItemBoolData(item.data, DataEntryKey.ItemUsed, true);
                if (item.photonView != null)
                {
                    // The whole item data object goes to every client, including this one.
                    item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, item.data);
                }

                ApplyTimeoutFlareSoundSetting(item);
                // The delayed scan runs only when sound is off. It is started on the plugin, so it
                // keeps running after LightTimeoutFlare returns.
                if (timeoutFlareSoundEnabled == null || !timeoutFlareSoundEnabled.Value)
                {
                    StartCoroutine(MuteTimeoutFlareVfxRoutine(item));
                }
            }
            catch (Exception ex)
            {
                LogWarningIfEnabled($"[GamePause] Timeout flare ring: could not light a flare: {ex.Message}");
            }
        }

        /// <summary>Maps a preset name to its flare color; unknown names fall back to red.</summary>
        internal static bool TryGetFlarePresetColor(string name, out Color color)
        {
            // The name is trimmed and lowercased, and null becomes empty, so " Blue " matches blue
            // while null or an unknown name returns false with pure red.
            switch ((name ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "red": color = new Color(1f, 0.05f, 0.05f, 1f); return true;
                case "orange": color = new Color(1f, 0.5f, 0f, 1f); return true;
                case "yellow": color = new Color(1f, 0.92f, 0.1f, 1f); return true;
                case "green": color = new Color(0.1f, 1f, 0.1f, 1f); return true;
                case "cyan": color = new Color(0f, 1f, 1f, 1f); return true;
                case "blue": color = new Color(0.1f, 0.3f, 1f, 1f); return true;
                case "purple": color = new Color(0.6f, 0.2f, 1f, 1f); return true;
                case "pink": color = new Color(1f, 0.4f, 0.75f, 1f); return true;
                case "white": color = Color.white; return true;
                default: color = Color.red; return false;
            }
        }

        private static GameObject GetSegmentParentObject(object mapSegment)
        {
            if (mapSegment == null)
            {
                return null;
            }
            PropertyInfo property = mapSegment.GetType().GetProperty("segmentParent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
            {
                return property.GetValue(mapSegment, null) as GameObject;
            }
            FieldInfo field = mapSegment.GetType().GetField("segmentParent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field?.GetValue(mapSegment) as GameObject;
        }

        private static bool VoidSegmentReallyActive(MapHandler mapHandler)
        {
            try
            {
                if (!IsVoidBiomeActiveNow() || mapHandler == null || mapHandler.segments == null || mapHandler.segments.Length < 6)
                {
                    return false;
                }
                GameObject parent = GetSegmentParentObject(mapHandler.segments[5]);
                return parent != null && parent.activeInHierarchy;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Re-enables the VoidBiome object if something disabled it.
        /// </summary>
        private static void EnsureVoidBiomeObjectEnabled()
        {
            try
            {
                if (VoidBiome.instance != null && !VoidBiome.instance.gameObject.activeSelf)
                {
                    VoidBiome.instance.gameObject.SetActive(true);
                    LogInfoIfEnabled("[VoidDiag] Re-enabled the VoidBiome object before jumping back into the Void.");
                }
            }
            catch (Exception error)
            {
                LogWarningIfEnabled("[VoidDiag] Could not re-enable the VoidBiome object: " + error.Message);
            }
        }

        /// <summary>
        /// Deactivates the Void biome and switches the main map group back on.
        /// </summary>
        private static void LeaveVoidBiome(MapHandler mapHandler)
        {
            try
            {
                if (VoidBiome.instance != null)
                {
                    VoidBiome.instance.Deactivate();
                }
                if (mapHandler != null && mapHandler.segments != null && mapHandler.segments.Length > 3)
                {
                    GameObject volcanoParent = GetSegmentParentObject(mapHandler.segments[3]);
                    if (volcanoParent != null && volcanoParent.transform.parent != null)
                    {
                        volcanoParent.transform.parent.gameObject.SetActive(true);
                    }
                }
                LogInfoIfEnabled("[VoidDiag] Left the Void: VoidBiome deactivated and the main map group switched back on.");
            }
            catch (Exception error)
            {
                LogWarningIfEnabled("[VoidDiag] Could not cleanly leave the Void: " + error.Message);
            }
        }

        /// <summary>
        /// Accepts indexes for every exposed segment (0-5) plus the in-game Void index (6).
        /// </summary>
        private static Segment ClampSegment(int raw)
        {
            if (raw == 6)
            {
                return (Segment)(byte)raw;
            }
            if (raw < 0)
            {
                return Segment.Beach;
            }
            if (raw > 5)
            {
                raw = 5;
            }
            return (Segment)(byte)raw;
        }

        private static Vector3 GetCharacterPosition(Character character)
        {
            if (character == null)
            {
                return Vector3.zero;
            }

            if (character.Center != Vector3.zero)
            {
                return character.Center;
            }

            if (character.refs != null && character.refs.hip != null && character.refs.hip.Rig != null)
            {
                return character.refs.hip.Rig.position;
            }

            return character.transform.position;
        }

        private static string SanitizeFileName(string value)
        {
            string safe = string.IsNullOrWhiteSpace(value) ? "save" : value.Trim();
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in invalid)
            {
                safe = safe.Replace(c, '_');
            }
            return safe;
        }

        private static string BuildTransformPath(Transform transform)
        {
            if (transform == null)
            {
                return string.Empty;
            }

            var parts = new System.Text.StringBuilder(128);
            while (transform != null)
            {
                if (parts.Length == 0)
                {
                    parts.Insert(0, transform.name);
                }
                else
                {
                    parts.Insert(0, '/');
                    parts.Insert(0, transform.name);
                }

                transform = transform.parent;
            }

            return parts.ToString();
        }

        internal static string ResolveSegmentNameForSave(string segmentName)
        {
            try
            {
                MapHandler mapHandler = UnityEngine.Object.FindFirstObjectByType<MapHandler>();
                if (mapHandler != null && mapHandler.segments != null)
                {
                    string biome = mapHandler.GetCurrentBiome().ToString();
                    if (biome.Equals("Roots", StringComparison.OrdinalIgnoreCase)) return "Roots";
                    if (biome.Equals("Tropics", StringComparison.OrdinalIgnoreCase)) return "Tropics";
                    if (biome.IndexOf("Mesa", StringComparison.OrdinalIgnoreCase) >= 0) return "Mesa";
                    if (biome.IndexOf("Swamp", StringComparison.OrdinalIgnoreCase) >= 0
                        || biome.IndexOf("Gloom", StringComparison.OrdinalIgnoreCase) >= 0
                        || biome.IndexOf("Citadel", StringComparison.OrdinalIgnoreCase) >= 0) return "Citadel";
                }
            }
            catch (Exception) { }

            return segmentName;
        }

        internal static string ToDisplaySegmentName(string segmentName)
        {
            return ToDisplaySegmentName(segmentName, string.Empty);
        }

        internal static string ToDisplaySegmentName(string segmentName, string biomeId)
        {
            string normalized = NormalizeSegmentName(segmentName);
            if (normalized.Equals("Mesa", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Citadel", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            string variantDisplay = NormalizeBiomeDisplayName(biomeId, normalized);
            if (!string.IsNullOrWhiteSpace(variantDisplay))
            {
                return variantDisplay;
            }

            if (string.IsNullOrWhiteSpace(normalized))
            {
                return "-";
            }

            if (normalized.Equals("Beach", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Shore", StringComparison.OrdinalIgnoreCase))
            {
                return "Shore";
            }

            if (normalized.Equals("Tropics", StringComparison.OrdinalIgnoreCase))
            {
                return "Tropics/Roots";
            }

            if (normalized.Equals("Alpine", StringComparison.OrdinalIgnoreCase))
            {
                return "Alpine/Mesa";
            }

            return normalized;
        }

        private static string NormalizeSegmentName(string segmentName)
        {
            if (string.IsNullOrWhiteSpace(segmentName))
            {
                return string.Empty;
            }

            string value = segmentName.Trim();
            if (value.Equals("Tropics/Roots", StringComparison.OrdinalIgnoreCase))
            {
                return "Tropics";
            }

            if (value.Equals("Alpine/Mesa", StringComparison.OrdinalIgnoreCase))
            {
                return "Alpine";
            }

            return value;
        }

        private static string NormalizeBiomeDisplayName(string biomeId, string normalizedSegment)
        {
            if (string.IsNullOrWhiteSpace(biomeId))
            {
                return string.Empty;
            }

            string value = biomeId.Trim();
            if (value.StartsWith("Biome_", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring("Biome_".Length);
            }

            if (value.IndexOf("Roots", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Roots";
            }
            if (value.IndexOf("Tropics", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Tropics";
            }
            if (value.IndexOf("Alpine", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Alpine";
            }
            if (value.IndexOf("Mesa", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Mesa";
            }

            string compact = value.Replace("_", string.Empty).Replace("-", string.Empty).Trim();
            if (compact.Length >= 4)
            {
                int idx = GetBiomeCodeIndexForSegment(normalizedSegment);
                if (idx >= 0 && idx < compact.Length && TryGetBiomeNameFromCode(compact[idx], out string biomeName))
                {
                    return biomeName;
                }
            }

            return string.Empty;
        }

        private static int GetBiomeCodeIndexForSegment(string normalizedSegment)
        {
            if (string.IsNullOrWhiteSpace(normalizedSegment))
            {
                return -1;
            }

            if (normalizedSegment.Equals("Beach", StringComparison.OrdinalIgnoreCase) ||
                normalizedSegment.Equals("Shore", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            if (normalizedSegment.Equals("Tropics", StringComparison.OrdinalIgnoreCase) ||
                normalizedSegment.Equals("Roots", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }
            if (normalizedSegment.Equals("Alpine", StringComparison.OrdinalIgnoreCase) ||
                normalizedSegment.Equals("Mesa", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }
            if (normalizedSegment.Equals("Volcano", StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }
            if (normalizedSegment.Equals("Peak", StringComparison.OrdinalIgnoreCase))
            {
                return 4;
            }

            return -1;
        }

        private static bool TryGetBiomeNameFromCode(char code, out string biomeName)
        {
            biomeName = string.Empty;
            switch (char.ToUpperInvariant(code))
            {
                case 'S':
                    biomeName = "Shore";
                    return true;
                case 'T':
                    biomeName = "Tropics";
                    return true;
                case 'R':
                    biomeName = "Roots";
                    return true;
                case 'A':
                    biomeName = "Alpine";
                    return true;
                case 'M':
                    biomeName = "Mesa";
                    return true;
                case 'V':
                    biomeName = "Volcano";
                    return true;
                case 'P':
                    biomeName = "Peak";
                    return true;
                default:
                    return false;
            }
        }

        private static string NormalizeObjectName(string objectName)
        {
            if (string.IsNullOrWhiteSpace(objectName))
            {
                return string.Empty;
            }

            const string suffix = "(Clone)";
            string normalized = objectName.Trim();
            if (normalized.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(0, normalized.Length - suffix.Length).TrimEnd();
            }

            return normalized;
        }

        private static bool IsGroundItemCandidate(Item item)
        {
            if (item == null || !item.gameObject.activeInHierarchy || TfaApocalypse.IsTransientWeatherItem(item))
            {
                return false;
            }

            if (Instance != null && (Instance.IsTimeoutFlare(item) || Instance.IsTimeoutBugle(item)))
            {
                return false;
            }

            if (item.itemState == ItemState.InBackpack)
            {
                return false;
            }

            if (item.holderCharacter != null || item.trueHolderCharacter != null)
            {
                return false;
            }

            Transform t = item.transform;
            if (t == null)
            {
                return false;
            }
            if (t.GetComponentInParent<Player>() != null || t.GetComponentInParent<Character>() != null)
            {
                return false;
            }

            return true;
        }

        private static float GetMagicBeanVineCurrentLength(MagicBeanVine vine)
        {
            return GetFloatFieldValue(vine, MagicBeanVineCurrentLengthField, 0f);
        }

        private static float GetMagicBeanVineInitialLength(MagicBeanVine vine)
        {
            return GetFloatFieldValue(vine, MagicBeanVineInitialLengthField, 0f);
        }

        private static float GetMagicBeanVineMaxLength(MagicBeanVine vine)
        {
            return GetFloatFieldValue(vine, MagicBeanVineMaxLengthField, 0f);
        }
    }
}
