// The TFA mod, through its stand-in loaded beside the plug-in, and the rules they rest on.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using GarreLor.Host;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using TMPro;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace GarreLor.Tests
{
    /// <summary>
    /// Implements IDisposable so that xUnit calls Dispose after each test; this clears the TFA
    /// plug-in's statics and the save manager's cached lookup before a later test boots without
    /// TFA.
    /// </summary>
    public class TfaTests : IDisposable
    {
        /// <summary>
        /// Normal saves go in PeakTSaves under the test's folder, TFA saves in its TFA subfolder,
        /// and vaulted maps in TFA/Maps.
        /// </summary>
        static string NormalFolder => Path.Combine(TestHost.Folder, "PeakTSaves");
        static string TfaFolder => Path.Combine(NormalFolder, "TFA");
        static string MapsFolder => Path.Combine(TfaFolder, "Maps");

        /// <summary>
        /// A folder that does not exist yet counts as holding no saves, so counts taken before the
        /// first save are zero.
        /// </summary>
        static string[] Files(string folder, string pattern = "*.peaksave.json") =>
            Directory.Exists(folder) ? Directory.GetFiles(folder, pattern) : new string[0];

        /// <summary>
        /// The sidecar is a JSON recipe stored at the save's own path with ".tfa" appended.
        /// </summary>
        static JObject Sidecar(string save) => JObject.Parse(File.ReadAllText(save + ".tfa"));

        /// <summary>
        /// Ordinal sorting lets key lists compare with fixed arrays whatever the write order; for
        /// example "APO" sorts before "APOAL", and "FAnew" before "FAs" because 'n' comes before
        /// 's'.
        /// </summary>
        static string[] Keys(JToken values) => values.Select(v => (string)v["k"]).OrderBy(k => k, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// The plug-in looks TFA up once per process (as in the game, where the mod list never changes); the tests
        /// share one process and boot with and without TFA, so the lookup is forgotten before and after each test.
        /// </summary>
        static void ForgetTfa()
        {
            // Sets four private static fields by name through reflection: both "resolved" flags
            // and the weather's "ready" flag go to false and the cached TFA assembly to null, so
            // the next boot looks TFA up again.
            Assembly plugin = typeof(SaveManagerPlugin).Assembly;
            foreach (var (type, field, value) in new (string, string, object)[] {
                ("GarreLor.TfaBridge", "resolved", false), ("GarreLor.TfaBridge", "tfaAssembly", null),
                ("GarreLor.TfaWeather", "resolved", false), ("GarreLor.TfaWeather", "ready", false) })
                plugin.GetType(type).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        public void Dispose()
        {
            // Clears TFA first and the cached lookup second, the same order as BootInLevel.
            TrueFinalAscentPlugin.ResetAll();
            ForgetTfa();
        }

        /// <summary>Boots with the TFA stand-in (its statics cleared) and logs on, in a level.</summary>
        static void BootInLevel()
        {
            // State is cleared before the boot so the plug-in resolves TFA afresh; logs are
            // switched on because several tests read plug-in messages from TestHost.Log.
            TrueFinalAscentPlugin.ResetAll();
            ForgetTfa();
            TestHost.Boot(tfa: true).enableLogs = true;
            // Thirty frames let the level settle before the test acts.
            TestHost.Do("scene Level_1", "frames 30");
        }

        static void OpenPage()
        {
            // The REFRESH button marks the save page as already open; otherwise the pause menu is
            // opened first when its button is not on screen.
            if (TestHost.Screen.Contains("[button] REFRESH")) return;
            if (!TestHost.Screen.Contains("[button] Expedition Save Manager")) TestHost.Do("key Escape");
            TestHost.Do("click Expedition Save Manager");
        }

        /// <summary>Quick-saves from the page; returns the new file (in whichever folder it went).</summary>
        static string QuickSave()
        {
            // Both folders are counted because which one receives the save depends on whether a
            // TFA run is active.
            int before = Files(NormalFolder).Length + Files(TfaFolder).Length;
            OpenPage();
            TestHost.Do("click QUICK SAVE");
            Assert.True(TestHost.WaitFor(() => Files(NormalFolder).Length + Files(TfaFolder).Length > before));
            // The extra frames let the plug-in finish after the file appears; the newest file by
            // write time is then the one just made.
            TestHost.Do("frames 10");
            return Files(NormalFolder).Concat(Files(TfaFolder)).OrderBy(File.GetLastWriteTimeUtc).Last();
        }

        static void ClickStartingWith(string text)
        {
            // Matches by ordinal prefix, for labels whose full text is not known, and clicks the
            // last such clickable entry found.
            var entry = StandInScreen.Texts().Last(e => e.clickable && e.text.StartsWith(text, StringComparison.Ordinal));
            EventSystem.StandInClick(entry.gameObject);
            Program.Frames(5);
        }

        static int LoadsSucceeded => Regex.Matches(TestHost.Log, "Load succeeded for").Count;

        /// <summary>Opens the save's expedition and row, clicks LOAD (and the Apocalypse choice, if given), waits for the load.</summary>
        static void Load(string file, string choice = null)
        {
            // A load counts as done when the log holds one more "Load succeeded for" line than
            // before.
            int before = LoadsSucceeded;
            OpenPage();
            TestHost.Do("click REFRESH");
            // When expeditions are listed by START: entries, one is opened so that its save rows
            // show.
            if (TestHost.Screen.Contains("[button] START:")) ClickStartingWith("START:");
            // The row label is the file name's second "--" part without the extension;
            // "A--B.peaksave.json" gives "B".
            TestHost.Do("click " + Path.GetFileName(file).Split("--")[1].Replace(".peaksave.json", ""), "click LOAD");
            if (choice != null)
            {
                Assert.Contains("Load it with Apocalypse on, or without?", TestHost.Screen);
                TestHost.Do("click " + choice);
            }
            // The whole log is the failure message, so a failed load shows what the plug-in
            // printed.
            Assert.True(TestHost.WaitFor(() => LoadsSucceeded > before), TestHost.Log);
            TestHost.Do("frames 10");
        }

        /// <summary>Drives the Apocalypse cycle into a running cactus rain (the only weather not excluded).</summary>
        static void StartCactusRain()
        {
            TrueFinalAscentPlugin.StartApocalypse(1, 1f, "ShroomBloom,Gloom,Hail");
            TestHost.Do("frames 5");
            // Entering the Warning phase at the current time moves the cycle on to the rain within
            // the next frames; three standing cacti show that it started.
            FinalAscentWeatherCycle.Enter(FinalAscentWeatherCycle.Phase.Warning, FinalAscentWeatherCycle.Now());
            TestHost.Do("frames 10");
            Assert.Equal(3, FinalAscentCacti.StandingCount);
        }

        // ---- Jobs ----

        [Fact]
        public void TfaView_FollowsTheRun_SavesInTheTfaFolderWithTheirSidecar()
        {
            // A run with seed 1234 and variants "v1" sends the quick save to the TFA folder with a
            // sidecar holding the seed, the variants and the map's print, and the page switches
            // itself to the TFA list.
            BootInLevel();
            TrueFinalAscentPlugin.StartRun(1234, "v1");
            string tfaSave = QuickSave();

            Assert.Equal(TfaFolder, Path.GetDirectoryName(tfaSave));
            JObject recipe = Sidecar(tfaSave);
            Assert.Equal(1234, (int)recipe["seed"]);
            Assert.Equal("v1", (string)recipe["variants"]);
            // The print comes from the map cache's PrintOf for the same seed and variants, so the
            // sidecar must hold the same value.
            Assert.Equal(FinalAscentMapCache.PrintOf(1234, "v1"), (string)recipe["map"]["print"]);
            Assert.Contains("TFA EXPEDITIONS:", TestHost.Screen);
            Assert.Contains("[button] PEAK EXPEDITIONS", TestHost.Screen);
            Assert.Contains("TFA Saved = 1", TestHost.Config);

            // The run ends: the next save goes back to the normal list, without a sidecar.
            TrueFinalAscentPlugin.EndRun();
            string normalSave = QuickSave();
            Assert.Equal(NormalFolder, Path.GetDirectoryName(normalSave));
            Assert.False(File.Exists(normalSave + ".tfa"));
            Assert.DoesNotContain("TFA EXPEDITIONS:", TestHost.Screen);

            // The button switches the list by hand.
            TestHost.Do("click TFA EXPEDITIONS");
            Assert.Contains("TFA EXPEDITIONS:", TestHost.Screen);
            // The earlier TFA save is still listed, counted as "1 save".
            Assert.Contains("1 save", TestHost.Screen);
        }

        [Fact]
        public void SavedMaps_ListTheVaultedMap_AndDeleteIt()
        {
            // Quick-saving during a run also vaults its map as seed_print.map with a .light file
            // beside it; deleting the map from the saved-maps list removes those two files but
            // keeps the save and its sidecar.
            BootInLevel();
            TrueFinalAscentPlugin.StartRun(1234, "v1");
            string save = QuickSave();
            string map = Path.Combine(MapsFolder, "1234_" + FinalAscentMapCache.PrintOf(1234, "v1") + ".map");
            Assert.True(File.Exists(map) && File.Exists(Path.ChangeExtension(map, ".light")));

            TestHost.Do("click TFA SAVED MAPS");
            Assert.Contains("TFA 1234   •   SEED 1234", TestHost.Screen);
            Assert.Contains("used by 1 save", TestHost.Screen);

            TestHost.Do("click ExpeditionDeleteButton");
            // Before deleting, the confirm prompt counts the saves that use this map.
            Assert.Contains("1 TFA save point at this map.", TestHost.Screen);
            TestHost.Do("click CONFIRM");
            // Both the .map file and the .light file are gone.
            Assert.Empty(Directory.GetFiles(MapsFolder));
            Assert.Contains("No saved TFA maps yet.", TestHost.Screen);
            Assert.True(File.Exists(save) && File.Exists(save + ".tfa"));
        }

        [Fact]
        public void ApocalypseSave_CarriesTheEntryAndApoc_TheLoadChoiceIsAppliedToTheRoom()
        {
            // Apocalypse at difficulty 3 and rate 2 gives a file name ending "-Apoc" and a
            // "tfaApocalypse" entry with APOD = "3"; loading asks whether to keep Apocalypse, and
            // each answer is applied to the room.
            BootInLevel();
            TrueFinalAscentPlugin.StartApocalypse(3, 2f);
            string save = QuickSave();

            Assert.EndsWith("-Apoc.peaksave.json", save);
            JToken entry = JObject.Parse(File.ReadAllText(save))["tfaApocalypse"];
            Assert.Contains(entry["roomValues"], v => (string)v["k"] == "APOD" && (string)v["v"] == "3");
            Assert.Contains("Apocalypse Saved = 1", TestHost.Config);

            // Stopped first, so that the WITH APOCALYPSE answer is what switches it back on.
            TrueFinalAscentPlugin.StopApocalypse();
            Load(save, "WITH APOCALYPSE");
            Assert.True(FinalAscentApocalypse.Active);
            Assert.Equal(3, FinalAscentApocalypse.Difficulty);
            Assert.Equal(2f, FinalAscentApocalypse.Rate);

            Load(save, "WITHOUT");
            Assert.False(FinalAscentApocalypse.Active);
            // WITHOUT writes APO = false into the room's custom properties.
            Assert.Equal(false, PhotonNetwork.CurrentRoom.CustomProperties["APO"]);
            // Both loads count as Apocalypse opens, so the counter reads 2.
            Assert.Contains("Apocalypse Opened = 2", TestHost.Config);
        }

        [Fact]
        public void TfaLoad_StartsTheSavedRun_AndPutsTheWeatherAndCactiBack()
        {
            // Saves during a cactus rain with three cacti standing, goes back to the airport, then
            // loads with Apocalypse; the run restarts from the sidecar's seed and map file, and
            // the weather phase, the rain and each cactus position return.
            BootInLevel();
            TrueFinalAscentPlugin.StartRun(1234, "v1");
            StartCactusRain();
            // Positions of FA_Cactus_1 to FA_Cactus_3, in that order, kept for the comparison
            // after the load.
            Vector3[] cacti = Enumerable.Range(1, 3).Select(i => GameObject.Find("FA_Cactus_" + i).transform.position).ToArray();
            string save = QuickSave();

            // Back at the airport: the run, the Apocalypse, the weather and the cacti are gone.
            TrueFinalAscentPlugin.StopApocalypse();
            TestHost.Do("click BACK TO PEAK", "scene Airport", "frames 30");
            Assert.False(FinalAscent.Active);
            Assert.Null(GameObject.Find("FA_Cactus_1"));

            Load(save, "WITH APOCALYPSE");
            Assert.Contains("[TFA Start] TFA prepared for the save: seed 1234", TestHost.Log);
            Assert.True(FinalAscent.Active);
            Assert.Equal(1234, FinalAscent.Seed);
            Assert.Equal(Path.GetFileName(FinalAscentMapCache.CurrentFile), (string)Sidecar(save)["map"]["file"]);
            // The cacti reappear over later frames, so the third one is awaited.
            Assert.True(TestHost.WaitFor(() => GameObject.Find("FA_Cactus_3") != null));
            Assert.Equal(FinalAscentWeatherCycle.Phase.Running, FinalAscentWeatherCycle.CurrentPhase);
            Assert.Equal("CactusRain", FinalAscentWeatherCycle.Running);
            Assert.Equal(cacti, Enumerable.Range(1, 3).Select(i => GameObject.Find("FA_Cactus_" + i).transform.position).ToArray());
            Assert.Contains("TFA Opened = 1", TestHost.Config);
        }

        [Fact]
        public void Timeout_HoldsTheWeatherCycle_AndPutsTheDailyClockBack()
        {
            // Checks that a Timeout holds the weather deadline and moves it later on resume, and
            // that in a daily run the clock does not count the Timeout.
            BootInLevel();
            TrueFinalAscentPlugin.StartApocalypse();
            TestHost.Do("frames 5");
            // Warning phase with its deadline one second ahead of the current time.
            FinalAscentWeatherCycle.Enter(FinalAscentWeatherCycle.Phase.Warning, FinalAscentWeatherCycle.Now() + 1);
            double until = FinalAscentWeatherCycle.Until;

            TestHost.Do("key T", "frames 300");
            Assert.Equal(FinalAscentWeatherCycle.Phase.Warning, FinalAscentWeatherCycle.CurrentPhase);
            Assert.Equal(until, FinalAscentWeatherCycle.Until);
            TestHost.Do("key Escape", "click Expedition Save Manager", "click TIMEOUT ENGAGED");
            Assert.Equal(FinalAscentWeatherCycle.Phase.Warning, FinalAscentWeatherCycle.CurrentPhase);
            // The deadline must have moved more than 4.5 s later, covering the time the Timeout
            // held over 300 frames.
            Assert.True(FinalAscentWeatherCycle.Until > until + 4.5, "deadline " + FinalAscentWeatherCycle.Until);

            // A daily run: the clock stands still over a Timeout.
            TrueFinalAscentPlugin.StopApocalypse();
            TrueFinalAscentPlugin.StartDailyRun();
            TestHost.Do("click BACK TO PEAK", "key Escape", "frames 120");
            double elapsed = FinalAscentDailyRun.Elapsed;
            TestHost.Do("key T", "frames 300", "key Escape", "click Expedition Save Manager", "click TIMEOUT ENGAGED");
            Assert.Contains("Daily clock put back to", TestHost.Log);
            // The clock may run at most one second past its reading from before the Timeout.
            Assert.InRange(FinalAscentDailyRun.Elapsed, elapsed, elapsed + 1.0);
        }

        // ---- Rules ----

        [Fact]
        public void Capture_KeepsLastingRoomKeys_DropsFleetingOnes_AndCountsThinningApart()
        {
            // Sets up a run with Apocalypse at difficulty 2, a harm ledger of 7 and extra room
            // keys of several kinds, then reads the quick save's sidecar to check which keys it
            // kept.
            BootInLevel();
            TrueFinalAscentPlugin.StartRun(1234, "v1");
            TrueFinalAscentPlugin.StartApocalypse(2);
            TestHost.Do("frames 5");
            FinalAscentWeatherHarm.Ledger = 7;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
            {
                ["FAdc2"] = 3, ["FAnew"] = "kept", ["FAodd"] = 1.5, ["Other"] = "x", ["APOAL"] = 1
            });
            JObject recipe = Sidecar(QuickSave());

            // FAls, FAdt0, APOT0, APOW and APOWT are fleeting (TFA's own list); a double cannot be packed;
            // non-TFA keys stay out; the harm ledger comes from TFA, not from the room.
            Assert.Equal(new[] { "APO", "APOAL", "APOD", "APOR", "APOX", "FA", "FAdy", "FAnew", "FAs", "FAst", "FAv" }, Keys(recipe["roomValues"]));
            // APOAL was set to 1 in the room, but the sidecar holds 7 from the ledger.
            Assert.Equal("7", (string)recipe["roomValues"].First(v => (string)v["k"] == "APOAL")["v"]);
            // FAdc2 is filed under thinningCounts, apart from roomValues.
            Assert.Equal(new[] { "FAdc2" }, Keys(recipe["thinningCounts"]));
            Assert.True((bool)recipe["apocalypse"]);

            // Without a run, the Apocalypse entry keeps only the Apocalypse keys.
            TrueFinalAscentPlugin.EndRun();
            // With the run ended the save is a normal one, so the Apocalypse keys are read from
            // the save's JSON instead of a sidecar.
            JToken entry = JObject.Parse(File.ReadAllText(QuickSave()))["tfaApocalypse"];
            Assert.Equal(new[] { "APO", "APOAL", "APOD", "APOR", "APOX" }, Keys(entry["roomValues"]));
        }

        [Fact]
        public void Sidecar_IsReadBackOnLoad_DailyClock_OldFormat_AndMissingSidecar()
        {
            // A daily run's sidecar records the daily flag, the day and the elapsed seconds;
            // loading puts the clock back, and then an older recipe format and a deleted sidecar
            // are each loaded.
            BootInLevel();
            TrueFinalAscentPlugin.StartDailyRun();
            TestHost.Do("frames 120");
            string save = QuickSave();
            JObject recipe = Sidecar(save);
            double saved = (double)recipe["dailySeconds"];
            Assert.True((bool)recipe["daily"]);
            Assert.Equal(FinalAscentDaily.CurrentDay.ToString("yyyy-MM-dd"), (string)recipe["dailyDay"]);

            // The daily clock goes back to the saved seconds; a daily save is not ranked.
            TestHost.Do("click BACK TO PEAK", "key Escape", "frames 300");
            Load(save);
            // Formatted with F1 and the invariant culture to match the log line: one decimal, with
            // a dot.
            Assert.Contains("Daily clock put back to " + saved.ToString("F1", System.Globalization.CultureInfo.InvariantCulture), TestHost.Log);
            // Allows 1.5 s for the frames that run after the clock is put back.
            Assert.InRange(FinalAscentDailyRun.Elapsed, saved, saved + 1.5);
            Assert.Contains("Leaderboard is not supported!", TestHost.Log);

            // An older recipe (format 2) leaves Apocalypse as it is (format 3 without it would switch it off).
            recipe["format"] = 2;
            // The recipe is rewritten as format 2 and Apocalypse is started before the load, so
            // the check shows that the load leaves it on.
            File.WriteAllText(save + ".tfa", recipe.ToString());
            TrueFinalAscentPlugin.StartApocalypse();
            Load(save);
            Assert.True(FinalAscentApocalypse.Active);

            // Without a sidecar the save still loads into the running map.
            File.Delete(save + ".tfa");
            // With the sidecar gone, the log line shows the save was loaded into the running map.
            Load(save);
            Assert.Contains("has no recipe file next to it - loading it into the running TFA map anyway", TestHost.Log);
        }

        [Fact]
        public void CactusRain_IsNeitherSavedNorMatchedOnLoad_TheGroundItemsAre()
        {
            // Counts ground items before the rain, then checks that the save lists only those, and
            // that the load neither moves the falling rain item back nor adds another one.
            BootInLevel();
            // A rain item is one whose PhotonView's first instantiation datum is "FA_CactusRain";
            // the null-conditional operators leave items without a view or data out.
            static bool Rain(Item i) => i.GetComponent<PhotonView>()?.InstantiationData?[0] as string == "FA_CactusRain";
            int ground = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Count(i => i.itemState == ItemState.Ground);
            StartCactusRain();
            Item rain = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Single(Rain);
            string save = QuickSave();

            // There must be ground items, or the count check would prove nothing.
            Assert.True(ground > 0);
            Assert.Equal(ground, ((JArray)JObject.Parse(File.ReadAllText(save))["groundItems"]).Count);
            // Moved after the save, so a load that matched it would move it back.
            rain.transform.position += Vector3.up;
            Vector3 falling = rain.transform.position;
            Load(save, "WITH APOCALYPSE");
            Assert.Equal(falling, rain.transform.position);
            Assert.Single(UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None), Rain);
        }

        [Fact]
        public void DeleteVaultMap_RefusesAMapOutsideTheVaultFolder()
        {
            // Calls the private DeleteVaultMap with a map file placed directly in the TFA folder,
            // outside Maps, and then with an empty path; both calls return false and the file
            // stays.
            BootInLevel();
            Directory.CreateDirectory(TfaFolder);
            string outside = Path.Combine(TfaFolder, "1_abc.map");
            File.WriteAllText(outside, "Seed=1\n");
            MethodInfo delete = typeof(SaveManagerPlugin).Assembly.GetType("GarreLor.TfaBridge")
                .GetMethod("DeleteVaultMap", BindingFlags.NonPublic | BindingFlags.Static);

            Assert.False((bool)delete.Invoke(null, new object[] { outside }));
            Assert.True(File.Exists(outside));
            Assert.Contains("Refusing to delete", TestHost.Log);
            Assert.False((bool)delete.Invoke(null, new object[] { "" }));
        }
    }
}
