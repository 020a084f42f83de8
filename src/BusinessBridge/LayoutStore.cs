/*
 * Loads business layouts from files or from JSON text, and keeps the game's layout registry in
 * step with the set the bridge wants. Owned records exactly which registry entries this code
 * inserted. Sync removes stale owned keys, but only when the registry still holds the very
 * instance recorded, and adds wanted sets unless another source already holds that key.
 * AllPresent, WriteJson and RemoveAll compare Owned with the live registry by reference identity,
 * so an entry replaced from elsewhere no longer counts as ours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BusinessLayoutSets;
using Newtonsoft.Json;

namespace BusinessBridge
{
    /// <summary>
    /// Layouts entered in the bridge go into the game's layout registry
    /// (BusinessLayoutSetHelper.GetAllBusinessLayoutSets, keyed businessType|size|version|name lower).
    /// We only add entries of our own; an entry another source already put there is kept.
    /// </summary>
    internal static class LayoutStore
    {
        /// <summary>
        /// Only the name is lowercased; the other three parts use their default text form. For
        /// example, a name "Corner Shop" ends the key with "|corner shop", and a null name leaves
        /// the last part empty.
        /// </summary>
        internal static string Key(BusinessLayoutSet set)
        {
            return string.Format("{0}|{1}|{2}|{3}", set.BusinessType, set.BuildingSize, set.BuildingVersion,
                (set.LayoutName ?? string.Empty).ToLowerInvariant());
        }

        /// <summary>The layout file itself, parsed by the game's own layout deserialiser.</summary>
        internal static BusinessLayoutSet Load(string path, out string problem)
        {
            problem = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                problem = "layout file not found: " + path;
                return null;
            }

            // An exception from the game's deserialiser is not caught here and reaches the caller.
            // Only a null result is turned into a problem message.
            BusinessLayoutSet set = BusinessLayoutSetHelper.Deserialize(path);
            if (set == null)
            {
                problem = "layout file could not be read: " + path;
                return null;
            }

            // The file name without its extension replaces any name stored in the file, which also
            // decides the Key and therefore the registry slot.
            set.LayoutName = Path.GetFileNameWithoutExtension(path);
            return set;
        }

        /// <summary>
        /// A layout from JSON text instead of a file, deserialised with the converter the game
        /// uses for layout items; the given name stands in for the file name.
        /// </summary>
        internal static BusinessLayoutSet LoadContent(string name, string json, out string problem)
        {
            problem = null;
            if (string.IsNullOrWhiteSpace(name))
            {
                problem = "a layout in LayoutContents has no Name (it stands in for the file name, so it must be set)";
                return null;
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                problem = "layout content '" + name + "' is empty";
                return null;
            }

            BusinessLayoutSet set;
            try
            {
                // Both a deserialisation exception and a null result are reported through problem
                // instead of being thrown.
                set = JsonConvert.DeserializeObject<BusinessLayoutSet>(json, GameLayoutJsonSettings());
            }
            catch (Exception exception)
            {
                problem = "layout content '" + name + "' could not be read: " + exception.GetType().Name + ": " + exception.Message;
                return null;
            }

            if (set == null)
            {
                problem = "layout content '" + name + "' could not be read: the JSON is not a BusinessLayoutSet";
                return null;
            }

            // As with Load, the given name replaces any name contained in the JSON.
            set.LayoutName = name;
            return set;
        }

        /// <summary>
        /// Builds a new settings object on each call, registering the game's converter for the
        /// layout Item type.
        /// </summary>
        private static JsonSerializerSettings GameLayoutJsonSettings()
        {
            return new JsonSerializerSettings
            {
                Converters = new List<JsonConverter> { new TypeJsonConverter<BusinessLayoutSets.Item>() }
            };
        }

        /// <summary>
        /// Makes exactly the given sets present: ours already there are kept, stale ones of ours are
        /// removed, and a set another source already put there is never replaced or removed.
        /// </summary>
        internal static void Sync(IEnumerable<BusinessLayoutSet> wantedSets)
        {
            Dictionary<string, BusinessLayoutSet> cache = BusinessLayoutSetHelper.GetAllBusinessLayoutSets();
            var wanted = new Dictionary<string, BusinessLayoutSet>(StringComparer.Ordinal);
            foreach (BusinessLayoutSet set in wantedSets)
            {
                // A later set with the same key replaces an earlier one, so duplicates collapse to
                // the last set given.
                wanted[Key(set)] = set;
            }

            // ToList takes a snapshot of the keys because Owned is modified inside the loop. A
            // stale owned entry leaves the registry only if the registry still holds that exact
            // instance; either way it is removed from Owned.
            foreach (string key in Owned.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
            {
                if (cache.TryGetValue(key, out BusinessLayoutSet present) && ReferenceEquals(present, Owned[key]))
                {
                    cache.Remove(key);
                }

                Owned.Remove(key);
            }

            foreach (KeyValuePair<string, BusinessLayoutSet> pair in wanted)
            {
                // Skips a key held by another source, meaning it is in the registry, not recorded
                // as ours, and a different instance. A key already in Owned is overwritten with
                // the new set even if the registry entry was replaced in the meantime.
                if (cache.TryGetValue(pair.Key, out BusinessLayoutSet present)
                    && !Owned.ContainsKey(pair.Key) && !ReferenceEquals(present, pair.Value))
                {
                    BridgeLog.WarnOnce("layout-conflict|" + pair.Key,
                        "layout " + pair.Key + " already exists in the game cache from another source; keeping that one");
                    continue;
                }

                cache[pair.Key] = pair.Value;
                Owned[pair.Key] = pair.Value;
            }
        }

        /// <summary>Whether every set this bridge put in the cache is still present there.</summary>
        internal static bool AllPresent()
        {
            try
            {
                Dictionary<string, BusinessLayoutSet> cache = BusinessLayoutSetHelper.GetAllBusinessLayoutSets();
                // True when Owned is empty. Any exception reads as false.
                return Owned.All(kv => cache.TryGetValue(kv.Key, out BusinessLayoutSet present) && ReferenceEquals(present, kv.Value));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lists owned layouts in ordinal key order. presentInGameCache means the registry still
        /// holds that same instance.
        /// </summary>
        internal static void WriteJson(Json json)
        {
            json.Array("layouts");
            try
            {
                if (Owned.Count == 0)
                {
                    // This early return closes the array itself, so the EndArray at the end is not
                    // reached twice.
                    json.EndArray();
                    return;
                }

                Dictionary<string, BusinessLayoutSet> cache = BusinessLayoutSetHelper.GetAllBusinessLayoutSets();
                foreach (KeyValuePair<string, BusinessLayoutSet> pair in Owned.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    bool present = cache.TryGetValue(pair.Key, out BusinessLayoutSet set) && ReferenceEquals(set, pair.Value);
                    json.Object()
                        .Prop("key", pair.Key)
                        .Prop("layoutName", pair.Value.LayoutName)
                        .Prop("businessType", pair.Value.BusinessType)
                        .Prop("buildingSize", pair.Value.BuildingSize)
                        .Prop("buildingVersion", pair.Value.BuildingVersion)
                        .Prop("items", pair.Value.Items?.Count ?? 0)
                        .Prop("presentInGameCache", present)
                        .EndObject();
                }
            }
            catch (Exception exception)
            {
                json.Object().Prop("error", exception.GetType().Name + ": " + Anon.Text(exception.Message)).EndObject();
            }

            json.EndArray();
        }

        /// <summary>
        /// Returns how many registry entries were actually removed; entries that another source
        /// replaced are left in place.
        /// </summary>
        internal static int RemoveAll()
        {
            int removed = 0;
            try
            {
                Dictionary<string, BusinessLayoutSet> cache = BusinessLayoutSetHelper.GetAllBusinessLayoutSets();
                foreach (KeyValuePair<string, BusinessLayoutSet> pair in Owned)
                {
                    if (cache.TryGetValue(pair.Key, out BusinessLayoutSet present) && ReferenceEquals(present, pair.Value))
                    {
                        cache.Remove(pair.Key);
                        removed++;
                    }
                }
            }
            catch (Exception exception)
            {
                BridgeLog.Warn("removing layouts failed: " + exception.GetType().Name + ": " + exception.Message);
            }

            // Owned is cleared even after an exception, so the bridge forgets every layout it
            // added.
            Owned.Clear();
            return removed;
        }

        /// <summary>
        /// Maps each key to the exact instance this class put in the registry. Ownership is decided
        /// by identity, not by equality.
        /// </summary>
        private static readonly Dictionary<string, BusinessLayoutSet> Owned =
            new Dictionary<string, BusinessLayoutSet>(StringComparer.Ordinal);
    }
}
