// Stand-in for the TFA mod (True Final Ascent), another plug-in the save manager reaches only by reflection
// (see README.md, "Stand-ins"). This file: the plug-in class, a TFA run, its room values, daily run and map cache.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    [BepInPlugin(Guid, "True Final Ascent", "1.0.0")]
    public class TrueFinalAscentPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.CptPICHU.peak.truefinalascent";
        public static TrueFinalAscentPlugin Instance;

        private void Awake()
        {
            Instance = this;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Logger.LogInfo("True Final Ascent (stand-in) loaded.");
        }

        private void OnDestroy() { SceneManager.sceneLoaded -= OnSceneLoaded; }

        private void Update()
        {
            FinalAscentSegments.Track();
            FinalAscentWeatherCycle.Tick();
            FinalAscentWeatherHarm.Pulse();
            FinalAscentCactusStock.Tick();
            FinalAscentShroomTrees.Tick();
            FinalAscentCacti.Flush();
            FinalAscentBounceShrooms.Flush();
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Each level restarts the weather cycle; the props of the old scene are gone with it.
            FinalAscentWeatherCycle.Reset();
            FinalAscentCacti.Forget();
            FinalAscentBounceShrooms.Forget();
            FinalAscentCactusStock.Ready = false;
            FinalAscentShroomTrees.Ready = false;
            if (scene.name == "Airport")
            {
                if (FinalAscent.Active) Debug.Log("[TFA] Back at the airport - the TFA run ends.");
                FinalAscent.End();
            }
            else if (FinalAscentPlace.InLevel() && FinalAscent.Active)
            {
                FinalAscentChain.Latched = true;
                FinalAscentMapCache.Build();
            }
        }

        // ---- Host/test-facing: start and stop runs the way TFA's own menu would ----

        // The same sequence a save's auto-start feeds in (seed, variants, room publish, daily flag).
        public static void StartRun(int seed, string variants, bool daily = false)
        {
            FinalAscentSetup.ChosenSeed = seed;
            FinalAscent.Active = true;
            FinalAscent.Seed = seed;
            FinalAscentSetup.Adopt(variants ?? string.Empty);
            FinalAscentChain.Unlatch();
            FinalAscentTerrainRandomiser.StepAside();
            FinalAscentRoom.ForgetLocal();
            FinalAscentMapCache.CurrentFile = null;
            FinalAscentRoom.Publish(seed, variants ?? string.Empty);
            if (daily) FinalAscentAllowList.MarkStart(true);
            FinalAscentDaily.Publish(daily);
            // In a level the mountain is built right away; otherwise at the next level load.
            if (FinalAscentPlace.InLevel()) FinalAscentMapCache.Build();
            Debug.Log("[TFA] Run started: seed " + seed + (daily ? " (daily)" : "") + ", variants '" + variants + "'.");
        }

        public static void StartDailyRun()
        {
            StartRun(FinalAscentDaily.SeedOf(FinalAscentDaily.CurrentDay), FinalAscentDaily.DailyVariants, true);
        }

        public static void EndRun() { FinalAscent.End(); }

        public static void StartApocalypse(int difficulty = 1, float rate = 1f, string excluded = "")
        {
            Hashtable h = new Hashtable();
            h["APO"] = true;
            h["APOD"] = difficulty;
            h["APOR"] = rate;
            h["APOX"] = excluded ?? string.Empty;
            FinalAscentRoom.Set(h);
            FinalAscentApocalypse.Adopt();
        }

        public static void StopApocalypse()
        {
            Hashtable h = new Hashtable();
            h["APO"] = false;
            FinalAscentRoom.Set(h);
            FinalAscentApocalypse.Adopt();
        }

        // Clears every static of the stand-in (between tests).
        public static void ResetAll()
        {
            FinalAscent.End();
            FinalAscentSetup.ChosenSeed = 0;
            FinalAscentMapCache.Unpin();
            StopApocalypse();
            FinalAscentWeatherCycle.Reset();
            FinalAscentWeatherHarm.Ledger = 0;
            FinalAscentRestPause.Resting = false;
            FinalAscentRestPause.Slain = 0;
            FinalAscentCacti.Forget();
            FinalAscentBounceShrooms.Forget();
        }
    }

    // A TFA run: on while a run is being played, with the seed of its map.
    public static class FinalAscent
    {
        public static bool Active { get; set; }
        public static int Seed { get; set; }

        public static void End()
        {
            bool wasDaily = FinalAscentDaily.Running;
            Active = false;
            Seed = 0;
            FinalAscentMapCache.CurrentFile = null;
            if (wasDaily) FinalAscentDaily.Publish(false);
            if (FinalAscentRoom.SaysActive)
            {
                Hashtable h = new Hashtable();
                h["FA"] = false;
                h["FAs"] = null;
                h["FAst"] = null;
                FinalAscentRoom.Set(h);
            }
        }
    }

    // The run setup: the chosen seed and the variants string (the chain's settings).
    public static class FinalAscentSetup
    {
        public static int ChosenSeed { get; set; }
        public static string Variants { get; private set; } = string.Empty;

        public static void Adopt(string variants) { Variants = variants ?? string.Empty; }
    }

    // The chain of levels a run is latched to; a new run unlatches it.
    public static class FinalAscentChain
    {
        public static bool Latched;
        public static void Unlatch() { Latched = false; }
    }

    // The game's own terrain randomiser steps aside while TFA builds the mountain from its map.
    public static class FinalAscentTerrainRandomiser
    {
        public static bool SteppedAside;
        public static void StepAside() { SteppedAside = true; }
    }

    public static class FinalAscentPlace
    {
        public static bool AtAirport() { return SceneManager.GetActiveScene().name == "Airport"; }
        internal static bool InLevel()
        {
            string name = SceneManager.GetActiveScene().name;
            return name != null && name.StartsWith("Level_", StringComparison.Ordinal);
        }
    }

    // TFA's values in the Photon room: "FA" (run on), "FAs" (seed), "FAv" (variants), "FAst" (stage),
    // "FAls" (last publish time), "FAdy"/"FAdt0" (daily), "APO..." (Apocalypse settings and state).
    public static class FinalAscentRoom
    {
        // What this client last adopted from the room.
        public static int LocalSeed;
        public static string LocalVariants;

        public static bool SaysActive => Get("FA") is bool b && b;
        public static int Stage => Get("FAst") is int i ? i : -1;

        public static void Publish(int seed, string variants)
        {
            Hashtable h = new Hashtable();
            h["FA"] = true;
            h["FAs"] = seed;
            h["FAv"] = variants ?? string.Empty;
            h["FAst"] = 0;
            h["FAls"] = PhotonNetwork.Time;
            Set(h);
            LocalSeed = seed;
            LocalVariants = variants ?? string.Empty;
        }

        public static void ForgetLocal()
        {
            LocalSeed = 0;
            LocalVariants = null;
        }

        internal static object Get(string key)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return null;
            return PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object v) ? v : null;
        }

        // Only the host writes the room.
        internal static void Set(Hashtable h)
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
                PhotonNetwork.CurrentRoom.SetCustomProperties(h);
        }
    }

    // Which room values outlive a run (kept in a save) and which are fleeting.
    public static class FinalAscentContinue
    {
        private static readonly HashSet<string> Fleeting = new HashSet<string> { "FAls", "FAdt0", "APOT0", "APOWT", "APOW" };

        public static bool Keeps(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            return !Fleeting.Contains(key) && !key.StartsWith("FAdc", StringComparison.Ordinal);
        }
    }

    // The stages of a TFA run follow the game's map segments.
    public static class FinalAscentSegments
    {
        public class Stage
        {
            public int Index;
            public string Name;
            public override string ToString() => Name;
        }

        public static Stage CurrentStage
        {
            get
            {
                if (!FinalAscent.Active || !MapHandler.Exists) return null;
                Segment s = MapHandler.Instance.GetCurrentSegment();
                return new Stage { Index = (int)s, Name = s.ToString() };
            }
        }

        public static int KeyOf(Stage stage) { return stage == null ? -1 : stage.Index; }

        // The host publishes the furthest stage reached.
        internal static void Track()
        {
            Stage stage = CurrentStage;
            if (stage == null || stage.Index <= FinalAscentRoom.Stage) return;
            Hashtable h = new Hashtable();
            h["FAst"] = stage.Index;
            FinalAscentRoom.Set(h);
        }
    }

    // The daily run: one seed per (UTC) day, shared by everyone.
    public static class FinalAscentDaily
    {
        public const string DailyVariants = "daily";
        private static bool _running;

        public static bool Running => _running;
        public static DateTime CurrentDay => DateTime.UtcNow.Date;

        public static int SeedOf(DateTime day)
        {
            uint h = Fnv(day.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            return (int)(h % 2000000000u) + 1;
        }

        // Whether a map (seed + variants) is a daily map of today or yesterday.
        public static bool Is(int seed, string variants)
        {
            if (!string.IsNullOrEmpty(variants) && variants != DailyVariants) return false;
            return seed != 0 && (seed == SeedOf(CurrentDay) || seed == SeedOf(CurrentDay.AddDays(-1)));
        }

        public static void Publish(bool daily)
        {
            _running = daily;
            Hashtable h = new Hashtable();
            h["FAdy"] = daily;
            if (daily)
            {
                FinalAscentDailyRun._ownT0 = PhotonNetwork.Time;
                h["FAdt0"] = FinalAscentDailyRun._ownT0;
            }
            FinalAscentRoom.Set(h);
        }

        internal static uint Fnv(string s)
        {
            uint h = 2166136261;
            foreach (char c in s) { h ^= c; h *= 16777619; }
            return h;
        }
    }

    // The daily run's clock: started at _ownT0 on the network clock.
    public static class FinalAscentDailyRun
    {
        public const double TimeLimit = 3600.0;
        internal static double _ownT0;

        public static double Start => _ownT0;
        public static double Elapsed
        {
            get
            {
                double e = PhotonNetwork.Time - _ownT0;
                return e < 0 ? e + 4294967.296 : e;
            }
        }
    }

    // The daily run's allow-list: marks when a ranked run started.
    public static class FinalAscentAllowList
    {
        public static bool Started;
        public static bool StartedDaily;
        public static double StartedAt;

        public static void MarkStart(bool daily)
        {
            Started = true;
            StartedDaily = daily;
            StartedAt = PhotonNetwork.Time;
        }
    }

    // TFA's map files: "<seed>_<print>.map" with a header of Key=Value lines, plus a ".light" sibling.
    public static class FinalAscentMapCache
    {
        public class Entry
        {
            public string Path;
            public int Seed;
            public string Print, Variants, Lava, Custom, Mod, Game, Layout, Biomes, Title;
        }

        private static Entry _pinned;

        public static string Folder => System.IO.Path.Combine(Paths.ConfigPath, "TrueFinalAscent", "MapCache");
        public static string CurrentFile { get; set; }

        public static Entry EntryOf(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            Entry e = new Entry { Path = path };
            foreach (string line in File.ReadLines(path))
            {
                if (line == "---") break;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                switch (k)
                {
                    case "Seed": int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Seed); break;
                    case "Print": e.Print = v; break;
                    case "Variants": e.Variants = v; break;
                    case "Lava": e.Lava = v; break;
                    case "Custom": e.Custom = v; break;
                    case "Mod": e.Mod = v; break;
                    case "Game": e.Game = v; break;
                    case "Layout": e.Layout = v; break;
                    case "Biomes": e.Biomes = v; break;
                    case "Title": e.Title = v; break;
                }
            }
            return e;
        }

        // The next build uses this map file instead of generating one.
        public static void Pin(Entry entry)
        {
            _pinned = entry;
            CurrentFile = entry != null ? entry.Path : null;
        }

        internal static void Unpin() { _pinned = null; }

        public static string PrintOf(int seed, string variants)
        {
            return FinalAscentDaily.Fnv(seed.ToString(CultureInfo.InvariantCulture) + "|" + (variants ?? "")).ToString("x8");
        }

        // Builds (or reuses) the map file of the running seed and makes it current.
        internal static void Build()
        {
            int seed = FinalAscent.Seed;
            string variants = FinalAscentSetup.Variants ?? string.Empty;
            if (_pinned != null && _pinned.Seed == seed && File.Exists(_pinned.Path))
            {
                CurrentFile = _pinned.Path;
                Debug.Log("[TFA] Mountain built from the pinned map " + System.IO.Path.GetFileName(_pinned.Path) + ".");
                return;
            }
            string print = PrintOf(seed, variants);
            string path = System.IO.Path.Combine(Folder, seed.ToString(CultureInfo.InvariantCulture) + "_" + print + ".map");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Folder);
                StringBuilder sb = new StringBuilder();
                sb.Append("Seed=").Append(seed.ToString(CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("Print=").Append(print).Append('\n');
                sb.Append("Variants=").Append(variants).Append('\n');
                sb.Append("Lava=").Append(seed % 2 == 0 ? "rising" : "still").Append('\n');
                sb.Append("Custom=").Append('\n');
                sb.Append("Mod=1.0.0\n");
                sb.Append("Game=").Append(Application.version).Append('\n');
                sb.Append("Layout=").Append((seed % 4).ToString(CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("Biomes=Shore,Tropics,Alpine,Caldera,Kiln\n");
                sb.Append("Title=TFA ").Append(variants == FinalAscentDaily.DailyVariants ? "daily " : "").Append(seed.ToString(CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("---\n");
                System.Random r = new System.Random(seed);
                for (int i = 0; i < 64; i++) sb.Append(r.Next(0, 1000).ToString(CultureInfo.InvariantCulture)).Append(i % 16 == 15 ? '\n' : ' ');
                File.WriteAllText(path, sb.ToString());
                File.WriteAllText(System.IO.Path.ChangeExtension(path, ".light"), "light " + print + "\n");
            }
            CurrentFile = path;
            Debug.Log("[TFA] Mountain built from map " + System.IO.Path.GetFileName(path) + ".");
        }
    }
}
