using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// An object-based navigation: an operation on a business object of a system, which the backend resolves into
    /// the application that serves it.
    /// </summary>
    public class OBNResolvingRequest : NavigationResolvingRequest
    {
        private const string ContextParameter = "sap-nwbc-context=";

        /// <summary>
        /// Creates the request; the script values are taken as text, the object parameters decoded.
        /// </summary>
        public OBNResolvingRequest(object systemAlias, object objectName, object obnParms, object methodName, object postBodyObj,
            object resolvingMode, LsapiNavMode mode, Session session)
            : base(mode, session, NavigationRequestType.NavTargetOrSapSystemObjectWithoutParameter)
        {
            SystemAlias = ToText(systemAlias);
            ObjectName = ToText(objectName);
            UnescapedParameters = Unescape(ToText(obnParms));
            MethodName = ToText(methodName);
            PostBody = ToPostbody(postBodyObj);
            ResolvingMode = ToText(resolvingMode);
        }

        /// <summary>The system alias.</summary>
        public string SystemAlias { get; }

        /// <summary>The business object.</summary>
        public string ObjectName { get; }

        /// <summary>The operation.</summary>
        public string MethodName { get; }

        /// <summary>The object parameters, decoded.</summary>
        public string UnescapedParameters { get; }

        /// <summary>How the backend resolves.</summary>
        public string ResolvingMode { get; }

        /// <summary>The data posted to the target.</summary>
        public Postbody PostBody { get; }

        /// <summary>
        /// The navigation context of the page of the calling session (its <c>sap-nwbc-context</c> parameter),
        /// decoded; null when there is none.
        /// </summary>
        public string DecodedNwbcContext
        {
            get
            {
                string url = Session?.Node?.Url;
                int idx = url?.IndexOf(ContextParameter) ?? -1;
                if (idx < 0)
                    return null;
                string value = url.Substring(idx + ContextParameter.Length);
                int end = value.IndexOfAny(new[] { '&', '#' });
                return Unescape(end < 0 ? value : value.Substring(0, end));
            }
        }

        /// <summary>Returns system alias, object and operation.</summary>
        public override string ToString()
        {
            return "OBN " + SystemAlias + "." + ObjectName + "." + MethodName;
        }
    }
}
