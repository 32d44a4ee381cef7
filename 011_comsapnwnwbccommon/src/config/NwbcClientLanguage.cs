using System;

namespace com.sap.nw.nwbc.config
{
    /// <summary>
    /// Languages of the client, named by their two-letter codes; <see cref="Default"/> = the language of the
    /// user interface.
    /// </summary>
    public enum NwbcClientLanguage
    {
        Default,
        AR, BG, CA, CS, DA, DE, EL, EN, ES, ET, FI, FR, HE, HI, HR, HU, ID, IT, JA, KK, KO, LT, LV, MS, NL, NO,
        PL, PT, RO, RU, SH, SK, SL, SV, TH, TR, UK, VI, ZH,
    }

    /// <summary>
    /// Conversions into <see cref="NwbcClientLanguage"/>.
    /// </summary>
    public static class NwbcClientLanguageExtensions
    {
        /// <summary>
        /// The language named by a two-letter code (case-insensitive); <see cref="NwbcClientLanguage.Default"/>
        /// for other text.
        /// </summary>
        public static NwbcClientLanguage ToNwbcClientLanguage(this string code)
        {
            return code != null && code.Length == 2 && Enum.TryParse(code, true, out NwbcClientLanguage language) ? language : NwbcClientLanguage.Default;
        }
    }
}
