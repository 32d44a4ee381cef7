using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.extension;

namespace com.sap.nw.nwbc.nwbcruntime.login.backend
{
    /// <summary>
    /// The numeric values are assigned explicitly and do not follow declaration order: Abap is 0,
    /// None is 1 and PortalSuite is 2. Stored or compared integers depend on these values.
    /// </summary>
    public enum BackendType
    {
        None = 1,
        PortalSuite = 2,
        Abap = 0
    }

    /// <summary>
    /// Each method returns the whole resulting URL with the argument added, or replaced when it is
    /// already present.
    /// </summary>
    public interface IUrlQueryArguments
    {
        /// <summary>
        /// Add or replace user name in URL.
        /// </summary>
        /// <param name="value">value of user name.</param>
        /// <returns>resulting URL</returns>
        string User(string value);

        /// <summary>
        /// Add or replace client value in URL.
        /// </summary>
        /// <param name="value">the value of client to be added or replaced.</param>
        /// <returns>resulting URL</returns>
        string Client(string value);

        /// <summary>
        /// Add or replace language value in URL.
        /// </summary>
        /// <param name="value">a new language value. Should be in "DE" or "DE,EN" format</param>
        /// <returns>resulting URL</returns>
        string Language(string value);

        /// <summary>
        /// Add or replace password value in URL.
        /// </summary>
        /// <param name="value">the value of password to be added or replaced.</param>
        /// <returns>resulting URL</returns>
        string Password(string value);
    }
}
