using System;
using System.IO;

namespace NwbcThemes
{
    /// <summary>
    /// The theme manager of the client: the current theme and its icons. The user interface implements it.
    /// </summary>
    public interface IThemeManager
    {
        /// <summary>
        /// Raised after <see cref="CurrentTheme"/> has changed.
        /// </summary>
        event EventHandler ThemeChanged;

        /// <summary>
        /// The theme in use.
        /// </summary>
        Theme CurrentTheme { get; }

        /// <summary>
        /// True when the current theme (for a backend theme: its base theme) belongs to the Belize family.
        /// </summary>
        bool IsBelizeTheCurrentTheme();

        /// <summary>
        /// True when the current theme (for a backend theme: its base theme) belongs to the Quartz family.
        /// </summary>
        bool IsQuartzTheCurrentTheme();

        /// <summary>
        /// True when the current theme (for a backend theme: its base theme) belongs to the Horizon family.
        /// </summary>
        bool IsHorizonTheCurrentTheme();

        /// <summary>The id of the Belize theme.</summary>
        string GetThemeBelizeId();

        /// <summary>The id of the light Quartz theme.</summary>
        string GetThemeQuartzLightId();

        /// <summary>The id of the dark Quartz theme.</summary>
        string GetThemeQuartzDarkId();

        /// <summary>The id of the Belize high-contrast black theme.</summary>
        string GetThemeBelizeHcbId();

        /// <summary>The id of the second high-contrast black theme.</summary>
        string GetThemeSapHcbId();

        /// <summary>The id of the third high-contrast black theme.</summary>
        string GetThemeHcbId();

        /// <summary>The id of the Belize high-contrast white theme.</summary>
        string GetThemeBelizeHcwId();

        /// <summary>The id of the second high-contrast white theme.</summary>
        string GetThemeSapHcwId();

        /// <summary>
        /// The resource key of the default icon of an application tab.
        /// </summary>
        string GetApplicationTabIconName();

        /// <summary>
        /// The resource key of the icon <paramref name="name"/> in size <paramref name="size"/> (e.g. "16x16");
        /// null when the theme has none.
        /// </summary>
        string GetIconResourceKey(string name, string size);

        /// <summary>
        /// True when the theme has an icon with resource key <paramref name="key"/>.
        /// </summary>
        bool ContainsIcon(string key);

        /// <summary>
        /// The icon <paramref name="key"/> drawn at <paramref name="width"/> x <paramref name="height"/> pixels
        /// (mirrored with <paramref name="rtl"/>) as a Base64 PNG.
        /// </summary>
        string GetBase64StringForIcon(string key, double width, double height, bool rtl);
    }

    /// <summary>
    /// Gives access to the theme manager that the user interface registers.
    /// </summary>
    public static class ThemeManagerFacade
    {
        /// <summary>
        /// The theme manager in use; null until the user interface sets it.
        /// </summary>
        public static IThemeManager Implementor { get; set; }
    }

    /// <summary>
    /// Locations of the theme images.
    /// </summary>
    public static class ThemeImage
    {
        /// <summary>
        /// The folder of the images of the current theme: Themes/&lt;theme id&gt;/ in the program folder (Themes/
        /// while no theme manager is set).
        /// </summary>
        public static Uri GetThemeBase()
        {
            string themeId = ThemeManagerFacade.Implementor?.CurrentTheme?.ThemeId ?? "";
            return new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Themes", themeId) + Path.DirectorySeparatorChar);
        }
    }
}
