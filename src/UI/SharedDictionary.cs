/*
 * Keeps a Dictionary for lookups alongside a List of the same pairs in insertion order, so Slice
 * can return values by position. Every mutating method updates both, with the Dictionary changed
 * first, so a duplicate Add throws before the list grows. Keys, Values, Contains, CopyTo and
 * enumeration all read the Dictionary; only Slice follows list order.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace ElviLor.Enc.Net.UI;

public class SharedDictionary<TKey, TValue> : IDictionary<TKey, TValue> where TKey : notnull
{
    private List<KeyValuePair<TKey, TValue>> values = new();
    private Dictionary<TKey, TValue> keys = new();
    /// <summary>
    /// Setting an existing key replaces its pair in place and keeps its position; a new key is
    /// appended.
    /// </summary>
    public TValue this[TKey key] { get => keys[key]; set { keys[key] = value; var index = IndexOf(key); if( index < 0 ) values.Add(new(key, value)); else values[index] = new(key, value); } }

    public ICollection<TKey> Keys => keys.Keys;
    public ICollection<TValue> Values => keys.Values;

    /// <summary>
    /// The second argument is a count, not an end index: start 10, end 5 on 12 items yields indexes
    /// 10 and 11, and a start past the end yields nothing.
    /// </summary>
    public IEnumerable<TValue> Slice(int start, int end)
    {
        if( values.Count == 0 ) yield break;
        if( start > values.Count ) start = values.Count;
        var endOffset = Math.Min(start + end, values.Count);
        for( var i = start; i < endOffset; i++ ) yield return values[i].Value;
    }

    public int Count => keys.Count;
    public bool IsReadOnly => (keys as ICollection<KeyValuePair<TKey, TValue>>).IsReadOnly;

    public void Add(TKey key, TValue value)
    {
        keys.Add(key, value);
        values.Add(new(key, value));
    }

    public void Add(KeyValuePair<TKey, TValue> item)
    {
        (keys as ICollection<KeyValuePair<TKey, TValue>>).Add(item);
        values.Add(item);
    }

    public void Clear()
    {
        values.Clear();
        keys.Clear();
    }

    public bool Contains(KeyValuePair<TKey, TValue> item) => (keys as ICollection<KeyValuePair<TKey, TValue>>).Contains(item);

    public bool ContainsKey(TKey key) => keys.ContainsKey(key);

    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => (keys as ICollection<KeyValuePair<TKey, TValue>>).CopyTo(array, arrayIndex);

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => keys.GetEnumerator();

    public bool Remove(TKey key)
    {
        if( keys.Remove(key) )
        {
            // The position is looked up after the Dictionary removal, since IndexOf searches only
            // the list.
            values.RemoveAt(IndexOf(key));
            return true;
        }
        return false;
    }

    public bool Remove(KeyValuePair<TKey, TValue> item)
    {
        if( !(keys as ICollection<KeyValuePair<TKey, TValue>>).Remove(item) ) return false;
        values.RemoveAt(IndexOf(item.Key));
        return true;
    }

    /// <summary>
    /// This is a linear scan using the Dictionary's key comparer, so indexer writes and removals
    /// take time proportional to the list length.
    /// </summary>
    private int IndexOf(TKey key) => values.FindIndex(pair => keys.Comparer.Equals(pair.Key, key));

    public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value) => keys.TryGetValue(key, out value);

    IEnumerator IEnumerable.GetEnumerator() => keys.GetEnumerator();
}
