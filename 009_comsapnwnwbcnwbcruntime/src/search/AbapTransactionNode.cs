using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.nwbcruntime.search
{
    /// <summary>
    /// A transaction found by the application search; it opens like a transaction of the navigation tree.
    /// </summary>
    public class AbapTransactionNode : MutableNode
    {
        private AbapTransactionNode(Connection connection, string displayName, string transactionCode, string url)
            : base(connection, displayName, null, url, CanvasAppType.GUI)
        {
            TransactionCode = transactionCode;
        }

        /// <summary>The transaction code.</summary>
        public string TransactionCode { get; }

        /// <summary>
        /// The node of the transaction <paramref name="transactionCode"/>, shown as <paramref name="displayName"/>,
        /// that opens <paramref name="url"/> on <paramref name="connection"/>.
        /// </summary>
        public static AbapTransactionNode Create(Connection connection, string displayName, string transactionCode, string url)
        {
            return new AbapTransactionNode(connection, displayName, transactionCode, url);
        }
    }
}
