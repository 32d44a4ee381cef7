/*
 * Supplies the transactions and applications search category for one connection. The constructor
 * sets the label, the theme icon and a TransactionTypeAheadService that produces the hits. For an
 * AbapSecondaryConnection the label ends with the formatted system info. For an NwbcConnection,
 * the DisplayName getter rebuilds the label once through GetTransactionSystem, as soon as the
 * backend reports SystemInfo.
 */
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.util.trace;

using NwbcThemes;

namespace com.sap.nw.nwbc.nwbcruntime.search
{
    public class TransactionSearchProvider : SearchProvider
    {
        private Connection _connection;
        private string _displayName;
        /// <summary>
        /// Set after the first rebuild, so the DisplayName getter fetches system info at most once.
        /// </summary>
        private bool _fullSystemInfoSet = false;

        public TransactionSearchProvider(Connection connection)
            : base(connection)
        {
            string displayName = Translation.Get(NwbcTextID.SH_TRANSACTIONS_APPLICATIONS);
            _connection = connection;
            // Secondary connections get the label with the formatted system name appended; all
            // other connections keep the plain label.
            if (connection is core.AbapSecondaryConnection)
                displayName = (_connection is core.AbapSecondaryConnection ? Translation.Get(NwbcTextID.SH_TRANSACTIONS_APPLICATIONS_IN) + TransactionSystem : Translation.Get(NwbcTextID.SH_TRANSACTIONS_APPLICATIONS));

            // This goes through the overridden setter, so it only stores the value in
            // _displayName.
            DisplayName = displayName;
            ThemedImageIconUrl = @"ShellElements/Transaction.png";

            var typeAheadService = new TransactionTypeAheadService();
            Services.Add(typeAheadService);
            Log.Verbose("Created Transaction Search Provider for Connection: " + connection);
        }

        public override string ImageUrl
        {
            set { base.ImageUrl = value; }
            // The getter ignores any value that was set and always joins the theme base path with
            // the transaction icon path.
            get { return ThemeImage.GetThemeBase().OriginalString + ThemedImageIconUrl; }
        }

        private string TransactionSystem
        {
            get { return RuntimeServices.Connections.GetFormattedSystemInfo(SystemInfoString.TransactionText, _connection); }
        }

        /// <summary>
        /// Returns the formatted system info and, as a side effect, rebuilds _displayName from it
        /// with the same rule the constructor uses.
        /// </summary>
        public string GetTransactionSystem()
        {
            var transactionSystem = TransactionSystem;
            _displayName = _connection is core.AbapSecondaryConnection ? Translation.Get(NwbcTextID.SH_TRANSACTIONS_APPLICATIONS_IN) + transactionSystem :
                Translation.Get(NwbcTextID.SH_TRANSACTIONS_APPLICATIONS);

            return transactionSystem;
        }
        
        public override string DisplayName
        {
            set
            {
                _displayName = value;
            }
            get
            {
                /* lazy setting of full system info string, because we don't have everything available when Configure/SetupAbapBackends is done */
                if (!_fullSystemInfoSet && _connection is core.NwbcConnection && (_connection.Backend.SystemInfo != null))
                {
                    // Reached only for an NwbcConnection whose backend already has SystemInfo;
                    // until then the stored label is returned and the check repeats on every read.
                    GetTransactionSystem();
                    _fullSystemInfoSet = true;
                }
                return _displayName;
            }
        }
    }
}
