using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// Delivers the results of a search while the user types.
    /// </summary>
    public abstract class TypeAheadSearchService
    {
        /// <summary>
        /// The results for <paramref name="searchText"/>; a service may also add ranked matches to
        /// <paramref name="matchedResults"/>.
        /// </summary>
        public abstract Task<List<SearchItem>> GetSearchItems(SearchProvider searchProvider, string searchText, SortedMatches matchedResults, CancellationToken ct);
    }
}
