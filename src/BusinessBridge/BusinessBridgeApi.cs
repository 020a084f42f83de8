/*
 * Defines what a provider mod fills in to register an AI business type with its layouts and
 * branded templates, and the result it gets back. The static API forwards each call to BridgeCore.
 * Register first records which assembly called it. Version is a C# const, so a provider sees the
 * value it was built against, while RuntimeVersion reports the value of the installed bridge.
 */
using System.Collections.Generic;
using BigAmbitions;

namespace BusinessBridge
{
    /// <summary>
    /// One branded business template an AI provider wants this mod to register.
    /// </summary>
    public sealed class AiBusinessTemplate
    {
        public string BusinessName;
        /// <summary>
        /// Defaults used when a provider sets nothing: resale-only goods and an empty rival id.
        /// </summary>
        public AiBusinessGoodsSource GoodsSource = AiBusinessGoodsSource.ResaleOnly;
        public string CorporationRivalId = "";
    }

    /// <summary>
    /// One provider's complete registration: its business type, its layouts,
    /// and the branded templates that reference it.
    /// </summary>
    public sealed class AiBusinessRegistration
    {
        public string ProviderId;
        public string BusinessTypeName;
        /// <summary>Dynamic-layout name.</summary>
        public string LayoutName;
        /// <summary>
        /// Business type whose goal chain this business's goals may reuse.
        /// </summary>
        public string TemplateDonorBusinessType;

        /// <summary>
        /// Native layout JSON files, relative to the provider mod folder.
        /// </summary>
        public List<string> LayoutFiles = new List<string>();

        /// <summary>
        /// Inline layouts, for providers whose layouts live inside the assembly
        /// rather than as companion files.
        /// </summary>
        public List<AiBusinessLayout> LayoutContents = new List<AiBusinessLayout>();

        public List<AiBusinessTemplate> Templates = new List<AiBusinessTemplate>();
    }

    /// <summary>One native layout body (JSON of the layout's business object).</summary>
    public sealed class AiBusinessLayout
    {
        public string Name;
        public string Json;

        public AiBusinessLayout() { }
        public AiBusinessLayout(string name, string json) { Name = name; Json = json; }
    }

    public sealed class RegistrationResult
    {
        public bool Accepted;
        public int TemplatesCreated;
        public int TemplatesActive;
        /// <summary>
        /// The reference is readonly, so messages are added to this list in place rather than the
        /// list being replaced.
        /// </summary>
        public readonly List<string> Messages = new List<string>();

        /// <summary>
        /// Accepted, with three templates created, two active and no messages, gives "accepted: 3
        /// template(s) created, 2 active". Any messages follow after "; ", joined by "; ".
        /// </summary>
        public override string ToString()
        {
            return (Accepted ? "accepted" : "REJECTED")
                + ": " + TemplatesCreated + " template(s) created, " + TemplatesActive + " active"
                + (Messages.Count > 0 ? "; " + string.Join("; ", Messages) : string.Empty);
        }
    }

    /// <summary>
    /// The public integration point for provider mods.
    /// </summary>
    public static class BusinessBridgeApi
    {
        /// <summary>Interface contract version, for providers' assertions.</summary>
        public const string Version = ModIdentity.Version;
        /// <summary>
        /// Public beta API contract stage.
        /// </summary>
        public const string ContractStage = "beta-2";

        /// <summary>BusinessBridge's own product version, for diagnostics.</summary>
        public static string RuntimeVersion { get { return Version; } }
        /// <summary>BusinessBridge's promised API contract stage, for diagnostics.</summary>
        public static string RuntimeContractStage { get { return ContractStage; } }

        /// <summary>
        /// Registers a provider's business type, layouts and optional branded
        /// templates, recording the calling assembly.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static RegistrationResult Register(AiBusinessRegistration registration)
        {
            // NoInlining keeps Register as its own stack frame, so GetCallingAssembly names the
            // provider's assembly rather than one further up the stack. If the lookup throws,
            // "unknown" is passed on instead.
            string caller;
            try { caller = System.Reflection.Assembly.GetCallingAssembly().GetName().Name; }
            catch { caller = "unknown"; }
            return BridgeCore.Register(registration, caller);
        }

        /// <summary>
        /// Removes this provider's registration.
        /// </summary>
        public static int UnregisterProvider(string providerId)
        {
            return BridgeCore.UnregisterProvider(providerId);
        }

        /// <summary>
        /// Multi-line summary of the bridge's registration and business state,
        /// logged by Dump State.
        /// </summary>
        public static string Describe()
        {
            return BridgeCore.Describe();
        }

        /// <summary>
        /// Whether the bridge is active for the current session.
        /// </summary>
        public static bool IsActive { get { return BridgeCore.IsActive; } }
    }
}
