namespace com.sap.nw.nwbc.browser
{
    /// <summary>
    /// Text size of a page, from smallest to largest (the engine's zoom levels 0..4, 2 = normal).
    /// </summary>
    public enum FontSize
    {
        SMALL = 0,
        MEDIUM = 1,
        NORMAL = 2,
        LARGE = 3,
        VERY_LARGE = 4,
    }

    /// <summary>
    /// Encryption of the current page, in the order of the engine's secure-lock-icon values;
    /// TLS for engines that only tell encrypted from plain.
    /// </summary>
    public enum SecurityEncryptionLevel
    {
        None = 0,
        Mixed = 1,
        UnknownBits = 2,
        Bit40 = 3,
        Bit56 = 4,
        Fortezza = 5,
        Bit128 = 6,
        TLS = 7,
    }

    /// <summary>Features of a control's find-in-page bar.</summary>
    public enum SearchFeatures
    {
    }

    /// <summary>Options of a find in page.</summary>
    public enum MatchOptions
    {
    }

    /// <summary>The result of a script call.</summary>
    public interface IJavascriptResponse
    {
        bool Success { get; }

        /// <summary>The script's result, or the error message of a failed call.</summary>
        object Result { get; }
    }

    public class JavascriptResponse : IJavascriptResponse
    {
        public JavascriptResponse(bool success, object result)
        {
            Success = success;
            Result = result;
        }

        public bool Success { get; }
        public object Result { get; }
    }

    /// <summary>
    /// Debug tools of a control, working on its current document.
    /// </summary>
    public interface IWebDebugTools
    {
        /// <summary>The engine's document the tools work on.</summary>
        object NativeDocument { get; set; }

        /// <summary>Drops what the tools hold of the previous document.</summary>
        void InvalidateDocument();

        IWebDebugDocument Document { get; }
    }

    /// <summary>
    /// The document as the debug tools see it.
    /// </summary>
    public interface IWebDebugDocument
    {
        void OnScriptError(string errorMessage);
    }
}
