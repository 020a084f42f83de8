using System.Collections.Generic;
using System.Reflection;

namespace GarriLix.Harmony
{
    /// <summary>Where an engine implementation came from.</summary>
    internal enum EngineTier
    {
        SharedPublic,
        GarriLixPrivate,
    }

    /// <summary>State of a feature.</summary>
    internal enum FeatureState
    {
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
    /// The members used to patch methods through an engine implementation.
    /// </summary>
    internal interface IHarmonyEngine
    {
        /// <summary>The engine's own assembly.</summary>
        Assembly Assembly { get; }
        string Id { get; }
        EngineTier Tier { get; }
        string Identity { get; }
        void PatchPrefix(MethodInfo target, MethodInfo prefix);
        void PatchPostfix(MethodInfo target, MethodInfo postfix);
        /// <summary>
        /// patchType is a free string that this interface does not check.
        /// </summary>
        void Unpatch(MethodInfo target, string patchType);
        /// <summary>
        /// Takes MethodBase, so constructors can be queried too. The patch members accept
        /// MethodInfo only.
        /// </summary>
        IReadOnlyList<string> Owners(MethodBase target);
    }
}
