using System;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The launchpad the host runs.
    /// </summary>
    public interface IFiori
    {
        /// <summary>The version of the running launchpad; null when none runs.</summary>
        Version CurrentFlpVersion { get; }
    }
}
