using System.Collections.Generic;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// A source of search results for a connection, shown under its name and icon; its type-ahead services deliver
    /// the results.
    /// </summary>
    public abstract class SearchProvider
    {
        /// <summary>
        /// Creates a provider for <paramref name="connection"/>.
        /// </summary>
        protected SearchProvider(Connection connection)
        {
            Connection = connection;
        }

        /// <summary>The connection searched.</summary>
        public Connection Connection { get; }

        /// <summary>The rank of the provider's results among all results; lower ranks first.</summary>
        public int SortPriority { get; protected set; }

        /// <summary>True when the provider's results are sorted by how well they match; false keeps their order.</summary>
        public bool SortingEnabled { get; set; } = true;

        /// <summary>The services that deliver the results.</summary>
        public List<TypeAheadSearchService> Services { get; } = new List<TypeAheadSearchService>();

        /// <summary>The path of the provider's icon relative to the theme.</summary>
        public string ThemedImageIconUrl { get; set; }

        /// <summary>The URL of the provider's icon.</summary>
        public virtual string ImageUrl { get; set; }

        /// <summary>The name shown for the provider.</summary>
        public virtual string DisplayName { get; set; }
    }
}
