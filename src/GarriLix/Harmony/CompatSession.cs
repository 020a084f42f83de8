/*
 * Resolves each feature to a final state by walking a fallback ladder: the Harmony engines that
 * HarmonyBinding reports as usable, minus any the test gate removes, are tried in listed order,
 * then the feature's Harmony-free registration, and otherwise the feature is marked Disabled and
 * queued with CompatNotices. The _outcomes list is the state shared by every later call. Run must
 * come first. OnCityReady and Verify re-check the recorded outcomes at later boundaries, and
 * Verify is where queued notices are finally shown. Stop undoes whatever each outcome recorded and
 * empties the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GarriLix.Harmony
{
    /// <summary>
    /// Applies a mod's binding-sensitive enhancements on whichever Harmony
    /// engine exists, falling back from the shared package to GarriLix.Harmony,
    /// then to a Harmony-free path, and otherwise disabling only the feature
    /// that could not be applied.
    /// </summary>
    internal sealed class CompatSession
    {
        private readonly string _modName;
        private readonly string _modVersion;
        private readonly string _harmonyId;
        private readonly string _prefix;
        private readonly Action<string> _info;
        private readonly Action<string> _warn;
        private readonly CompatNotices _notices;
        private readonly CompatTestGate _gate;
        private readonly List<FeatureOutcome> _outcomes = new List<FeatureOutcome>();
        /// <summary>
        /// Filled once by Run and reused for attempt labels and conflict checks; Verify instead
        /// asks HarmonyBinding for a fresh inventory, because other mods may load after Run.
        /// </summary>
        private HarmonyBinding.EngineCandidates _candidates;

        public CompatSession(string modName, string modVersion, string harmonyId,
            string logPrefix, string modRootPath,
            Action<string> info, Action<string> warn, CompatNotices notices)
        {
            _modName = modName;
            _modVersion = modVersion;
            _harmonyId = harmonyId;
            _prefix = logPrefix;
            _info = info ?? delegate { };
            _warn = warn ?? delegate { };
            _notices = notices;
            // The flag file is read once, when the session is constructed, so editing it only
            // takes effect for a new session object.
            _gate = CompatTestGate.Read(modRootPath, _warn, _prefix);
        }

        public IReadOnlyList<FeatureOutcome> Outcomes { get { return _outcomes; } }

        /// <summary>
        /// Runs every feature through its fallback ladder. Never throws: an
        /// unexpected fault RESOLVES the feature to Disabled with its reason,
        /// and the remaining features are unaffected.
        /// </summary>
        public void Run(IEnumerable<CompatFeature> features)
        {
            // Reading the environment is guarded separately, so a failure here still lets each
            // feature reach its Harmony-free path instead of aborting the loop.
            try
            {
                _candidates = HarmonyBinding.Candidates(_harmonyId);
                if (_gate.NoShared)
                    _candidates.Usable.RemoveAll(e => e.Tier == EngineTier.SharedPublic);
                if (_gate.NoPrivate)
                    _candidates.Usable.RemoveAll(e => e.Tier == EngineTier.GarriLixPrivate);
                LogEnvironment();
            }
            catch (Exception e)
            {
                _warn(_prefix + " Harmony environment could not be read (" + e.GetType().Name + ": " + e.Message +
                    "); only Harmony-free paths are tried");
                // Replacing the candidates with a default-constructed set keeps later code from
                // touching a null or stale value left by the failed call.
                _candidates = new HarmonyBinding.EngineCandidates();
            }

            foreach (var feature in features)
            {
                var outcome = new FeatureOutcome { Feature = feature };
                // The outcome is recorded before RunOne runs, so a feature whose ladder throws
                // still appears in Outcomes and can be handled by Stop.
                _outcomes.Add(outcome);
                try
                {
                    RunOne(outcome);
                }
                catch (Exception e)
                {
                    // Defensive: the inner steps catch their own failures, but
                    // nothing this class does may leak out of startup.
                    outcome.State = FeatureState.Disabled;
                    outcome.Reason = "unexpected error " + e.GetType().Name + ": " + e.Message;
                    _warn(_prefix + " " + feature.Id + ": " + outcome.Reason);
                }
                // Queuing only stores the outcome; nothing reaches the player until Verify calls
                // ShowPending.
                if (outcome.State == FeatureState.Disabled)
                    QueueNotice(outcome);

                _info(_prefix + " " + feature.Id + ": final state " + Describe(outcome.State) +
                    " via " + outcome.Strategy +
                    (outcome.Reason != null && outcome.State == FeatureState.Disabled
                        ? " - " + outcome.Reason : string.Empty) +
                    "; player notice: " + outcome.Notice);
            }
        }

        private void LogEnvironment()
        {
            _info(_prefix + " " + _modName + " " + _modVersion +
                " (assembly mvid " + SafeMvid(Assembly.GetExecutingAssembly()) +
                ") - optional enhancement check, Harmony id '" + _harmonyId + "'");
            foreach (var info in _candidates.Inventory)
                _info(string.Format("{0}   Harmony assembly loaded: {1}", _prefix, info));
            if (_candidates.Inventory.Count == 0)
                _info(_prefix + "   no Harmony assembly is loaded");
            _info(_prefix + "   shared public 0Harmony: " + _candidates.PublicDetail);
            _info(_prefix + "   GarriLix private engine: " + _candidates.PrivateDetail);
            if (_gate.Active)
                _warn(string.Format("{0}   compat-test.flag present: {1}", _prefix, _gate));
        }

        private void RunOne(FeatureOutcome o)
        {
            var f = o.Feature;
            IReadOnlyList<MethodInfo> targets;
            bool targetsResolved;
            try
            {
                // A feature with no Targets delegate gets an empty list. All() over an empty list
                // is true, so targetsResolved stays true and an engine attempt with no targets
                // passes the post-apply check trivially.
                targets = (f.Targets != null ? f.Targets() : null) ?? new MethodInfo[0];
            }
            catch (Exception e)
            {
                targets = null;
                o.Reason = "patch targets could not be resolved: " + e.GetType().Name;
            }
            // Null entries are dropped from o.Targets, but any null also makes targetsResolved
            // false. For example, with two targets where one is null, no engine is tried and the
            // Harmony-free path is the only option.
            o.Targets = (targets == null ? null : targets.Where(t => t != null).ToList()) ?? new List<MethodInfo>();
            targetsResolved = targets != null && targets.All(t => t != null);

            _info(_prefix + " " + f.Id + ": targets " +
                (targets == null ? "<error>" : string.Join(", ", targets.Select(HarmonyBinding.Describe))));
            if (targetsResolved)
                _info(_prefix + " " + f.Id + ": existing patches before applying: " +
                    HarmonyBinding.DescribeOwners(o.Targets, _candidates.Inventory));
            else
                o.Reason = o.Reason ?? "a patch target does not exist in this game build";

            // Skipped rungs also consume an attempt number, so the logged numbering stays
            // continuous. With no shared engine and one private engine, the skip is logged as
            // attempt 1 and the private engine runs as attempt 2.
            int attempt = 0;
            if (targetsResolved)
            {
                // ---- Shared public 0Harmony from the clean package -------
                if (!_candidates.Usable.Any(e => e.Tier == EngineTier.SharedPublic))
                    _info(string.Format("{0} {1}: attempt {2} shared public 0Harmony - skipped: {3}",
                        _prefix, f.Id, ++attempt, _gate.NoShared ? "disabled by compat-test.flag" : _candidates.PublicDetail));

                // The first engine that TryEngine accepts ends RunOne. A conflict or failure falls
                // through to the next engine, and o.Reason keeps only the latest rung's
                // explanation.
                foreach (var engine in _candidates.Usable)
                {
                    attempt++;
                    string label = engine.Tier == EngineTier.SharedPublic
                        ? "shared public 0Harmony"
                        : "fallback GarriLix.Harmony";
                    if (TryEngine(o, engine, attempt, label)) return;
                }
                if (!_candidates.Usable.Any(e => e.Tier == EngineTier.GarriLixPrivate))
                    _info(string.Format("{0} {1}: attempt {2} fallback GarriLix.Harmony - skipped: {3}",
                        _prefix, f.Id, ++attempt, _gate.NoPrivate ? "disabled by compat-test.flag" : _candidates.PrivateDetail));
            }

            // ---- Final path without Harmony: a first-class plugin API -----
            if (f.ApplyWithoutHarmony != null)
            {
                attempt++;
                try
                {
                    // The forced failure is thrown inside the try, so the test flag exercises the
                    // same cleanup and reason path as a real failure.
                    if (_gate.FailDirect.Contains(f.Id))
                        throw new InvalidOperationException("forced by compat-test.flag");
                    string detail = f.ApplyWithoutHarmony();
                    o.State = FeatureState.ActiveViaFallback;
                    o.Direct = true;
                    o.Strategy = "Harmony-free registration";
                    _info(string.Format("{0} {1}: attempt {2} Harmony-free registration - succeeded: {3}",
                        _prefix, f.Id, attempt, detail));
                    return;
                }
                catch (Exception e)
                {
                    // Reasons are appended here rather than replaced, so the final message also
                    // keeps why the Harmony rungs were skipped or failed.
                    o.Reason = (o.Reason != null ? o.Reason + "; " : string.Empty) +
                        "Harmony-free registration failed: " + e.GetType().Name + ": " + e.Message;
                    _warn(string.Format("{0} {1}: attempt {2} Harmony-free registration - failed ({3}: {4})",
                        _prefix, f.Id, attempt, e.GetType().Name, e.Message));
                    // Cleanup of a partial registration is best effort; its own exception is
                    // swallowed, so the feature still ends Disabled with the registration failure
                    // as its reason.
                    try { if (f.RemoveWithoutHarmony != null) f.RemoveWithoutHarmony(); } catch { }
                }
            }

            // Reached when every rung was skipped or failed. The default reason applies only if
            // nothing earlier set one, for example when there are no usable engines and no
            // Harmony-free path.
            o.State = FeatureState.Disabled;
            if (o.Reason == null) o.Reason = "no usable Harmony engine and no Harmony-free path";
            _warn(string.Format("{0} {1}: DISABLED after {2} attempt(s): {3}. Core {4} and every other enhancement are unaffected.",
                _prefix, f.Id, attempt, o.Reason, _modName));
        }

        private bool TryEngine(FeatureOutcome o, IHarmonyEngine engine, int attempt, string label)
        {
            var f = o.Feature;
            // Another Harmony-based mod already holding THIS code (or one
            // simulated by the test flag): the engine is not used, so the other
            // engine and the Harmony-free path are still tried.
            HarmonyBinding.Conflict other;
            bool found;
            // A simulated conflict carries only a Detail, so it is reported like a real conflict
            // but names no mod.
            if (_gate.Conflict.Contains(f.Id))
            {
                other = new HarmonyBinding.Conflict { Detail = "simulated by compat-test.flag" };
                found = true;
            }
            else
            {
                found = HarmonyBinding.FindConflict(engine, o.Targets, _candidates.Inventory, out other);
            }
            if (found)
            {
                // Returning false without applying leaves the engine untouched, so the next engine
                // or the Harmony-free path can still be tried.
                o.Reason = "another Harmony engine already patches this feature's code: " + other.Detail;
                // Name the other mod only when exactly one was identified.
                if (other.PatchingMods.Count == 1)
                    o.ConflictMod = ModAttribution.PlainName(other.PatchingMods[0]);
                _warn(string.Format("{0} {1}: attempt {2} {3} - not used: {4}",
                    _prefix, f.Id, attempt, label, other.Detail));
                return false;
            }

            try
            {
                // Patches of our own id left by an earlier session are removed
                // before re-applying.
                RemoveStaleOwnPatches(f, engine, o.Targets);
                // Stale patches are cleared before the forced failure is thrown, so a flagged test
                // run also exercises the cleanup.
                if (_gate.FailHarmony.Contains(f.Id))
                    throw new InvalidOperationException("forced by compat-test.flag");

                f.Apply(engine);

                // Verify our own patch actually exists in the engine's tables now.
                var missing = o.Targets.Where(t => !engine.Owners(t).Contains(_harmonyId)).ToList();
                if (missing.Count > 0)
                    throw new InvalidOperationException("patch not recorded on " +
                        string.Join(", ", missing.Select(HarmonyBinding.Describe).ToArray()));

                o.Engine = engine;
                // Only the shared public tier counts as normal; success on any other engine is
                // reported as a fallback.
                o.State = engine.Tier == EngineTier.SharedPublic
                    ? FeatureState.ActiveNormally
                    : FeatureState.ActiveViaFallback;
                // Engine and Strategy are set only on success, which is what Verify and Stop later
                // rely on to find engine-applied features.
                o.Strategy = label;
                _info(string.Format("{0} {1}: attempt {2} {3} - applied through {4}",
                    _prefix, f.Id, attempt, label, engine.Identity));
                return true;
            }
            catch (Exception e)
            {
                o.Reason = label + " failed: " + e.GetType().Name + ": " + e.Message;
                _warn(string.Format("{0} {1}: attempt {2} {3} - failed ({4}: {5}); its partial changes are removed",
                    _prefix, f.Id, attempt, label, e.GetType().Name, e.Message));
                // Remove's own failure is swallowed so the ladder can continue; the failure reason
                // recorded above is kept.
                try { f.Remove(engine); } catch { }
                return false;
            }
        }

        private void RemoveStaleOwnPatches(CompatFeature f, IHarmonyEngine engine, IReadOnlyList<MethodInfo> targets)
        {
            foreach (var t in targets)
            {
                // Only targets that already list our id are touched, so patches owned by other
                // mods on the same method are left alone.
                if (!engine.Owners(t).Contains(_harmonyId)) continue;
                foreach (var type in new[] { "Prefix", "Postfix" })
                {
                    // Both the Prefix and Postfix kinds are attempted independently, and the
                    // warning below is written even if either Unpatch threw.
                    try { engine.Unpatch(t, type); } catch { }
                }
                _warn(_prefix + " " + f.Id + ": removed stale " + _harmonyId + " patches left on " +
                    HarmonyBinding.Describe(t) + " by an earlier session");
            }
        }

        /// <summary>
        /// Re-checks every applied feature at a boundary (for example the city
        /// fully loaded) and disables any that a later change has put at risk.
        /// Read-only; never unpatches.
        /// </summary>
        public void Verify(string when)
        {
            foreach (var o in _outcomes)
            {
                // Features applied through the Harmony-free path have no Engine and are skipped,
                // so only engine patches are re-checked.
                if (o.State == FeatureState.Disabled || o.Engine == null) continue;
                try
                {
                    // The first check catches our patch disappearing. The second, run against a
                    // freshly read inventory, catches another engine patching the same code after
                    // Run.
                    var missing = o.Targets.Where(t => !o.Engine.Owners(t).Contains(_harmonyId)).ToList();
                    if (missing.Count > 0)
                    {
                        Interrupted(o, when, "its patch is no longer recorded on " +
                            string.Join(", ", missing.Select(HarmonyBinding.Describe).ToArray()));
                        // A missing patch already disables the feature, so the conflict check is
                        // not also run for it.
                        continue;
                    }
                    HarmonyBinding.Conflict other;
                    if (HarmonyBinding.FindConflict(o.Engine, o.Targets, HarmonyBinding.Inventory(), out other))
                    {
                        // Only name a later mod when exactly one was identified.
                        if (other.PatchingMods.Count == 1)
                            o.ConflictMod = ModAttribution.PlainName(other.PatchingMods[0]);
                        Interrupted(o, when, "another engine patched the same code after us, which replaces our patch: " + other.Detail);
                    }
                }
                catch (Exception e)
                {
                    _warn(_prefix + " " + o.Feature.Id + ": verification at " + when + " could not run (" + e.GetType().Name + ": " + e.Message + ")");
                }
            }
            // Notices are shown after all checks, so features interrupted here join the same batch
            // as those disabled during Run.
            if (_notices != null) _notices.ShowPending(when);
        }

        private void Interrupted(FeatureOutcome o, string when, string why)
        {
            // Engine and Direct are left as they are, so Stop still removes the patch or
            // registration of a feature disabled here.
            o.State = FeatureState.Disabled;
            o.Reason = why;
            _warn(_prefix + " " + o.Feature.Id + ": DISABLED at " + when + ": " + why + ". Core " +
                _modName + " and every other enhancement are unaffected.");
            QueueNotice(o);
        }

        /// <summary>
        /// Invokes each still-applied feature's <see cref="CompatFeature.OnCityReady"/>
        /// hook, then verifies the survivors.
        /// </summary>
        public void OnCityReady()
        {
            foreach (var o in _outcomes)
            {
                if (o.State == FeatureState.Disabled || o.Feature.OnCityReady == null) continue;
                try
                {
                    o.Feature.OnCityReady();
                }
                catch (Exception e)
                {
                    // A failing city-ready hook disables only that feature; the loop continues
                    // with the others before Verify runs.
                    Interrupted(o, "city ready", "the city-ready step failed (" + e.GetType().Name + ": " + e.Message + ")");
                }
            }
            Verify("city ready");
        }

        /// <summary>
        /// Removes every feature the way it was applied when the mod is
        /// disabled, failing closed: a remove that throws is reported and the
        /// patch is never assumed to be gone.
        /// </summary>
        public void Stop()
        {
            // Walking backwards removes the most recently applied feature first.
            for (int i = _outcomes.Count - 1; i >= 0; i--)
            {
                var o = _outcomes[i];
                try
                {
                    // Outcomes with neither Direct nor Engine set, such as features disabled
                    // during Run, take the continue branch and log nothing.
                    if (o.Direct)
                    {
                        if (o.Feature.RemoveWithoutHarmony != null) o.Feature.RemoveWithoutHarmony();
                    }
                    else if (o.Engine != null)
                    {
                        o.Feature.Remove(o.Engine);
                        // After Remove, any target still listing our id is reported rather than
                        // assumed clean; there is no retry.
                        var still = o.Targets.Where(t => o.Engine.Owners(t).Contains(_harmonyId)).ToList();
                        if (still.Count > 0)
                            _warn(_prefix + " " + o.Feature.Id + ": " + _harmonyId + " patches remain on " +
                                string.Join(", ", still.Select(HarmonyBinding.Describe).ToArray()) + " after removal");
                    }
                    else continue;
                    _info(_prefix + " " + o.Feature.Id + ": removed");
                }
                catch (Exception e)
                {
                    _warn(_prefix + " " + o.Feature.Id + ": removal error (" + e.GetType().Name + ": " + e.Message + ")");
                }
            }
            // Clearing the list makes any later Verify or OnCityReady a no-op. The notices'
            // once-per-session record lives in CompatNotices and is not reset here.
            _outcomes.Clear();
        }

        private void QueueNotice(FeatureOutcome o)
        {
            // Without a notice channel, the outcome records that fact so the final log line still
            // explains why no player notice appears.
            if (_notices == null) { o.Notice = "none (no notice channel)"; return; }
            o.Notice = _notices.Queue(o);
        }

        public static string Describe(FeatureState s)
        {
            switch (s)
            {
                case FeatureState.Disabled: return "DISABLED";
                case FeatureState.ActiveViaFallback: return "ACTIVE (fallback)";
                case FeatureState.ActiveNormally: return "ACTIVE (normal)";
                // Any other state, such as a feature that was never run, falls through to "not
                // run".
                default: return "not run";
            }
        }

        private static string SafeMvid(Assembly a)
        {
            // Reading the module version id is guarded, so the environment log line is still
            // written with "?" if it fails.
            try { return a.ManifestModule.ModuleVersionId.ToString(); } catch { return "?"; }
        }
    }
}
