/*
 * Loads the mod's game-start entry once and checks the diagnostics log it starts. Host.Init left
 * an earlier businessbridge.log, which must be kept as businessbridge-prev.log. The new log must
 * open with a session header that names the versions and the diagnostics folder, with the user's
 * home replaced by %USERPROFILE%.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BAModAPI;
using Xunit;

namespace BusinessBridge.Tests
{
    public class DiagnosticsLogTests : HostTest
    {
        [Fact]
        public async Task GameStartWritesTheAnonymisedLogAndKeepsTheEarlierRun()
        {
            var entry = Host.Entries<ModEntryOnInitializationLoadAttribute>().Single();
            await entry.OnLoadAsync(Host.Context());

            string logs = Path.Combine(Host.Data, "BusinessBridge", "Logs");
            Assert.Equal(Host.EarlierLog, File.ReadAllText(Path.Combine(logs, "businessbridge-prev.log")));
            string log = Host.Log();
            Assert.Contains("session start (", log);
            Assert.Contains("BusinessBridge 0.1.0-beta.5 (contract beta-2)", log);
            Assert.Contains("Big Ambitions 0.9.3 build 9312", log);
            Assert.Contains("diagnostics folder %USERPROFILE%/.config/unity3d/BigAmbitions/BusinessBridge", log);
            Assert.DoesNotContain(Host.Home, log);
            await entry.OnUnloadAsync();
        }
    }
}
