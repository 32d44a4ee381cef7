using System.Collections.Generic;
using System.Linq;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// A URL query string ("a=1&amp;b=2") as its list of parameters, kept as written (not decoded).
    /// </summary>
    public class UrlQueryString
    {
        /// <summary>
        /// Reads the parameters of <paramref name="query"/>; a leading '?' and empty parts are dropped.
        /// </summary>
        public UrlQueryString(string query)
        {
            Append(query);
        }

        /// <summary>
        /// The parameters in their order, each "name=value" or "name".
        /// </summary>
        public List<string> Parameters { get; } = new List<string>();

        /// <summary>
        /// The parameters joined with '&amp;', without a leading '?'.
        /// </summary>
        public string AsStringQuery => string.Join("&", Parameters);

        /// <summary>
        /// Adds the parameters of <paramref name="parameters"/> ("a=1&amp;b=2", a leading '?' is dropped) at the end.
        /// </summary>
        public void Append(string parameters)
        {
            if (parameters.IsSet())
                Parameters.AddRange(parameters.TrimStart('?').Split('&').Where(p => p.Length > 0));
        }

        /// <summary>
        /// Adds the parameters of <paramref name="query"/> at the end.
        /// </summary>
        public void Append(UrlQueryString query)
        {
            Parameters.AddRange(query.Parameters);
        }

        /// <summary>
        /// The same as <see cref="AsStringQuery"/>.
        /// </summary>
        public override string ToString()
        {
            return AsStringQuery;
        }
    }

    /// <summary>
    /// A form body ("a=1&amp;b=2") sent with a navigation.
    /// </summary>
    public class Postbody : UrlQueryString
    {
        public Postbody(string body) : base(body)
        {
        }
    }
}
