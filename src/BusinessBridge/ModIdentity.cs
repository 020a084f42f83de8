namespace BusinessBridge
{
    /// <summary>
    /// The single owner of the mod's identity literals: every other file references these constants.
    /// </summary>
    internal static class ModIdentity
    {
        /// <summary>The mod's name.</summary>
        public const string Name = "BusinessBridge";
        /// <summary>
        /// Acknowledge only records a version that ReleaseNotes.TryParse accepts, so this value
        /// must parse for Yes to persist.
        /// </summary>
        public const string Version = "0.1.0-beta.5";
        /// <summary>The prefix of the mod's keys.</summary>
        public const string KeyPrefix = "businessbridge_";
    }
}
