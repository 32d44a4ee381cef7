/*
 * Holds a typed, titled list of portal links. A null list becomes an empty one, so Links is never
 * null and callers can enumerate it without a check.
 */
using System.Collections.Generic;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.portal
{
    /// <summary>
    /// A titled collection of portal links.
    /// </summary>
    public class PortalNavigationCollection
    {
        public PortalNavigationCollection(string type, string title, List<PortalNavigationLink> links)
        {
            Type = type;
            Title = title;
            Links = links ?? new List<PortalNavigationLink>(0);
        }

        public string Type { get; }

        public string Title { get; }

        public List<PortalNavigationLink> Links { get; }
    }
}
