using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GarriLix.Harmony {
    /// <summary>Where an engine implementation came from.</summary>
    internal enum EngineTier {
        SharedPublic,
        GarriLixPrivate,
    }

    /// <summary>State of a feature.</summary>
    internal enum FeatureState {
        /// <summary>The feature has not run yet.</summary>
        NotRun,
        /// <summary>The feature is running.</summary>
        ActiveNormally,
        /// <summary>The feature is running through a fallback.</summary>
        ActiveViaFallback,
        /// <summary>The feature has been switched off.</summary>
        Disabled,
    }

    /// <summary>
    /// The Harmony operations GarriLix needs, with the backing library left open.
    /// The interface never names a Harmony type: the library is bound late
    /// through <see cref="ReflectionHarmonyEngine" /> once GarriLix has chosen
    /// which compatible copy to use.
    /// </summary>
    internal interface IHarmonyEngine {
        /// <summary>The assembly the engine was bound to.</summary>
        Assembly Assembly { get; }

        /// <summary>
        /// The harmony id given to the engine's <c>Harmony</c> instance. Every
        /// patch GarriLix installs through one engine carries this id, and
        /// removal touches nothing more.
        /// </summary>
        string Id { get; }

        /// <summary>Whether this is the shared public engine or GarriLix's private one.</summary>
        EngineTier Tier { get; }

        /// <summary>A description of the engine and the assembly it was bound to.</summary>
        string Identity { get; }

        /// <summary>Adds a prefix.</summary>
        void PatchPrefix(MethodInfo target, MethodInfo prefix);

        /// <summary>Adds a postfix.</summary>
        void PatchPostfix(MethodInfo target, MethodInfo postfix);

        /// <summary>Removes the patches of the given kind that this engine installed on the target.</summary>
        void Unpatch(MethodInfo target, string patchType);

        /// <summary>
        /// Owner ids of the patches currently applied to the target. Individual
        /// owners are null-checked.
        /// </summary>
        IReadOnlyList<string> Owners(MethodBase target);

        /// <summary>
        /// Every patch currently applied to the target, with what kind of patch
        /// it is, the owner that added it and the assembly defining it.
        /// </summary>
        List<(string Kind, string Owner, Assembly Assembly)> Patches(MethodBase target);
    }

    /// <summary>
    /// A binding to a Harmony 2 compatible library, held as ordinary reflection
    /// data so nothing here constrains which library that turns out to be.
    ///
    /// <para>Instances come only from <see cref="TryCreate" />, which checks
    /// every member this binding needs before the binding is handed out. A
    /// failed check yields no engine. An inspect-only binding can read patch
    /// state but cannot patch.</para>
    /// </summary>
    internal sealed class ReflectionHarmonyEngine : IHarmonyEngine {
        /// <summary>
        /// Held as a Type so the enum is never named at compile time. Unpatch parses the kind name
        /// against it. Null in an inspect-only binding.
        /// </summary>
        readonly Type _patchTypeEnum;
        readonly ConstructorInfo _harmonyCtor;
        readonly ConstructorInfo _harmonyMethodCtor;
        readonly MethodInfo _patch;
        /// <summary>
        /// Cached so every Patch call builds an argument array of exactly the chosen overload's
        /// length. Zero in an inspect-only binding.
        /// </summary>
        readonly int _patchParamCount;
        /// <summary>
        /// Positions of the prefix and postfix parameters within the chosen Patch overload,
        /// counting the target at 0. They are -1 in an inspect-only binding.
        /// </summary>
        readonly int _prefixIndex;
        readonly int _postfixIndex;
        readonly MethodInfo _unpatch;
        readonly MethodInfo _getPatchInfo;
        readonly PropertyInfo _owners;

        /// <summary>
        /// Created on first use by Patch or Unpatch. A binding that only inspects never constructs
        /// a Harmony instance.
        /// </summary>
        object _instance;

        public Assembly Assembly { get; }
        public string Id { get; }
        public EngineTier Tier { get; }
        /// <summary>
        /// Settable because TryUse fills it in after TryCreate has returned the engine.
        /// </summary>
        public string Identity { get; internal set; }

        ReflectionHarmonyEngine(Assembly asm, string id, EngineTier tier,
            Type patchTypeEnum, ConstructorInfo harmonyCtor,
            ConstructorInfo harmonyMethodCtor, MethodInfo patch,
            int prefixIndex, int postfixIndex, MethodInfo unpatch,
            MethodInfo getPatchInfo, PropertyInfo owners) {
            Assembly = asm;
            Id = id;
            Tier = tier;
            _patchTypeEnum = patchTypeEnum;
            _harmonyCtor = harmonyCtor;
            _harmonyMethodCtor = harmonyMethodCtor;
            _patch = patch;
            _patchParamCount = patch != null ? patch.GetParameters().Length : 0;
            _prefixIndex = prefixIndex;
            _postfixIndex = postfixIndex;
            _unpatch = unpatch;
            _getPatchInfo = getPatchInfo;
            _owners = owners;
        }

        /// <summary>
        /// Resolves the members GarriLix calls in a Harmony 2 compatible managed
        /// library. With <paramref name="inspectOnly" /> only what reading patch
        /// state needs is resolved.
        /// </summary>
        public static bool TryCreate(Assembly asm, string id, EngineTier tier,
            bool inspectOnly, out ReflectionHarmonyEngine engine,
            out string reason) {
            engine = null;
            reason = null;
            try {
                // The false flag makes a missing type come back as null rather than an exception,
                // so it is reported as a reason.
                var t = asm.GetType("HarmonyLib.Harmony", false);
                if (t == null) { reason = "no HarmonyLib.Harmony type"; return false; }

                var getPatchInfo = t.GetMethod("GetPatchInfo",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(MethodBase) }, null);
                if (getPatchInfo == null) {
                    reason = "Harmony.GetPatchInfo(MethodBase) missing";
                    return false;
                }
                // Taken from the return type so the library's patch-info type is never named.
                var infoType = getPatchInfo.ReturnType;
                var owners = infoType.GetProperty("Owners",
                    BindingFlags.Public | BindingFlags.Instance);
                // Owners and the query code cast this value to IEnumerable, so anything else is
                // refused here rather than failing at query time.
                if (owners == null || !typeof(System.Collections.IEnumerable)
                        .IsAssignableFrom(owners.PropertyType)) {
                    reason = "Patches.Owners missing";
                    return false;
                }

                // This is where an inspect-only binding stops. Its patching members stay null and
                // its indexes stay -1, so Patch and Unpatch throw InvalidOperationException.
                if (inspectOnly) {
                    engine = new ReflectionHarmonyEngine(asm, id, tier, null, null,
                        null, null, -1, -1, null, getPatchInfo, owners);
                    return true;
                }

                var harmonyMethodType = asm.GetType("HarmonyLib.HarmonyMethod", false);
                var patchTypeEnum = asm.GetType("HarmonyLib.HarmonyPatchType", false);
                if (harmonyMethodType == null || patchTypeEnum == null || !patchTypeEnum.IsEnum) {
                    reason = "HarmonyMethod or HarmonyPatchType missing";
                    return false;
                }
                // The string argument is the harmony id. Instance passes Id to it, and that id
                // tags every patch this engine installs.
                var harmonyCtor = t.GetConstructor(new[] { typeof(string) });
                var harmonyMethodCtor = harmonyMethodType.GetConstructor(new[] { typeof(MethodInfo) });
                if (harmonyCtor == null || harmonyMethodCtor == null) {
                    reason = "Harmony(string) or HarmonyMethod(MethodInfo) constructor missing";
                    return false;
                }

                // Pick the Patch overload whose parameters after the first are
                // all HarmonyMethod and include prefix and postfix, preferring
                // the one with the fewest parameters.
                MethodInfo patch = null;
                int prefixIndex = -1, postfixIndex = -1;
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where(m => m.Name == "Patch")) {
                    var ps = m.GetParameters();
                    // Slot 0 must take the target. At least three parameters are needed to hold
                    // the target, a prefix and a postfix.
                    if (ps.Length < 3 || ps[0].ParameterType != typeof(MethodBase)) continue;
                    // Every later slot must be HarmonyMethod so that the unused slots can be
                    // passed as null. A parameter of any other type would need a real value.
                    if (ps.Skip(1).Any(p => p.ParameterType != harmonyMethodType)) continue;
                    // The indexes are found by parameter name, not by position, so an overload
                    // that orders prefix and postfix differently still binds.
                    int pre = Array.FindIndex(ps, p => p.Name == "prefix");
                    int post = Array.FindIndex(ps, p => p.Name == "postfix");
                    if (pre < 0 || post < 0) continue;
                    // Strictly fewer parameters replaces the current pick, so on a tie the first
                    // overload found is kept. If qualifying overloads have 6 and 5 parameters, the
                    // 5-parameter one wins.
                    if (patch == null || ps.Length < patch.GetParameters().Length) {
                        patch = m; prefixIndex = pre; postfixIndex = post;
                    }
                }
                if (patch == null) {
                    reason = "Harmony.Patch(MethodBase, HarmonyMethod prefix, HarmonyMethod postfix, ...) missing";
                    return false;
                }

                // The string parameter is the harmony id. Unpatch passes Id to it, so removal is
                // limited to this engine's own patches.
                var unpatch = t.GetMethod("Unpatch",
                    BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(MethodBase), patchTypeEnum, typeof(string) }, null);
                if (unpatch == null) {
                    reason = "Harmony.Unpatch(MethodBase, HarmonyPatchType, string) missing";
                    return false;
                }
                // Removal takes the kind by name, so both kinds must exist.
                var names = Enum.GetNames(patchTypeEnum);
                if (names.Intersect(new[] { "Prefix", "Postfix" }).Count() != 2) {
                    reason = "HarmonyPatchType lacks Prefix/Postfix";
                    return false;
                }

                engine = new ReflectionHarmonyEngine(asm, id, tier, patchTypeEnum,
                    harmonyCtor, harmonyMethodCtor, patch, prefixIndex,
                    postfixIndex, unpatch, getPatchInfo, owners);
                return true;
            }
            catch (Exception e) {
                // A thrown binding is an ordinary failed precondition, not a
                // crash: the caller degrades instead of dying.
                reason = "member resolution threw " + e.GetType().Name + ": " + e.Message;
                return false;
            }
        }

        object Instance => _instance ?? (_instance = _harmonyCtor.Invoke(new object[] { Id }));

        public void PatchPrefix(MethodInfo target, MethodInfo prefix) => Patch(target, prefix, _prefixIndex);
        public void PatchPostfix(MethodInfo target, MethodInfo postfix) => Patch(target, postfix, _postfixIndex);

        void Patch(MethodInfo target, MethodInfo method, int index) {
            if (_patch == null) throw new InvalidOperationException("inspect-only engine");
            // Only the target and one HarmonyMethod are filled in, and every other slot stays
            // null. With a 6-parameter overload and the prefix at index 1, the array is [target,
            // prefix, null, null, null, null].
            var args = new object[_patchParamCount];
            args[0] = target;
            args[index] = _harmonyMethodCtor.Invoke(new object[] { method });
            Invoke(() => _patch.Invoke(Instance, args));
        }

        public void Unpatch(MethodInfo target, string patchType) {
            if (_unpatch == null) throw new InvalidOperationException("inspect-only engine");
            // Enum.Parse is case-sensitive here. An unknown name throws ArgumentException before
            // the library is ever called.
            var kind = Enum.Parse(_patchTypeEnum, patchType);
            Invoke(() => _unpatch.Invoke(Instance, new[] { target, kind, Id }));
        }

        public IReadOnlyList<string> Owners(MethodBase target) {
            var info = PatchInfo(target);
            // A null patch info means there is no patch state to read, and it yields an empty list
            // rather than null.
            if (info == null) return Array.Empty<string>();
            var result = new List<string>();
            // Guard each owner entry rather than assume every entry is set.
            foreach (var o in (System.Collections.IEnumerable)_owners.GetValue(info)) {
                if (o != null) result.Add(o.ToString());
            }
            // Wrapped so that callers cannot add to or remove from the returned owners.
            return new System.Collections.ObjectModel.ReadOnlyCollection<string>(result);
        }

        public List<(string Kind, string Owner, Assembly Assembly)> Patches(MethodBase target) {
            var result = new List<(string Kind, string Owner, Assembly Assembly)>();
            var info = PatchInfo(target);
            // An unpatched target yields an empty list, never null.
            if (info == null) return result;
            // The patch collections are read by member name, so the library's
            // own collection types are never named.
            (string Member, string Kind)[] sets = {
                ("Prefixes", "Prefix"), ("Postfixes", "Postfix"),
                ("Transpilers", "Transpiler"), ("Finalizers", "Finalizer")
            };
            foreach (var (member, kind) in sets) {
                if (!(Member(info, member) is System.Collections.IEnumerable list)) continue;
                foreach (var patch in list) {
                    if (patch == null) continue;
                    // An entry without a readable owner is still listed, under "?".
                    string owner = Member(patch, "owner")?.ToString() ?? "?";
                    // PatchMethod is where the patch's code lives, and so
                    // where its mod is recorded; the field patch is the fallback.
                    var method = Member(patch, "PatchMethod") ?? Member(patch, "patch");
                    // Null when neither member holds a MethodInfo. ModForAssembly then returns
                    // null, and DescribeOwners prints SafeName's "?".
                    var asm = (method as MethodInfo)?.DeclaringType?.Assembly;
                    result.Add((kind, owner, asm));
                }
            }
            return result;
        }

        /// <summary>
        /// A public property is tried first, then a public field. Indexed properties are skipped
        /// because GetValue without index arguments would throw. Returns null when neither exists.
        /// </summary>
        static object Member(object o, string name) {
            var t = o.GetType();
            var prop = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (prop != null && prop.GetIndexParameters().Length == 0) return prop.GetValue(o);
            return t.GetField(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(o);
        }

        object PatchInfo(MethodBase target) {
            object info = null;
            // GetPatchInfo is static, so it is invoked with a null instance.
            Invoke(() => info = _getPatchInfo.Invoke(null, new object[] { target }));
            return info;
        }

        /// <summary>
        /// Reflection wraps what a patch or query method threw in a
        /// <see cref="TargetInvocationException" />, which would otherwise
        /// reach the caller under that name rather than the library's own
        /// exception, so unwrap it before it propagates.
        /// </summary>
        static void Invoke(Action call) {
            // The filter unwraps only when there is an inner exception. Otherwise the
            // TargetInvocationException itself propagates.
            try { call(); } catch (TargetInvocationException e) when (e.InnerException != null) {
                throw e.InnerException;
            }
        }
    }
}
