using System.Globalization;

namespace com.sap.nw.nwbc.translation.api
{
    /// <summary>
    /// The user-interface texts of the client.
    /// </summary>
    public static class Translation
    {
        /// <summary>
        /// The language of the user interface as a two-letter code in capitals (e.g. "EN").
        /// </summary>
        public static string LangDefault => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToUpperInvariant();

        /// <summary>
        /// The text of <paramref name="id"/> with "%0", "%1", ... replaced by <paramref name="args"/>; "" for null.
        /// </summary>
        public static string Get(NwbcTextID id, params object[] args)
        {
            if (id == null)
                return "";
            string text = id.Text;
            for (int i = (args?.Length ?? 0) - 1; i >= 0; i--)
                text = text.Replace("%" + i, args[i]?.ToString());
            return text;
        }
    }
}
