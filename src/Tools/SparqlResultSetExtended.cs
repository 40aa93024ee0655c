/*
 * Turns a dotNetRDF SparqlResultSet into rows that map each variable to a list of nodes, and
 * collapses rows that share key columns into one row whose other variables hold every distinct
 * value. The converting constructor wraps each bound node in a one-element list. sortResults
 * orders the array in place by the first node of chosen columns. mergeResults and
 * mergeResultsForColumn then fold matching neighbours together: they grow the head row's lists,
 * null out the absorbed rows and copy the survivors into a new set. firstValues turns rows back
 * into a plain result set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using VDS.RDF;
using VDS.RDF.Query;

namespace Calmebex.ServiceLibrary.Tools
{
  /// <summary>
  /// The extended dotNetRDF SPARQL SparqlResultSet. Provides bindings to multiple values per variable.
  /// </summary>
  public class SparqlResultSetExtended : IEnumerable<SparqlResultExtended>
  {
    /// <summary>
    /// Reordered in place by the sort methods; the merge methods also grow the lists of its rows
    /// and overwrite absorbed entries with null.
    /// </summary>
    private SparqlResultExtended[] mResults;
    /// <summary>
    /// Passed unchanged to every set built by the merge methods.
    /// </summary>
    private IEnumerable<string> mVariables;

    public SparqlResultSetExtended(SparqlResultSet set)
    {
      mResults = convert(set);
      mVariables = set.Variables;
    }

    public SparqlResultSetExtended(SparqlResultExtended[] results, IEnumerable<string> variables)
    {
      mResults = results;
      mVariables = variables;
    }

    /// <summary>
    /// Returns the first row as an extended SPARQL result.
    /// </summary>
    public SparqlResultExtended First
    {
      get
      {
        return mResults.Length > 0 ? mResults[0] : null;
      }
    }

    public IEnumerable<string> Variables
    {
      get
      {
        return mVariables;
      }
    }

    /// <summary>
    /// Sorts results according to every column in the specified column list.
    /// </summary>
    /// <param name="groupByColumns">The columns to sort on.</param>
    /// <returns>Returns the SparqlResultSetExtended for convenience.</returns>
    public SparqlResultSetExtended sortResults(string[] groupByColumns)
    {
      if (mResults.Length <= 1) return this;
      // Array.Sort is not stable, so rows equal in every listed column may come out in any
      // relative order.
      Array.Sort(mResults, new SparqlResultExtendedCompareMulti(groupByColumns));
      return this;
    }

    /// <summary>
    /// Merges the results so that each bind that may differ in multiple results produces a set answer rather
    /// than multiple answers of single set.
    /// </summary>
    /// <param name="groupByColumns">The columns that determine the original set.</param>
    /// <returns>New collection of results with sets for that bind rather than multiple rows of single sets.</returns>
    public SparqlResultSetExtended mergeResults(string[] groupByColumns)
    {
      if (mResults.Length <= 1) return this;
      // Nothing to merge when there is a single row, or when the first row has only one variable
      // and so has no other column to gather values into.
      if (mResults[0].Count == 1) return this;
      // Sorting puts rows with equal group keys next to each other, which the single pass below
      // relies on.
      Array.Sort(mResults, new SparqlResultExtendedCompareMulti(groupByColumns));

      int resultCount = mResults.Length;

      // Every variable that is not a group column receives the gathered values.
      IEnumerable<string> columns = Variables.Except(groupByColumns);

      // collapse rows if they are similar by the groupByColumns
      int i = 0;
      // i marks the current head row. For example, rows (s=a,o=x),(s=a,o=y),(s=b,o=z) grouped on
      // s: at j=1 row 0's o becomes [x,y] and row 1 becomes null; at j=2 the key differs, so row 2
      // becomes the head and two rows remain.
      for (int j = 1; j < mResults.Length; j++)
      {
        if (mResults[i].equalsInColumns(groupByColumns, mResults[j]))
        {
          foreach (string c in columns)
          {
            // Only nodes not already in the head's list are appended, so the head holds distinct
            // values in first-seen order.
            mResults[i][c].AddRange(mResults[j][c].Where(x => !mResults[i][c].Contains(x)));
          }
          mResults[j] = null;
          // resultCount counts the surviving rows and sizes the output array below.
          resultCount--;
        }
        else
        {
          i = j;
        }
      }

      // return collapsed rows;
      int count = 0;
      // Survivors are copied in their sorted order, and the returned set shares these row objects
      // with this one.
      SparqlResultExtended[] nResults = new SparqlResultExtended[resultCount];
      foreach (SparqlResultExtended r in mResults)
      {
        if (r != null && r.Count != 0)
        {
          nResults[count] = r;
          count++;
        }
      }
      return new SparqlResultSetExtended(nResults, Variables);
    }

    /// <summary>
    /// Does not sort: only consecutive rows whose first node in column is equal are merged, so rows
    /// with the same key that are not adjacent stay apart unless sortResults(column, ...) ran
    /// first. The columns that receive values are chosen for each pair by differInColumns.
    /// </summary>
    public SparqlResultSetExtended mergeResultsForColumn(string column)
    {
      if (mResults.Length <= 1) return this;
      if (mResults[0].Count == 1) return this;

      int resultCount = mResults.Length;

      int i = 0;
      for (int j = 1; j < mResults.Length; j++)
      {
        // Uses Equals on the first node here, whereas mergeResults uses CompareTo.
        if (!mResults[j][column][0].Equals(mResults[i][column][0]))
        {
          i = j;
          continue;
        }
        // For example, head (k=[a], p=[x], q=[1]) and next row (k=[a], p=[y], q=[1]) give [p], so
        // the head's p becomes [x,y] and q stays [1].
        string[] diffcolumns = mResults[i].differInColumns(mResults[j]);

        foreach (string c in diffcolumns)
        {
          mResults[i][c].AddRange(mResults[j][c].Where(x => !mResults[i][c].Contains(x)));
        }
        mResults[j] = null;
        resultCount--;
      }

      int count = 0;
      SparqlResultExtended[] nResults = new SparqlResultExtended[resultCount];
      foreach (SparqlResultExtended r in mResults)
      {
        if (r != null && r.Count != 0)
        {
          nResults[count] = r;
          count++;
        }
      }
      return new SparqlResultSetExtended(nResults, Variables);
    }

    /// <summary>
    /// Each row becomes an ordered map of its variables to one-element lists; an empty input gives
    /// an empty array.
    /// </summary>
    private SparqlResultExtended[] convert(SparqlResultSet sparqlResult)
    {
      if (sparqlResult.Count == 0)
      {
        return new SparqlResultExtended[0];
      }
      SparqlResultExtended[] results = new SparqlResultExtended[sparqlResult.Count];
      int i = 0;
      foreach (SparqlResult curRow in sparqlResult)
      {
        results[i] = new SparqlResultExtended();
        foreach (string var in curRow.Variables)
        {
          var l = new List<INode>();
          l.Add(curRow[var]);
          results[i].Add(var, l);
        }
        i++;
      }
      return results;
    }


    /// <summary>
    /// A plain result set of the rows in their current order, each variable bound to its first
    /// node.
    /// </summary>
    public SparqlResultSet firstValues()
    {
      // First yields null for a variable whose list is empty, and that null goes into the row's
      // binding.
      return new SparqlResultSet(mResults.Select(r => (ISparqlResult)new SparqlResult(r.Keys.Select(v => new KeyValuePair<string, INode>(v, r.First(v))))));
    }

    public IEnumerator<SparqlResultExtended> GetEnumerator()
    {
      return new SparqlResultSetEnumerator(mResults);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }


    /// <summary>
    /// position starts before the first row. Reading Current before MoveNext, or after MoveNext has
    /// returned false, indexes outside the array and throws.
    /// </summary>
    private class SparqlResultSetEnumerator : IEnumerator<SparqlResultExtended>
    {
      private SparqlResultExtended[] results;
      int position = -1;

      public SparqlResultSetEnumerator(SparqlResultExtended[] results)
      {
        this.results = results;
      }

      SparqlResultExtended IEnumerator<SparqlResultExtended>.Current
      {
        get
        {
          return results[position];
        }
      }

      object System.Collections.IEnumerator.Current
      {
        get { return this.results[this.position]; }
      }

      public bool MoveNext()
      {
        position++;
        if (position < results.Length)
        {
          return true;
        }
        else
        {
          return false;
        }
      }
      public void Reset()
      {
        position = -1;
      }

      public void Dispose()
      {
      }
    }

    /// <summary>
    /// Orders in place by column first, then breaks ties with each name in c in turn. This puts
    /// equal keys next to each other, as mergeResultsForColumn requires.
    /// </summary>
    public void sortResults(string column, ICollection<string> c)
    {
      Array.Sort<SparqlResultExtended>(mResults, new SparqlResultExtendedCompare(column, c));
    }

    /// <summary>
    /// Compares rows lexicographically by the first node of each group column in turn, using
    /// INode.CompareTo.
    /// </summary>
    private class SparqlResultExtendedCompareMulti : IComparer<SparqlResultExtended>
    {
      private string[] mGroupByColumns;

      public SparqlResultExtendedCompareMulti(string[] groupByColumns)
      {
        mGroupByColumns = groupByColumns;
      }

      public int Compare(SparqlResultExtended x, SparqlResultExtended y)
      {
        foreach (string c in mGroupByColumns)
        {
          // Every row must have at least one node for each group column, because only index 0 is
          // read.
          int val = x[c][0].CompareTo(y[c][0]);
          if (val != 0) return val;
        }
        return 0;
      }
    }

    private class SparqlResultExtendedCompare : IComparer<SparqlResultExtended>
    {
      ICollection<string> variables;
      private string mMergeColumn;

      public SparqlResultExtendedCompare(string mergeColumn, ICollection<string> c)
      {
        variables = c;
        mMergeColumn = mergeColumn;
      }

      public int Compare(SparqlResultExtended x, SparqlResultExtended y)
      {
        // The merge column decides first; the variables in c only break ties.
        int val = x[mMergeColumn][0].CompareTo(y[mMergeColumn][0]);
        if (val != 0) return val;
        foreach (string c in variables)
        {
          val = x[c][0].CompareTo(y[c][0]);
          if (val != 0) return val;
        }
        return 0;
      }
    }

    /// <summary>
    /// One line per row, in the current array order.
    /// </summary>
    public override string ToString()
    {
      string result = "";
      foreach (SparqlResultExtended r in mResults)
      {
        result += r.ToString() + "\n";
      }
      return result;
    }
  }

  /// <summary>
  /// An extended SPARQL result, provides bindings to multiple values per variable.
  /// </summary>
  public class SparqlResultExtended : OrderedDictionary<string, List<INode>>
  {
    /// <summary>
    /// Gets the first node mapped for the specified bind.
    /// </summary>
    /// <param name="v">The variable (bind).</param>
    /// <returns>The first node or null if there is no node mapped for that bind.</returns>
    public INode First(string v)
    {
      // A missing variable and an empty list both give null.
      if (!Keys.Contains(v))
      {
        return null;
      }
      return this[v].Count > 0 ? this[v][0] : null;
    }

    /// <summary>
    /// Names the columns of this row whose list has a different length from row2's, or lacks row2's
    /// first node. Equal lists in a different order count as the same, and columns null in both
    /// rows are skipped. Once a head row has absorbed values its counts no longer match, so later
    /// rows report those columns and the merge filter drops the repeats.
    /// </summary>
    public string[] differInColumns(SparqlResultExtended row2)
    {
      // Sized for the case where every column differs, then trimmed to numDiffer.
      string[] differs = new string[this.Count];
      int numDiffer = 0;
      foreach (string c in this.Keys)
      {
        
        if (this[c] == null && row2[c] == null)
        {
          // both null
          continue;
        }
        if (this[c] == null && row2[c] != null || this[c].Count != row2[c].Count || !Contains(c, row2.First(c)))
        {
          differs[numDiffer] = c;
          numDiffer++;
        }
      }
      string[] result = new string[numDiffer];
      Array.Copy(differs, result, numDiffer);
      return result;
    }
    /// <summary>
    /// Only the first node of each column is compared, with CompareTo; any further nodes are
    /// ignored.
    /// </summary>
    public bool equalsInColumns(string[] columns, SparqlResultExtended y)
    {
      foreach (string c in columns)
      {
        int val = this[c][0].CompareTo(y[c][0]);
        if (val != 0) return false;
      }
      return true;
    }

    /// <summary>
    /// Linear scan using INode.Equals.
    /// </summary>
    public bool Contains(string v, INode node)
    {
      for (int i = 0, s = this[v].Count; i < s; i++)
      {
        if (this[v][i].Equals(node)) return true;
      }
      return false;
    }

    /// <summary>
    /// Each list is new, so adding to the copy's lists leaves this row unchanged; the INode objects
    /// themselves are shared.
    /// </summary>
    public SparqlResultExtended copyRow()
    {
      SparqlResultExtended copy = new SparqlResultExtended();
      foreach (string v in Keys)
      {
        var l = new List<INode>();
        l.AddRange(this[v]);
        copy.Add(v, l);
      }
      return copy;
    }

    /// <summary>
    /// For example, a row s=[a,b] prints as " [s] { a,b } ".
    /// </summary>
    public override string ToString()
    {
      string s = "";
      foreach (string key in this.Keys)
      {
        s += " [" + key + "] { ";
        s += string.Join(",", this[key].Select(x => x.ToString()).ToArray());
        s += " } ";
      }
      return s;
    }
  }
}
