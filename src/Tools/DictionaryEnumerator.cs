/*
 * Adapts the generic enumerator of an IDictionary<TKey, TValue> to the non-generic
 * IDictionaryEnumerator. Moving, resetting and disposal are passed on to that enumerator, and each
 * pair is boxed into a DictionaryEntry or into separate key and value objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Calmebex.ServiceLibrary.Tools
{
  public class DictionaryEnumerator<TKey, TValue> : IDictionaryEnumerator, IDisposable
  {
    private readonly IEnumerator<KeyValuePair<TKey, TValue>> impl;

    public void Dispose()
    {
      impl.Dispose();
    }

    public DictionaryEnumerator(IDictionary<TKey, TValue> value)
    {
      impl = value.GetEnumerator();
    }

    public void Reset()
    {
      impl.Reset();
    }

    public bool MoveNext()
    {
      return impl.MoveNext();
    }

    /// <summary>
    /// A new entry is built from the current pair on each read, and Current returns this entry as
    /// IDictionaryEnumerator users expect.
    /// </summary>
    public DictionaryEntry Entry
    {
      get
      {
        KeyValuePair<TKey, TValue> kvp = impl.Current;
        return new DictionaryEntry(kvp.Key, kvp.Value);
      }
    }

    public object Key
    {
      get
      {
        return impl.Current.Key;
      }
    }

    public object Value
    {
      get
      {
        return impl.Current.Value;
      }
    }

    public object Current
    {
      get { return Entry; }
    }
  }
}
