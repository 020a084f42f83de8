/*
 * Holds the helpers of a bridge that lets mods register extra AI business types with the game.
 * PrivacyCheck scans output files for tokens taken from the local machine and the current save.
 * RegistrationValidator turns one provider registration into an ActiveRegistration: it loads and
 * checks the layouts, then builds AI templates by copying vanilla donor templates. ReleaseNotes
 * parses version strings into sortable keys to decide whether release-note lines are shown.
 * SaveStore reads string values from the current save's mod data under a fixed key prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BigAmbitions.Items;
using Blueprints;
using Helpers;

namespace BusinessBridge
{
    /// <summary>
    /// Builds a fresh token list on every scan, so the tokens reflect the machine, game folders and
    /// save that are current at the time of the call.
    /// </summary>
    internal static class PrivacyCheck
    {
        // Tokens that must not appear in any artifact that is shipped.
        private sealed class Forbidden
        {
            /// <summary>
            /// Becomes the start of each finding message; a category beginning with "privacy check"
            /// also marks the failure sentinel that Contains treats as found in every file.
            /// </summary>
            internal string Category;
            internal string Value;      // "" = the check itself could not be prepared
            /// <summary>
            /// When set, a match counts only if the characters on both sides of it are not letters
            /// or digits.
            /// </summary>
            internal bool WholeWord;
        }

        internal static List<string> ScanFiles(IEnumerable<string> paths)
        {
            List<Forbidden> tokens = Build();
            // The set keeps one entry per category and file name, so a token that occurs many
            // times, or is added in several spellings, is reported once.
            SortedSet<string> found = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string path in paths)
            {
                string text;
                // A file that cannot be read is reported as a finding rather than skipped, and
                // only the exception type name goes into the message.
                try { text = File.ReadAllText(path); }
                catch (Exception e) { found.Add("unreadable file (" + e.GetType().Name + ")"); continue; }
                foreach (Forbidden f in tokens)
                {
                    if (Contains(text, f)) found.Add(f.Category + " in " + Path.GetFileName(path));
                }
            }
            return new List<string>(found);
        }

        /// <summary>
        /// Everything runs in one try block, so a throw part-way keeps the tokens already added and
        /// appends the sentinel.
        /// </summary>
        private static List<Forbidden> Build()
        {
            List<Forbidden> list = new List<Forbidden>();

            // Absolute paths: the user profile, Documents, ModsLocal, the game
            // install and the workshop content folder.
            try
            {
                string persistent = UnityEngine.Application.persistentDataPath;
                string modsLocal = Path.Combine(persistent, "ModsLocal");
                // The parent of Unity's data folder, which is the game install folder.
                string gameParent = Directory.GetParent(UnityEngine.Application.dataPath)?.FullName;

                AddPath("absolute user profile path", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), list);
                AddPath("absolute Documents path", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), list);
                AddPath("absolute ModsLocal path", modsLocal, list);
                AddPath("absolute game path", gameParent, list);

                // Goes two levels above the game folder and appends the workshop content path to
                // it; if that lookup yields nothing, no workshop token is added.
                string steamCommon = Directory.GetParent(gameParent ?? string.Empty)?.Parent?.FullName;
                if (!string.IsNullOrEmpty(steamCommon))
                    AddPath("absolute Workshop path", Path.Combine(steamCommon, "workshop", "content", "1331550"), list);

                // Minimum length 3 with whole-word matching, so a user name of two letters adds no
                // token, and a three-letter name is not matched inside a longer word.
                Add("Windows user name", Environment.UserName, list, 3, true);
                Add("computer name", Environment.MachineName, list, 3, true);

                // Current save metadata.
                GameInstance current = SaveGameManager.Current;
                if (current != null)
                {
                    // Ids and seeds are matched as plain substrings but only from 8 characters up;
                    // shorter values add no token.
                    Add("raw character id", current.characterId, list, 8);
                    Add("raw save name", current.SaveGameName, list, 3, true);
                    Add("raw save seed", current.seed, list, 8);
                }

                // Character ids of the save folders present on disk.
                string savesRoot = Path.Combine(persistent, "SaveGames");
                // Each folder two levels below SaveGames is taken as a character id, so ids of
                // every save on disk are forbidden, not only the loaded one.
                if (Directory.Exists(savesRoot))
                    foreach (string tagDir in Directory.GetDirectories(savesRoot))
                        foreach (string slot in Directory.GetDirectories(tagDir))
                            Add("raw character id", Path.GetFileName(slot), list, 8);
            }
            catch (Exception e)
            {
                // A preparation that throws must not leave an empty token list:
                // report it as an unusable artifact, naming only the exception TYPE.
                list.Add(new Forbidden { Category = "privacy check could not be prepared (" + e.GetType().Name + ")", Value = "" });
            }

            return list;
        }

        /// <summary>
        /// Matching ignores case (ordinal) and reports true at the first occurrence that passes the
        /// whole-word rule.
        /// </summary>
        private static bool Contains(string text, Forbidden f)
        {
            // An empty value matches nothing, except for the preparation-failure sentinel, which
            // matches every file, so each scanned file is reported when the token list could not
            // be built.
            if (string.IsNullOrEmpty(f.Value)) return f.Category.StartsWith("privacy check", StringComparison.Ordinal);
            int i = text.IndexOf(f.Value, StringComparison.OrdinalIgnoreCase);
            while (i >= 0)
            {
                if (!f.WholeWord) return true;
                // The start and end of the text count as a space, so "pc1" matches at the very
                // start of "pc1 done" but not inside "pc12", where the following '2' is a digit.
                char before = i == 0 ? ' ' : text[i - 1];
                int end = i + f.Value.Length;
                char after = end >= text.Length ? ' ' : text[end];
                if (!char.IsLetterOrDigit(before) && !char.IsLetterOrDigit(after)) return true;
                // Searching again from i + 1 rather than from the end of the match also finds
                // occurrences that overlap a rejected one.
                i = text.IndexOf(f.Value, i + 1, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Null values and values shorter than minLength are ignored; every other call appends an
        /// entry, even one that is a duplicate.
        /// </summary>
        private static void Add(string category, string value, List<Forbidden> list, int minLength = 4, bool wholeWord = false)
        {
            if (string.IsNullOrEmpty(value) || value.Length < minLength) return;
            list.Add(new Forbidden { Category = category, Value = value, WholeWord = wholeWord });
        }

        // An absolute path appears in several spellings in the same artifact: the
        // .NET string and forward slashes from Unity. All are forbidden value by
        // value, independent of the surrounding escaping.
        private static void AddPath(string category, string value, List<Forbidden> list)
        {
            if (string.IsNullOrEmpty(value)) return;
            // Trailing separators are removed so that a folder path also matches when it is
            // followed by a separator and a file name.
            value = value.TrimEnd('\\', '/');
            Add(category, value, list);
            // For a path with no separators to swap, the same value is added up to three times;
            // the sorted set in ScanFiles reduces the resulting findings to one.
            Add(category, value.Replace('\\', '/'), list);
            Add(category, value.Replace('/', '\\'), list);
        }
    }
    /// <summary>
    /// The validated form of one registration; Layouts and Sizes are filled together, one entry
    /// each per accepted layout.
    /// </summary>
    internal sealed class ActiveRegistration
    {
        /// <summary>
        /// Provider id and business type name joined by '|'.
        /// </summary>
        public string Key;
        public string ProviderAssembly;
        public AiBusinessRegistration Source;
        public readonly List<BusinessLayoutSet> Layouts = new List<BusinessLayoutSet>();
        public readonly List<AiBusinessDefault> Templates = new List<AiBusinessDefault>();
        /// <summary>
        /// Each entry is "BuildingSize|BuildingVersion"; it rejects a second layout for the same
        /// size and version, and covers the special-rival sizes for corporate templates.
        /// </summary>
        public readonly List<string> Sizes = new List<string>();
        /// <summary>
        /// Warnings and per-template decisions; each one is also added to the caller's messages
        /// list.
        /// </summary>
        public readonly List<string> Notes = new List<string>();
    }

    internal static class RegistrationValidator
    {
        /// <summary>
        /// Loading is deferred: each source only runs when Build reaches it, and a null result must
        /// come with a problem text.
        /// </summary>
        private delegate BusinessLayoutSet LayoutLoader(out string problem);

        /// <summary>
        /// Pairs a display label for messages with the loader of one layout.
        /// </summary>
        private readonly struct LayoutSource
        {
            internal LayoutSource(string label, LayoutLoader load)
            {
                Label = label;
                Load = load;
            }

            internal string Label { get; }
            internal LayoutLoader Load { get; }
        }

        // Turns a provider's registration into a usable one. Never throws: every
        // problem is recorded in messages and returns null.
        internal static ActiveRegistration Build(AiBusinessRegistration r, string callerAssembly, HashSet<string> reservedBusinessNames, List<string> messages)
        {
            // Checks run in a fixed order and stop at the first failure, with one message per
            // failed registration; the business type must exist, allow player creation and have a
            // suitable building type before any layout is loaded.
            if (r == null) return Fail(messages, "registration is null", null);
            if (string.IsNullOrWhiteSpace(r.ProviderId)) return Fail(messages, "ProviderId is empty", null);
            if (string.IsNullOrWhiteSpace(r.BusinessTypeName)) return Fail(messages, "BusinessTypeName is empty", null);
            if (string.IsNullOrWhiteSpace(r.LayoutName)) return Fail(messages, "LayoutName is empty", null);

            BusinessType type = BusinessTypeHelper.GetData(r.BusinessTypeName);
            if (type == null) return Fail(messages, "business type " + r.BusinessTypeName + " is not registered (register the business type with the game before registering it with BusinessBridge)", null);
            if (!type.HasTag(BigAmbitions.Tags.TagRef.Businesstag.allowplayercreation)) return Fail(messages, "business type " + r.BusinessTypeName + " lacks ba:businesstag_allowplayercreation (vanilla AI ignores such layouts)", null);
            if (string.IsNullOrEmpty(type.suitableBuildingType)) return Fail(messages, "business type " + r.BusinessTypeName + " has no suitableBuildingType (the AI could never pick a building for it)", null);

            ActiveRegistration active = new ActiveRegistration { Key = r.ProviderId + "|" + r.BusinessTypeName, ProviderAssembly = callerAssembly, Source = r };

            List<LayoutSource> sources = LayoutSources(r);
            // An empty source list fails here, before any loader has run.
            if (sources.Count == 0) return Fail(messages, "no layouts: set LayoutFiles, LayoutContents, or both", null);

            foreach (LayoutSource source in sources)
            {
                string label = source.Label;
                // Any layout that cannot be loaded fails the whole registration; earlier layouts
                // that were accepted are discarded with it.
                BusinessLayoutSet set = source.Load(out string problem);
                if (set == null) return Fail(messages, problem, null);

                // Each layout must name exactly the registered business type and layout name,
                // compared case-sensitively.
                if (!string.Equals(set.BusinessType, r.BusinessTypeName, StringComparison.Ordinal))
                    return Fail(messages, label + ": BusinessType is " + set.BusinessType + ", expected " + r.BusinessTypeName, null);
                if (!string.Equals(set.LayoutName, r.LayoutName, StringComparison.Ordinal))
                    return Fail(messages, label + ": layout name '" + set.LayoutName + "' must equal LayoutName '" + r.LayoutName + "' (vanilla uses the layout's name)", null);
                if (string.IsNullOrEmpty(set.BuildingSize)) return Fail(messages, label + ": BuildingSize is empty", null);
                if (set.BuildingVersion <= 0) return Fail(messages, label + ": BuildingVersion is " + set.BuildingVersion + ", expected 1 or more", null);

                // Size and version form one key, so "x|1" and "x|2" are different sizes and may
                // both be present.
                string size = set.BuildingSize + "|" + set.BuildingVersion;
                if (active.Sizes.Contains(size)) return Fail(messages, label + ": a second layout for " + set.BuildingSize + " v" + set.BuildingVersion, null);

                // ValidateLayoutItems may change the set it checks, because it fills in missing
                // purchaser settings.
                string itemProblem = ValidateLayoutItems(set, type);
                if (itemProblem != null) return Fail(messages, label + ": " + itemProblem, null);

                // An unknown size is a warning, not an error: a mod may ship a
                // building that is authored but not yet in this city.
                string sizeProblem = ValidateSizeExists(set, type.suitableBuildingType);
                if (sizeProblem != null) Note(active, messages, Short(label) + ": " + sizeProblem);

                // Only a layout that passed all the checks adds its size and is kept.
                active.Sizes.Add(size);
                active.Layouts.Add(set);
            }

            // Templates are checked only after all layouts pass, so a registration with bad
            // layouts reports the layout problem first.
            if (r.Templates == null || r.Templates.Count == 0) return Fail(messages, "no Templates", null);
            if (string.IsNullOrWhiteSpace(r.TemplateDonorBusinessType)) return Fail(messages, "TemplateDonorBusinessType is empty", null);

            BusinessType donor = BusinessTypeHelper.GetData(r.TemplateDonorBusinessType);
            if (donor == null) return Fail(messages, "donor business type " + r.TemplateDonorBusinessType + " does not exist in this game build", null);

            // Donor templates of the donor type, EXCLUDING templates built by
            // this mod. Donors are copied round-robin.
            List<AiBusinessDefault> donors = (CompetitionHelper.GetBusinessDefaultsByType(r.TemplateDonorBusinessType) ?? Array.Empty<AiBusinessDefault>())
                .Where(d => d != null && !TemplateFactory.IsBridgeTemplate(d))
                .OrderBy(d => d.businessName, StringComparer.Ordinal)
                .ToList();
            // The donor list is sorted by name, so the same donor is chosen for the same template
            // position on every run.
            if (donors.Count == 0) return Fail(messages, "donor type " + r.TemplateDonorBusinessType + " has no vanilla AI templates", null);

            // Worked out once per registration from the loaded buildings; an empty list means no
            // corporate template can be dropped for missing sizes.
            List<string> specialSizes = SpecialRivalSizes(type.suitableBuildingType);
            // Tracks names within this registration only; names used by the game or by other
            // registrations come from reservedBusinessNames, which this method reads but never
            // changes.
            HashSet<string> seenNames = new HashSet<string>(StringComparer.Ordinal);
            // Keeps a separate round-robin counter for each kind ("corporate", "Wholesale",
            // "Import").
            Dictionary<string, int> donorIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            // Counts the templates actually built; dropped templates do not advance it.
            int created = 0;
            foreach (AiBusinessTemplate spec in r.Templates)
            {
                if (spec == null || string.IsNullOrWhiteSpace(spec.BusinessName))
                {
                    Note(active, messages, "a template without BusinessName was dropped");
                    continue;
                }
                // HashSet.Add returns false for a repeat, so the first template with a given name
                // is kept and every later one is dropped.
                if (!seenNames.Add(spec.BusinessName))
                {
                    Note(active, messages, "duplicate template name '" + spec.BusinessName + "' dropped (this registration lists it twice)");
                    continue;
                }
                // Vanilla finds templates by NAME alone, so a name already used by
                // the game or by another registration must not be used again.
                if (reservedBusinessNames != null && reservedBusinessNames.Contains(spec.BusinessName))
                {
                    Note(active, messages, "template '" + spec.BusinessName + "' dropped: that AI business name is already used by the game or by another registration (vanilla looks templates up by name, so names must be unique)");
                    continue;
                }

                bool corporate = !string.IsNullOrEmpty(spec.CorporationRivalId);
                // A non-empty CorporationRivalId makes the template corporate, and then its goods
                // source is not checked.
                if (corporate)
                {
                    // Every special-rival size must have a layout; with sizes "a|1" and "b|1" and
                    // only "a|1" covered, "b|1" is missing and the template is dropped.
                    List<string> missing = specialSizes.Where(s => !active.Sizes.Contains(s)).ToList();
                    if (missing.Count > 0)
                    {
                        // A layout-less corporate template would make the game's own
                        // rival-location settings throw.
                        Note(active, messages, "corporate template '" + spec.BusinessName + "' dropped: special rivals (including rival low-demand defense, which ignores layout size) can use " + string.Join(", ", specialSizes.Select(Pretty)) + " but layouts cover only " + string.Join(", ", active.Sizes.Select(Pretty)));
                        continue;
                    }
                }
                else if (spec.GoodsSource != AiBusinessGoodsSource.Wholesale && spec.GoodsSource != AiBusinessGoodsSource.Import)
                {
                    // Only the import and wholesale goods sources are supported.
                    Note(active, messages, "template '" + spec.BusinessName + "' dropped: unsupported goods source " + spec.GoodsSource + " (use Import or Wholesale)");
                    // A dropped template only adds a note; the registration fails only if no
                    // template at all is left.
                    continue;
                }

                string kind = corporate ? "corporate" : spec.GoodsSource.ToString();
                // Corporate templates copy from corporate donors; other templates copy from
                // non-corporate donors with the same goods source.
                List<AiBusinessDefault> pool = donors.Where(d => corporate ? !string.IsNullOrEmpty(d.corporationRivalId) : string.IsNullOrEmpty(d.corporationRivalId) && d.goodsSource == spec.GoodsSource).ToList();
                if (pool.Count == 0)
                {
                    Note(active, messages, "template '" + spec.BusinessName + "' dropped: donor type " + r.TemplateDonorBusinessType + " has no " + kind + " template to copy structure from");
                    continue;
                }
                // A missing kind starts at 0. With two Wholesale donors, the first three Wholesale
                // templates use indices 0 % 2, 1 % 2 and 2 % 2, which gives donors 0, 1 and then 0
                // again.
                donorIndex.TryGetValue(kind, out int counter);
                donorIndex[kind] = counter + 1;

                AiBusinessDefault donorTemplate = pool[counter % pool.Count];
                // Passes the running count (0, 1, 2 …) of templates built so far, and only then
                // increments it.
                active.Templates.Add(TemplateFactory.Create(r.BusinessTypeName, r.LayoutName, spec, donorTemplate, type, created++));
                Note(active, messages, "template '" + spec.BusinessName + "' (" + kind + ") built from vanilla donor '" + donorTemplate.businessName + "'");
            }
            // The partial registration is passed so that Fail destroys any templates it holds.
            if (active.Templates.Count == 0) return Fail(messages, "no usable templates", active);

            return active;
        }

        // One source per layout file and per inline layout content.
        private static List<LayoutSource> LayoutSources(AiBusinessRegistration r)
        {
            // File sources come before inline contents, and each keeps the order of its list; a
            // null list adds no sources.
            List<LayoutSource> sources = new List<LayoutSource>();
            foreach (string path in r.LayoutFiles ?? Enumerable.Empty<string>())
            {
                // A null path still gets a source, with a placeholder label, and its problem text
                // is whatever LayoutStore.Load reports for it.
                sources.Add(new LayoutSource(path ?? "(null layout file)", delegate(out string problem) { return LayoutStore.Load(path, out problem); }));
            }
            foreach (AiBusinessLayout content in r.LayoutContents ?? Enumerable.Empty<AiBusinessLayout>())
            {
                // A null content entry gets a loader that always fails, so the registration fails
                // with a clear message and not a null dereference.
                if (content == null) { sources.Add(new LayoutSource("(null entry in LayoutContents)", NullContent)); continue; }
                sources.Add(new LayoutSource("content '" + content.Name + "'", delegate(out string problem) { return LayoutStore.LoadContent(content.Name, content.Json, out problem); }));
            }
            return sources;
        }

        private static BusinessLayoutSet NullContent(out string problem)
        {
            problem = "LayoutContents contains a null entry";
            return null;
        }

        // Checks the layout's items and names the item or product that fails.
        private static string ValidateLayoutItems(BusinessLayoutSet set, BusinessType type)
        {
            // Returns null when the layout is usable; otherwise returns the first problem found,
            // in item order.
            if (set.Items == null || set.Items.Count == 0) return "no items";

            int goodsShelves = 0;
            foreach (BusinessLayoutSets.Item item in set.Items)
            {
                // The item name is looked up with the same second argument (true) as the product
                // lookup below.
                if (string.IsNullOrEmpty(item.itemName) || ItemsGetter.GetByName(item.itemName, true) == null)
                    return "unknown item " + item.itemName;
                // A missing purchaser settings object is replaced with a default one, which keeps
                // later reads from getting null.
                if (item.playerItemPurchaserSettings == null) item.playerItemPurchaserSettings = new PlayerItemPurchaserSettings();

                PlayerItemPurchaserSettings purchaser = item.playerItemPurchaserSettings;
                // Shelves that are disabled or that name no product are skipped and do not count
                // toward goodsShelves.
                if (!purchaser.enabled || string.IsNullOrEmpty(purchaser.itemName)) continue;

                BigAmbitions.Items.Item targetItem = ItemsGetter.GetByName(purchaser.itemName, true);
                if (targetItem == null) return "unknown product " + purchaser.itemName;
                // Only products of Goods or Raw type count as sellable; other enabled purchasers
                // pass without being counted.
                if ((targetItem.type & (BigAmbitions.Items.ItemType.Goods | BigAmbitions.Items.ItemType.Raw)) != 0)
                {
                    // A primary product must be demanded by customers.
                    if (type.IsPrimaryProduct(purchaser.itemName) && !targetItem.isADemandedProduct)
                        return "primary product " + purchaser.itemName + " is not a demanded product (new-game generation would throw)";
                    goodsShelves++;
                }
            }
            // Reached only when no item failed, so a layout with valid items still fails if none
            // of them sells goods or raw products.
            if (goodsShelves == 0) return "no shelf sells a product (an AI store would sell nothing)";

            return null;
        }

        /// <summary>
        /// Returns a warning text or null, and never throws: a missing building list, an empty one,
        /// or any exception all give null.
        /// </summary>
        private static string ValidateSizeExists(BusinessLayoutSet set, string buildingType)
        {
            // Not worth failing on: a mod may ship a building that is authored
            // but not yet in this city. Without any loaded buildings there is
            // nothing to compare against.
            try
            {
                List<Buildings.Building> all = BuildingHelper.allBuildings;
                if (all == null || all.Count == 0) return null;
                // A building matches only when type, size and version all agree.
                int matched = all.Count(b => b != null && b.BuildingType == buildingType && b.BuildingSize == set.BuildingSize && b.BuildingVersion == set.BuildingVersion);
                return matched > 0 ? null : "no building of type " + buildingType + " has size " + set.BuildingSize + " v" + set.BuildingVersion + " in this city, so the AI can never use this layout";
            }
            catch { return null; }
        }

        // Sizes of the type's buildings that special rivals may operate in, by
        // the game's own rule. A corporate template using an uncovered size would
        // make the game's own settings throw. With no buildings loaded there are no such sizes.
        private static List<string> SpecialRivalSizes(string buildingType)
        {
            // Size and version are joined with '|' to de-duplicate, then split again for the
            // special-rival test; the result is sorted ordinally.
            return (BuildingHelper.allBuildings ?? new List<Buildings.Building>())
                .Where(b => b != null && b.BuildingType == buildingType)
                .Select(b => b.BuildingSize + "|" + b.BuildingVersion)
                .Distinct()
                .Where(s => { string[] p = s.Split('|'); return BigAmbitions.Rivals.RivalsHelper.IsBuildingSuitableForSpecialRival(buildingType, new BuildingSizeInfo(p[0], int.Parse(p[1]))); })
                .OrderBy(s => s, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Shows a "size|version" key in short form: the text after the last '_' of the size,
        /// upper-cased, followed by the version, so "x_small|2" becomes "SMALL2".
        /// </summary>
        private static string Pretty(string size)
        {
            string[] p = size.Split('|');
            return p[0].Substring(p[0].LastIndexOf('_') + 1).ToUpperInvariant() + p[1];
        }

        private static string Short(string path)
        {
            // Labels of inline contents contain no path separators and so come back as they are;
            // if the call throws, the label is returned unchanged.
            try { return Path.GetFileName(path); } catch { return path; }
        }

        /// <summary>
        /// Writes the message to both lists, so the caller sees every note even when the
        /// registration later fails.
        /// </summary>
        private static void Note(ActiveRegistration active, List<string> messages, string message)
        {
            active.Notes.Add(message);
            messages.Add(message);
        }

        /// <summary>
        /// Always returns null, so callers can write return Fail(...); any templates already held
        /// by the partial registration are destroyed first.
        /// </summary>
        private static ActiveRegistration Fail(List<string> messages, string message, ActiveRegistration partial = null)
        {
            messages.Add(message);
            if (partial != null)
                foreach (AiBusinessDefault template in partial.Templates)
                    TemplateFactory.Destroy(template);
            return null;
        }
    }
    /// <summary>
    /// Release notes are stored as a version and a number of lines; the text itself is looked up by
    /// key.
    /// </summary>
    internal sealed class ReleaseNote
    {
        public readonly string Version;
        public readonly int LineCount;

        public ReleaseNote(string version, int lineCount)
        {
            Version = version;
            LineCount = lineCount;
        }

        public string LineKey(int number) { return "businessbridge_whatsnew_" + Version.Replace('.', '_').Replace('-', '_') + "_" + number.ToString(CultureInfo.InvariantCulture); }
    }

    internal static class ReleaseNotes
    {
        /// <summary>
        /// Release notes exist only for the versions listed here; For returns null for any other
        /// version.
        /// </summary>
        public static readonly ReleaseNote[] All = new ReleaseNote[]
        {
            new ReleaseNote("0.1.0-beta.5", 5)
        };

        /// <summary>
        /// Needs an exact, case-sensitive version match.
        /// </summary>
        public static ReleaseNote For(string version)
        {
            foreach (ReleaseNote note in All) if (string.Equals(note.Version, version, StringComparison.Ordinal)) return note;
            return null;
        }

        /// <summary>
        /// MAJOR.MINOR.PATCH with an optional -alpha.N / -beta.N / -rc.N suffix only.
        /// No build metadata, which cannot be compared. Unknown syntax -> false, and
        /// the caller shows nothing: otherwise the same text would reappear after
        /// every restart.
        /// </summary>
        public static bool TryParse(string version, out long key)
        {
            key = 0;
            if (string.IsNullOrEmpty(version)) return false;

            // Only the first '-' splits the core from the pre-release part, so "1.2.3-beta.1-x"
            // makes the pre-release part "beta.1-x", which then fails to parse.
            string core = version, pre = null;
            int dash = version.IndexOf('-');
            if (dash >= 0) { core = version.Substring(0, dash); pre = version.Substring(dash + 1); }

            string[] numbers = core.Split('.');
            if (numbers.Length != 3) return false;
            long value = 0;
            // Each part is 0 to 999, so the core becomes a base-1000 number: "0.1.0" gives ((0 *
            // 1000 + 1) * 1000) + 0 = 1000.
            foreach (string part in numbers) { if (!Plain(part, out int n)) return false; value = value * 1000 + n; }

            // A release (3) sorts above any pre-release (0-2) of the same core.
            int channel = 3, preNumber = 0;
            if (pre != null)
            {
                string[] bits = pre.Split('.');
                // The suffix must be exactly a name and a number, so "beta" and "beta.1.2" are
                // both rejected.
                if (bits.Length != 2 || !Plain(bits[1], out preNumber)) return false;
                switch (bits[0])
                {
                    case "alpha": channel = 0; break;
                    case "beta": channel = 1; break;
                    case "rc": channel = 2; break;
                    default: return false;
                }
            }

            // The core is multiplied by 4000, and channel * 1000 + preNumber stays below 4000, so
            // the core always decides first. "0.1.0-beta.5" gives (1000 * 4 + 1) * 1000 + 5 =
            // 4001005, and "0.1.0" gives 4003000.
            key = ((value * 4) + channel) * 1000 + preNumber;
            return true;
        }

        /// <summary>
        /// Accepts one to three ASCII digits and nothing else, so "007" reads as 7, while "1000",
        /// "+1" and "" are rejected.
        /// </summary>
        private static bool Plain(string text, out int value)
        {
            value = 0;
            if (text.Length == 0 || text.Length > 3) return false;
            foreach (char c in text) if (c < '0' || c > '9') return false;
            value = int.Parse(text, CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>What to show for this startup: null unless THIS session upgraded here.</summary>
        public static ReleaseNote Pending(string seen, string current, bool acknowledgedThisSession)
        {
            if (acknowledgedThisSession) return null;
            // An unparseable current version shows nothing, even if a note exists for it.
            if (!TryParse(current, out long currentKey)) return null;
            ReleaseNote note = For(current);
            if (note == null || note.LineCount <= 0) return null;      // Silent upgrade is allowed.
            // No seen version, or one that does not parse, counts as an upgrade and shows the
            // note.
            if (string.IsNullOrEmpty(seen) || !TryParse(seen, out long seenKey)) return note;       // Updating from an old version.
            // Compares parsed keys, so a seen "0.1.0-beta.4" (4001004) below a current
            // "0.1.0-beta.5" (4001005) shows the note.
            return seenKey < currentKey ? note : null;                  // Older (a downgrade) or equal.
        }

        /// <summary>
        /// Calls the given lookup once for each key from 1 to LineCount, in order, and returns
        /// whatever it gives back.
        /// </summary>
        public static List<string> Lines(ReleaseNote note, Func<string, string> text)
        {
            List<string> lines = new List<string>();
            for (int i = 1; i <= note.LineCount; i++) lines.Add(text(note.LineKey(i)));
            return lines;
        }
    }

    /// <summary>
    /// All keys share a versioned prefix, which separates this mod's entries from any other entries
    /// in the save's modData.
    /// </summary>
    internal static class SaveStore
    {
        public const string Prefix = "BusinessBridge.v1.";
        /// <summary>
        /// Resolves to "BusinessBridge.v1.whatsnew_seen".
        /// </summary>
        public const string WhatsNewSeenKey = Prefix + "whatsnew_seen";

        /// <summary>
        /// A null dictionary and a missing key both give null.
        /// </summary>
        public static string Read(IDictionary<string, string> data, string key)
        {
            return data == null || !data.TryGetValue(key, out string value) ? null : value;
        }

        /// <summary>
        /// Returns null when no save is loaded.
        /// </summary>
        public static Dictionary<string, string> Current() { return SaveGameManager.Current?.modData; }
    }
}
