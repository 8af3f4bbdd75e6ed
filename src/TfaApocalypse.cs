/*
 * Decides whether the host's current run counts as a standard Apocalypse run. If it does, it adds
 * a suffix to save names and serialises the live Apocalypse values, weather and props into a JSON
 * entry that is spliced into the save file. On load, ApplyForLoad reads that entry back through
 * ReadEntry, while ApplyForTfaLoad works from the recipe sidecar instead. Both cancel any pending
 * weather restore, then switch Apocalypse in the room on or off and schedule a new restore. A
 * lock-guarded path set remembers which saves were marked as carrying an entry, and every step
 * catches exceptions and falls back to leaving the name, contents or room as they were.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GarreLor
{
    // What an alive Apocalypse means for a save - from the host's own current run - and putting
    // countdowns and weather back when a save is loaded.
    internal static class TfaApocalypse
    {
        /// <summary>
        /// EnsureName appends this after trimming trailing spaces, so "Run 1 " becomes "Run
        /// 1-Apocalypse".
        /// </summary>
        internal const string NameSuffix = "-Apocalypse";

        // TFA's cached event values travel with the save, under their own key, whole.
        private const string EntryName = "tfaApocalypse";

        private const string Tag = "[TFA Apocalypse] ";

        private static void Log(string message)
        {
            SaveManagerPlugin.LogInfoIfEnabled(Tag + message);
        }

        private static void Warn(string message)
        {
            SaveManagerPlugin.LogWarningIfEnabled(Tag + message);
        }

        // Only a run where the host is inside a standard Apocalypse adds the suffix.
        internal static bool IsRun => TfaBridge.IsApocalypseStandardRun;

        // The name a save takes right now: the chosen name plus the Apocalypse suffix while
        // Apocalypse is alive, as is (already suffixed or not) otherwise.
        internal static string EnsureName(string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name) || !IsRun)
                {
                    return name;
                }

                // Any case-insensitive occurrence counts, so "my apocalypse run" comes back
                // unchanged and saving twice never stacks the suffix.
                if (name.IndexOf("Apocalypse", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return name; // Already part of the name - overwriting works.
                }

                return name.TrimEnd() + NameSuffix;
            }
            catch (Exception)
            {
                return name;
            }
        }

        // TFA spawns cactus-rain objects during weather.
        internal static bool IsTransientWeatherItem(Item item)
        {
            try
            {
                // A missing item or PhotonView gives null data, which falls through to false
                // instead of throwing.
                Photon.Pun.PhotonView view = item == null ? null : item.GetComponent<Photon.Pun.PhotonView>();
                object[] data = view == null ? null : view.InstantiationData;
                // Only the first instantiation-data element is checked, and it must match the id
                // exactly with an ordinal, case-sensitive comparison.
                return data is { Length: > 0 } && data[0] is string id
                    && string.Equals(id, "FA_CactusRain", StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Which saves were marked as carrying an Apocalypse entry.
        private static readonly HashSet<string> marked =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Adds or removes the path depending on hasEntry, so marking the same path twice is
        /// harmless, and empty paths are ignored. The set compares paths case-insensitively and is
        /// locked on itself for every access.
        /// </summary>
        internal static void Mark(string fullPath, bool hasEntry)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return;
            }

            lock (marked)
            {
                if (hasEntry)
                {
                    marked.Add(fullPath);
                }
                else
                {
                    marked.Remove(fullPath);
                }
            }
        }

        /// <summary>
        /// Null or empty paths are never reported as marked.
        /// </summary>
        internal static bool Has(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return false;
            }

            lock (marked)
            {
                return marked.Contains(fullPath);
            }
        }

        // The moment a save is written: the live Apocalypse state, whole - only during a
        // standard Apocalypse run; null otherwise.
        internal static string CaptureEntryJson()
        {
            try
            {
                if (!IsRun)
                {
                    return null;
                }

                // The timestamp uses the round-trip "o" format in the invariant culture, so it
                // reads the same whatever the machine's locale.
                TfaApocalypseEntry entry = new TfaApocalypseEntry
                {
                    capturedUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                    tfaVersion = TfaBridge.InstalledVersion,
                    roomValues = TfaBridge.CaptureApocalypseValues(),
                    weather = TfaWeather.Capture(),
                    props = TfaWeather.CaptureProps()
                };
                Log("Apocalypse settings captured for the save: " + entry.roomValues.Count + " values.");
                // The entry is written on a single line (Formatting.None), ready for InsertEntry
                // to splice into the save text.
                return JsonConvert.SerializeObject(entry, Formatting.None);
            }
            catch (Exception ex)
            {
                Warn("Could not capture the Apocalypse settings: " + ex.Message);
                return null;
            }
        }

        // Adds the entry (appended before the final closing brace) to a save's file contents.
        internal static string InsertEntry(string saveFileContents, string entryJson)
        {
            try
            {
                if (string.IsNullOrEmpty(entryJson) || string.IsNullOrEmpty(saveFileContents))
                {
                    return saveFileContents;
                }

                // The splice works on the text and does not parse the JSON: everything after the
                // last '}' is dropped, and the entry goes before a new closing brace.
                int close = saveFileContents.LastIndexOf('}');
                if (close < 0)
                {
                    return saveFileContents;
                }

                string body = saveFileContents.Substring(0, close).TrimEnd();
                // Worked example: "{\r\n}" trims to "{", so no comma is added and the result is a
                // one-key object. A body ending in a value gets ",\r\n  " so the new key follows
                // the existing ones.
                string joint = body.EndsWith("{", StringComparison.Ordinal) ? "\r\n  " : ",\r\n  ";
                return body + joint + "\"" + EntryName + "\": " + entryJson + "\r\n}";
            }
            catch (Exception)
            {
                return saveFileContents;
            }
        }

        internal static TfaApocalypseEntry ReadEntry(string fullPath)
        {
            try
            {
                // A missing file or invalid JSON lands in the catch and returns null, the same
                // result as a save without the key.
                JObject root = JObject.Parse(System.IO.File.ReadAllText(fullPath));
                JToken node = root[EntryName];
                return node == null ? null : node.ToObject<TfaApocalypseEntry>();
            }
            catch (Exception ex)
            {
                Warn("Could not read the Apocalypse entry of '" + fullPath + "': " + ex.Message);
                return null;
            }
        }

        // One save load, driven by the save's recipe sidecar:
        //  - daily recipes (any format) put the exact clock back;
        //  - new recipes (format 3) apply Apocalypse state + weather + events
        //    (respecting a chosen "start without Apocalypse");
        //  - older / basic saves: nothing else changes.
        internal static void ApplyForTfaLoad(string fullPath, bool? withApocalypse = null)
        {
            try
            {
                if (!TfaBridge.IsInstalled)
                {
                    return;
                }

                TfaRecipe recipe = TfaBridge.ReadSidecar(fullPath);
                if (recipe == null)
                {
                    return;
                }

                // A daily recipe without stored seconds takes the cancel branch, so a clock left
                // over from an earlier load never carries into this one.
                if (recipe.daily && recipe.dailySeconds != null)
                {
                    TfaBridge.ScheduleDailyClock(fullPath, recipe.dailySeconds.Value);
                }
                else
                {
                    TfaBridge.CancelDailyClock();
                }

                // Format 2 and older recipes stop here, after the clock handling, leaving
                // Apocalypse and weather untouched.
                if (recipe.format < 3)
                {
                    return;
                }

                // This clears a restore queued by an earlier load before a new one may be
                // scheduled, so stale weather from another save is not applied.
                TfaWeather.CancelRestore();
                // Null means no choice was made and the recipe decides. For example,
                // recipe.apocalypse true with withApocalypse false gives start false, which leads
                // to the switch-off branch.
                bool start = recipe.apocalypse && (withApocalypse == null || withApocalypse.Value);
                if (start)
                {
                    TfaBridge.ApplyApocalypseToRoom(recipe.roomValues, true);
                    if (recipe.weather != null || recipe.props != null)
                    {
                        TfaWeather.ScheduleRestore(fullPath, recipe.weather, recipe.props);
                    }
                    Log("TFA save: Apocalypse ON with the saved settings"
                        + (recipe.weather != null ? " and the saved weather." : " (no weather snapshot)."));
                }
                else if (TfaBridge.IsApocalypseOn)
                {
                    // Only reached while Apocalypse is on, so an off load switches off a running
                    // Apocalypse but changes nothing when it is already off.
                    TfaBridge.ApplyApocalypseToRoom(null, false);
                    Log(recipe.apocalypse
                        ? "Apocalypse switched off for this load, as chosen."
                        : "TFA save was made without Apocalypse - switched off for this load.");
                }
            }
            catch (Exception ex)
            {
                Warn("Could not apply the Apocalypse state of the TFA save: " + ex.Message);
            }
        }

        // The decision for loading a save: Apocalypse is applied (entry from the save)
        // or switched off.
        internal static void ApplyForLoad(string fullPath, bool withApocalypse)
        {
            try
            {
                if (!TfaBridge.IsInstalled)
                {
                    return;
                }

                // The entry is read only when Apocalypse is wanted; when it is not, null room
                // values are passed to the bridge together with false.
                TfaApocalypseEntry entry = withApocalypse ? ReadEntry(fullPath) : null;
                // This returns before CancelRestore, so when the entry is missing or unreadable,
                // any queued weather restore and the current room state both stay in place.
                if (withApocalypse && entry == null)
                {
                    Warn("The save has no readable Apocalypse entry - Apocalypse is left as it is.");
                    return;
                }

                TfaWeather.CancelRestore();
                TfaBridge.ApplyApocalypseToRoom(entry == null ? null : entry.roomValues, withApocalypse);
                if (withApocalypse && entry != null && (entry.weather != null || entry.props != null))
                {
                    TfaWeather.ScheduleRestore(fullPath, entry.weather, entry.props);
                }
            }
            catch (Exception ex)
            {
                Warn("Could not apply the Apocalypse choice: " + ex.Message);
            }
        }
    }
}
