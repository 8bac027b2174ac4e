// Stand-in for Jotunn's SynchronizationMode attribute (plain: it only records the declared admin-only strictness).
using System;

namespace Jotunn.Utils
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly)
        {
            EnforceAdminOnly = enforceAdminOnly;
        }

        internal AdminOnlyStrictness EnforceAdminOnly { get; }
    }
}
