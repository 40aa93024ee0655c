using System;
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

namespace Calmebex.ServiceLibrary.Drivers {
    /// <summary>
    /// Storage implementation that can handle SPARQL-over-HTTP and SPARQLUpdate-over-HTTP queries.
    /// <para>
    /// Constructor for connecting to SPARQL-over-HTTP endpoints that don't require some special
    /// configuration options. Used with endpoints such as <see href="http://dbpedia.org/sparql">DBPedia</see>.
    /// </para>
    /// </summary>
    public class PoolPartyManager : GenericManager
    {

        /// <summary>
        /// Creates a new generic SPARQL connection.
        /// </summary>
        /// <param name="host">Host name.</param>
        /// <param name="port">Port number.</param>
        public PoolPartyManager(string host, int port)
            : this("http://" + host + ":" + port)
        {
        }

        /// <summary>
        /// Creates a new generic SPARQL connection.
        /// </summary>
        /// <param name="endpointURL">The URL of the endpoint servicing both SPARQL calls</param>
        public PoolPartyManager(string endpointURL)
            : this(endpointURL + "/sparql", endpointURL + "/sparul")
        {
        }

        /// <summary>
        /// Creates a new generic SPARQL connection.
        /// </summary>
        /// <param name="SPARQLEndpointURL">The URL of the endpoint used for SPARQL queries</param>
        /// <param name="SPARQLUpdateEndpointURL">The URL of the endpoint used for SPARQLUpdate requests</param>
        public PoolPartyManager(string SPARQLEndpointURL, string SPARQLUpdateEndpointURL) : base(SPARQLEndpointURL, SPARQLUpdateEndpointURL)
        {
        }

        



        /// <summary>
        /// Creates an HTTP Web Request configured correctly for the given endpoint URL and data
        /// </summary>
        /// <param name="endpointUrl">Endpoint URL</param>
        /// <param name="data">Query String/Update Commands</param>
        /// <param name="queryType">Sparql Query Type (if this is an update request this should be set to Unknown)</param>
        /// <returns>HTTP Web Request</returns>
        protected override HttpWebRequest createHttpWebRequest(Uri endpointUrl, String data, SparqlQueryType queryType)
        {
            // Same request shape as in GenericManager, except that result queries ask only for
            // application/xml, a format that sendSelectQuery accepts and passes on to the parser.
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
                    // A single Accept value here, where the base class also offers the
                    // sparql-results and JSON variants. Changing it affects every SELECT and ASK
                    // sent through this manager, including listGraphs, loadTriples and IsReady.
                    httpRequest.Accept = "application/xml";
                    break;
                case SparqlQueryType.Construct:
                case SparqlQueryType.Describe:
                case SparqlQueryType.DescribeAll:
                    httpRequest.Accept = "application/rdf+xml";
                    break;
                // Updates send no Accept header, so the endpoint picks the response format. The
                // body is not parsed for updates; only the status is checked.
                case SparqlQueryType.Unknown:
                    //Assume Update Request
                    //This only affects the mime type of a response sent back to us and so doesn't really matter much in practise
                    break;
            }

            //For queries and updates the MIME Type must always be a form encoded type
            httpRequest.ContentType = "application/x-www-form-urlencoded";

            //Add the query/update, and the rest of the form data
            byte[] encodedData = System.Text.Encoding.UTF8.GetBytes(data);
            // ContentLength is the UTF-8 byte count of the form body, not its character count. It
            // must be set before GetRequestStream, because changing it after the stream is open
            // throws.
            httpRequest.ContentLength = encodedData.Length;
            using (Stream stream = httpRequest.GetRequestStream())
            {
                stream.Write(encodedData, 0, encodedData.Length);
            }

            return httpRequest;
        }

        
    }
 
}
