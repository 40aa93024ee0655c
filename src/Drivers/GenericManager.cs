using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using VDS.RDF;
using VDS.RDF.Query;
using VDS.RDF.Storage;
using System.Net;
using System.IO;
using VDS.RDF.Configuration;
using VDS.RDF.Update;
using VDS.RDF.Query.Expressions.Functions.Sparql.Constructor;
using VDS.RDF.Parsing.Handlers;
using VDS.RDF.Update.Commands;
using VDS.RDF.Parsing;
using VDS.RDF.Writing;
using VDS.RDF.Nodes;

using Newtonsoft.Json;  //handling JSON input for site hierarchy

using Calmebex.ServiceLibrary.Tools;

namespace Calmebex.ServiceLibrary.Drivers {
    /// <summary>
    /// Storage implementation that can handle SPARQL-over-HTTP and SPARQLUpdate-over-HTTP queries.
    /// <para>
    /// Constructor for connecting to SPARQL-over-HTTP endpoints that don't require some special
    /// configuration options. Used with endpoints such as <see href="http://dbpedia.org/sparql">DBPedia</see>.
    /// </para>
    /// </summary>
    public class GenericManager : BaseAsyncSafeConnector, IUpdateableStorage, IQueryableStorage, IStorageProvider, IStorageCapabilities, IDisposable, IConfigurationSerializable, IQueryRawInterface
    {

        /// <summary>
        /// Endpoint for SELECT, ASK, CONSTRUCT and DESCRIBE queries.
        /// </summary>
        private Uri mSparqlURL;
        /// <summary>
        /// Endpoint for SPARQL Update commands, sent as the form field "command".
        /// </summary>
        private Uri mSparqlUpdateURL;

        /// <summary>
        /// Creates a new generic SPARQL connection.
        /// </summary>
        /// <param name="host">Host name.</param>
        /// <param name="port">Port number.</param>
        public GenericManager(string host, int port)
            : this("http://" + host + ":" + port)
        {
        }

        /// <summary>
        /// Creates a new generic SPARQL connection.
        /// </summary>
        /// <param name="endpointURL">The URL of the endpoint servicing both SPARQL calls</param>
        public GenericManager(string endpointURL)
            : this(endpointURL + "/sparql", endpointURL + "/sparul")
        {
        }

        /// <summary>
        /// Creates a new generic SPARQL connection.
        /// </summary>
        /// <param name="SPARQLEndpointURL">The URL of the endpoint used for SPARQL queries</param>
        /// <param name="SPARQLUpdateEndpointURL">The URL of the endpoint used for SPARQLUpdate requests</param>
        public GenericManager(string SPARQLEndpointURL, string SPARQLUpdateEndpointURL)
        {
            mSparqlURL = new Uri(SPARQLEndpointURL);
            mSparqlUpdateURL = new Uri(SPARQLUpdateEndpointURL);
        }


        /// <summary>
        /// Shortcuts recognised by getQueryStorage and getQueryRawStorage.
        /// </summary>
        public static string[] getDriverTypesForExternalEndpoints() {
            return new string[] { "generic", "poolparty" };
        }

        public static IQueryableStorage getQueryStorage(string driverShortcut, string endpointURL)
        {
            IQueryableStorage driver = null;
            // "generic" and any unknown or null shortcut fall through to GenericManager.
            switch (driverShortcut)
            {
                case "generic":
                    break;
                case "poolparty":
                    driver = new PoolPartyManager(endpointURL, endpointURL);
                    return driver;
            }

            // The same URL serves as both the query and the update endpoint.
            driver = new GenericManager(endpointURL, endpointURL);
            return driver;
        }

        public static IQueryRawInterface getQueryRawStorage(string driverShortcut, string endpointURL)
        {
            IQueryRawInterface driver = null;
            switch (driverShortcut)
            {
                case "generic":
                    break;
                case "poolparty":
                    driver = new PoolPartyManager(endpointURL, endpointURL);
                    return driver;
            }

            driver = new GenericManager(endpointURL, endpointURL);
            return driver;
        }

        /* from IQueryRawInterface */
        public SPARQLResponse<String, String> QueryRaw(string queryText)
        {
            // Returns the body and content type unparsed, without a default graph.
            return sendSelectQueryRaw(queryText, null);
        }

        #region storage provider methods
        /// <summary>
        /// Deletes a Graph from the Store
        /// </summary>
        /// <param name="graphUri">URI of the Graph to delete</param>
        public override void DeleteGraph(string graphUri)
        {
            // SILENT makes deleting a missing graph succeed instead of failing.
            sendSparqlUpdateCommand("DROP SILENT GRAPH <" + escapeIri(graphUri) + ">");
        }

        /// <summary>
        /// Deletes a Graph from the Store
        /// </summary>
        /// <param name="graphUri">URI of the Graph to delete</param>
        public override void DeleteGraph(Uri graphUri)
        {
            DeleteGraph(graphUri.AbsoluteUri);
        }

        /// <summary>
        /// Gets whether Deletion of Graphs and Triples is supported
        /// </summary>
        public override bool DeleteSupported
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Disposes of the Manager if it is no longer required
        /// </summary>
        public override void Dispose()
        {
            //Nothing to dispose
        }

        /// <summary>
        /// Gets the IO behaviour
        /// </summary>
        public override IOBehaviour IOBehaviour
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Gets whether the Manager is Read Only
        /// </summary>
        public override bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets whether the Manager is ready to accept requests
        /// </summary>
        public override bool IsReady
        {
            get
            {
                // Each check sends a full graph-listing query. Any failure, including an
                // unparseable result, reports not ready.
                try
                {
                    listGraphs();
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Lists Graphs in the Store
        /// </summary>
        public override IEnumerable<Uri> ListGraphs()
        {
            return listGraphs();
        }

        public override IEnumerable<string> ListGraphNames()
        {
            return listGraphs().Select(u => u.AbsoluteUri);
        }

        public override void UpdateGraph(IRefNode graphName, IEnumerable<Triple> additions, IEnumerable<Triple> removals)
        {
            UpdateGraph(graphName.ToString(), additions, removals);
        }

        /// <summary>
        /// Gets whether listing Graphs is supported
        /// </summary>
        public override bool ListGraphsSupported
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Loads a Graph from the Store
        /// </summary>
        /// <param name="handler">RDF Handler</param>
        /// <param name="graphUri">URI of the Graph to load</param>
        public override void LoadGraph(IRdfHandler handler, string graphUri)
        {
            loadTriples(graphUri, handler, t => handler.HandleTriple(t));
        }

        /// <summary>
        /// Loads a Graph from the Store
        /// </summary>
        /// <param name="handler">RDF Handler</param>
        /// <param name="graphUri">URI of the Graph to load</param>
        public override void LoadGraph(IRdfHandler handler, Uri graphUri)
        {
            LoadGraph(handler, graphUri.AbsoluteUri);
        }

        /// <summary>
        /// Loads a Graph from the Store
        /// </summary>
        /// <param name="g">Graph to load triples into</param>
        /// <param name="graphUri">URI of the Graph to load</param>
        public override void LoadGraph(IGraph g, string graphUri)
        {
            loadTriples(graphUri, g, t => g.Assert(t));
        }

        /// <summary>
        /// Loads a Graph from the Store
        /// </summary>
        /// <param name="g">Graph to load triples into</param>
        /// <param name="graphUri">URI of the Graph to load</param>
        public override void LoadGraph(IGraph g, Uri graphUri)
        {
            LoadGraph(g, graphUri.AbsoluteUri);
        }

        /// <summary>
        /// Saves a Graph to the Store
        /// </summary>
        /// <param name="g">Graph to save</param>
        public override void SaveGraph(IGraph g)
        {
            String graphUri;

            // Graph name preference is the base URI, then the ontology URI, then a name built from
            // the current tick count, which differs on every call.
            if (g.BaseUri != null)
            {
                graphUri = g.BaseUri.AbsoluteUri;
            }
            else
            {
                IUriNode ontUri = OntologyMetadata.getOntologyURI(g);
                if (ontUri != null)
                {
                    graphUri = ontUri.Uri.AbsoluteUri;
                }
                else
                {
                    graphUri = "http://example.com/graph" + DateTime.Now.Ticks;
                }
            }
            // The graph is replaced: what the target graph held before is dropped first.
            DeleteGraph(graphUri);
            updateTriples(true, graphUri, g.Triples);
        }

        /// <summary>
        /// Updates a Graph in the Store by applying a set of Triple additions/removals
        /// </summary>
        /// <param name="graphUri">URI of the Graph to update</param>
        /// <param name="additions">Triples to be Added</param>
        /// <param name="removals">Triples to be Removed</param>
        public override void UpdateGraph(string graphUri, IEnumerable<Triple> additions, IEnumerable<Triple> removals)
        {
            // Additions go first, so a triple present in both lists ends up removed.
            if (additions != null) { updateTriples(true, graphUri, additions); }
            if (removals != null) { updateTriples(false, graphUri, removals); }
        }

        /// <summary>
        /// Updates a Graph in the Store by applying a set of Triple additions/removals
        /// </summary>
        /// <param name="graphUri">URI of the Graph to update</param>
        /// <param name="additions">Triples to be Added</param>
        /// <param name="removals">Triples to be Removed</param>
        public override void UpdateGraph(Uri graphUri, IEnumerable<Triple> additions, IEnumerable<Triple> removals)
        {
            UpdateGraph(graphUri.AbsoluteUri, additions, removals);
        }

        /// <summary>
        /// Gets whether updating a graph is supported
        /// </summary>
        public override bool UpdateSupported
        {
            get
            {
                return true;
            }
        }

        #endregion


        /// <summary>
        /// Makes a SPARQL Query against the underlying store
        /// </summary>
        /// <param name="rdfHandler">RDF Handler</param>
        /// <param name="resultsHandler">Results Handler</param>
        /// <param name="sparqlQuery">SPARQL Query</param>
        public void Query(IRdfHandler rdfHandler, ISparqlResultsHandler resultsHandler, string sparqlQuery)
        {
            throw new NotImplementedException("Query() method with ISparqlResultsHandler argument not supported.");
        }

        /// <summary>
        /// Makes a SPARQL Query against the underlying store
        /// </summary>
        /// <param name="sparqlQuery">SPARQL Query</param>
        /// <returns>The parsed result of the query</returns>
        public object Query(string sparqlQuery)
        {
            return sendSelectQuery(sparqlQuery, null);
        }

        /// <summary>
        /// Makes a SPARQLUpdate Command against the underlying store
        /// </summary>
        /// <param name="sparqlUpdate">SPARQLUpdate Command</param>
        public void Update(string sparqlUpdate)
        {
            sendSparqlUpdateCommand(sparqlUpdate);
        }

        /// <summary>
        /// Serializes the Configuration of the SPARQL connection
        /// </summary>
        /// <param name="context">Configuration Serialization Context</param>
        public void SerializeConfiguration(ConfigurationSerializationContext context)
        {
            throw new NotImplementedException();
        }

        private Object sendSelectQuery(String queryText, String defaultGraph)
        {
            HttpWebRequest request = createSelectQueryRequest(queryText, defaultGraph);

            // Get the Response
            using (HttpWebResponse httpresponse = request.GetResponse() as HttpWebResponse)
            {
                StreamReader reader = new StreamReader(httpresponse.GetResponseStream());

                if (httpresponse.StatusCode != HttpStatusCode.OK)
                {
                    //If we get here then something has gone wrong
                    //Response codes other than 200 OK are errors
                    //e.g. 403 Forbidden, 404 Not Found
                    throw new SPARQLException(httpresponse.StatusCode, reader.ReadToEnd());
                }
                else
                {
                    // Check the Content Type
                    if (httpresponse.ContentType == null
                        || httpresponse.ContentType.StartsWith("application/sparql-results+xml")
                        || httpresponse.ContentType.StartsWith("application/xml")
                        || httpresponse.ContentType.StartsWith("application/sparql-results+json")
                        || httpresponse.ContentType.StartsWith("application/json")
                        || httpresponse.ContentType.StartsWith("text/tab-separated-values")
                        || httpresponse.ContentType.StartsWith("text/csv")
                        || httpresponse.ContentType.StartsWith("application/rdf+xml"))
                    {
                        // A missing content type is passed on as null; parsing is left to
                        // CalmebexTools.parseSPARQLResult.
                        return Tools.CalmebexTools.parseSPARQLResult(reader, httpresponse.ContentType);
                    }
                    else
                    {
                        // Status 0 marks a format problem rather than an HTTP error.
                        throw new SPARQLException(0, "Unsupported result format from endpoint: '" + httpresponse.ContentType + "'");
                    }

                }
            }
        }

        private SPARQLResponse<String, String> sendSelectQueryRaw(String queryText, String defaultGraph)
        {
            HttpWebRequest request = createSelectQueryRequest(queryText, defaultGraph);

            // Get the Response
            using (HttpWebResponse httpresponse = request.GetResponse() as HttpWebResponse)
            {
                StreamReader reader = new StreamReader(httpresponse.GetResponseStream());

                if (httpresponse.StatusCode != HttpStatusCode.OK)
                {
                    //If we get here then something has gone wrong
                    //Response codes other than 200 OK are errors
                    //e.g. 403 Forbidden, 404 Not Found
                    throw new SPARQLException(httpresponse.StatusCode, reader.ReadToEnd());
                }
                else
                {
                    // There is no content-type check here; the caller gets the body as text.
                    return new SPARQLResponse<String, String>(reader.ReadToEnd(), httpresponse.ContentType);
                }
            }
        }

        private HttpWebRequest createSelectQueryRequest(String queryText, String defaultGraph)
        {
            // The query is parsed locally before any request, so malformed SPARQL throws here. The
            // parsed type only picks the Accept header.
            SparqlQueryType type = (new SparqlQueryParser()).ParseFromString(queryText).QueryType;
            // Build the Query URI
            StringBuilder sb = new StringBuilder();
            // An empty or null default graph sends no default-graph-uri field. Both values are
            // percent-encoded (a space becomes %20) and go out as a form body.
            if (defaultGraph != null && !defaultGraph.Equals("")) sb.Append("default-graph-uri=" + Uri.EscapeDataString(defaultGraph) + "&");
            sb.Append("query=" + Uri.EscapeDataString(queryText));

            // Make the Sparql Query using Http GET
            HttpWebRequest httpRequest = this.createHttpWebRequest(mSparqlURL, sb.ToString(), type);

            return httpRequest;
        }


        private void sendSparqlUpdateCommand(String commandText)
        {
            // Build the data for the request
            StringBuilder sb = new StringBuilder();
            sb.Append("command=" + Uri.EscapeDataString(commandText));

            // Unknown means no Accept header is set.
            HttpWebRequest httpRequest = this.createHttpWebRequest(mSparqlUpdateURL, sb.ToString(), SparqlQueryType.Unknown);

            // Get the Response
            using (HttpWebResponse httpresponse = httpRequest.GetResponse() as HttpWebResponse)
            {
                StreamReader reader = new StreamReader(httpresponse.GetResponseStream());

                if (httpresponse.StatusCode != HttpStatusCode.OK && httpresponse.StatusCode != HttpStatusCode.NoContent)
                {
                    //If we get here then something has gone wrong
                    //Response codes other than 200 OK and 204 No Content are errors
                    //e.g. 403 Forbidden, 404 Not Found
                    throw new SPARQLException(httpresponse.StatusCode, reader.ReadToEnd());
                }
            }
        }



        private List<Uri> listGraphs()
        {
            // Only graphs with at least one rdf:type triple are listed; a graph holding only
            // untyped triples is absent from the result.
            SparqlResultSet r = (SparqlResultSet)sendSelectQuery("SELECT DISTINCT ?g { GRAPH ?g {?s a ?c} }", "");

            List<Uri> graphs = new List<Uri>();

            foreach (SparqlResult res in r)
            {
                graphs.Add(new Uri(res["g"].ToString()));
            }
            return graphs;

        }

        /// <summary>
        /// Creates an HTTP Web Request configured correctly for the given endpoint URL and data
        /// </summary>
        /// <param name="endpointUrl">Endpoint URL</param>
        /// <param name="data">Query String/Update Commands</param>
        /// <param name="queryType">Sparql Query Type (if this is an update request this should be set to Unknown)</param>
        /// <returns>HTTP Web Request</returns>
        protected virtual HttpWebRequest createHttpWebRequest(Uri endpointUrl, String data, SparqlQueryType queryType)
        {
            // The body is written here, but the request only completes when the caller calls
            // GetResponse.
            HttpWebRequest httpRequest = WebRequest.Create(endpointUrl) as HttpWebRequest;
            httpRequest.Method = "POST";
            switch (queryType)
            {
                case SparqlQueryType.Ask:
                case SparqlQueryType.Select:
                case SparqlQueryType.SelectDistinct:
                case SparqlQueryType.SelectReduced:
                case SparqlQueryType.SelectAll:
                case SparqlQueryType.SelectAllDistinct:
                case SparqlQueryType.SelectAllReduced:
                    httpRequest.Accept = "application/sparql-results+xml, application/sparql-results+json, application/xml, application/json";
                    break;
                case SparqlQueryType.Construct:
                case SparqlQueryType.Describe:
                case SparqlQueryType.DescribeAll:
                    httpRequest.Accept = "application/rdf+xml";
                    break;
                case SparqlQueryType.Unknown:
                    //Assume Update Request
                    //This only affects the mime type of a response sent back to us and so doesn't really matter much in practise
                    break;
            }

            //For queries and updates the MIME Type must always be a form encoded type
            httpRequest.ContentType = "application/x-www-form-urlencoded";

            //Add the query/update, and the rest of the form data
            byte[] encodedData = System.Text.Encoding.UTF8.GetBytes(data);
            // ContentLength counts UTF-8 bytes, not characters, so "é" alone gives 2. It must be
            // set before GetRequestStream.
            httpRequest.ContentLength = encodedData.Length;
            using (Stream stream = httpRequest.GetRequestStream())
            {
                stream.Write(encodedData, 0, encodedData.Length);
            }

            return httpRequest;
        }

        private static string escapeIri(string iri)
        {
            if (iri == null) return iri;
            return iri.Replace("<", "%3C").Replace(">", "%3E").Replace("\"", "%22").Replace("{", "%7B").Replace("}", "%7D").Replace(" ", "%20");
        }

        private void updateTriples(bool addOrRemove, string graph, IEnumerable<Triple> triples)
        {
            String command = addOrRemove ? "INSERT DATA {\n" : "DELETE DATA {\n";
            command = command + "GRAPH <" + escapeIri(graph) + "> {\n";
            String closeCommand = "} }";

            int counter = 0;
            // Each request carries at most 300 triples, so 650 triples go out as 300, 300 and 50.
            // Batches are separate requests, so if one fails the earlier ones stay applied.
            int updateAfter = 300;
            StringBuilder currentCommand = new StringBuilder();
            foreach (Triple t in triples)
            {
                StringBuilder newTriple = new StringBuilder();
                newTriple.Append(t.Subject is IBlankNode ? t.Subject.ToString() + " " : "<" + escapeIri(t.Subject.ToString()) + "> ");
                newTriple.Append("<" + escapeIri(t.Predicate.ToString()) + "> ");

                if (t.Object is ILiteralNode)
                {

                    ILiteralNode lit = (ILiteralNode)t.Object;
                    String content = lit.Value;

                    // Backslashes are doubled before quotes are escaped, so the backslashes added
                    // for quotes are not doubled again. Example: it's becomes it\'s inside
                    // '''...'''.
                    content = content.Replace("\\", "\\\\");
                    content = content.Replace("'", "\\'");

                    newTriple.Append("'''" + content + "'''");

                    // A language tag takes precedence; the datatype is written only for untagged
                    // literals.
                    if (lit.Language != null && !lit.Language.Equals(""))
                    {
                        newTriple.Append("@" + lit.Language + ".\n");
                    }
                    else if (lit.DataType != null)
                    {
                        newTriple.Append("^^<" + lit.DataType + ">.\n");
                    }
                    else
                    {
                        newTriple.Append(".\n");
                    }
                }
                else
                {

                    // A blank node keeps its _:label; every other non-literal object is an IRI.
                    newTriple.Append(t.Object is IBlankNode ? t.Object.ToString() + ".\n" : "<" + escapeIri(t.Object.ToString()) + ">.\n");
                }

                currentCommand.Append(newTriple);
                counter++;
                if (counter >= updateAfter)
                {
                    sendSparqlUpdateCommand(command + currentCommand.ToString() + closeCommand);
                    currentCommand = new StringBuilder();
                    counter = 0;
                }
            }
            // Sends the last partial batch; an empty triple set sends no request at all.
            if (currentCommand.ToString().Length != 0)
            {
                sendSparqlUpdateCommand(command + currentCommand.ToString() + closeCommand);
            }
        }

        delegate void TripleToHandle(Triple triple);

        private void loadTriples(String graph, INodeFactory nf, TripleToHandle func)
        {
            // DISTINCT collapses duplicate rows, and the result nodes are handed on as the
            // endpoint returned them.
            SparqlResultSet r = (SparqlResultSet)sendSelectQuery("SELECT DISTINCT ?s ?p ?o { GRAPH <" + escapeIri(graph) + "> {?s ?p ?o} }", "");

            foreach (SparqlResult res in r)
            {
                INode s = res["s"];
                INode p = res["p"];
                INode o = res["o"];

                Triple t = new Triple(s, p, o);
                func(t);
            }
        }
    }
    /// <summary>
    /// ErrorCode holds the HTTP status, or 0 when the response came in an unsupported format.
    /// </summary>
    internal class SPARQLException : System.Exception
    {
        HttpStatusCode mHttpErrorCode;
        public SPARQLException(HttpStatusCode errorCode, string message)
            : base(message)
        {
            mHttpErrorCode = errorCode;
        }

        public HttpStatusCode ErrorCode { get { return mHttpErrorCode; } }

    }
}
