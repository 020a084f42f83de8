/*
 * Adds one custom page group to the game's Help window by reflecting into HelpSystem's private
 * category list, its LoadCategories method and its ReloadHelpStructure method. There are two
 * paths. Start has a caller-supplied patcher attach HelpStructurePostfix to ReloadHelpStructure,
 * so the group is re-added after each reload. StartDirect applies no patch: it injects into the
 * live window, re-injects after language changes, and relies on RefreshDirect at city ready. Both
 * paths first call Resolve, which fills the static delegates and fields that Inject, EnsureDirect
 * and Stop share. Stop removes the group, reloads the categories, unsubscribes, unpatches only in
 * postfix mode and clears that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.UI.Extensions.HelpSystem;

namespace GarriLix.Help
{
    /// <summary>
    /// A page group to show in the game's Help window.
    /// </summary>
    internal sealed class GarriLixHelpCategory
    {
        /// <summary>Locale key of the page group's header text.</summary>
        public string CategoryKey;

        /// <summary>The pages' slugs, in window order.</summary>
        public string[] PageSlugs;
    }

    /// <summary>
    /// Adds a page group to the Help window's private category list. Postfix mode re-adds it after every
    /// ReloadHelpStructure call; direct mode adds it to the live window and again after every language change.
    /// </summary>
    internal static class GarriLixHelpRegistration
    {
        /// <summary>
        /// Current holds the path that was started. It returns to Off after Stop or after Start
        /// fails.
        /// </summary>
        internal enum Mode
        {
            Off,
            Postfix,
            Direct
        }

        /// <summary>
        /// Stop passes this to the unpatch callback to name the kind of patch to remove.
        /// </summary>
        internal const string PatchType = "Postfix";
        /// <summary>
        /// Must equal the postfix method's name, because Start finds the method by this string.
        /// </summary>
        private const string PostfixName = "HelpStructurePostfix";

        /// <summary>
        /// Set by Resolve and read by IsOurs and Inject. Stop sets it to null, and after that
        /// IsOurs matches nothing.
        /// </summary>
        private static GarriLixHelpCategory s_category;
        private static Func<HelpSystem, List<HelpStructureGroupEntry>> s_categoriesOf;
        private static Action<HelpSystem> s_loadCategories;
        private static Action<string> s_warn;
        private static MethodInfo s_target;
        private static FieldInfo s_isInitialized;
        private static Action s_languageHandler;
        /// <summary>
        /// Gates the postfix and the language handler. Stop clears it first, so callbacks that fire
        /// during teardown do nothing.
        /// </summary>
        private static bool s_active;
        /// <summary>
        /// True only while Inject runs LoadCategories. If that work reaches the postfix, it returns
        /// instead of injecting again.
        /// </summary>
        private static bool s_reentrant;

        internal static Mode Current { get; private set; }

        /// <summary>
        /// The game's ReloadHelpStructure, looked up by name, return type and parameter count so that a game
        /// update that renames or re-types it disables the feature instead of breaking the window.
        /// </summary>
        internal static MethodInfo ResolveStructureReloadTarget()
        {
            try
            {
                // DeclaredOnly limits the search to methods declared on HelpSystem itself.
                // FirstOrDefault yields null when no method matches all three checks.
                return typeof(HelpSystem)
                    .GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == "ReloadHelpStructure" && m.ReturnType == typeof(void)
                        && m.GetParameters().Length == 0);
            }
            catch
            {
                // A reflection failure is treated like a missing method, so callers only need to
                // check for null.
                return null;
            }
        }

        /// <summary>Resolved by Start through its name; the public void(HelpSystem) postfix signature.</summary>
        public static void HelpStructurePostfix(HelpSystem __instance)
        {
            // Besides the active and mode checks, this also makes the postfix a no-op after Stop,
            // even if the patch was not removed.
            if (!s_active || Current != Mode.Postfix || s_reentrant || __instance == null)
            {
                return;
            }
            try
            {
                // Inject deletes any earlier copy before adding, so each reload leaves exactly one
                // entry.
                Inject(__instance, true);
            }
            catch (Exception e)
            {
                // Copied to a local because Stop can set s_warn to null at any time.
                var warn = s_warn;
                if (warn != null)
                {
                    warn("could not add the help entry (" + e.GetType().Name + ": " + e.Message + ")");
                }
            }
        }

        /// <param name="patchPostfix">applies the given postfix to the given target method</param>
        internal static bool Start(GarriLixHelpCategory category, Action<MethodInfo, MethodInfo> patchPostfix,
            Action<string> warn, out string detail)
        {
            try
            {
                if (patchPostfix == null)
                {
                    detail = "no Harmony engine";
                    return false;
                }
                // Passing false means _isInitialized is not required here; only the direct path
                // reads it.
                if (!Resolve(category, warn, false, out detail))
                {
                    return false;
                }
                var postfix = typeof(GarriLixHelpRegistration).GetMethod(PostfixName,
                    BindingFlags.Static | BindingFlags.Public);
                if (postfix == null)
                {
                    detail = "the postfix method could not be resolved";
                    return false;
                }
                // Current is set before patching, and s_active only after patching succeeds. A
                // reload that runs while the patch is being applied is therefore ignored.
                Current = Mode.Postfix;
                patchPostfix(s_target, postfix);
                s_active = true;
                // A window that already exists built its list before the patch, so the group is
                // injected into it now.
                var live = InstanceBehavior<HelpSystem>.Instance;
                if (live != null)
                {
                    Inject(live, true);
                }
                detail = "category '" + category.CategoryKey + "' with " + category.PageSlugs.Length
                    + " page(s), re-added by a postfix on every structure reload";
                return true;
            }
            catch (Exception e)
            {
                detail = e.GetType().Name + ": " + e.Message;
                s_active = false;
                // On any exception the mode returns to Off, so the postfix stays inert.
                Current = Mode.Off;
                return false;
            }
        }

        /// <summary>
        /// The no-patch mode: the same private rebuild on a window that already exists, plus language
        /// refreshes. Throws with the reason if the game's shape (method names, field name, field type) has
        /// moved, so the caller can log it exactly once.
        /// </summary>
        internal static string StartDirect(GarriLixHelpCategory category, Action<string> warn)
        {
            string detail;
            // Passing true requires _isInitialized, because EnsureDirect and the language handler
            // read it.
            if (!Resolve(category, warn, true, out detail))
            {
                // Failure throws here rather than returning false, so the caller receives the
                // reason as an exception.
                throw new InvalidOperationException(detail);
            }
            Current = Mode.Direct;
            s_active = true;
            SubscribeLanguageHandlerLast();
            var live = InstanceBehavior<HelpSystem>.Instance;
            // When there is no window yet, the entry is added later, when RefreshDirect runs.
            var refreshed = live != null && EnsureDirect(live);
            return "category '" + category.CategoryKey + "' with " + category.PageSlugs.Length
                + " page(s) registered without a patch; "
                + (refreshed ? "entry added now" : "entry added when the Help window exists (checked again at city ready)")
                + "; re-added after language changes; the developer console command ReloadHelp drops it until the next city load";
        }

        /// <summary>Re-add if missing, after the game may have rebuilt its list; never before the live window exists or after Stop.</summary>
        internal static string RefreshDirect()
        {
            if (Current != Mode.Direct || !s_active)
            {
                return "not in direct mode";
            }
            // Re-subscribing on every refresh keeps this handler the last subscriber, so it runs
            // after the others.
            SubscribeLanguageHandlerLast();
            var live = InstanceBehavior<HelpSystem>.Instance;
            if (live == null)
            {
                throw new InvalidOperationException("the game's Help window does not exist at city ready");
            }
            if (!EnsureDirect(live))
            {
                throw new InvalidOperationException("the Help structure could not be initialized");
            }
            return "entry present";
        }

        private static bool EnsureDirect(HelpSystem live)
        {
            // If the window has not built its structure yet, ReloadHelpStructure is invoked
            // through reflection. If the flag is still false afterwards, this reports failure.
            if (!(bool)s_isInitialized.GetValue(live))
            {
                s_target.Invoke(live, null);
                if (!(bool)s_isInitialized.GetValue(live))
                {
                    return false;
                }
            }
            var categories = s_categoriesOf(live);
            if (categories == null)
            {
                return false;
            }
            // Injects only when the group is missing, which avoids an extra LoadCategories call
            // when the entry is already there.
            if (!categories.Exists(IsOurs))
            {
                Inject(live, true);
            }
            return true;
        }

        private static void OnLanguageChangedDirect()
        {
            if (!s_active || Current != Mode.Direct)
            {
                return;
            }
            try
            {
                var live = InstanceBehavior<HelpSystem>.Instance;
                // Skipped while the window is uninitialized; RefreshDirect covers that case later.
                if (live != null && (bool)s_isInitialized.GetValue(live))
                {
                    Inject(live, true);
                }
                // Re-subscribing after handling the event keeps this handler last among the
                // subscribers.
                SubscribeLanguageHandlerLast();
            }
            catch (Exception e)
            {
                var warn = s_warn;
                if (warn != null)
                {
                    warn("could not re-add the help entry after a language change (" + e.GetType().Name + ": " + e.Message + ")");
                }
            }
        }

        /// <summary>Unsubscribe first so there is exactly one handler and it is the most recent subscriber.</summary>
        private static void SubscribeLanguageHandlerLast()
        {
            if (s_languageHandler == null)
            {
                s_languageHandler = OnLanguageChangedDirect;
            }
            // Removing a handler that was never added does nothing. Removing it and then adding it
            // leaves exactly one copy, placed at the end, and a multicast delegate invokes its
            // handlers in subscription order.
            Localizor.LocalizorManager.OnLanguageChanged -= s_languageHandler;
            Localizor.LocalizorManager.OnLanguageChanged += s_languageHandler;
        }

        private static bool Resolve(GarriLixHelpCategory category, Action<string> warn,
            bool requireInitFlag, out string detail)
        {
            detail = null;
            if (category == null || string.IsNullOrEmpty(category.CategoryKey))
            {
                // Both the category key and at least one page slug are required, because IsOurs
                // and Inject depend on them.
                detail = "no category key";
                return false;
            }
            if (category.PageSlugs == null || category.PageSlugs.Length == 0)
            {
                detail = "no pages";
                return false;
            }
            var target = ResolveStructureReloadTarget();
            if (target == null)
            {
                detail = "HelpSystem.ReloadHelpStructure() not found on this game build";
                return false;
            }
            var categoriesField = typeof(HelpSystem).GetField("_categories",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // The type must match exactly, because s_categoriesOf casts the field's value to this
            // list type.
            if (categoriesField == null || categoriesField.FieldType != typeof(List<HelpStructureGroupEntry>))
            {
                detail = "HelpSystem._categories not found";
                return false;
            }
            var load = typeof(HelpSystem).GetMethod("LoadCategories",
                BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (load == null)
            {
                detail = "HelpSystem.LoadCategories() not found";
                return false;
            }
            // Looked up on both paths but only required in direct mode. In postfix mode a null
            // value can be stored, and nothing in that path reads it.
            FieldInfo initField = typeof(HelpSystem).GetField("_isInitialized",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (requireInitFlag)
            {
                if (initField == null || initField.FieldType != typeof(bool))
                {
                    detail = "HelpSystem._isInitialized not found";
                    return false;
                }
            }
            s_target = target;
            s_isInitialized = initField;
            // The lambdas capture the resolved members, so later calls do not search by name
            // again.
            s_categoriesOf = instance => (List<HelpStructureGroupEntry>)categoriesField.GetValue(instance);
            s_loadCategories = instance => load.Invoke(instance, null);
            s_warn = warn;
            s_category = category;
            return true;
        }

        internal static void Stop(Action<MethodInfo, string> unpatch)
        {
            // The mode is captured before it is reset, so the unpatch decision uses the path that
            // was actually started.
            var mode = Current;
            s_active = false;
            Current = Mode.Off;
            try
            {
                // Drop our group from the live window and reload its categories.
                var live = InstanceBehavior<HelpSystem>.Instance;
                if (live != null && s_categoriesOf != null)
                {
                    var categories = s_categoriesOf(live);
                    // The categories are reloaded only when our group was actually found and
                    // removed.
                    if (categories != null && categories.RemoveAll(IsOurs) > 0)
                    {
                        var reload = s_loadCategories;
                        if (reload != null)
                        {
                            reload(live);
                        }
                    }
                }
            }
            catch
            {
            }
            // Each teardown step has its own empty catch, so a failure in one step never skips the
            // steps after it or the clearing of state.
            try
            {
                if (s_languageHandler != null)
                {
                    Localizor.LocalizorManager.OnLanguageChanged -= s_languageHandler;
                }
            }
            catch
            {
            }
            try
            {
                // Direct mode never applied a patch, so it has nothing to unpatch.
                if (mode == Mode.Postfix && unpatch != null && s_target != null)
                {
                    unpatch(s_target, PatchType);
                }
            }
            catch
            {
            }
            // The clearing happens after the removal above, because that removal needs
            // s_categoriesOf and IsOurs needs s_category.
            s_categoriesOf = null;
            s_loadCategories = null;
            s_warn = null;
            s_category = null;
            s_target = null;
            s_isInitialized = null;
        }

        private static void Inject(HelpSystem instance, bool reload)
        {
            var categories = s_categoriesOf == null ? null : s_categoriesOf(instance);
            // Returns without changes after Stop or before Resolve has run.
            if (categories == null || s_category == null)
            {
                return;
            }
            // Removes every group whose key matches, including one the game itself might hold with
            // the same key, so exactly one copy remains.
            categories.RemoveAll(IsOurs);
            // Each slug serves as both the page slug and its locale key prefix. For example, slug
            // "intro" gives Slug "intro" and PageLocalizorKeyPrefix "intro".
            categories.Add(new HelpStructureGroupEntry
            {
                CategoryLocalizorKey = s_category.CategoryKey,
                Pages = s_category.PageSlugs
                    .Select(slug => new HelpStructurePageEntry { Slug = slug, PageLocalizorKeyPrefix = slug })
                    .ToList()
            });
            // With reload false, only the list is changed and LoadCategories is not called.
            if (!reload)
            {
                return;
            }
            // The finally block clears the flag even when LoadCategories throws, so a failed load
            // cannot leave the postfix permanently disabled.
            s_reentrant = true;
            try
            {
                var load = s_loadCategories;
                if (load != null)
                {
                    load(instance);
                }
            }
            finally
            {
                s_reentrant = false;
            }
        }

        private static bool IsOurs(HelpStructureGroupEntry entry)
        {
            // Matches groups by an ordinal comparison of the category key. It returns false for
            // null entries and whenever no category is set.
            return entry != null && s_category != null
                && string.Equals(entry.CategoryLocalizorKey, s_category.CategoryKey, StringComparison.Ordinal);
        }
    }
}
