/*
 * Gives an immutable dictionary that enumerates in insertion order. Two stores are kept side by
 * side: the ordered pair list is the source of truth for enumeration, Keys, Values and equality. A
 * hash dictionary, rebuilt from that list in every constructor, answers Count and lookups. Each
 * change builds a new list and then a whole new inner dictionary, so every change costs O(n).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using JetBrains.Annotations;

namespace jalnodor.Core.Utilities;

public class ImmutableOrderedDictionary<TKey, TValue> : IImmutableDictionary<TKey, TValue>
{
    [NotNull]
    private readonly IImmutableDictionary<TKey, TValue> InnerDictionary;

    [NotNull]
    private readonly IImmutableList<KeyValuePair<TKey, TValue>> OrderedKVPs;

    /// <summary>
    /// A repeated key with a different value makes AddRange throw. A repeated identical pair is
    /// accepted by the hash dictionary, which then counts it once while enumeration shows it twice.
    /// </summary>
    public ImmutableOrderedDictionary(IImmutableList<KeyValuePair<TKey, TValue>> orderedKVPs)
    {
        OrderedKVPs = orderedKVPs;
        InnerDictionary = ImmutableDictionary<TKey, TValue>.Empty.AddRange(orderedKVPs);
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => OrderedKVPs.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator()
    {
        return ((IEnumerable)OrderedKVPs).GetEnumerator();
    }

    #region Part of IReadOnlyDictionary<TKey, TValue>
    public int Count => InnerDictionary.Count;
    public bool ContainsKey(TKey key) => InnerDictionary.ContainsKey(key);
    public bool TryGetValue(TKey key, out TValue value) => InnerDictionary.TryGetValue(key, out value);
    public TValue this[TKey key] => InnerDictionary[key];
    public IEnumerable<TKey> Keys => OrderedKVPs.Select(kvp => kvp.Key);
    public IEnumerable<TValue> Values => OrderedKVPs.Select(kvp => kvp.Value);
    #endregion

    #region Derived from IImmutableDictionary<TKey, TValue>
    public IImmutableDictionary<TKey, TValue> Add(TKey key, TValue value)
    {
        // The new pair goes at the end. Adding a key that already exists goes through the
        // constructor's duplicate rule.
        return new ImmutableOrderedDictionary<TKey, TValue>(OrderedKVPs.Add(new KeyValuePair<TKey, TValue>(key, value)));
    }

    public IImmutableDictionary<TKey, TValue> AddRange(IEnumerable<KeyValuePair<TKey, TValue>> pairs)
    {
        return new ImmutableOrderedDictionary<TKey, TValue>(OrderedKVPs.AddRange(pairs));
    }

    public IImmutableDictionary<TKey, TValue> Clear()
    {
        return new ImmutableOrderedDictionary<TKey, TValue>(OrderedKVPs.Clear());
    }

    public bool Contains(KeyValuePair<TKey, TValue> pair) => InnerDictionary.Contains(pair);

    public IImmutableDictionary<TKey, TValue> Remove(TKey key)
    {
        // Matching uses the key's own Equals, not the inner dictionary's comparer. A missing key
        // gives an equal copy.
        return new ImmutableOrderedDictionary<TKey, TValue>(OrderedKVPs.RemoveAll(kvp => kvp.Key.Equals(key)));
    }

    public IImmutableDictionary<TKey, TValue> RemoveRange(IEnumerable<TKey> keys)
    {
        // keys is enumerated once per stored pair, so a lazy sequence is re-evaluated each time.
        return new ImmutableOrderedDictionary<TKey, TValue>(OrderedKVPs.RemoveAll(kvp => keys.Contains(kvp.Key)));
    }

    public IImmutableDictionary<TKey, TValue> SetItem(TKey key, TValue value)
    {
        // An updated key moves to the end. {a:1, b:2}.SetItem(a, 3) enumerates as b:2 then a:3.
        return new ImmutableOrderedDictionary<TKey, TValue>(
            OrderedKVPs.RemoveAll(kvp => kvp.Key.Equals(key)).Add(new KeyValuePair<TKey, TValue>(key, value))
        );
    }

    public IImmutableDictionary<TKey, TValue> SetItems(IEnumerable<KeyValuePair<TKey, TValue>> items)
    {
        return new ImmutableOrderedDictionary<TKey, TValue>(
            OrderedKVPs.RemoveAll(kvp => items.Any(i => i.Key.Equals(kvp.Key))).AddRange(items)
        );
    }

    public bool TryGetKey(TKey equalKey, out TKey actualKey)
    {
        return InnerDictionary.TryGetKey(equalKey, out actualKey);
    }
    #endregion

    /// <summary>
    /// Equality depends on order, so the same pairs in a different order are unequal.
    /// </summary>
    protected bool Equals(ImmutableOrderedDictionary<TKey, TValue> other)
    {
        return OrderedKVPs.SequenceEqual(other.OrderedKVPs);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return Equals((ImmutableOrderedDictionary<TKey, TValue>)obj);
    }

    public override int GetHashCode()
    {
        // The hash folds the pairs in order, matching the order-sensitive Equals.
        return OrderedKVPs.Aggregate(0, (hash, kvp) => HashCode.Combine(hash, kvp));
    }

    public static bool operator ==(ImmutableOrderedDictionary<TKey, TValue> left, ImmutableOrderedDictionary<TKey, TValue> right)
    {
        return object.Equals(left, right);
    }

    public static bool operator !=(ImmutableOrderedDictionary<TKey, TValue> left, ImmutableOrderedDictionary<TKey, TValue> right)
    {
        return !object.Equals(left, right);
    }
}

public static class ImmutableOrderedDictionaryExtensions
{
    /// <summary>
    /// Keys keep the source order. A key repeated with different values throws in the constructor.
    /// </summary>
    public static ImmutableOrderedDictionary<TKey, TValue> ToImmutableOrderedDictionary<TSource, TKey, TValue>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TSource, TValue> elementSelector)
    {
        return new ImmutableOrderedDictionary<TKey, TValue>(
            source.Select(e => new KeyValuePair<TKey, TValue>(keySelector(e), elementSelector(e))).ToImmutableList());
    }
}
