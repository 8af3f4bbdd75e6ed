// Saving, the save list and notes, and the rules they rest on, through the plug-in as the host boots it.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace GarreLor.Tests
{
    /// <summary>
    /// Checks saving, the save list and expedition notes end to end, by booting the plug-in through
    /// TestHost, scripting clicks, keys and frames, and then reading both the screen text and the
    /// files in the PeakTSaves folder. Files are written in the background, so each test polls with
    /// TestHost.WaitFor before it reads them. The helpers list save files in ordinal order, parse
    /// one into a SaveEnvelope, cut out the expedition prefix in front of "--", and change a live
    /// config setting. The tests under the rules marker pin down naming, autosave pruning, blank
    /// names, refusal outside a level and how incompatible files are reported.
    /// </summary>
    public class SavingTests
    {
        static string SaveFolder => Path.Combine(TestHost.Folder, "PeakTSaves");
        /// <summary>
        /// The pattern is matched against the part before ".peaksave.json", so "*-QS-*" finds only
        /// quick saves. The ordinal sort lets results be compared with fixed arrays, and a missing
        /// folder gives an empty array instead of an exception.
        /// </summary>
        static string[] Saves(string pattern = "*") => Directory.Exists(SaveFolder)
            ? Directory.GetFiles(SaveFolder, pattern + ".peaksave.json").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray() : new string[0];
        static SaveEnvelope Read(string fileName) => JsonConvert.DeserializeObject<SaveEnvelope>(File.ReadAllText(Path.Combine(SaveFolder, fileName)));
        /// <summary>
        /// Everything before the first "--", e.g. "P--Camp.peaksave.json" gives "P". A name without
        /// "--" makes Substring throw.
        /// </summary>
        static string Prefix(string fileName) => fileName.Substring(0, fileName.IndexOf("--", StringComparison.Ordinal));
        /// <summary>
        /// Binding an existing section and key hands back the entry the plug-in already holds, so
        /// setting Value changes the running setting.
        /// </summary>
        static void Set<T>(SaveManagerPlugin plugin, string section, string key, T value) => plugin.Config.Bind(section, key, value).Value = value;

        // Boots, starts a level and opens the save page from the pause menu.
        static SaveManagerPlugin OpenPage()
        {
            var plugin = TestHost.Boot();
            TestHost.Do("scene Level_1", "key Escape", "click Expedition Save Manager");
            return plugin;
        }

        // Saves under a typed name; waits until the page shows it saved (the file is written in the background).
        static string SaveNamed(string name)
        {
            // The names taken before the save let the new file be found as the difference; Single
            // fails if the save added anything other than exactly one file.
            string[] before = Saves();
            TestHost.Do("click SAVE", "type " + name, "click CONFIRM");
            Assert.True(TestHost.WaitFor(() => Saves().Length > before.Length));
            string file = Saves().Except(before).Single();
            // Waits for the page's own "Saved: " line, including the newline, so the test goes on
            // only after the page has reported the save, not merely after the file appeared.
            Assert.True(TestHost.WaitFor(() => TestHost.Screen.Contains("Saved: " + file.Replace(".peaksave.json", "") + "\n")));
            return file;
        }

        // The text of the visible line of `screen` that contains part (without its "[button] " mark).
        static string Line(string part) => TestHost.Screen.Split('\n').First(l => l.Contains(part)).Replace("[button] ", "").Trim();

        [Fact]
        public void QuickSave_WritesTheRunFromTheLevel_AndListsIt()
        {
            OpenPage();
            // A known hunger value is set before saving so that the snapshot's statuses can be
            // checked against it.
            Character.localCharacter.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.4f);

            TestHost.Do("click QUICK SAVE");

            Assert.True(TestHost.WaitFor(() => TestHost.Screen.Contains("Saved: ")));
            string file = Assert.Single(Saves());
            // Quick save names have the expedition prefix, then "--", a date-time stamp, the "QS"
            // mark, the level's display name and six digits.
            Assert.Matches(@"^\d{11,12}[AP]M--\d{6}-\d{4}[ap]m-QS-Shore-\d{6}\.peaksave\.json$", file);
            SaveEnvelope save = Read(file);
            Assert.Equal("Expedition Save Manager", save.pluginName);
            Assert.Equal("Level_1", save.metadata.sceneName);
            Assert.Equal(1, save.metadata.runDay);
            PlayerSnapshot host = Assert.Single(save.players);
            Assert.Equal("Host", host.playerName);
            Assert.Contains(host.inventory.mainSlots, s => s.itemId != 65535);
            Assert.Contains(host.character.statuses, s => s.statusType == "Hunger" && Math.Abs(s.amount - 0.4f) < 0.001f);
            Assert.NotEmpty(save.campfires);
            Assert.NotEmpty(save.luggageStates);
            Assert.NotEmpty(save.containerStates);
            Assert.NotEmpty(save.groundItems);
            Assert.NotEmpty(save.worldObjects);
            // The summary line on the card and the counters in the config file both count this one
            // manual save.
            Assert.Contains("1 save   •   Players: Host", TestHost.Screen);
            Assert.Contains("Total Saved = 1", TestHost.Config);
            Assert.Contains("Manual Saved = 1", TestHost.Config);
        }

        [Fact]
        public void NamedSave_OffersTheDefaultName_AndWritesTheTypedOne()
        {
            OpenPage();

            TestHost.Do("click SAVE");
            // The name field starts with a default of the same shape as a quick save name, only
            // without "QS".
            Assert.Matches(@"\[input\] \d{6}-\d{4}[ap]m-Shore-\d{6}", TestHost.Screen);
            TestHost.Do("type Summit push", "click CONFIRM");

            Assert.True(TestHost.WaitFor(() => TestHost.Screen.Contains("Saved: ")));
            string file = Assert.Single(Saves());
            Assert.EndsWith("--Summit push.peaksave.json", file);
            // Stripping the extension twice removes ".json" and then ".peaksave", so the stored
            // saveName keeps the prefix, e.g. "P--Summit push".
            Assert.Equal(Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(file)), Read(file).metadata.saveName);
        }

        [Fact]
        public void Overwrite_RewritesTheSelectedSaveWithTheCurrentRun()
        {
            OpenPage();
            SaveNamed("Camp one");
            // The player is moved so that the overwritten file can be told apart from the first
            // write.
            Character.localCharacter.transform.position = new Vector3(12f, 34f, 56f);

            TestHost.Do("click ExpeditionSlot", "click Camp one", "click OVERWRITE");
            Assert.Contains("Overwrite 'Camp one' with current run?", TestHost.Screen);
            TestHost.Do("click CONFIRM");

            Assert.True(TestHost.WaitFor(() => TestHost.Screen.Contains("Overwrote save: ")));
            // Overwriting rewrites the same file, so there is still just one.
            string file = Assert.Single(Saves());
            Assert.Equal(new Vector3(12f, 34f, 56f), Read(file).players[0].position.ToUnity());
            // The named save and the overwrite each add one to the manual counter.
            Assert.Contains("Manual Saved = 2", TestHost.Config);
        }

        [Fact]
        public void ManualSaveKey_OpensThePrompt_EnterSaves_QuickModeSavesAtOnce_EscapeCancels()
        {
            var plugin = TestHost.Boot();
            // G opens the save-name prompt drawn by OnGUI.
            TestHost.Do("scene Level_1", "key G");
            Assert.Contains("SAVE NAME", StandInHost.GuiTexts);
            // The field is drawn as "<text|>", with the caret before the closing mark, so trimming
            // those characters yields the default name.
            string field = StandInHost.GuiTexts.Single(t => t.StartsWith("<"));
            Assert.Matches(@"^<\d{6}-\d{4}[ap]m-Shore-\d{6}\|>$", field);

            TestHost.Do("type -summit", "key Return");
            Assert.True(TestHost.WaitFor(() => Saves().Length == 1));
            // Typed text is added to the end of the default name.
            Assert.EndsWith("--" + field.Trim('<', '|', '>') + "-summit.peaksave.json", Saves()[0]);
            Assert.DoesNotContain("SAVE NAME", StandInHost.GuiTexts);

            // In quick mode, G saves at once with the QS mark and a toast, and no prompt opens.
            Set(plugin, "Autosave", "Manual Save Is Quicksave", true);
            TestHost.Do("frames 5", "key G");
            Assert.True(TestHost.WaitFor(() => Saves("*-QS-*").Length == 1));
            Assert.Contains("[Toast] Manual Quick Save", TestHost.Log);
            Assert.DoesNotContain("SAVE NAME", StandInHost.GuiTexts);

            Set(plugin, "Autosave", "Manual Save Is Quicksave", false);
            // Escape closes the prompt without saving, so only the two earlier files remain.
            TestHost.Do("frames 10", "key G", "key Escape", "frames 60");
            Assert.DoesNotContain("SAVE NAME", StandInHost.GuiTexts);
            Assert.Equal(2, Saves().Length);
        }

        [Fact]
        public void Autosave_WritesEveryIntervalInALevel()
        {
            var plugin = TestHost.Boot();
            Set(plugin, "AutoSave", "Interval Seconds", 15);
            // Outside a level no autosave is written, however long the game runs.
            TestHost.Do("frames 1000");
            Assert.Empty(Saves());

            TestHost.Do("scene Level_1");
            // An autosave is written once the level is running, its name marked "Autosave-" right
            // after the prefix.
            Assert.True(TestHost.WaitFor(() => Saves().Length == 1));
            Assert.Matches(@"^\d{11,12}[AP]M--Autosave-\d{6}-\d{4}[ap]m-Shore-\d{6}\.peaksave\.json$", Saves()[0]);
            // 600 frames later there is still one file; the second arrives only while WaitFor is
            // polling.
            TestHost.Do("frames 600");
            Assert.Single(Saves());
            Assert.True(TestHost.WaitFor(() => Saves("*--Autosave-*").Length == 2));
            Assert.True(TestHost.WaitFor(() => TestHost.Config.Contains("Autosaved = 2")));
        }

        [Fact]
        public void SaveOnQuit_AsksFirst_CancelQuit_No_SaveAndQuit_OverwriteAndQuit()
        {
            OpenPage();
            // The quit flag is static, so it is cleared before each check and again at the end.
            StandInHost.QuitRequested = false;
            TestHost.Do("click BACK TO PEAK", "click QUIT");
            Assert.Contains("Would you like to save your game before quitting?", TestHost.Screen);

            TestHost.Do("click YES");
            // YES opens the page in quit mode with SAVE & QUIT; CANCEL QUIT brings back the normal
            // page.
            Assert.Contains("[button] SAVE & QUIT", TestHost.Screen);
            TestHost.Do("click CANCEL QUIT");
            Assert.Contains("[button] QUICK SAVE", TestHost.Screen);
            Assert.DoesNotContain("[button] SAVE & QUIT", TestHost.Screen);

            TestHost.Do("click BACK TO PEAK", "click QUIT", "click NO");
            // NO quits right away and writes nothing.
            Assert.True(StandInHost.QuitRequested);
            Assert.Empty(Saves());

            StandInHost.QuitRequested = false;
            TestHost.Do("key Escape", "click QUIT", "click YES", "click SAVE & QUIT", "type Last camp", "click CONFIRM");
            // The quit comes only after the named save is written, so the flag is polled.
            Assert.True(TestHost.WaitFor(() => StandInHost.QuitRequested));
            string file = Assert.Single(Saves());
            Assert.EndsWith("--Last camp.peaksave.json", file);

            StandInHost.QuitRequested = false;
            // The write time is noted so that the overwrite can be shown to have rewritten this
            // file.
            DateTime written = File.GetLastWriteTimeUtc(Path.Combine(SaveFolder, file));
            TestHost.Do("key Escape", "click QUIT", "click YES", "click ExpeditionSlot", "click Last camp", "click OVERWRITE & QUIT", "click CONFIRM");
            Assert.True(TestHost.WaitFor(() => StandInHost.QuitRequested));
            Assert.True(File.GetLastWriteTimeUtc(Path.Combine(SaveFolder, file)) > written);
            Assert.Single(Saves());
            StandInHost.QuitRequested = false;
        }

        [Fact]
        public void Browse_GroupsSavesByExpedition_OpensOne_GoesBack_Refreshes()
        {
            OpenPage();
            string current = SaveNamed("Camp one");
            // A copy of the save under another prefix forms a second expedition; only its saveName
            // is changed in the JSON.
            var old = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(SaveFolder, current)));
            old["metadata"]["saveName"] = "Old run";
            File.WriteAllText(Path.Combine(SaveFolder, "202501021200PM--250102-1200pm-Shore-000100.peaksave.json"), old.ToString());

            TestHost.Do("click REFRESH");
            // One START: card per prefix.
            Assert.Equal(2, TestHost.Screen.Split('\n').Count(l => l.StartsWith("[button] START:")));

            // The older expedition's card is found by the date it shows, and its text is clicked.
            TestHost.Do("click " + Line("01/02/2025"));
            // An opened expedition lists only the saves with its prefix.
            Assert.Contains("EXPEDITION: 202501021200PM", TestHost.Screen);
            Assert.Contains("[button] Old run", TestHost.Screen);
            Assert.DoesNotContain("[button] Camp one", TestHost.Screen);

            // The page opens again on the expedition list.
            TestHost.Do("key Escape", "click Expedition Save Manager");
            Assert.Contains("EXPEDITIONS:", TestHost.Screen);
            TestHost.Do("click " + Line("01/02/2025"));

            TestHost.Do("click EXPEDITIONS MENU");
            Assert.Contains("EXPEDITIONS:", TestHost.Screen);
            // A copy under the current prefix adds a second save to the same expedition, and
            // REFRESH updates the card's count.
            File.Copy(Path.Combine(SaveFolder, current), Path.Combine(SaveFolder, Prefix(current) + "--Camp two.peaksave.json"));
            TestHost.Do("click REFRESH");
            Assert.Contains("[button] 2 saves   •   Players: Host", TestHost.Screen);
        }

        [Fact]
        public void Delete_RemovesASaveWithItsSidecar_ThenTheWholeExpedition()
        {
            OpenPage();
            SaveNamed("Camp one");
            SaveNamed("Camp two");
            string one = Path.Combine(SaveFolder, Saves("*Camp one")[0]);
            // A sidecar file named after the save with ".tfa" added; deleting the save must remove
            // it as well.
            File.WriteAllText(one + ".tfa", "{}");

            TestHost.Do("click ExpeditionSlot", "click Camp one", "click DELETE");
            Assert.Contains("Delete 'Camp one' permanently?", TestHost.Screen);
            TestHost.Do("click CONFIRM");
            Assert.False(File.Exists(one));
            Assert.False(File.Exists(one + ".tfa"));
            // Only the second save is left.
            Assert.Single(Saves());
            Assert.DoesNotContain("[button] Camp one", TestHost.Screen);

            // An older expedition's card stands after this one: the first card's trash icon is picked by its place on the screen.
            string other = "20200101100AM--Old.peaksave.json";
            File.Copy(Path.Combine(SaveFolder, Saves()[0]), Path.Combine(SaveFolder, other));
            // The copy is dated a day back, which puts its card after the current expedition's
            // card.
            File.SetLastWriteTimeUtc(Path.Combine(SaveFolder, other), DateTime.UtcNow.AddDays(-1));
            TestHost.Do("click EXPEDITIONS MENU", "click REFRESH");
            TestHost.Do("click ExpeditionDeleteButton 1");
            Assert.Contains("Delete this entire expedition (1 save file) permanently?", TestHost.Screen);
            TestHost.Do("click CONFIRM");
            // The current expedition with its one save is gone; the older one is untouched.
            Assert.Equal(new[] { other }, Saves());
        }

        [Fact]
        public void ExpeditionNote_IsSaved_ShownOnTheCardAndBanner_AndEditedByRightClick()
        {
            OpenPage();
            SaveNamed("Camp one");
            string prefix = Prefix(Saves()[0]);

            TestHost.Do("click NoteEditButton");
            Assert.Contains("EXPEDITION NOTE", TestHost.Screen);
            TestHost.Do("type Good run", "click CONFIRM");

            // Notes are kept in ExpeditionNotes.json as a map from expedition prefix to note text.
            var notes = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(Path.Combine(SaveFolder, "ExpeditionNotes.json")));
            Assert.Equal("Good run", notes[prefix]);
            // The card shows the note quoted and in upper case, while the banner inside the
            // expedition shows it as typed.
            Assert.Contains("\"GOOD RUN\"", Line("START:"));
            // A right-click on the card reopens the note editor with the current text already in
            // it.
            TestHost.Do("rightclick ExpeditionSlot");
            Assert.Contains("[input] Good run", TestHost.Screen);
            TestHost.Do("click CANCEL", "click ExpeditionSlot");
            Assert.Contains("\"Good run\"", TestHost.Screen);
        }

        // ---- rules ----

        [Fact]
        public void SaveNames_GetTheExpeditionPrefixOnce_ASafeFileName_AndAUniqueSuffix()
        {
            OpenPage();
            SaveNamed("Camp");
            string prefix = Prefix(Saves()[0]);
            Assert.Matches(@"^\d{11,12}[AP]M$", prefix);

            // The same name twice gets "_2", "/" becomes "_", and a name typed with the prefix
            // already in front keeps a single prefix. In ordinal order that gives Camp, Camp_2,
            // Peak, Ridge_North.
            SaveNamed("Camp");
            SaveNamed("Ridge/North");
            SaveNamed(prefix + "--Peak");

            Assert.Equal(new[] { "Camp", "Camp_2", "Peak", "Ridge_North" }.Select(n => prefix + "--" + n + ".peaksave.json"), Saves());
        }

        [Fact]
        public void Autosave_KeepsOnlyTheNewestSlotsOfThisExpedition()
        {
            var plugin = TestHost.Boot();
            Set(plugin, "AutoSave", "Interval Seconds", 15);
            Set(plugin, "AutoSave", "Max Autosave Slots", 2);
            Directory.CreateDirectory(SaveFolder);
            // An autosave from another expedition, with an old write time, must survive the
            // pruning, because the slot limit counts only this expedition.
            string other = Path.Combine(SaveFolder, "202501021200PM--Autosave-250102-1200pm-Shore-000100.peaksave.json");
            File.WriteAllText(other, "{}");
            File.SetLastWriteTimeUtc(other, new DateTime(2025, 1, 2));

            TestHost.Do("scene Level_1");
            var seen = new System.Collections.Generic.List<string>();
            // Polls every 10 frames, for at most 400 rounds, and records each new autosave of this
            // expedition in the order it appears, until three have been seen.
            for (int i = 0; i < 400 && seen.Count < 3; i++)
            {
                TestHost.Do("frames 10");
                seen.AddRange(Saves("*--Autosave-*").Where(n => n != Path.GetFileName(other)).Except(seen));
            }

            Assert.Equal(3, seen.Count);
            // With two slots, the third autosave removes the first, leaving the last two seen.
            Assert.Equal(seen.Skip(1).OrderBy(n => n, StringComparer.Ordinal), Saves("*--Autosave-*").Where(n => n != Path.GetFileName(other)));
            Assert.True(File.Exists(other));

            // A lowered limit holds from the next autosave on.
            Set(plugin, "AutoSave", "Max Autosave Slots", 1);
            for (int i = 0; i < 400 && seen.Count < 4; i++)
            {
                TestHost.Do("frames 10");
                seen.AddRange(Saves("*--Autosave-*").Where(n => n != Path.GetFileName(other)).Except(seen));
            }
            // The fourth autosave leaves only itself under the limit of one.
            Assert.Equal(new[] { seen[3] }, Saves("*--Autosave-*").Where(n => n != Path.GetFileName(other)));
        }

        [Fact]
        public void ABlankName_IsRefused_ForSaveAndForSaveAndQuit()
        {
            OpenPage();
            StandInHost.QuitRequested = false;

            TestHost.Do("click SAVE");
            // The typed text is set directly to spaces; the frame lets the field pick it up before
            // CONFIRM is clicked.
            StandInHost.TypedText = "   ";
            TestHost.Do("frames 1", "click CONFIRM");
            Assert.Contains("Enter a save name first.", TestHost.Screen);

            TestHost.Do("click BACK TO PEAK", "click QUIT", "click YES", "click SAVE & QUIT");
            StandInHost.TypedText = "   ";
            TestHost.Do("frames 1", "click CONFIRM", "frames 30");
            Assert.Contains("Enter a save name before Save & Quit.", TestHost.Screen);
            // A refused Save & Quit neither quits nor writes a file.
            Assert.False(StandInHost.QuitRequested);
            Assert.Empty(Saves());
        }

        [Fact]
        public void SavingIsRefusedInTheAirport()
        {
            var plugin = TestHost.Boot();
            Set(plugin, "AutoSave", "Interval Seconds", 15);
            // No scene command is run, so the game stays where it boots: G, the page and the short
            // autosave interval all fail to save.
            TestHost.Do("key G", "key Escape", "click Expedition Save Manager");
            Assert.DoesNotContain("[button] QUICK SAVE", TestHost.Screen);
            // The newline keeps this check from matching other buttons whose text begins with
            // SAVE.
            Assert.DoesNotContain("[button] SAVE\n", TestHost.Screen);

            TestHost.Do("click BACK TO PEAK", "click QUIT");
            // The plain quit confirmation appears, with no offer to save.
            Assert.Contains("Are you sure you want to quit?", TestHost.Screen);
            TestHost.Do("click CANCEL", "frames 1000");
            Assert.Empty(Saves());
            Assert.DoesNotContain("SAVE NAME", StandInHost.GuiTexts);
        }

        [Fact]
        public void TheSaveList_MarksForeignBrokenAndEmptySavesIncompatible()
        {
            OpenPage();
            SaveNamed("Good");
            string good = Path.Combine(SaveFolder, Saves()[0]);
            string prefix = Prefix(Saves()[0]);
            var noPlayers = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(good));
            noPlayers["players"] = new Newtonsoft.Json.Linq.JArray();
            // Each file is paired with the reason the list must show; the broken JSON is cut
            // short, so only the start of its message is fixed, and the empty case is a valid save
            // with its players array cleared.
            var cases = new (string name, string json, string reason)[]
            {
                ("Foreign", "{\"pluginName\":\"Other\"}", "Not a PEAK Expedition Save Manager file"),
                ("Legacy", "{\"names\":[],\"posX\":[]}", "Legacy save format (old/other plugin)"),
                ("Broken", "{\"pluginName\":", "Corrupted JSON: "),
                ("Empty", noPlayers.ToString(), "Save has no player snapshots"),
            };
            // All cases share the current prefix, so they show up in the same expedition as the
            // good save.
            foreach (var c in cases) File.WriteAllText(Path.Combine(SaveFolder, prefix + "--" + c.name + ".peaksave.json"), c.json);

            TestHost.Do("click REFRESH", "click ExpeditionSlot", "click Good");
            Assert.Contains("Choose an action for this save.", TestHost.Screen);
            Assert.Contains("[button] LOAD", TestHost.Screen);
            foreach (var c in cases)
            {
                // CANCEL closes the action dialog so that the next save can be picked by its name.
                TestHost.Do("click CANCEL", "click " + c.name);
                Assert.Contains("INCOMPATIBLE SAVE: " + c.reason, TestHost.Screen);
                Assert.Contains("[button, disabled] LOAD", TestHost.Screen);
            }
        }
    }
}
