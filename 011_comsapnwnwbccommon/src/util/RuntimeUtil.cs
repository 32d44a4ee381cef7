using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// Helpers of the runtime around script values, URLs and navigation.
    /// </summary>
    public static class RuntimeUtil
    {
        /// <summary>
        /// True for null, a missing or DB null value and the empty string (values a page script passes for
        /// "nothing").
        /// </summary>
        public static bool IsObjectNullOrEmpty(object o)
        {
            return o == null || o is DBNull || o == Type.Missing || (o is string s && s.Length == 0);
        }

        /// <summary>
        /// The decoded value of the parameter sap-nwbc-context of <paramref name="url"/>; null when it has none.
        /// </summary>
        public static string DecodedNwbcContextValueFromUrl(string url)
        {
            return ConvertUtils.UrlDecode(BaseUrlUtil.GetUrlParameterValue(url, "sap-nwbc-context"));
        }

        /// <summary>
        /// Makes the navigation context of a portal node that opens a transaction and, with
        /// <paramref name="navigate"/>, opens it in the user interface. The key tells whether that succeeded.
        /// </summary>
        public static Task<KeyValuePair<bool, NavigationContext>> ResolvePortalSapGuiTarget(Node node, Connection connection, bool navigate = true)
        {
            if (node == null)
                return Task.FromResult(new KeyValuePair<bool, NavigationContext>(false, null));
            NavigationContext context = new NavigationContext(node);
            if (navigate)
                RuntimeServices.UiCallbacks.NavigateInUi(context);
            return Task.FromResult(new KeyValuePair<bool, NavigationContext>(true, context));
        }
    }
}
