// Stand-in for Jotunn's NetworkCompatibility attribute (plain: it only records the declared compatibility).
using System;

namespace Jotunn.Utils
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        internal CompatibilityLevel EnforceModOnClients { get; }

        internal VersionStrictness EnforceSameVersion { get; }
    }
}
