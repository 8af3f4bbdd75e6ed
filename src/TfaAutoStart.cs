/*
 * Puts TFA into a save's recorded run by reflection: it looks up TFA types in
 * TfaBridge.TfaAssembly by name, then writes their static members or calls their static methods.
 * TryPrepare reads the recipe sidecar and, for non-daily runs, restores a vaulted map file when
 * needed. It then feeds the seed and variants through a fixed sequence of TFA calls and pins the
 * map entry when one was found. When it flags a level reload, it stamps reloadFlagAt with the
 * unscaled time. ConsumeFullReloadFlag later reads and clears that stamp, so the flag is seen at
 * most once and expires after two minutes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace GarreLor
{
    // Starting TFA from a save's recorded run: seed, variants and, where present, the map file.
    // Returns false for everything that stays TFA's own business: non-TFA recipes, guests, or
    // a TFA that is not installed.
    internal static class TfaAutoStart
    {
        // True when a level reload was requested within the last two minutes; clears the request.
        internal static bool ConsumeFullReloadFlag()
        {
            // With the default -1000 stamp the difference always exceeds 120, so the result is
            // false until TryPrepare sets a stamp. For example, a stamp set at 50 s and read at
            // 100 s gives 50 < 120, which returns true.
            bool recent = Time.unscaledTime - reloadFlagAt < 120f;
            // The stamp is reset on every read, so a second call straight after returns false.
            reloadFlagAt = -1000f;
            return recent;
        }
        private static float reloadFlagAt = -1000f;

        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        private static void Log(string message)
        {
            SaveManagerPlugin.LogInfoIfEnabled("[TFA Start] " + message);
        }

        private static void Warn(string message)
        {
            SaveManagerPlugin.LogWarningIfEnabled("[TFA Start] " + message);
        }

        private static Type TfaType(string name)
        {
            Assembly assembly = TfaBridge.TfaAssembly;
            // Every lookup uses the full name in the TrueFinalAscent namespace and returns null
            // when the assembly or type is absent; callers treat that as a skipped or failed step.
            return assembly != null ? assembly.GetType("TrueFinalAscent." + name) : null;
        }

        // TFA's own "are we at the airport" read.
        private static bool AtAirport()
        {
            try
            {
                Type place = TfaType("FinalAscentPlace");
                MethodInfo atAirport = place?.GetMethod("AtAirport", Flags, null, Type.EmptyTypes, null);
                // Anything other than a true bool counts as not at the airport, including a
                // missing method or a thrown exception.
                return atAirport != null && atAirport.Invoke(null, null) is bool r && r;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string TodayDaily()
        {
            try
            {
                Type daily = TfaType("FinalAscentDaily");
                PropertyInfo day = daily?.GetProperty("CurrentDay", Flags);
                // The day is formatted as yyyy-MM-dd in the invariant culture, so TryPrepare can
                // compare it with recipe.dailyDay as a plain string.
                return day?.GetValue(null, null) is DateTime d
                    ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool SetStatic(string typeName, string member, object value)
        {
            Type type = TfaType(typeName);
            if (type == null)
            {
                return false;
            }

            // A property with any setter, even a private one, is used first; otherwise a field of
            // the same name is tried. TryPrepare ignores the bool result, so a missing member is
            // skipped silently.
            PropertyInfo property = type.GetProperty(member, Flags);
            if (property != null && property.GetSetMethod(true) != null)
            {
                property.SetValue(null, value, null);
                return true;
            }

            FieldInfo field = type.GetField(member, Flags);
            if (field != null)
            {
                field.SetValue(null, value);
                return true;
            }
            return false;
        }

        private static bool CallStatic(string typeName, string method, params object[] args)
        {
            Type type = TfaType(typeName);
            if (type == null)
            {
                return false;
            }

            // The signature is built from the arguments' runtime types, so an overload must match
            // exactly. For example, Publish with an int seed and a string looks for (Int32,
            // String).
            Type[] sig = new Type[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                sig[i] = args[i].GetType();
            }

            MethodInfo m = type.GetMethod(method, Flags, null, sig, null);
            if (m == null)
            {
                return false;
            }

            // Exceptions thrown inside the invoked method arrive wrapped, which is why
            // TryPrepare's catch logs InnerException.
            m.Invoke(null, args);
            return true;
        }

        // A vaulted map file is written back into TFA's folder when TFA no longer has it.
        private static object FindEntry(TfaRecipe recipe, string tfaSaveFolder)
        {
            Type cache = TfaType("FinalAscentMapCache");
            PropertyInfo folderProperty = cache?.GetProperty("Folder", Flags);
            string folder = folderProperty?.GetValue(null, null) as string;
            string file = recipe.map?.file;
            // Without TFA's map folder or a recorded map file name there is nothing to pin, so the
            // method returns null.
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(file))
            {
                return null;
            }

            string fullPath = Path.Combine(folder, file);
            if (!File.Exists(fullPath))
            {
                // Restore it (and its .light sibling) from the vault.
                string vaultSource = Path.Combine(TfaBridge.VaultFolder(tfaSaveFolder), file);
                if (File.Exists(vaultSource))
                {
                    Directory.CreateDirectory(folder);
                    // The copy never overwrites an existing file, and the .light sibling is copied
                    // only when the vault holds one.
                    File.Copy(vaultSource, fullPath, false);
                    string light = Path.ChangeExtension(vaultSource, ".light");
                    if (File.Exists(light))
                    {
                        File.Copy(light, Path.ChangeExtension(fullPath, ".light"), false);
                    }

                    Log("TFA no longer had map '" + file + "' - restored it from the vault.");
                }
            }

            if (!File.Exists(fullPath))
            {
                return null;
            }

            // EntryOf turns the on-disk map path into TFA's own entry object, which TryPrepare
            // later passes to Pin.
            MethodInfo entryOf = cache.GetMethod("EntryOf", Flags, null, new[] { typeof(string) }, null);
            return entryOf?.Invoke(null, new object[] { fullPath });
        }

        // Switches TFA into the save's recorded run (seed + variants + the map-file pin).
        // savePath: the save file; tfaSaveFolder: TFA's save folder (for map restoration).
        // Returns true when TFA was prepared; when the host is not at the airport a level reload
        // is flagged and the message says so.
        internal static bool TryPrepare(string savePath, string tfaSaveFolder, out string message)
        {
            message = null;
            try
            {
                if (!TfaBridge.IsInstalled)
                {
                    return false;
                }

                // Outside a room the local player proceeds; inside a room only the master client
                // may.
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
                {
                    message = "Only the host can start the TFA map for a save.";
                    return false;
                }

                TfaRecipe recipe = TfaBridge.ReadSidecar(savePath);
                // A seed of 0 is treated as no recorded run.
                if (recipe == null || recipe.seed == 0)
                {
                    return false; // Not a TFA recipe => plain basic game, TFA's business.
                }

                // Any earlier reload request is dropped before this attempt, so a failure below
                // leaves no stale flag behind.
                reloadFlagAt = -1000f;
                // airport is true when AtAirport reports false, and that is the case that flags a
                // level reload further down.
                bool airport = !AtAirport();
                bool daily = recipe.daily;
                string variants = recipe.variants ?? string.Empty;

                string dayNote = null;
                object restored = null;
                // Daily runs never look up or pin a map file.
                if (!daily)
                {
                    restored = FindEntry(recipe, tfaSaveFolder);
                }
                else if (!string.IsNullOrEmpty(recipe.dailyDay) && recipe.dailyDay != TodayDaily())
                {
                    // A daily from another day runs with a visible note.
                    dayNote = " This daily is from " + recipe.dailyDay + " - it runs with the daily timer, unranked.";
                }

                // The whole recipe is fed in-mod through TFA's own members.
                SetStatic("FinalAscentSetup", "ChosenSeed", recipe.seed);
                // The steps run in this sequence: the seed and variants are set, then the chain,
                // terrain and local room state are reset and the map cache's current file cleared,
                // and only then does the room publish the seed and variants.
                SetStatic("FinalAscent", "Active", true);
                SetStatic("FinalAscent", "Seed", recipe.seed);
                CallStatic("FinalAscentSetup", "Adopt", variants);
                CallStatic("FinalAscentChain", "Unlatch");
                CallStatic("FinalAscentTerrainRandomiser", "StepAside");
                CallStatic("FinalAscentRoom", "ForgetLocal");
                SetStatic("FinalAscentMapCache", "CurrentFile", null);
                CallStatic("FinalAscentRoom", "Publish", recipe.seed, variants);
                // Daily runs mark the allow-list start and publish the daily flag as true. Other
                // runs publish false and pin the restored map entry when FindEntry found one.
                if (daily)
                {
                    CallStatic("FinalAscentAllowList", "MarkStart", true);
                    CallStatic("FinalAscentDaily", "Publish", true);
                }
                else
                {
                    CallStatic("FinalAscentDaily", "Publish", false);
                    if (restored != null)
                    {
                        Type cacheClass = TfaType("FinalAscentMapCache");
                        MethodInfo pin = cacheClass?.GetMethod("Pin", Flags);
                        pin?.Invoke(null, new[] { restored });
                    }
                }

                Log("TFA prepared for the save: seed " + recipe.seed + ", "
                    + (daily ? "daily " + (recipe.dailyDay ?? "?") + " (unranked)"
                       : "map " + (recipe.map != null ? recipe.map.file : "?")
                         + (restored != null ? " pinned" : " (no map file - TFA rebuilds it from the seed)")) + ".");

                if (airport)
                {
                    reloadFlagAt = Time.unscaledTime;
                }

                // dayNote stays null unless the daily is from another day, and appending null to a
                // string adds nothing.
                message = (airport
                    ? "Starting TFA with this save's map - reloading the level for it."
                    : "Starting TFA with this save's map - loading the save.") + dayNote;
                return true;
            }
            catch (Exception ex)
            {
                // Reflection wraps failures from invoked methods in a TargetInvocationException,
                // so the inner exception carries the message that actually explains the failure.
                Exception cause = ex.InnerException ?? ex;
                Warn("Could not prepare TFA for the save: " + cause.Message + "\r\n" + cause.StackTrace);
                message = null;
                return false;
            }
        }
    }
}
