// Timeout, player swap, Return to Airport and the rules they rest on.
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GarreLor.Tests
{
    public class TimeoutTests : IDisposable
    {
        // TestHost.Boot keeps the players that tests add in the stand-in room, and a load's pending save data:
        // both go before and after each test.
        internal static SaveManagerPlugin Boot()
        {
            SaveManagerPlugin plugin = TestHost.Boot();
            CleanUp();
            return plugin;
        }

        internal static void CleanUp()
        {
            // Every player other than the local one is removed from the room.
            foreach (var other in Photon.Pun.PhotonNetwork.PlayerListOthers) Photon.Pun.PhotonNetwork.StandInRemovePlayer(other);
            Peak.Quicksave.DestroySaveData();
        }

        public void Dispose() => CleanUp();

        /// <summary>
        /// Null entries are skipped; First throws when no character has that name.
        /// </summary>
        internal static Character Named(string name) => Character.AllCharacters.First(c => c != null && c.characterName == name);

        /// <summary>
        /// Fails the test unless an entry of exactly type T is bound under that section and key;
        /// setting Value changes the live entry that the plug-in reads.
        /// </summary>
        internal static void SetConfig<T>(SaveManagerPlugin plugin, string section, string key, T value)
        {
            Assert.True(plugin.Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
            entry.Value = value;
        }

        /// <summary>
        /// A Timeout writes one of these; ending it by the button removes it.
        /// </summary>
        static string[] PauseFiles => Directory.GetFiles(Path.Combine(TestHost.Folder, "PeakTSaves"), "*-pause.peaksave.json");

        static Flare[] Flares => Object.FindObjectsByType<Flare>(FindObjectsSortMode.None);

        [Fact]
        public void Timeout_KeyT_FreezesAndGathersEveryone_TheButtonEndsIt()
        {
            // Bob joins and 130 frames pass before he is moved away from the host.
            Boot();
            TestHost.Do("scene Level_1", "frames 30", "player Bob", "frames 130");
            Character bob = Named("Bob");
            var bobWasAt = new Vector3(30f, 1f, 60f);
            bob.transform.position = bobWasAt;

            // After key T and 75 frames: the pause file names Bob, he is within 2 m of the host, a
            // bugle has sounded, and at least four lit flares stand.
            TestHost.Do("key T", "frames 75");
            Assert.Contains("TIMEOUT | ENGAGED!", TestHost.Screen);
            Assert.Contains("Bob", File.ReadAllText(PauseFiles.Single()));
            Assert.True(Vector3.Distance(bob.transform.position, Character.localCharacter.transform.position) < 2f);
            Assert.Contains(Object.FindObjectsByType<BugleSFX>(FindObjectsSortMode.None), b => b.tootCount > 0);
            Assert.True(Flares.Length >= 4);
            Assert.All(Flares, f => Assert.True(f.GetComponent<Item>().data.TryGetDataEntry(DataEntryKey.FlareLit, out BoolItemData lit) && lit.Value));
            // The time of day stays fixed for 120 more frames, while the Timeout's own clock shows
            // 0:03.
            float timeOfDay = DayNightManager.instance.timeOfDay;
            TestHost.Do("frames 120");
            Assert.Equal(timeOfDay, DayNightManager.instance.timeOfDay);
            Assert.Contains("0:03", TestHost.Screen);

            // Ending it through the page's button puts Bob back where he stood, removes the pause
            // file and the flares, and counts one Timeout.
            TestHost.Do("key Escape", "click Expedition Save Manager", "click TIMEOUT ENGAGED");
            Assert.Equal(bobWasAt, bob.transform.position);
            Assert.Empty(PauseFiles);
            Assert.Empty(Flares);
            Assert.DoesNotContain("ENGAGED", TestHost.Screen);
            Assert.Contains("Timeout = 1", TestHost.Config);
        }

        [Fact]
        public void Timeout_Watchdog_EndsAnOrphanedTimeout_LeavingThePauseFile()
        {
            Boot();
            // Leaving the level during a Timeout lets the watchdog end it: the banner goes but the
            // pause file stays.
            TestHost.Do("scene Level_1", "frames 30", "key T", "frames 90");
            Assert.NotEmpty(Flares);

            TestHost.Do("scene Airport", "frames 90");
            Assert.DoesNotContain("ENGAGED", TestHost.Screen);
            Assert.Single(PauseFiles);
            TestHost.Do("scene Level_1", "frames 30", "key Escape", "click Expedition Save Manager");
            // The newline after TIMEOUT proves the label is plain TIMEOUT, not TIMEOUT ENGAGED.
            Assert.Contains("[button] TIMEOUT\n", TestHost.Screen);
        }

        [Fact]
        public void FreezePatches_HoldFogGloomLavaGhostsAndTheDay_OnlyWhilePaused()
        {
            Boot();
            TestHost.Do("scene Level_1", "frames 30");
            // Each hazard is set to move at once: fog with no wait, lava on the beach segment with
            // no initial wait, gloom placed on the player, and a ghost ball nearby.
            Fog fog = Object.FindFirstObjectByType<Fog>();
            fog.waitTime = 0f;
            LavaRising lava = Object.FindFirstObjectByType<LavaRising>();
            lava.segment = Segment.Beach;
            lava.initialWaitTime = 0f;
            Object.FindFirstObjectByType<StatusFieldGloom>().transform.position = Character.localCharacter.transform.position;
            GhostBall ghost = new GameObject("GhostBall").AddComponent<GhostBall>();
            ghost.transform.position = new Vector3(0f, 1f, 60f);
            OrbFogHandler orb = Object.FindFirstObjectByType<OrbFogHandler>();
            // Six values that grow while play runs: fog height, lava travel, ghost travel, time of
            // day, orb fog wait and the player's poison status.
            Func<float[]> state = () => new[]
            {
                fog.fogHeight, lava.timeTraveled, ghost.traveled, DayNightManager.instance.timeOfDay, orb.currentWaitTime,
                Character.localCharacter.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison)
            };

            TestHost.Do("key T", "frames 30");
            float[] paused = state();
            TestHost.Do("frames 120");
            Assert.Equal(paused, state());

            TestHost.Do("key T", "frames 120");
            float[] resumed = state();
            // After the second T ends the Timeout, every value must be larger than it was while
            // paused.
            for (int i = 0; i < paused.Length; i++) Assert.True(resumed[i] > paused[i], "value " + i + " did not move after the Timeout");
        }

        [Fact]
        public void PickupBlock_NearTheSpotOnly_GroundItemsOnly_RingFlaresAlways()
        {
            // During a Timeout, ground items within 25 m of the spot are refused; those at 25.5 m
            // or held are not; ring flares stay refused even with the block setting off.
            SaveManagerPlugin plugin = Boot();
            TestHost.Do("scene Level_1", "frames 30", "key T", "frames 90");
            Vector3 spot = Character.localCharacter.transform.position;
            var me = Character.localCharacter.photonView;
            // Spawns an item in the given state and position, asks for its pickup by the local
            // character, and reports whether a refusal was counted.
            Func<Vector3, ItemState, bool> denied = (position, state) =>
            {
                Item item = ItemDatabase.StandInSpawnItem(ItemDatabase.AirlineFood, position, Quaternion.identity);
                item.itemState = state;
                item.RequestPickup(me);
                return item.pickupDeniedCount > 0;
            };

            // 25 m lies inside the blocked radius and 25.5 m outside it, so the edge falls between
            // them.
            Assert.True(denied(spot + new Vector3(25f, 0f, 0f), ItemState.Ground));
            Assert.False(denied(spot + new Vector3(25.5f, 0f, 0f), ItemState.Ground));
            Assert.False(denied(spot + new Vector3(1f, 0f, 0f), ItemState.Held));
            Item ringFlare = Flares.First().GetComponent<Item>();
            ringFlare.RequestPickup(me);
            Assert.Equal(1, ringFlare.pickupDeniedCount);

            // With the setting off, only the ring flare is refused, so its refusal count reaches
            // 2.
            SetConfig(plugin, "GamePause", "Block Item Pickups In Timeout", false);
            Assert.False(denied(spot + new Vector3(1f, 0f, 0f), ItemState.Ground));
            ringFlare.RequestPickup(me);
            Assert.Equal(2, ringFlare.pickupDeniedCount);
        }

        [Fact]
        public void FlareRing_ClampsCountRadiusAndRefresh()
        {
            // Count 50, radius 1 and refresh 5 lie outside the allowed ranges: the ring holds 40
            // flares at about 3 m, which outlast 600 frames and are replaced by 1600.
            SaveManagerPlugin plugin = Boot();
            SetConfig(plugin, "GamePause", "Timeout Flare Count", 50);
            SetConfig(plugin, "GamePause", "Timeout Flare Radius", 1f);
            SetConfig(plugin, "GamePause", "Timeout Flare Refresh Seconds", 5);
            TestHost.Do("scene Level_1", "frames 30", "key T", "frames 90");
            Vector3 spot = Character.localCharacter.transform.position;

            Flare[] first = Flares;
            Assert.Equal(40, first.Length);
            Assert.All(first, f => Assert.InRange(Vector3.Distance(Flat(f.transform.position), Flat(spot)), 2.9f, 3.1f));
            TestHost.Do("frames 600");
            Assert.True(first.All(f => f != null), "renewed before 20 s");
            TestHost.Do("frames 1000");
            Assert.True(first.All(f => f == null), "not renewed by 20 s");
            Assert.Equal(40, Flares.Length);

            SetConfig(plugin, "GamePause", "Timeout Flare Count", 2);
            SetConfig(plugin, "GamePause", "Timeout Flare Radius", 40f);
            // T twice ends and restarts the Timeout, so the ring is rebuilt with the new settings.
            TestHost.Do("key T", "key T", "frames 90");
            // Four slots at 25 m; the one behind the spot is off the beach's ground, so it stays empty.
            Assert.Equal(3, Flares.Length);
            Assert.All(Flares, f => Assert.InRange(Vector3.Distance(Flat(f.transform.position), Flat(spot)), 24.9f, 25.1f));
        }

        /// <summary>
        /// Drops the height so that ring distances are measured on the ground plane.
        /// </summary>
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        [Fact]
        public void PlayerSwap_TradesPositionsAndItems()
        {
            // The host holds a marshmallow and Bob holds nothing, each at a set position; after
            // SWAP PLAYERS, positions and first-slot contents are traded.
            Boot();
            TestHost.Do("scene Level_1", "frames 30", "player Bob", "frames 130");
            Character host = Character.localCharacter, bob = Named("Bob");
            bob.transform.position = new Vector3(20f, 1f, 50f);
            ItemDatabase.TryGetItem(ItemDatabase.Marshmallow, out Item marshmallow);
            host.player.itemSlots[0].SetItem(marshmallow, null);
            bob.player.itemSlots[0].EmptyOut();
            Vector3 hostWasAt = host.transform.position;

            TestHost.Do("key Escape", "click Expedition Save Manager", "click PLAYER SWAP");
            Assert.Contains("Host  and  Bob", TestHost.Screen);
            TestHost.Do("click SWAP PLAYERS");

            Assert.Equal(new Vector3(20f, 1f, 50f), host.transform.position);
            Assert.Equal(hostWasAt, bob.transform.position);
            Assert.True(host.player.itemSlots[0].IsEmpty());
            Assert.Equal("Marshmallow", bob.player.itemSlots[0].prefab?.GetName());
            Assert.Contains("Swapped Host and Bob (positions and items).", TestHost.Screen);
        }

        [Fact]
        public void PlayerSwap_Refusals()
        {
            Boot();
            TestHost.Do("scene Level_1", "frames 30", "key Escape", "click Expedition Save Manager", "click PLAYER SWAP");
            // With only the host present, the panel refuses and offers no swap button.
            Assert.Contains("At least 2 living players are needed.", TestHost.Screen);
            Assert.DoesNotContain("SWAP PLAYERS", TestHost.Screen);
            TestHost.Do("click CLOSE", "player Bob", "player Cy", "frames 130");
            // Cy is marked dead so that only Bob is offered.
            Named("Cy").data.dead = true;

            // Only the living are offered; Bob dies before the swap: nobody moves.
            TestHost.Do("click PLAYER SWAP");
            Assert.Contains("Host  and  Bob", TestHost.Screen);
            Character bob = Named("Bob");
            Vector3 bobWasAt = bob.transform.position, hostWasAt = Character.localCharacter.transform.position;
            // Bob dies after the panel opened, so nobody moves when SWAP PLAYERS is clicked.
            bob.data.dead = true;
            TestHost.Do("click SWAP PLAYERS");
            Assert.Equal(bobWasAt, bob.transform.position);
            Assert.Equal(hostWasAt, Character.localCharacter.transform.position);
            Assert.DoesNotContain("Swapped", TestHost.Screen);

            // The two modes are never both off: switching the second one off turns the first back on.
            bob.data.dead = false;
            // Two clicks on ON switch the modes off one after the other; the second switch turns
            // the other mode back on, leaving items only.
            TestHost.Do("click PLAYER SWAP", "click ON", "click ON");
            Assert.Contains("[button] OFF\nSwap Positions\n[button] ON\nSwap Items", TestHost.Screen);
            TestHost.Do("click SWAP PLAYERS");
            Assert.Equal(bobWasAt, bob.transform.position);
            Assert.Contains("Swapped Host and Bob (items only).", TestHost.Screen);
        }

        [Fact]
        public void ReturnToAirport_LoadsTheAirport_NotDuringATimeout()
        {
            // During a Timeout the page hides RETURN TO AIRPORT; after the Timeout ends the button
            // shows, asks for confirmation, loads the Airport scene and counts the return.
            Boot();
            TestHost.Do("scene Level_1", "frames 30", "key T", "key Escape", "click Expedition Save Manager");
            Assert.DoesNotContain("RETURN TO AIRPORT", TestHost.Screen);

            TestHost.Do("click TIMEOUT ENGAGED", "click RETURN TO AIRPORT");
            Assert.Contains("Return everyone to the", TestHost.Screen);
            TestHost.Do("click CONFIRM", "frames 30");
            Assert.Equal("Airport", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.Contains("Airport = 1", TestHost.Config);
        }
    }
}
