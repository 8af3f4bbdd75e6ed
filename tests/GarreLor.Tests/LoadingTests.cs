using System;
using System.IO;
using System.Linq;
using GarreLor.Host;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;

namespace GarreLor.Tests
{
    // Loading and the rules it rests on.
    public class LoadingTests : IDisposable
    {
        static string SaveFolder => Path.Combine(TestHost.Folder, "PeakTSaves");
        static string[] Saves => Directory.Exists(SaveFolder) ? Directory.GetFiles(SaveFolder, "*.peaksave.json") : new string[0];
        static string Scene => SceneManager.GetActiveScene().name;
        static Character Named(string name) => Character.AllCharacters.First(c => c.characterName == name);

        /// <summary>The stand-in room outlives a boot: the players a test added leave it.</summary>
        public void Dispose()
        {
            foreach (var other in PhotonNetwork.PlayerListOthers) PhotonNetwork.StandInRemovePlayer(other);
        }

        /// <summary>Clicks the front-most button whose text contains the given text (cards, rows and picker entries carry more).</summary>
        static void ClickContaining(string text)
        {
            var entry = StandInScreen.Texts().Last(e => e.clickable && e.text.Contains(text, StringComparison.OrdinalIgnoreCase));
            EventSystem.StandInClick(entry.gameObject);
            Program.Frames(5);
        }

        /// <summary>Flips the settings toggle shown before the label and confirms (the save page is open).</summary>
        static void FlipSetting(string label)
        {
            TestHost.Do("click SETTINGS - AS: 10");
            var texts = StandInScreen.Texts();
            EventSystem.StandInClick(texts.Take(texts.FindIndex(e => e.text == label)).Last(e => e.clickable).gameObject);
            TestHost.Do("click CONFIRM");
        }

        /// <summary>Rewrites a save file, as another version of the game or the plug-in would have written it.</summary>
        static void EditSave(string file, Action<JObject> edit)
        {
            var root = JObject.Parse(File.ReadAllText(file));
            edit(root);
            File.WriteAllText(file, root.ToString());
        }

        static string QuickSave()
        {
            int before = Saves.Length;
            TestHost.Do("key Escape", "click Expedition Save Manager", "click QUICK SAVE");
            Assert.True(TestHost.WaitFor(() => Saves.Length > before));
            TestHost.Do("click BACK TO PEAK", "click RESUME");
            return Saves.OrderBy(File.GetLastWriteTimeUtc).Last();
        }

        /// <summary>Opens the save page, the save's expedition and its row.</summary>
        static void OpenRow(string file)
        {
            if (!TestHost.Screen.Contains("[button] REFRESH")) TestHost.Do("key Escape", "click Expedition Save Manager");
            TestHost.Do("click REFRESH");
            if (TestHost.Screen.Contains("[button] START:")) ClickContaining("START:");
            TestHost.Do("click " + Path.GetFileName(file).Split("--")[1].Replace(".peaksave.json", ""));
        }

        /// <summary>Loads the save through its row's LOAD button and waits for the load to finish.</summary>
        static void Load(string file)
        {
            int done = Count("Load succeeded");
            OpenRow(file);
            TestHost.Do("click LOAD");
            Assert.True(TestHost.WaitFor(() => Count("Load succeeded") > done), TestHost.Log);
        }

        static int Count(string text) => TestHost.Log.Split(text).Length - 1;

        /// <summary>The save page's status line, as the host sees it when opening the page.</summary>
        static string PageScreen()
        {
            TestHost.Do("key Escape", "click Expedition Save Manager");
            return TestHost.Screen;
        }

        [Fact]
        public void LoadInPlace_PutsBackWhatTheSaveHolds()
        {
            TestHost.Boot();
            TestHost.Do("scene Level_1", "frames 30", "player Bob", "frames 130");
            Character me = Character.localCharacter, bob = Named("Bob");
            me.transform.position = new Vector3(3f, 1f, 20f);
            me.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.3f);
            me.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.2f);
            bob.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.4f);
            DayNightManager.instance.timeOfDay = 14f;
            OrbFogHandler fog = OrbFogHandler.Instance;
            fog.currentSize = 300f;
            Campfire fire = MapHandler.Instance.segments[0].segmentCampfire.GetComponent<Campfire>();
            Item rope = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).First(i => i.itemID == ItemDatabase.RopeSpool);
            Vector3 ropeAt = rope.transform.position;
            string file = QuickSave();

            // The run goes on: the player walks, eats, gets cold; the day and the fog move; the fire is lit; the rope is carried off.
            me.transform.position = new Vector3(50f, 1f, 150f);
            me.player.itemSlots[0].EmptyOut();
            me.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.5f);
            me.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Poison, 0f);
            bob.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, 0f);
            DayNightManager.instance.timeOfDay = 20f;
            fog.currentSize = 120f;
            fire.Light_Rpc(false, 10f);
            rope.transform.position = new Vector3(40f, 0.5f, 90f);

            Load(file);

            Assert.Contains("[LoadDiag] num=0 targetScene='Level_1' currentScene='Level_1'", TestHost.Log);
            Assert.Equal(new Vector3(3f, 1f, 20f), me.transform.position);
            Assert.Equal(ItemDatabase.AirlineFood, me.player.itemSlots[0].prefab.itemID);
            Assert.Equal(0.3f, me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger), 3);
            Assert.Equal(0f, me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold), 3);
            Assert.Equal(0.2f, me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison), 3);
            Assert.Equal(0.4f, bob.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3);
            Assert.Equal(14f, DayNightManager.instance.timeOfDay, 1);
            Assert.Equal(300f, fog.currentSize, 1);
            Assert.Equal(Campfire.FireState.Cold, fire.state);
            Assert.Contains(UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None), i => i.itemID == ItemDatabase.RopeSpool && i.transform.position == ropeAt);
            Assert.Contains("Loaded save successfully (2/2 players).", PageScreen());
            Assert.Contains("Loaded = 1", TestHost.Config);

            // Bob drops what he carries just after the load: the resends of his restored inventory keep up with it.
            bob.player.itemSlots[0].EmptyOut();
            TestHost.Do("frames 200");
            Assert.True(bob.player.itemSlots[0].IsEmpty());
        }

        [Fact]
        public void LoadOfAnotherLevel_LoadsItsScene_ThenRestores()
        {
            TestHost.Boot();
            TestHost.Do("scene Level_1", "frames 30");
            UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None).First(l => l.name == "Luggage").Interact();
            Character.localCharacter.transform.position = new Vector3(3f, 1f, 20f);
            string file = QuickSave();

            TestHost.Do("scene Level_2", "frames 30");
            Load(file);

            Assert.Contains("[LoadDiag] num=1 targetScene='Level_1' currentScene='Level_2'", TestHost.Log);
            Assert.Equal("Level_1", Scene);
            Assert.Equal(new Vector3(3f, 1f, 20f), Character.localCharacter.transform.position);
            Assert.True(UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None).First(l => l.name == "Luggage").IsOpen);
        }

        [Fact]
        public void SaveOfAMissingLevel_LoadsTheBestMatch_OrTheHostsPick_OrTheVariantPicked()
        {
            TestHost.Boot();
            TestHost.Do("scene Level_1", "frames 30");
            string file = QuickSave();
            EditSave(file, root => { var m = root["metadata"]; m["sceneName"] = m["levelName"] = "Level_40"; m["levelNumber"] = m["dailyLevelIndex"] = 40; });

            // Automatic: the level with the save's biomes (Shore, Roots, Mesa, Swamp) nearest to today's.
            TestHost.Do("scene Level_10", "frames 30");
            Load(file);
            Assert.Equal("Level_9", Scene);
            Assert.Contains("[Toast] Saved level is no longer available; loading 'Level_9'", TestHost.Log);

            // Asked: the host picks from the list, or cancels.
            TestHost.Do("key Escape", "click Expedition Save Manager");
            FlipSetting("Replacement Level Picked Automatically");
            OpenRow(file);
            TestHost.Do("click LOAD");
            Assert.Contains("[button] 1.  Level_9  [recommended]", TestHost.Screen);
            TestHost.Do("click CANCEL LOAD", "frames 20");
            Assert.Contains("Load cancelled.", TestHost.Screen);
            OpenRow(file);
            TestHost.Do("click LOAD");
            TestHost.Do("click 4.  Level_11  [loaded] | Shore/Blue Beach, Roots, Mesa, Swamp");
            Assert.True(TestHost.WaitFor(() => Count("Load succeeded") == 2));
            Assert.Equal("Level_11", Scene);
            Assert.Contains("Using the replacement level the host picked: 'Level_11'", TestHost.Log);

            // The variant picker on the save's row.
            OpenRow(file);
            TestHost.Do("click VariantIconButton");
            Assert.Contains("Select new Variant to load into.", TestHost.Screen);
            ClickContaining("Level_1 ");
            Assert.True(TestHost.WaitFor(() => Count("Load succeeded") == 3));
            Assert.Equal("Level_1", Scene);
        }

        [Fact]
        public void RoomLoad_WaitsForPlayersStillLoading_PlacesOthersAtTheHost_AndRestoresLateJoiners()
        {
            TestHost.Boot();
            TestHost.Do("scene Level_1", "frames 30", "player Bob", "frames 130");
            Named("Bob").transform.position = new Vector3(10f, 1f, 30f);
            Character.localCharacter.transform.position = new Vector3(3f, 1f, 20f);
            string file = QuickSave();

            // Bob leaves and Carol (not in the save) joins; everyone moves on to another level; the host loads the save.
            PhotonNetwork.StandInRemovePlayer(PhotonNetwork.PlayerListOthers.Single());
            TestHost.Do("player Carol", "scene Level_2", "frames 30");
            OpenRow(file);
            TestHost.Do("click LOAD");
            Assert.True(TestHost.WaitFor(() => TestHost.Log.Contains("Scene/character wait finished")));
            Assert.Contains("[NativeQuicksave] Multiplayer cross-level load detected", TestHost.Log);

            // Carol's game is still loading the level: the host waits for her, then she is placed next to the host.
            Assert.True(TestHost.WaitFor(() => TestHost.Screen.Contains("Waiting for Carol to join... (press C to dismiss)")));
            Assert.True(TestHost.WaitFor(() => TestHost.Log.Contains("Carol joined and was placed next to the host.")));
            Assert.True(TestHost.WaitFor(() => TestHost.Log.Contains("Load succeeded")));
            Assert.Contains("everyone joined or left", TestHost.Log);
            Assert.Equal("Level_1", Scene);
            Assert.Equal(new Vector3(3f, 1f, 20f), Character.localCharacter.transform.position);
            Assert.True(Vector3.Distance(Named("Carol").transform.position, Character.localCharacter.transform.position) < 3f);
            Assert.Contains("Loaded = 1", TestHost.Config);

            // Bob comes back after the load: he is put where the save says.
            TestHost.Do("player Bob");
            Assert.True(TestHost.WaitFor(() => TestHost.Log.Contains("Bob joined and was placed where the save says.")), TestHost.Log);
            Assert.Equal(new Vector3(10f, 1f, 30f), Named("Bob").transform.position);
        }

        [Fact]
        public void EnvelopeCheck_RefusesFilesThatAreNotSaves()
        {
            TestHost.Boot();
            TestHost.Do("scene Level_1", "frames 30");
            string file = QuickSave();
            string prefix = Path.GetFileName(file).Split("--")[0];
            const string foreign = "{ \"pluginName\": \"Other\", \"metadata\": {}, \"players\": [{}] }";
            File.WriteAllText(Path.Combine(SaveFolder, prefix + "--Foreign.peaksave.json"), foreign);

            // In the list: the row says why, and it cannot be loaded.
            OpenRow(Path.Combine(SaveFolder, prefix + "--Foreign.peaksave.json"));
            Assert.Contains("INCOMPATIBLE SAVE: Not a PEAK Expedition Save Manager file", TestHost.Screen);
            Assert.Contains("[button, disabled] LOAD", TestHost.Screen);
            TestHost.Do("click CANCEL");

            // A listed save that is no longer one when LOAD is clicked: the load reads it again and stops.
            OpenRow(file);
            File.WriteAllText(file, foreign);
            TestHost.Do("click LOAD", "frames 30");
            Assert.Contains("Incompatible save: Wrong save format", PageScreen());
            TestHost.Do("click BACK TO PEAK", "click RESUME");

            string empty = QuickSave();
            OpenRow(empty);
            EditSave(empty, root => root["players"] = new JArray());
            TestHost.Do("click LOAD", "frames 30");
            Assert.Contains("Incompatible save: Save has no player snapshots", PageScreen());
            Assert.DoesNotContain("Load succeeded", TestHost.Log);
        }

        [Fact]
        public void TargetSceneAndMode_FollowTheSavedNames_AndQuickLoadOffReloads()
        {
            TestHost.Boot();
            TestHost.Do("scene Level_1", "frames 30");
            string file = QuickSave();
            LevelGeneration before = UnityEngine.Object.FindFirstObjectByType<LevelGeneration>();

            // Quick Load off: the same level is loaded again rather than restored in place.
            TestHost.Do("key Escape", "click Expedition Save Manager");
            FlipSetting("Fast Loads: restore in place");
            Load(file);
            Assert.Contains("[LoadDiag] num=1 targetScene='Level_1' currentScene='Level_1'", TestHost.Log);
            Assert.True(before == null);
            Assert.Equal("Level_1", Scene);

            // Scene fields the game no longer knows: the saved level number names the level.
            EditSave(file, root => { var m = root["metadata"]; m["sceneName"] = m["levelName"] = "Level_Old"; m["levelNumber"] = 3; });
            Load(file);
            Assert.Contains("[LoadDiag] num=1 targetScene='Level_3' currentScene='Level_1'", TestHost.Log);

            // Nothing but the day's level index: its level is used when it holds the saved biomes.
            EditSave(file, root => { var m = root["metadata"]; m["sceneName"] = m["levelName"] = ""; m["levelNumber"] = null; m["dailyLevelIndex"] = 9; });
            Load(file);
            Assert.Contains("[LoadDiag] num=1 targetScene='Level_9' currentScene='Level_3'", TestHost.Log);
            Assert.Contains("[LoadDiag] Scene 'Level_9' resolved by its saved name=False", TestHost.Log);
        }

        [Fact]
        public void ReplacementRanking_BestBiomeScoreFirst_ThenTheCurrentLevel_ThenTheNearestToToday()
        {
            TestHost.Boot();
            TestHost.Do("scene Level_1", "frames 30");
            string file = QuickSave();
            EditSave(file, root => { var m = root["metadata"]; m["sceneName"] = m["levelName"] = "Level_40"; m["levelNumber"] = m["dailyLevelIndex"] = 40; });

            // From Level_0, the levels with all the saved biomes are 1, 9 and 11: Level_1 is the nearest.
            TestHost.Do("scene Level_0", "frames 30");
            Load(file);
            Assert.Equal("Level_1", Scene);

            // Standing in one of them: the load stays in it.
            TestHost.Do("scene Level_11", "frames 30");
            Load(file);
            Assert.Contains("[LoadDiag] num=0 targetScene='' currentScene='Level_11'", TestHost.Log);
            Assert.Contains("this level has the same biome group", PageScreen());

            // The host's list: the automatic pick, then (all loaded) the same variants, each by best biome score.
            FlipSetting("Replacement Level Picked Automatically");
            OpenRow(file);
            TestHost.Do("click LOAD");
            string[] order = StandInScreen.Texts().Where(e => e.text.Contains("  [")).Select(e => e.text.Split("  ")[1]).ToArray();
            Assert.Equal(new[] { "Level_11", "Level_1", "Level_4", "Level_9", "Level_3", "Level_6", "Level_12" }, order);
        }

        [Fact]
        public void PlacementAtTheHost_MovesOnlyPlayersNotInTheSave_WhileTheSettingIsOn()
        {
            TestHost.Boot();
            TestHost.Do("scene Level_1", "frames 30", "player Bob", "frames 130");
            Named("Bob").transform.position = new Vector3(10f, 1f, 30f);
            string file = QuickSave();
            Named("Bob").transform.position = new Vector3(60f, 1f, 130f);
            TestHost.Do("player Carol", "frames 130");
            Named("Carol").transform.position = new Vector3(-40f, 1f, 100f);

            Load(file);
            Assert.Equal(new Vector3(10f, 1f, 30f), Named("Bob").transform.position);
            Assert.True(Vector3.Distance(Named("Carol").transform.position, Character.localCharacter.transform.position) < 3f);

            // Off: Carol is left where she is.
            Named("Carol").transform.position = new Vector3(-40f, 1f, 100f);
            TestHost.Do("key Escape", "click Expedition Save Manager");
            FlipSetting("New Non Saved Players Transport to Host");
            Load(file);
            Assert.Equal(new Vector3(-40f, 1f, 100f), Named("Carol").transform.position);
        }

        [Fact]
        public void PlayerMatching_ByActorNumber_ElseByNameIgnoringCase()
        {
            TestHost.Boot();
            TestHost.Do("scene Level_1", "frames 30", "player Bob", "frames 130");
            Named("Bob").player.itemSlots[1].EmptyOut();
            string file = QuickSave();

            // Bob comes back under a new actor number, spelled otherwise (with a fresh inventory): found by his name.
            PhotonNetwork.StandInRemovePlayer(PhotonNetwork.PlayerListOthers.First());
            TestHost.Do("player BOB", "frames 130");
            Assert.False(Named("BOB").player.itemSlots[1].IsEmpty());
            Load(file);
            Assert.Contains("(2/2 players)", TestHost.Log);
            Assert.True(Named("BOB").player.itemSlots[1].IsEmpty());

            // A snapshot whose name no one has: found by its actor number.
            EditSave(file, root => { var bob = root["players"].First(p => (string)p["playerName"] == "Bob"); bob["playerName"] = "Robert"; bob["actorNumber"] = Named("BOB").photonView.OwnerActorNr; });
            Named("BOB").player.itemSlots[1].SetItem(Named("BOB").player.itemSlots[0].prefab, null);
            Load(file);
            Assert.Equal(2, Count("(2/2 players)"));
            Assert.True(Named("BOB").player.itemSlots[1].IsEmpty());
        }
    }
}
