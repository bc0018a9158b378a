// Stand-in for the modding library Jotunn: its GUID, its log and the network compatibility marks (Jotunn, Jotunn.Utils).
using System;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "jotunn";
    }

    public static class Logger
    {
        public static void LogWarning(object data) => System.Console.WriteLine("[Warning:Jotunn] " + data);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { VersionCheckOnly }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }

    public static class ModCompatibility
    {
        /// <summary>No server has sent its module list here, so no module counts as present on it.</summary>
        public static bool IsModuleOnServer(string guid) => false;
    }
}

// src/ imports these namespaces but calls nothing in them: one empty internal type makes each exist.
namespace Jotunn.Configs { internal static class Namespace { } }
namespace Jotunn.Extensions { internal static class Namespace { } }
namespace Jotunn.GUI { internal static class Namespace { } }
namespace Jotunn.Tools { internal static class Namespace { } }
