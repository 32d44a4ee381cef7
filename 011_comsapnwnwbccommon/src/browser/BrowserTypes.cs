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
    /// <summary>An entry of a page history.</summary>
    public interface IHistoryEntry
    {
        int Id { get; }

        string Title { get; }

        string Url { get; }
    }

    /// <summary>
    /// A file download of a control, as the client's download list shows it.
    /// </summary>
    public class BrowserDownloadItem
    {
        public int Id { get; set; }

        public string FullPath { get; set; }

        public string FileName { get; set; }

        public string MimeType { get; set; }

        public string Url { get; set; }

        /// <summary>Size in bytes; 0 when unknown.</summary>
        public long TotalBytes { get; set; }

        public long ReceivedBytes { get; set; }

        /// <summary>Bytes per second since the previous progress report.</summary>
        public long CurrentSpeed { get; set; }

        public bool IsComplete { get; set; }

        public bool IsCancelled { get; private set; }

        /// <summary>Asks the control to cancel the download at its next progress report.</summary>
        public void Cancel()
        {
            IsCancelled = true;
        }
    }
}
