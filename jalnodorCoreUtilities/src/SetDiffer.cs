using System.Collections.Generic;
using System.Linq;

namespace jalnodor.Core.Utilities;

/// <summary>
/// Compares two keyed snapshots: keys only in the second are added, keys only in the first are
/// removed, and keys in both whose members differ are changed.
/// </summary>
public class SetDiffer<T, TKey> where TKey : notnull
{
    private readonly ObjectDiffer<T> Differ = new();

    public IEnumerable<SetDifference<T>> GetDifferences(IDictionary<TKey, T> before, IDictionary<TKey, T> after)
    {
        foreach (var (key, item) in after)
        {
            if (!before.TryGetValue(key, out var previous))
            {
                yield return new ItemAdded<T>(item);
                continue;
            }
            var differences = Differ.GetDifferences(previous, item).ToList();
            if (differences.Count > 0)
                yield return new ItemChanged<T>(previous, item, differences);
        }
        foreach (var (key, item) in before)
        {
            if (!after.ContainsKey(key))
                yield return new ItemRemoved<T>(item);
        }
    }
}
