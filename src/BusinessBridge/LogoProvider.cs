/*
 * Generates missing logo images for AI business templates through the game's logo generator.
 * EnsureLogos records each business name in Handled, so it is considered once per run. It queues a
 * business into Pending when it has logo settings, lacks complete files on disk, has no logo
 * shipped with the game and has a writable target folder. RenderPending starts generation for
 * everything queued once the generator instance exists, and a later call picks up names queued
 * earlier. Each generation's callback runs OnGenerated, which checks that all three sizes were
 * written and then refreshes that business's signs and billboards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Extensions;
using UnityEngine.Events;

namespace BusinessBridge
{
    /// <summary>
    /// AI business templates may carry the game's logo settings. This class has the game's logo
    /// generator render the missing image files for them, unless the files are already on disk or
    /// the game ships a logo for the business, and refreshes the signs once they are written.
    /// The images go into the game's modded-logo folder, never under the mod folder.
    /// </summary>
    internal static class LogoProvider
    {
        internal static void EnsureLogos(IEnumerable<AiBusinessDefault> templates)
        {
            try
            {
                var started = new List<string>();
                var alreadyThere = new List<string>();
                foreach (AiBusinessDefault template in templates)
                {
                    string businessName = template?.businessName;
                    if (string.IsNullOrEmpty(businessName) || template.logoSettings == null || Handled.Contains(businessName))
                    {
                        continue;
                    }

                    // Marked before the checks below, so a business skipped for existing files, a
                    // shipped logo or an unwritable folder is not retried by later calls in this
                    // run.
                    Handled.Add(businessName);
                    if (FilesExist(businessName))
                    {
                        alreadyThere.Add(businessName);
                        continue;
                    }

                    if (HasShippedLogo(businessName))
                    {
                        continue;
                    }

                    if (!TryPrepareFolder(LogoFolder(businessName), out string folderProblem))
                    {
                        BridgeLog.Warn("logo", "AI logo for '" + businessName + "' skipped: " + folderProblem +
                            "; the store shows the game's not-found logo");
                        continue;
                    }

                    // Handled stops a name from reaching this point twice, so Pending holds one
                    // settings object per business.
                    Pending[businessName] = template.logoSettings;
                    started.Add(businessName);
                }

                if (alreadyThere.Count > 0)
                {
                    BridgeLog.Info("logo", "AI logos already on disk for " + string.Join(", ", alreadyThere));
                }

                if (started.Count > 0)
                {
                    BridgeLog.Info("logo", "AI logos queued for generation: " + string.Join(", ", started));
                }

                // Called even when nothing new was queued, so names left in Pending by an earlier
                // call start here once the generator exists.
                RenderPending();
            }
            catch (Exception exception)
            {
                BridgeLog.Warn("logo", "AI logo preparation failed (stores show the game's not-found logo): " +
                    exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Starts every queued generation, once the game's logo generator exists.
        /// </summary>
        internal static void RenderPending()
        {
            try
            {
                if (Pending.Count == 0)
                {
                    return;
                }

                // Without the generator, queued entries stay in Pending for a later call.
                if (BusinessLogoGenerator.Instance == null)
                {
                    return;
                }

                // The keys are copied to an array because Pending changes inside the loop. Each
                // entry is removed before Create, so a throw partway drops only that entry and
                // leaves the rest queued.
                string[] queued = Pending.Keys.ToArray();
                foreach (string businessName in queued)
                {
                    LogoSettings settings = Pending[businessName];
                    Pending.Remove(businessName);
                    // The callback gets the name, which OnGenerated uses to check and refresh that
                    // business.
                    BusinessLogoGenerator.Create(businessName, settings, LogoFolder(businessName), false,
                        new UnityAction(() => OnGenerated(businessName)));
                }

                BridgeLog.Info("logo", "AI logos: generating into the game's modded-logo folder for " + string.Join(", ", queued));
            }
            catch (Exception exception)
            {
                BridgeLog.Warn("logo", "AI logo generation could not be started (stores show the game's not-found logo): " +
                    exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>The business's folder in the game's modded-logo folder, where the image files go.</summary>
        private static string LogoFolder(string businessName)
        {
            // FilesExist, TryPrepareFolder and the generator all use this same folder, so the
            // existence check and the output location agree.
            return Path.Combine(LogoHelper.GetModdedBusinessLogosFolder(), LogoHelper.GetBusinessNamePathSafe(businessName));
        }

        private static string LogoFile(string businessName, LogoSize size)
        {
            // One file per LogoSize, named from the size's enum text with a .jpg extension.
            return Path.Combine(LogoFolder(businessName), EnumHelpers.ToStringFast(size) + ".jpg");
        }

        private static bool FilesExist(string businessName)
        {
            try
            {
                // All three sizes must exist and be non-empty, so a zero-byte file counts as
                // missing. Any IO error reads as false.
                return Sizes.All(size =>
                {
                    var info = new FileInfo(LogoFile(businessName, size));
                    return info.Exists && info.Length > 0;
                });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Creates the folder and makes sure it is writable.</summary>
        private static bool TryPrepareFolder(string folder, out string problem)
        {
            problem = null;
            try
            {
                Directory.CreateDirectory(folder);
                // A probe file is written and then deleted, because a folder that exists may still
                // reject writes.
                string probe = Path.Combine(folder, ".businessbridge-write-test");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch (Exception exception)
            {
                problem = "the game's modded-logo folder is not writable (" + exception.GetType().Name + ": " + exception.Message + ")";
                return false;
            }
        }

        /// <summary>The game already ships a logo for the business; leave it alone.</summary>
        private static bool HasShippedLogo(string businessName)
        {
            try
            {
                // Only the Small size is checked, under the BusinessLogos addressable path, as
                // either .jpg or .png. An error during the check counts as no shipped logo.
                string key = "BusinessLogos/" + LogoHelper.GetBusinessNamePathSafe(businessName) + "/" +
                    EnumHelpers.ToStringFast(LogoSize.Small);
                return AddressableChecksHelper.IsValidAddressableKey(key + ".jpg") ||
                       AddressableChecksHelper.IsValidAddressableKey(key + ".png");
            }
            catch
            {
                return false;
            }
        }

        private static void OnGenerated(string businessName)
        {
            try
            {
                // Reuses FilesExist, so a partial write leaves the signs untouched and only logs a
                // warning.
                if (!FilesExist(businessName))
                {
                    BridgeLog.Warn("logo", "AI logo for '" + businessName +
                        "': the generator finished but not all files were written; the store shows the game's not-found logo");
                    return;
                }

                BridgeLog.Info("logo", "AI logo for '" + businessName + "' written to " + LogoFolder(businessName));
                Refresh(businessName);
            }
            catch (Exception exception)
            {
                BridgeLog.Warn("logo", "AI logo for '" + businessName + "': post-generation check failed: " +
                    exception.GetType().Name + ": " + exception.Message);
            }
        }

        private static void Refresh(string businessName)
        {
            try
            {
                CityManager cityManager = InstanceBehavior<CityManager>.Instance;
                // Without a city manager or a loaded save there is nothing to refresh.
                if (cityManager == null || SaveGameManager.Current == null)
                {
                    return;
                }

                // Only buildings not rented by the player whose business name matches exactly
                // (ordinal string equality) get their sign redrawn. An address with no controller
                // is skipped.
                foreach (BuildingRegistration registration in SaveGameManager.Current.BuildingRegistrations
                             .Where(r => r != null && !r.RentedByPlayer && r.BusinessName == businessName))
                {
                    cityManager.FindCityBuildingController(registration.Address)?.UpdateSign();
                }

                cityManager.UpdateBillboardsFromBusiness(businessName);
            }
            catch (Exception exception)
            {
                BridgeLog.Warn("logo", "refreshing signs after logo generation failed (they update on their next refresh): " +
                    exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// The sizes FilesExist requires before a logo counts as present.
        /// </summary>
        private static readonly LogoSize[] Sizes = { LogoSize.Small, LogoSize.Medium, LogoSize.Large };
        /// <summary>
        /// Names already considered in this run, compared ordinally. It is never cleared in this
        /// class.
        /// </summary>
        private static readonly HashSet<string> Handled = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Businesses waiting for the generator, with their settings. EnsureLogos fills it and
        /// RenderPending drains it.
        /// </summary>
        private static readonly Dictionary<string, LogoSettings> Pending = new Dictionary<string, LogoSettings>(StringComparer.Ordinal);
    }
}
