// Stand-in for the TSC / generic SPARQL triple store that the project's drivers talk to. A small
// console server on 127.0.0.1, backed by dotNetRDF's in-memory store, which does the real work:
//   POST /sparql                     form "query" (+ "default-graph-uri"): SPARQL XML or RDF/XML
//   POST /sparul                     form "command": SPARQL Update
//   POST /management/listGraphs      one graph URI a line
//   POST /management/getAllTriples   form "graph": one "s p o" line a triple (bare URIs,
//                                    literals as "value"^^datatype, newlines as \n)
//   TCP  port + 3                    bulk add: graph line, optional "Authorization:" line, then
//                                    Turtle-style triple lines (a blank node as <_:id>), until
//                                    the connection closes; a bad connection is printed
// Usage: TripleStore.exe PORT [USER:PASSWORD]  (with a user, requests need that Basic auth)
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Query;
using VDS.RDF.Query.Datasets;
using VDS.RDF.Update;
using VDS.RDF.Writing;

class TripleStoreServer
{
    static readonly TripleStore store = new TripleStore();
    static readonly object storeLock = new object();
    static string expectedAuth;

    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        if (args.Length > 1) expectedAuth = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(args[1]));
        new Thread(() => BulkLoop(port + 3)) { IsBackground = true }.Start();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Triple store listening on 127.0.0.1:" + port + " (bulk " + (port + 3) + ")");
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    static void Serve(HttpListenerContext ctx)
    {
        HttpListenerResponse res = ctx.Response;
        try
        {
            if (expectedAuth != null && ctx.Request.Headers["Authorization"] != expectedAuth)
            {
                Reply(res, 401, "text/plain", "Unauthorized");
                return;
            }
            // Only the body is read as the form. A query passed in the URL of a GET, which the
            // SPARQL protocol allows, arrives here as null.
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            NameValueCollection form = HttpUtility.ParseQueryString(body);
            switch (ctx.Request.Url.AbsolutePath)
            {
                case "/sparql": Query(res, form["query"], form["default-graph-uri"]); break;
                case "/sparul":
                    lock (storeLock) new LeviathanUpdateProcessor(new InMemoryDataset(store, true)).ProcessCommandSet(new SparqlUpdateParser().ParseFromString(form["command"]));
                    Reply(res, 200, "text/plain", "");
                    break;
                case "/management/listGraphs":
                    lock (storeLock) Reply(res, 200, "text/plain", string.Join("\n", store.Graphs.Where(g => g.Name != null && !g.IsEmpty).Select(g => g.Name.ToString())));
                    break;
                case "/management/getAllTriples":
                    StringBuilder sb = new StringBuilder();
                    lock (storeLock)
                    {
                        IRefNode name = new UriNode(new Uri(form["graph"]));
                        if (store.HasGraph(name))
                            foreach (Triple t in store[name].Triples)
                                sb.Append(Term(t.Subject)).Append(' ').Append(Term(t.Predicate)).Append(' ').Append(Term(t.Object)).Append('\n');
                    }
                    Reply(res, 200, "text/plain", sb.ToString());
                    break;
                default: Reply(res, 404, "text/plain", "Not found"); break;
            }
        }
        catch (Exception e)
        {
            // Every failure gets 400 here. The SPARQL protocol keeps 400 for a malformed request
            // and gives other server failures a 500.
            Console.WriteLine("Triple store: " + ctx.Request.Url.AbsolutePath + ": " + e.Message);
            try { Reply(res, 400, "text/plain", e.Message); } catch { }
        }
    }

    static string Term(INode n)
    {
        if (n is IUriNode) return ((IUriNode)n).Uri.AbsoluteUri;
        if (n is IBlankNode) return "_:" + ((IBlankNode)n).InternalID;
        ILiteralNode l = (ILiteralNode)n;
        Uri dt = l.DataType ?? new Uri(XmlSpecsHelper.XmlSchemaDataTypeString);
        return "\"" + l.Value.Replace("\n", "\\n") + "\"^^" + dt.AbsoluteUri;
    }

    static void Query(HttpListenerResponse res, string queryText, string defaultGraph)
    {
        SparqlQuery q = new SparqlQueryParser().ParseFromString(queryText);
        if (!string.IsNullOrEmpty(defaultGraph) && !q.DefaultGraphNames.Any()) q.AddDefaultGraph(new UriNode(new Uri(defaultGraph)));
        object result;
        lock (storeLock) result = new LeviathanQueryProcessor(new InMemoryDataset(store, true)).ProcessQuery(q);
        MemoryStream ms = new MemoryStream();
        StreamWriter w = new StreamWriter(ms, new UTF8Encoding(false));
        string type = result is SparqlResultSet ? "application/sparql-results+xml" : "application/rdf+xml";
        if (result is SparqlResultSet) new SparqlXmlWriter().Save((SparqlResultSet)result, w);
        else new RdfXmlWriter().Save((IGraph)result, w);
        Reply(res, 200, type, Encoding.UTF8.GetString(ms.ToArray()));
    }

    static void Reply(HttpListenerResponse res, int status, string contentType, string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        res.StatusCode = status;
        res.ContentType = contentType;
        res.ContentLength64 = data.Length;
        res.OutputStream.Write(data, 0, data.Length);
        res.Close();
    }

    static void BulkLoop(int port)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(_ => Bulk(client));
        }
    }

    static void Bulk(TcpClient client)
    {
        using (client)
        {
            try
            {
                string text = new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd();
                string[] lines = text.Split('\n');
                int first = 1;
                if (lines.Length > 1 && lines[1].StartsWith("Authorization:"))
                {
                    first = 2;
                    if (expectedAuth != null && lines[1].Substring("Authorization:".Length).Trim() != expectedAuth) return;
                }
                else if (expectedAuth != null) return;
                Graph g = new Graph(new UriNode(new Uri(lines[0].Trim())));
                // The caller writes a blank node as <_:id>.
                string triples = Regex.Replace(string.Join("\n", lines.Skip(first)), "<(_:[^>]*)>", "$1");
                new TurtleParser().Load(g, new StringReader(triples));
                lock (storeLock)
                {
                    if (!store.HasGraph(g.Name)) store.Add(new Graph(g.Name));
                    store[g.Name].Merge(g);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Triple store: bulk: " + e.Message);
            }
        }
    }
}
