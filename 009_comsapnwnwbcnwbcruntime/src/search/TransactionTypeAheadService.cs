/*
 * Fetches transaction and application hits for type-ahead search from the ABAP web service, wraps
 * each one as a SearchItemWithNode and keeps at most the first 100. When the backend answered in
 * fuzzy format, every kept hit is also turned into a Match and added to the shared SortedMatches.
 * In that case sorting on the provider is switched off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.nwbcruntime.search
{
    public class TransactionTypeAheadService : TypeAheadSearchService
    {
        public async override Task<List<SearchItem>> GetSearchItems(SearchProvider searchProvider, string searchText, SortedMatches matchedResults, CancellationToken ct)
        {
            var transactions = await TransactionWebservice.MatchAbapTransactions(searchText, searchProvider.Connection, ct);
            var searchItems = transactions.Select(transaction => new SearchItemWithNode(transaction)).Cast<SearchItem>().ToList();
            // For example, 250 hits are cut to the first 100, while 30 hits stay 30.
            searchItems = searchItems.GetRange(0, Math.Min(100, searchItems.Count));
            if (transactions.FuzzySearchResulst)
            {
                AddMatchedResults(searchProvider, searchText, matchedResults, searchItems, ct);
                // FuzzySearchResulst is true inside this branch, so this line always disables
                // sorting.
                searchProvider.SortingEnabled = !transactions.FuzzySearchResulst;
            }
            return searchItems;
        }

        private void AddMatchedResults(SearchProvider searchProvider, string searchText, SortedMatches matchedResults, List<SearchItem> searchItems, CancellationToken ct)
        {
            List<Node> statistics = searchItems.ToNodes(searchProvider.Connection);
            var queries = Match.SplitCamelCasedQueryToLowerCasedSubqueries(searchText);
            foreach (var statistic in statistics)
            {
                // Cancellation stops adding further matches; matches already added stay in
                // matchedResults.
                if (ct.IsCancellationRequested)
                    return;
                // First tries the camel-case subqueries against the node; a null result means they
                // did not match.
                var match = Match.TryMatch(searchProvider.SortPriority, 0, statistic, queries);
                if (match == null)
                {
                    var itemDisplayNameLower = statistic.DisplayName.ToLowerInvariant();
                    // Falls back to the whole search text, so the fuzzy hit still gets a Match and
                    // stays in the results. The reassignment persists, so later nodes in the loop
                    // are also tried with the whole text.
                    queries = new string[] { searchText };
                    match = new Match(statistic, itemDisplayNameLower, searchProvider.SortPriority, 0);
                    Match.GetMatches(statistic.DisplayName, itemDisplayNameLower, queries, match, null);
                }
                match.SearchProvider = searchProvider;
                matchedResults.Add(match);
            }
        }
    }
}
