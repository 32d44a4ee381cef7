using System;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The control of a login dialog that sends the logon to the backend.
    /// </summary>
    public interface ILoginControl
    {
        /// <summary>Raised when the logon succeeded.</summary>
        event EventHandler OnLoggedIn;

        /// <summary>Raised when the control is ready to log on.</summary>
        event EventHandler OnLoginReadyToUse;

        /// <summary>Logs on with <paramref name="loginData"/>.</summary>
        void Logon(ILoginData loginData);

        /// <summary>The values of the last logon.</summary>
        ILoginData LoginData { get; }
    }
}
