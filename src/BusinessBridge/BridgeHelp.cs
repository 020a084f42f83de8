/*
 * Lists BusinessBridge's pages in the game's Help and sets up the compatibility notices that link
 * to them, through one CompatSession built in Start. The session runs a single HelpFeature. When
 * Harmony is used, it patches the help reload target; otherwise it lists the category directly.
 * CityReady and Verify forward to the session's own checks. Stop tears the session down so Start
 * can arm it again.
 */
using System;
using System.Reflection;
using GarriLix.Harmony;
using GarriLix.Help;

namespace BusinessBridge
{
    /// <summary>
    /// BusinessBridge's pages in Big Ambitions' native Help, and its owned
    /// compatibility notices. The Help registrar itself is the shared,
    /// bundled GarriLix.Help component; the notices are the shared,
    /// bundled GarriLix.Harmony component.
    /// </summary>
    internal static class BridgeHelp
    {
        internal const string CategoryKey = "businessbridge:help_category";
        internal const string Overview = "businessbridge-overview";
        private const string Troubleshooting = "businessbridge-troubleshooting";

        /// <summary>
        /// The slugs are handed to the Help category in this order. Overview and Troubleshooting
        /// reuse the constants, so Open can target those pages by the same strings.
        /// </summary>
        internal static readonly string[] Slugs =
        {
            Overview,
            "businessbridge-supported-mods",
            "businessbridge-saves",
            Troubleshooting
        };

        private const string HarmonyId = "garrilix.businessbridge.help";
        private const string LogPrefix = "[Compat]";

        /// <summary>
        /// Non-null only after a successful Run. It marks Start as done and gates CityReady, Verify
        /// and Stop.
        /// </summary>
        private static CompatSession _session;

        /// <summary>Arms the owned compatibility notices and the native Help
        /// listing. Idempotent.</summary>
        internal static void Start(string modRootPath)
        {
            try
            {
                if (_session != null) return;
                // Clicking a notice opens the troubleshooting page, and the notices' log lines go
                // through the compat-category wrappers at the end of the class.
                CompatNotices notices = new CompatNotices("businessbridge:compat",
                    "businessbridge_compat_many", "businessbridge_compat_cause", "businessbridge_compat_and",
                    () => Open(Troubleshooting),
                    LogPrefix,
                    m => Info(m), m => Warn(m));
                CompatSession session = new CompatSession(ModIdentity.Name,
                    ModIdentity.Version, HarmonyId, LogPrefix,
                    modRootPath, m => Info(m), m => Warn(m), notices);
                session.Run(new[] { HelpFeature() });
                // Assigned only after Run returns, so if construction or Run throws, the field
                // stays null and a later Start tries again.
                _session = session;
            }
            catch (Exception e)
            {
                BridgeLog.Warn("help", "arming native help failed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static CompatFeature HelpFeature()
        {
            return new CompatFeature
            {
                Id = "HelpDiscovery",
                NoticeKey = "businessbridge_compat_help",
                ShortNameKey = "businessbridge_compat_name_help",
                Targets = () => new MethodInfo[]
                {
                    GarriLixHelpRegistration.ResolveStructureReloadTarget(),
                },
                Apply = engine =>
                {
                    string identity;
                    // Start receives a patching callback bound to this engine. A false return
                    // becomes an exception whose message carries identity.
                    if (!GarriLixHelpRegistration.Start(Category(),
                        (target, postfix) => engine.PatchPostfix(target, postfix),
                        m => BridgeLog.Warn("help", m), out identity))
                    {
                        throw new InvalidOperationException(
                            "native help listing unavailable: " + identity);
                    }
                    BridgeLog.Info("help", "listed in the native Help sidebar and search: " + identity);
                },
                Remove = engine => GarriLixHelpRegistration.Stop(
                    (target, mid) => engine.Unpatch(target, mid)),
                ApplyWithoutHarmony = () =>
                {
                    // In the Harmony-free path, the category is listed directly and the resulting
                    // identity string is both logged and returned.
                    string identity = GarriLixHelpRegistration.StartDirect(Category(),
                        m => BridgeLog.Warn("help", m));
                    BridgeLog.Info("help", "listed in the native Help sidebar and search without Harmony: " + identity);
                    return identity;
                },
                RemoveWithoutHarmony = () => GarriLixHelpRegistration.Stop(null),
                OnCityReady = () =>
                {
                    // Only direct mode is refreshed when the city is ready; in the Harmony mode
                    // nothing happens here.
                    if (GarriLixHelpRegistration.Current == GarriLixHelpRegistration.Mode.Direct)
                        BridgeLog.Info("help", "city ready (Harmony-free mode): " + GarriLixHelpRegistration.RefreshDirect());
                },
            };
        }

        private static GarriLixHelpCategory Category()
        {
            return new GarriLixHelpCategory
            {
                CategoryKey = CategoryKey,
                PageSlugs = Slugs,
            };
        }

        /// <summary>Runs the session's city-ready check.</summary>
        internal static void CityReady()
        {
            try { if (_session != null) _session.OnCityReady(); }
            catch (Exception e) { BridgeLog.Warn("help", "city-ready help check failed: " + e.GetType().Name + ": " + e.Message); }
        }

        internal static void Verify(string when)
        {
            try { if (_session != null) _session.Verify(when); }
            catch (Exception e) { BridgeLog.Warn("help", "help verification failed: " + e.GetType().Name + ": " + e.Message); }
        }

        internal static void Stop()
        {
            // The field is cleared before stopping, so even if session.Stop throws, the next Start
            // builds a fresh session.
            CompatSession session = _session;
            _session = null;
            try
            {
                if (session != null) session.Stop();
            }
            catch (Exception e) { BridgeLog.Warn("help", "removing native help failed: " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>Opens the game's Help window at a BusinessBridge page.</summary>
        internal static void Open(string slug)
        {
            try
            {
                HelpSystem help = InstanceBehavior<HelpSystem>.Instance;
                // A null instance is reported with a hint to open Help from inside a game, instead
                // of being treated as an error.
                if (help == null)
                {
                    BridgeLog.Warn("help", "the game's Help window is not available here; open Help from inside a game instead");
                    return;
                }
                help.Toggle(true, slug);
            }
            catch (Exception e)
            {
                BridgeLog.Warn("help", "could not open help page '" + slug + "': " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Both wrappers log under the "compat" category.
        /// </summary>
        private static void Info(string message) { BridgeLog.Info("compat", message); }
        private static void Warn(string message) { BridgeLog.Warn("compat", message); }
    }
}
