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
                    if (datePart.Length != 6 || !datePart.All(char.IsDigit)) continue;
                    string timePart = tokens[i + 1];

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
                    if (ampm == "PM" && hour != 12) hour += 12;
                    if (ampm == "AM" && hour == 12) hour = 0;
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
            string tag = ExtractExpeditionPrefix(fullPath);
            if (string.IsNullOrEmpty(tag))
                return;

            currentExpeditionPrefix = tag;
            expeditionRunIdSyncPending = true;
            if (enableLogs) Logger.LogInfo($"[Expedition] Switched active expedition to '{tag}' from loaded file.");
            _expeditionSettleToken++;
            StartCoroutine(SettleExpeditionRunIdAfterLoad(_expeditionSettleToken));
            StartCoroutine(LogGloomHeightsAfterLoad());
        }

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
            if (normalizedName.Equals("Autosave", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveAutosaveSlotPath();
            }

            // Manual saves are always kept inside the current expedition.
            string prefix = GetOrCreateCurrentExpeditionPrefix();
            string prefixedMarker = prefix + "--";
            if (!normalizedName.StartsWith(prefixedMarker, StringComparison.OrdinalIgnoreCase))
            {
                normalizedName = prefixedMarker + normalizedName;
            }

            return BuildUniqueSavePath(normalizedName);
        }

        private string ResolveAutosaveSlotPath()
        {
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

                if (existing.Length >= maxSlots)
                {
                    FileInfo oldest = existing.OrderBy(f => f.LastWriteTimeUtc).First();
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

            return newPath;
        }

        private bool EnsureSaveDirectoryReady(bool showStatus)
        {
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

            foreach (string candidate in candidates.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (TryActivateSaveDirectory(candidate, out string candidateFailureReason))
                {
                    return true;
                }

                lastFailureReason = candidateFailureReason;
                if (enableLogs) Logger.LogWarning($"Save directory '{candidate}' is unavailable: {candidateFailureReason}");
            }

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

        private static string Safe(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return "-";
        }

        internal static string FormatRunSummary(SaveMetadata metadata)
        {
            if (metadata == null)
            {
                return "Run: Day -  Time: -  Duration: -  Difficulty: -";
            }

            string day = metadata.runDay.HasValue
                ? $"Day {metadata.runDay.Value.ToString(CultureInfo.InvariantCulture)}"
                : "Day -";

            string inGameTime = ResolveInGameTimeText(metadata);
            string duration = FormatRunDuration(metadata.runTimeSeconds);
            string difficulty = FormatDifficultyLabel(metadata.ascent);

            return $"Run: {day}  Time: {inGameTime}  Duration: {duration}  Difficulty: {difficulty}";
        }

        internal static string FormatFogProgressLine(SaveMetadata metadata)
        {
            if (metadata == null || !metadata.fogProgressPercent.HasValue)
            {
                return string.Empty;
            }

            int rounded = Mathf.RoundToInt(Mathf.Clamp(metadata.fogProgressPercent.Value, 0f, 100f));
            return string.Format(CultureInfo.InvariantCulture, "Fog: {0}%", rounded);
        }

        internal static string FormatDifficultyLabel(int ascent)
        {
            if (ascent < 0)
            {
                return "Tenderfoot";
            }

            if (ascent == 0)
            {
                return "Peak";
            }

            return "Ascent " + ascent.ToString(CultureInfo.InvariantCulture);
        }

        private static string ResolveInGameTimeText(SaveMetadata metadata)
        {
            if (metadata == null)
            {
                return "-";
            }

            if (!string.IsNullOrWhiteSpace(metadata.inGameTime))
            {
                return metadata.inGameTime.Trim();
            }

            if (!metadata.timeOfDay.HasValue)
            {
                return "-";
            }

            float rawTime = metadata.timeOfDay.Value;
            if (float.IsNaN(rawTime) || float.IsInfinity(rawTime))
            {
                return "-";
            }

            float clockHours = rawTime;
            if (clockHours >= 0f && clockHours <= 1.01f)
            {
                clockHours *= 24f;
            }

            clockHours = Mathf.Repeat(clockHours, 24f);

            int hour24 = Mathf.FloorToInt(clockHours);
            int minute = Mathf.RoundToInt((clockHours - hour24) * 60f);
            if (minute >= 60)
            {
                minute -= 60;
                hour24 = (hour24 + 1) % 24;
            }

            int hour12 = hour24 % 12;
            if (hour12 == 0)
            {
                hour12 = 12;
            }

            string suffix = hour24 >= 12 ? "PM" : "AM";
            return hour12.ToString(CultureInfo.InvariantCulture)
                   + ":"
                   + minute.ToString("00", CultureInfo.InvariantCulture)
                   + " "
                   + suffix;
        }

        private static string FormatRunDuration(float? runTimeSeconds)
        {
            if (!runTimeSeconds.HasValue)
            {
                return "-";
            }

            float value = runTimeSeconds.Value;
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return "-";
            }

            TimeSpan elapsed = TimeSpan.FromSeconds(Math.Max(0d, value));
            if (elapsed.TotalHours >= 1d)
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:D2}:{1:D2}:{2:D2}",
                    (int)elapsed.TotalHours,
                    elapsed.Minutes,
                    elapsed.Seconds);
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:D2}:{1:D2}",
                elapsed.Minutes,
                elapsed.Seconds);
        }

        private static string FormatBytes(long size)
        {
            if (size < 1024L)
            {
                return string.Format("{0} B", size);
            }

            if (size < 1048576L)
            {
                return string.Format("{0:F1} KB", size / 1024f);
            }

            return string.Format("{0:F1} MB", size / 1048576f);
        }

        private void SetStatus(string message, Color color, float durationSeconds)
        {
            statusMessage = message;
            statusColor = color;
            statusMessageUntil = Time.unscaledTime + Mathf.Max(0.5f, durationSeconds);
        }

        private static Texture2D MakeTexture(Color color)
        {
            Texture2D texture = new Texture2D(2, 2);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels(new[] { color, color, color, color });
            texture.Apply();
            return texture;
        }

        private static Texture2D MakeRoundedTexture(Color color, int cornerRadius, int size = 48)
        {
            int width = Mathf.Max(8, size);
            int height = Mathf.Max(8, size);
            int resolvedCornerRadius = Mathf.Clamp(cornerRadius, 0, Mathf.Min(width, height) / 2);
            float radiusSquared = resolvedCornerRadius * resolvedCornerRadius;

            Texture2D texture = new Texture2D(width, height, TextureFormat.ARGB32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;

            Color transparent = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    bool inside = true;

                    if (x < resolvedCornerRadius && y < resolvedCornerRadius)
                    {
                        float dx = resolvedCornerRadius - x - 0.5f;
                        float dy = resolvedCornerRadius - y - 0.5f;
                        inside = (dx * dx + dy * dy) <= radiusSquared;
                    }
                    else if (x >= width - resolvedCornerRadius && y < resolvedCornerRadius)
                    {
                        float dx = x - (width - resolvedCornerRadius) + 0.5f;
                        float dy = resolvedCornerRadius - y - 0.5f;
                        inside = (dx * dx + dy * dy) <= radiusSquared;
                    }
                    else if (x < resolvedCornerRadius && y >= height - resolvedCornerRadius)
                    {
                        float dx = resolvedCornerRadius - x - 0.5f;
                        float dy = y - (height - resolvedCornerRadius) + 0.5f;
                        inside = (dx * dx + dy * dy) <= radiusSquared;
                    }
                    else if (x >= width - resolvedCornerRadius && y >= height - resolvedCornerRadius)
                    {
                        float dx = x - (width - resolvedCornerRadius) + 0.5f;
                        float dy = y - (height - resolvedCornerRadius) + 0.5f;
                        inside = (dx * dx + dy * dy) <= radiusSquared;
                    }

                    texture.SetPixel(x, y, inside ? color : transparent);
                }
            }

            texture.Apply();
            return texture;
        }

        private void EnsureStyles()
        {
            if (stylesBuilt)
            {
                return;
            }

            overlayTexture = MakeTexture(new Color(0.01f, 0.04f, 0.08f, 0.26f));
            windowTexture = MakeTexture(new Color(0.08f, 0.13f, 0.18f, 0.98f));
            sectionTexture = MakeTexture(new Color(0.12f, 0.18f, 0.24f, 0.98f));
            cardTexture = MakeTexture(new Color(0.1f, 0.16f, 0.22f, 0.96f));
            warningCardTexture = MakeTexture(new Color(0.28f, 0.21f, 0.07f, 0.96f));
            buttonTexture = MakeRoundedTexture(new Color(0.16f, 0.43f, 0.35f, 0.98f), 10);
            buttonHoverTexture = MakeRoundedTexture(new Color(0.19f, 0.54f, 0.43f, 0.98f), 10);
            dangerButtonTexture = MakeRoundedTexture(new Color(0.58f, 0.18f, 0.18f, 0.98f), 10);
            textFieldTexture = MakeRoundedTexture(new Color(0.08f, 0.11f, 0.14f, 1f), 8);

            windowStyle = new GUIStyle(GUI.skin.window)
            {
                padding = new RectOffset(12, 12, 24, 12),
                fontSize = 14,
                fontStyle = FontStyle.Bold
            };
            windowStyle.normal.background = windowTexture;
            windowStyle.normal.textColor = Color.white;

            sectionStyle = new GUIStyle(GUI.skin.box)
            {
                border = new RectOffset(6, 6, 6, 6),
                padding = new RectOffset(10, 10, 10, 10),
                margin = new RectOffset(3, 3, 3, 3)
            };
            sectionStyle.normal.background = sectionTexture;
            sectionStyle.normal.textColor = Color.white;

            titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold
            };
            titleStyle.normal.textColor = Color.white;

            subtitleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold
            };
            subtitleStyle.normal.textColor = new Color(0.78f, 0.92f, 1f, 1f);

            normalLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                wordWrap = true
            };
            normalLabelStyle.normal.textColor = new Color(0.88f, 0.92f, 0.95f, 1f);

            errorLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                wordWrap = true
            };
            errorLabelStyle.normal.textColor = new Color(1f, 0.88f, 0.35f, 1f);

            softButtonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(10, 10, 10, 10),
                padding = new RectOffset(8, 8, 5, 5)
            };
            softButtonStyle.normal.background = buttonTexture;
            softButtonStyle.normal.textColor = Color.white;
            softButtonStyle.hover.background = buttonHoverTexture;
            softButtonStyle.hover.textColor = Color.white;
            softButtonStyle.active.background = buttonHoverTexture;
            softButtonStyle.active.textColor = Color.white;

            dangerButtonStyle = new GUIStyle(softButtonStyle);
            dangerButtonStyle.normal.background = dangerButtonTexture;
            dangerButtonStyle.normal.textColor = Color.white;
            dangerButtonStyle.hover.background = dangerButtonTexture;
            dangerButtonStyle.hover.textColor = Color.white;
            dangerButtonStyle.active.background = dangerButtonTexture;
            dangerButtonStyle.active.textColor = Color.white;

            textFieldStyle = new GUIStyle(GUI.skin.textField)
            {
                border = new RectOffset(8, 8, 8, 8),
                padding = new RectOffset(8, 8, 5, 5)
            };
            textFieldStyle.normal.background = textFieldTexture;
            textFieldStyle.normal.textColor = Color.white;
            textFieldStyle.focused.background = textFieldTexture;
            textFieldStyle.focused.textColor = Color.white;

            cardStyle = new GUIStyle(GUI.skin.box)
            {
                border = new RectOffset(4, 4, 4, 4),
                padding = new RectOffset(8, 8, 8, 8),
                margin = new RectOffset(1, 1, 1, 1)
            };
            cardStyle.normal.background = cardTexture;
            cardStyle.normal.textColor = Color.white;

            cardWarningStyle = new GUIStyle(cardStyle);
            cardWarningStyle.normal.background = warningCardTexture;
            cardWarningStyle.normal.textColor = Color.white;

            stylesBuilt = true;
        }

        private void DrawOverlay()
        {
            Color old = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), overlayTexture, ScaleMode.StretchToFill);
            GUI.color = old;
        }

        private void DestroyUiResources()
        {
            if (overlayTexture != null)
            {
                UnityEngine.Object.Destroy(overlayTexture);
            }

            if (windowTexture != null)
            {
                UnityEngine.Object.Destroy(windowTexture);
            }

            if (sectionTexture != null)
            {
                UnityEngine.Object.Destroy(sectionTexture);
            }

            if (cardTexture != null)
            {
                UnityEngine.Object.Destroy(cardTexture);
            }

            if (warningCardTexture != null)
            {
                UnityEngine.Object.Destroy(warningCardTexture);
            }

            if (buttonTexture != null)
            {
                UnityEngine.Object.Destroy(buttonTexture);
            }

            if (buttonHoverTexture != null)
            {
                UnityEngine.Object.Destroy(buttonHoverTexture);
            }

            if (dangerButtonTexture != null)
            {
                UnityEngine.Object.Destroy(dangerButtonTexture);
            }

            if (textFieldTexture != null)
            {
                UnityEngine.Object.Destroy(textFieldTexture);
            }
        }
    }
}
