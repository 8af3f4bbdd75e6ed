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
            log = new StringWriter();
            Console.SetOut(log);
            Folder = Path.Combine(Path.GetTempPath(), "garrelor-tests", Guid.NewGuid().ToString("N"));
            return Program.Boot(Folder, tfa);
        }

        /// <summary>Carries out typed lines as the host reads them; returns what they print.</summary>
        public static string Do(params string[] lines) => string.Concat(lines.Select(Program.Do));

        public static string Screen => Program.Do("screen");

        public static string Config => File.ReadAllText(Path.Combine(Paths.ConfigPath, SaveManagerPlugin.PluginGuid + ".cfg"));
    }
}
