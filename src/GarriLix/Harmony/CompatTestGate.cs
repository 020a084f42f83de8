using System;
using System.Collections.Generic;
using System.IO;

namespace GarriLix.Harmony
{
    /// <summary>
    /// Reads a <c>compat-test.flag</c> file inside the mod's own directory and
    /// forces deterministic failures so each fallback rung can be proven in the
    /// real game without editing code. Inert when the file is absent.
    ///
    /// One directive per line, blank lines and lines starting with # ignored:
    ///   no-private            pretend GarriLix.Harmony is not installed
    ///   no-shared             do not use shared public 0Harmony at all
    ///   fail-harmony:&lt;feature&gt;   make that feature's Harmony application throw
    ///   fail-direct:&lt;feature&gt;    make that feature's Harmony-free path throw
    ///   conflict:&lt;feature&gt;       pretend another mod owns its patch site
    /// </summary>
    internal sealed class CompatTestGate
    {
        public const string FileName = "compat-test.flag";

        public bool Active;
        public bool NoShared;
        public bool NoPrivate;
        public readonly HashSet<string> FailHarmony = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> FailDirect = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> Conflict = new HashSet<string>(StringComparer.Ordinal);

        private readonly List<string> _lines = new List<string>();

        public static CompatTestGate Read(string modRootPath, Action<string> warn, string prefix)
        {
            var gate = new CompatTestGate();
            try
            {
                // Without a mod path the gate stays inert.
                if (string.IsNullOrEmpty(modRootPath)) return gate;
                var path = Path.Combine(modRootPath, FileName);
                if (!File.Exists(path)) return gate;
                // Active is set as soon as the file exists, even if it holds no directives.
                gate.Active = true;
                foreach (var raw in File.ReadAllLines(path))
                {
                    // Lines are trimmed, and each directive must match in full and exactly.
                    // Unknown lines are still kept for the log but change nothing.
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    gate._lines.Add(line);
                    if (line == "no-shared") gate.NoShared = true;
                    else if (line == "no-private") gate.NoPrivate = true;
                    else if (line.StartsWith("fail-harmony:")) gate.FailHarmony.Add(line.Substring(13));
                    else if (line.StartsWith("fail-direct:")) gate.FailDirect.Add(line.Substring(12));
                    else if (line.StartsWith("conflict:")) gate.Conflict.Add(line.Substring(9));
                }
            }
            catch (Exception e)
            {
                // A read error keeps whatever the gate already holds; the game continues.
                if (warn != null)
                    warn(prefix + " " + FileName + " could not be read (" + e.GetType().Name + "); ignored");
            }
            return gate;
        }

        public override string ToString()
        {
            // This lists every accepted line, not just recognised directives.
            return string.Join(", ", _lines.ToArray());
        }
    }
}
