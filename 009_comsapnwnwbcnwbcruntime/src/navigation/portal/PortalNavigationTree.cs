using System.Collections.Generic;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.portal
{
    /// <summary>
    /// The navigation tree of a portal server as its navigation web service delivers it.
    /// </summary>
    public class PortalNavigationTree
    {
        public PortalNavigationTree(string version)
        {
            Version = version;
        }

        /// <summary>Version of the answer, or null.</summary>
        public string Version { get; }

        /// <summary>The top-level entries (level 1).</summary>
        public List<PortalNavigationNode> RootNodes { get; set; }

        public string CacheLifeTime { get; set; }

        public string LastModification { get; set; }
    }
}
