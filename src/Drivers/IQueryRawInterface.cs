using Calmebex.ServiceLibrary.Tools;

namespace Calmebex.ServiceLibrary.Drivers
{
  /// <summary>
  /// Implements a querying capability that returns the most raw result possible.
  /// </summary>
  public interface IQueryRawInterface
  {
    /// <summary>
    /// Queries the system storage and returns the most raw result possible.
    /// </summary>
    /// <param name="queryText">SPARQL query text.</param>
    /// <returns>Returns an SPARQLResponse, the most raw result possible (which is usually the literal that is returned by the store).</returns>
    SPARQLResponse<string, string> QueryRaw(string queryText);
  }
}
