using System.Collections;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.nwbcruntime.login.backend
{
    /// <summary>
    /// The connection singleton.
    /// </summary>
    public sealed class connection
    {
        #region Fields
        private readonly Hashtable _backTypes;
        #endregion

        #region Constructor
        /// <summary>
        /// The private constructor for the connection singleton.
        /// </summary>
        connection()
        {
            // Built once by the static initializer. Each back-end type maps to one shared
            // instance, unlike BackendSpecifics.Get, which creates a new one each time.
            _backTypes = new Hashtable();
            _backTypes.Add(ConnectionType.ABAP, new AbapBackendSpecifics());
            _backTypes.Add(ConnectionType.PortalSuite, new PortalSuiteBackendSpecifics());
        }
        #endregion

        #region Singleton methods and fields
        /// <summary>
        /// This is the private static instance of our singleton,
        /// that is retrieved using the static accessor method 'Instance'.
        /// </summary>
        private static readonly connection instance = new connection();

        /// <summary>
        /// The static method 'Instance' is the accessor for our singleton.
        /// It allows you to access the singleton through:
        /// 
        ///  connection a = connection.Instance;
        /// 
        /// </summary>
        /// <value>
        /// Return our singleton.
        /// </value>
        public static connection Instance
        {
            get
            {
                return instance;
            }
        }
        #endregion

        #region Accessor methods
        /// <summary>
        /// Provides a specific backend properties.
        /// </summary>
        /// <returns>Returns backend specific properties object.</returns>
        public BackendSpecifics Backend(ConnectionType type)
        {
            // Types not in the table, such as Unknown, give null instead of throwing.
            if (_backTypes.ContainsKey(type))
                return (BackendSpecifics)_backTypes[type];
            else
                return null;
        }
        #endregion
    }
}
