using System.Collections.Generic;

using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.nwbcruntime.search {

    /// <summary>
    /// List type used to collect the search results of ABAP list, quick and intent searches. It allows to collapse the user input to a string representation for error reporting.
    /// </summary>
    public class AbapNodes : List<Node> {
        /// <summary>
        /// The "\0" default marks that no query was set yet and also shows in ToString.
        /// </summary>
        public volatile string Query = "\0";
        public bool FuzzySearchResulst = true;
        public Connection Connection;

        public volatile bool HasMoreItems;

        /// <summary>
        /// Returns the query and the number of nodes listed in this object.
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            // "+" marks a truncated result, e.g. "abc -> 50+ matches".
            return Query + " -> " + Count + (HasMoreItems ? "+" : "") + " matches";
        }
    }
}
