namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// How the GUI scripting client logs on with secure network communication.
    /// </summary>
    public enum SncSsoLogonMode
    {
        /// <summary>No single sign-on through secure network communication.</summary>
        None,
        /// <summary>The secure network communication of the GUI URL logs on; no ticket is needed.</summary>
        External,
    }
}
