using System;
using System.Threading.Tasks;
using BAModAPI;

namespace BusinessBridge
{
    /// <summary>
    /// The release notes entry: once the game has loaded, hands over to WhatsNew, and stops it on unload.
    /// </summary>
    [ModEntryOnCityLoad]
    public sealed class BusinessBridgeWhatsNewEntry : IModBigAmbitions
    {
        public string[] RelativeAssetBundlePaths => Array.Empty<string>();

        public Task OnLoadAsync(ModContext context)
        {
            try
            {
                // CityReady runs after the game has loaded and is wrapped in Guard, so an
                // exception there is only logged.
                GlobalEvents.RegisterOnGameLoadedLateCallback(() => Guard(WhatsNew.CityReady));
            }
            catch (Exception ex)
            {
                // A release note that cannot be shown must never be able to stop BusinessBridge starting.
                WhatsNew.Warn("the release notes are not shown this session. " + ex.GetType().Name + ": " + ex.Message);
            }
            return Task.CompletedTask;
        }

        public Task OnUnloadAsync()
        {
            // Guarded so that unloading never throws from here.
            Guard(WhatsNew.Stop);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs one step and turns any exception into a warning.
        /// </summary>
        private static void Guard(Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                WhatsNew.Warn("release notes: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
