/*
 * Declares the logged-on user's data for page script: identity and names, language and locale
 * formats, client, menu keys with their timestamps, accessibility and display choices, and theme.
 * Every value is a string except the boolean flags.
 */
namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// The logged-on user for page script.
    /// </summary>
    public interface IJsUserInfo
    {
        string getUser();

        string getName();

        string getSurName();

        string getFullName();

        string getEmail();

        string getWelcomeMessage();

        string getLanguage();

        string getLanguageBcp();

        string getTimeZone();

        string getDateFormat();

        string getTimeFormat();

        string getDecimalNotation();

        bool getIsRtl();

        string getCharset();

        string getClient();

        string getRolesKey();

        string getRolesTimeStamp();

        string getSapMenuKey();

        string getSapMenuName();

        string getSapMenuTimeStamp();

        string getFavoritesMenuKey();

        string getFavoritesTimeStamp();

        bool getIsAccessibilityMode();

        bool getShowTransactionCodes();

        string getTheme();
    }
}
