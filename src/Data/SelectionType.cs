namespace Calmebex.ServiceLibrary.Data
{
  /// <summary>
  /// Holds the SelectionTypes that will determine the behaviour of the SelectionValuesBuildModule.
  /// </summary>
  public enum SelectionType
  {
    /// <summary>
    /// Default SelectionType corresponds to no treatment of results by the SelectionValuesBuildModule.
    /// </summary>
    DEFAULT,
    /// <summary>
    /// MULTI_VALUE results in all results of a specific select-bind being merged to one bind with a list of 
    /// all values, specifying use_x_selects, allows for dictinct results on the specified x-th select statement.
    /// </summary>
    MULTI_VALUE
  }
}
