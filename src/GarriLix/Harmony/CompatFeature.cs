using System;
using System.Collections.Generic;
using System.Reflection;

namespace GarriLix.Harmony
{
    /// <summary>
    /// A feature that prefers to patch game methods with a Harmony engine and may offer a way to run without one.
    /// </summary>
    internal sealed class CompatFeature
    {
        /// <summary>Stable identifier.</summary>
        public string Id;

        /// <summary>Locale key of a status line, or null when no notice is wanted.</summary>
        public string NoticeKey;

        /// <summary>Locale key of the feature's short name, or null.</summary>
        public string ShortNameKey;

        /// <summary>The method(s) the feature patches.</summary>
        public Func<IReadOnlyList<MethodInfo>> Targets;

        /// <summary>Applies the feature with the given engine.</summary>
        public Action<IHarmonyEngine> Apply;

        /// <summary>Removes what <see cref="Apply"/> added.</summary>
        public Action<IHarmonyEngine> Remove;

        /// <summary>Optional: applies the feature without Harmony and returns a detail string.</summary>
        public Func<string> ApplyWithoutHarmony;

        /// <summary>Pairs <see cref="ApplyWithoutHarmony"/> (nullable).</summary>
        public Action RemoveWithoutHarmony;

        /// <summary>Optional: called when a city is ready.</summary>
        public Action OnCityReady;
    }

    /// <summary>What one feature actually ended up with.</summary>
    internal sealed class FeatureOutcome
    {
        public CompatFeature Feature;
        public FeatureState State;
        public IHarmonyEngine Engine;
        /// <summary>
        /// Set per outcome; the defaults below describe a feature that did nothing.
        /// </summary>
        public bool Direct;
        public string Reason;
        public string ConflictMod;

        /// <summary>
        /// Stays "none" until a strategy is recorded for the feature.
        /// </summary>
        public string Strategy = "none";

        public string Notice = "not needed";
        /// <summary>
        /// An empty array, never null by default, so callers can enumerate Targets without a check.
        /// </summary>
        public IReadOnlyList<MethodInfo> Targets = Array.Empty<MethodInfo>();
    }
}
