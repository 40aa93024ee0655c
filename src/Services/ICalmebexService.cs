using VDS.RDF;
using VDS.RDF.Query;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Calmebex.ServiceLibrary.Services
{
  /// <summary>
  /// The CALMEBEX service interface.
  /// </summary>
  [ServiceContract]
  public interface ICalmebexService
  {
    /// <summary>
    /// Service debug.
    /// </summary>
    [OperationContract]
    String GetServiceDebug();

    /// <summary>
    /// Reinitializes the RDF stores and indexes.
    /// </summary>
    [OperationContract]
    void Reinitialize();

    /// <summary>
    /// Determines whether [is ready] [the specified URL].
    /// </summary>
    [OperationContract]
    bool IsReady(String url, String type, String user, String pass);

    [OperationContract]
    bool IsCurrentReady();

    /// <summary>
    /// Service SPARQL query.
    /// </summary>
    [OperationContract]
    SparqlResultSet Sparql(String queryText);

    /// <summary>
    /// Performs a SPARQL-Update operation on the underlying RDF stores.
    /// </summary>
    [OperationContract]
    void Sparqlupdate(String commandText);

    /// <summary>
    /// Inserts the triples, written with the given prefixes, into the graph.
    /// </summary>
    [OperationContract]
    void Insert(string prefixes, string triples, string graph);

    // Tools
    /// <summary>
    /// Loads a graph into the graphstore given in the url in rdf language format.
    /// </summary>
    /// <param name="path">The path to the graph file.</param>
    /// <param name="language">The RDF language.</param>
    [OperationContract]
    void LoadGraph(String path, String language);

    /// <summary>
    /// Lists all graphs stored in the graphstore at url.
    /// </summary>
    /// <returns>List of graph urls.</returns>
    [OperationContract]
    List<Uri> ListGraphs();

    [OperationContract]
    String GetCalmebexSAGUID();

    /// <summary>
    /// Like the other operations, this travels over WCF, so its parameters and the returned list
    /// must be serializable by the service.
    /// </summary>
    [OperationContract]
    List<Fact> GetFactsForInstance(IUriNode graph, IUriNode instance, IUriNode predicate);

    [OperationContract]
    List<Fact> GetAllFactsForInstance(IUriNode graph, IUriNode instance);

    [OperationContract]
    List<IUriNode> GetAllInstancesRelatedToMe(IUriNode graph, IUriNode instance);

    [OperationContract]
    List<IUriNode> GetAllInstancesRelatedFromMe(IUriNode graph, IUriNode instance);
  }
}
