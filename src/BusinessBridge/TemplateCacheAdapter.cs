using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BusinessBridge
{
    /// <summary>
    /// The bridge between BusinessBridge and the game's AI business template cache.
    ///
    /// The cache is <c>Helpers.CompetitionHelper.BusinessDefaultsCached</c>, a <c>private static</c> field,
    /// with a private per-type view <c>BusinessDefaultsByType</c>. BusinessBridge needs two operations on
    /// it: replace it with the other templates plus its own, and take its own back out. Writing the field
    /// is contained here.
    /// </summary>
    internal static class TemplateCacheAdapter
    {
        private const string CacheFieldName = "BusinessDefaultsCached";
        private const string ByTypeFieldName = "BusinessDefaultsByType";

        /// <summary>
        /// Verification runs once per session, and its result, including a failure, is kept from
        /// then on.
        /// </summary>
        private static bool _checked;
        private static FieldInfo _field;
        /// <summary>
        /// The dictionary instance read during verification. It is only ever cleared in place.
        /// </summary>
        private static IDictionary _byType;
        private static string _failure;

        /// <summary>True when the private cache and the private per-type dictionary were found. False means vanilla
        /// behaviour is untouched and templates are not created.</summary>
        internal static bool IsAvailable(out string failure)
        {
            Verify();
            failure = _failure;
            // Both fields are required; finding only one counts as unavailable.
            return _field != null && _byType != null;
        }

        private static void Verify()
        {
            if (_checked) return;
            _checked = true;

            var problems = new List<string>();
            try
            {
                FieldInfo field = typeof(Helpers.CompetitionHelper).GetField(CacheFieldName,
                    BindingFlags.NonPublic | BindingFlags.Static);
                // The type check is exact, and a read-only field is rejected because it cannot be
                // replaced.
                if (field == null)
                    problems.Add("CompetitionHelper.BusinessDefaultsCached (private static) was not found");
                else if (field.FieldType != typeof(AiBusinessDefault[]))
                    problems.Add("CompetitionHelper.BusinessDefaultsCached is " + field.FieldType.FullName + ", expected AiBusinessDefault[]");
                else if (field.IsInitOnly || field.IsLiteral)
                    problems.Add("CompetitionHelper.BusinessDefaultsCached is read-only");
                else _field = field;
            }
            catch (Exception ex)
            {
                problems.Add("reflection on CompetitionHelper failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                FieldInfo byType = typeof(Helpers.CompetitionHelper).GetField(ByTypeFieldName,
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (byType == null)
                    problems.Add("CompetitionHelper.BusinessDefaultsByType (private static) was not found");
                else if (byType.FieldType != typeof(Dictionary<string, AiBusinessDefault[]>))
                    problems.Add("CompetitionHelper.BusinessDefaultsByType is " + byType.FieldType.FullName +
                        ", expected Dictionary<string, AiBusinessDefault[]>");
                else
                {
                    _byType = byType.GetValue(null) as IDictionary;
                    if (_byType == null) problems.Add("CompetitionHelper.BusinessDefaultsByType is null");
                }
            }
            catch (Exception ex)
            {
                problems.Add("reflection on the per-type cache failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            // Any problem disables both fields, so a half-verified adapter is never used.
            if (problems.Count > 0)
            {
                _field = null;
                _byType = null;
                _failure = string.Join("; ", problems);
            }
        }

        /// <summary>The cache as the game currently sees it, without anything BusinessBridge added.</summary>
        internal static AiBusinessDefault[] ReadOthers(out string failure)
        {
            failure = null;
            if (!IsAvailable(out failure)) return null;
            try
            {
                // A null cache from the game counts as empty.
                AiBusinessDefault[] live = Helpers.CompetitionHelper.GetAllBusinessDefaults() ?? Array.Empty<AiBusinessDefault>();
                // Bridge entries and null slots are dropped, so merging again does not stack
                // earlier copies.
                return live.Where(d => d != null && !TemplateFactory.IsBridgeTemplate(d)).ToArray();
            }
            catch (Exception ex)
            {
                failure = "reading the AI template cache failed: " + ex.GetType().Name + ": " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Puts the other templates and BusinessBridge's templates into the cache the game reads. Returns
        /// false and takes BusinessBridge's entries back out if anything goes wrong; the caller records the skip.
        /// </summary>
        internal static bool SetMerged(AiBusinessDefault[] others, IReadOnlyList<AiBusinessDefault> extras, out string failure)
        {
            failure = null;
            if (!IsAvailable(out failure)) return false;
            try
            {
                // Order: the other templates first, then the extras in list order.
                var merged = new AiBusinessDefault[others.Length + extras.Count];
                Array.Copy(others, merged, others.Length);
                for (int i = 0; i < extras.Count; i++) merged[others.Length + i] = extras[i];
                _field.SetValue(null, merged);
                // Clear the per-type view AFTER the write, not before.
                ClearByTypeView();
                // Reference comparison: the game must return the very array that was written.
                if (Helpers.CompetitionHelper.GetAllBusinessDefaults() != merged)
                {
                    // The game did not return the merged array. Do not claim success; take ours back out.
                    RemoveBridgeTemplates();
                    failure = "the game did not return the merged template array; BusinessBridge entries removed";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // If the write went partly wrong, take ours back out.
                RemoveBridgeTemplates();
                failure = "setting the AI template cache failed (BusinessBridge entries removed): " + ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>True if every one of these templates is in the cache the game reads.</summary>
        internal static bool ContainsAll(IReadOnlyCollection<AiBusinessDefault> templates)
        {
            try
            {
                AiBusinessDefault[] live = Helpers.CompetitionHelper.GetAllBusinessDefaults();
                // A null cache contains only the empty set.
                if (live == null) return templates.Count == 0;
                var set = new HashSet<AiBusinessDefault>(live);
                return templates.All(set.Contains);
            }
            catch (Exception)
            {
                // A check we cannot make is not a reason to declare success.
                return false;
            }
        }

        /// <summary>
        /// Removes everything BusinessBridge added, leaving the other templates as they were.
        /// </summary>
        internal static void RemoveBridgeTemplates()
        {
            try
            {
                if (!IsAvailable(out _)) return;
                AiBusinessDefault[] live = _field.GetValue(null) as AiBusinessDefault[];
                if (live == null) return;
                AiBusinessDefault[] kept = live.Where(d => d != null && !TemplateFactory.IsBridgeTemplate(d)).ToArray();
                // Nothing to remove: no write is made and the per-type view is left untouched.
                if (kept.Length == live.Length) return;
                // When nothing remains, the game's own clear is used instead of writing an empty
                // array.
                if (kept.Length == 0) Helpers.CompetitionHelper.ClearBusinessDefaults();
                else
                {
                    _field.SetValue(null, kept);
                    // Same rule as SetMerged: the per-type view is cleared after the write.
                    ClearByTypeView();
                }
            }
            catch (Exception ex)
            {
                BridgeLog.Warn("cache", "removing BusinessBridge entries from the AI template cache failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>What the cache holds, for the bundle and the window.</summary>
        internal static void WriteJson(Json json, IReadOnlyCollection<AiBusinessDefault> applied)
        {
            json.Object("cache");
            bool arrayOpen = false;
            try
            {
                json.Prop("adapterAvailable", IsAvailable(out string failure));
                json.Prop("adapterFailure", failure);
                // _field is null when the adapter is unavailable, which makes cacheLoaded false
                // and all counts zero.
                AiBusinessDefault[] live = _field?.GetValue(null) as AiBusinessDefault[];
                AiBusinessDefault[] all = live ?? Array.Empty<AiBusinessDefault>();
                json.Prop("cacheLoaded", live != null);
                int bridge = all.Count(d => d != null && TemplateFactory.IsBridgeTemplate(d));
                json.Prop("liveTemplates", all.Length);
                json.Prop("businessBridgeTemplates", bridge).Prop("otherTemplates", all.Length - bridge);
                json.Prop("appliedTemplates", applied.Count);
                var liveSet = new HashSet<AiBusinessDefault>(all.Where(d => d != null));
                json.Prop("liveContainsAllApplied", applied.All(liveSet.Contains));
                json.Array("byBusinessType");
                arrayOpen = true;
                // A null type name groups under the empty string. Ordinal ordering keeps the
                // output stable between runs.
                foreach (IGrouping<string, AiBusinessDefault> group in all.Where(d => d != null)
                    .GroupBy(d => d.businessTypeName ?? string.Empty).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    json.Object(null).Prop("businessType", group.Key).Prop("templates", group.Count())
                        .Prop("fromBusinessBridge", group.Count(TemplateFactory.IsBridgeTemplate)).EndObject();
                }
                json.EndArray();
                arrayOpen = false;
            }
            catch (Exception ex)
            {
                // An array left open by the failure is closed first, so the error lands in "cache".
                if (arrayOpen) json.EndArray();
                // The message goes through Anon.Text before it reaches the bundle.
                json.Prop("error", ex.GetType().Name + ": " + Anon.Text(ex.Message));
            }
            json.EndObject();
        }

        private static void ClearByTypeView()
        {
            try
            {
                // _byType is null when the adapter is unavailable, and then nothing happens.
                _byType?.Clear();
            }
            catch (Exception ex)
            {
                BridgeLog.Warn("cache", "clearing the per-type AI template view failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
