/*
 * Shows the mod's release notes in a confirm dialog once per character and version after a city
 * loads. CityReady arms a pending flag and subscribes to game events: screenshot mode, a new hour,
 * and closing the full menu or city map. Each of those events calls TryShow to retry. TryShow
 * checks that no other UI is open, asks ReleaseNotes for a note given the newest acknowledged
 * version, and shows it. Answering records the session key in memory and, when acknowledged for a
 * usable character id, writes through WhatsNewStore. Stop clears the flag and all subscriptions
 * once the dialog opens, nothing is pending, or something fails.
 */
using System;
using System.Collections.Generic;
using Localizor;
using Localizor.LanguageChangeEvent;
using Player.HUD.ItemInfoOverlays;
using UI;
using UI.InteriorDesigner;
using UI.MiniMenu;
using UI.Smartphone;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BusinessBridge
{
    /// <summary>
    /// Shows the release notes once.
    /// </summary>
    internal static class WhatsNew
    {
        /// <summary>
        /// Every localization key for the dialog's title, body and buttons is built from this
        /// prefix.
        /// </summary>
        const string K = ModIdentity.KeyPrefix;

        /// <summary>
        /// True from CityReady until Stop; TryShow returns at once while it is false.
        /// </summary>
        static bool _pending;
        /// <summary>
        /// Set while screenshot mode hides the UI; ReadyForDialog refuses to show the dialog then.
        /// </summary>
        static bool _uiHiddenForScreenshot;
        /// <summary>
        /// The handler delegates are kept so that Stop can unsubscribe the exact instances that
        /// were added.
        /// </summary>
        static Action<bool> _onScreenshotMode;
        static Action _onNewHour;
        static Action<bool> _onFullMenuToggle;
        static Action<bool> _onCityMapToggle;

        /// <summary>
        /// Session keys answered either way while the process runs; they are never written out, so
        /// a dismissal only suppresses the notes in memory.
        /// </summary>
        static readonly HashSet<string> AcknowledgedThisSession =
            new HashSet<string>(StringComparer.Ordinal);

        internal static void Info(string message) => BridgeLog.Info("whatsnew", message);

        internal static void Warn(string message) => BridgeLog.Warn("whatsnew", message);

        public static void CityReady()
        {
            // Removes handlers left from an earlier city first, so a second call does not leave
            // duplicate subscriptions.
            Stop();

            _pending = true;
            _uiHiddenForScreenshot = false;
            // Leaving screenshot mode retries at once; entering it only blocks showing.
            _onScreenshotMode = delegate (bool uiVisible)
            {
                _uiHiddenForScreenshot = !uiVisible;
                if (uiVisible)
                    TryShow();
            };
            // A new hour and closing the full menu or city map are further moments to retry while
            // the dialog could not yet be shown.
            _onNewHour = TryShow;
            _onFullMenuToggle = delegate (bool open) { if (!open) TryShow(); };
            _onCityMapToggle = delegate (bool open) { if (!open) TryShow(); };
            GlobalEvents.onScreenshotModeToggled += _onScreenshotMode;
            GlobalEvents.onNewHour += _onNewHour;
            GlobalEvents.onFullMenuToggle += _onFullMenuToggle;
            GlobalEvents.onCityMapToggle += _onCityMapToggle;

            // First attempt right away; if the UI is busy, the event handlers retry later.
            TryShow();
        }

        public static void Stop()
        {
            // Each handler is removed only if set and then cleared, so repeated calls change
            // nothing.
            _pending = false;
            if (_onScreenshotMode != null)
                GlobalEvents.onScreenshotModeToggled -= _onScreenshotMode;
            if (_onNewHour != null)
                GlobalEvents.onNewHour -= _onNewHour;
            if (_onFullMenuToggle != null)
                GlobalEvents.onFullMenuToggle -= _onFullMenuToggle;
            if (_onCityMapToggle != null)
                GlobalEvents.onCityMapToggle -= _onCityMapToggle;
            _onScreenshotMode = null;
            _onNewHour = null;
            _onFullMenuToggle = null;
            _onCityMapToggle = null;
        }

        /// <summary>
        /// A save without a usable character id falls back to its name.
        /// </summary>
        internal static string SessionKey(string characterId, string saveName, string version)
        {
            // Example: id abc and version v give character:abc|v; an id containing a space with a
            // null save name gives save:|v, so saves without a usable id are told apart only by
            // name.
            return (WhatsNewStore.IsUsableCharacterId(characterId)
                       ? "character:" + characterId
                       : "save:" + (saveName ?? string.Empty)) + "|" + version;
        }

        /// <summary>
        /// The newer of the two records, compared numerically rather than as text.
        /// </summary>
        internal static string Acknowledged(string characterId,
                                            IDictionary<string, string> saveData)
        {
            // Combines the per-character file record with the one in the save's data. Whichever
            // parses to the later version wins, so an answer stored in either place counts.
            return WhatsNewStore.Newest(WhatsNewStore.Read(characterId),
                                        SaveStore.Read(saveData, SaveStore.WhatsNewSeenKey));
        }

        static void TryShow()
        {
            if (!_pending) return;
            try
            {
                // Returns without stopping when the UI is busy, leaving the handlers to retry.
                if (!ReadyForDialog()) return;
                GameInstance save = SaveGameManager.Current;
                if (save == null) return;
                string version = ModIdentity.Version;
                string cid = save.characterId;
                string key = SessionKey(cid, save.SaveGameName, version);
                // An answer earlier in this session, including a dismissal, is passed to
                // ReleaseNotes.Pending alongside the persisted version.
                bool sessionAnswered = AcknowledgedThisSession.Contains(key);
                ReleaseNote note = ReleaseNotes.Pending(Acknowledged(cid, SaveStore.Current()),
                                                        version, sessionAnswered);
                if (note == null)
                {
                    // Already answered for this character, and this version still announces nothing.
                    Stop();
                    return;
                }
                // Stops only if the dialog actually opened; otherwise the note stays pending for
                // the next event.
                if (Show(save, cid, note, version, key))
                {
                    Stop();
                    Info("release notes for " + version + " shown"
                        + (WhatsNewStore.IsUsableCharacterId(cid)
                            ? string.Empty
                            : "; the save has no usable character id, so a dismissal holds for this session only"));
                }
            }
            catch (Exception e)
            {
                // Any failure stops retrying for this city, so the same error is not hit again
                // every hour.
                Stop();
                Warn("the release notes could not be shown this session. "
                    + e.GetType().Name + ": " + e.Message);
            }
        }

        static bool ReadyForDialog()
        {
            // Every condition must hold: the confirm dialog's show hook is set, and no screenshot
            // mode, placement mode, designer, full menu, blueprint panel, map, mini menu, other
            // confirm dialog or blueprint overlay is active. The overlay check applies only when
            // an OverlayManager instance exists.
            return HudConfirm.onShow != null
                && !_uiHiddenForScreenshot
                && !BigAmbitions.PlacementSystem.PlacementSystem.IsInPlacementMode
                && !InteriorDesignerUI.IsOpen
                && !FullMenu.IsOpen
                && !BlueprintsUI.BlueprintsPanel.IsOpen
                && !CityMap.IsOpen
                && !MiniMenu.IsOpen
                && !HudConfirm.isOpen
                && (OverlayManager.Instance == null || !OverlayManager.IsBlueprintMode);
        }

        /// <summary>
        /// Returns whether HudConfirm accepted the show.
        /// </summary>
        static bool Show(GameInstance save, string characterId, ReleaseNote note,
                         string version, string sessionKey)
        {
            // Each line is resolved through Localized, which falls back to the key itself.
            List<string> lines = ReleaseNotes.Lines(note, Localized);
            LanguageChangeEventDataHolder title =
                LanguageChangeEventDataHolder.Create(K + "whatsnew_title", null, "", "", "");
            title.Arguments = new Dictionary<string, string> { { "version", version } };
            LanguageChangeEventDataHolder body =
                LanguageChangeEventDataHolder.Create(K + "whatsnew_body", null, "", "", "");
            // Joins the lines into bullets: lines A and B become "• A", a newline, then "• B"; an
            // empty list leaves a lone bullet.
            body.Arguments = new Dictionary<string, string>
                { { "lines", "• " + string.Join("\n• ", lines.ToArray()) } };

            // Both buttons route here, with true for OK and false for close.
            Action<bool> answered = delegate (bool acknowledged)
            {
                try
                {
                    // Ignores an answer that arrives after another save became current, so it is
                    // not filed under the wrong character.
                    if (SaveGameManager.Current != save) return;
                    // Either answer suppresses the notes for the rest of the session.
                    AcknowledgedThisSession.Add(sessionKey);
                    // Only an acknowledgement with a usable character id is written to disk; a
                    // dismissal, or a save without a usable id, is remembered in memory only.
                    if (!acknowledged)
                    {
                        Info("release notes for " + version + " dismissed for this session");
                    }
                    else if (WhatsNewStore.IsUsableCharacterId(characterId)
                             && WhatsNewStore.Acknowledge(characterId, version))
                    {
                        Info("release notes for " + version + " acknowledged for this character");
                    }
                }
                catch (Exception e)
                {
                    // Deliberately no rethrow.
                    Warn("recording the answer to the release notes failed. "
                        + e.GetType().Name + ": " + e.Message);
                }
            };

            HudConfirm.Show(
                title,
                body,
                delegate () { answered(true); },
                delegate () { answered(false); },
                K + "whatsnew_ok",
                K + "whatsnew_close",
                false,
                false);

            // The dialog counts as shown only if HudConfirm reports it open right after the call.
            return HudConfirm.isOpen;
        }

        static string Localized(string key)
        {
            try
            {
                string localized = LocalizorManager.GetLocalization(key, null);
                // A lookup that returns nothing or echoes the key counts as missing, so the raw
                // key is shown instead.
                if (!string.IsNullOrEmpty(localized) && localized != key)
                    return localized;
            }
            catch (Exception e)
            {
                Warn("looking up release-note text failed. " + e.GetType().Name + ": " + e.Message);
            }
            return key;
        }
    }
}
