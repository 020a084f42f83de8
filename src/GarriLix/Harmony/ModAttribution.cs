using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BigAmbitions.ModsInternal;

namespace GarriLix.Harmony {
    /// <summary>
    /// Names the mod that supplied a piece of code, from the folders the
    /// game's mod discovery registry records.
    /// </summary>
    internal static partial class ModAttribution {
        /// <summary>The Workshop-or-local mod that contains this file path, or null.</summary>
        public static string ModForPath(string path) {
            try {
                // A leading "<" marks the placeholders SafeLocation returns, such as "<dynamic>"
                // and "<unavailable>", which are not paths.
                if (string.IsNullOrEmpty(path) || path.StartsWith("<")) return null;
                var full = Path.GetFullPath(path);
                string bestRoot = null, bestName = null;
                foreach (var list in ModDiscoveryRegistry.Entries.Values) {
                    foreach (var e in list) {
                        if (string.IsNullOrEmpty(e?.ModFolder)) continue;
                        // The trailing separator keeps folder Mods/Foo from matching a file under
                        // Mods/FooBar.
                        var root = Path.GetFullPath(e.ModFolder).TrimEnd('\\', '/')
                                 + Path.DirectorySeparatorChar;
                        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                        // Longest root wins: nested installs are real.
                        if (bestRoot == null || root.Length > bestRoot.Length) {
                            bestRoot = root;
                            bestName = string.IsNullOrEmpty(e.ModDisplayName) ? e.ModId : e.ModDisplayName;
                        }
                    }
                }
                if (bestName == null) return null;
                var wid = WorkshopId(bestRoot);
                return wid != null ? bestName + " (Workshop " + wid + ")" : bestName + " (local mod)";
            }
            catch { return null; }
        }

        /// <summary>The mod whose folder holds the assembly's file, or null.</summary>
        public static string ModForAssembly(Assembly asm) {
            if (asm == null) return null;
            // A dynamic assembly has no file on disk, so no mod folder can hold it.
            try { return asm.IsDynamic ? null : ModForPath(asm.Location); }
            catch { return null; }
        }

        /// <summary>The Workshop item id of a mod folder (workshop/content/1331550/&lt;id&gt;), or null.</summary>
        static string WorkshopId(string root) {
            var folder = new DirectoryInfo(root.TrimEnd('\\', '/'));
            return folder.Parent?.Name == "1331550" && folder.Name.Length > 0 && folder.Name.All(char.IsDigit)
                ? folder.Name : null;
        }

        /// <summary>Drops the " (Workshop n)" / " (local mod)" suffix, for term matching.</summary>
        public static string PlainName(string attributed) {
            if (string.IsNullOrEmpty(attributed)) return null;
            var i = attributed.LastIndexOf(" (", StringComparison.Ordinal);
            // i > 0 keeps a name that begins with " (" whole. Only the last suffix is dropped:
            // "Shop (Tools) (local mod)" becomes "Shop (Tools)".
            return i > 0 ? attributed.Substring(0, i) : attributed;
        }
    }
}
