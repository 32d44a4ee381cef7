using System;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// A navigation a page or the shell asks for, which the backend resolves into a target.
    /// </summary>
    public abstract class NavigationResolvingRequest
    {
        /// <summary>
        /// Creates a request of the kind <paramref name="requestType"/>.
        /// </summary>
        protected NavigationResolvingRequest(LsapiNavMode mode, Session session, NavigationRequestType requestType)
        {
            Mode = mode;
            Session = session;
            RequestType = requestType;
        }

        /// <summary>Where to open; 0 when the target decides.</summary>
        public LsapiNavMode Mode { get; }

        /// <summary>The session that asks; null when the shell asks.</summary>
        public Session Session { get; }

        /// <summary>The kind of request.</summary>
        public NavigationRequestType RequestType { get; }

        /// <summary>
        /// The post body a script passed: a post body, or its text; other values give none.
        /// </summary>
        protected static Postbody ToPostbody(object postBody)
        {
            if (postBody is Postbody body)
                return body;
            return postBody is string text && text.Length > 0 ? new Postbody(text) : null;
        }

        /// <summary>
        /// The text of a script value; null stays null.
        /// </summary>
        protected static string ToText(object value)
        {
            return value == null ? null : Convert.ToString(value);
        }

        /// <summary>
        /// <paramref name="value"/> with its %-escapes decoded; null stays null.
        /// </summary>
        protected static string Unescape(string value)
        {
            return value == null ? null : Uri.UnescapeDataString(value);
        }
    }
}
