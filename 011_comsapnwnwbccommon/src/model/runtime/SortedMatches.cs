using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The matches of all search providers, given out in order: by provider rank, then (where the providers sort)
    /// by how well they match and by name, else in the order they came. The order is made when the matches are
    /// read, so a provider may switch its sorting off after adding its matches.
    /// </summary>
    public class SortedMatches : IEnumerable<Match>
    {
        private readonly List<Match> _matches = new List<Match>();

        /// <summary>The number of matches.</summary>
        public int Count
        {
            get
            {
                lock (_matches)
                    return _matches.Count;
            }
        }

        /// <summary>
        /// Adds <paramref name="match"/>.
        /// </summary>
        public void Add(Match match)
        {
            lock (_matches)
                _matches.Add(match);
        }

        /// <summary>The matches in order.</summary>
        public IEnumerator<Match> GetEnumerator()
        {
            lock (_matches)
                return _matches.OrderBy(m => m, Comparer<Match>.Create(Compare)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static int Compare(Match a, Match b)
        {
            if (a.SortPriority != b.SortPriority)
                return a.SortPriority.CompareTo(b.SortPriority);
            if (a.Order != b.Order)
                return a.Order.CompareTo(b.Order);
            bool sorting = (a.SearchProvider?.SortingEnabled ?? true) && (b.SearchProvider?.SortingEnabled ?? true);
            if (!sorting)
                return 0;
            if (a.Score != b.Score)
                return a.Score.CompareTo(b.Score);
            return string.CompareOrdinal(a.DisplayNameLower, b.DisplayNameLower);
        }
    }
}
