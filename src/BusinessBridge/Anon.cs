/*
 * Redacts machine-specific text before it is logged, and turns personal names into short salted
 * hash tokens. Init runs once, lazily from Text, and fills in the root list, the user and machine
 * names and the salt. The roots are sorted longest first, so a root lying inside another is
 * replaced before the shorter one can consume its prefix. Text rewrites each root in both its
 * backslash and forward-slash spelling, then the user and machine names, all matched
 * case-insensitively. Token hashes the salt, prefix and raw value, and caches the result per
 * prefix and value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace BusinessBridge
{
    /// <summary>
    /// Log anonymisation. Redacts machine identity by replacing well-known local roots
    /// with short tokens (%MODSLOCAL%, %WORKSHOP%, %GAME%, %USERPROFILE%, %DOCUMENTS%),
    /// longest root first, then the user name (%USER%) and the machine name (%MACHINE%).
    /// Also derives stable opaque tokens for names from a salt persisted next to the
    /// game's data.
    /// </summary>
    internal static class Anon
    {
        private const string SaltFileName = "anon-salt.txt";

        private static readonly List<KeyValuePair<string, string>> Roots = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Keyed by prefix, a NUL separator and the raw value. Entries are never evicted, so each
        /// distinct name is hashed once per process.
        /// </summary>
        private static readonly Dictionary<string, string> TokenCache = new Dictionary<string, string>(StringComparer.Ordinal);
        private static string _userName;
        private static string _machineName;
        private static string _salt;
        private static bool _ready;
        internal static void Init()
        {
            if (_ready) return;
            // Set before any work, so a failure partway leaves the remaining fields null and is
            // not retried; Text then uses whatever roots were already added.
            _ready = true;
            try
            {
                string persistent = SafePath(() => Application.persistentDataPath);
                string gameRoot = SafePath(() => Directory.GetParent(Application.dataPath)?.FullName);
                AddRoot(Combine(persistent, "ModsLocal"), "%MODSLOCAL%");
                AddRoot(WorkshopRoot(gameRoot), "%WORKSHOP%");
                AddRoot(gameRoot, "%GAME%");
                AddRoot(SafePath(() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)), "%USERPROFILE%");
                AddRoot(SafePath(() => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)), "%DOCUMENTS%");
                // Descending length: when the documents folder lies inside the user profile, it is
                // matched first and becomes %DOCUMENTS% rather than %USERPROFILE% plus a tail.
                Roots.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
                _userName = Environment.UserName;
                _machineName = Environment.MachineName;
                _salt = LoadOrCreateSalt(persistent);
            }
            catch
            {
            }
        }

        internal static int RootCount => Roots.Count;

        internal static string Text(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            Init();
            try
            {
                foreach (KeyValuePair<string, string> root in Roots)
                {
                    value = ReplaceInsensitive(value, root.Key, root.Value);
                    // The same root with forward slashes, so paths written either way are caught.
                    // When the root has no backslashes, this repeats the previous replacement and
                    // finds nothing.
                    value = ReplaceInsensitive(value, root.Key.Replace('\\', '/'), root.Value);
                }
                // Names shorter than three characters are left alone, since they would match
                // inside ordinary words. These run after the roots, so a user name inside an
                // already tokenised path is gone by then.
                if (!string.IsNullOrEmpty(_userName) && _userName.Length >= 3)
                    value = ReplaceInsensitive(value, _userName, "%USER%");
                if (!string.IsNullOrEmpty(_machineName) && _machineName.Length >= 3)
                    value = ReplaceInsensitive(value, _machineName, "%MACHINE%");
                return value;
            }
            catch
            {
                // On any exception the whole text is withheld rather than returned partly
                // redacted.
                return "(anonymisation failed; text withheld)";
            }
        }

        /// <summary>A stable opaque token for a name (provider id, layout name) using the salt.</summary>
        internal static string Token(string prefix, string raw)
        {
            // Null or empty input gives a fixed token, prefix-none, which is not cached.
            if (string.IsNullOrEmpty(raw)) return prefix + "-none";
            // The NUL separator keeps pairs like ("ab","c") and ("a","bc") from sharing a cache
            // key.
            string key = prefix + "\0" + raw;
            if (TokenCache.TryGetValue(key, out string cached)) return cached;
            string token;
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    // Token does not call Init. Before Init has run, or when Init failed before
                    // loading the salt, _salt is null and a fixed fallback text is hashed in its
                    // place.
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes((_salt ?? "no-salt") + "\0" + prefix + "\0" + raw));
                    var sb = new StringBuilder(prefix).Append('-');
                    // Only the first four hash bytes are used, giving the prefix, a dash and eight
                    // lowercase hex digits.
                    for (int i = 0; i < 4; i++) sb.Append(hash[i].ToString("x2"));
                    token = sb.ToString();
                }
            }
            catch
            {
                token = prefix + "-unhashed";
            }
            TokenCache[key] = token;
            return token;
        }

        /// <summary>Player-created business names are personal; custom corp names are not.</summary>
        internal static string BusinessName(string name, bool playerOwned)
        {
            // Null becomes empty, so a null player name yields player-business-none. Names of
            // non-player businesses, null included, pass through unchanged.
            return playerOwned ? Token("player-business", name ?? string.Empty) : name;
        }

        private static string WorkshopRoot(string gameRoot)
        {
            try
            {
                // The parent of the game folder's parent, combined with a fixed workshop/content
                // subpath. A null or empty gameRoot makes GetParent throw, and the catch returns
                // null.
                string appsRoot = Directory.GetParent(gameRoot ?? string.Empty)?.Parent?.FullName;
                return string.IsNullOrEmpty(appsRoot) ? null : Path.Combine(appsRoot, "workshop", "content", "1331550");
            }
            catch
            {
                return null;
            }
        }

        private static string LoadOrCreateSalt(string persistent)
        {
            // Resolves to persistent/ModIdentity.Name/anon-salt.txt. When persistent is null the
            // path is null, CreateDirectory throws, and the catch returns a salt that lasts for
            // this run only.
            string path = Combine(Combine(persistent, ModIdentity.Name), SaltFileName);
            try
            {
                if (File.Exists(path))
                {
                    string existing = File.ReadAllText(path).Trim();
                    // A stored salt shorter than eight characters after trimming is discarded and
                    // overwritten with a new 32-hex-digit GUID.
                    if (existing.Length >= 8) return existing;
                }
                string fresh = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, fresh);
                return fresh;
            }
            catch
            {
                return Guid.NewGuid().ToString("N");
            }
        }

        private static void AddRoot(string path, string placeholder)
        {
            // Rejects null and very short paths, such as a three-character drive root like C:\,
            // which would otherwise replace the start of nearly every path.
            if (string.IsNullOrEmpty(path) || path.Length < 4) return;
            // Trailing separators are trimmed so the root matches whether the logged path
            // continues with a separator or ends there.
            Roots.Add(new KeyValuePair<string, string>(path.TrimEnd('\\', '/'), placeholder));
        }

        /// <summary>
        /// A null or empty first part yields null, so a missing base propagates through chained
        /// calls instead of producing a relative path.
        /// </summary>
        private static string Combine(string a, string b) => string.IsNullOrEmpty(a) ? null : Path.Combine(a, b);

        private static string SafePath(Func<string> get)
        {
            // Any exception from the getter becomes null, which AddRoot then skips.
            try { return get(); } catch { return null; }
        }

        /// <summary>Case-insensitive ordinal replacement (paths on the game's OS are case-insensitive).</summary>
        private static string ReplaceInsensitive(string haystack, string needle, string replacement)
        {
            if (string.IsNullOrEmpty(needle)) return haystack;
            // With no match, the original string is returned without building a copy.
            int index = haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return haystack;
            var sb = new StringBuilder(haystack.Length);
            int start = 0;
            while (index >= 0)
            {
                sb.Append(haystack, start, index - start).Append(replacement);
                start = index + needle.Length;
                // The search resumes after the replaced match, so replacement text is never
                // rescanned and matches do not overlap; for example, needle "aa" in "aaa" with "X"
                // gives "Xa".
                index = haystack.IndexOf(needle, start, StringComparison.OrdinalIgnoreCase);
            }
            return sb.Append(haystack, start, haystack.Length - start).ToString();
        }
    }
}
