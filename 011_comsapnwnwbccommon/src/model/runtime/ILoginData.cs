namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The values a login dialog logs on with, and what it learns while logging on.
    /// </summary>
    public interface ILoginData
    {
        /// <summary>The connection that logs on.</summary>
        Connection Connection { get; set; }

        /// <summary>The URL the server redirected the logon to.</summary>
        string RedirectedLoginUrl { get; set; }

        /// <summary>The runtime version of the backend.</summary>
        string AbapRuntimeVersion { get; set; }

        /// <summary>The logon language.</summary>
        string LoginLanguage { get; set; }

        /// <summary>The client.</summary>
        string Client { get; set; }

        /// <summary>True for basic authentication.</summary>
        bool IsBasicAuthentification { get; set; }

        /// <summary>The logon user.</summary>
        string LoginUser { get; set; }

        /// <summary>The name of the connection.</summary>
        string ConnectionName { get; set; }

        /// <summary>The server.</summary>
        string Server { get; set; }

        /// <summary>The URL the logon starts at.</summary>
        string LogonUrl { get; set; }

        /// <summary>The URL of the connection.</summary>
        string ConnectionUrl { get; set; }

        /// <summary>True when the accessibility mode is on.</summary>
        bool IsAccessibilityMode { get; set; }

        /// <summary>A reentrance ticket to log on with.</summary>
        string ReentranceTicket { get; set; }

        /// <summary>The values as text for the trace; secrets are masked.</summary>
        string ToString();
    }
}
