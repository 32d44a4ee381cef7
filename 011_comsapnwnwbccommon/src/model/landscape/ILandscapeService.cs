namespace com.sap.nw.nwbc.model.landscape
{
    /// <summary>
    /// A backend system of the landscape, from which a connection is made.
    /// </summary>
    public interface ILandscapeService : ILandscapeItem
    {
        /// <summary>The kind of service.</summary>
        NwbcConnectionTypeID Type { get; }

        /// <summary>The URL of the backend.</summary>
        string Url { get; }

        /// <summary>The user that logs on; the client writes back the last logged-on user.</summary>
        string User { get; set; }

        /// <summary>The logon language.</summary>
        string Language { get; }

        /// <summary>The client of the backend.</summary>
        string Client { get; }

        /// <summary>The system id of the backend.</summary>
        string SystemID { get; }
    }
}
