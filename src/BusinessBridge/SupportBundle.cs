/*
 * Builds a support ZIP in a fixed sequence: every file is first written into a staging folder
 * under Diagnostics.SupportDir, and the whole folder is passed to PrivacyCheck.ScanFiles. Only if
 * the scan finds nothing is the folder zipped, into the Documents folder or, when that fails, into
 * Diagnostics.SupportDir. The staging folder is deleted in every outcome, and failures come back
 * as a Result with Problem set rather than as exceptions. Logs are read with shared access, and
 * the optional Player.log copy also has save identifiers swapped for Anon.Token tokens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace BusinessBridge
{
    /// <summary>
    /// Bundles what BusinessBridge already records — its own log, the runtime environment, the
    /// registrations, the template cache summary and the most recent events — into one privacy-checked
    /// ZIP on the player's disk.
    ///
    /// By default the bundle contains no raw Player.log; it is included only when
    /// <see cref="IncludeSanitisedPlayerLog"/> is set, and then in sanitised form.
    ///
    /// Privacy:
    ///   1. every text file written is passed through Anon.Text;
    ///   2. Player.log additionally gets the save-folder ids and the loaded save's character id, save name
    ///      and seed replaced by stable tokens;
    ///   3. before the ZIP is written, every file in the staging folder is scanned; if anything is found,
    ///      the staging folder is deleted, no ZIP is created, and the reason is reported.
    /// </summary>
    internal static class SupportBundle
    {
        /// <summary>Largest Player.log (last N lines) the bundle will include.</summary>
        private const int PlayerLogMaxLines = 20000;

        /// <summary>The opt-in Player.log checkbox.</summary>
        internal static bool IncludeSanitisedPlayerLog;

        /// <summary>
        /// Outcome handed to the caller: ZipPath stays null and Problem is set when no ZIP was
        /// written; on success Problem stays null, FileName is the real file name and
        /// SavedToDocuments tells which of the two folders was used.
        /// </summary>
        internal sealed class Result
        {
            internal string ZipPath;
            internal string FileName;
            internal bool SavedToDocuments;
            internal string Problem;
        }

        /// <summary>
        /// Every early return, the catch and the success path hand back the same Result, and the
        /// finally block removes the staging folder in each of them, including when the privacy
        /// check stops the bundle.
        /// </summary>
        internal static Result Create()
        {
            var result = new Result();
            string staging = null;
            try
            {
                Anon.Init();
                // The stamp has minute resolution and names both the staging folder and the ZIP,
                // so a staging folder left behind with the same stamp is cleared below, and Unique
                // later gives a second ZIP from the same minute a numeric suffix.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
                // The root must exist before the staging folder is created inside it; it is also
                // the fallback folder for the ZIP.
                Directory.CreateDirectory(Diagnostics.SupportDir);

                string baseName = "BusinessBridge-Support-" + stamp + ".zip";
                result.FileName = baseName;

                // Build the staging folder in the BusinessBridge root, not next to the eventual ZIP, so the
                // ZIP never ends up containing itself.
                staging = Path.Combine(Diagnostics.SupportDir, ".staging-" + stamp);
                // A leftover folder with this stamp, for example one whose delete failed in an
                // earlier finally block, is removed so its files cannot slip into this ZIP.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);

                // All generated files are written before the scan below, so the privacy check
                // covers each of them, the readme included.
                File.WriteAllText(Path.Combine(staging, "readme.txt"), Readme());
                File.WriteAllText(Path.Combine(staging, "environment.json"), EnvironmentJson());
                File.WriteAllText(Path.Combine(staging, "registrations.json"), Registrations());
                File.WriteAllText(Path.Combine(staging, "cache-state.json"), CacheState());
                File.WriteAllText(Path.Combine(staging, "recent-events.jsonl"), RecentEvents());
                // A missing own log leaves no entry at all, while one that cannot be read leaves a
                // .missing.txt placeholder instead.
                CopyOwnLog(staging, Diagnostics.LogPath, "businessbridge.log");
                CopyOwnLog(staging, Diagnostics.PreviousLogPath, "businessbridge-prev.log");
                if (IncludeSanitisedPlayerLog) CopySanitisedPlayerLog(staging);

                // The hard gate. Anything path- or identity-shaped left in the staging folder deletes the
                // whole thing.
                var leaks = PrivacyCheck.ScanFiles(Directory.GetFiles(staging));
                // Returning here still runs the finally block, so the staging folder holding the
                // flagged files is deleted and ZipPath stays null.
                if (leaks.Count > 0)
                {
                    result.Problem = "privacy check failed: " + string.Join("; ", leaks);
                    BridgeLog.Error("support", "support bundle NOT created — " + result.Problem + ". The staging files were deleted. This is a BusinessBridge bug; please report the categories above (they contain no personal data).");
                    return result;
                }

                // Documents first, then the local data folder.
                string zipPath = TryZipInto(DocumentsSupportDir(), baseName, staging, out string docProblem);
                result.SavedToDocuments = zipPath != null;
                if (zipPath == null)
                {
                    BridgeLog.Warn("support", "the Documents folder could not be used for the support bundle (" + docProblem +
                        "); saving to the game's local data folder instead");
                    zipPath = TryZipInto(Diagnostics.SupportDir, baseName, staging, out string fallbackProblem);
                    if (zipPath == null)
                    {
                        result.Problem = "could not write the ZIP (" + fallbackProblem + ")";
                        BridgeLog.Warn("support", "creating a support bundle failed: " + result.Problem);
                        return result;
                    }
                }

                result.ZipPath = zipPath;
                // FileName is taken again from the real path because Unique may have added a
                // numeric suffix, so it can differ from baseName.
                result.FileName = Path.GetFileName(zipPath);
                BridgeLog.Info("support", string.Format(
                    "support bundle written: {0} in {1} folder {2} ({3} bytes; privacy check passed; sanitised Player.log {4})",
                    result.FileName,
                    result.SavedToDocuments ? "Documents" : "the local data (LocalLow) fallback",
                    Anon.Text(Path.GetDirectoryName(zipPath)), new FileInfo(zipPath).Length,
                    IncludeSanitisedPlayerLog ? "included" : "not included"));
                return result;
            }
            catch (Exception ex)
            {
                // Problem carries only the exception type name; the message goes only to the log
                // line below.
                result.Problem = ex.GetType().Name;
                BridgeLog.Warn("support", "creating a support bundle failed: " + ex.GetType().Name + ": " + ex.Message);
                return result;
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the Result already being
                // returned.
                try
                {
                    if (staging != null && Directory.Exists(staging)) Directory.Delete(staging, true);
                }
                catch (Exception)
                {
                    // A stray staging folder is wiped by the next bundle.
                }
            }
        }

        /// <summary>
        /// Returns Documents/Big Ambitions/BusinessBridge Support, or null when the Documents path
        /// is empty or cannot be read; TryZipInto treats null as an unusable folder.
        /// </summary>
        private static string DocumentsSupportDir()
        {
            try
            {
                string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                return string.IsNullOrEmpty(documents) ? null : Path.Combine(documents, "Big Ambitions", "BusinessBridge Support");
            }
            catch (Exception)
            {
                // An unavailable Documents folder is the fallback case, not an error.
                return null;
            }
        }

        /// <summary>Writes the staged files into a new ZIP in <paramref name="directory"/>; null on failure.</summary>
        private static string TryZipInto(string directory, string baseName, string staging, out string problem)
        {
            problem = null;
            string zipPath = null;
            try
            {
                // A null directory from DocumentsSupportDir ends here with a problem text instead
                // of an exception.
                if (string.IsNullOrEmpty(directory)) { problem = "the folder is not available"; return null; }
                Directory.CreateDirectory(directory);
                zipPath = Unique(Path.Combine(directory, baseName));
                // Unique hands back the original path when every suffix from -2 to -99 is taken,
                // so an existing file here means no free name was found and nothing gets
                // overwritten.
                if (File.Exists(zipPath)) { zipPath = null; problem = "no unused file name"; return null; }
                // includeBaseDirectory false puts the staged files at the root of the ZIP rather
                // than inside the .staging folder.
                ZipFile.CreateFromDirectory(staging, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
                var info = new FileInfo(zipPath);
                // A missing or empty ZIP counts as failure and the empty file is deleted, so the
                // caller can fall back to the other folder.
                if (!info.Exists || info.Length == 0) { problem = "the ZIP was not written"; TryDelete(zipPath); return null; }
                return zipPath;
            }
            catch (Exception ex)
            {
                problem = ex.GetType().Name;
                // zipPath is still null when the exception came before Unique, in which case
                // TryDelete does nothing.
                TryDelete(zipPath);
                return null;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Human-readable summary placed at the root of the ZIP; like every other staged file it
        /// passes through the privacy scan before zipping.
        /// </summary>
        private static string Readme()
        {
            var sb = new StringBuilder();
            sb.AppendLine("BusinessBridge support bundle");
            sb.AppendLine("Created " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                + " by " + ModIdentity.Name + " " + ModIdentity.Version + ".");
            sb.AppendLine();
            sb.AppendLine("This file was created on your machine and was not sent anywhere. Attach it to a bug report");
            sb.AppendLine("if you want to; delete it if you do not.");
            sb.AppendLine();
            sb.AppendLine("What is in it");
            sb.AppendLine("  businessbridge.log    BusinessBridge's own log for this run (businessbridge-prev.log is the run before)");
            sb.AppendLine("  environment.json      BusinessBridge and Big Ambitions versions, Unity and OS, the mods you have loaded");
            sb.AppendLine("  registrations.json    which custom businesses were registered, with their layouts and templates");
            sb.AppendLine("  cache-state.json      how many AI business templates are loaded and which of them BusinessBridge added");
            sb.AppendLine("  recent-events.jsonl   the last few hundred BusinessBridge events");
            sb.AppendLine();
            sb.AppendLine("What is NOT in it");
            sb.AppendLine("  your Windows user name, computer name, Steam id or any account id");
            sb.AppendLine("  your save files, your character id or your save name (only a scrambled token that is stable on this PC)");
            sb.AppendLine("  your world seed");
            sb.AppendLine("  full paths: they are shortened to %GAME%, %WORKSHOP%, %MODSLOCAL% and %USERPROFILE%");
            sb.AppendLine("  the names you gave your own businesses (they are replaced by a token)");
            sb.AppendLine("  Player.log, unless you switched on 'Include sanitized Player.log' before creating the bundle");
            sb.AppendLine();
            sb.AppendLine("Before this ZIP was created, every file in it was scanned again for your user name, computer name,");
            sb.AppendLine("profile/game/mod/workshop paths and save identifiers; had any been found, no bundle would have been made.");
            sb.AppendLine();
            sb.AppendLine("Names of AI businesses, street addresses, districts, business types and layout names ARE included:");
            sb.AppendLine("they come from the game and the mods, not from you, and they are what a problem is diagnosed from.");
            return sb.ToString();
        }

        private static string EnvironmentJson()
        {
            var json = new Json();
            EnvironmentReport.WriteJson(json);
            return json.ToString();
        }

        private static string Registrations()
        {
            var json = new Json();
            BridgeCore.WriteRegistrationsJson(json);
            return json.ToString();
        }

        /// <summary>
        /// Opens one unnamed root object, lets three writers add their own sections to it, then
        /// closes it, so cache-state.json holds a single JSON object with TemplateCacheAdapter's
        /// "cache" section inside.
        /// </summary>
        private static string CacheState()
        {
            var json = new Json();
            json.Object(null);
            TemplateCacheAdapter.WriteJson(json, BridgeCore.AppliedTemplates);
            LayoutStore.WriteJson(json);
            BridgeEvents.WriteJson(json);
            json.EndObject();
            return json.ToString();
        }

        private static string RecentEvents()
        {
            var sb = new StringBuilder();
            // JSON Lines output: one object per Diagnostics record, with the fields t, level, cat
            // and msg.
            foreach (var record in Diagnostics.Snapshot())
                sb.AppendLine(Json.Line("t", record.Time, "level", record.Level, "cat", record.Category, "msg", record.Message));
            return sb.ToString();
        }

        /// <summary>
        /// Copies one of BusinessBridge's own logs through Anon.Text; a missing source is skipped
        /// silently, and a read or write error is replaced by a placeholder named after the log.
        /// </summary>
        private static void CopyOwnLog(string staging, string source, string name)
        {
            try
            {
                if (!File.Exists(source)) return;
                string text = ReadShared(source);
                File.WriteAllText(Path.Combine(staging, name), Anon.Text(text));
            }
            catch (Exception ex)
            {
                // The placeholder holds only the exception type name and sits in staging, where
                // the scan checks it like any other file.
                File.WriteAllText(Path.Combine(staging, name + ".missing.txt"), "could not be copied: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Player.log, sanitised: each line goes through Anon.Text, then the save-folder ids and the loaded
        /// save's own identifiers are replaced by their stable tokens. Only the last lines are kept.
        /// </summary>
        private static void CopySanitisedPlayerLog(string staging)
        {
            // Every outcome writes to this one name: the sanitised log, a not-found note or a
            // read-error note.
            string target = Path.Combine(staging, "player-log-sanitized.log");
            try
            {
                string playerLog = Path.Combine(Application.persistentDataPath, "Player.log");
                if (!File.Exists(playerLog))
                {
                    File.WriteAllText(target, "Player.log was not found next to the BusinessBridge folder.\n");
                    return;
                }

                var lines = new List<string>();
                // FileShare.ReadWrite lets the file be opened while the game still has Player.log
                // open for writing.
                using (var stream = new FileStream(playerLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lines.Add(line);
                        // Sliding window: once the list passes PlayerLogMaxLines the oldest line
                        // is dropped, so a 25000-line log ends up with its last 20000 lines.
                        if (lines.Count > PlayerLogMaxLines) lines.RemoveAt(0);
                    }
                }

                var saveTokens = SaveIdentifierReplacements();
                var sb = new StringBuilder();
                sb.AppendLine("Player.log, sanitized by BusinessBridge: paths, user name, computer name, save-folder ids and the loaded save name replaced.");
                sb.AppendLine("Lines other mods wrote are included as they were written, minus those replacements.");
                sb.AppendLine("Showing at most the last " + PlayerLogMaxLines.ToString(CultureInfo.InvariantCulture) + " lines.");
                sb.AppendLine("----");
                foreach (string raw in lines)
                {
                    // Anon.Text runs first, then each save identifier is replaced in longest-first
                    // order using ordinal matching.
                    string line = Anon.Text(raw);
                    foreach (var pair in saveTokens)
                        if (line.IndexOf(pair.Key, StringComparison.Ordinal) >= 0)
                            line = line.Replace(pair.Key, pair.Value);
                    sb.AppendLine(line);
                }
                File.WriteAllText(target, sb.ToString());
            }
            catch (Exception ex)
            {
                // Only the exception type name is written, so the note itself carries no path.
                File.WriteAllText(target, "Player.log could not be read: " + ex.GetType().Name + "\n");
            }
        }

        /// <summary>
        /// (real, token) pairs for the identifiers a save path is made of, longest first.
        /// </summary>
        private static List<KeyValuePair<string, string>> SaveIdentifierReplacements()
        {
            // Pairs come from two sources: every save folder name two levels below SaveGames
            // (character folder, then save folder) and the loaded save's character id, save name
            // and seed. An exception stops collecting but keeps the pairs already found.
            var pairs = new List<KeyValuePair<string, string>>();
            try
            {
                string saveRoot = Path.Combine(Application.persistentDataPath, "SaveGames");
                if (Directory.Exists(saveRoot))
                    foreach (string character in Directory.GetDirectories(saveRoot))
                        foreach (string folder in Directory.GetDirectories(character))
                        {
                            string name = Path.GetFileName(folder);
                            // Folder names and ids shorter than 8 characters, and save names
                            // shorter than 3, are left out, so very short strings are not replaced
                            // wherever they appear in the log.
                            if (name.Length >= 8) pairs.Add(new KeyValuePair<string, string>(name, Anon.Token("character", name)));
                        }

                // Current is null when no save is loaded; then only the folder names are used.
                GameInstance game = SaveGameManager.Current;
                if (game != null)
                {
                    if (!string.IsNullOrEmpty(game.characterId) && game.characterId.Length >= 8)
                        pairs.Add(new KeyValuePair<string, string>(game.characterId, Anon.Token("character", game.characterId)));
                    if (!string.IsNullOrEmpty(game.SaveGameName) && game.SaveGameName.Length >= 3)
                        pairs.Add(new KeyValuePair<string, string>(game.SaveGameName, Anon.Token("save", game.SaveGameName)));
                    if (!string.IsNullOrEmpty(game.seed) && game.seed.Length >= 8)
                        pairs.Add(new KeyValuePair<string, string>(game.seed, Anon.Token("seed", game.seed)));
                }
            }
            catch (Exception)
            {
            }
            // Longest first means a key that contains a shorter key is replaced whole before the
            // shorter one can split it; with keys of 12 and 8 characters, the 12-character one is
            // applied first.
            pairs.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length)); // longest first
            return pairs;
        }

        /// <summary>
        /// Opens a file even while another writer has it open.
        /// </summary>
        private static string ReadShared(string path)
        {
            // Shared read access, as with Player.log, so a log another writer still has open can
            // be read.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// If X.zip exists it tries X-2.zip, X-3.zip and so on up to X-99.zip, returning the first
        /// that does not exist; if all exist it returns the original path unchanged.
        /// </summary>
        private static string Unique(string path)
        {
            if (!File.Exists(path)) return path;
            string directory = Path.GetDirectoryName(path);
            string stem = Path.GetFileNameWithoutExtension(path);
            for (int i = 2; i < 100; i++)
            {
                // The .zip extension is added back because the stem has it stripped.
                string candidate = Path.Combine(directory, stem + "-" + i.ToString(CultureInfo.InvariantCulture) + ".zip");
                if (!File.Exists(candidate)) return candidate;
            }
            return path;
        }
    }
}
