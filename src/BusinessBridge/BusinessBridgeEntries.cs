/*
 * Two mod entry points share BridgeLog and run each player action or event handler through a Guard
 * that logs a warning instead of letting the exception escape. The game-start entry starts
 * diagnostics, builds the options page and registers it under the context's mod id; its buttons
 * and toggle call into BridgeHelp, BridgeCore, BridgeEvents and SupportBundle, and shutdown
 * removes the page before stopping diagnostics. The city entry starts the bridge session, attaches
 * events, hooks a late-load callback and a new-day handler and arms help; its unload undoes these
 * in reverse order. Every load and unload catches its own failures and returns an already
 * completed task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BAModAPI;
using BigAmbitions.Mods;
using GarriLix.Harmony;
using GarriLix.Options;
using UI.Notification;

namespace BusinessBridge
{
    /// <summary>
    /// Game-start host: registers the mod's options page (help, player log
    /// toggle, state dump and support bundle).
    /// </summary>
    [ModEntryOnInitializationLoad]
    public sealed class BusinessBridgeInitialization : IModBigAmbitions
    {
        private const string IncludePlayerLogOptionId = "include_sanitized_player_log";
        /// <summary>
        /// Kept so OnUnloadAsync can remove the options under the same id; it stays null when
        /// OnLoadAsync never ran, and removal is then skipped.
        /// </summary>
        private ModContext _context;

        public string[] RelativeAssetBundlePaths { get { return Array.Empty<string>(); } }

        public Task OnLoadAsync(ModContext context)
        {
            _context = context;
            // Set before the try block so a failure anywhere inside it can still be logged through
            // the context's logger.
            BridgeLog.Logger = context.Logger;
            try
            {
                Diagnostics.Start("game start");
                // Messages from CaptionedButtonOption are routed into BridgeLog as warnings under
                // the options category.
                CaptionedButtonOption.Log = m => BridgeLog.Warn("options", m);
                ModOptions options = new ModOptions().AddHeader("businessbridge_options_header");
                CaptionedButtonOption.AddTo(options, "businessbridge_options_help",
                    "businessbridge_options_help_button",
                    () => Guard("help", () => BridgeHelp.Open(BridgeHelp.Overview)));
                // The toggle starts off and each flip writes its new value into
                // SupportBundle.IncludeSanitisedPlayerLog; nothing here sets that flag until the
                // first flip.
                options.AddToggle(IncludePlayerLogOptionId,
                    "businessbridge_options_include_player_log", false,
                    value => Guard("player log option", () =>
                    {
                        SupportBundle.IncludeSanitisedPlayerLog = value;
                    }));
                CaptionedButtonOption.AddTo(options,
                    "businessbridge_options_dump_state",
                    "businessbridge_options_dump_state_button",
                    () => Guard("dump state", DumpState));
                CaptionedButtonOption.AddTo(options,
                    "businessbridge_options_support_bundle",
                    "businessbridge_options_support_bundle_button",
                    () => Guard("support bundle", CreateSupportBundle));
                options.AddSplitter();
                // Registration comes last, so an exception while building the page leaves nothing
                // registered for this mod id.
                OptionsService.Register(context.ModId, options);
            }
            catch (Exception e)
            {
                // The exception is swallowed and the task still completes, so the game goes on
                // loading without the options page.
                BridgeLog.Warn("session", "initialization failed; diagnostics may be incomplete: " + e);
            }
            return Task.CompletedTask;
        }

        public Task OnUnloadAsync()
        {
            try
            {
                if (_context?.ModId != null)
                {
                    OptionsService.RemoveModOptions(_context.ModId);
                }
                // Stop still runs when no options were removed, but an exception from
                // RemoveModOptions skips it and lands in the catch.
                Diagnostics.Stop("game shutdown");
            }
            catch (Exception e) { BridgeLog.Warn("session", "initialization unload failed: " + e); }
            return Task.CompletedTask;
        }

        private static void DumpState()
        {
            BridgeLog.Info("state", BridgeCore.Describe());
            BridgeEvents.Sweep("dump state", summarize: true);
            Toast(NotificationType.Info, "businessbridge_notification_state_dumped", null,
                "businessbridge-dump");
        }

        private static void CreateSupportBundle()
        {
            SupportBundle.Result result = SupportBundle.Create();
            // A non-null ZipPath means a bundle was written: SavedToDocuments picks the success or
            // fallback text, and the file name fills {file}. Otherwise the problem, or "unknown",
            // fills {reason}.
            if (result.ZipPath != null)
            {
                Toast(result.SavedToDocuments ? NotificationType.Success : NotificationType.Warning,
                    result.SavedToDocuments
                        ? "businessbridge_notification_bundle_saved"
                        : "businessbridge_notification_bundle_saved_fallback",
                    new Dictionary<string, string> { ["file"] = result.FileName },
                    "businessbridge-bundle");
            }
            else
            {
                Toast(NotificationType.Error, "businessbridge_notification_bundle_failed",
                    new Dictionary<string, string> { ["reason"] = result.Problem ?? "unknown" },
                    "businessbridge-bundle");
            }
        }

        /// <summary>Shows one native, localized game toast.</summary>
        private static void Toast(NotificationType type, string key,
            Dictionary<string, string> arguments, string id)
        {
            try
            {
                // A failing toast is caught here and logged by exception type and message only, so
                // the action that asked for it still counts as done.
                Notifications.Show(type, key, arguments, 10f, id, null, true, false);
            }
            catch (Exception e)
            {
                BridgeLog.Warn("ui", "notification failed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void Guard(string what, Action action)
        {
            try { action(); } catch (Exception e) { BridgeLog.Warn("ui", what + " failed: " + e); }
        }
    }

    /// <summary>
    /// City-load host: starts the bridge session, watches business
    /// registrations and arms the native Help listing.
    /// </summary>
    [ModEntryOnCityLoad]
    public sealed class BusinessBridgeCity : IModBigAmbitions
    {
        public string[] RelativeAssetBundlePaths { get { return Array.Empty<string>(); } }

        public Task OnLoadAsync(ModContext context)
        {
            BridgeLog.Logger = context.Logger;
            try
            {
                Diagnostics.Start("city load");
                // The session begins before events attach, and BridgeEvents.Detach and
                // BridgeCore.EndSession run in the opposite order at unload.
                BridgeCore.BeginSession();
                BridgeEvents.Attach();
                // The handlers are created once and kept in static fields, so later city loads,
                // even through new entry instances, reuse the same delegates.
                if (onGameLoadedLate == null)
                {
                    onGameLoadedLate = () =>
                    {
                        Guard("verify after game load", () => BridgeCore.VerifyAndReport("after game load"));
                        Guard("help at city ready", BridgeHelp.CityReady);
                    };
                }
                if (onNewDay == null)
                {
                    onNewDay = () => Guard("verify on new day", () =>
                    {
                        BridgeCore.Verify("new day");
                        BridgeEvents.Sweep("new day");
                        BridgeHelp.Verify("new day");
                    });
                }
                GlobalEvents.RegisterOnGameLoadedLateCallback(onGameLoadedLate);
                // Removing before adding keeps onNewDay to a single subscription even when an
                // earlier load was never unloaded; removing a delegate that is not subscribed does
                // nothing.
                GlobalEvents.onNewDay -= onNewDay;
                GlobalEvents.onNewDay += onNewDay;
                // Guarded separately, so a help failure is logged on its own and does not mark the
                // whole city load as failed.
                Guard("arm help", () => BridgeHelp.Start(context.ModRootPath));
            }
            catch (Exception e)
            {
                BridgeLog.Warn("session", "city load failed; BusinessBridge inactive this session, vanilla AI untouched: " + e);
            }
            return Task.CompletedTask;
        }

        public Task OnUnloadAsync()
        {
            try
            {
                // Null only when no city load ever got this far, and then there is nothing to
                // unsubscribe.
                if (onNewDay != null)
                {
                    GlobalEvents.onNewDay -= onNewDay;
                }
                BridgeHelp.Stop();
                BridgeEvents.Detach();
                BridgeCore.EndSession();
            }
            catch (Exception e)
            {
                BridgeLog.Warn("session", "unload failed: " + e);
            }
            return Task.CompletedTask;
        }

        private static Action onNewDay;
        private static Action onGameLoadedLate;

        private static void Guard(string what, Action action)
        {
            try { action(); } catch (Exception e) { BridgeLog.Warn("session", what + " failed: " + e); }
        }
    }
}
