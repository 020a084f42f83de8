/*
 * Keeps a running picture of bridged businesses in the loaded save and logs the differences each
 * time the game reports a building registration change. Attach subscribes a cached handler that
 * calls Sweep. Sweep compares the save's registration list with the Known snapshots, which are
 * keyed by address, and with BaselinedTypes. Detach unsubscribes and clears both, so the next
 * session starts empty. The first sweep that meets a bridged type records that type's existing
 * businesses in one batched line; later appearances, changes and disappearances of that type are
 * logged one by one. WriteJson reads the same Known map for the state dump.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BusinessBridge
{
    /// <summary>
    /// Watches the save's building-registration list and logs bridged
    /// businesses appearing, changing and closing while the city is loaded.
    ///
    /// Hook: GlobalEvents.onBuildingRegistrationChange. A full reconciliation
    /// over the list runs on each firing; no per-frame polling, no patching.
    ///
    /// Errors never propagate into the game: Sweep is called from a game
    /// event, so it catches, logs one warning, and detaches the watch for this
    /// city session.
    /// </summary>
    internal static class BridgeEvents
    {
        /// <summary>
        /// One tracked registration: what we knew about it last time we looked,
        /// so a later sweep can tell a business that changed apart from one it
        /// never saw. Tracked by address, not by reference.
        /// </summary>
        private sealed class Snapshot
        {
            /// <summary>
            /// Type, name and owner are compared between sweeps to detect a change. District and
            /// CreationDay are only carried for log lines and the dump.
            /// </summary>
            internal string BusinessType;
            internal string BusinessName;
            internal string Owner;
            internal string District;
            internal int CreationDay;
        }

        /// <summary>
        /// Keyed by the string from Key, so two registrations at one address share one entry, and
        /// the later one in a sweep is compared against the earlier. The ordinal comparer keeps
        /// keys case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Snapshot> Known =
            new Dictionary<string, Snapshot>(StringComparer.Ordinal);

        // Bridged types already counted in a sweep. A new business of such a
        // type is logged as an opening; businesses found when a type is first
        // seen are recorded as present instead.
        private static readonly HashSet<string> BaselinedTypes =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Held so Detach removes the exact delegate instance that Attach added. _attached stops a
        /// second Attach from subscribing twice.
        /// </summary>
        private static Action<Address> _onRegistrationChange;
        private static bool _attached;

        internal static void Attach()
        {
            try
            {
                if (_onRegistrationChange == null)
                {
                    // The event's address argument is ignored, so every firing reconciles the
                    // whole list. The null reason prints as "registration change" in the baseline
                    // line.
                    _onRegistrationChange = _ => Sweep(null);
                }
                // Checked after the handler is built, so repeated Attach calls reuse one delegate
                // and add it at most once.
                if (_attached) return;
                GlobalEvents.onBuildingRegistrationChange += _onRegistrationChange;
                _attached = true;
            }
            catch (Exception e)
            {
                BridgeLog.Warn("events", "could not watch building registrations: " + e.GetType().Name + ": " + e.Message);
            }
        }

        internal static void Detach()
        {
            try
            {
                if (_onRegistrationChange != null)
                {
                    GlobalEvents.onBuildingRegistrationChange -= _onRegistrationChange;
                }
            }
            catch { /* best effort at unload */ }
            // Reset even when unsubscribing threw, so a later Attach subscribes again. Because
            // both collections are cleared, the next sweep treats every bridged type as new and
            // records its businesses in the batched line rather than as openings.
            _attached = false;
            Known.Clear();
            BaselinedTypes.Clear();
        }

        /// <summary>
        /// Reconciles the save's registrations against what we last saw and
        /// logs bridged businesses opening, changing or closing. With
        /// summarize, also lists every bridged business present.
        /// </summary>
        internal static void Sweep(string reason, bool summarize = false)
        {
            try
            {
                GameInstance save = SaveGameManager.Current;
                // A null save or list returns before any state is touched, so Known survives the
                // gap while a city loads.
                if (save?.BuildingRegistrations == null)
                {
                    return; // menu, or a city not fully loaded yet
                }
                HashSet<string> types = BridgeCore.RegisteredBusinessTypes();

                // Forget businesses of a type that is no longer registered.
                foreach (string gone in Known
                    .Where(kv => !types.Contains(kv.Value.BusinessType))
                    .Select(kv => kv.Key).ToList())
                {
                    Known.Remove(gone);
                }

                // Forget the baseline for a type no longer registered, so
                // re-bridging it later counts its kept businesses again instead
                // of logging each one of them as a fresh opening.
                BaselinedTypes.RemoveWhere(t => !types.Contains(t));

                // With no types registered, the pruning above has already emptied both Known and
                // BaselinedTypes, so there is nothing left to compare.
                if (types.Count == 0) return;

                List<string> newlyBaselined = types
                    .Where(t => !BaselinedTypes.Contains(t)).ToList();
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                List<string> opened = new List<string>();
                List<string> quietBaseline = new List<string>();
                List<string> changed = new List<string>();

                foreach (BuildingRegistration reg in save.BuildingRegistrations)
                {
                    // Registrations without a bridged type are skipped and never enter seen. A
                    // Known entry whose registration turned vanilla is therefore treated as closed
                    // below.
                    if (reg == null || reg.businessTypeName == null
                        || !types.Contains(reg.businessTypeName))
                    {
                        continue; // a vanilla status, or a stale null entry
                    }
                    string key = Key(reg);
                    seen.Add(key);
                    Snapshot now = Describe(reg);
                    Snapshot before;
                    // A key not yet in Known is stored at once. Its line goes to quietBaseline
                    // when its type was baselined by an earlier sweep; otherwise it goes to
                    // opened, which feeds the batched baseline line.
                    if (!Known.TryGetValue(key, out before))
                    {
                        Known[key] = now;
                        (BaselinedTypes.Contains(now.BusinessType) ? quietBaseline : opened)
                            .Add(Line(key, now, save));
                        continue;
                    }
                    // Only a different name, owner or type replaces the stored snapshot. A
                    // different district or creation day is neither logged nor stored, so the
                    // first-seen values stay.
                    if (before.BusinessName != now.BusinessName
                        || before.Owner != now.Owner
                        || before.BusinessType != now.BusinessType)
                    {
                        Known[key] = now;
                        changed.Add(key + " is now " + now.BusinessType + " '"
                            + now.BusinessName + "' (" + now.Owner + "), was "
                            + before.BusinessType + " '" + before.BusinessName
                            + "' (" + before.Owner + ")");
                    }
                }

                // Every known key not seen in this sweep is dropped. The keys are copied to a list
                // first because Known is modified inside the loop.
                foreach (string gone in Known.Keys
                    .Where(k => !seen.Contains(k)).ToList())
                {
                    Snapshot was = Known[gone];
                    Known.Remove(gone);
                    // A closure is logged only when its type was baselined by an earlier sweep.
                    if (BaselinedTypes.Contains(was.BusinessType))
                    {
                        BridgeLog.Info("business", "business closed: " + was.BusinessType
                            + " '" + was.BusinessName + "' (" + was.Owner + ") at " + gone
                            + " in " + was.District + When(save));
                    }
                }

                // Baseline before logging, so a re-entrant change event cannot
                // double-count these. Everything registered this sweep is now
                // known, regardless of whether this sweep logged it.
                foreach (string t in newlyBaselined)
                {
                    BaselinedTypes.Add(t);
                }

                // Batched into one line for the whole set, so a single line
                // names them all rather than baselining each one a time.
                if (newlyBaselined.Count > 0)
                {
                    // already counts the existing businesses of the newly watched types. For
                    // example, two new types with three businesses between them give "existing
                    // businesses recorded as present: 3", followed by three indented lines.
                    int already = opened.Count;
                    BridgeLog.Info("business", string.Format(CultureInfo.InvariantCulture,
                        "bridged type(s) now watched ({0}): {1}; existing businesses recorded as present: {2}",
                        reason ?? "registration change", string.Join(", ", newlyBaselined), already)
                        + (already > 0 ? "\n  " + string.Join("\n  ", opened) : string.Empty));
                }
                // quietBaseline holds new businesses of types baselined in earlier sweeps. Each is
                // logged as its own opening after the batched line.
                foreach (string line in quietBaseline)
                {
                    BridgeLog.Info("business", "business opened: " + line);
                }
                foreach (string line in changed)
                {
                    BridgeLog.Info("business", "business changed: " + line);
                }

                // The summary lists all of Known sorted by address, including entries recorded in
                // this sweep. A null reason prints as empty inside the parentheses.
                if (summarize)
                {
                    List<string> present = Known
                        .OrderBy(k => k.Key, StringComparer.Ordinal)
                        .Select(k => Line(k.Key, k.Value, save)).ToList();
                    BridgeLog.Info("business", string.Format(CultureInfo.InvariantCulture,
                        "bridged businesses present ({0}): {1}", reason, present.Count)
                        + (present.Count > 0
                            ? "\n  " + string.Join("\n  ", present)
                            : string.Empty));
                }
            }
            catch (Exception e)
            {
                // WarnOnce remembers this key in BridgeLog, so a failure after a later Attach is
                // not warned again. Detach stops further sweeps from the event until Attach runs.
                BridgeLog.WarnOnce("events-sweep", "watching bridged businesses failed and is disabled for this session: " + e.GetType().Name + ": " + e.Message);
                Detach();
            }
        }

        /// <summary>
        /// Shared by the batched baseline line, the opening lines and the summary. The line has the
        /// form: type 'name' (owner) at address in district, created day N, followed by the game
        /// time from When.
        /// </summary>
        private static string Line(string key, Snapshot s, GameInstance save)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0} '{1}' ({2}) at {3} in {4}, created day {5}{6}",
                s.BusinessType, s.BusinessName, s.Owner, key, s.District,
                s.CreationDay, When(save));
        }

        /// <summary>
        /// The current game time for a log line; empty if it cannot be read.
        /// </summary>
        private static string When(GameInstance save)
        {
            try
            {
                // The hour is padded with the 00 format, and the minute is cast to int and then
                // padded. Day 12, hour 7, minute 5 gives ", now day 12 07:05". Any exception
                // yields an empty suffix instead of failing the log line.
                return string.Format(CultureInfo.InvariantCulture, ", now day {0} {1:00}:{2}", save.Day, save.Hour, ((int)save.Minute).ToString("00", CultureInfo.InvariantCulture));
            }
            catch { return string.Empty; }
        }

        private static Snapshot Describe(BuildingRegistration reg)
        {
            // Renting the building and owning it both count as the player's. Otherwise the owner
            // is "AI", or "AI rival" plus the rival id when one is set. The same flag goes to
            // Anon.BusinessName.
            bool own = reg.RentedByPlayer || reg.BuildingOwnedByPlayer;
            return new Snapshot
            {
                BusinessType = reg.businessTypeName,
                BusinessName = Anon.BusinessName(reg.BusinessName, own),
                Owner = own
                    ? "player"
                    : (string.IsNullOrEmpty(reg.businessOwnerRivalId)
                        ? "AI"
                        : "AI rival " + reg.businessOwnerRivalId),
                District = reg.Neighborhood,
                CreationDay = reg.creationDay,
            };
        }

        private static string Key(BuildingRegistration reg)
        {
            try
            {
                // Street name and number are joined by a space. If reading the address throws,
                // every such registration shares the key "unknown address".
                return reg.Address.streetName + " "
                    + reg.Address.streetNumber.ToString(CultureInfo.InvariantCulture);
            }
            catch { return "unknown address"; }
        }

        /// <summary>Current watch state for the state dump. Body only, no frame.</summary>
        internal static void WriteJson(Json json)
        {
            // The array is opened before the try and closed after it, so the output stays closed
            // even when enumeration fails; the error object lands inside the array after any
            // entries already written.
            json.Array("bridgedBusinesses");
            try
            {
                foreach (KeyValuePair<string, Snapshot> kv in
                    Known.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    json.Object().Prop("address", kv.Key)
                        .Prop("district", kv.Value.District)
                        .Prop("businessType", kv.Value.BusinessType)
                        .Prop("businessName", kv.Value.BusinessName)
                        .Prop("owner", kv.Value.Owner)
                        .Prop("creationDay", kv.Value.CreationDay)
                        .EndObject();
                }
            }
            catch (Exception e)
            {
                // The exception message passes through Anon.Text, as logged text does.
                json.Object().Prop("error", e.GetType().Name + ": " + Anon.Text(e.Message)).EndObject();
            }
            json.EndArray();
        }
    }
}
