/*
 * Checks that the bridge's Help category stands in the game's Help sidebar, survives a rebuild of
 * the help structure and a language change, and is removed on unload, for each way the bridge can
 * hook in. A flag file in the mod root, read as CompatTestGate, decides which hooking attempts
 * fail or are skipped. WithFlag writes that file for one test and always deletes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GarriLix.Harmony;
using Localizor;
using Xunit;
using static BusinessBridge.Tests.Host;

namespace BusinessBridge.Tests
{
    public class HelpListingTests : HostTest
    {
        private static readonly string[] Listing = { "BusinessBridge", "  Overview", "  Supported mods", "  Saves", "  Troubleshooting" };
        /// <summary>
        /// This is the private method the game runs to rebuild its Help structure. The tests invoke
        /// it by reflection and also ask Harmony whether anything is still patched on it.
        /// </summary>
        private static readonly MethodInfo Reload = typeof(HelpSystem).GetMethod("ReloadHelpStructure", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// With no flag, the first attempt, a patch through the shared Harmony, applies. With
        /// no-shared, the log names attempt 3 instead, the registration without Harmony.
        /// </summary>
        [Theory]
        [InlineData("", "attempt 1 shared public 0Harmony - applied")]
        [InlineData("no-shared", "attempt 3 Harmony-free registration - succeeded")]
        public void TheCategoryStandsInTheSidebarThroughReloadAndLanguageChangeAndLeavesOnUnload(string flag, string rung)
        {
            WithFlag(flag, () =>
            {
                LoadCity();
                HelpSystem help = HelpSystem.Instance;
                Reload.Invoke(help, null);
                LocalizorManager.ChangeLanguage("German");

                Assert.Contains("HelpDiscovery: " + rung, Log());
                Assert.Equal(new[] { "Getting started", "  basics_title" }.Concat(Listing), help.Sidebar);
                UnloadCity();
                Assert.Equal(new[] { "Getting started", "  basics_title" }, help.Sidebar);
                // Harmony's GetPatchInfo gives null for a method that was never patched, hence the
                // empty fallback; either way, no owner may remain after unload.
                Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(Reload)?.Owners ?? Enumerable.Empty<string>());
            });
        }

        [Fact]
        public void ADisabledListingShowsOneNoticeThatOpensTroubleshooting()
        {
            // These flags make the hooking attempts conflict or fail, so the category is disabled
            // and the bridge shows a notice instead.
            WithFlag("conflict:HelpDiscovery\nfail-direct:HelpDiscovery", () =>
            {
                LoadCity();
                GlobalEvents.onNewDay();

                Assert.Contains("HelpDiscovery: DISABLED after 3 attempt(s)", Log());
                Assert.DoesNotContain("BusinessBridge", HelpSystem.Instance.Sidebar);
                // Exactly one toast must appear, even after a new day, and its click action, saved
                // by Host, opens the troubleshooting page.
                Assert.Equal("Neutral: BusinessBridge could not add its pages to the Help window. Click for details.", Assert.Single(Toasts));
                LastToastClick();
                Assert.Equal("businessbridge-troubleshooting", HelpSystem.Instance.OpenSlug);
            });
        }

        [Fact]
        public void TheTestFlagAndTheHarmonyFlavourAreReadStrictly()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // The file mixes a comment line, padding, entries with a target and a wrongly cased
            // word. The comment is dropped and the padding trimmed, but No-Private does not set
            // NoPrivate, though ToString still lists it.
            File.WriteAllText(Path.Combine(folder, CompatTestGate.FileName), "# rungs\n  no-shared  \nfail-harmony:Help\nconflict:Other\nNo-Private\n");
            CompatTestGate gate = CompatTestGate.Read(folder, null, "");
            Assert.Equal((true, true, false), (gate.Active, gate.NoShared, gate.NoPrivate));
            Assert.Equal(("Help", "Other"), (gate.FailHarmony.Single(), gate.Conflict.Single()));
            Assert.Equal("no-shared, fail-harmony:Help, conflict:Other, No-Private", gate.ToString());
            // A folder without the file gives an inactive gate.
            Assert.False(CompatTestGate.Read(Path.Combine(folder, "missing"), null, "").Active);

            // Classify gets a test for which type names exist. MethodPatcher alone is not Harmony,
            // every name present means HarmonyX, Harmony with MethodCreator means pardeike, and
            // Harmony alone is unknown.
            Assert.Equal("not-harmony", HarmonyBinding.Classify(n => n == "HarmonyLib.MethodPatcher"));
            Assert.Equal("HarmonyX", HarmonyBinding.Classify(n => true));
            Assert.Equal("pardeike", HarmonyBinding.Classify(n => n == "HarmonyLib.Harmony" || n == "HarmonyLib.MethodCreator"));
            Assert.Equal("unknown", HarmonyBinding.Classify(n => n == "HarmonyLib.Harmony"));
        }

        /// <summary>
        /// An empty flag writes no file, so the test runs with the gate inactive. The finally
        /// removes the file even when the test fails, and File.Delete does not throw when no file
        /// was written.
        /// </summary>
        private static void WithFlag(string flag, Action run)
        {
            string path = Path.Combine(ModRoot, CompatTestGate.FileName);
            if (flag.Length > 0) File.WriteAllText(path, flag);
            try { run(); }
            finally { File.Delete(path); }
        }
    }
}
