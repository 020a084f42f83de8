/*
 * Creates AiBusinessDefault templates as runtime ScriptableObject instances and records each one
 * in a session-wide set, which is how IsBridgeTemplate tells them from the game's own templates by
 * reference. Create copies a donor's logo, sign and schedule into new objects; Destroy drops a
 * template from the set, then destroys it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BusinessBridge
{
    /// <summary>
    /// Creates BusinessBridge's <see cref="AiBusinessDefault"/> templates. Runtime instances only.
    /// </summary>
    internal static class TemplateFactory
    {
        /// <summary>Every template created this session, so removal is by reference and never guesses.</summary>
        private static readonly HashSet<AiBusinessDefault> Created = new HashSet<AiBusinessDefault>();

        /// <summary>
        /// Membership is by reference, so a template with identical field values made elsewhere
        /// does not count.
        /// </summary>
        internal static bool IsBridgeTemplate(AiBusinessDefault template)
        {
            return template != null && Created.Contains(template);
        }

        /// <summary>
        /// Builds one template for a mod business, copying logo, sign and schedule from a donor template.
        /// </summary>
        internal static AiBusinessDefault Create(string businessTypeName, string layoutName,
            AiBusinessTemplate spec, AiBusinessDefault donor, BusinessType type, int index)
        {
            var template = ScriptableObject.CreateInstance<AiBusinessDefault>();
            template.name = spec.BusinessName;
            // Keeps Unity's unused-asset cleanup from unloading the instance.
            template.hideFlags = HideFlags.DontUnloadUnusedAsset;
            template.businessTypeName = businessTypeName;
            template.businessName = spec.BusinessName;
            template.buildingLayout = layoutName;
            template.corporationRivalId = spec.CorporationRivalId ?? string.Empty;
            template.goodsSource = spec.GoodsSource;

            // Logo settings come from the donor's Clone(), or fresh defaults when the donor has
            // none; the shape below is set on that object.
            template.logoSettings = donor.logoSettings != null ? donor.logoSettings.Clone() : new LogoSettings();
            List<string> logoShapes = type.logoShapes?.ToList();
            if (logoShapes != null && logoShapes.Count > 0)
                template.logoSettings.logoShape = logoShapes[index % logoShapes.Count];
            template.signAppearanceSettings = CopySign(donor.signAppearanceSettings);
            template.schedule = CopySchedule(donor.schedule);

            Created.Add(template);
            return template;
        }

        internal static void Destroy(AiBusinessDefault template)
        {
            if (template == null) return;
            // Removed from the set first, so IsBridgeTemplate stops matching it before the object
            // is destroyed.
            Created.Remove(template);
            UnityEngine.Object.Destroy(template);
        }

        private static SignAppearanceSettings CopySign(SignAppearanceSettings source)
        {
            if (source == null) return new SignAppearanceSettings();
            // Only signType, signLight and lamp are carried over; a null source gives defaults.
            return new SignAppearanceSettings { signType = source.signType, signLight = source.signLight, lamp = source.lamp };
        }

        private static List<ScheduleDay> CopySchedule(List<ScheduleDay> source)
        {
            var result = new List<ScheduleDay>();
            if (source == null) return result;
            foreach (ScheduleDay day in source)
            {
                // Null days and null opening-hour slots are dropped; each kept slot is rebuilt
                // from its start and end hour.
                if (day == null) continue;
                var copy = new ScheduleDay { day = day.day, isOpen = day.isOpen };
                if (day.openingHourSlots != null)
                    copy.openingHourSlots = day.openingHourSlots.Where(o => o != null)
                        .Select(o => new OpeningHourSlot(o.startingHour, o.endingHour)).ToList();
                // A new list holding the same elements.
                if (day.workShifts != null) copy.workShifts = day.workShifts.ToList();
                result.Add(copy);
            }
            return result;
        }
    }
}
