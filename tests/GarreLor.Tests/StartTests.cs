/*
 * Checks start-up: the plug-in finishes loading and writes its default config when the working
 * folder blocks a file it may write, and the pause menu gains a button that opens the save page,
 * counted as Opened, with Escape returning to the pause menu.
 */
using System.IO;
using Xunit;

namespace GarreLor.Tests
{
    public class StartTests
    {
        [Fact]
        public void Load_BindsTheConfigAndFinishes()
        {
            // It loads in a working folder that it can't write to.
            File.Delete("SaveManager_BootTest.txt");
            // A directory under the file's name makes writing that file fail.
            Directory.CreateDirectory("SaveManager_BootTest.txt");
            try { TestHost.Boot(); }
            finally { Directory.Delete("SaveManager_BootTest.txt"); }

            Assert.Contains("has completely finished loading", TestHost.Log);
            Assert.Contains("Max Autosave Slots = 10", TestHost.Config);
            Assert.Contains("Manual Save Key = G", TestHost.Config);
        }

        [Fact]
        public void PauseMenuButton_OpensTheSavePage_AndEscapeReturns()
        {
            TestHost.Boot();
            TestHost.Do("scene Level_1", "key Escape");
            Assert.Contains("[button] Expedition Save Manager", TestHost.Screen);

            TestHost.Do("click Expedition Save Manager");
            Assert.Contains("[button] QUICK SAVE", TestHost.Screen);
            Assert.Contains("Opened = 1", TestHost.Config);

            TestHost.Do("key Escape");
            Assert.DoesNotContain("[button] QUICK SAVE", TestHost.Screen);
            Assert.Contains("[button] RESUME", TestHost.Screen);
        }
    }
}
