using System.Collections.Generic;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.portal
{
    /// <summary>
    /// One entry of a portal navigation tree with its attributes, children and link collections.
    /// </summary>
    public class PortalNavigationNode
    {
        /// <summary>How the entry is shown; the value is sent as the portal's NavMode.</summary>
        public enum ShowType
        {
            ShowInplace = 0,
            ShowExternal = 1,
        }

        /// <summary>Application integrator of the entry.</summary>
        public enum IviewTypes
        {
            NotSpecified,
            Transaction,
            Fiori,
        }

        /// <summary>How a transaction entry is started.</summary>
        public enum TransactionTechniques
        {
            NotSpecified,
            SSF,
            SSD,
        }

        /// <param name="level">Depth in the tree, 1 for top-level entries.</param>
        public PortalNavigationNode(int level)
        {
            Level = level;
        }

        public int Level { get; }

        public string Id { get; set; }

        public string NodeUri { get; set; }

        public string Title { get; set; }

        /// <summary>Id of the target the entry opens (home page entries).</summary>
        public string TargetId { get; set; }

        public bool IsHomepage { get; set; }

        public bool HasChildren { get; set; }

        public List<PortalNavigationNode> ChildNodes { get; set; }

        public bool IsLeaf { get; set; }

        public bool Hidden { get; set; }

        /// <summary>Entry of the personalization menu only.</summary>
        public bool IsPersonalizationNode { get; set; }

        public ShowType MyShowType { get; set; }

        public IviewTypes IviewType { get; set; }

        public TransactionTechniques TransactionTechnique { get; set; }

        public List<PortalCollectionMapEntry> NavigationCollections { get; set; }
    }
}
