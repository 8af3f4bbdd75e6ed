/*
 * Drives the save manager's settings panel through the host's typed lines and checks the results
 * in three places: the plug-in's .cfg text, the screen text and the save files on disk. Each test
 * boots fresh, goes from a level to the pause menu, the save page and the settings panel, changes
 * fields, toggles, key captures or colour presets, then confirms or discards. The helpers wrap
 * those host calls and read the autosave counter back out of the config. One helper edits the .cfg
 * directly and reloads it, so the panel has to show values changed outside it.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GarreLor.Tests
{
    public class SettingsTests
    {
        // Carries out host lines, failing on any the host could not do (a button that is not there).
        static void Run(params string[] lines) => Assert.Equal("", TestHost.Do(lines));

        /// <summary>
        /// Opens the settings panel from a freshly booted level; the settings button's label
        /// carries the stored autosave slot count, 10 after a boot, and a visible CONFIRM button
        /// proves the panel is open.
        /// </summary>
        static void OpenSettings()
        {
            Run("scene Level_1", "key Escape", "click Expedition Save Manager", "click SETTINGS - AS: 10");
            Assert.Contains("[button] CONFIRM", TestHost.Screen);
        }

        // Clicks the number field showing `current` and types over its text.
        static void SetField(string current, string typed) => Run("click " + current, "type " + typed);

        /// <summary>
        /// Searches every subfolder of the test's folder, so autosaves count wherever the plug-in
        /// places them.
        /// </summary>
        static string[] Autosaves() =>
            Directory.GetFiles(TestHost.Folder, "*--Autosave-*.peaksave.json", SearchOption.AllDirectories);

        /// <summary>
        /// Takes the number after "Autosaved = " in the config text; the parse throws when no such
        /// line is present.
        /// </summary>
        static int Autosaved() => int.Parse(Regex.Match(TestHost.Config, @"Autosaved = (\d+)").Groups[1].Value);

        /// <summary>
        /// Replaces text in the .cfg on disk and then reloads the ConfigFile, so bound entries take
        /// the edited values as if the player had changed the file; when `from` is absent the file
        /// is written back unchanged.
        /// </summary>
        static void EditConfig(SaveManagerPlugin plugin, string from, string to)
        {
            string path = Path.Combine(BepInEx.Paths.ConfigPath, SaveManagerPlugin.PluginGuid + ".cfg");
            File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
            plugin.Config.Reload();
        }

        /// <summary>
        /// Quick-saves once so the panel's counters read 1, changes one control of each kind,
        /// confirms, then checks both the written config and that the running plug-in acts on each
        /// new value.
        /// </summary>
        [Fact]
        public void SettingsPanel_ConfirmWritesTheConfig_AndThePluginActsOnIt()
        {
            TestHost.Boot();
            Run("scene Level_1", "key Escape", "click Expedition Save Manager", "click QUICK SAVE");
            // The save is written in the background, so the counter is polled over frames instead
            // of read right after the click.
            Assert.True(TestHost.WaitFor(() => TestHost.Config.Contains("Total Saved = 1")));
            Run("click SETTINGS - AS: 10");
            Assert.Contains("Manual Saved: 1", TestHost.Screen);
            Assert.Contains("Total Saved: 1", TestHost.Screen);

            // Fields are found by the text they show: the slot field shows 10 and the interval
            // field 300.
            SetField("10", "2");
            SetField("300", "100");
            Run("click OFF");                  // the front-most OFF toggle: Show Run Timer
            // Each key binding button shows its current key, G for manual save and T for Timeout;
            // clicking one captures the next key pressed.
            Run("click G", "key F", "click T", "key Y");
            Run("click CONFIRM");

            string config = TestHost.Config;
            Assert.Contains("Max Autosave Slots = 2", config);
            Assert.Contains("Interval Seconds = 100", config);
            Assert.Contains("Show Run Timer = true", config);
            Assert.Contains("Manual Save Key = F", config);
            Assert.Contains("Timeout Key = Y", config);
            // The settings button's label follows the new slot count as soon as the change is
            // confirmed.
            Assert.Contains("[button] SETTINGS - AS: 2", TestHost.Screen);

            Run("key Escape", "key Escape");   // back to the game
            // A line made only of minutes and seconds is the run timer, which is now switched on.
            Assert.Matches(new Regex(@"^\d+:\d\d$", RegexOptions.Multiline), TestHost.Screen);
            // T no longer starts a Timeout after the rebinding; Y starts it and ends it, and the
            // banner changes over frames, hence the waits.
            Run("key T");
            Assert.DoesNotContain("ENGAGED", TestHost.Screen);
            Run("key Y");
            Assert.True(TestHost.WaitFor(() => TestHost.Screen.Contains("ENGAGED")));
            Run("key Y");
            Assert.True(TestHost.WaitFor(() => !TestHost.Screen.Contains("ENGAGED")));
            Run("key F");
            Assert.Contains("SAVE NAME", TestHost.Screen);
            Run("key Escape");

            // 320 s at a 100 s interval make at least three autosaves (the default 300 s, at most two); two slots are kept.
            Run("frames 30");
            // Read after the 30 frames so autosaves made before the clock steps don't count;
            // ending with two files shows that older autosaves are removed down to the slot limit.
            int before = Autosaved();
            // Each step moves the host clock on by one second; the short sleep gives the
            // background writes time to run.
            for (int i = 0; i < 320; i++) { StandInHost.Step(1f); Thread.Sleep(1); }
            Assert.True(TestHost.WaitFor(() => Autosaved() >= before + 3 && Autosaves().Length == 2));
        }

        /// <summary>
        /// Edits the slot field and the run timer toggle, then leaves once by CANCEL and once by
        /// Escape; neither way writes the config.
        /// </summary>
        [Fact]
        public void SettingsPanel_CancelAndEscapeDiscardTheEdits()
        {
            TestHost.Boot();
            OpenSettings();
            SetField("10", "50");
            Run("click OFF", "click CANCEL");
            Assert.DoesNotContain("[button] CONFIRM", TestHost.Screen);
            Assert.Contains("Max Autosave Slots = 10", TestHost.Config);
            Assert.Contains("Show Run Timer = false", TestHost.Config);

            Run("click SETTINGS - AS: 10");
            // Reopening shows the stored 10, not the discarded 50.
            Assert.Contains("[input] 10", TestHost.Screen);
            SetField("10", "50");
            Run("click OFF", "key Escape");
            string screen = TestHost.Screen;
            Assert.DoesNotContain("[button] CONFIRM", screen);
            Assert.Contains("[button] QUICK SAVE", screen);   // only the panel closed, not the page
            Assert.Contains("Max Autosave Slots = 10", TestHost.Config);
            Assert.Contains("Show Run Timer = false", TestHost.Config);
        }

        /// <summary>
        /// Types values below and then above each field's range; confirming stores the nearest
        /// bound, so 0 slots becomes 1 and 9999 becomes 100.
        /// </summary>
        [Fact]
        public void NumberFields_AreClampedToTheirRanges()
        {
            TestHost.Boot();
            OpenSettings();
            // Below each minimum; "100" is shown twice, the front-most (run timer size) is set first.
            SetField("10", "0");
            SetField("300", "5");
            // 12 is the flare count field's shown value; 1 is raised to its minimum of 4.
            SetField("12", "1");
            SetField("100", "10");
            SetField("100", "10");
            Run("click CONFIRM");
            string config = TestHost.Config;
            Assert.Contains("Max Autosave Slots = 1", config);
            Assert.Contains("Interval Seconds = 100", config);
            Assert.Contains("Timeout Flare Count = 4", config);
            Assert.Contains("Timeout Banner Size Percent = 50", config);
            Assert.Contains("Run Timer Size Percent = 50", config);

            // Above each maximum (the fields take 4, 4, 2, 3 and 3 digits).
            Run("click SETTINGS - AS: 1");
            // Fields are now found by the clamped values just stored, so both size fields show 50.
            SetField("1", "9999");
            SetField("100", "5000");
            SetField("4", "99");
            SetField("50", "999");
            SetField("50", "999");
            Run("click CONFIRM");
            config = TestHost.Config;
            Assert.Contains("Max Autosave Slots = 100", config);
            Assert.Contains("Interval Seconds = 1000", config);
            Assert.Contains("Timeout Flare Count = 40", config);
            Assert.Contains("Timeout Banner Size Percent = 200", config);
            Assert.Contains("Run Timer Size Percent = 500", config);
        }

        /// <summary>
        /// A captured key is written under its KeyCode name and works in the game; after that the
        /// private name conversion is called through reflection with names from the newer input
        /// system.
        /// </summary>
        [Fact]
        public void CapturedKey_IsStoredUnderItsLegacyName()
        {
            TestHost.Boot();
            OpenSettings();
            Run("click G", "key Alpha1", "click CONFIRM");
            Assert.Contains("Manual Save Key = Alpha1", TestHost.Config);
            Run("key Escape", "key Escape", "key Alpha1");
            Assert.Contains("SAVE NAME", TestHost.Screen);

            // A key read from the newer input backend is stored under the legacy KeyCode name.
            MethodInfo toLegacy = typeof(SaveManagerPlugin).GetMethod("FromInputSystemKeyName", BindingFlags.NonPublic | BindingFlags.Static);
            // Each name maps to the KeyCode spelling at the same position in the expected array;
            // F6 is spelled the same in both.
            string[] names = { "Digit1", "Numpad5", "Enter", "LeftCtrl", "Backquote", "F6" };
            Assert.Equal(new[] { "Alpha1", "Keypad5", "Return", "LeftControl", "BackQuote", "F6" },
                names.Select(n => (string)toLegacy.Invoke(null, new object[] { n })));
        }

        /// <summary>
        /// Checks that a preset picked in the panel is stored by name, that hex codes written into
        /// the .cfg with or without '#' show as Custom and survive a confirm, and that an
        /// unreadable value gives the default pink.
        /// </summary>
        [Fact]
        public void CrayonColour_TakesAPresetNameOrAHexCode()
        {
            var plugin = TestHost.Boot();
            OpenSettings();
            // Looked up again on every call, so each check reads the preview of the panel open at
            // that moment.
            Image preview() => GameObject.Find("CrayonPreview").GetComponent<Image>();
            // The button showing the current preset is clicked before the Blue choice.
            Run("click Pink", "click Blue");
            // Both sides are compared as Color32, so the check is byte for byte and free of float
            // rounding.
            Assert.Equal((Color32)new Color32(0x6B, 0xA8, 0xFF, 0xFF), (Color32)preview().color);
            Run("click CONFIRM");
            Assert.Contains("Crayon Color = Blue", TestHost.Config);

            // Hex codes come from the .cfg file, with or without '#'; the panel shows them as Custom and keeps them.
            EditConfig(plugin, "Crayon Color = Blue", "Crayon Color = #12AB34");
            Run("click SETTINGS - AS: 10");
            Assert.Contains("[button] Custom", TestHost.Screen);
            Assert.Equal((Color32)new Color32(0x12, 0xAB, 0x34, 0xFF), (Color32)preview().color);
            Run("click CONFIRM");
            Assert.Contains("Crayon Color = #12AB34", TestHost.Config);
            // Lower-case hex without '#' gives the same colour; CANCEL then leaves the file as
            // edited.
            EditConfig(plugin, "Crayon Color = #12AB34", "Crayon Color = 12ab34");
            Run("click SETTINGS - AS: 10");
            Assert.Equal((Color32)new Color32(0x12, 0xAB, 0x34, 0xFF), (Color32)preview().color);
            Run("click CANCEL");
            EditConfig(plugin, "Crayon Color = 12ab34", "Crayon Color = not-a-colour");
            Run("click SETTINGS - AS: 10");
            Assert.Equal((Color32)new Color(1f, 0.62f, 0.85f, 1f), (Color32)preview().color);   // the default pink
        }

        /// <summary>
        /// Opens the info panel from its icon, clicks its first link and checks that the host
        /// recorded that address as opened; CLOSE removes the link from the screen.
        /// </summary>
        [Fact]
        public void InfoPanel_OpensFromItsIcon_AndItsLinksOpenTheUrl()
        {
            TestHost.Boot();
            Run("scene Level_1", "key Escape", "click Expedition Save Manager", "click InfoIconButton");
            string screen = TestHost.Screen;
            Assert.Contains("[button] CLOSE", screen);
            // Substring(9) drops the nine-character "[button] " prefix and leaves the link text
            // itself.
            string link = screen.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith("[button] https://")).Substring(9);

            Run("click " + link);
            Assert.Equal(link, StandInHost.OpenedUrls.Last());
            Run("click CLOSE");
            Assert.DoesNotContain(link, TestHost.Screen);
        }
    }
}
