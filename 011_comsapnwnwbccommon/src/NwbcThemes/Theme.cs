namespace NwbcThemes
{
    /// <summary>
    /// A visual theme of the client.
    /// </summary>
    public class Theme
    {
        public Theme(string themeId)
        {
            ThemeId = themeId ?? "";
        }

        /// <summary>
        /// The id of the theme (never null).
        /// </summary>
        public string ThemeId { get; }

        /// <summary>
        /// The value of the URL parameter sap-theme that makes a web application use this theme: its id.
        /// </summary>
        public virtual string SapThemeUrlParameterValue => ThemeId;

        /// <summary>
        /// The theme value that goes into the mangled URL of a web client application: its id.
        /// </summary>
        public virtual string WUIManglingParameterValue => ThemeId;

        public override string ToString()
        {
            return ThemeId;
        }
    }

    /// <summary>
    /// A theme offered by a backend server, whose resources are served from <see cref="Url"/>.
    /// </summary>
    public class BackendTheme : Theme
    {
        public BackendTheme(string id, string name, string url) : base(id)
        {
            Name = name;
            Url = url;
        }

        /// <summary>
        /// The display name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The URL of the theme's resources on the server.
        /// </summary>
        public string Url { get; }

        /// <summary>
        /// The built-in theme this theme is based on; set by the theme manager that knows it.
        /// </summary>
        public Theme BaseTheme { get; set; }

        /// <summary>
        /// "id@url" when the theme has a URL, so that the application loads it from the server; else the id.
        /// </summary>
        public override string SapThemeUrlParameterValue => string.IsNullOrEmpty(Url) ? ThemeId : ThemeId + "@" + Url;
    }
}
