/*
 * Tests for the release-notes dialog and its version record. The dialog appears once at city load,
 * and answering OK writes the version to a record file. Version strings are parsed strictly, and
 * Pending shows the notes only when the record is older or cannot be read. WhatsNewStore never
 * moves a key's recorded version backwards.
 */
using System.IO;
using System.Linq;
using UI;
using UnityEngine;
using Xunit;

namespace BusinessBridge.Tests
{
    public class WhatsNewTests : HostTest
    {
        [Fact]
        public void ReleaseNotesShowOnceAndOkRecordsTheVersion()
        {
            Host.LoadCity();

            string notes = Assert.Single(Host.Dialogs);
            Assert.StartsWith("What's new in BusinessBridge 0.1.0-beta.5\n• Mods can register a business", notes);
            // Splitting on the bullet separator gives six parts: the header plus five bullet
            // items.
            Assert.Equal(6, notes.Split("\n• ").Length);
            HudConfirm.Answer(true);
            string record = Path.Combine(Application.persistentDataPath, "GarriLixMods", "BusinessBridge", "whatsnew.txt");
            Assert.EndsWith("\nc0ffee0012345678 0.1.0-beta.5\n", File.ReadAllText(record));

            Host.UnloadCity();
            Host.LoadCity();
            // After an unload and reload, Dialogs still holds only one dialog, so the notes are
            // not shown again.
            Assert.Single(Host.Dialogs);
        }

        [Fact]
        public void VersionsParseStrictlyAndOnlyAnOlderRecordShowsTheNotes()
        {
            Assert.True(ReleaseNotes.TryParse("0.1.0-beta.5", out long beta) && beta == 4001005);
            Assert.True(ReleaseNotes.TryParse("0.1.0", out long release) && release == 4003000);
            // Each of these forms is refused: a missing part, a wrong pre-release separator, extra
            // segments, build metadata, an out-of-range number and an unknown pre-release tag.
            Assert.All(new[] { "0.1", "0.1.0-beta-2", "0.1.0-beta.1.2", "0.1.0+5", "1000.0.0", "0.1.0-gamma.1" },
                v => Assert.False(ReleaseNotes.TryParse(v, out _), v));

            Assert.NotNull(ReleaseNotes.Pending("0.1.0-beta.4", "0.1.0-beta.5", false));
            // A record that cannot be parsed is treated as older, so the notes are still shown.
            Assert.NotNull(ReleaseNotes.Pending("garbage", "0.1.0-beta.5", false));
            Assert.Null(ReleaseNotes.Pending("0.1.0-beta.5", "0.1.0-beta.5", false));
            Assert.Null(ReleaseNotes.Pending("0.1.0", "0.1.0-beta.5", false));
            Assert.Null(ReleaseNotes.Pending(null, "0.1.0-beta.5", true));
        }

        [Fact]
        public void TheRecordIsNeverDowngraded()
        {
            // A temporary folder keeps the real record untouched, and the finally block restores
            // the default location.
            WhatsNewStore.FolderOverride = Directory.CreateTempSubdirectory().FullName;
            try
            {
                Assert.True(WhatsNewStore.Acknowledge("hero", "0.1.0-beta.5"));
                // Acknowledging an older version still returns true, but the stored version stays
                // beta.5.
                Assert.True(WhatsNewStore.Acknowledge("hero", "0.1.0-beta.4"));
                // A key that contains a space is refused.
                Assert.False(WhatsNewStore.Acknowledge("two words", "0.1.0-beta.5"));
                Assert.Equal("0.1.0-beta.5", WhatsNewStore.Read("hero"));
                Assert.Single(File.ReadAllLines(WhatsNewStore.FilePath), l => l.StartsWith("hero "));
            }
            finally { WhatsNewStore.FolderOverride = null; }
        }
    }
}
