/*
 * Connects the save manager to a separately loaded TFA plugin entirely through reflection. Resolve
 * looks the plugin up once and caches its types and a delegate for its Keeps(string) method.
 * Static values are read through ReadStatic, so a missing type or member reads as null instead of
 * throwing. Capture builds a TfaRecipe from the Photon room's custom properties and TFA's static
 * state, and WriteSidecar stores it as JSON beside a save after copying the map into a Maps vault;
 * CheckLoad and ReadSidecar use that recipe again when the save is loaded. Apocalypse settings and
 * the daily-run clock are carried the same way and written back into the room or TFA's start
 * field, the clock only after OnLoadSucceeded matches a path parked by ScheduleDailyClock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace GarreLor {
    /// <summary>
    /// The members that read TFA's state reach Resolve first, either directly or through
    /// IsInstalled, so no caller has to initialise the bridge. All members are static and share the
    /// cached reflection handles below.
    /// </summary>
    internal static class TfaBridge {
        internal const string Guid = "com.CptPICHU.peak.truefinalascent";
        internal const string FolderName = "TFA";
        internal const string SidecarExtension = ".tfa";
        const string Tag = "[TFA] ";

        /// <summary>
        /// Stays empty until Resolve finds the plugin, and becomes "?" when the plugin carries no
        /// version metadata.
        /// </summary>
        static string tfaVersion = "";
        static void Log(string message) { SaveManagerPlugin.LogInfoIfEnabled(Tag + message); }
        static void Warn(string message) { SaveManagerPlugin.LogWarningIfEnabled(Tag + message); }

        /// <summary>
        /// Set before any lookup is tried, so Resolve does its reflection once per process even if
        /// the plugin is absent or the lookup throws. Nothing in this class resets it.
        /// </summary>
        static bool resolved;
        /// <summary>
        /// Non-null only after a lookup that finished without an exception. IsInstalled just tests
        /// this field, so some of the type fields below may still be null while it is set.
        /// </summary>
        static Assembly tfaAssembly;
        static Type tFinalAscent;
        static Type tRoom;
        static Type tDaily;
        static Type tSegments;
        static Type tWeatherHarm;
        static Type tMapCache;
        static Type tDailyRun;
        static Type tApocalypse;
        /// <summary>
        /// Bound to TFA's own static Keeps(string) when that method exists and returns bool. While
        /// it is null, Keeps answers from the fallback lists.
        /// </summary>
        static Func<string, bool> tfaKeeps;

        // Fallback (only used when TFA's own Keeps() cannot be called): the
        // non-permanent keys, so nothing needs to change here when TFA ships a
        // new permanent key.
        static readonly HashSet<string> FleetingFallback = new HashSet<string> {
            "FAmap", "FAbau", "FAq", "FAdk", "FAdur", "FAdmx", "FAls", "APOls",
            "FAbx", "FAsmH", "FAsmW",
            "APOCP", "APOCU", "APOT0", "APOW", "APOWU", "APOCK", "APOWN", "APOWS",
            "APOWT", "APOVA", "APOVO", "APOAVS", "APOFL", "APOFLN", "APOCM", "APOSD",
            "APOWP", "APOWQ", "APOWM", "APOWO", "APOGV", "APOGM", "APOSZ", "APOSZE",
            "APOSZN", "APOIC", "APOIS", "APOSR", "APOTR", "APOKB", "APOKBD", "APOKBN",
            "FAng", "FAnt", "FAns", "FAxq", "FArp", "FArh", "FArt"
        };
        /// <summary>
        /// In the fallback, any key that starts with one of these prefixes also counts as
        /// non-permanent.
        /// </summary>
        static readonly string[] FleetingPrefixFallback = { "FA_R", "APOJ", "FAdc", "FAlg" };

        /// <summary>
        /// Covers static members of any visibility, because TFA's state is read through its fields
        /// and properties whatever their access level.
        /// </summary>
        const BindingFlags StaticAny = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        /// <summary>
        /// Finds the plugin in BepInEx's chainloader by its GUID and takes the assembly from the
        /// live plugin instance. A plugin that is registered but has no instance therefore counts
        /// as not installed. Each type is fetched with throwOnError false, so a missing name leaves
        /// only that field null instead of failing the whole lookup.
        /// </summary>
        static void Resolve() {
            if (resolved) return;
            resolved = true;
            try {
                PluginInfo info;
                // Returning here leaves tfaAssembly null, so IsInstalled stays false for the rest
                // of the process.
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out info)
                    || info == null || info.Instance == null)
                    return;
                Assembly assembly = info.Instance.GetType().Assembly;
                tfaVersion = info.Metadata != null && info.Metadata.Version != null
                    ? info.Metadata.Version.ToString() : "?";
                tFinalAscent = assembly.GetType("TrueFinalAscent.FinalAscent", false);
                tRoom = assembly.GetType("TrueFinalAscent.FinalAscentRoom", false);
                tDaily = assembly.GetType("TrueFinalAscent.FinalAscentDaily", false);
                tSegments = assembly.GetType("TrueFinalAscent.FinalAscentSegments", false);
                tWeatherHarm = assembly.GetType("TrueFinalAscent.FinalAscentWeatherHarm", false);
                tMapCache = assembly.GetType("TrueFinalAscent.FinalAscentMapCache", false);
                tDailyRun = assembly.GetType("TrueFinalAscent.FinalAscentDailyRun", false);
                tApocalypse = assembly.GetType("TrueFinalAscent.FinalAscentApocalypse", false);

                // Keeps is matched only on the exact single-string static signature. A differently
                // shaped method leaves the delegate null, and the fallback lists answer instead.
                Type contType = assembly.GetType("TrueFinalAscent.FinalAscentContinue", false);
                MethodInfo keeps = contType != null
                    ? contType.GetMethod("Keeps", StaticAny, null,
                        new Type[] { typeof(string) }, null)
                    : null;
                // The bool return check ensures CreateDelegate is only handed a method that can
                // bind to Func<string, bool>.
                if (keeps != null && keeps.ReturnType == typeof(bool))
                    tfaKeeps = (Func<string, bool>)Delegate.CreateDelegate(
                        typeof(Func<string, bool>), keeps);

                // Assigned last, so IsInstalled turns true only after every lookup above has run
                // without throwing.
                tfaAssembly = assembly;
                Log("True Final Ascent " + tfaVersion + " detected (FinalAscent "
                    + (tFinalAscent != null ? "ok" : "MISSING")
                    + ", Room " + (tRoom != null ? "ok" : "MISSING")
                    + ", Daily " + (tDaily != null ? "ok" : "missing")
                    + ", own Keeps() " + (tfaKeeps != null ? "ok" : "not found - using built-in list") + ").");
            } catch (Exception ex) {
                // A failure anywhere in the lookup marks the plugin as not installed, even if some
                // type fields were already filled.
                tfaAssembly = null;
                Warn("Could not inspect True Final Ascent: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads a static property when it has a getter (private included), otherwise a static
        /// field of the same name. A null type, a missing member or a throwing getter all give
        /// null. Callers test the result with is bool or is int, so these cases read as false or as
        /// not reported.
        /// </summary>
        static object ReadStatic(Type type, string member) {
            if (type == null) return null;
            try {
                PropertyInfo p = type.GetProperty(member, StaticAny);
                if (p != null && p.GetGetMethod(true) != null)
                    return p.GetValue(null, null);
                FieldInfo f = type.GetField(member, StaticAny);
                return f != null ? f.GetValue(null) : null;
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// All three share the lazy Resolve. InstalledVersion is empty when the plugin was never
        /// found.
        /// </summary>
        internal static bool IsInstalled { get { Resolve(); return tfaAssembly != null; } }
        internal static Assembly TfaAssembly { get { Resolve(); return tfaAssembly; } }
        internal static string InstalledVersion { get { Resolve(); return tfaVersion; } }

        /// <summary>
        /// True when FinalAscent.Active reads true; otherwise the room type's SaysActive decides.
        /// Either source alone is enough to count a run as active, and missing or non-bool values
        /// count as false.
        /// </summary>
        internal static bool IsRunActive {
            get {
                if (!IsInstalled) return false;
                object active = ReadStatic(tFinalAscent, "Active");
                if (active is bool && (bool)active) return true;
                object sagt = ReadStatic(tRoom, "SaysActive");
                return sagt is bool && (bool)sagt;
            }
        }

        internal static bool IsApocalypseOn {
            get {
                if (!IsInstalled) return false;
                object active = ReadStatic(tApocalypse, "Active");
                return active is bool && (bool)active;
            }
        }

        /// <summary>
        /// True when Apocalypse is switched on while no TFA run is active, that is, Apocalypse
        /// applied to an ordinary run.
        /// </summary>
        internal static bool IsApocalypseStandardRun { get { return IsApocalypseOn && !IsRunActive; } }

        /// <summary>
        /// Reads the daily type's Running flag. It is false when that type or member is missing.
        /// </summary>
        internal static bool IsDailyRun {
            get {
                if (!IsInstalled) return false;
                object active = ReadStatic(tDaily, "Running");
                return active is bool && (bool)active;
            }
        }

        /// <summary>
        /// Decides whether a room key belongs in a saved recipe. Keys without an FA or APO prefix
        /// are never kept. TFA's own delegate answers first. If the delegate is missing or throws,
        /// a key is dropped when it is in FleetingFallback or starts with a fallback prefix, and
        /// kept otherwise. Examples with the fallback: "FAmap" is dropped, "FAlg2" is dropped by
        /// prefix, and "FAv" is kept.
        /// </summary>
        static bool Keeps(string key) {
            if (string.IsNullOrEmpty(key)) return false;
            if (!(key.StartsWith("FA", StringComparison.Ordinal) || key.StartsWith("APO", StringComparison.Ordinal)))
                return false;
            if (tfaKeeps != null) {
                // An exception from TFA's delegate is swallowed, so the fallback lists answer for
                // that key instead.
                try { return tfaKeeps(key); } catch (Exception) { }
            }
            if (FleetingFallback.Contains(key)) return false;
            for (int i = 0; i < FleetingPrefixFallback.Length; i++)
                if (key.StartsWith(FleetingPrefixFallback[i], StringComparison.Ordinal))
                    return false;
            return true;
        }

        /// <summary>
        /// Turns a room value into a type-tagged string pair that survives JSON: "b" stores "1" or
        /// "0", "i" and "f" are written in invariant culture, and "s" is stored as is. Any other
        /// type, such as a double or an array, gives null, which Capture counts as skipped.
        /// </summary>
        static TfaRoomValue Pack(string key, object value) {
            if (value is bool) return new TfaRoomValue { k = key, t = "b", v = (bool)value ? "1" : "0" };
            if (value is int) return new TfaRoomValue { k = key, t = "i", v = ((int)value).ToString(CultureInfo.InvariantCulture) };
            // The "R" format round-trips the float, so Unpack parses back the same value. For
            // example, 0.1f is stored as "0.1" and read back as 0.1f.
            if (value is float) return new TfaRoomValue { k = key, t = "f", v = ((float)value).ToString("R", CultureInfo.InvariantCulture) };
            string s = value as string;
            if (s != null) return new TfaRoomValue { k = key, t = "s", v = s };
            return null;
        }

        /// <summary>
        /// Reads an instance field of any visibility by name and renders it in invariant culture. A
        /// missing field, a null value or any exception gives an empty string, so callers can parse
        /// or store the result without null checks.
        /// </summary>
        static string FieldText(object instance, string name) {
            try {
                FieldInfo f = instance.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return f == null ? string.Empty : (Convert.ToString(f.GetValue(instance), CultureInfo.InvariantCulture) ?? string.Empty);
            } catch (Exception) { return string.Empty; }
        }

        // Identifies the map currently loaded in TFA: its file plus the values
        // of its own map header.
        static TfaMapInfo CaptureMap() {
            // With no map cache type or no current file there is no map to report, and the recipe
            // then carries a null map.
            if (tMapCache == null) return null;
            string file = ReadStatic(tMapCache, "CurrentFile") as string;
            if (string.IsNullOrEmpty(file)) return null;
            // A relative file name is joined to the cache's Folder when one is reported. Otherwise
            // it stays relative and the file checks below resolve it against the process's working
            // directory.
            if (!Path.IsPathRooted(file)) {
                string folder = ReadStatic(tMapCache, "Folder") as string;
                if (!string.IsNullOrEmpty(folder)) file = Path.Combine(folder, file);
            }
            // file keeps only the name, which the vault and CheckLoad compare. sourcePath keeps
            // the full path that VaultMap copies from.
            TfaMapInfo info = new TfaMapInfo { file = Path.GetFileName(file), sourcePath = file };
            try {
                // bytes keeps its default when the file is not on disk.
                if (File.Exists(file)) info.bytes = new FileInfo(file).Length;
                MethodInfo entryOf = tMapCache.GetMethod("EntryOf", StaticAny, null, new Type[] { typeof(string) }, null);
                object entry = entryOf != null ? entryOf.Invoke(null, new object[] { file }) : null;
                if (entry != null) {
                    int seed;
                    // A missing or non-numeric Seed field leaves TryParse's out value at 0, so the
                    // map's seed reads as 0.
                    int.TryParse(FieldText(entry, "Seed"), NumberStyles.Integer, CultureInfo.InvariantCulture, out seed);
                    info.seed = seed;
                    info.print = FieldText(entry, "Print");
                    info.variants = FieldText(entry, "Variants");
                    info.lava = FieldText(entry, "Lava");
                    info.custom = FieldText(entry, "Custom");
                    info.mod = FieldText(entry, "Mod");
                    info.game = FieldText(entry, "Game");
                    info.layout = FieldText(entry, "Layout");
                    info.biomes = FieldText(entry, "Biomes");
                    info.title = FieldText(entry, "Title");
                }
            } catch (Exception ex) {
                // A failed header read keeps the name, path and size already gathered instead of
                // dropping the map.
                Warn("Could not read the header of TFA map '" + info.file + "': " + ex.Message);
            }
            return info;
        }

        // The day the seed maps to, looked for on TFA's current day and the day before.
        static string DailyDayOf(int seed) {
            // Needs both SeedOf(DateTime) and a DateTime CurrentDay. Without either, or on any
            // exception, the day is null.
            try {
                MethodInfo seedOf = tDaily != null
                    ? tDaily.GetMethod("SeedOf", StaticAny, null, new Type[] { typeof(DateTime) }, null)
                    : null;
                if (seedOf == null) return null;
                object day = ReadStatic(tDaily, "CurrentDay");
                if (!(day is DateTime)) return null;
                DateTime anchor = (DateTime)day;
                // Only the anchor day and the day before are tried, so a seed from two days back
                // or from a later day gives null. A matching day is returned as yyyy-MM-dd in
                // invariant culture.
                for (int back = 0; back <= 1; back++) {
                    DateTime candidate = anchor.AddDays(-back);
                    object s = seedOf.Invoke(null, new object[] { candidate });
                    if (s is int && (int)s == seed)
                        return candidate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
            } catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Returns null when TFA is absent, when there is no Photon room, or when anything below
        /// throws. Otherwise it returns a recipe even if most TFA fields could not be read.
        /// </summary>
        internal static TfaRecipe Capture() {
            if (!IsInstalled) return null;
            try {
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.CustomProperties == null) {
                    Warn("No Photon room - the TFA recipe was not captured.");
                    return null;
                }
                // Ascent and game version come from the game itself, not from TFA, so they are
                // filled even when TFA's state is unreadable.
                TfaRecipe recipe = new TfaRecipe {
                    capturedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    tfaVersion = tfaVersion,
                    gameVersion = Application.version,
                    ascent = Ascents.currentAscent
                };
                int seed;
                // A seed or stage that is not reported as an int leaves the recipe's default in
                // place.
                object v = ReadStatic(tFinalAscent, "Seed");
                if (v is int) { seed = (int)v; recipe.seed = seed; }
                int stage;
                v = ReadStatic(tRoom, "Stage");
                if (v is int) { stage = (int)v; recipe.stage = stage; }
                // The segment key can only raise the stage. Room Stage 2 with segment key 3 stores
                // 3, while room Stage 4 with key 1 keeps 4. Any failure here, including KeyOf not
                // resolving to a single method, leaves the room's stage.
                try {
                    object segment = ReadStatic(tSegments, "CurrentStage");
                    MethodInfo keyOf = tSegments != null
                        ? tSegments.GetMethod("KeyOf", StaticAny)
                        : null;
                    if (segment != null && keyOf != null && (v = keyOf.Invoke(null, new object[] { segment })) is int) {
                        int segmentKey = (int)v;
                        recipe.stage = Math.Max(recipe.stage, segmentKey);
                    }
                } catch (Exception) { }
                recipe.map = CaptureMap();
                recipe.daily = IsDailyRun;
                // The daily day and clock are filled only for daily runs. dailySeconds stays null
                // when TFA's start value is not a double.
                if (recipe.daily) {
                    recipe.dailyDay = DailyDayOf(recipe.seed);
                    object t0 = ReadStatic(tDailyRun, "Start");
                    if (t0 is double) {
                        double elapsed = PhotonNetwork.Time - (double)t0;
                        // Example: start 4294960.0 and network time 3.0 give -4294957.0, and
                        // adding 4294967.296 (2^32 milliseconds in seconds) gives 10.296 s.
                        if (elapsed < 0) elapsed += 4294967.296; // the network clock wraps here
                        recipe.dailySeconds = elapsed;
                    }
                }
                // Counts values that passed the key filter but could not be packed. It is used
                // only in the log line.
                int skipped = 0;
                // Photon's Hashtable is a Dictionary<object, object>, so the cast enumerates the
                // room properties directly. Non-string keys are ignored.
                foreach (KeyValuePair<object, object> e in (Dictionary<object, object>)PhotonNetwork.CurrentRoom.CustomProperties) {
                    string key = e.Key as string;
                    if (string.IsNullOrEmpty(key)) continue;
                    if (!(key.StartsWith("FA", StringComparison.Ordinal) || key.StartsWith("APO", StringComparison.Ordinal)))
                        continue;
                    // Keys starting with "FAdc" bypass Keeps, whose fallback would drop them as
                    // fleeting. They are stored apart in thinningCounts rather than roomValues.
                    bool thinning = key.StartsWith("FAdc", StringComparison.Ordinal);
                    if (!thinning && !Keeps(key)) continue;
                    TfaRoomValue packed = Pack(key, e.Value);
                    if (packed == null) { skipped++; continue; }
                    if (thinning) recipe.thinningCounts.Add(packed);
                    else {
                        recipe.roomValues.Add(packed);
                        // The "FAv" value also becomes the recipe's variants string, which the
                        // empty-recipe warning below checks.
                        if (key == "FAv") recipe.variants = packed.v;
                    }
                }
                // The harm ledger from LedgerForSave replaces any "APOAL" read from the room, so
                // at most one such entry is saved. If the ledger is unavailable or cannot be
                // packed, the room's own value stays.
                try {
                    MethodInfo ledger = tWeatherHarm != null
                        ? tWeatherHarm.GetMethod("LedgerForSave", StaticAny)
                        : null;
                    TfaRoomValue harm = ledger != null ? Pack("APOAL", ledger.Invoke(null, null)) : null;
                    if (harm != null) {
                        recipe.roomValues.RemoveAll((TfaRoomValue value) => value.k == "APOAL");
                        recipe.roomValues.Add(harm);
                    }
                } catch (Exception) { }
                recipe.apocalypse = IsApocalypseOn;
                recipe.weather = TfaWeather.Capture();
                recipe.props = TfaWeather.CaptureProps();
                Log("Recipe captured: seed " + recipe.seed + ", stage " + recipe.stage + ", ascent " + recipe.ascent
                    + ", " + recipe.roomValues.Count + " room values, " + recipe.thinningCounts.Count + " thinning counts"
                    + (skipped > 0 ? ", " + skipped + " unsupported values skipped" : "")
                    + ", TFA " + recipe.tfaVersion
                    + ", map " + (recipe.map != null ? recipe.map.file + " (print "
                        + recipe.map.print + ", " + recipe.map.bytes + " bytes)" : "none reported")
                    + (recipe.daily ? ", DAILY " + (recipe.dailyDay ?? "?") + ", clock "
                        + (recipe.dailySeconds != null ? recipe.dailySeconds.Value.ToString("F1", CultureInfo.InvariantCulture) + " s" : "n/a") : "") + ".");
                // A seed of 0 with no variants string means nothing identifies the run. The recipe
                // is still returned and can still be written.
                if (recipe.seed == 0 && string.IsNullOrEmpty(recipe.variants)) {
                    Warn("The recipe has no seed and no chain/settings string - was the room's TFA data cleared? This save probably cannot be restored.");
                }
                return recipe;
            } catch (Exception ex) {
                Warn("Capturing the TFA recipe failed: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// The sidecar sits beside the save with ".tfa" appended to the full name, so "slot1.json"
        /// gets "slot1.json.tfa".
        /// </summary>
        internal static string SidecarPath(string savePath) { return savePath + SidecarExtension; }

        // Writes the TFA sidecar via a temp file + rename so a crash or full
        // disk does not leave a half-written recipe next to a save; the map
        // file itself is vaulted first so the recipe has a copy of its map to
        // point at.
        internal static bool WriteSidecar(string savePath, TfaRecipe recipe) {
            // A null recipe or an empty path returns false without touching the disk.
            if (recipe == null || string.IsNullOrEmpty(savePath)) return false;
            try {
                // VaultMap runs before serialising because it sets map.vaulted, which must end up
                // in the JSON. Its own failures are logged and do not stop the sidecar write.
                VaultMap(savePath, recipe.map);
                string path = SidecarPath(savePath);
                string temp = path + ".tmp";
                File.WriteAllText(temp, Newtonsoft.Json.JsonConvert.SerializeObject(recipe, Newtonsoft.Json.Formatting.Indented));
                // File.Move refuses an existing destination, so the old sidecar is deleted first.
                // Between the two calls only the .tmp copy exists.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
                return true;
            } catch (Exception ex) {
                Warn("Could not write the TFA recipe next to '" + savePath + "': " + ex.Message);
                return false;
            }
        }

        // The map vault: every TFA map used by a kept save gets a copy here.
        internal static string VaultFolder(string tfaSaveFolder) {
            // DeleteVaultMap recognises vault files by this "Maps" folder name.
            return Path.Combine(tfaSaveFolder, "Maps");
        }

        /// <summary>
        /// Copies the run's map file into the vault beside the save, plus a ".light" file with the
        /// same stem when one exists.
        /// </summary>
        static void VaultMap(string savePath, TfaMapInfo map) {
            if (map == null || string.IsNullOrEmpty(map.sourcePath) || string.IsNullOrEmpty(savePath)) return;
            try {
                if (!File.Exists(map.sourcePath)) {
                    Warn("TFA map file '" + map.file + "' is not on disk - nothing to keep in the vault.");
                    return;
                }
                // The vault is derived from the save's own folder, so saves in different folders
                // get separate vaults.
                string folder = VaultFolder(Path.GetDirectoryName(savePath) ?? string.Empty);
                Directory.CreateDirectory(folder);
                string target = Path.Combine(folder, map.file);
                bool copied = false;
                // A different map wearing the same file name must not be
                // mistaken for this one.
                if (!File.Exists(target) || new FileInfo(target).Length != new FileInfo(map.sourcePath).Length) {
                    // A file with the same name and the same length counts as already vaulted and
                    // is not copied again. Any difference in length overwrites the vaulted copy.
                    File.Copy(map.sourcePath, target, true);
                    copied = true;
                }
                // The .light companion follows the same length rule. It is optional and does not
                // change the log message.
                string lightSource = Path.ChangeExtension(map.sourcePath, ".light");
                if (File.Exists(lightSource)) {
                    string lightTarget = Path.Combine(folder, Path.GetFileName(lightSource));
                    if (!File.Exists(lightTarget) || new FileInfo(lightTarget).Length != new FileInfo(lightSource).Length)
                        File.Copy(lightSource, lightTarget, true);
                }
                // vaulted is set whenever the map is in the vault afterwards, whether it was
                // copied now or earlier.
                map.vaulted = true;
                Log(copied ? "Map '" + map.file + "' copied into the vault." : "Map '" + map.file + "' is already in the vault.");
            } catch (Exception ex) {
                Warn("Could not copy TFA map '" + map.file + "' into the vault: " + ex.Message);
            }
        }

        // Every vaulted .map with what its own header (and the saves next to
        // it) says about it.
        internal static List<TfaVaultMap> ListVaultMaps(string tfaSaveFolder) {
            // Returns an empty list when the vault folder is missing or listing fails. A bad
            // header on one map loses only that map's header data.
            List<TfaVaultMap> result = new List<TfaVaultMap>();
            try {
                string folder = VaultFolder(tfaSaveFolder);
                if (!Directory.Exists(folder)) return result;
                // Usage counts come from every readable sidecar in the save folder, keyed by map
                // file name ignoring case.
                Dictionary<string, int> usedBy = CountMapUsage(tfaSaveFolder);
                // Resolve is called directly here. With TFA absent, maps are described from their
                // file names alone.
                Resolve();
                MethodInfo entryOf = tMapCache != null
                    ? tMapCache.GetMethod("EntryOf", StaticAny, null, new Type[] { typeof(string) }, null) : null;
                MethodInfo isDailyVariant = tDaily != null
                    ? tDaily.GetMethod("Is", StaticAny, null,
                        new Type[] { typeof(int), typeof(string) }, null) : null;
                foreach (string path in Directory.GetFiles(folder, "*.map", SearchOption.TopDirectoryOnly)) {
                    FileInfo info = new FileInfo(path);
                    TfaVaultMap map = new TfaVaultMap {
                        file = info.Name, fullPath = path, bytes = info.Length, written = info.LastWriteTime
                    };
                    // Fallback if the header read below is unavailable: the
                    // "seed_print.map" file name.
                    string stem = Path.GetFileNameWithoutExtension(info.Name);
                    // Example: "12345_ab9.map" gives seed 12345 and print "ab9". A name with no
                    // underscore, a leading underscore or a non-numeric prefix leaves seed and
                    // print unset.
                    int split = stem.IndexOf('_');
                    int seeded;
                    if (split > 0 && int.TryParse(stem.Substring(0, split), NumberStyles.Integer, CultureInfo.InvariantCulture, out seeded)) {
                        map.seed = seeded;
                        map.print = stem.Substring(split + 1);
                    }
                    try {
                        object entry = entryOf != null ? entryOf.Invoke(null, new object[] { path }) : null;
                        if (entry != null) {
                            int fileSeed;
                            // Header values replace the file-name guess only when they carry
                            // something: a header seed of 0 or an empty print keeps the guess.
                            if (int.TryParse(FieldText(entry, "Seed"), NumberStyles.Integer,
                                    CultureInfo.InvariantCulture, out fileSeed) && fileSeed != 0)
                                map.seed = fileSeed;
                            string print = FieldText(entry, "Print");
                            if (!string.IsNullOrEmpty(print)) map.print = print;
                            map.title = FieldText(entry, "Title");
                            map.variants = FieldText(entry, "Variants");
                        }
                        // Daily status comes from TFA's Is(int, string), using whatever seed and
                        // variants were found. It stays false when that method is absent.
                        if (isDailyVariant != null) {
                            object daily = isDailyVariant.Invoke(null, new object[] { map.seed, map.variants ?? string.Empty });
                            if (daily is bool) map.daily = (bool)daily;
                        }
                    } catch (Exception) { }
                    int uses;
                    usedBy.TryGetValue(map.file, out uses);
                    map.usedBy = uses;
                    result.Add(map);
                }
                // Sorts by write time, newest first.
                result.Sort((TfaVaultMap a, TfaVaultMap b) => b.written.CompareTo(a.written));
            } catch (Exception ex) {
                Warn("Could not list the TFA map vault: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Counts how many readable sidecars in the folder's top level point at each map file name.
        /// For example, two recipes naming "A.map" and one naming "a.map" give A.map a count of 3.
        /// Unreadable sidecars and a missing folder are skipped silently.
        /// </summary>
        static Dictionary<string, int> CountMapUsage(string tfaSaveFolder) {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try {
                foreach (string sidecar in Directory.GetFiles(tfaSaveFolder, "*" + SidecarExtension, SearchOption.TopDirectoryOnly)) {
                    try {
                        TfaRecipe recipe = Newtonsoft.Json.JsonConvert.DeserializeObject<TfaRecipe>(File.ReadAllText(sidecar));
                        if (recipe != null && recipe.map != null && !string.IsNullOrEmpty(recipe.map.file)) {
                            int n;
                            counts.TryGetValue(recipe.map.file, out n);
                            counts[recipe.map.file] = n + 1;
                        }
                    } catch (Exception) { }
                }
            } catch (Exception) { }
            return counts;
        }

        // Manual vault removal: lets a user drop maps they are sure they will
        // not need again.
        internal static bool DeleteVaultMap(string mapPath) {
            // Accepts only a path whose parent folder is named Maps, in any case. The .map file
            // and its .light companion are each deleted only if present, so a path that is already
            // gone still returns true.
            try {
                if (string.IsNullOrEmpty(mapPath) || !string.Equals(
                        Path.GetFileName(Path.GetDirectoryName(mapPath) ?? string.Empty), "Maps",
                        StringComparison.OrdinalIgnoreCase)) {
                    Warn("Refusing to delete '" + mapPath + "': not inside a map vault.");
                    return false;
                }
                if (File.Exists(mapPath)) File.Delete(mapPath);
                string light = Path.ChangeExtension(mapPath, ".light");
                if (File.Exists(light)) File.Delete(light);
                Log("Deleted map '" + Path.GetFileName(mapPath) + "' from the vault.");
                return true;
            } catch (Exception ex) {
                Warn("Could not delete map '" + mapPath + "': " + ex.Message);
                return false;
            }
        }

        // Checks whether the save fits the running TFA map; false means it must
        // not be loaded, and message then says why.
        internal static bool CheckLoad(string savePath, out string message) {
            // Checks run in this order: TFA installed, a run active, a recipe present, matching
            // seeds, matching map file names. A daily mismatch only sets a message. A true result
            // with a non-null message means the load goes ahead with that message.
            message = null;
            try {
                if (!IsInstalled) { message = "True Final Ascent is not installed, so this TFA save can't be loaded."; return false; }
                TfaRecipe recipe = ReadSidecar(savePath);
                // The hint is built only when the recipe has a non-zero seed, for example " (seed
                // 42, map x.map)"; otherwise it is empty.
                string wanted = recipe != null && recipe.seed != 0
                    ? " (seed " + recipe.seed + (recipe.map != null && !string.IsNullOrEmpty(recipe.map.file) ? ", map " + recipe.map.file : "") + ")"
                    : string.Empty;
                if (!IsRunActive) {
                    message = "Start a True Final Ascent run with this save's map first" + wanted + ", then load the save.";
                    return false;
                }
                // A missing or unreadable sidecar lets the load proceed with a notice, since there
                // is nothing to compare.
                if (recipe == null) {
                    message = "This TFA save has no recipe file next to it - loading it into the running TFA map anyway.";
                    return true;
                }
                int currentSeed;
                object v = ReadStatic(tFinalAscent, "Seed");
                int currentSeedValue = v is int ? (int)v : 0;
                currentSeed = currentSeedValue;
                // A seed of 0 on either side is treated as unknown and never causes a mismatch.
                bool seedMismatch = recipe.seed != 0 && currentSeed != 0 && recipe.seed != currentSeed;
                if (seedMismatch) {
                    message = "This save is from TFA seed " + recipe.seed + ", but the running TFA map has seed " + currentSeed
                        + ". Start TFA with the saved map first" + wanted + ", then load the save.";
                    return false;
                }
                // Same seed is not proof it is the same map, so compare the
                // running map's file with the saved one when both sides report it.
                TfaMapInfo current = CaptureMap();
                if (current != null && recipe.map != null
                    && !string.IsNullOrEmpty(current.file) && !string.IsNullOrEmpty(recipe.map.file)
                    && !string.Equals(current.file, recipe.map.file, StringComparison.OrdinalIgnoreCase)) {
                    message = "The running TFA map (" + current.file + ") is not this save's map (" + recipe.map.file + "). Start TFA with the saved map first, then load the save.";
                    return false;
                }
                if (recipe.daily != IsDailyRun)
                    message = recipe.daily
                        ? "This save is from a TFA daily run, but the running map is not the daily map - loading anyway."
                        : "This save is not from a daily run, but the running map is the daily map - loading anyway.";
                return true;
            } catch (Exception ex) {
                // Any exception during the check lets the load go ahead with no message.
                Warn("Could not check whether the TFA save can be loaded: " + ex.Message);
                message = null;
                return true;
            }
        }

        // --- Daily clock --------------------------------------------------------
        internal static double? DailyElapsedSeconds() {
            // Uses the same elapsed-time calculation as Capture. It returns null when no daily run
            // is active or the start is not a double.
            try {
                if (!IsDailyRun) return null;
                object t0 = ReadStatic(tDailyRun, "Start");
                if (!(t0 is double)) return null;
                double elapsed = PhotonNetwork.Time - (double)t0;
                if (elapsed < 0) elapsed += 4294967.296;
                return elapsed;
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// Moves the daily start back so the clock reads elapsedSeconds again: start = now -
        /// elapsed, wrapped into the clock's range. Example: now 5.0 and elapsed 20.0 give -15.0,
        /// which is stored as 4294952.296. DailyElapsedSeconds then computes 5.0 - 4294952.296,
        /// wraps it, and gets 20.0.
        /// </summary>
        internal static bool RestoreDailyElapsed(double elapsedSeconds) {
            try {
                if (!IsDailyRun || tDailyRun == null) return false;
                // The start is written to TFA's non-public static field directly.
                FieldInfo f = tDailyRun.GetField("_ownT0", StaticAny);
                if (f == null) { Warn("TFA's daily start field was not found - the daily clock was not corrected."); return false; }
                double start = PhotonNetwork.Time - elapsedSeconds;
                if (start < 0) start += 4294967.296;
                f.SetValue(null, start);
                // Only the host publishes the new start to the room.
                if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null) {
                    // The room property "FAdt0" receives the same start value, so the room's copy
                    // matches the field.
                    Hashtable h = new Hashtable();
                    h["FAdt0"] = start;
                    PhotonNetwork.CurrentRoom.SetCustomProperties(h, null, null);
                }
                Log("Daily clock put back to " + elapsedSeconds.ToString("F1", CultureInfo.InvariantCulture) + " s after the Timeout.");
                return true;
            } catch (Exception ex) {
                Warn("Could not put the daily clock back: " + ex.Message);
                return false;
            }
        }

        // A daily clock parked by ApplyForTfaLoad until OnLoadSucceeded sees a
        // load of the same path.
        static string pendingClockPath;
        /// <summary>
        /// Only one pending clock is held; a second ScheduleDailyClock replaces the first.
        /// </summary>
        static double pendingClockSeconds;

        internal static void ScheduleDailyClock(string fullPath, double elapsedSeconds) {
            pendingClockPath = fullPath;
            pendingClockSeconds = elapsedSeconds;
        }

        /// <summary>
        /// Clearing the path alone disarms the pending clock, because the seconds value is never
        /// read without a path.
        /// </summary>
        internal static void CancelDailyClock() { pendingClockPath = null; }

        internal static void OnLoadSucceeded(string fullPath) {
            // Paths are compared ignoring case. A load of any other path leaves the pending clock
            // in place.
            if (pendingClockPath == null || !string.Equals(pendingClockPath, fullPath, StringComparison.OrdinalIgnoreCase)) return;
            double seconds = pendingClockSeconds;
            // Cleared before restoring, so the correction is attempted once even if
            // RestoreDailyElapsed fails.
            CancelDailyClock();
            RestoreDailyElapsed(seconds);
        }

        // --- Apocalypse ---------------------------------------------------------
        internal static List<TfaRoomValue> CaptureApocalypseValues() {
            // Collects the kept APO room values plus TFA's harm ledger as "APOAL". It adds an
            // "APO" = true entry when the room has none, so reapplying the list switches
            // Apocalypse on. Returns an empty list when TFA or the room is unavailable.
            List<TfaRoomValue> result = new List<TfaRoomValue>();
            try {
                if (!IsInstalled || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.CustomProperties == null)
                    return result;
                foreach (KeyValuePair<object, object> e in (Dictionary<object, object>)PhotonNetwork.CurrentRoom.CustomProperties) {
                    string key = e.Key as string;
                    if (string.IsNullOrEmpty(key) || !key.StartsWith("APO", StringComparison.Ordinal)) continue;
                    if (!Keeps(key)) continue;
                    TfaRoomValue packed = Pack(key, e.Value);
                    if (packed != null) result.Add(packed);
                }
                try {
                    MethodInfo ledger = tWeatherHarm != null
                        ? tWeatherHarm.GetMethod("LedgerForSave", StaticAny) : null;
                    TfaRoomValue harm = ledger != null ? Pack("APOAL", ledger.Invoke(null, null)) : null;
                    if (harm != null) {
                        result.RemoveAll((TfaRoomValue value) => value.k == "APOAL");
                        result.Add(harm);
                    }
                } catch (Exception) { }
                if (!result.Exists((TfaRoomValue value) => value.k == "APO"))
                    result.Add(new TfaRoomValue { k = "APO", t = "b", v = "1" });
            } catch (Exception ex) {
                Warn("Could not read the Apocalypse settings: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Reverses Pack. For "b", only "1" is true. An unparsable number, an unknown tag or an
        /// entry with no key gives null, which ApplyApocalypseToRoom skips.
        /// </summary>
        static object Unpack(TfaRoomValue value) {
            if (value == null || string.IsNullOrEmpty(value.k)) return null;
            int intValue;
            float floatValue;
            switch (value.t) {
            case "b": return value.v == "1";
            case "i": return int.TryParse(value.v, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue) ? (object)intValue : null;
            case "f": return float.TryParse(value.v, NumberStyles.Float, CultureInfo.InvariantCulture, out floatValue) ? (object)floatValue : null;
            case "s": return value.v ?? string.Empty;
            default: return null;
            }
        }

        // Switches Apocalypse in the room to the saved configuration (or plain
        // off) for this load.
        internal static bool ApplyApocalypseToRoom(List<TfaRoomValue> values, bool on) {
            // Requires the master client in a room; otherwise it returns false and changes
            // nothing.
            try {
                if (!IsInstalled) return false;
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !PhotonNetwork.IsMasterClient) {
                    Warn("Only the host in a room can change Apocalypse - left as it is.");
                    return false;
                }
                Hashtable h = new Hashtable();
                int set = 0;
                // Saved values are applied only when switching on. Switching off sends just "APO"
                // = false and leaves the other APO properties in the room as they were.
                if (on && values != null) {
                    foreach (TfaRoomValue entry in values) {
                        object v = Unpack(entry);
                        if (v == null) continue;
                        if (!entry.k.StartsWith("APO", StringComparison.Ordinal)) continue; // only Apocalypse settings
                        h[entry.k] = v;
                        set++;
                    }
                }
                // Written after the loop, so "APO" always follows the on argument even if the
                // saved list had an "APO" entry of its own.
                h["APO"] = on;
                // All keys go out in a single SetCustomProperties call.
                PhotonNetwork.CurrentRoom.SetCustomProperties(h, null, null);
                // Let TFA adopt the new settings right away.
                MethodInfo adopt = tApocalypse != null
                    ? tApocalypse.GetMethod("Adopt", StaticAny, null, Type.EmptyTypes, null) : null;
                // Adopt is optional. Without it the properties are still set and true is returned.
                if (adopt != null) adopt.Invoke(null, null);
                Log("Apocalypse " + (on ? "ON with " + set + " saved settings" : "OFF") + " for this load.");
                return true;
            } catch (Exception ex) {
                Warn("Could not change Apocalypse in the room: " + ex.Message);
                return false;
            }
        }

        internal static Sprite GetApocalypseIcon() { return LoadIcon("TFA-Apocalypse-icon"); }

        // --- Sidecar files ------------------------------------------------------
        internal static TfaRecipe ReadSidecar(string savePath) {
            // A missing sidecar returns null quietly, and an unreadable one logs a warning and
            // also returns null, so callers cannot tell the two apart.
            try {
                string path = SidecarPath(savePath);
                return File.Exists(path) ? Newtonsoft.Json.JsonConvert.DeserializeObject<TfaRecipe>(File.ReadAllText(path)) : null;
            } catch (Exception ex) {
                Warn("Could not read the TFA recipe of '" + savePath + "': " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Both helpers read the sidecar afresh on each call and answer false when it is missing or
        /// unreadable.
        /// </summary>
        internal static bool IsDailySave(string savePath) {
            TfaRecipe recipe = ReadSidecar(savePath);
            return recipe != null && recipe.daily;
        }

        internal static bool SidecarHasApocalypse(string savePath) {
            TfaRecipe recipe = ReadSidecar(savePath);
            return recipe != null && recipe.apocalypse;
        }

        internal static void DeleteSidecar(string savePath) {
            try {
                // An empty path or a missing sidecar does nothing. The vaulted map is left in
                // place either way.
                if (string.IsNullOrEmpty(savePath)) return;
                string path = SidecarPath(savePath);
                if (File.Exists(path)) File.Delete(path);
            } catch (Exception ex) {
                Warn("Could not delete the TFA recipe of '" + savePath + "': " + ex.Message);
            }
        }

        // --- Icons --------------------------------------------------------------
        static readonly Dictionary<string, Sprite> iconCache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Icons are looked up by name among this assembly's embedded resources and cached per
        /// name, failures included.
        /// </summary>
        internal static Sprite GetIcon() { return LoadIcon("truefinalascent-icon"); }
        internal static Sprite GetEsmIcon() { return LoadIcon("ESM-icon"); }

        /// <summary>
        /// A null placeholder is cached before loading, so a missing or undecodable resource is
        /// searched for only once and later calls return null straight away.
        /// </summary>
        static Sprite LoadIcon(string resourceName) {
            Sprite sprite;
            if (iconCache.TryGetValue(resourceName, out sprite)) return sprite;
            iconCache[resourceName] = null;
            try {
                Assembly asm = Assembly.GetExecutingAssembly();
                string name = null;
                foreach (string candidate in asm.GetManifestResourceNames()) {
                    // Uses the first resource name ending in the given name, with or without
                    // ".png", ignoring case.
                    if (candidate.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase)
                        || candidate.EndsWith(resourceName + ".png", StringComparison.OrdinalIgnoreCase)) { name = candidate; break; }
                }
                if (name == null) {
                    Warn("Icon resource '" + resourceName + "' not found. Available: " + string.Join(", ", asm.GetManifestResourceNames()));
                    return null;
                }
                using (Stream stream = asm.GetManifestResourceStream(name)) {
                    if (stream == null) return null;
                    byte[] bytes;
                    using (MemoryStream ms = new MemoryStream()) { stream.CopyTo(ms); bytes = ms.ToArray(); }
                    // The 2x2 size is only a starting point; LoadImage resizes the texture to the
                    // decoded image.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (ImageConversion.LoadImage(texture, bytes)) {
                        texture.filterMode = FilterMode.Bilinear;
                        // The sprite covers the whole texture, pivots at its centre and uses 100
                        // pixels per unit.
                        iconCache[resourceName] = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                    } else {
                        Warn("Icon resource '" + name + "' could not be decoded as an image.");
                    }
                }
            } catch (Exception ex) {
                Warn("Could not load icon '" + resourceName + "': " + ex.Message);
            }
            // Returns whatever ended up cached: the sprite, or null after any failure.
            return iconCache[resourceName];
        }
    }
}
