using System;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// Reads, adds and replaces query parameters of URLs; a fragment ("#...") stays at the end.
    /// </summary>
    public static class BaseUrlUtil
    {
        /// <summary>
        /// The value of the first parameter <paramref name="name"/> of the query of <paramref name="url"/>, as
        /// written (not decoded); null when there is none.
        /// </summary>
        public static string GetUrlParameterValue(string url, string name)
        {
            if (!url.IsSet() || !name.IsSet())
                return null;
            int query = url.IndexOf('?');
            if (query < 0)
                return null;
            int hash = url.IndexOf('#', query);
            string queryPart = hash < 0 ? url.Substring(query + 1) : url.Substring(query + 1, hash - query - 1);
            foreach (string part in queryPart.Split('&'))
            {
                int eq = part.IndexOf('=');
                if ((eq < 0 ? part : part.Substring(0, eq)).Equals(name, StringComparison.OrdinalIgnoreCase))
                    return eq < 0 ? "" : part.Substring(eq + 1);
            }
            return null;
        }

        /// <summary>
        /// Sets the parameter <paramref name="name"/> of <paramref name="url"/> to <paramref name="value"/>
        /// (URL-encoded): its first occurrence is replaced, else it is appended.
        /// </summary>
        public static void AddOrReplaceUrlParameter(ref string url, string name, string value)
        {
            url = url ?? "";
            string encoded = Uri.EscapeDataString(value ?? "");
            int hash = url.IndexOf('#');
            string fragment = hash < 0 ? "" : url.Substring(hash);
            string rest = hash < 0 ? url : url.Substring(0, hash);
            int query = rest.IndexOf('?');
            if (query >= 0)
            {
                string[] parts = rest.Substring(query + 1).Split('&');
                for (int i = 0; i < parts.Length; i++)
                {
                    int eq = parts[i].IndexOf('=');
                    if ((eq < 0 ? parts[i] : parts[i].Substring(0, eq)).Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        parts[i] = name + "=" + encoded;
                        url = rest.Substring(0, query + 1) + string.Join("&", parts) + fragment;
                        return;
                    }
                }
            }
            url = rest + (query < 0 ? "?" : rest.EndsWith("?") || rest.EndsWith("&") ? "" : "&") + name + "=" + encoded + fragment;
        }

        /// <summary>
        /// Appends <paramref name="parameters"/> ("a=1&amp;b=2", as written) to the query of <paramref name="url"/>.
        /// </summary>
        public static void AddUrlParameter(ref string url, string parameters)
        {
            if (!parameters.IsSet())
                return;
            url = url ?? "";
            parameters = parameters.TrimStart('?', '&');
            int hash = url.IndexOf('#');
            string fragment = hash < 0 ? "" : url.Substring(hash);
            string rest = hash < 0 ? url : url.Substring(0, hash);
            url = rest + (rest.IndexOf('?') < 0 ? "?" : rest.EndsWith("?") || rest.EndsWith("&") ? "" : "&") + parameters + fragment;
        }

        /// <summary>
        /// Gives <paramref name="url"/> (the URL cut at its query) the fragment of <paramref name="unprotectedUrl"/>
        /// (the full URL), e.g. a launchpad intent "#Object-action", when it has none of its own.
        /// </summary>
        public static void AddIntentIfNeeded(ref string url, ref string unprotectedUrl)
        {
            int hash = unprotectedUrl.IndexOf('#');
            if (hash >= 0 && url.IndexOf('#') < 0)
                url += unprotectedUrl.Substring(hash);
        }
    }
}
