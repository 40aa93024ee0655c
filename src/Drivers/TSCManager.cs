/*
 * Connects dotNetRDF's storage interfaces to a remote triple store reached over HTTP and over a
 * raw TCP socket. Both constructors derive every endpoint from one host and port. Each private
 * request helper builds a form-encoded POST and adds a Basic Authorization header whenever the
 * user name is non-empty. Reads go through loadTriples, which parses a line-oriented response into
 * triples for a graph or a handler, and queries go through sendQuery. Writes split by direction:
 * additions stream over the bulk socket in batches, while deletions and graph drops become SPARQL
 * Update commands.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using Calmebex.ServiceLibrary.Tools;
using VDS.RDF;
using VDS.RDF.Storage;
using VDS.RDF.Parsing;
using VDS.RDF.Parsing.Handlers;
using VDS.RDF.Query;
using VDS.RDF.Configuration;

namespace Calmebex.ServiceLibrary.Drivers {

  /// <summary>
  /// Reports delete, list and update as supported and the store as writable. Dispose, IOBehaviour,
  /// configuration serialization and the handler-based query throw NotSupportedException.
  /// </summary>
  public class TSCManager : BaseAsyncSafeConnector, IUpdateableStorage, IConfigurationSerializable {
    /// <summary>
    /// Used by the URL constructor when the URL is on its scheme's default port. In that case the
    /// bulk socket then uses 8083.
    /// </summary>
    public const int DefaultPort = 8080;


    /// <summary>
    /// Receives each parsed triple in loadTriples, so the same parser can assert into a graph or
    /// forward to a handler.
    /// </summary>
    private delegate void TripleToHandle(Triple triple);

    /// <summary>
    /// Base address, always plain http with an explicit port; the four HTTP endpoints are built
    /// from it.
    /// </summary>
    private string mTSCUrl; 

    private Uri mSparqlUrl;
    private Uri mSparqlUpdateUrl;
    private Uri mListGraphUrl;
    private Uri mLoadTriplesUrl;

    /// <summary>
    /// Only the host and port of this URI are used: updateTriples opens a TCP connection there
    /// rather than an HTTP request.
    /// </summary>
    private Uri mBulkUpdateUrl;
    /// <summary>
    /// An empty user name leaves out the Authorization header in every request. It must not be
    /// null, since each request calls mUser.Equals.
    /// </summary>
    private string mUser;
    private string mPass;

    /// <summary>
    /// With port 8080 the paths /sparql, /sparul and the two /management endpoints share port 8080,
    /// and the bulk socket uses 8083.
    /// </summary>
    public TSCManager(string host, int port, string user, string pass) {
      mTSCUrl = "http://" + host + ":" + port;
      mSparqlUrl = new Uri(mTSCUrl + "/sparql");
      mSparqlUpdateUrl = new Uri(mTSCUrl + "/sparul");
      mListGraphUrl = new Uri(mTSCUrl + "/management/listGraphs");
      mLoadTriplesUrl = new Uri(mTSCUrl + "/management/getAllTriples");
      // The bulk update service sits three ports above the HTTP port, so 8080 gives 8083.
      mBulkUpdateUrl = new Uri("http://" + host + ":" + (port + 3));
      mUser = user;
      mPass = pass;
    }
    /// <summary>
    /// Keeps only the host and port of the URL: scheme and path are discarded and http is always
    /// used. A URL on its scheme's default port, written or implied, maps to DefaultPort, so an
    /// http URL without a port goes to 8080 rather than 80.
    /// </summary>
    public TSCManager(string url, string user, string pass) {
      Uri tscURL = new Uri(url);
      String host = tscURL.Host;
      int port = tscURL.IsDefaultPort ? DefaultPort : tscURL.Port;
      mTSCUrl = "http://" + host + ":" + port;
      mSparqlUrl = new Uri(mTSCUrl + "/sparql");
      mSparqlUpdateUrl = new Uri(mTSCUrl + "/sparul");
      mListGraphUrl = new Uri(mTSCUrl + "/management/listGraphs");
      mLoadTriplesUrl = new Uri(mTSCUrl + "/management/getAllTriples");
      mBulkUpdateUrl = new Uri("http://" + host + ":" + (port + 3));
      mUser = user;
      mPass = pass;
    }

    
    #region unimplemented members of VDS.RDF.Configuration.IConfigurationSerializable

    void IConfigurationSerializable.SerializeConfiguration(ConfigurationSerializationContext context) {
      throw new NotSupportedException();
    }

    #endregion

    #region implemented members of VDS.RDF.Storage.BaseAsyncSafeConnector

    /// <summary>
    /// DROP SILENT keeps a drop of a graph that does not exist from being reported as an error.
    /// escapeIri percent-encodes characters that would otherwise break the &lt;...&gt; IRI syntax.
    /// </summary>
    public override void DeleteGraph(string graphUri) {
      sendSparqlUpdateCommand("DROP SILENT GRAPH <" + escapeIri(graphUri) + ">");
    }

    public override void DeleteGraph(Uri graphUri) {
      DeleteGraph(graphUri.AbsoluteUri);
    }

    public override bool DeleteSupported {
      get { return true; }
    }

    /// <summary>
    /// A direct call on a TSCManager or base-typed reference throws here. Calls through the
    /// IDisposable interface, such as a using block, reach the empty explicit implementation
    /// further down.
    /// </summary>
    public override void Dispose() {
      throw new NotSupportedException();
    }

    public override IOBehaviour IOBehaviour {
      get { throw new NotSupportedException(); }
    }

    public override bool IsReadOnly {
      get { return false; }
    }

    public override bool IsReady {
      get { 
        // Readiness is probed by actually listing graphs. Any exception, including network or
        // authentication failures, yields false instead of propagating.
        try {
          listGraphs();
          return true;
        } catch {
           return false;
        } 
      }
    }

    public override IEnumerable<Uri> ListGraphs() {
      return listGraphs();
    }

    public override IEnumerable<string> ListGraphNames() {
      // Graph names are the absolute URI strings of the listed graphs.
      return ListGraphs().Select(u => u.AbsoluteUri);
    }

    public override void UpdateGraph(IRefNode graphName, IEnumerable<Triple> additions, IEnumerable<Triple> removals) {
      this.UpdateGraph(graphName.ToString(), additions, removals);
    }

    public override bool ListGraphsSupported {
      get { return true; }
    }

    public override void LoadGraph(IRdfHandler handler, string graphUri) {
      // The handler doubles as node factory, so nodes are created through it and each parsed
      // triple goes straight to HandleTriple.
      loadTriples(graphUri, handler, (t) => handler.HandleTriple(t));
    }

    public override void LoadGraph(IRdfHandler handler, Uri graphUri) {
      LoadGraph(handler, graphUri.AbsoluteUri);
    }

    /// <summary>
    /// The graph is both node factory and sink, so triples are asserted as they are parsed. Triples
    /// already in g remain.
    /// </summary>
    public override void LoadGraph(IGraph g, string graphUri) {
      loadTriples(graphUri, g, (t) => g.Assert(t));
    }

    public override void LoadGraph(IGraph g, Uri graphUri) {
      LoadGraph(g, graphUri.AbsoluteUri);
    }

    /// <summary>
    /// Saves the graph under its ontology URI, or under its base URI if no ontology URI is found
    /// </summary>
    public override void SaveGraph(IGraph g) {
      IUriNode graphUriNode = OntologyMetadata.getOntologyURI(g);
      string graphUri;
      if (graphUriNode == null) {
        // Fails before any network call, so the stored graph is left untouched.
        if (g.BaseUri == null) throw new Exception("Could not determine Ontology URI");
        graphUri = g.BaseUri.AbsoluteUri;
      } else {
        graphUri = graphUriNode.Uri.AbsoluteUri;
      }

      // replace the graph: drop what it held, then add the triples
      DeleteGraph(graphUri);
      // Additions go over the bulk socket. An empty graph still opens the connection and sends the
      // header lines.
      updateTriples(true, graphUri, g.Triples.GetEnumerator());
    }

    /// <summary>
    /// if a triple is added multiple times the resulting number should only have the triples contained ones (since a Graph is a list of sets).
    /// </summary>
    public override void UpdateGraph(string graphUri, IEnumerable<Triple> additions, IEnumerable<Triple> removals) {
      // Null lists are skipped. Additions are sent before removals, additions over their own
      // socket connection and removals through the update path.
      if (additions != null)
        updateTriples(true, graphUri, additions.GetEnumerator());

      // An empty removals list still sends a DELETE DATA command with an empty body.
      if (removals != null)
        updateTriples(false, graphUri, removals.GetEnumerator());
    }

    public override void UpdateGraph(Uri graphUri, IEnumerable<Triple> additions, IEnumerable<Triple> removals) {
      this.UpdateGraph(graphUri.AbsoluteUri, additions, removals);
    }

    public override bool UpdateSupported {
      get { return true; }
    }

    #endregion

    #region IQueryableStorage Members

    void IQueryableStorage.Query(IRdfHandler rdfHandler, VDS.RDF.ISparqlResultsHandler resultsHandler, string sparqlQuery) {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Sends the query with an empty default-graph-uri parameter. The result is a Graph or a
    /// SparqlResultSet depending on which reader accepts the response.
    /// </summary>
    object IQueryableStorage.Query(string sparqlQuery) {
      return sendQuery(sparqlQuery, "");
    }

    #endregion

    #region IStorageProvider Members

    /// <summary>
    /// These explicit implementations forward to the public overrides, so calls through the
    /// interface and through the class behave alike.
    /// </summary>
    void VDS.RDF.Storage.IStorageProvider.DeleteGraph(string graphUri) {
      DeleteGraph(graphUri);
    }

    void VDS.RDF.Storage.IStorageProvider.DeleteGraph(Uri graphUri) {
      DeleteGraph(graphUri);
    }

    IEnumerable<Uri> VDS.RDF.Storage.IStorageProvider.ListGraphs() {
      return ListGraphs();
    }

    void VDS.RDF.Storage.IStorageProvider.LoadGraph(IRdfHandler handler, string graphUri) {
      LoadGraph(handler, graphUri);
    }

    void VDS.RDF.Storage.IStorageProvider.LoadGraph(IRdfHandler handler, Uri graphUri) {
      LoadGraph(handler, graphUri);
    }

    void VDS.RDF.Storage.IStorageProvider.LoadGraph(IGraph g, string graphUri) {
      LoadGraph(g, graphUri);
    }

    void VDS.RDF.Storage.IStorageProvider.LoadGraph(IGraph g, Uri graphUri) {
      LoadGraph(g, graphUri);
    }

    void VDS.RDF.Storage.IStorageProvider.SaveGraph(IGraph g) {
      SaveGraph(g);
    }

    /// <summary>
    /// if a triple is added multiple times the resulting number should only have the triples contained ones (since a Graph is a list of sets).
    /// </summary>
    void VDS.RDF.Storage.IStorageProvider.UpdateGraph(string graphUri, IEnumerable<Triple> additions, IEnumerable<Triple> removals) {
      UpdateGraph(graphUri, additions, removals);
    }

    void VDS.RDF.Storage.IStorageProvider.UpdateGraph(Uri graphUri, IEnumerable<Triple> additions, IEnumerable<Triple> removals) {
      UpdateGraph(graphUri, additions, removals);
    }

    #endregion

    #region IStorageCapabilities Members

    /// <summary>
    /// Forwards to the public overrides, so reading IOBehaviour through the interface also throws.
    /// </summary>
    bool VDS.RDF.Storage.IStorageCapabilities.DeleteSupported {
      get { return DeleteSupported; }
    }

    IOBehaviour VDS.RDF.Storage.IStorageCapabilities.IOBehaviour {
      get { return IOBehaviour; }
    }

    bool VDS.RDF.Storage.IStorageCapabilities.IsReadOnly {
      get { return IsReadOnly; }
    }

    bool VDS.RDF.Storage.IStorageCapabilities.IsReady {
      get { return IsReady; }
    }

    bool VDS.RDF.Storage.IStorageCapabilities.ListGraphsSupported {
      get { return ListGraphsSupported; }
    }

    bool VDS.RDF.Storage.IStorageCapabilities.UpdateSupported {
      get { return UpdateSupported; }
    }

    #endregion

    #region IDisposable Members

    /// <summary>
    /// Releases nothing. No connection is held between calls, since each HTTP response is disposed
    /// and each socket is closed inside its own method.
    /// </summary>
    void IDisposable.Dispose() {
    }

    #endregion

    #region IUpdateableStorage Members

    /// <summary>
    /// Passes the caller's text unchanged to the update endpoint.
    /// </summary>
    void IUpdateableStorage.Update(string sparqlUpdate) {
      sendSparqlUpdateCommand(sparqlUpdate);
    }

    #endregion


    /// <summary>
    /// Sends a SPARQL query.
    /// </summary>
    /// <param name="queryText">SPARQL text containing a SPARQL Query</param>
    /// <returns>SPARQL query result (or graph if  query contained a construct)</returns>
    private Object sendQuery(string queryText, string defaultGraph) {
      HttpWebRequest http = WebRequest.Create(mSparqlUrl) as HttpWebRequest;
      http.Method = "POST";

      // Basic authentication is the Base64 of the ASCII bytes of user:password; for example, user
      // a and password b give YTpi.
      if (!mUser.Equals("")) {
        string authInfo = mUser + ":" + mPass;
        byte[] bytesAuthInfo = System.Text.ASCIIEncoding.ASCII.GetBytes(authInfo);
        http.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(bytesAuthInfo));
      }

      http.ContentType = "application/x-www-form-urlencoded";
      StringBuilder postData = new StringBuilder();
      // Both parameters are percent-encoded. An empty default graph is still sent, as
      // default-graph-uri=.
      postData.Append("default-graph-uri=" + Uri.EscapeDataString(defaultGraph));
      postData.Append("&query=" + Uri.EscapeDataString(queryText));

      byte[] postDataBuffer = System.Text.Encoding.UTF8.GetBytes(postData.ToString());
      // ContentLength is the byte count of the UTF-8 body, not its character count, and is set
      // before the request stream is opened.
      http.ContentLength = postDataBuffer.Length;
      using (Stream postDataStream = http.GetRequestStream()) {
        postDataStream.Write(postDataBuffer, 0, postDataBuffer.Length);
      }

      // HttpWebRequest.GetResponse throws WebException for 4xx and 5xx statuses. The TSCException
      // branches in the readers therefore see other non-OK codes, such as 204.
      using (HttpWebResponse webResponse = http.GetResponse() as HttpWebResponse) {
        StreamReader responseReader = new StreamReader(webResponse.GetResponseStream());
        String response = responseReader.ReadToEnd();
        String contentType = webResponse.ContentType;
        // The body is read once into a string so both readers can parse it. The comparison is
        // exact, so a Content-Type carrying a charset parameter takes the SPARQL XML path first.
        if (contentType.Equals("application/rdf+xml")) {
          try {
            return readRDFXML(webResponse, response);
          } catch {
            return readSPARQLXML(webResponse, response);
          }
        } else {
          try {
            return readSPARQLXML(webResponse, response);
          } catch {
            return readRDFXML(webResponse, response);
          }
        }

      }
      
    }

    /// <summary>
    /// Parses the buffered body as RDF/XML into a new Graph, but only for status 200. Otherwise the
    /// body becomes the exception message.
    /// </summary>
    private Graph readRDFXML(HttpWebResponse response, string result) {
      switch (response.StatusCode) {
        case HttpStatusCode.OK:
          IRdfReader rdfxmlParser = new RdfXmlParser();
          Graph g = new Graph();
          rdfxmlParser.Load(g, new StringReader(result));
          return g;
        default:
          throw new TSCException(response.StatusCode, result);
      }
    }

    /// <summary>
    /// Fills a new SparqlResultSet through a ResultSetHandler from the buffered SPARQL results XML
    /// body, but only for status 200.
    /// </summary>
    private SparqlResultSet readSPARQLXML(HttpWebResponse response, string result) {
      switch (response.StatusCode) {
        case HttpStatusCode.OK:
          ISparqlResultsReader sparqlXmlParser = new SparqlXmlParser();
          SparqlResultSet rs = new SparqlResultSet();
          ISparqlResultsHandler rsh = new ResultSetHandler(rs);
          sparqlXmlParser.Load(rsh, new StringReader(result));
          return rs;
        default:
          throw new TSCException(response.StatusCode, result);
      }
    }


    /// <summary>
    /// Sends a sparql update request.
    /// </summary>
    /// <param name="commandText">String containing sparql update commands</param>
    private void sendSparqlUpdateCommand(string commandText) {
      // Posts the update text as the form field command. Only status 200 counts as success; any
      // other status raises TSCException carrying the response body.
      HttpWebRequest http = WebRequest.Create(mSparqlUpdateUrl) as HttpWebRequest;
      http.Method = "POST";

      if (!mUser.Equals("")) {
        string authInfo = mUser + ":" + mPass;
        byte[] bytesAuthInfo = System.Text.ASCIIEncoding.ASCII.GetBytes(authInfo);
        http.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(bytesAuthInfo));
      }
      http.ContentType = "application/x-www-form-urlencoded";


      StringBuilder postData = new StringBuilder();
      postData.Append("command=" + Uri.EscapeDataString(commandText));
      byte[] postDataBuffer = System.Text.Encoding.UTF8.GetBytes(postData.ToString());
      http.ContentLength = postDataBuffer.Length;
      using (Stream postDataStream = http.GetRequestStream()) {
        postDataStream.Write(postDataBuffer, 0, postDataBuffer.Length);
      }

      using (HttpWebResponse webResponse = http.GetResponse() as HttpWebResponse) {
        StreamReader responseReader = new StreamReader(webResponse.GetResponseStream());
        switch (webResponse.StatusCode) {
          case HttpStatusCode.OK:
            return;
          default:
            string result = responseReader.ReadToEnd();
            throw new TSCException(webResponse.StatusCode, result);
        }
      }
    }

    /// <summary>
    /// Posts an empty body to the list endpoint and reads one graph IRI per line. Blank lines are
    /// skipped, and a line that is not an absolute URI makes the Uri constructor throw.
    /// </summary>
    private List<Uri> listGraphs() {
      HttpWebRequest http = WebRequest.Create(mListGraphUrl) as HttpWebRequest;
      http.Method = "POST";

      if (!mUser.Equals("")) {
        string authInfo = mUser + ":" + mPass;
        byte[] bytesAuthInfo = System.Text.ASCIIEncoding.ASCII.GetBytes(authInfo);
        http.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(bytesAuthInfo));
      }
      http.ContentType = "application/x-www-form-urlencoded";

      StringBuilder postData = new StringBuilder();
      byte[] postDataBuffer = System.Text.Encoding.UTF8.GetBytes(postData.ToString());
      http.ContentLength = postDataBuffer.Length;
      using (Stream postDataStream = http.GetRequestStream()) {
        postDataStream.Write(postDataBuffer, 0, postDataBuffer.Length);
      }

      using (HttpWebResponse webResponse = http.GetResponse() as HttpWebResponse) {
        StreamReader responseReader = new StreamReader(webResponse.GetResponseStream());
        string result = responseReader.ReadToEnd();
        string[] graphUris = result.Split('\n');
        List<Uri> res = new List<Uri>();
        foreach (string graph in graphUris) {
          if (graph.Trim().Equals("")) continue;
          res.Add(new Uri(graph));
        }
        switch (webResponse.StatusCode) {
          case HttpStatusCode.OK:
            return res;
          default:
            throw new TSCException(webResponse.StatusCode, result);
        }
      }
    }
   

    /// <summary>
    /// true streams the triples to the bulk socket; false builds one DELETE DATA command. The
    /// enumerator is consumed and never reset, and every caller here passes a fresh one.
    /// </summary>
    private void updateTriples(bool addOrRemove, string graph, IEnumerator<Triple> triples) {
      // The bulk socket only adds, so removals are sent as DELETE DATA through the update path.
      if (!addOrRemove) {
        StringBuilder lines = new StringBuilder();
        while (triples.MoveNext()) lines.Append(tripleLine(triples.Current));
        // All removals go into a single POST, so the body grows with the number of removed
        // triples.
        sendSparqlUpdateCommand("DELETE DATA { GRAPH <" + escapeIri(graph) + "> {\n" + lines + "} }");
        return;
      }
      // IPv4 TCP socket, closed in the finally block whether or not sending succeeds.
      Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

      try {
        // connect to ip
        IPAddress[] iPs = Dns.GetHostAddresses(mBulkUpdateUrl.Host);
        AddressFamily usedIPProt = AddressFamily.InterNetwork;

        // Uses the first IPv4 address of the host. First throws InvalidOperationException when the
        // host resolves only to IPv6 addresses.
        sender.Connect(iPs.First(x => x.AddressFamily == usedIPProt), mBulkUpdateUrl.Port);
        // Basic Authentication
        string auth = "";
        if (!mUser.Equals("")) {
          string authInfo = mUser + ":" + mPass;
          byte[] bytesAuthInfo = System.Text.ASCIIEncoding.ASCII.GetBytes(authInfo);
          auth = "Authorization: Basic " + Convert.ToBase64String(bytesAuthInfo) + "\n";
        }

        // Stream layout: the graph IRI line, an optional Authorization header line, then one
        // triple per line. Closing the socket is the only end marker sent.
        String setupInfo = graph + "\n";
        setupInfo += auth;

        // The header lines start the first batch, so they are sent even when there are no triples.
        StringBuilder builder = new StringBuilder(setupInfo);
        while (true) {
          // create triples for bulk update
          // we send lines triples consecutively if all goes well
          int recordsSent = 0;
          bool lastTripleWasRead = true;
          // Sends batches of at most 1000 triples; 2500 triples give sends of 1000, 1000 and 500
          // lines. With exactly 2000, a final empty send follows, because the end is only detected
          // on the next MoveNext.
          while (recordsSent < 1000) {
            lastTripleWasRead = triples.MoveNext();
            if (!lastTripleWasRead)
              break;
            builder.Append(tripleLine(triples.Current));
            recordsSent++;
          }
          // send the bulk of triples
          byte[] msg = Encoding.UTF8.GetBytes(builder.ToString());
          // Sends the whole UTF-8 encoded batch in one call.
          sender.Send(msg, msg.Length, SocketFlags.None);
          // reset builder
          builder = new StringBuilder();
          if (!lastTripleWasRead)
            break;
        }
      } finally {
        sender.Close();
      }
    }

    /// <summary>
    /// One "&lt;s&gt; &lt;p&gt; object ." line of the wire format.
    /// </summary>
    private string tripleLine(Triple t) {
      // Subject, predicate and non-literal objects are written as their ToString text inside angle
      // brackets.
      StringBuilder line = new StringBuilder();
      line.Append("<" + t.Subject.ToString() + "> ");
      // for predicate we assume that it can not be a blank node
      line.Append("<" + t.Predicate.ToString() + "> ");
      INode o = t.Object;
      if (o is ILiteralNode) {

        ILiteralNode l = (ILiteralNode)o;
        string value = l.Value;
        // Literal text passes through CalmebexTools.escapeLiteral before it is quoted.
        value = CalmebexTools.escapeLiteral(value);

        // A tagged literal (datatype rdf:langString) keeps its language tag, and an empty
        // language counts as none. Output is "v" ., "v"@lang . or "v"^^<dt> .
        if (l.DataType == null || !String.IsNullOrEmpty(l.Language)) {
          if (l.Language == null || l.Language.Equals("")) {
            line.Append("\"" + value + "\" . \n");
          } else {
            line.Append("\"" + value + "\"@" + l.Language + " . \n");
          }
        } else {
          line.Append("\"" + value + "\"^^<" + l.DataType + "> . \n");
        }

      } else
        line.Append("<" + t.Object.ToString() + "> . \n");
      return line.ToString();
    }

    /// <summary>
    /// Requests all triples of one graph. Each response line is parsed as subject, predicate and
    /// object, built with the factory nf, and handed to func immediately.
    /// </summary>
    private void loadTriples(string graph, INodeFactory nf, TripleToHandle func  ) {
      HttpWebRequest http = WebRequest.Create(mLoadTriplesUrl) as HttpWebRequest;
      http.Method = "POST";

      if (!mUser.Equals("")) {
        string authInfo = mUser + ":" + mPass;
        byte[] bytesAuthInfo = System.Text.ASCIIEncoding.ASCII.GetBytes(authInfo);
        http.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(bytesAuthInfo));
      }
      http.ContentType = "application/x-www-form-urlencoded";

      StringBuilder postData = new StringBuilder();
      postData.Append("graph=" + Uri.EscapeDataString(graph));


      byte[] postDataBuffer = System.Text.Encoding.UTF8.GetBytes(postData.ToString());
      http.ContentLength = postDataBuffer.Length;
      using (Stream postDataStream = http.GetRequestStream()) {
        postDataStream.Write(postDataBuffer, 0, postDataBuffer.Length);
      }

      using (HttpWebResponse webResponse = http.GetResponse() as HttpWebResponse) {
        StreamReader reader = new StreamReader(webResponse.GetResponseStream());
        string line = reader.ReadLine();
        while (line != null) {
          // split triple into at most 3 parts
          string[] parts = splitTriple(line);
          INode subject, predicate, obj;
          // A term starting with _ is a blank node. Any other term that is not a valid absolute
          // URI also becomes a blank node, named by the whole term text.
          if (parts[0].StartsWith("_"))
            subject = nf.CreateBlankNode(parts[0]);
          else {
            try {
              subject = nf.CreateUriNode(new Uri(parts[0]));
            } catch (UriFormatException) {
              subject = nf.CreateBlankNode(parts[0]);
            }
          }
          // The predicate must parse as a URI; otherwise UriFormatException ends the load, and
          // triples already passed to func stay delivered.
          predicate = nf.CreateUriNode(new Uri(parts[1]));
          // A quoted object is split at ^^: "abc"^^urn:t gives value abc, with the outer quotes
          // removed by Substring, and datatype urn:t. partsObj[1] requires every literal to carry
          // a datatype.
          if (parts[2].StartsWith("\"")) {
            string[] partsObj = parts[2].Split(new string[] { "^^" }, StringSplitOptions.None);
            string value = partsObj[0].Substring(1, partsObj[0].Length - 2);
            // correct newlines back to original newline
            value = value.Replace(@"\n", "\n");

            string dataType = partsObj[1];
            obj = nf.CreateLiteralNode(value, new Uri(dataType));
          } else {
            if (parts[2].StartsWith("_"))
              obj = nf.CreateBlankNode(parts[2]);
            else {
              try {
                obj = nf.CreateUriNode(new Uri(parts[2]));
              } catch (UriFormatException) {
                obj = nf.CreateBlankNode(parts[2]);
              }
            }
          }

          func(new Triple(subject, predicate, obj));
          line = reader.ReadLine(); // read next line
        }
        // The status is checked only after every line has been parsed and handed to func.
        switch (webResponse.StatusCode) {
          case HttpStatusCode.OK:
            return;
          default:
            String result = line == null ?"" : line + reader.ReadToEnd();
            throw new TSCException(webResponse.StatusCode, result);
        }
      }

    }

    /// <summary>
    /// Splits at the first two spaces only, so spaces inside a literal stay in the third part; a b
    /// "x y"^^t gives a, b and "x y"^^t. A line with fewer than two spaces makes Substring throw.
    /// </summary>
    private string[] splitTriple(string line) {
      int indOfFirstSpace = line.IndexOf(" ");
      int indOfSecondSpace = line.IndexOf(" ", indOfFirstSpace + 1);
      return new string[] { line.Substring(0, indOfFirstSpace), line.Substring(indOfFirstSpace + 1, indOfSecondSpace - indOfFirstSpace - 1), line.Substring(indOfSecondSpace + 1) };

    }

    /// <summary>
    /// Percent-encodes control characters, space and the characters &lt;&gt;"{}|^`\ that SPARQL
    /// disallows inside &lt;...&gt;; for example, a b becomes a%20b. A null IRI is returned as
    /// null.
    /// </summary>
    private static string escapeIri(string iri) {
      if (iri == null) return iri;
      StringBuilder escaped = new StringBuilder();
      foreach (char ch in iri) {
        if (ch <= ' ' || "<>\"{}|^`\\".IndexOf(ch) >= 0)
          escaped.Append(Uri.HexEscape(ch));
        else
          escaped.Append(ch);
      }
      return escaped.ToString();
    }
  }


  /// <summary>
  /// Carries the HTTP status of a failed request, with the response body as the message.
  /// </summary>
  class TSCException : Exception {
    HttpStatusCode mHttpErrorCode;
    public TSCException(HttpStatusCode errorCode, string message)
      : base(message) {
      mHttpErrorCode = errorCode;
    }

    public HttpStatusCode ErrorCode {
      get { return mHttpErrorCode; }
    }

  }
}
