/*
 * Keeps, in a small text file under Unity's persistent data path, the latest release-notes version
 * each character has acknowledged. Read and Acknowledge both go through Load, which parses the
 * file into ordered entries plus any lines it does not recognize. Acknowledge updates those
 * entries and rewrites the whole file through a temporary file. Versions are compared with
 * ReleaseNotes.TryParse, and Newest picks the later of two. FolderOverride redirects the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace BusinessBridge
{
    /// <summary>
    /// Which release of the notes each character has acknowledged.
    /// </summary>
    internal static class WhatsNewStore
    {
        public const string FileName = "whatsnew.txt";
        /// <summary>
        /// Written as the file's first line; Load skips lines equal to it, so it never becomes an
        /// entry or gets duplicated.
        /// </summary>
        const string Header =
            "# " + ModIdentity.Name + " release notes acknowledged, one line per character: <characterId> <version>";

        /// <summary>Tests point this at a scratch folder; null is the real location.</summary>
        internal static string FolderOverride;

        /// <summary>
        /// A folder under Unity's persistent data path named after the mod, unless FolderOverride
        /// is set.
        /// </summary>
        public static string Folder => FolderOverride
            ?? Path.Combine(Application.persistentDataPath, "GarriLixMods", ModIdentity.Name);

        public static string FilePath => Path.Combine(Folder, FileName);

        /// <summary>
        /// One token of at most 128 characters, without whitespace or control characters.
        /// </summary>
        public static bool IsUsableCharacterId(string characterId)
        {
            // The file stores an id and a version separated by a space on each line, so an id
            // containing whitespace could not round-trip. An id of 128 characters passes and one
            // of 129 fails.
            if (string.IsNullOrEmpty(characterId) || characterId.Length > 128) return false;
            foreach (char c in characterId)
                if (char.IsWhiteSpace(c) || char.IsControl(c)) return false;
            return true;
        }

        public static string Read(string characterId)
        {
            // Returns null for an unusable id, a missing or unreadable file, or a character with
            // no entry.
            if (!IsUsableCharacterId(characterId)) return null;
            Contents c = Load(out bool readable);
            return readable && c.Entries.TryGetValue(characterId, out string version) ? version : null;
        }

        /// <summary>Returns false if the record could not be written; the notes are then shown again, which is safe.</summary>
        public static bool Acknowledge(string characterId, string version)
        {
            // Writes nothing for an unusable id or a version that does not parse.
            if (!IsUsableCharacterId(characterId) || !ReleaseNotes.TryParse(version, out long parsed)) return false;
            Contents c = Load(out bool readable);
            // An unreadable file is not overwritten, because rewriting from the empty contents
            // would erase every other character's record.
            if (!readable)
            {
                WhatsNew.Warn("the release-notes record could not be read, so it is left as it is; the notes may be shown again.");
                return false;
            }
            // Never moves a record backwards: if the stored version is the same or newer, it
            // returns true without writing.
            if (c.Entries.TryGetValue(characterId, out string existing)
                && ReleaseNotes.TryParse(existing, out long seen) && seen >= parsed)
            {
                return true;
            }
            // New ids are appended to Order, so existing lines keep their position on rewrite.
            if (!c.Entries.ContainsKey(characterId)) c.Order.Add(characterId);
            c.Entries[characterId] = version;
            string path = FilePath;
            string temp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Folder);
                // Writes the full text to a temporary file first, then replaces or moves it over
                // the record, so a failed write leaves the old file as it was.
                File.WriteAllText(temp, c.Text(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                return true;
            }
            catch (Exception e)
            {
                WhatsNew.Warn("recording the release notes as acknowledged failed; they are shown again next time. "
                    + e.GetType().Name + ": " + e.Message);
                // Removes a leftover temporary file; errors here are ignored so that the original
                // failure is the one reported.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                return false;
            }
        }

        /// <summary>The later of two versions, against a record that may not parse at all.</summary>
        public static string Newest(string a, string b)
        {
            bool ap = ReleaseNotes.TryParse(a, out long av);
            bool bp = ReleaseNotes.TryParse(b, out long bv);
            // Unparseable values lose: if both fail to parse the result is null, if only a parses
            // the result is a, and equal versions also give a.
            if (!ap) return bp ? b : null;
            if (!bp) return a;
            return bv > av ? b : a;
        }

        static Contents Load(out bool readable)
        {
            var c = new Contents();
            readable = true;
            string[] lines;
            try
            {
                string path = FilePath;
                if (!File.Exists(path)) return c;
                lines = File.ReadAllLines(path, Encoding.UTF8);
            }
            catch (Exception e)
            {
                WhatsNew.Warn("reading the acknowledged release notes failed; counted as none. "
                    + e.GetType().Name + ": " + e.Message);
                // Marks the contents as unknown, unlike a missing file, which counts as readable
                // and empty.
                readable = false;
                return c;
            }
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line == Header)
                    continue;
                // Splitting on each single space means a double space yields more than two parts,
                // so such a line is kept as unrecognized text.
                string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.None);
                if (parts.Length == 2 && IsUsableCharacterId(parts[0]) && ReleaseNotes.TryParse(parts[1], out _))
                {
                    // A repeated character keeps the newer version however the file was edited.
                    if (c.Entries.TryGetValue(parts[0], out string prior))
                        c.Entries[parts[0]] = Newest(prior, parts[1]);
                    else
                    {
                        c.Entries[parts[0]] = parts[1];
                        c.Order.Add(parts[0]);
                    }
                }
                else
                    c.Other.Add(raw);
            }
            return c;
        }

        /// <summary>
        /// The parsed file: Entries maps each id to its version, Order keeps first-seen id order
        /// for writing, and Other holds lines to preserve.
        /// </summary>
        sealed class Contents
        {
            public readonly Dictionary<string, string> Entries =
                new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly List<string> Order = new List<string>();
            public readonly List<string> Other = new List<string>();

            public string Text()
            {
                // Writes the header, then the preserved lines, then one entry per id. On a
                // rewrite, unrecognized lines therefore move above the entries, and duplicate ids
                // collapse to one line.
                var b = new StringBuilder(Header).Append('\n');
                foreach (string other in Other) b.Append(other).Append('\n');
                foreach (string id in Order) b.Append(id).Append(' ').Append(Entries[id]).Append('\n');
                return b.ToString();
            }
        }
    }
}
