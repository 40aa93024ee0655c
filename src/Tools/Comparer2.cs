/*
 * Adapts a Comparison<T> delegate into a Comparer<T>, so a lambda can be passed where a comparer
 * object is needed.
 */
using System;
using System.Collections.Generic;

namespace Calmebex.ServiceLibrary.Tools
{
  public class Comparer2<T> : Comparer<T>
  {
    private readonly Comparison<T> _compareFunction;

    public Comparer2(Comparison<T> comparison)
    {
      // A null delegate is rejected here, so Compare never calls null.
      if (comparison == null) throw new ArgumentNullException("comparison");
      _compareFunction = comparison;
    }
    public override int Compare(T arg1, T arg2)
    {
      return _compareFunction(arg1, arg2);
    }
  }
}
