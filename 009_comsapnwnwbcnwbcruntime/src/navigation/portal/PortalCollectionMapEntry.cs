namespace com.sap.nw.nwbc.nwbcruntime.navigation.portal
{
    /// <summary>
    /// A link collection of a portal entry under its collection id (e.g. related links).
    /// </summary>
    public class PortalCollectionMapEntry
    {
        public string CollectionId { get; set; }

        public PortalNavigationCollection Collection { get; set; }
    }
}
