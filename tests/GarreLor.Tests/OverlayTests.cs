// The overlays drawn by OnGUI (toasts, the run timer, the waiting notice) and the page's status line.
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace GarreLor.Tests
{
    /// <summary>
    /// Checks the on-screen overlays drawn through OnGUI, read back from StandInHost.GuiTexts,
    /// along with the save page's status line, by driving the game with scripted TestHost commands.
    /// Each test boots through TimeoutTests.Boot, and Dispose calls TimeoutTests.CleanUp afterwards
    /// so that no state reaches the next test. The first test covers the run timer, which only
    /// appears once its setting is on and stands still during a Timeout, plus a swap toast that
    /// fades after a while. The second covers the notice shown while a loaded save waits for a
    /// missing player, until the C key dismisses it.
    /// </summary>
    public class OverlayTests : System.IDisposable
    {
        /// <summary>
        /// xUnit makes a fresh instance for each test and disposes it afterwards, so cleanup runs
        /// once per test, even when the test fails.
        /// </summary>
        public void Dispose() => TimeoutTests.CleanUp();

        /// <summary>
        /// The drawn texts joined with newlines, so a single overlay can be matched exactly and
        /// several can be searched at once; nothing drawn gives an empty string.
        /// </summary>
        static string Gui => string.Join("\n", StandInHost.GuiTexts);

        [Fact]
        public void Overlays_RunTimerToastAndStatusLine()
        {
            SaveManagerPlugin plugin = TimeoutTests.Boot();
            TestHost.Do("scene Level_1", "frames 150");
            // Even after 150 frames in a level, nothing is drawn while the run timer is off.
            Assert.Empty(StandInHost.GuiTexts);

            TimeoutTests.SetConfig(plugin, "Misc", "Show Run Timer", true);
            TestHost.Do("frames 1");
            // The timer is then the only overlay, which is why the joined text equals its value
            // exactly.
            Assert.Equal("0:02", Gui);

            TestHost.Do("player Bob", "frames 130", "key Escape", "click Expedition Save Manager", "click PLAYER SWAP", "click SWAP PLAYERS");
            Assert.Contains("Swapped Host and Bob (positions and items).", Gui);
            // The swap toast is gone after 300 more frames.
            TestHost.Do("frames 300");
            Assert.DoesNotContain("Swapped", Gui);

            // During a Timeout the run timer stands still, and a blocked pickup is told on the status line.
            TestHost.Do("click BACK TO PEAK", "key Escape", "key T", "frames 60");
            // While paused in a Timeout, the first drawn text is taken as the timer's reading.
            string frozen = StandInHost.GuiTexts.First();
            // The item is spawned right at the player's position, so it lies near the Timeout spot
            // and the pickup request is refused.
            ItemDatabase.StandInSpawnItem(ItemDatabase.AirlineFood, Character.localCharacter.transform.position, Quaternion.identity)
                .RequestPickup(Character.localCharacter.photonView);
            TestHost.Do("frames 120", "key Escape", "click Expedition Save Manager");
            // The reading is the same 120 frames later, so the timer did not run.
            Assert.Equal(frozen, StandInHost.GuiTexts.First());
            Assert.Contains("Items near the Timeout spot can't be picked up until the Timeout ends.", TestHost.Screen);
            TestHost.Do("frames 60");
            // The status message clears after 60 frames and the page goes back to its normal
            // prompt.
            Assert.Contains("Select an Expedition to open:", TestHost.Screen);
        }

        [Fact]
        public void WaitingNotice_NamesThePlayerWithoutACharacter_UntilDismissed()
        {
            TimeoutTests.Boot();
            // The second player is in the run when the quick save is written, so the save expects
            // them when it is loaded.
            TestHost.Do("scene Level_1", "frames 30", "player Bob", "frames 130", "key Escape", "click Expedition Save Manager", "click QUICK SAVE");
            string saves = Path.Combine(TestHost.Folder, "PeakTSaves");
            // The save is written in the background, so the folder is polled until exactly one
            // file exists.
            Assert.True(TestHost.WaitFor(() => Directory.Exists(saves) && Directory.GetFiles(saves).Length == 1));
            // The save's name is the part of the file name after the "--" prefix, without
            // ".peaksave.json"; it is the label clicked in the list later.
            string save = Path.GetFileName(Directory.GetFiles(saves).Single()).Split("--")[1].Replace(".peaksave.json", "");
            TestHost.Do("frames 60", "click BACK TO PEAK", "click RESUME", "scene Level_2", "frames 30",
                "key Escape", "click Expedition Save Manager", "click REFRESH");
            // The last clickable START: card on the screen is the one opened.
            EventSystem.StandInClick(StandInScreen.Texts().Last(e => e.clickable && e.text.StartsWith("START:")).gameObject);
            TestHost.Do("click " + save, "click LOAD");

            // Back in Level_1, Bob's game is still loading the level when the load looks for everyone.
            Assert.True(TestHost.WaitFor(() => Gui.Contains("Waiting for Bob to join... (press C to dismiss)")));
            TestHost.Do("key C");
            Assert.True(TestHost.WaitFor(() => !Gui.Contains("Waiting for")));
            // Dismissing only hides the notice; no character with that player's name was ever
            // created.
            Assert.DoesNotContain(Character.AllCharacters, c => c.characterName == "Bob");
        }
    }
}
