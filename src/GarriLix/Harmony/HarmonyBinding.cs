using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GarriLix.Harmony {
    /// <summary>
    /// Discovery of the Harmony implementation available in this process, without
    /// naming any Harmony implementation in the code.
    ///
    /// <para>Deliberately nothing here references HarmonyLib: GarriLix binds
    /// late, after it has chosen which compatible copy to use, so that copy can
    /// be one the game bundles, one another mod ships, or one standing alone.</para>
    /// </summary>
    internal static class HarmonyBinding {
        /// <summary>
        /// The public name is matched case-insensitively and the private name ordinally.
        /// </summary>
        public const string PublicAssemblyName = "0Harmony";
        public const string PrivateAssemblyName = "GarriLix.Harmony";

        /// <summary>One managed assembly that claims to be a Harmony library.</summary>
        internal sealed class HarmonyAssemblyInfo {
            public Assembly Assembly;
            public string Name;
            public string Version;
            public string Flavour;
            public string Location;
            public string Mvid;
            public string Supplier;

            public override string ToString() =>
                Name + " " + Version + " (" + Flavour + ") mvid=" + Mvid + " at '" + Location
                + "', supplied by " + (Supplier ?? "an unidentified source (not inside a discovered mod folder)");
        }

        /// <summary>
        /// Every loaded managed assembly that could be a Harmony implementation,
        /// with what each one is.
        ///
        /// <para>Presence of a 0Harmony assembly is not evidence that Harmony is
        /// usable, so this only inventories; the usability decision is made
        /// separately and checked member by member.</para>
        /// </summary>
        public static List<HarmonyAssemblyInfo> Inventory() {
            var result = new List<HarmonyAssemblyInfo>();
            Assembly[] all;
            try { all = AppDomain.CurrentDomain.GetAssemblies(); }
            catch { return result; }
            foreach (var a in all) {
                // The flavour is probed FIRST and everything else afterwards:
                // a non-Harmony assembly is never asked its location.
                var flavour = Flavour(a);
                // Flavour also returns "not-harmony" for dynamic assemblies and whenever probing
                // throws, so those assemblies are dropped here as well.
                if (flavour == "not-harmony") continue;
                var loc = SafeLocation(a);
                result.Add(new HarmonyAssemblyInfo {
                    Assembly = a,
                    Name = SafeName(a),
                    Version = SafeVersion(a),
                    Flavour = flavour,
                    Location = loc,
                    Mvid = SafeMvid(a),
                    Supplier = ModAttribution.ModForPath(loc)
                });
            }
            return result;
        }

        /// <summary>
        /// Both engine candidates. A private candidate that cannot be used is
        /// reported but never makes the shared public engine unusable.
        /// </summary>
        internal sealed class EngineCandidates {
            public string PublicDetail;
            public string PrivateDetail;
            public HarmonyAssemblyInfo PublicInfo;
            public HarmonyAssemblyInfo PrivateInfo;
            public List<IHarmonyEngine> Usable = new List<IHarmonyEngine>();
            public List<HarmonyAssemblyInfo> Inventory = new List<HarmonyAssemblyInfo>();
        }

        public static EngineCandidates Candidates(string harmonyId) {
            var c = new EngineCandidates();
            // If the inventory fails, it stays empty. Both infos are then null, and both engines
            // report that they are not loaded.
            try { c.Inventory = Inventory(); } catch { }
            // Find returns the first match only. A second loaded copy with the same name is never
            // considered.
            c.PublicInfo = c.Inventory.Find(i => string.Equals(i.Name, PublicAssemblyName, StringComparison.OrdinalIgnoreCase));
            c.PrivateInfo = c.Inventory.Find(i => string.Equals(i.Name, PrivateAssemblyName, StringComparison.Ordinal));

            // The two engines are tried independently, so a refused private engine leaves a usable
            // public one in the list. When both are usable, the public engine comes first.
            if (TryUse(c.PublicInfo, PublicAssemblyName, harmonyId, EngineTier.SharedPublic, out var pub, out var pubDetail)) c.Usable.Add(pub);
            if (TryUse(c.PrivateInfo, PrivateAssemblyName, harmonyId, EngineTier.GarriLixPrivate, out var pri, out var priDetail)) c.Usable.Add(pri);
            // The detail is set whether or not the engine is usable. On success it reads "usable:
            // ...".
            c.PublicDetail = pubDetail;
            c.PrivateDetail = priDetail;
            return c;
        }

        /// <summary>
        /// Decides whether one assembly can be used, and says which.
        ///
        /// <para>A name that exists with the wrong identity is refused, not used
        /// and not hidden: patching through an impostor `0Harmony`, or failing
        /// without saying so, are both worse than refusing plainly.</para>
        /// </summary>
        static bool TryUse(HarmonyAssemblyInfo info, string expectedName, string harmonyId,
            EngineTier tier, out IHarmonyEngine engine, out string detail) {
            engine = null;
            if (info == null) {
                detail = tier == EngineTier.SharedPublic
                    ? "no assembly named 0Harmony is loaded"
                    : "Dependencies/" + expectedName + ".dll was not loaded by the game's mod loader";
                return false;
            }
            // Both "HarmonyX" and "unknown" flavours are refused here.
            if (info.Flavour != "pardeike") {
                detail = info + " is " + info.Flavour + ", not a pardeike 2.x build";
                return false;
            }
            if (!info.Version.StartsWith("2.", StringComparison.Ordinal)) {
                detail = info + " is not major version 2";
                return false;
            }
            if (!ReflectionHarmonyEngine.TryCreate(info.Assembly, harmonyId, tier,
                    false, out var e, out var why)) {
                detail = info + " lacks a required member: " + why;
                return false;
            }
            e.Identity = (tier == EngineTier.SharedPublic ? "shared public engine " : "GarriLix private engine ") + info;
            engine = e;
            detail = "usable: " + info;
            return true;
        }

        /// <summary>
        /// One target another engine already patches, with the engine doing it
        /// and, where they can be identified, the mods defining the patches.
        /// </summary>
        internal sealed class Conflict {
            public MethodBase Target;
            public HarmonyAssemblyInfo Engine;
            public IReadOnlyList<string> Owners;
            public string Detail;
            /// <summary>
            /// Attributed names of the mods whose assemblies define the patches
            /// found on the target. Empty when none can be identified.
            /// </summary>
            public List<string> PatchingMods = new List<string>();
        }

        /// <summary>
        /// Whether any engine other than <paramref name="selected" /> is already
        /// patching one of the targets: detouring over someone else's detour
        /// without knowing is how mods end up silently removing each other's
        /// patches, so that case refuses rather than guesses.
        ///
        /// <para>Inspection goes through the other engine's own API, so patches
        /// made before GarriLix ran are seen too.</para>
        /// </summary>
        public static bool FindConflict(IHarmonyEngine selected,
            IEnumerable<MethodInfo> targets,
            List<HarmonyAssemblyInfo> inventory,
            out Conflict conflict) {
            conflict = null;
            // Null targets are dropped and duplicates are kept. A null sequence checks nothing.
            var ids = targets?.Where(t => t != null).ToList() ?? new List<MethodInfo>();
            // A null inventory is rebuilt from the assemblies loaded now.
            foreach (var e in inventory ?? Inventory()) {
                // Skipped by ASSEMBLY, so the selected engine's own patches are
                // never read as somebody else's.
                if (selected != null && e.Assembly == selected.Assembly) continue;
                // The binding is inspect-only, so its id never reaches a Harmony instance.
                if (!ReflectionHarmonyEngine.TryCreate(e.Assembly,
                        "garrilix.inspect", EngineTier.SharedPublic,
                        true, out var other, out var why)) {
                    // Cannot be inspected: refused, because saying "not patched
                    // by it" instead would be reading permission out of nothing.
                    conflict = new Conflict {
                        Engine = e,
                        Owners = Array.Empty<string>(),
                        Detail = "cannot inspect the patch state of " + e
                            + " (" + why + "); not patching rather than risk replacing its detours"
                    };
                    return true;
                }
                foreach (var t in ids) {
                    IReadOnlyList<string> owners;
                    try { owners = other.Owners(t); }
                    catch (Exception x) when (x is TypeLoadException || x is System.IO.FileNotFoundException
                                              || x is System.IO.FileLoadException || x is BadImageFormatException) {
                        // The engine's own types cannot load, so it cannot
                        // answer for any target: stop asking it.
                        break;
                    }
                    catch (Exception x) {
                        // Any other failure refuses, because calling the
                        // engine "not in the way" would read nothing into
                        // its silence.
                        conflict = new Conflict { Target = t, Engine = e, Owners = Array.Empty<string>(),
                            Detail = "inspecting " + e + " for patches on " + Describe(t) + " threw " + x.GetType().Name + ": " + x.Message
                                + "; not patching" };
                        return true;
                    }
                    // The first target with any owner ends the search. Later targets and engines
                    // are not examined.
                    if (owners.Count > 0) {
                        conflict = new Conflict { Target = t, Engine = e, Owners = owners };
                        // Name the mods whose assemblies define the patches
                        // installed on the target.
                        try {
                            foreach (var p in other.Patches(t)) {
                                // Unattributable assemblies are skipped and repeated mod names are
                                // listed once.
                                var n = ModAttribution.ModForAssembly(p.Assembly);
                                if (n != null && !conflict.PatchingMods.Contains(n))
                                    conflict.PatchingMods.Add(n);
                            }
                        }
                        catch { /* patches unreadable: the owner ids below still say who */ }
                        conflict.Detail = Describe(t) + " is already patched through the independent engine " + e
                            + " (owner id(s): " + string.Join(", ", owners)
                            + "; patch methods defined by: "
                            + (conflict.PatchingMods.Count > 0 ? string.Join(", ", conflict.PatchingMods) : "not identifiable")
                            + ")";
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>The attributed patchers of each target, across the inventory.</summary>
        public static string DescribeOwners(IEnumerable<MethodInfo> targets, List<HarmonyAssemblyInfo> inventory) {
            var parts = new List<string>();
            foreach (var t in targets ?? Enumerable.Empty<MethodInfo>()) {
                if (t == null) continue;
                var rows = new List<string>();
                foreach (var e in inventory ?? Inventory()) {
                    try {
                        // Unlike FindConflict, an engine that cannot be bound is simply left out
                        // here, since this only describes patchers and decides nothing.
                        if (!ReflectionHarmonyEngine.TryCreate(e.Assembly, "garrilix.inspect", EngineTier.SharedPublic, true, out var other, out _)) continue;
                        foreach (var p in other.Patches(t)) {
                            rows.Add("[" + e.Name + " " + e.Version + "] " + p.Owner + " (" + p.Kind + ", defined by "
                                     + (ModAttribution.ModForAssembly(p.Assembly) ?? SafeName(p.Assembly)) + ")");
                        }
                    }
                    // The engine's own types cannot load: it has nothing to report.
                    catch (Exception x) when (x is TypeLoadException || x is System.IO.FileNotFoundException
                                              || x is System.IO.FileLoadException || x is BadImageFormatException) { }
                    catch (Exception x) { rows.Add("[" + e.Name + " " + e.Version + "] unreadable (" + x.GetType().Name + ")"); }
                }
                parts.Add(Describe(t) + ": " + (rows.Count == 0 ? "no patches" : string.Join("; ", rows)));
            }
            return string.Join(" | ", parts);
        }

        public static string Describe(MethodBase m) =>
            m == null ? "<unresolved>" : (m.DeclaringType?.FullName + "." + m.Name);

        // -------------------------------------------------- flavour detection

        /// <summary>
        /// pardeike 2.x, HarmonyX, or not a Harmony at all, read off the
        /// assembly's own type metadata.
        /// </summary>
        public static string Flavour(Assembly asm) {
            try {
                // Dynamic assemblies have no metadata to read: never open one.
                if (asm.IsDynamic) return "not-harmony";
                return Classify(name => asm.GetType(name, false) != null);
            } catch { return "not-harmony"; }
        }

        /// <summary>
        /// The decision behind <see cref="Flavour" />, with the metadata
        /// lookup abstracted away so the decision itself can be tested.
        /// </summary>
        internal static string Classify(Func<string, bool> hasType) {
            // The marker for HarmonyX is checked before the pardeike markers, so an assembly
            // carrying both is classed as HarmonyX.
            if (!hasType("HarmonyLib.Harmony")) return "not-harmony";
            // HarmonyX carries the ILManipulator machinery; pardeike 2.x
            // carries MethodPatcher or MethodCreator.
            if (hasType("HarmonyLib.Internal.Patching.ILManipulator")) return "HarmonyX";
            if (hasType("HarmonyLib.MethodPatcher") || hasType("HarmonyLib.MethodCreator")) return "pardeike";
            // An assembly with HarmonyLib.Harmony but no known marker is "unknown", which TryUse
            // refuses.
            return "unknown";
        }

        static string SafeName(Assembly a) { try { return a?.GetName().Name ?? "?"; } catch { return "?"; } }
        static string SafeVersion(Assembly a) { try { return a.GetName().Version?.ToString() ?? "?"; } catch { return "?"; } }
        /// <summary>
        /// An empty location becomes "&lt;dynamic&gt;", which ModForPath skips because of the
        /// leading "&lt;".
        /// </summary>
        static string SafeLocation(Assembly a) { try { return string.IsNullOrEmpty(a.Location) ? "<dynamic>" : a.Location; } catch { return "<unavailable>"; } }
        static string SafeMvid(Assembly a) { try { return a.ManifestModule.ModuleVersionId.ToString(); } catch { return "?"; } }
    }
}
