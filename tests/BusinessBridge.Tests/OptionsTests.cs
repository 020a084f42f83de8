/*
 * Drives the mod's Mods Settings rows as a player would, through Host.OpenOptions and Host.Click,
 * with and without a loaded city. It checks the row labels, the Help page they open, the state
 * dump, and the support bundle with its privacy check. The last tests call the pieces behind the
 * rows directly: the face filling of captioned buttons, the path anonymiser and the JSON line
 * writer.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using BigAmbitions.Mods;
using BigAmbitions.ModsInternal;
using GarriLix.Options;
using Localizor.LanguageChangeEvent;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static BusinessBridge.Tests.Host;

namespace BusinessBridge.Tests
{
    public class OptionsTests : HostTest
    {
        [Fact]
        public async Task ThePageHoldsItsFiveRowsWithLabelledButtonsAndUnloadRemovesIt()
        {
            // Rows are keyed by label key in spawn order, so the five keys also fix the order on
            // the page.
            var (entry, rows, _) = OpenOptions();

            Assert.Equal(new[] { "businessbridge_options_header", "businessbridge_options_help", "businessbridge_options_include_player_log",
                "businessbridge_options_dump_state", "businessbridge_options_support_bundle" }, rows.Keys);
            foreach (string name in new[] { "help", "dump_state", "support_bundle" })
            {
                GameObject row = rows["businessbridge_options_" + name];
                Assert.Equal("businessbridge_options_" + name + "_button", row.GetComponentsInChildren<TextLocalizationComponent>(true).Single().Key);
                Assert.NotNull(row.GetComponentsInChildren<Button>(true).Single().onClick);
            }
            row(rows, "help").TryGetComponent(out ModOptionsControl control);
            Assert.Equal("How BusinessBridge works", control.Caption);

            // Unloading the game-start entry must drop the registration held under ModRoot.
            await entry.OnUnloadAsync();
            Assert.False(OptionsService.Registered.ContainsKey(ModRoot));
        }

        [Fact]
        public void HelpWarnsAtTheMenuAndOpensTheOverviewInACity()
        {
            var (_, rows, _) = OpenOptions();
            // At the main menu no HelpSystem exists, so the click only logs a warning.
            Click(row(rows, "help"));
            Assert.Contains("WARN  help         the game's Help window is not available here", Log());

            LoadCity();
            Click(row(rows, "help"));
            Assert.Equal(("businessbridge-overview", true), (HelpSystem.Instance.OpenSlug, HelpSystem.Instance.IsOpen));
            Assert.StartsWith("Overview: BusinessBridge lets other mods", HelpSystem.Instance.OpenPage);
        }

        [Fact]
        public void DumpStateLogsTheStateAndTheBridgedBusinesses()
        {
            var (_, rows, _) = OpenOptions();
            BusinessBridgeApi.Register(TeaShop(Template("Leaf & Cup")));
            LoadCity();
            // The business goes into the save without a change event, yet the dump must still list
            // it.
            City.save.BuildingRegistrations.Add(new BuildingRegistration
            {
                Address = new Address { streetName = "Harbour Road", streetNumber = 7 }, businessTypeName = "TeaShop",
                BusinessName = "Leaf & Cup", Neighborhood = "Harbour", creationDay = 12,
            });

            Click(row(rows, "dump_state"));

            string log = Log();
            // The count covers only the city's 3 templates of one type, plus the one injected
            // template.
            Assert.Contains("templates not owned by BusinessBridge 3 (1 types), injected 1", log);
            Assert.Contains("'Leaf & Cup' goods Import rival '' active True", log);
            Assert.Contains("bridged businesses present (dump state): 1", log);
            Assert.Contains("TeaShop 'Leaf & Cup' (AI) at Harbour Road 7 in Harbour, created day 12", log);
            Assert.Equal("Info: BusinessBridge state written to its log.", Toasts.Last());
        }

        [Fact]
        public void SupportBundleGoesToDocumentsOrTheFallbackAndHoldsThePlayerLogOnlyWhenAskedFor()
        {
            var (_, rows, _) = OpenOptions();
            LoadCity();
            string documents = Path.Combine(Home, "Documents");
            Directory.CreateDirectory(documents);

            // Documents exists, so the bundle goes there; the ordinal sort in Entries fixes the
            // order of the names below.
            Click(row(rows, "support_bundle"));
            Assert.StartsWith("Success: Support bundle BusinessBridge-Support-", Toasts.Last());
            Assert.Equal(new[] { "businessbridge-prev.log", "businessbridge.log", "cache-state.json", "environment.json",
                "readme.txt", "recent-events.jsonl", "registrations.json" }, Entries(Path.Combine(documents, "Big Ambitions", "BusinessBridge Support")));

            // Without Documents, the bundle falls back to the mod's Support folder and the toast
            // becomes a warning. The player-log option is switched on for this one bundle and off
            // again, so only this bundle adds player-log-sanitized.log.
            Directory.Delete(documents, true);
            Click(row(rows, "include_player_log"));
            Click(row(rows, "support_bundle"));
            Click(row(rows, "include_player_log"));
            Assert.StartsWith("Warning: Support bundle", Toasts.Last());
            Assert.Contains("player-log-sanitized.log", Entries(Path.Combine(Data, "BusinessBridge", "Support")));
        }

        [Fact]
        public void APrivacyFindingMakesNoZipAndShowsTheError()
        {
            var (_, rows, _) = OpenOptions();
            LoadCity();
            string support = Path.Combine(Data, "BusinessBridge", "Support");
            int before = Directory.GetFiles(support, "*.zip").Length;
            // The stub Debug log writes this line into Player.log with the home path in
            // backslashes, so the check must also catch that form.
            Debug.Log("crash dump in " + Home.Replace('/', '\\'));

            Click(row(rows, "include_player_log"));
            Click(row(rows, "support_bundle"));
            Click(row(rows, "include_player_log"));

            Assert.Equal("Error: No support bundle was created: privacy check failed: absolute user profile path in player-log-sanitized.log", Toasts.Last());
            // Neither a new zip nor any folder may remain. Player.log is removed afterwards so
            // that later bundles do not carry the line.
            Assert.Equal(before, Directory.GetFiles(support, "*.zip").Length);
            Assert.Empty(Directory.GetDirectories(support));
            File.Delete(Path.Combine(Data, "Player.log"));
        }

        [Fact]
        public void CaptionedButtonsRefuseAmbiguousFacesAndLeaveNoBrokenRow()
        {
            GameObject twoButtons = ModOptionsControl.CreateTemplate();
            new GameObject("Second").AddComponent<Button>().transform.parent = twoButtons.transform;
            // FillFace returns an error text when the face holds two Buttons.
            Assert.Equal("the row has 2 buttons, expected 1", CaptionedButtonOption.FillFace(twoButtons, "key"));

            GameObject labelled = ModOptionsControl.CreateTemplate();
            labelled.GetComponentsInChildren<TextLocalizationComponent>(true).Single().Key = "game_key";
            // A face the game has already labelled is refused, and its key is kept.
            Assert.Equal("the game already labels the button face ('game_key')", CaptionedButtonOption.FillFace(labelled, "key"));
            Assert.Equal("game_key", labelled.GetComponentsInChildren<TextLocalizationComponent>(true).Single().Key);

            var parent = new GameObject("Content");
            var noControl = new GameObject("NotARow");
            // The factory returns an object without a ModOptionsControl, and the half-built row
            // must not stay under Content.
            new CaptionedButtonOption("caption", "button", () => { }, _ => noControl).SpawnUi(parent.transform, "mod");
            Assert.Empty(parent.transform.children);
        }

        [Fact]
        public void AnonReplacesTheLongestRootFirstAndJsonEscapes()
        {
            // ModRoot lies inside Data, which lies inside Home. The longest matching root wins, so
            // the path becomes %MODSLOCAL% rather than a %USERPROFILE% path.
            Assert.Equal("%MODSLOCAL%/BusinessBridge/x.dll", Anon.Text(Path.Combine(ModRoot, "x.dll")));
            // Matching ignores case, but the rest of the text keeps its own case.
            Assert.Equal("%GAME%/BIGAMBITIONS_DATA", Anon.Text(Application.dataPath.ToUpperInvariant()));
            Assert.Equal("%USERPROFILE%/notes.txt", Anon.Text(Path.Combine(Home, "notes.txt")));
            string machine = Environment.MachineName;
            // Machine names shorter than 3 characters are left as they are.
            Assert.Equal(machine.Length >= 3 ? "on %MACHINE%" : "on " + machine, Anon.Text("on " + machine));

            // The quote, newline, backslash and control character U+0001 are escaped, and the
            // expected line holds only the msg key.
            Assert.Equal("{\"msg\":\"a \\\"b\\\"\\n\\\\c\\u0001\"}", Json.Line("msg", "a \"b\"\n\\c\u0001", "odd"));
        }

        private static GameObject row(System.Collections.Generic.Dictionary<string, GameObject> rows, string name) => rows["businessbridge_options_" + name];

        /// <summary>
        /// Lists the entry names of the newest zip in the folder, sorted ordinally.
        /// </summary>
        private static string[] Entries(string folder)
        {
            string zip = Directory.GetFiles(folder, "*.zip").OrderBy(File.GetLastWriteTimeUtc).Last();
            using ZipArchive archive = ZipFile.OpenRead(zip);
            return archive.Entries.Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }
    }
}
