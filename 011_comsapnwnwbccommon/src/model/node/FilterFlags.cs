using System;

namespace com.sap.nw.nwbc.model.node
{
    /// <summary>
    /// What <see cref="Node.FilterChildren"/> keeps besides plain entries. PortalService
    /// is accepted and removes nothing.
    /// </summary>
    [Flags]
    public enum FilterFlags
    {
        None = 0,
        PortalService = 1,
        /// <summary>Keep children that have children of their own.</summary>
        SubfoldersRequested = 2,
    }
}
