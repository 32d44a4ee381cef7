using System.Collections;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The matches of all search providers, kept in order: by provider rank, then (where the provider sorts) by how
    /// well they match and by name, else in the order they came.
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
        /// Adds <paramref name="match"/> behind every match that does not rank after it.
        /// </summary>
        public void Add(Match match)
        {
            lock (_matches)
            {
                int idx = _matches.FindIndex(m => Compare(match, m) < 0);
                _matches.Insert(idx < 0 ? _matches.Count : idx, match);
            }
        }

        /// <summary>The matches in order.</summary>
        public IEnumerator<Match> GetEnumerator()
        {
            lock (_matches)
                return new List<Match>(_matches).GetEnumerator();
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
