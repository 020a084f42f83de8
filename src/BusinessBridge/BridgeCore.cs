/*
 * Keeps AI business registrations from provider assemblies and merges their templates and layouts
 * into the game's live caches during a city session. Registrations are stored by key and outlive
 * sessions: BeginSession applies them, Register and UnregisterProvider reapply at once while a
 * session is active, and EndSession removes what was injected. Apply is the one path that writes
 * the caches. It reads the templates the bridge does not own, skips requested templates whose
 * business name is taken, syncs layouts and records the injected templates in Applied. Verify
 * reapplies only when entries went missing, and Describe and WriteRegistrationsJson report the
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Helpers;

namespace BusinessBridge
{
    /// <summary>
    /// Registrations survive city unloads and are reapplied on every city load; injected
    /// templates and layouts are removed when the city session ends. Repeated Apply calls
    /// are idempotent.
    /// </summary>
    internal static class BridgeCore
    {
        /// <summary>
        /// True between BeginSession and EndSession, even when the cache adapter is unavailable.
        /// Apply and Verify do nothing while it is false.
        /// </summary>
        private static bool _sessionActive;
        /// <summary>
        /// A new registration whose key already exists replaces the old one.
        /// </summary>
        private static readonly Dictionary<string, ActiveRegistration> Registrations = new Dictionary<string, ActiveRegistration>(StringComparer.Ordinal);
        /// <summary>
        /// Templates actually injected by the last successful Apply, a subset of the registrations'
        /// templates. It is cleared whenever the injection is removed or fails.
        /// </summary>
        private static readonly List<AiBusinessDefault> Applied = new List<AiBusinessDefault>();
        /// <summary>
        /// -1 until the first successful Apply; read only for the state report.
        /// </summary>
        private static int _otherCount = -1;
        private static int _otherTypeCount;
        private static int _applyCount;

        internal static bool IsActive
        {
            get
            {
                // Both conditions are needed, because a session can be active while the adapter
                // reports the game's cache as unusable.
                return _sessionActive && TemplateCacheAdapter.IsAvailable(out _);
            }
        }

        internal static IReadOnlyList<AiBusinessDefault> AppliedTemplates => Applied;

        internal static HashSet<string> RegisteredBusinessTypes()
        {
            // Built afresh on each call; a type registered by several providers appears once.
            return new HashSet<string>(Registrations.Values.Select(r => r.Source.BusinessTypeName), StringComparer.Ordinal);
        }

        internal static void BeginSession()
        {
            // Set before the availability check, so later Register calls in this session still
            // reach Apply, which then only logs the unavailability once.
            _sessionActive = true;
            if (!TemplateCacheAdapter.IsAvailable(out string unavailable))
            {
                BridgeLog.Error("session", $"{ModIdentity.Name} {ModIdentity.Version} does not match this game version ({EnvironmentReport.GameVersionString()}): "
                    + unavailable + ". AI integration is disabled for this session; the game's AI template cache is untouched. BusinessBridge needs an update.");
                NotifyIncompatible();
                return;
            }
            BridgeLog.Info("session", $"city session start: cache adapter OK (live cache merged in place, other mods' AI templates preserved); {Registrations.Count} registration(s) carried over");
            // With no carried-over registrations nothing is applied, and the cache stays as the
            // game loaded it.
            if (Registrations.Count > 0) Apply("city load");
        }

        internal static void EndSession()
        {
            _sessionActive = false;
            // Counted before anything is cleared. The adapter is asked to remove templates only
            // when something was injected, while layouts are removed regardless.
            int templatesRemoved = Applied.Count;
            int layoutsRemoved = LayoutStore.RemoveAll();
            if (templatesRemoved > 0)
                TemplateCacheAdapter.RemoveBridgeTemplates();
            Applied.Clear();
            BridgeLog.Info("session", templatesRemoved == 0 && layoutsRemoved == 0
                ? $"city session end: nothing left to remove; {Registrations.Count} registration(s) kept"
                : $"city session end: removed {templatesRemoved} template(s) and {layoutsRemoved} layout(s); {Registrations.Count} registration(s) kept");
        }

        /// <summary>
        /// Validates a provider's registration and keeps it across city loads, replacing an earlier one of the
        /// same key; applied at once during a city session, else at the next BeginSession. Never throws.
        /// </summary>
        internal static RegistrationResult Register(AiBusinessRegistration registration, string caller)
        {
            var result = new RegistrationResult();
            try
            {
                // Names are collected before validation so the validator can reject names already
                // used by other registrations or by templates already in the game.
                HashSet<string> reserved = ReservedBusinessNames(registration?.ProviderId, registration?.BusinessTypeName);
                // Returns null on rejection, with the reasons added to result.Messages.
                ActiveRegistration active = RegistrationValidator.Build(registration, caller, reserved, result.Messages);
                if (active == null)
                {
                    BridgeLog.Warn("registration", $"registration {registration?.ProviderId}|{registration?.BusinessTypeName} from assembly {caller} {result}");
                    return result;
                }
                // The previous registration under the same key is held so its templates can be
                // destroyed after the swap.
                Registrations.TryGetValue(active.Key, out ActiveRegistration replaced);
                // Stored before Apply, so the reapply injects the new templates and drops the
                // replaced ones from the cache.
                Registrations[active.Key] = active;
                result.Accepted = true;
                result.TemplatesCreated = active.Templates.Count;
                if (_sessionActive) Apply("register " + active.Key);
                // As in UnregisterProvider, the replaced templates are destroyed only after the
                // reapply has taken them out of the live cache.
                if (replaced != null)
                    foreach (AiBusinessDefault template in replaced.Templates) TemplateFactory.Destroy(template);
                // Counts only templates that reached the cache. Outside a session this is 0; if
                // Apply skipped one of three templates for a name clash, it is 2 while
                // TemplatesCreated is 3.
                result.TemplatesActive = active.Templates.Count(Applied.Contains);
                BridgeLog.Info("registration", $"registration {active.Key} from assembly {caller}{(replaced != null ? " (replaces the earlier one)" : string.Empty)} {result}");
            }
            catch (Exception e)
            {
                // Any exception becomes a rejected result with the message recorded, so the
                // provider never sees a throw.
                result.Accepted = false;
                result.Messages.Add("registration failed: " + e.GetType().Name + ": " + e.Message);
                BridgeLog.Warn("registration", "registration failed: " + e);
            }
            return result;
        }

        /// <summary>Disposable-provider teardown support. Template SOs from the removed registrations are destroyed.</summary>
        internal static int UnregisterProvider(string providerId)
        {
            try
            {
                // Keys are copied into a list first, because the dictionary cannot be modified
                // while it is being enumerated.
                List<string> keys = Registrations.Where(kv => string.Equals(kv.Value.Source.ProviderId, providerId, StringComparison.Ordinal)).Select(kv => kv.Key).ToList();
                if (keys.Count == 0) return 0;
                // Templates are gathered before the entries are removed, since they are
                // unreachable afterwards.
                List<AiBusinessDefault> removedTemplates = keys.SelectMany(k => Registrations[k].Templates).ToList();
                foreach (string k in keys) Registrations.Remove(k);
                // Reapplying before destruction takes the templates out of the live cache while
                // they still exist.
                if (_sessionActive) Apply("unregister " + providerId);
                foreach (AiBusinessDefault template in removedTemplates) TemplateFactory.Destroy(template);
                BridgeLog.Info("registration", $"provider {providerId} unregistered {keys.Count} business type(s)");
                // Returns the number of business types removed; an unknown provider or a failure
                // gives 0.
                return keys.Count;
            }
            catch (Exception e)
            {
                BridgeLog.Warn("registration", "unregister failed: " + e);
                return 0;
            }
        }

        /// <summary>Reapply: capture game caches, verify, inject. Idempotent; cheap when no registrations.</summary>
        internal static void Apply(string reason)
        {
            // Outside a session nothing is touched; BeginSession applies later.
            if (!_sessionActive) return;
            if (!TemplateCacheAdapter.IsAvailable(out string unavailable))
            {
                BridgeLog.WarnOnce("cache-unavailable", "AI template cache adapter unavailable (" + unavailable + "); nothing injected");
                return;
            }
            // With no registrations left, everything previously injected is removed and the cache
            // is not read.
            if (Registrations.Count == 0)
            {
                int removed = Applied.Count;
                int layoutsRemoved = LayoutStore.RemoveAll();
                if (removed > 0) TemplateCacheAdapter.RemoveBridgeTemplates();
                Applied.Clear();
                if (removed > 0 || layoutsRemoved > 0) BridgeLog.Info("apply", $"apply ({reason}): no registrations left; removed {removed} template(s) and {layoutsRemoved} layout(s)");
                return;
            }
            AiBusinessDefault[] others = TemplateCacheAdapter.ReadOthers(out string readError);
            // A null array means the cache could not be read, and the earlier injection is left as
            // it stands.
            if (others == null)
            {
                BridgeLog.Warn("apply", "apply skipped: " + readError);
                return;
            }
            if (others.Length == 0)
            {
                // The cache is momentarily empty: the game is shutting down or the cache
                // has not loaded yet, so nothing is injected now, and what was injected before is
                // taken out.
                LayoutStore.RemoveAll();
                if (Applied.Count > 0) TemplateCacheAdapter.RemoveBridgeTemplates();
                Applied.Clear();
                BridgeLog.Info("apply", $"apply ({reason}): the game has no AI templates loaded (shutdown or not yet loaded); nothing injected");
                return;
            }

            // Business names that already exist, read fresh each apply so they track the live cache.
            var names = new HashSet<string>(others.Select(v => v.businessName ?? string.Empty), StringComparer.Ordinal);
            var added = new List<AiBusinessDefault>();
            var skipped = new List<string>();
            var layouts = new List<BusinessLayoutSet>();
            int templatesRequested = 0;
            // Deterministic order: by provider key, then templates in declared order.
            foreach (ActiveRegistration registration in Registrations.Values.OrderBy(r => r.Key, StringComparer.Ordinal))
            {
                layouts.AddRange(registration.Layouts);
                foreach (AiBusinessDefault template in registration.Templates)
                {
                    templatesRequested++;
                    // A null template, or the same template object reached twice, is skipped.
                    // names.Add fails both for a clash with the game's own templates and for a
                    // name already taken by an earlier registration. So if two registrations both
                    // supply "Corner Shop", the one with the ordinally smaller key keeps it.
                    if (template == null || added.Contains(template))
                        skipped.Add((template?.businessName) + " (" + registration.Key + "): already added");
                    else if (!names.Add(template.businessName))
                        skipped.Add(template.businessName + " (" + registration.Key + "): business name already used by another AI template");
                    else
                        added.Add(template);
                }
            }
            // Layouts of every registration are synced, even when some or all of its templates
            // were skipped.
            LayoutStore.Sync(layouts);
            // Receives the non-bridge templates plus the added ones; the logged cache size below
            // assumes the cache then holds exactly these.
            if (!TemplateCacheAdapter.SetMerged(others, added, out string setError))
            {
                // On failure both Applied and the layouts are cleared, so the recorded state
                // claims no injection that did not happen.
                Applied.Clear();
                LayoutStore.RemoveAll();
                BridgeLog.Warn("apply", $"apply ({reason}) FAILED: {setError}; BusinessBridge left nothing behind");
                return;
            }
            // Replaced, not extended, so templates dropped since the last apply no longer count as
            // injected.
            Applied.Clear();
            Applied.AddRange(added);
            _otherCount = others.Length;
            _otherTypeCount = others.Select(v => v.businessTypeName).Distinct().Count();
            _applyCount++;
            int providerCount = Registrations.Values.Select(r => r.Source.ProviderId).Distinct().Count();
            List<string> types = added.Select(a => a.businessTypeName).Distinct().OrderBy(x => x).ToList();
            var line = new StringBuilder()
                .Append($"apply #{_applyCount} ({reason}): cache before {others.Length} template(s) across {_otherTypeCount} types not owned by BusinessBridge (instances unchanged); ")
                .Append($"providers {providerCount}, registrations {Registrations.Count}; templates requested {templatesRequested}, added {added.Count}, skipped as duplicate {skipped.Count}; ")
                .Append($"cache now {others.Length + added.Count}; layouts supplied {layouts.Count}")
                .Append(types.Count > 0 ? "; custom types represented: " + string.Join(", ", types) : string.Empty);
            foreach (string skip in skipped) line.Append("\n  skipped ").Append(skip);
            BridgeLog.Info("apply", line.ToString());
            // Logos and the event sweep run only after a successful merge, against the new Applied
            // list.
            LogoProvider.EnsureLogos(Applied);
            BridgeEvents.Sweep("after apply", summarize: false);
        }

        /// <summary>Guard: reassert injection when the live game caches forgot our entries.</summary>
        internal static void Verify(string reason)
        {
            if (!_sessionActive || Registrations.Count == 0) return;
            // Cheap check first. Apply, which rereads and rewrites the cache, runs only when an
            // injected template or a layout is missing.
            if (TemplateCacheAdapter.ContainsAll(Applied) && LayoutStore.AllPresent()) return;
            BridgeLog.Info("apply", $"verify ({reason}): templates or layouts are missing from the live game caches; reapplying");
            Apply("reapply: " + reason);
        }

        /// <summary>User-facing verification: guard, logos, sweep, summary.</summary>
        internal static void VerifyAndReport(string reason)
        {
            // Verify runs first so the logo, sweep and state steps see the reapplied state.
            Verify(reason);
            LogoProvider.EnsureLogos(Applied);
            LogoProvider.RenderPending();
            BridgeEvents.Sweep(reason, summarize: true);
            BridgeLog.Info("state", Describe());
        }

        internal static string Describe()
        {
            // Every failure becomes a short message, so the report can be logged even when the
            // adapter or a registration is broken.
            try
            {
                var sb = new StringBuilder("state: ");
                sb.Append(_sessionActive ? "city session active" : "no city session");
                sb.Append(TemplateCacheAdapter.IsAvailable(out string unavailable) ? ", cache adapter OK" : ", cache adapter UNAVAILABLE (" + unavailable + ")");
                sb.Append($", templates not owned by BusinessBridge {_otherCount} ({_otherTypeCount} types), injected {Applied.Count}, live contains all injected: {TemplateCacheAdapter.ContainsAll(Applied)}, layouts present: {LayoutStore.AllPresent()}");
                foreach (ActiveRegistration r in Registrations.Values.OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    sb.Append($"\n  {r.Key} (assembly {r.ProviderAssembly}) layout '{r.Source.LayoutName}' sizes [{string.Join(", ", r.Sizes)}]");
                    foreach (AiBusinessDefault t in r.Templates)
                        sb.Append($"\n    '{t.businessName}' goods {t.goodsSource} rival '{t.corporationRivalId}' active {Applied.Contains(t)}");
                }
                HashSet<string> registeredAssemblies = new HashSet<string>(Registrations.Values.Select(r => r.ProviderAssembly), StringComparer.OrdinalIgnoreCase);
                foreach (string dependent in DependentAssemblies())
                    sb.Append($"\n  dependent assembly {dependent}: {(registeredAssemblies.Contains(dependent) ? "has registrations" : "references BusinessBridge but registered nothing")}");
                return sb.ToString();
            }
            catch (Exception e)
            {
                return "state unavailable: " + e.GetType().Name + ": " + e.Message;
            }
        }

        /// <summary>
        /// Writes one JSON object. Each Object or Array call is paired with its End call, so added
        /// fields must keep that nesting.
        /// </summary>
        internal static void WriteRegistrationsJson(Json json)
        {
            json.Object();
            json.Prop("sessionActive", _sessionActive);
            json.Prop("applyCount", _applyCount);
            json.Array("registrations");
            foreach (ActiveRegistration r in Registrations.Values.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                json.Object();
                json.Prop("providerId", r.Source.ProviderId);
                json.Prop("providerAssembly", EnvironmentReport.DescribeAssembly(r.ProviderAssembly));
                json.Prop("businessTypeName", r.Source.BusinessTypeName);
                json.Prop("layoutName", r.Source.LayoutName);
                json.Prop("templateDonorBusinessType", r.Source.TemplateDonorBusinessType);
                json.Array("layoutSizes");
                foreach (string size in r.Sizes) json.Value(size);
                json.EndArray();
                json.Array("layoutFiles");
                // File paths, layout names and notes pass through Anon.Text so local folders and
                // the user name are not written out; null lists become empty arrays.
                foreach (string file in r.Source.LayoutFiles ?? new List<string>()) json.Value(Anon.Text(file));
                json.EndArray();
                json.Array("layoutContents");
                foreach (AiBusinessLayout layout in r.Source.LayoutContents ?? new List<AiBusinessLayout>()) json.Value(Anon.Text(layout?.Name ?? "(null)"));
                json.EndArray();
                json.Array("templates");
                foreach (AiBusinessDefault t in r.Templates)
                {
                    json.Object().Prop("businessName", t.businessName).Prop("goodsSource", t.goodsSource.ToString())
                        .Prop("corporationRivalId", t.corporationRivalId).Prop("buildingLayout", t.buildingLayout)
                        .Prop("logoShape", t.logoSettings?.logoShape).Prop("active", Applied.Contains(t)).EndObject();
                }
                json.EndArray();
                json.Array("notes");
                foreach (string note in r.Notes) json.Value(Anon.Text(note));
                json.EndArray();
                json.EndObject();
            }
            json.EndArray();
            json.Array("dependentAssembliesWithoutRegistrations");
            HashSet<string> registered = new HashSet<string>(Registrations.Values.Select(r => r.ProviderAssembly), StringComparer.OrdinalIgnoreCase);
            foreach (string dependent in DependentAssemblies().Where(d => !registered.Contains(d))) json.Value(dependent);
            json.EndArray();
            json.EndObject();
        }

        private static void NotifyIncompatible()
        {
            // A failure to show the notification is logged and swallowed, so BeginSession still
            // returns normally.
            try { UI.Notification.Notifications.Show(UI.Notification.NotificationType.Warning, "businessbridge_notification_needs_update", null, 12f, "businessbridge-incompatible", null, true); }
            catch (Exception e) { BridgeLog.Warn("session", "could not show the incompatibility notification: " + e.GetType().Name + ": " + e.Message); }
        }

        private static IEnumerable<string> DependentAssemblies()
        {
            // Reports every loaded assembly other than this one whose references name this
            // assembly, matched by simple name ignoring case.
            Assembly self = typeof(BridgeCore).Assembly;
            string selfName = self.GetName().Name;
            var found = new List<string>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly == self) continue;
                // Assemblies whose references cannot be read are skipped silently.
                try { if (assembly.GetReferencedAssemblies().Any(a => string.Equals(a.Name, selfName, StringComparison.OrdinalIgnoreCase))) found.Add(assembly.GetName().Name); }
                catch { }
            }
            return found;
        }

        private static HashSet<string> ReservedBusinessNames(string providerId, string businessTypeName)
        {
            // Business names already reserved: every other active registration plus any
            // non-bridge template already in the game's cache.
            var reserved = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // The entry whose key equals providerId|businessTypeName is excluded, so a
                // registration replacing itself does not clash with its own earlier names.
                string ownKey = (providerId ?? string.Empty) + "|" + (businessTypeName ?? string.Empty);
                foreach (KeyValuePair<string, ActiveRegistration> entry in Registrations.Where(kv => !string.Equals(kv.Key, ownKey, StringComparison.Ordinal)))
                    foreach (AiBusinessDefault t in entry.Value.Templates)
                        if (t != null && !string.IsNullOrEmpty(t.businessName)) reserved.Add(t.businessName);
                // Bridge-owned templates in the cache are skipped, so the caller's own injected
                // names do not count against it; a null result from the helper is treated as
                // empty.
                foreach (AiBusinessDefault existing in CompetitionHelper.GetAllBusinessDefaults() ?? Array.Empty<AiBusinessDefault>())
                    if (existing != null && !TemplateFactory.IsBridgeTemplate(existing) && !string.IsNullOrEmpty(existing.businessName)) reserved.Add(existing.businessName);
            }
            catch (Exception e)
            {
                // On failure the names gathered so far are returned, and validation proceeds with
                // that partial set.
                BridgeLog.Warn("registration", "could not read existing AI business names for duplicate checking: " + e.GetType().Name + ": " + e.Message);
            }
            return reserved;
        }
    }
}
