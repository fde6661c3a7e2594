using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Melrizo.Core
{
    /// Brings an ObservableCollection into line with a desired ordered list, doing as little as
    /// possible: nothing at all when they already match, and only the rows that need it otherwise.
    /// That is what lets a list bound to a scroll viewer stay where it is - these collections are
    /// rebuilt constantly (search, sort, filter), and resetting one jumps the scroll back to the
    /// start and discards a continuous-scroll session's loaded rows.
    public static class CollectionSync
    {
        /// <summary>
        /// Each item is expected to appear at most once in desired. Placement compares references,
        /// so the rows keep their identity.
        /// </summary>
        public static void Sync<T>(ObservableCollection<T> target, IReadOnlyList<T> desired) where T : class
        {
            // A count mismatch skips the element-by-element comparison.
            if (target.Count == desired.Count)
            {
                var same = true;
                for (var i = 0; i < desired.Count && same; i++) same = ReferenceEquals(target[i], desired[i]);
                if (same) return; // the common case: a search returning the items it already had
            }
            // Drop what the desired list no longer holds.
            if (desired.Count > 16)
            {
                // Big libraries land here on every keystroke: a hash set keeps the teardown
                // linear instead of quadratic.
                var keep = new HashSet<T>(desired);
                // Walking backwards keeps RemoveAt from shifting items not yet checked.
                for (var i = target.Count - 1; i >= 0; i--)
                    if (!keep.Contains(target[i])) target.RemoveAt(i);
            }
            else
            {
                // Up to 16 items, a straight scan is cheap enough without building a set.
                for (var i = target.Count - 1; i >= 0; i--)
                    if (!desired.Contains(target[i])) target.RemoveAt(i);
            }
            // Then put each item where the desired list has it: moving along the way preserves the
            // scroll position a rebuild would lose, and an item already in place costs nothing.
            for (var i = 0; i < desired.Count; i++)
            {
                if (i < target.Count && ReferenceEquals(target[i], desired[i])) continue;
                // Everything before i already matches, so a found item lies at i or later. For
                // example, [A,B,C] to [C,A] removes B, then moves C from 1 to 0.
                var from = target.IndexOf(desired[i]);
                if (from >= 0) target.Move(from, i);
                else target.Insert(i, desired[i]);
            }
        }
    }
}
