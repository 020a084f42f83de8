using System;
using System.Collections.Generic;
using System.Linq;
using UI.Notification;

namespace GarriLix.Harmony
{
    /// <summary>
    /// Shows a disabled feature's plain-language player notice through the
    /// game's own notification channel, each feature AT MOST ONCE per session,
    /// and names the other mod only when one was identified as the cause.
    ///
    /// The game's notification channel only exists once the UI is up, so a
    /// disable that happens during startup is QUEUED and shown at a later check.
    /// </summary>
    internal sealed class CompatNotices
    {
        // Shown for the whole session regardless of which session object: the
        // "once per session" rule must survive a stop and a later load.
        private static readonly HashSet<string> s_shown = new HashSet<string>(StringComparer.Ordinal);

        private readonly string _noticeId;
        private readonly string _manyKey;
        private readonly string _causeKey;
        private readonly string _andKey;
        private readonly Action _onClick;
        private readonly Action<string> _info;
        private readonly Action<string> _warn;
        private readonly string _prefix;
        private readonly List<FeatureOutcome> _pending = new List<FeatureOutcome>();

        public CompatNotices(string noticeId, string manyKey, string causeKey, string andKey,
            Action onClick, string logPrefix, Action<string> info, Action<string> warn)
        {
            _noticeId = noticeId;
            _manyKey = manyKey;
            _causeKey = causeKey;
            _andKey = andKey;
            _onClick = onClick;
            _prefix = logPrefix;
            _info = info ?? delegate { };
            _warn = warn ?? delegate { };
        }

        public string Queue(FeatureOutcome o)
        {
            // Features already shown this session are never queued again.
            if (s_shown.Contains(o.Feature.Id)) return "already shown this session";
            // Queueing the same outcome twice would list it twice in the message.
            if (!_pending.Contains(o)) _pending.Add(o);
            return "queued (shown at the next city ready or new-day check)";
        }

        /// <summary>
        /// Shows any queued notices at a boundary. The whole call is
        /// guarded: a notification-UI problem is reported and never escalates.
        /// </summary>
        public void ShowPending(string stage)
        {
            // This drops entries that another session object showed after they were queued.
            _pending.RemoveAll(o => s_shown.Contains(o.Feature.Id));
            if (_pending.Count == 0) return;
            try
            {
                // The UI is not up yet; pending entries stay for the next boundary.
                if (Notifications.onShow == null)
                {
                    _info(_prefix + " compatibility notice deferred: the notification UI is not available at " + stage);
                    return;
                }

                string key;
                var args = new Dictionary<string, string>();
                if (_pending.Count == 1)
                {
                    var f = _pending[0];
                    key = f.Feature.NoticeKey;
                    // An empty cause is passed when no single conflicting mod was named.
                    args["cause"] = f.ConflictMod == null ? string.Empty
                        : Localizor.LocalizorManager.GetLocalization(_causeKey, new Dictionary<string, string> { { "mod", f.ConflictMod } });
                }
                else
                {
                    key = _manyKey;
                    var names = _pending.Select(o => Localizor.LocalizorManager.GetLocalization(o.Feature.ShortNameKey)).ToList();
                    string and = Localizor.LocalizorManager.GetLocalization(_andKey);
                    // Example: A, B → "A" + and + "B"; A, B, C → "A, B," + and + "C".
                    args["features"] = names.Count == 2
                        ? names[0] + and + names[1]
                        : string.Join(", ", names.Take(names.Count - 1).ToArray()) + "," + and + names.Last();
                }
                // The notice id includes every feature id, for example noticeId + ":f1+f2".
                var ids = string.Join("+", _pending.Select(o => o.Feature.Id).ToArray());

                Notifications.Show(NotificationType.Neutral, key, args, 20f, _noticeId + ":" + ids,
                    _onClick, true, false);

                string shown;
                // The localized text is only for the log; the key is used if lookup fails.
                try { shown = Localizor.LocalizorManager.GetLocalization(key, args); } catch { shown = key; }
                _info(_prefix + " player notice SHOWN at " + stage + " for " + ids +
                    " (not repeated this session): \"" + shown + "\"");
                // Entries are marked shown only after Show returned, so a throwing Show leaves
                // them queued for a retry.
                foreach (var o in _pending)
                {
                    s_shown.Add(o.Feature.Id);
                    o.Notice = "shown at " + stage;
                }
                _pending.Clear();
            }
            catch (Exception e)
            {
                _warn(_prefix + " compatibility notice could not be shown (" + e.GetType().Name + ": " +
                    e.Message + "); details remain in Player.log");
            }
        }
    }
}
