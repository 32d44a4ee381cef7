using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace com.sap.nw.nwbc.browser.edge
{
    /// <summary>
    /// A browser extension as the client configures it: its id, whether it is on, and the
    /// folder of the unpacked extension it is installed from.
    /// </summary>
    public class InstalledEdgeExtensionData
    {
        public string Id { get; set; }

        public bool IsEnabled { get; set; }

        public string Location { get; set; }
    }

    /// <summary>
    /// An entry of the engine's navigation history (DevTools Page.getNavigationHistory).
    /// </summary>
    public class HistoryEntry : IHistoryEntry
    {
        public HistoryEntry(int id, string transitionType, string title, string url, string userTypedUrl)
        {
            Id = id;
            TransitionType = transitionType;
            Title = title;
            Url = url;
            UserTypedUrl = userTypedUrl;
        }

        public int Id { get; }

        /// <summary>How the entry was reached (e.g. link, typed, reload).</summary>
        public string TransitionType { get; }

        public string Title { get; }

        public string Url { get; }

        public string UserTypedUrl { get; }
    }

    public class HistoryChangedEventArgs : EventArgs, IHistoryChangedEventArgs
    {
        public HistoryChangedEventArgs(int currentIndex, List<IHistoryEntry> entries)
        {
            CurrentIndex = currentIndex;
            Entries = entries;
        }

        public int CurrentIndex { get; }

        public List<IHistoryEntry> Entries { get; }
    }

    /// <summary>
    /// Rewrites the target of a navigation before it goes to the engine.
    /// </summary>
    public static class UrlFilter
    {
        /// <summary>
        /// A local Internet shortcut file (.url) gives the address it points to (its URL= line);
        /// any other address is returned as it is.
        /// </summary>
        public static Uri ResolveUrlShortcuts(Uri uri)
        {
            if (!uri.IsFile || !uri.LocalPath.EndsWith(".url", StringComparison.OrdinalIgnoreCase) || !File.Exists(uri.LocalPath))
                return uri;
            foreach (string line in File.ReadAllLines(uri.LocalPath))
            {
                if (line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(line.Substring(4).Trim(), UriKind.Absolute, out Uri target))
                    return target;
            }
            return uri;
        }
    }

    /// <summary>
    /// Reading the JSON of DevTools events and web messages.
    /// </summary>
    internal static class JsonElementExtensions
    {
        /// <summary>
        /// The text of the node at <paramref name="path"/> (property names separated by '/', e.g.
        /// "message/text"), or <paramref name="defaultValue"/> when a step is missing.
        /// </summary>
        internal static string TryGetChildNodeAsString(this JsonElement element, string path, string defaultValue = null)
        {
            foreach (string name in path.Split('/'))
            {
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element))
                    return defaultValue;
            }
            return element.ValueKind == JsonValueKind.String ? element.GetString() : element.ToString();
        }
    }
}
