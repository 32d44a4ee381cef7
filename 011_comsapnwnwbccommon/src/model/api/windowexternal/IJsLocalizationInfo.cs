namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// The user's time zone and formats for page script.
    /// </summary>
    public interface IJsLocalizationInfo
    {
        string timeZone { get; }

        string dateFormat { get; }

        string timeFormat { get; }

        string decimalNotation { get; }
    }
}
