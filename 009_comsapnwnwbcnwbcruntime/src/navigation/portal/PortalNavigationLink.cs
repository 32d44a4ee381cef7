using System.Collections.Generic;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.portal
{
    /// <summary>
    /// One link of a portal link collection.
    /// </summary>
    public class PortalNavigationLink
    {
        /// <summary>How the link is shown, as the portal numbers it.</summary>
        public int ShowType;

        public string Id { get; set; }

        public string Title { get; set; }

        public string NodeUri { get; set; }

        public List<PortalKeyValueEntry> AdditionalAttributes { get; set; }
    }
}
