namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// Makes the login dialog for <paramref name="connection"/>; the host supplies it.
    /// </summary>
    public delegate ILoginUi GetLoginUi(Connection connection);
}
