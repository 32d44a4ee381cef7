namespace com.sap.nw.nwbc.model.landscape
{
    /// <summary>
    /// A landscape service reached over HTTP.
    /// </summary>
    public interface IHttpLandscapeService : ILandscapeService
    {
        /// <summary>True when the URL goes through at least one web dispatcher.</summary>
        bool UsesWebDispatcher { get; }

        /// <summary>The id of the landscape entry that describes the system for the GUI scripting client.</summary>
        string SaplogonDescr { get; }

        /// <summary>Whether the secure login client must run before the logon; null when not set.</summary>
        bool? UseSecureLoginClient { get; }
    }
}
