using System.IO;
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
            Assert.Equal(6, notes.Split("\n• ").Length);
            HudConfirm.Answer(true);
            string record = Path.Combine(Application.persistentDataPath, "GarriLixMods", "BusinessBridge", "whatsnew.txt");
            Assert.EndsWith("\nc0ffee0012345678 0.1.0-beta.5\n", File.ReadAllText(record));

            Host.UnloadCity();
            Host.LoadCity();
            Assert.Single(Host.Dialogs);
        }
    }
}
