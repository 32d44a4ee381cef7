using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// What the user interface of the host does for the runtime.
    /// </summary>
    public interface IUiCallbacks
    {
        /// <summary>Shows a modal message; returns the button pressed.</summary>
        int ShowModalDialog(int messageType, string title, string message, int buttons);

        /// <summary>The title of the page of a session changed.</summary>
        void TitleChanged(SessionId sessionId, string title);

        /// <summary>Closes the canvas of a session.</summary>
        void CloseCanvas(SessionId sessionId);

        /// <summary>Opens <paramref name="url"/> again in the suspended session <paramref name="sessionId"/>.</summary>
        void ResumeSuspendedURL(Connection connection, SessionId sessionId, string url, bool toHistory, Postbody postbody);

        /// <summary>Opens a navigation.</summary>
        void NavigateInUi(NavigationContext context);

        /// <summary>True when a session was suspended from <paramref name="sessionId"/>.</summary>
        bool SuspendedURLExists(SessionId sessionId);

        /// <summary>The URL the session <paramref name="sessionId"/> started with.</summary>
        string GetStartUrl(SessionId sessionId);
    }
}
