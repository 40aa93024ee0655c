/*
 * Keeps key order in a list next to a hash dictionary that holds the values. Lookups by key go to
 * the dictionary, while positions, Keys, Values and enumeration follow the list. Every change
 * updates both, so they always hold the same keys. The non-generic IDictionary and
 * IOrderedDictionary members cast their arguments and forward to the generic ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Calmebex.ServiceLibrary.Tools
{
  /// <summary>
  /// A dictionary that keeps its entries in insertion order; Insert places an entry at a position,
  /// and Keys, Values and enumeration follow that order.
  /// </summary>
  public class OrderedDictionary<TKey, TValue> : IOrderedDictionary<TKey, TValue>
  {
    /// <summary>
    /// Order of the keys; position i here is the index used by the int indexer, GetItem, Insert and
    /// RemoveAt.
    /// </summary>
    private readonly List<TKey> mKeys = new List<TKey>();
    private readonly Dictionary<TKey, TValue> mValues = new Dictionary<TKey, TValue>();

    public TValue this[int index]
    {
      get { return mValues[mKeys[index]]; }
      set { mValues[mKeys[index]] = value; }
    }

    public TValue this[TKey key]
    {
      get { return mValues[key]; }
      set
      {
        // A new key is appended at the end; setting an existing key replaces its value and keeps
        // its position.
        if (!mValues.ContainsKey(key)) mKeys.Add(key);
        mValues[key] = value;
      }
    }

    public int Count { get { return mKeys.Count; } }
    public ICollection<TKey> Keys { get { return mKeys.AsReadOnly(); } }
    /// <summary>
    /// Built as a new list on each call, one lookup per key, so it does not follow later changes.
    /// </summary>
    public ICollection<TValue> Values { get { return mKeys.Select(k => mValues[k]).ToList().AsReadOnly(); } }

    public void Add(TKey key, TValue value)
    {
      // The dictionary is updated first, so a duplicate key throws ArgumentException before the
      // key list changes and the two stay in step.
      mValues.Add(key, value);
      mKeys.Add(key);
    }

    public void Clear()
    {
      mKeys.Clear();
      mValues.Clear();
    }

    public void Insert(int index, TKey key, TValue value)
    {
      // An index equal to Count is allowed and appends: with keys a, b, Insert(2, c, v) gives a,
      // b, c.
      if (index < 0 || index > mKeys.Count) throw new ArgumentOutOfRangeException("index");
      mValues.Add(key, value);
      mKeys.Insert(index, key);
    }

    /// <summary>
    /// Linear search over the key list; gives -1 when the key is absent.
    /// </summary>
    public int IndexOf(TKey key) { return mKeys.IndexOf(key); }
    public bool ContainsValue(TValue value) { return ContainsValue(value, EqualityComparer<TValue>.Default); }
    /// <summary>
    /// Searches the values without regard to order.
    /// </summary>
    public bool ContainsValue(TValue value, IEqualityComparer<TValue> comparer) { return mValues.Values.Contains(value, comparer); }
    public bool ContainsKey(TKey key) { return mValues.ContainsKey(key); }
    public KeyValuePair<TKey, TValue> GetItem(int index) { return new KeyValuePair<TKey, TValue>(mKeys[index], mValues[mKeys[index]]); }
    /// <summary>
    /// Enumerates a snapshot, so the dictionary can be changed inside a foreach without the
    /// enumerator throwing.
    /// </summary>
    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() { return mKeys.Select(k => new KeyValuePair<TKey, TValue>(k, mValues[k])).ToList().GetEnumerator(); }

    public bool Remove(TKey key)
    {
      // A missing key leaves both collections untouched and gives false; List.Remove makes this
      // linear in Count.
      mKeys.Remove(key);
      return mValues.Remove(key);
    }

    /// <summary>
    /// An index outside 0..Count-1 throws ArgumentOutOfRangeException from the key list.
    /// </summary>
    public void RemoveAt(int index) { Remove(mKeys[index]); }
    public bool TryGetValue(TKey key, out TValue value) { return mValues.TryGetValue(key, out value); }

    #region collection interfaces
    bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly { get { return false; } }
    void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) { Add(item.Key, item.Value); }
    /// <summary>
    /// True only when the key exists and its stored value equals item.Value by the default
    /// comparer.
    /// </summary>
    bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item) { return ((ICollection<KeyValuePair<TKey, TValue>>)mValues).Contains(item); }
    void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) { this.ToList().CopyTo(array, arrayIndex); }
    /// <summary>
    /// A pair is removed only when its value matches too; the same key with a different value
    /// stays.
    /// </summary>
    bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item) { return ((ICollection<KeyValuePair<TKey, TValue>>)this).Contains(item) && Remove(item.Key); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    /// <summary>
    /// A value of the wrong type throws InvalidCastException.
    /// </summary>
    object IOrderedDictionary.this[int index] { get { return this[index]; } set { this[index] = (TValue)value; } }
    void IOrderedDictionary.Insert(int index, object key, object value) { Insert(index, (TKey)key, (TValue)value); }
    IDictionaryEnumerator IOrderedDictionary.GetEnumerator() { return new DictionaryEnumerator<TKey, TValue>(this); }
    IDictionaryEnumerator IDictionary.GetEnumerator() { return new DictionaryEnumerator<TKey, TValue>(this); }
    object IDictionary.this[object key] { get { return this[(TKey)key]; } set { this[(TKey)key] = (TValue)value; } }
    ICollection IDictionary.Keys { get { return mKeys.ToList(); } }
    ICollection IDictionary.Values { get { return Values.ToList(); } }
    bool IDictionary.IsReadOnly { get { return false; } }
    bool IDictionary.IsFixedSize { get { return false; } }
    void IDictionary.Add(object key, object value) { Add((TKey)key, (TValue)value); }
    /// <summary>
    /// A key of another type gives false here, while the casts in Remove and the indexers throw.
    /// </summary>
    bool IDictionary.Contains(object key) { return key is TKey && ContainsKey((TKey)key); }
    void IDictionary.Remove(object key) { Remove((TKey)key); }
    void ICollection.CopyTo(Array array, int index) { ((ICollection)this.ToList()).CopyTo(array, index); }
    bool ICollection.IsSynchronized { get { return false; } }
    object ICollection.SyncRoot { get { return this; } }
    #endregion
  }
}
