namespace com.sap.nw.nwbc.nwbcruntime.navigation.abap
{
    using System;
    using System.Collections.Generic;
    using com.sap.nw.nwbc.model.runtime;
    using com.sap.nw.nwbc.util.trace;

    /// <summary>
    /// Informer to check uniquanes of globale ID's in Navigation Trees
    /// </summary>
    /// <seealso cref="IParserInformer" />
    public class UniqueInformer : IParserInformer
    {
        /// <summary>
        /// The set of unique IDs.
        /// </summary>
        public static HashSet<string> UNIQUE = new HashSet<string>();
        /// <summary>
        /// The set of duplicate IDs.
        /// </summary>
        public static HashSet<string> DUPLICATED = new HashSet<string>();

        /// <summary>
        /// When a node is added to the tree, the node is reported here.
        /// </summary>
        /// <param name="inTags">The tags of the newly added node</param>
        public void OnAddNode(Dictionary<string, string> inTags)
        {
            // Items without UNIQUE_ID take no part in the check. Their IDs are generated later and
            // differ on every parse.
            if (!inTags.ContainsKey("UNIQUE_ID"))
                return;
            string uniqueID = inTags["UNIQUE_ID"];
            // The sets are static and shared by all instances, so access is serialized on UNIQUE.
            lock (UNIQUE)
            {
                if (UNIQUE.Contains(uniqueID))
                {
                    // A set keeps one entry, so an ID seen three or more times is still listed
                    // once.
                    DUPLICATED.Add(uniqueID);
                }
                else
                {
                    UNIQUE.Add(uniqueID);
                }
            }
        }

        /// <summary>
        /// In this informer this method prints all the information it has gathered.
        /// This method is artifical and not part of the interface, but can be used for verbose printing.
        /// </summary>
        /// <param name="total">The total.</param>
        public void PrintResults(int total)
        {
            // The results cover every parse since the last call, across all instances.
            foreach (string duplicatedEntry in DUPLICATED)
            {
                Log.Verbose("UNIQUE ID is not unique in NavigationTree: \t'", duplicatedEntry, "'");
            }
            // Clearing here starts the next collection round from scratch.
            UNIQUE.Clear();
            DUPLICATED.Clear();
        }
    }
}
