/*
 * Sends every message through one path. The text is passed through Anon.Text, recorded with
 * Diagnostics.Event, then written to the host logger if one is set, or to Unity's Debug log
 * otherwise. Exceptions from the writer are swallowed so that logging never throws into the
 * caller.
 */
using System;
using System.Collections.Generic;
using BAModAPI;
using UnityEngine;

namespace BusinessBridge
{
    /// <summary>
    /// One logger for everything the mod says. Before installation it falls back
    /// to Unity's log, which is what a mod gets before the host hands one over.
    /// </summary>
    internal static class BridgeLog
    {
        private const string Prefix = "[BusinessBridge]";

        /// <summary>
        /// Assigned from outside this class. While it is null, output goes to Unity's log.
        /// </summary>
        internal static IModLogger Logger;
        private static readonly HashSet<string> Once =
            new HashSet<string>(StringComparer.Ordinal);

        internal static void Info(string message) { Info("core", message); }

        internal static void Info(string category, string message)
        {
            // A null message becomes empty before Anon.Text. The diagnostic event is recorded
            // before the write, so it exists even if writing fails.
            string text = Anon.Text(message ?? string.Empty);
            Diagnostics.Event("INFO", category, text);
            try
            {
                if (Logger != null) { Logger.Info(Prefix + " " + text); }
                else { Debug.Log(Prefix + " " + text); }
            }
            catch { }
        }

        internal static void Warn(string message) { Warn("core", message); }

        internal static void Warn(string category, string message)
        {
            string text = Anon.Text(message ?? string.Empty);
            Diagnostics.Event("WARN", category, text);
            try
            {
                if (Logger != null) { Logger.Warn(Prefix + " " + text); }
                else { Debug.LogWarning(Prefix + " " + text); }
            }
            catch { }
        }

        internal static void Error(string category, string message)
        {
            string text = Anon.Text(message ?? string.Empty);
            Diagnostics.Event("ERROR", category, text);
            try
            {
                if (Logger != null) { Logger.Error(Prefix + " " + text); }
                else { Debug.LogError(Prefix + " " + text); }
            }
            catch { }
        }

        /// <summary>Logs a warning once per distinct key; the key's part before '|' is the category.</summary>
        internal static void WarnOnce(string key, string message)
        {
            // Add returns false for a key already present, and nothing in this class clears Once,
            // so each key warns at most once per process. A key without '|' is used whole as the
            // category, as "events-sweep" is.
            if (Once.Add(key))
            {
                Warn(key.Split('|')[0], message);
            }
        }
    }
}
