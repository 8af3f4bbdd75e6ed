/*
 * Parses timestamps out of save file names, picks file paths for manual saves and rotating
 * autosaves, finds a writable save folder, and turns exceptions into short status lines. When a
 * save is loaded, AdoptExpeditionFromLoadedFile records the file's expedition prefix and starts a
 * coroutine that polls RunManager until its RunId stops changing. A shared token and the pending
 * flag let a newer load cancel older polling. Save names are the expedition prefix, then "--",
 * then the rest of the name. Within this code, saveDirectory is only reassigned by
 * TryActivateSaveDirectory, after a test write succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarreLor
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Reads only the part after the first "--", or the whole name if there is none. A
        /// six-digit yyMMdd token followed by a token such as "345pm.peaksave.json" gives that day
        /// at 15:45. The clock digits end right before the am/pm suffix. Colons are not accepted,
        /// because the hour part would then be "3:" and fail int.TryParse. Returns null for empty
        /// input, when nothing matches, or on any exception.
        /// </summary>
        internal static DateTime? ParseEmbeddedSaveDate(string fileNameOrPath)
        {
            if (string.IsNullOrEmpty(fileNameOrPath)) return null;
            try
            {
                string name = Path.GetFileName(fileNameOrPath);
                int sep = name.IndexOf("--", StringComparison.Ordinal);
                string remainder = sep >= 0 ? name.Substring(sep + 2) : name;
                string[] tokens = remainder.Split('-');
                for (int i = 0; i < tokens.Length - 1; i++)
                {
                    string datePart = tokens[i];
                    // The loop stops one token early, so the last token can only ever be a time.
                    // The first six-digit token that passes all checks wins.
                    if (datePart.Length != 6 || !datePart.All(char.IsDigit)) continue;
                    string timePart = tokens[i + 1];

                    // "am" is searched before "pm", so a later "am" in the same token is used even
                    // when a "pm" comes first.
                    int ampmIdx = timePart.IndexOf("am", StringComparison.OrdinalIgnoreCase);
                    if (ampmIdx < 0) ampmIdx = timePart.IndexOf("pm", StringComparison.OrdinalIgnoreCase);
                    if (ampmIdx < 3) continue; // need at least H:MM
                    string clock = timePart.Substring(0, ampmIdx);
                    string ampm = timePart.Substring(ampmIdx, 2).ToUpperInvariant();
                    if (clock.Length < 3) continue;
                    string minutesPart = clock.Substring(clock.Length - 2);
                    string hoursPart = clock.Substring(0, clock.Length - 2);

                    if (!DateTime.TryParseExact(datePart, "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime baseDate)) continue;
                    if (!int.TryParse(hoursPart, out int hour) || !int.TryParse(minutesPart, out int minute)) continue;
                    // 12-hour to 24-hour conversion: 3pm becomes 15, 12pm stays 12, and 12am
                    // becomes 0.
                    if (ampm == "PM" && hour != 12) hour += 12;
                    if (ampm == "AM" && hour == 12) hour = 0;
                    // Catches values such as "1345pm", where hour 13 + 12 = 25, and minutes above
                    // 59. The loop then moves on to the next token.
                    if (hour < 0 || hour > 23 || minute < 0 || minute > 59) continue;

                    return baseDate.Date.AddHours(hour).AddMinutes(minute);
                }
            }
            catch { }
            return null;
        }

        // Rebind the active expedition to a just-loaded save file and wait for its run id to settle.
        private void AdoptExpeditionFromLoadedFile(string fullPath)
        {
            // If no prefix can be taken from the path, the active expedition stays as it is and no
            // coroutine starts.
            string tag = ExtractExpeditionPrefix(fullPath);
            if (string.IsNullOrEmpty(tag))
                return;

            currentExpeditionPrefix = tag;
            expeditionRunIdSyncPending = true;
            if (enableLogs) Logger.LogInfo($"[Expedition] Switched active expedition to '{tag}' from loaded file.");
            // Bumping the token makes any settle coroutine that is still running exit at its next
            // poll, so only the newest load can set lastExpeditionRunId.
            _expeditionSettleToken++;
            StartCoroutine(SettleExpeditionRunIdAfterLoad(_expeditionSettleToken));
            StartCoroutine(LogGloomHeightsAfterLoad());
        }

        /// <summary>
        /// Polls every 0.5 s of real time, so a paused timescale has no effect. The RunId must read
        /// the same non-empty value for 4 s. The first matching read sets the candidate, and eight
        /// more identical reads reach 4.0, so the earliest settle is about 4.5 s. After 90 s it
        /// gives up and leaves expeditionRunIdSyncPending set.
        /// </summary>
        private IEnumerator SettleExpeditionRunIdAfterLoad(int token)
        {
            Guid candidate = Guid.Empty;
            float stableFor = 0f;
            float waited = 0f;
            const float stabilityWindow = 4f;
            const float timeout = 90f;
            const float pollStep = 0.5f;

            while (waited < timeout)
            {
                yield return new WaitForSecondsRealtime(pollStep);
                waited += pollStep;

                // Stops when a newer load has started or when something else has already cleared
                // the pending flag.
                if (token != _expeditionSettleToken || !expeditionRunIdSyncPending)
                {
                    yield break;
                }

                Guid live = Guid.Empty;
                try
                {
                    RunManager runManager = RunManager.Instance;
                    if (runManager != null)
                    {
                        live = runManager.RunId;
                    }
                }
                catch (Exception) { }

                // An empty id, or any change in the id, restarts the stability window from zero.
                if (live == Guid.Empty || live != candidate)
                {
                    candidate = live;
                    stableFor = 0f;
                    continue;
                }

                stableFor += pollStep;
                if (stableFor >= stabilityWindow)
                {
                    lastExpeditionRunId = candidate;
                    expeditionRunIdSyncPending = false;
                    LogInfoIfEnabled($"[Expedition] Settled run id after load (timer): {candidate}");
                    yield break;
                }
            }
        }

        private string ResolveSavePathForName(string saveName)
        {
            string normalizedName = NormalizeSaveDisplayName(saveName);
            // "Autosave" in any letter case goes to the rotating slot instead of a uniquely
            // numbered manual file.
            if (normalizedName.Equals("Autosave", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveAutosaveSlotPath();
            }

            // Manual saves are always kept inside the current expedition.
            string prefix = GetOrCreateCurrentExpeditionPrefix();
            string prefixedMarker = prefix + "--";
            // Adds the prefix only when the name lacks it, so "Base" under prefix "E1" becomes
            // "E1--Base", and "e1--Base" is left as it is.
            if (!normalizedName.StartsWith(prefixedMarker, StringComparison.OrdinalIgnoreCase))
            {
                normalizedName = prefixedMarker + normalizedName;
            }

            return BuildUniqueSavePath(normalizedName);
        }

        private string ResolveAutosaveSlotPath()
        {
            // Config values outside 1..100 are clamped, so at least one autosave slot always
            // exists.
            int maxSlots = Mathf.Clamp(autoSaveMaxSlots.Value, 1, 100);
            string prefix = GetOrCreateCurrentExpeditionPrefix();
            string runToken = UiBuildDefaultSaveFileName();

            string newName = prefix + "--Autosave-" + runToken + ".peaksave.json";
            string newPath = Path.Combine(saveDirectory, newName);

            string autosavePattern = prefix + "--Autosave-*.peaksave.json";

            try
            {
                DirectoryInfo dir = new DirectoryInfo(saveDirectory);
                FileInfo[] existing = dir.GetFiles(autosavePattern, SearchOption.TopDirectoryOnly);

                // Deletes the oldest files so that, once the new file is written, the count fits
                // the limit. With 5 existing and 3 slots, Take(3) removes three, leaving 2 plus
                // the new one. When the count is below the limit, the Take count is zero or
                // negative and nothing is deleted.
                foreach (FileInfo oldest in existing.OrderBy(f => f.LastWriteTimeUtc).Take(existing.Length - maxSlots + 1))
                {
                    try
                    {
                        oldest.Delete();
                    }
                    catch (Exception ex)
                    {
                        if (enableLogs) Logger.LogWarning($"Could not delete oldest autosave '{oldest.Name}' during rotation: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                if (enableLogs) Logger.LogWarning($"Could not enumerate existing autosaves for rotation: {ex.Message}");
            }

            // Only the path is returned; the new autosave file is not created here. Rotation has
            // already run even if the later write fails.
            return newPath;
        }

        private bool EnsureSaveDirectoryReady(bool showStatus)
        {
            // In TFA view only the current folder is tried, with no fallback to the other folders.
            if (tfaView)
            {
                if (TryActivateSaveDirectory(saveDirectory, out string tfaFailureReason))
                {
                    return true;
                }

                if (enableLogs) Logger.LogWarning($"TFA save directory '{saveDirectory}' is unavailable: {tfaFailureReason}");
                if (showStatus)
                {
                    SetStatus($"Save failed: {tfaFailureReason}", Color.red, 6f);
                }

                return false;
            }

            string[] candidates = { saveDirectory, preferredSaveDirectory, fallbackSaveDirectory };
            string lastFailureReason = string.Empty;

            // Tries the current, preferred and fallback folders in that order. Blank entries and
            // case-insensitive duplicates are skipped, and the first writable folder becomes
            // saveDirectory.
            foreach (string candidate in candidates.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (TryActivateSaveDirectory(candidate, out string candidateFailureReason))
                {
                    return true;
                }

                lastFailureReason = candidateFailureReason;
                if (enableLogs) Logger.LogWarning($"Save directory '{candidate}' is unavailable: {candidateFailureReason}");
            }

            // Only the last failure reason is shown; earlier ones appear in the log only.
            if (showStatus)
            {
                SetStatus(string.IsNullOrWhiteSpace(lastFailureReason)
                    ? "Save failed: no writable save folder."
                    : $"Save failed: {lastFailureReason}", Color.red, 6f);
            }

            return false;
        }

        private bool TryActivateSaveDirectory(string candidate, out string failureReason)
        {
            failureReason = string.Empty;

            if (string.IsNullOrWhiteSpace(candidate))
            {
                failureReason = "invalid save folder path";
                return false;
            }

            try
            {
                Directory.CreateDirectory(candidate);
                // Creating and deleting a small file shows that the folder is really writable,
                // which an existence check alone would not show.
                string testFile = System.IO.Path.Combine(candidate, ".taynsm_write_test.tmp");
                File.WriteAllText(testFile, "ok");
                File.Delete(testFile);

                if (!string.Equals(saveDirectory, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    if (enableLogs) Logger.LogWarning($"Switching save directory to '{candidate}'.");
                }

                saveDirectory = candidate;
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                failureReason = "save folder is not writable";
                return false;
            }
            catch (Exception ex)
            {
                failureReason = string.IsNullOrWhiteSpace(ex.Message) ? "save folder is unavailable" : ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Uses the innermost exception's message, keeps only its first line, and cuts it to 90
        /// characters plus "...". A null or empty message falls back to a generic text.
        /// Access-denied errors get their own fixed wording.
        /// </summary>
        private static string BuildSaveFailureStatus(Exception ex)
        {
            if (ex is UnauthorizedAccessException)
            {
                return "Save failed: save folder is not writable.";
            }

            string message = ex?.GetBaseException()?.Message;
            if (string.IsNullOrWhiteSpace(message))
            {
                return "Save failed. Check BepInEx log.";
            }

            message = message.Trim();
            int breakIndex = message.IndexOfAny(new[] { '\r', '\n' });
            if (breakIndex >= 0)
            {
                message = message.Substring(0, breakIndex).Trim();
            }

            if (message.Length > 90)
            {
                message = message.Substring(0, 90).TrimEnd() + "...";
            }

            return $"Save failed: {message}";
        }

        /// <summary>
        /// Same trimming as the save variant, without the access-denied special case.
        /// </summary>
        private static string BuildLoadFailureStatus(Exception ex)
        {
            string message = ex?.GetBaseException()?.Message;
            if (string.IsNullOrWhiteSpace(message))
            {
                return "Load failed. Check BepInEx log.";
            }

            message = message.Trim();
            int breakIndex = message.IndexOfAny(new[] { '\r', '\n' });
            if (breakIndex >= 0)
            {
                message = message.Substring(0, breakIndex).Trim();
            }

            if (message.Length > 90)
            {
                message = message.Substring(0, 90).TrimEnd() + "...";
            }

            return $"Load failed: {message}";
        }

        /// <summary>
        /// Puts "-" in place of null, empty or whitespace-only text, so the output never shows a
        /// blank field.
        /// </summary>
        private static string Safe(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return "-";
        }

    }
}
