using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The features of a window a navigation opens, read from a <c>window.open</c> feature string such as
    /// <c>width=400,height=300</c>.
    /// </summary>
    public class WindowOpenAttributes
    {
        private readonly Dictionary<string, string> _features = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The width asked for; 0 when none.</summary>
        public int Width { get; private set; }

        /// <summary>The height asked for; 0 when none.</summary>
        public int Height { get; private set; }

        /// <summary>The window to open in.</summary>
        public WindowId WindowId { get; set; }

        /// <summary>
        /// True when the features ask for a window of its own size, a popup, which opens outside the shell.
        /// </summary>
        public bool ForceExternalInNwbc => Width > 0 || Height > 0;

        /// <summary>
        /// Reads the comma-separated <c>name=value</c> pairs of <paramref name="features"/>; null or empty gives no
        /// features.
        /// </summary>
        public static WindowOpenAttributes Parse(string features)
        {
            var result = new WindowOpenAttributes();
            if (string.IsNullOrEmpty(features))
                return result;
            foreach (string part in features.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int idx = part.IndexOf('=');
                if (idx <= 0)
                    continue;
                result._features[part.Substring(0, idx).Trim()] = part.Substring(idx + 1).Trim();
            }
            result.Width = result.GetInt("width");
            result.Height = result.GetInt("height");
            return result;
        }

        /// <summary>Returns the features as read.</summary>
        public override string ToString()
        {
            return string.Join(",", _features);
        }

        private int GetInt(string name)
        {
            return _features.TryGetValue(name, out string value) && int.TryParse(value, out int n) ? n : 0;
        }
    }
}
