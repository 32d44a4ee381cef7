using System;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The login dialog of the host, with a browser that shows the logon page of the backend.
    /// </summary>
    public interface ILoginUi
    {
        /// <summary>Raised when the logon ended, with the resulting status.</summary>
        event Action<ConnectionStatus> OnLoginEnded;

        /// <summary>Raised when the dialog closed.</summary>
        event EventHandler Closed;

        /// <summary>The control in the dialog that logs on.</summary>
        ILoginControl GetLoginControl();

        /// <summary>Creates the browser of the dialog.</summary>
        void CreateBrowser();

        /// <summary>Shows the dialog and returns when it closed.</summary>
        void ShowDialog();

        /// <summary>Closes the dialog.</summary>
        void Close();

        /// <summary>Whether the dialog ended logged on.</summary>
        LogonState LogonState { get; set; }
    }
}
