/*
 * Keeps a per-session diagnostic log and a bounded in-memory record of events, and builds JSON
 * descriptions of the environment, the loaded save and discovered mods. Diagnostics.Start must run
 * first. It prepares the Logs and Support folders, rotates the previous log, enables file output
 * and writes the session header lines that EnvironmentReport.Describe supplies. After that, Event
 * adds every message to the ring buffer and, while file output stays enabled, appends it to the
 * file. EnvironmentReport and the Json writer feed the support bundle, and every name and value
 * written through Json passes through Anon.Text. Most failures in these paths are caught and
 * turned into placeholder text or a disabled log file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BAModAPI;
using BigAmbitions.ModsInternal;
using UnityEngine;

namespace BusinessBridge
{
    /// <summary>
    /// BusinessBridge's own troubleshooting log, in Application.persistentDataPath/BusinessBridge.
    /// It duplicates the useful diagnostics that otherwise only reach Player.log, and every message
    /// in it goes through Anon. The file is started empty on each run, the previous one kept as
    /// businessbridge-prev.log; failing to open it costs nothing but a warning - the bridge keeps
    /// its Player.log output and its in-memory ring buffer either way.
    /// </summary>
    internal static class Diagnostics
    {
        /// <summary>
        /// Resolved on first access and then cached in _root. Every other path below is built from
        /// it, so they all share one base folder.
        /// </summary>
        internal static string Root
        {
            get { return _root ?? (_root = Path.Combine(Application.persistentDataPath, ModIdentity.Name)); }
        }

        internal static string LogsDir
        {
            get { return Path.Combine(Root, "Logs"); }
        }

        internal static string SupportDir
        {
            get { return Path.Combine(Root, "Support"); }
        }

        internal static string LogPath
        {
            get { return Path.Combine(LogsDir, "businessbridge.log"); }
        }

        internal static string PreviousLogPath
        {
            get { return Path.Combine(LogsDir, "businessbridge-prev.log"); }
        }

        internal static bool FileEnabled
        {
            get { return _fileEnabled; }
        }

        /// <summary>
        /// Does its work only on the first call. Later calls return without logging anything, so
        /// the reason passed to them is dropped.
        /// </summary>
        internal static void Start(string reason)
        {
            if (_started)
            {
                return;
            }

            // Set before any work is done, so a failure below cannot lead to a second attempt. In
            // that case the session still starts, with file output off.
            _started = true;
            // Initialised before the first Event call and before RootCount is read below, so the
            // session lines already go through it.
            Anon.Init();
            try
            {
                Directory.CreateDirectory(LogsDir);
                Directory.CreateDirectory(SupportDir);
                // Rotation keeps exactly one previous log. The older businessbridge-prev.log is
                // deleted first because File.Move fails when the destination already exists.
                if (File.Exists(LogPath))
                {
                    if (File.Exists(PreviousLogPath))
                    {
                        File.Delete(PreviousLogPath);
                    }

                    File.Move(LogPath, PreviousLogPath);
                }

                // Creates the file or truncates it to empty, so Event's appends begin a fresh
                // session file.
                File.WriteAllText(LogPath, string.Empty);
                _fileEnabled = true;
            }
            catch (Exception exception)
            {
                // With file output off, Event still fills the ring buffer; only the file write is
                // skipped.
                _fileEnabled = false;
                Debug.LogWarning("[BusinessBridge] own diagnostic log unavailable (" + exception.GetType().Name +
                    "); Player.log output continues");
            }

            // Logged after the try/catch, so the session header reaches the ring buffer even when
            // the file could not be opened.
            Event("INFO", "session", "session start (" + reason + ")");
            // A count of zero after Init is read as "no folder roots were resolved", and the
            // warning tells readers that paths may appear raw.
            if (Anon.RootCount == 0)
            {
                Event("WARN", "session",
                    "path anonymisation could not resolve this machine's game/profile folders; paths in this log may be raw");
            }

            // Describe is an iterator, so its lines are produced lazily inside this loop. Each
            // line becomes its own env record.
            foreach (string line in EnvironmentReport.Describe())
            {
                Event("INFO", "env", line);
            }
        }

        /// <summary>
        /// Writes the end marker only if Start has run. It does not reset _started or close
        /// anything, so Start cannot begin a second session afterwards.
        /// </summary>
        internal static void Stop(string reason)
        {
            if (_started)
            {
                Event("INFO", "session", "session end (" + reason + ")");
            }
        }

        /// <summary>
        /// Passes the message through Anon.Text, with null becoming empty, and stamps it with local
        /// time to the millisecond. It then adds the record to the bounded queue and appends it to
        /// the file if file output is enabled. The queue update and the file write both happen
        /// under Gate, so concurrent callers cannot interleave lines.
        /// </summary>
        internal static void Event(string level, string category, string message)
        {
            string clean = Anon.Text(message ?? string.Empty);
            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            var record = new Record(time, level, category, clean);
            lock (Gate)
            {
                RecentEvents.Enqueue(record);
                // Drops the oldest entries so that at most MaxRecent records remain. For example,
                // with 500 held, the 501st Enqueue removes the first record.
                while (RecentEvents.Count > MaxRecent)
                {
                    RecentEvents.Dequeue();
                }

                if (!_fileEnabled)
                {
                    return;
                }

                try
                {
                    // Each line is the 23-character timestamp, the level padded to 5, the category
                    // padded to 12 (a null category is shown as core), then the message, all
                    // separated by single spaces. CRLF is first reduced to LF, and each later line
                    // of a multi-line message is indented by 36 spaces.
                    File.AppendAllText(LogPath, time + " " + level.PadRight(5) + " " + (category ?? "core").PadRight(12) +
                        " " + clean.Replace("\r\n", "\n").Replace("\n", "\n" + new string(' ', 36)) + "\n");
                }
                catch
                {
                    // One failed append turns file output off for the rest of the run. Later
                    // events go only to the queue, and the exception itself is discarded.
                    _fileEnabled = false;
                }
            }
        }

        /// <summary>
        /// Copies the queue under Gate, oldest first, so callers can enumerate the copy while other
        /// threads keep logging.
        /// </summary>
        internal static List<Record> Snapshot()
        {
            lock (Gate)
            {
                return new List<Record>(RecentEvents);
            }
        }

        internal const int MaxRecent = 500;

        /// <summary>
        /// An entry of the ring buffer. Time is already-formatted text, Message is the text after
        /// Anon.Text, and Category is stored as given, possibly null.
        /// </summary>
        internal readonly struct Record
        {
            internal Record(string time, string level, string category, string message)
            {
                Time = time;
                Level = level;
                Category = category;
                Message = message;
            }

            internal string Time { get; }
            internal string Level { get; }
            internal string Category { get; }
            internal string Message { get; }
        }

        /// <summary>
        /// Shared by Event and Snapshot, and only touched while Gate is held.
        /// </summary>
        private static readonly Queue<Record> RecentEvents = new Queue<Record>();
        private static readonly object Gate = new object();
        /// <summary>
        /// False until Start opens the log. Any write failure sets it back to false, and only
        /// Start, which runs once, ever sets it to true.
        /// </summary>
        private static bool _fileEnabled;
        private static bool _started;
        private static string _root;
    }

    /// <summary>
    /// Produces environment facts for the log header and the support bundle. Each probe of game or
    /// Unity state is wrapped, so a failure yields placeholder text rather than an exception.
    /// </summary>
    internal static class EnvironmentReport
    {
        /// <summary>Lines describing the environment for the diagnostic log.</summary>
        internal static IEnumerable<string> Describe()
        {
            yield return ModIdentity.Name + " " + ModIdentity.Version + " (contract " + BusinessBridgeApi.ContractStage + ")";
            // Safe guards the Unity queries, and GameVersionString has its own catch.
            yield return "Big Ambitions " + GameVersionString() + ", Unity " + Safe(() => Application.unityVersion) +
                ", " + Safe(() => SystemInfo.operatingSystem);
            yield return "diagnostics folder " + Anon.Text(Diagnostics.Root);
        }

        /// <summary>
        /// For example, a current version with build number 1234 and experimental set gives the
        /// full version string followed by " build 1234 experimental". A null version gives
        /// "version unavailable"; an exception gives the same text plus the exception type name.
        /// </summary>
        internal static string GameVersionString()
        {
            try
            {
                GameVersion version = GameVersion.GetCurrent();
                if (version == null)
                {
                    return "version unavailable";
                }

                return version.GetFullVersionString() + " build " + version.buildNumber.ToString(CultureInfo.InvariantCulture) +
                    (version.experimental ? " experimental" : string.Empty);
            }
            catch (Exception exception)
            {
                return "version unavailable (" + exception.GetType().Name + ")";
            }
        }

        internal static int GameBuildNumber()
        {
            try
            {
                // 0 stands both for "no current version" and for "the lookup threw", so callers
                // cannot tell those two cases apart.
                return GameVersion.GetCurrent()?.buildNumber ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Writes one unnamed object, so it belongs at the top of a fresh Json or wherever a value
        /// is expected. WriteSave and WriteMods add the nested save object and the mods array
        /// inside it, and generatedUtc is UTC time to the second with a literal Z.
        /// </summary>
        internal static void WriteJson(Json json)
        {
            json.Object();
            json.Prop("businessBridgeVersion", ModIdentity.Version);
            json.Prop("contractStage", BusinessBridgeApi.ContractStage);
            json.Prop("gameVersion", GameVersionString());
            json.Prop("gameBuildNumber", GameBuildNumber());
            json.Prop("unityVersion", Safe(() => Application.unityVersion));
            json.Prop("operatingSystem", Safe(() => SystemInfo.operatingSystem));
            json.Prop("systemLanguage", Safe(() => Application.systemLanguage.ToString()));
            json.Prop("generatedUtc", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            json.Prop("diagnosticsFolder", Anon.Text(Diagnostics.Root));
            WriteSave(json);
            WriteMods(json);
            json.EndObject();
        }

        /// <summary>
        /// The save name and character id are written only as Anon.Token values. On an exception
        /// the object keeps the properties already written and gains an error property, and
        /// EndObject still runs so the brackets stay balanced.
        /// </summary>
        private static void WriteSave(Json json)
        {
            json.Object("save");
            try
            {
                GameInstance save = SaveGameManager.Current;
                if (save == null)
                {
                    json.Prop("loaded", false);
                }
                else
                {
                    json.Prop("loaded", true);
                    json.Prop("nameToken", Anon.Token("save", save.SaveGameName ?? string.Empty));
                    json.Prop("characterToken", Anon.Token("character", save.characterId ?? string.Empty));
                    json.Prop("day", save.Day);
                    json.Prop("hour", save.Hour);
                    json.Prop("buildNumberAtStart", save.buildNumberAtStart);
                    json.Prop("buildNumberAtLastSave", save.buildNumberAtLastSave);
                    json.Prop("buildingRegistrations", save.BuildingRegistrations?.Count ?? 0);
                }
            }
            catch (Exception exception)
            {
                json.Prop("error", exception.GetType().Name + ": " + Anon.Text(exception.Message));
            }

            json.EndObject();
        }

        /// <summary>
        /// Writes one object per non-null entry across every activation scope, treating a null list
        /// as empty. If enumeration throws partway, the objects already written stay and an error
        /// object is appended before EndArray.
        /// </summary>
        private static void WriteMods(Json json)
        {
            json.Array("mods");
            try
            {
                foreach (KeyValuePair<ModActivationScope, List<DiscoveredModEntry>> scope in ModDiscoveryRegistry.Entries)
                {
                    foreach (DiscoveredModEntry entry in scope.Value ?? new List<DiscoveredModEntry>())
                    {
                        if (entry == null)
                        {
                            continue;
                        }

                        json.Object();
                        json.Prop("modId", LogicalModId(entry.ModId));
                        json.Prop("displayName", entry.ModDisplayName);
                        json.Prop("scope", scope.Key.ToString());
                        json.Prop("folder", Anon.Text(entry.ModFolder ?? string.Empty));
                        json.Prop("assembly", AssemblyOf(entry));
                        json.EndObject();
                    }
                }
            }
            catch (Exception exception)
            {
                json.Object().Prop("error", exception.GetType().Name + ": " + Anon.Text(exception.Message)).EndObject();
            }

            json.EndArray();
        }

        internal static string AssemblyOf(DiscoveredModEntry entry)
        {
            try
            {
                System.Reflection.AssemblyName name = entry?.EntryType?.Assembly?.GetName();
                return name == null ? "unknown" : name.Name + " " + name.Version;
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Finds a loaded assembly by simple name, ignoring case. When found, it adds the version
        /// and, if a discovered mod's entry type lives in that assembly, the mod's id and display
        /// name. A throw returns the bare name.
        /// </summary>
        internal static string DescribeAssembly(string assemblyName)
        {
            try
            {
                System.Reflection.Assembly found = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase));
                if (found == null)
                {
                    return assemblyName + " (not loaded)";
                }

                string modId = ModIdForAssembly(assemblyName);
                return assemblyName + " " + found.GetName().Version + (modId == null ? string.Empty : ", mod " + modId);
            }
            catch
            {
                return assemblyName;
            }
        }

        /// <summary>
        /// Returns the first match in registry order. It returns null when nothing matches or when
        /// the scan throws, which the empty catch turns into a fall-through.
        /// </summary>
        private static string ModIdForAssembly(string assemblyName)
        {
            try
            {
                foreach (KeyValuePair<ModActivationScope, List<DiscoveredModEntry>> scope in ModDiscoveryRegistry.Entries)
                {
                    foreach (DiscoveredModEntry entry in scope.Value ?? new List<DiscoveredModEntry>())
                    {
                        if (entry?.EntryType != null && string.Equals(entry.EntryType.Assembly.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                        {
                            return LogicalModId(entry.ModId) + " '" + entry.ModDisplayName + "'";
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// The displayable ModId: a path-shaped ModId (a locally installed mod) becomes "local:" plus
        /// its folder name, so no installation path is shown.
        /// </summary>
        internal static string LogicalModId(string modId)
        {
            // Null and empty are returned unchanged.
            if (string.IsNullOrEmpty(modId))
            {
                return modId;
            }

            // Only ids containing a backslash, a slash or a colon are treated as paths. A plain id
            // such as "author.mod" passes through unchanged.
            if (modId.IndexOf('\\') < 0 && modId.IndexOf('/') < 0 && modId.IndexOf(':') < 0)
            {
                return modId;
            }

            try
            {
                // Trailing separators are trimmed first, so a folder path ending in a separator
                // still yields its last folder name; for example, "/mods/Shop/" gives
                // "local:Shop". An empty result becomes "local:unknown".
                string folderName = Path.GetFileName(modId.TrimEnd('\\', '/'));
                return "local:" + (string.IsNullOrEmpty(folderName) ? "unknown" : folderName);
            }
            catch
            {
                return "local:unknown";
            }
        }

        /// <summary>
        /// Runs a getter and maps any exception to "unavailable", so one failed query does not
        /// abort a whole report.
        /// </summary>
        private static string Safe(Func<string> get)
        {
            try
            {
                return get();
            }
            catch
            {
                return "unavailable";
            }
        }
    }

    /// <summary>
    /// Minimal JSON writer for the support bundle files; every string goes through Anon.
    /// </summary>
    internal sealed class Json
    {
        /// <summary>
        /// Named when written inside an object, unnamed inside an array or at the top. Each call
        /// must be paired with EndObject, because the writer tracks nesting only through the indent
        /// counter.
        /// </summary>
        internal Json Object(string name = null)
        {
            Separator(name);
            _sb.Append('{');
            _indent++;
            // Reset so that the first member of the new container gets no leading comma.
            _needComma = false;
            return this;
        }

        /// <summary>
        /// Closes the container on its own line at the outer indent, then records that the next
        /// sibling needs a comma.
        /// </summary>
        internal Json EndObject()
        {
            _indent--;
            NewLine();
            _sb.Append('}');
            _needComma = true;
            return this;
        }

        internal Json Array(string name = null)
        {
            Separator(name);
            _sb.Append('[');
            _indent++;
            _needComma = false;
            return this;
        }

        internal Json EndArray()
        {
            _indent--;
            NewLine();
            _sb.Append(']');
            _needComma = true;
            return this;
        }

        /// <summary>
        /// A null value becomes a bare null. Any other value is escaped and passed through
        /// Anon.Text, just like names.
        /// </summary>
        internal Json Prop(string name, string value)
        {
            Separator(name);
            if (value == null)
            {
                _sb.Append("null");
            }
            else
            {
                Quote(value);
            }

            _needComma = true;
            return this;
        }

        internal Json Prop(string name, int value)
        {
            Separator(name);
            _sb.Append(value.ToString(CultureInfo.InvariantCulture));
            _needComma = true;
            return this;
        }

        internal Json Prop(string name, bool value)
        {
            Separator(name);
            _sb.Append(value ? "true" : "false");
            _needComma = true;
            return this;
        }

        /// <summary>
        /// Writes an array element: Prop with no name, so Separator writes only the comma and the
        /// newline.
        /// </summary>
        internal Json Value(string value)
        {
            return Prop(null, value);
        }

        public override string ToString()
        {
            return _sb.ToString();
        }

        /// <summary>
        /// Builds a compact one-line object from alternating names and values, without touching any
        /// instance state. A trailing unpaired argument is ignored, so three arguments write only
        /// the first pair.
        /// </summary>
        internal static string Line(params string[] namesAndValues)
        {
            var sb = new StringBuilder("{");
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }

                Escape(sb, namesAndValues[i]);
                sb.Append(':');
                Escape(sb, namesAndValues[i + 1]);
            }

            return sb.Append('}').ToString();
        }

        /// <summary>
        /// Writes the comma owed by the previous sibling, then a newline with indent, then the
        /// quoted name and ": " when a name is given.
        /// </summary>
        private void Separator(string name)
        {
            if (_needComma)
            {
                _sb.Append(',');
            }

            NewLine();
            if (name == null)
            {
                return;
            }

            Quote(name);
            _sb.Append(": ");
        }

        /// <summary>
        /// Skipped while nothing has been written yet, so the output never starts with a blank
        /// line. Indentation is two spaces per nesting level.
        /// </summary>
        private void NewLine()
        {
            if (_sb.Length == 0)
            {
                return;
            }

            _sb.Append('\n');
            _sb.Append(' ', _indent * 2);
        }

        private void Quote(string value)
        {
            Escape(_sb, value);
        }

        private static void Escape(StringBuilder sb, string value)
        {
            if (value == null)
            {
                sb.Append("null");
                return;
            }

            value = Anon.Text(value);
            sb.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }

                        break;
                }
            }

            sb.Append('"');
        }

        /// <summary>
        /// _needComma is true after any complete value or closed container and is reset when a
        /// container opens. _indent is the nesting depth, raised by Object and Array and lowered by
        /// their End calls.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder();
        private bool _needComma;
        private int _indent;
    }
}
