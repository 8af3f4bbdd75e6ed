// Boots the plug-in as examples/Host does, each test in a fresh folder, after clearing what an earlier test left.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GarreLor.Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarreLor.Tests
{
    public static class TestHost
    {
        static StringWriter log;

        public static string Folder { get; private set; }

        /// <summary>What the plug-in and the stand-ins printed since the boot.</summary>
        public static string Log => log.ToString();

        public static SaveManagerPlugin Boot(bool tfa = false)
        {
            foreach (GameObject old in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                UnityEngine.Object.DestroyImmediate(old);
            Chainloader.PluginInfos.Clear();
            foreach (Photon.Realtime.Player other in Photon.Pun.PhotonNetwork.PlayerListOthers)
                Photon.Pun.PhotonNetwork.StandInRemovePlayer(other);
            Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties.Clear();
            StandInHost.QuitRequested = false;
            Peak.Quicksave.DestroySaveData();
            log = new StringWriter();
            Console.SetOut(log);
            // The update check reads the release API: tests point it at this machine, where nothing answers unless a test
            // starts the release server.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GARRELOR_GITHUB_API")))
                Environment.SetEnvironmentVariable("GARRELOR_GITHUB_API", "http://127.0.0.1:9");
            Folder = Path.Combine(Path.GetTempPath(), "garrelor-tests", Guid.NewGuid().ToString("N"));
            return Program.Boot(Folder, tfa);
        }

        /// <summary>Carries out typed lines as the host reads them; returns what they print.</summary>
        public static string Do(params string[] lines) => string.Concat(lines.Select(Program.Do));

        public static string Screen => Program.Do("screen");

        /// <summary>Runs frames until the condition holds (the plug-in writes files in the background); false after about 10 s.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 2000 && !condition(); i++) Program.Frames(1);
            return condition();
        }

        public static string Config => File.ReadAllText(Path.Combine(Paths.ConfigPath, SaveManagerPlugin.PluginGuid + ".cfg"));
    }
}
