using System;
using System.Collections.Generic;
using System.Linq;
using com.sap.nw.nwbc.model.node;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// A search result node with the parts of its name that match the query. A query is split into parts (at
    /// blanks and at camel-case humps: "CreSalOrd" gives "cre", "sal", "ord"); a name matches when it contains every
    /// part. Hits at the start of a word count better than hits inside a word.
    /// </summary>
    public class Match
    {
        /// <summary>
        /// Creates a match for <paramref name="node"/>, whose name in lower case is
        /// <paramref name="displayNameLower"/>, ranked by <paramref name="sortPriority"/> and then by
        /// <paramref name="order"/>.
        /// </summary>
        public Match(Node node, string displayNameLower, int sortPriority, int order)
        {
            Node = node;
            DisplayNameLower = displayNameLower;
            SortPriority = sortPriority;
            Order = order;
        }

        /// <summary>The node.</summary>
        public Node Node { get; }

        /// <summary>The name of the node in lower case.</summary>
        public string DisplayNameLower { get; }

        /// <summary>The rank of the provider.</summary>
        public int SortPriority { get; }

        /// <summary>The rank within the provider.</summary>
        public int Order { get; }

        /// <summary>How far the hits are from word starts; lower is better.</summary>
        public int Score { get; private set; }

        /// <summary>The matching parts of the name: start and length.</summary>
        public List<KeyValuePair<int, int>> Ranges { get; } = new List<KeyValuePair<int, int>>();

        /// <summary>The provider of the result.</summary>
        public SearchProvider SearchProvider { get; set; }

        /// <summary>
        /// Splits <paramref name="query"/> at blanks and camel-case humps into lower-case parts.
        /// </summary>
        public static string[] SplitCamelCasedQueryToLowerCasedSubqueries(string query)
        {
            var parts = new List<string>();
            foreach (string word in (query ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int start = 0;
                for (int i = 1; i < word.Length; i++)
                {
                    if (char.IsUpper(word[i]) && char.IsLower(word[i - 1]))
                    {
                        parts.Add(word.Substring(start, i - start).ToLowerInvariant());
                        start = i;
                    }
                }
                parts.Add(word.Substring(start).ToLowerInvariant());
            }
            return parts.ToArray();
        }

        /// <summary>
        /// The match of <paramref name="node"/> for the query parts <paramref name="queries"/>; null when its name
        /// lacks a part.
        /// </summary>
        public static Match TryMatch(int sortPriority, int order, Node node, string[] queries)
        {
            string name = node?.DisplayName;
            if (name == null || queries == null || queries.Length == 0)
                return null;
            string lower = name.ToLowerInvariant();
            var match = new Match(node, lower, sortPriority, order);
            var found = new List<string>();
            GetMatches(name, lower, queries, match, found);
            return found.Count == queries.Count(q => q.Length > 0) ? match : null;
        }

        /// <summary>
        /// Records in <paramref name="match"/> where each part of <paramref name="queries"/> is found in the name,
        /// preferring word starts; <paramref name="foundQueries"/>, when given, gets the parts found.
        /// </summary>
        public static void GetMatches(string displayName, string lower, string[] queries, Match match, ICollection<string> foundQueries)
        {
            foreach (string query in queries)
            {
                if (string.IsNullOrEmpty(query))
                    continue;
                int first = -1, wordStart = -1;
                for (int idx = lower.IndexOf(query, StringComparison.Ordinal); idx >= 0; idx = lower.IndexOf(query, idx + 1, StringComparison.Ordinal))
                {
                    if (first < 0)
                        first = idx;
                    if (idx == 0 || idx >= displayName.Length || !char.IsLetterOrDigit(displayName[idx - 1]) || char.IsUpper(displayName[idx]))
                    {
                        wordStart = idx;
                        break;
                    }
                }
                int at = wordStart >= 0 ? wordStart : first;
                if (at < 0)
                    continue;
                match.Ranges.Add(new KeyValuePair<int, int>(at, query.Length));
                if (wordStart < 0)
                    match.Score += at + 1;
                foundQueries?.Add(query);
            }
        }

        /// <summary>Returns the name.</summary>
        public override string ToString()
        {
            return DisplayNameLower;
        }
    }
}
