using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NwbcGlyphIcons.Helper
{
    public static class NameDictionaryHelper
    {
        /// <summary>
        /// The text for the current UI culture, else for en-US, else the first one; "" when there is none.
        /// </summary>
        public static string GetDisplayName(IDictionary<CultureInfo, string> names)
        {
            if (names.TryGetValue(CultureInfo.CurrentUICulture, out var name) ||
                names.TryGetValue(CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out name))
            {
                return name;
            }
            return names.Values.FirstOrDefault() ?? string.Empty;
        }
    }
}
