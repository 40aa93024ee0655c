/*
 * Contract for objects that rewrite SPARQL queries, update commands, result sets and graphs.
 */
using VDS.RDF;
using VDS.RDF.Query;
using VDS.RDF.Update;

namespace Calmebex.ServiceLibrary.Rewriters
{
  public interface SPARQLRewriter
  {
    SparqlQuery rewrite(SparqlQuery query);
    string rewrite(SparqlUpdateCommand command);
    SparqlResultSet rewrite(SparqlResultSet set);
    IGraph rewrite(IGraph g);
  }
}
