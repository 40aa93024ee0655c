// Stand-in for dotNetRDF's Virtuoso connector (package dotNetRdf.Data.Virtuoso, not served). It
// keeps the connector's name and constructor and hands every call on to a real Virtuoso server
// through Debian's OpenLink.Data.Virtuoso ADO.NET provider (libvirtuoso5.5-cil): queries and
// updates are sent as "SPARQL ..." statements, and result values are turned into dotNetRDF nodes.
// Connections are not pooled: a pooled one keeps the language and datatype tables it read when it
// opened, and would give a tag or type added later back as a plain literal.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using OpenLink.Data.Virtuoso;
using VDS.RDF.Parsing;
using VDS.RDF.Parsing.Handlers;
using VDS.RDF.Query;
using VDS.RDF.Writing.Formatting;

namespace VDS.RDF.Storage
{
    public class VirtuosoManager : BaseAsyncSafeConnector, IUpdateableStorage
    {
        private readonly string connectionString;

        public VirtuosoManager(string server, int port, string db, string user, string password)
        {
            connectionString = "Server=" + server + ":" + port + ";Database=" + db + ";uid=" + user + ";pwd=" + password + ";Charset=UTF-8;Pooling=false";
        }

        private T Run<T>(string sparql, Func<VirtuosoCommand, T> f)
        {
            using (VirtuosoConnection conn = new VirtuosoConnection(connectionString))
            {
                conn.Open();
                using (VirtuosoCommand cmd = new VirtuosoCommand("SPARQL " + sparql, conn))
                    return f(cmd);
            }
        }

        private static INode ToNode(INodeFactory nf, object value)
        {
            if (value == null || value is DBNull) return null;
            SqlExtendedString ext = value as SqlExtendedString;
            if (ext != null)
                return ext.IriType == SqlExtendedStringType.BNODE ? (INode)nf.CreateBlankNode(ext.ToString().Substring(2)) : nf.CreateUriNode(new Uri(ext.ToString()));
            SqlRdfBox box = value as SqlRdfBox;
            if (box != null)
            {
                if (box.StrLang != null) return nf.CreateLiteralNode(box.Value.ToString(), box.StrLang);
                if (box.StrType != null) return nf.CreateLiteralNode(box.Value.ToString(), new Uri(box.StrType));
                value = box.Value;
            }
            if (value is int || value is long || value is short) return nf.CreateLiteralNode(value.ToString(), new Uri(XmlSpecsHelper.XmlSchemaDataTypeInteger));
            if (value is double || value is float) return nf.CreateLiteralNode(Convert.ToDouble(value).ToString("R", System.Globalization.CultureInfo.InvariantCulture), new Uri(XmlSpecsHelper.XmlSchemaDataTypeDouble));
            if (value is decimal) return nf.CreateLiteralNode(((decimal)value).ToString(System.Globalization.CultureInfo.InvariantCulture), new Uri(XmlSpecsHelper.XmlSchemaDataTypeDecimal));
            if (value is DateTime) return nf.CreateLiteralNode(((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss"), new Uri(XmlSpecsHelper.XmlSchemaDataTypeDateTime));
            return nf.CreateLiteralNode(value.ToString());
        }

        /// <summary>SELECT and ASK give a SparqlResultSet, CONSTRUCT and DESCRIBE a Graph.</summary>
        public object Query(string sparqlQuery)
        {
            SparqlQuery q = new SparqlQueryParser().ParseFromString(sparqlQuery);
            NodeFactory nf = new NodeFactory();
            return Run<object>(sparqlQuery, cmd =>
            {
                using (IDataReader r = cmd.ExecuteReader())
                {
                    if (q.QueryType == SparqlQueryType.Ask)
                        return new SparqlResultSet(r.Read() && Convert.ToInt32(r.GetValue(0)) != 0);
                    if (q.QueryType == SparqlQueryType.Construct || q.QueryType == SparqlQueryType.Describe || q.QueryType == SparqlQueryType.DescribeAll)
                    {
                        Graph g = new Graph();
                        while (r.Read())
                            g.Assert(new Triple(ToNode(nf, r.GetValue(0)), ToNode(nf, r.GetValue(1)), ToNode(nf, r.GetValue(2))));
                        return g;
                    }
                    List<string> vars = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToList();
                    List<ISparqlResult> rows = new List<ISparqlResult>();
                    while (r.Read())
                    {
                        SparqlResult row = new SparqlResult();
                        for (int i = 0; i < vars.Count; i++) row.SetValue(vars[i], ToNode(nf, r.GetValue(i)));
                        rows.Add(row);
                    }
                    return new SparqlResultSet(rows) { };
                }
            });
        }

        public void Query(IRdfHandler rdfHandler, ISparqlResultsHandler resultsHandler, string sparqlQuery)
        {
            // The dotNetRDF connector answers this overload by passing the query's results to the
            // given handlers; this stub throws NotSupportedException instead, so only the
            // Query(string) overload works here.
            throw new NotSupportedException();
        }

        public void Update(string sparqlUpdate)
        {
            Run(sparqlUpdate, cmd => cmd.ExecuteNonQuery());
        }

        private static readonly NTriplesFormatter formatter = new NTriplesFormatter();

        private void Modify(string verb, string graphUri, IEnumerable<Triple> triples)
        {
            List<Triple> all = triples.ToList();
            for (int i = 0; i < all.Count; i += 500)
            {
                StringBuilder sb = new StringBuilder(verb + " GRAPH <" + graphUri + "> {\n");
                foreach (Triple t in all.Skip(i).Take(500)) sb.AppendLine(formatter.Format(t));
                Update(sb.Append("}").ToString());
            }
        }

        public override void LoadGraph(IRdfHandler handler, string graphUri)
        {
            SparqlResultSet rs = (SparqlResultSet)Query("SELECT ?s ?p ?o WHERE { GRAPH <" + graphUri + "> { ?s ?p ?o } }");
            handler.StartRdf();
            foreach (ISparqlResult r in rs) handler.HandleTriple(new Triple(r["s"], r["p"], r["o"]));
            handler.EndRdf(true);
        }
        public override void LoadGraph(IRdfHandler handler, Uri graphUri) { LoadGraph(handler, graphUri.AbsoluteUri); }
        public override void LoadGraph(IGraph g, string graphUri) { LoadGraph(new GraphHandler(g), graphUri); }
        public override void LoadGraph(IGraph g, Uri graphUri) { LoadGraph(g, graphUri.AbsoluteUri); }

        public override void SaveGraph(IGraph g)
        {
            string name = g.Name != null ? g.Name.ToString() : g.BaseUri.AbsoluteUri;
            Update("CLEAR SILENT GRAPH <" + name + ">");
            Modify("INSERT IN", name, g.Triples);
        }

        public override void UpdateGraph(string graphUri, IEnumerable<Triple> additions, IEnumerable<Triple> removals)
        {
            if (removals != null) Modify("DELETE FROM", graphUri, removals);
            if (additions != null) Modify("INSERT IN", graphUri, additions);
        }
        public override void UpdateGraph(Uri graphUri, IEnumerable<Triple> additions, IEnumerable<Triple> removals) { UpdateGraph(graphUri.AbsoluteUri, additions, removals); }
        public override void UpdateGraph(IRefNode graphName, IEnumerable<Triple> additions, IEnumerable<Triple> removals) { UpdateGraph(graphName.ToString(), additions, removals); }

        public override void DeleteGraph(string graphUri) { Update("DROP SILENT GRAPH <" + graphUri + ">"); }
        public override void DeleteGraph(Uri graphUri) { DeleteGraph(graphUri.AbsoluteUri); }

        public override IEnumerable<Uri> ListGraphs()
        {
            SparqlResultSet rs = (SparqlResultSet)Query("SELECT DISTINCT ?g WHERE { GRAPH ?g { ?s ?p ?o } }");
            return rs.Select(r => ((IUriNode)r["g"]).Uri).ToList();
        }
        public override IEnumerable<string> ListGraphNames() { return ListGraphs().Select(u => u.AbsoluteUri); }

        public override bool IsReady
        {
            get
            {
                try
                {
                    using (VirtuosoConnection conn = new VirtuosoConnection(connectionString)) { conn.Open(); }
                    return true;
                }
                catch { return false; }
            }
        }

        public override bool IsReadOnly { get { return false; } }
        public override IOBehaviour IOBehaviour { get { return IOBehaviour.IsQuadStore | IOBehaviour.HasNamedGraphs | IOBehaviour.CanUpdateTriples; } }
        public override bool UpdateSupported { get { return true; } }
        public override bool DeleteSupported { get { return true; } }
        public override bool ListGraphsSupported { get { return true; } }
        public override void Dispose() { }
    }
}
