using System.Collections.Generic;
using System.Linq;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.model.node
{
    /// <summary>
    /// The icons of a node, one per <see cref="NodeIconType"/>; the best one is the set icon of the
    /// highest priority type.
    /// </summary>
    public class Icons : Dictionary<NodeIconType, NodeIconUri>
    {
        /// <summary>
        /// The set icon of the highest priority, or null.
        /// </summary>
        public NodeIconUri BestValidIconUri
        {
            get { return Values.Where(i => i.Url.IsSet()).OrderBy(i => i.Type).FirstOrDefault(); }
        }

        /// <summary>
        /// URL or key of <see cref="BestValidIconUri"/>, or null.
        /// </summary>
        public string BestValidIconUrl
        {
            get { return BestValidIconUri?.Url; }
        }

        /// <summary>
        /// Stores the icon under its type, replacing an icon of that type.
        /// </summary>
        public void AddOrReplaceIconUri(NodeIconUri iconUri)
        {
            this[iconUri.Type] = iconUri;
        }

        /// <summary>
        /// True when an icon of this type with this URL is stored.
        /// </summary>
        public bool ContainsIconUrisThisUrl(NodeIconType type, string url)
        {
            return TryGetValue(type, out NodeIconUri icon) && icon.Url == url;
        }

        /// <summary>
        /// The best icon resolved into theme resource sizes.
        /// </summary>
        public ResIcons ToResIcons()
        {
            return new ResIcons(BestValidIconUrl);
        }
    }

    /// <summary>
    /// An icon URL or theme icon key in the sizes the shell shows. Theme keys name their size
    /// ("…16x16"), so the 48x48 variant is the same key with the size replaced; URLs stay as they are.
    /// </summary>
    public class ResIcons
    {
        private readonly string _iconUrl;

        public ResIcons(string iconUrl)
        {
            _iconUrl = iconUrl;
        }

        /// <summary>
        /// The icon at 48x48 pixels, or null without icon.
        /// </summary>
        public string BestValidIconUrl48X48
        {
            get { return _iconUrl?.Replace("16x16", "48x48"); }
        }
    }
}
