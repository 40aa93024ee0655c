using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Calmebex.ServiceLibrary.Tools
{
  /// <summary>
  /// Implements a dictionary that keeps the order in which elements are added.
  /// </summary>
  /// <typeparam name="TKey">The key type.</typeparam>
  public interface IOrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue>, ICollection<KeyValuePair<TKey, TValue>>, IEnumerable<KeyValuePair<TKey, TValue>>, IOrderedDictionary, IDictionary, ICollection, IEnumerable
  {
    #region IOrderedDictionary<TKey,TValue> Members
    /// <summary>
    /// Gets or sets the entry at a position in insertion order. Declaring it here hides the
    /// object-typed indexer of the non-generic IOrderedDictionary, so an int index returns TValue.
    /// </summary>
    TValue this[int index]
    {
      get;
      set;
    }

    /// <summary>
    /// Redeclared so that lookup by key resolves to this member rather than to the
    /// IDictionary&lt;,&gt; or the object-keyed IDictionary indexer.
    /// </summary>
    TValue this[TKey key]
    {
      get;
      set;
    }

    /// <summary>
    /// Gets the count.
    /// </summary>
    /// <value>The count.</value>
    int Count
    {
      // Both ICollection and ICollection<KeyValuePair> define Count; declaring it here keeps a
      // call through this interface unambiguous.
      get;
    }

    /// <summary>
    /// Gets the keys.
    /// </summary>
    /// <value>The keys.</value>
    ICollection<TKey> Keys
    {
      // Keys and Values are redeclared for the same reason. Under this interface's contract they
      // follow the order in which entries were added.
      get;
    }

    /// <summary>
    /// Gets the values.
    /// </summary>
    /// <value>The values.</value>
    ICollection<TValue> Values
    {
      get;
    }

    /// <summary>
    /// Adds the specified key.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="value">The value.</param>
    void Add(TKey key, TValue value);

    /// <summary>
    /// Clears this instance.
    /// </summary>
    void Clear();

    /// <summary>
    /// Inserts the specified index.
    /// </summary>
    /// <param name="index">The index.</param>
    /// <param name="key">The key.</param>
    /// <param name="value">The value.</param>
    void Insert(int index, TKey key, TValue value);

    /// <summary>
    /// Indexes the of.
    /// </summary>
    /// <param name="key">The key.</param>
    int IndexOf(TKey key);

    /// <summary>
    /// Determines whether [contains value] [the specified value].
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>
    ///   <c>true</c> if [contains value] [the specified value]; otherwise, <c>false</c>.
    /// </returns>
    bool ContainsValue(TValue value);

    /// <summary>
    /// Determines whether [contains value] [the specified value].
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="comparer">The comparer.</param>
    /// <returns>
    ///   <c>true</c> if [contains value] [the specified value]; otherwise, <c>false</c>.
    /// </returns>
    bool ContainsValue(TValue value, IEqualityComparer<TValue> comparer);

    /// <summary>
    /// Determines whether the specified key contains key.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <returns>
    ///   <c>true</c> if [contains key] [the specified key]; otherwise, <c>false</c>.
    /// </returns>
    bool ContainsKey(TKey key);
    /// <summary>
    /// Gets the item.
    /// </summary>
    /// <param name="index">The index.</param>
    KeyValuePair<TKey, TValue> GetItem(int index);

    /// <summary>
    /// Gets the enumerator.
    /// </summary>
    IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator();

    /// <summary>
    /// Removes the specified key.
    /// </summary>
    /// <param name="key">The key.</param>
    bool Remove(TKey key);

    /// <summary>
    /// Removes at.
    /// </summary>
    /// <param name="index">The index.</param>
    void RemoveAt(int index);

    /// <summary>
    /// Tries the get value.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="value">The value.</param>
    bool TryGetValue(TKey key, out TValue value);
    #endregion
  }
}
