// Stand-in for Jotunn, the Valheim modding library: type skeleton, filled in by the files beside it.
namespace Jotunn { public static partial class Main { public const string ModGuid = "com.jotunn.jotunn"; } }
namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod, OnlySyncWhenInstalled }
    public enum VersionStrictness { None, Major, Minor, Patch }
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public partial class NetworkCompatibilityAttribute : System.Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}
namespace Jotunn.Extensions { static class Placeholder { } }
