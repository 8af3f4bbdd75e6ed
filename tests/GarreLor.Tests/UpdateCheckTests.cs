using System;
using System.Net;
using Xunit;

namespace GarreLor.Tests
{
    public class UpdateCheckTests
    {
        /// <summary>Boots the plug-in against a local release server and runs frames until the update check has logged its result.</summary>
        static void BootAndCheck(string release, params string[] tags)
        {
            var random = new Random();
            HttpListener server = null;
            string prefix = null;
            for (int i = 0; server == null; i++)
            {
                prefix = "http://127.0.0.1:" + random.Next(20000, 60000) + "/";
                try { server = ReleaseServer.ReleaseServer.Start(prefix, release, tags); }
                catch (HttpListenerException) when (i < 20) { }
            }
            try
            {
                Environment.SetEnvironmentVariable("GARRELOR_GITHUB_API", prefix.TrimEnd('/'));
                TestHost.Boot();
                Assert.True(TestHost.WaitFor(() => TestHost.Log.Contains("[UpdateCheck]")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("GARRELOR_GITHUB_API", null);
                server.Stop();
            }
        }

        [Fact]
        public void NewerRelease_ShowsTheNoticeOnTheSavePage_AnEqualOneIsUpToDate()
        {
            BootAndCheck("v9.9.9");
            Assert.Contains("A newer version is available: v9.9.9", TestHost.Log);
            TestHost.Do("scene Level_1", "key Escape", "click Expedition Save Manager");
            Assert.Contains("Update available: v9.9.9", TestHost.Screen);

            BootAndCheck("v" + SaveManagerPlugin.PluginVersion);
            Assert.Contains("[UpdateCheck] Up to date (installed " + SaveManagerPlugin.PluginVersion, TestHost.Log);
            TestHost.Do("scene Level_1", "key Escape", "click Expedition Save Manager");
            Assert.DoesNotContain("Update available", TestHost.Screen);
        }

        [Fact]
        public void NoRelease_FallsBackToTheHighestTag_SkipsTagsThatDoNotParse_AndComparesShorterVersions()
        {
            // No release: the highest parseable tag wins, compared part by part (2.10 > 2.4.9), whatever the order.
            BootAndCheck(null, "v2.4.9", "beta", "v2.10.0");
            Assert.Contains("A newer version is available: v2.10.0", TestHost.Log);

            // A release and tags that don't parse: nothing is known, the check is skipped.
            BootAndCheck("latest", "beta", "nightly");
            Assert.Contains("Could not determine the latest published version", TestHost.Log);
            Assert.DoesNotContain("A newer version", TestHost.Log);

            // A version with fewer parts: 2.4 is older than the installed 2.4.14.
            BootAndCheck("v2.4");
            Assert.Contains("Up to date (installed " + SaveManagerPlugin.PluginVersion + ", latest published v2.4)", TestHost.Log);
        }
    }
}
