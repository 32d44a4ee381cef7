using System;

namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// Thrown by a script API member that this client does not offer; carries the URL of the page
    /// that called it when known.
    /// </summary>
    public class RuntimeTodoException : NotImplementedException
    {
        public RuntimeTodoException() : base("This function is not supported by the client.")
        {
        }

        public RuntimeTodoException(string currentUrl)
            : base("This function is not supported by the client (called by " + currentUrl + ").")
        {
            CurrentUrl = currentUrl;
        }

        /// <summary>URL of the calling page, or null.</summary>
        public string CurrentUrl { get; }
    }
}
