/*
 * Drives the store drivers directly, with no hosted service in between. GenericManager and
 * PoolPartyManager talk HTTP to the store at Farm.StoreUrl, TSCManager talks to the same store,
 * CalmebexVirtuosoManager talks to a Virtuoso server, and the Virtuoso rewriter is checked both
 * alone and through a CalmebexService whose settings name Virtuoso. Most tests write through a
 * driver and then read back with LoadGraph or a COUNT query through Count. TSC additions are
 * polled with WaitFor because the call can return before the store has read them, while removals
 * are checked at once. The private Recorder class captures raw request bodies, so batch sizes and
 * the handling of a 204 reply can be checked without a real store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Calmebex.ServiceLibrary;
using Calmebex.ServiceLibrary.Drivers;
using Calmebex.ServiceLibrary.Services;
using Calmebex.ServiceLibrary.Tools;
using Microsoft.SharePoint.Administration;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Query;
using VDS.RDF.Storage;
using VDS.RDF.Update;
using Xunit;

namespace Calmebex.Tests
{
    /// <summary>The drivers used directly, against the stand-in store and the real Virtuoso.</summary>
    [Collection("farm")]
    public class DriverTests
    {
        private readonly NodeFactory nodes = new NodeFactory();
        /// <summary>
        /// Taking Farm makes xUnit start the collection fixture before these tests; the driver
        /// tests use its static members, not the instance.
        /// </summary>
        public DriverTests(Farm farm) { }

        private INode U(string s) { return nodes.CreateUriNode(new Uri("http://test.example/" + s)); }

        /// <summary>
        /// Covers what a driver's serialization must round-trip: an apostrophe, double quotes, a
        /// backslash and a newline in one literal, a language tag, a typed integer, and a URI
        /// object. Index 3, the link triple, is later removed by position.
        /// </summary>
        private List<Triple> Literals()
        {
            return new List<Triple>
            {
                new Triple(U("s"), U("quote"), nodes.CreateLiteralNode("it's \"quoted\" \\ and\nnew")),
                new Triple(U("s"), U("lang"), nodes.CreateLiteralNode("Katze", "de")),
                new Triple(U("s"), U("typed"), nodes.CreateLiteralNode("42", new Uri(XmlSpecsHelper.XmlSchemaDataTypeInteger))),
                new Triple(U("s"), U("link"), U("o")),
            };
        }

        /// <summary>
        /// Subjects s0 to s(n-1) are all distinct, so no triple collapses as a duplicate inside a
        /// graph; for example, Many(3) gives s0 "0", s1 "1" and s2 "2".
        /// </summary>
        private static List<Triple> Many(int n)
        {
            NodeFactory f = new NodeFactory();
            return Enumerable.Range(0, n).Select(i => new Triple(f.CreateUriNode(new Uri("http://test.example/s" + i)), f.CreateUriNode(new Uri("http://test.example/p")), f.CreateLiteralNode(i.ToString()))).ToList();
        }

        [Fact]
        public void GenericManagerStoresLoadsAndDeletesGraphs()
        {
            GenericManager m = new GenericManager(Farm.StoreUrl);
            string g = "http://test.example/generic-direct";
            // Deleting first lets a rerun start from an empty graph.
            m.DeleteGraph(g);
            // Six triples go in: the four literals, an rdf:type, and one link between two blank
            // nodes.
            m.UpdateGraph(g, Literals().Concat(new[] { new Triple(U("s"), nodes.CreateUriNode(new Uri(RdfSpecsHelper.RdfType)), U("C")), new Triple(nodes.CreateBlankNode(), U("link"), nodes.CreateBlankNode()) }), null);
            Graph loaded = new Graph();
            m.LoadGraph(loaded, g);
            // Six back means neither the blank-node triple nor any literal was lost or merged.
            Assert.Equal(6, loaded.Triples.Count);
            Assert.Contains(loaded.Triples, t => t.Subject is IBlankNode && t.Object is IBlankNode);
            Assert.Contains(loaded.Triples, t => t.Object is ILiteralNode && ((ILiteralNode)t.Object).Value == "it's \"quoted\" \\ and\nnew");
            Assert.Contains(loaded.Triples, t => t.Object is ILiteralNode && ((ILiteralNode)t.Object).Language == "de");
            Assert.Contains(new Uri(g), m.ListGraphs());

            // Removes the first literal triple, the escaped one, leaving five.
            m.UpdateGraph(new Uri(g), null, Literals().Take(1));
            loaded = new Graph();
            m.LoadGraph(loaded, new Uri(g));
            Assert.Equal(5, loaded.Triples.Count);

            // Only BaseUri is set, so the test expects SaveGraph to store the graph under that
            // URI.
            Graph named = new Graph { BaseUri = new Uri("http://test.example/generic-saved") };
            named.Assert(Many(3));
            m.SaveGraph(named);
            Assert.Equal("3", ((ILiteralNode)((SparqlResultSet)m.Query("SELECT (COUNT(*) AS ?n) WHERE { GRAPH <http://test.example/generic-saved> { ?s ?p ?o } }"))[0]["n"]).Value);
            // Saving a one-triple graph under the same URI must leave a count of 1, not 4, so
            // SaveGraph replaces the graph rather than merging into it.
            named = new Graph { BaseUri = named.BaseUri };
            named.Assert(Many(1));
            m.SaveGraph(named);
            Assert.Equal(1, Count(m, "http://test.example/generic-saved"));
            // QueryRaw returns the content type and the unparsed response text.
            SPARQLResponse<string, string> raw = m.QueryRaw("SELECT ?s WHERE { GRAPH <http://test.example/generic-saved> { ?s ?p ?o } } LIMIT 1");
            Assert.StartsWith("application/sparql-results+xml", raw.contentType);
            Assert.Contains("http://test.example/s", raw.result);
            Assert.IsType<Graph>(m.Query("CONSTRUCT { ?s ?p ?o } WHERE { GRAPH <" + g + "> { ?s ?p ?o } }"));

            m.DeleteGraph(new Uri(g));
            Assert.DoesNotContain(new Uri(g), m.ListGraphs());
            Assert.True(m.IsReady);
            // Nothing is expected to answer on this loopback port.
            Assert.False(new GenericManager("http://127.0.0.1:9").IsReady);
        }

        [Fact]
        public void GenericManagerSendsBatchesOfThreeHundredTriples()
        {
            using (Recorder rec = new Recorder(18186))
            {
                // 650 triples become bodies of 300, 300 and 50 triple lines. Each form body's
                // "command" field is checked to open with INSERT DATA and a GRAPH block.
                new GenericManager("http://127.0.0.1:18186").UpdateGraph("http://test.example/batches", Many(650), null);
                Assert.Equal(new[] { 300, 300, 50 }, rec.Bodies.Select(b => HttpUtility.ParseQueryString(b)["command"].Split('\n').Count(l => l.StartsWith("<http://test.example/s"))).ToArray());
                Assert.All(rec.Bodies, b => Assert.StartsWith("INSERT DATA {\nGRAPH <http://test.example/batches> {", HttpUtility.ParseQueryString(b)["command"]));
            }
            // Many SPARQL 1.1 endpoints answer a successful update with 204 No Content.
            using (Recorder rec = new Recorder(18187, 204))
                new GenericManager("http://127.0.0.1:18187").DeleteGraph("http://test.example/batches");
        }

        [Fact]
        public void DriversByShortcut()
        {
            // The list is compared in order.
            Assert.Equal(new[] { "generic", "poolparty" }, GenericManager.getDriverTypesForExternalEndpoints());
            Assert.IsType<PoolPartyManager>(GenericManager.getQueryStorage("poolparty", Farm.StoreUrl + "/sparql"));
            Assert.IsType<GenericManager>(GenericManager.getQueryStorage("generic", Farm.StoreUrl + "/sparql"));
            // A null driver type is expected to fall back to GenericManager.
            Assert.IsType<GenericManager>(GenericManager.getQueryRawStorage(null, Farm.StoreUrl + "/sparql"));

            // The manager is given the base URL here, while the factory methods take the /sparql
            // endpoint.
            new PoolPartyManager(Farm.StoreUrl).Update("INSERT DATA { GRAPH <http://test.example/pp> { <http://test.example/pp> a <http://test.example/C> } }");
            IQueryableStorage pp = GenericManager.getQueryStorage("poolparty", Farm.StoreUrl + "/sparql");
            Assert.Equal(1, ((SparqlResultSet)pp.Query("SELECT * WHERE { GRAPH <http://test.example/pp> { ?s a ?c } }")).Count);
            // The raw text of a GRAPH ?g query is expected to name the pp graph.
            Assert.Contains("http://test.example/pp", GenericManager.getQueryRawStorage("poolparty", Farm.StoreUrl + "/sparql").QueryRaw("SELECT * WHERE { GRAPH ?g { ?s a ?c } }").result);
        }

        [Fact]
        public void TscManagerTalksTheTscProtocol()
        {
            // An empty user and password mean no credentials are sent.
            IUpdateableStorage m = new TSCManager(Farm.StoreUrl, "", "");
            string g = "http://test.example/tsc-direct";
            m.DeleteGraph(g);
            Graph big = new Graph { BaseUri = new Uri(g) };
            big.Assert(Many(2500));
            // 2500 triples are saved, then three; a final count of 3 shows the second save
            // replaced the first.
            m.SaveGraph(big);
            WaitFor(() => Count(m, g) == 2500);
            Graph small = new Graph { BaseUri = new Uri(g) };
            small.Assert(Many(3));
            m.SaveGraph(small);
            WaitFor(() => Count(m, g) == 3);

            string lit = "http://test.example/tsc-literals";
            m.DeleteGraph(lit);
            m.UpdateGraph(lit, Literals(), null);
            WaitFor(() => Count(m, lit) == 4);
            Graph loaded = new Graph();
            m.LoadGraph(loaded, lit);
            Assert.Contains(loaded.Triples, t => t.Object is ILiteralNode && ((ILiteralNode)t.Object).Value == "it's \"quoted\" \\ and\nnew");
            // The integer keeps its xsd:integer datatype after the round trip.
            Assert.Contains(loaded.Triples, t => t.Object is ILiteralNode && ((ILiteralNode)t.Object).Value == "42" && ((ILiteralNode)t.Object).DataType.AbsoluteUri == XmlSpecsHelper.XmlSchemaDataTypeInteger);
            Assert.Contains(loaded.Triples, t => t.Object.Equals(U("o")));
            Assert.Contains(new Uri(lit), m.ListGraphs());
            // The language tag is checked through a query result.
            Assert.Equal("de", ((ILiteralNode)((SparqlResultSet)m.Query("SELECT ?o WHERE { GRAPH <" + lit + "> { ?s <http://test.example/lang> ?o } }"))[0]["o"]).Language);

            Triple absent = new Triple(U("s"), U("link"), U("absent"));
            // Removes the link triple and one that was never stored. The absent triple must not
            // fail the call, and the count is 3 immediately, without WaitFor, because removals are
            // visible once the call returns.
            m.UpdateGraph(lit, null, new[] { Literals()[3], absent });
            Assert.Equal(3, Count(m, lit));
            // A blank-to-blank triple is added, bringing the count back to four once the store has
            // read it.
            m.UpdateGraph(lit, new[] { new Triple(nodes.CreateBlankNode(), U("link"), nodes.CreateBlankNode()) }, null);
            WaitFor(() => Count(m, lit) == 4);
            Assert.True(m.IsReady);
        }

        [Fact]
        public void TscManagerSendsBasicAuthWhenAUserIsSet()
        {
            // Starts a second store on its own port that demands Basic auth for calm:secret; the
            // finally block kills it.
            System.Diagnostics.Process secured = Farm.StartStore(18191, "calm:secret");
            try
            {
                IUpdateableStorage m = new TSCManager("http://127.0.0.1:18191", "calm", "secret");
                // One triple goes in by update and two by UpdateGraph, so 3 shows both paths sent
                // the credentials.
                m.Update("INSERT DATA { GRAPH <http://test.example/auth> { <http://test.example/a> a <http://test.example/C> } }");
                m.UpdateGraph("http://test.example/auth", Many(2), null);
                WaitFor(() => Count(m, "http://test.example/auth") == 3);
                Assert.True(m.IsReady);
                // Both no credentials and a wrong password must make IsReady false.
                Assert.False(new TSCManager("http://127.0.0.1:18191", "", "").IsReady);
                Assert.False(new TSCManager("http://127.0.0.1:18191", "calm", "wrong").IsReady);
            }
            finally { secured.Kill(); }
        }

        [Fact]
        public void VirtuosoManagerUsesItsDefaults()
        {
            // Only a host is given, and empty credentials are expected to work.
            CalmebexVirtuosoManager m = new CalmebexVirtuosoManager("http://127.0.0.1", "", "");
            Assert.True(m.IsReady);
            Assert.False(new CalmebexVirtuosoManager("http://127.0.0.1", "dba", "wrong").IsReady);
            string g = "http://test.example/virtuoso-direct";
            m.DeleteGraph(g);
            // Five triples go in: the four literals and a blank-subject link.
            m.UpdateGraph(g, Literals().Concat(new[] { new Triple(nodes.CreateBlankNode(), U("link"), U("o")) }), null);
            Graph loaded = new Graph();
            m.LoadGraph(loaded, g);
            Assert.Equal(5, loaded.Triples.Count);
            Assert.Contains(loaded.Triples, t => t.Object is ILiteralNode && ((ILiteralNode)t.Object).Language == "de");
            Assert.Contains(new Uri(g), m.ListGraphs());

            // A tag and a type new to the store, after a tag was already read in this process.
            string tag = "x-" + Guid.NewGuid().ToString("N").Substring(0, 8), type = "http://test.example/t" + Guid.NewGuid().ToString("N");
            // Random suffixes make the tag and datatype new to the server on every run.
            m.UpdateGraph(g, new[] { new Triple(U("s"), U("newlang"), nodes.CreateLiteralNode("Hund", tag)), new Triple(U("s"), U("newtype"), nodes.CreateLiteralNode("x", new Uri(type))) }, null);
            loaded = new Graph();
            m.LoadGraph(loaded, g);
            Assert.Contains(loaded.Triples, t => t.Object is ILiteralNode && ((ILiteralNode)t.Object).Language == tag);
            Assert.Contains(loaded.Triples, t => t.Object is ILiteralNode && ((ILiteralNode)t.Object).DataType != null && ((ILiteralNode)t.Object).DataType.AbsoluteUri == type);
        }

        [Fact]
        public void VirtuosoRewriterKeepsBooleansAndFiltersRight()
        {
            // The rewriter itself: ASK answers and literals that are not booleans stay as they are.
            Calmebex.ServiceLibrary.Rewriters.SPARQLRewriter rewriter = new Calmebex.ServiceLibrary.Rewriters.Virtuoso.VirtuosoRewriter();
            Assert.False(rewriter.rewrite(new SparqlResultSet(false)).Result);

            Graph flags = new Graph();
            flags.Assert(new Triple(U("s"), U("label"), nodes.CreateLiteralNode("Katze", "de")));
            flags.Assert(new Triple(U("s"), U("n"), nodes.CreateLiteralNode("42", new Uri(XmlSpecsHelper.XmlSchemaDataTypeInteger))));
            flags.Assert(new Triple(U("s"), U("flag"), nodes.CreateLiteralNode("false", new Uri(XmlSpecsHelper.XmlSchemaDataTypeBoolean))));
            IGraph rewritten = rewriter.rewrite(flags);
            Assert.Contains(rewritten.Triples, t => t.Object.Equals(nodes.CreateLiteralNode("Katze", "de")));
            Assert.Contains(rewritten.Triples, t => t.Object.Equals(nodes.CreateLiteralNode("42", new Uri(XmlSpecsHelper.XmlSchemaDataTypeInteger))));
            // Only the boolean changes, to BOOLEAN_URI_FOR_VIRT; the language-tagged literal and
            // the integer are unchanged.
            Assert.Contains(rewritten.Triples, t => t.Object.Equals(nodes.CreateLiteralNode("false", new Uri(Calmebex.ServiceLibrary.Rewriters.Virtuoso.VirtuosoRewriter.BOOLEAN_URI_FOR_VIRT))));

            // Triples outside a GRAPH block keep the standard form for the default graph.
            Assert.Equal("INSERT DATA { <http://test.example/s> <http://test.example/flag> \"true\"^^<" + Calmebex.ServiceLibrary.Rewriters.Virtuoso.VirtuosoRewriter.BOOLEAN_URI_FOR_VIRT + "> .  }",
                rewriter.rewrite(new SparqlUpdateParser().ParseFromString("INSERT DATA { <http://test.example/s> <http://test.example/flag> true }").Commands.First()));

            // The application is created only to hold Virtuoso settings for the service built from
            // it.
            CalmebexServiceApplication app = new CalmebexServiceApplication("virtuoso-rewrite", SPFarm.Local.Services.GetValue<Calmebex.ServiceLibrary.CalmebexService>(), null);
            SPARQLSettingsStorage.storeSettings(app, StoreTests.VirtuosoUrl, "virtuoso", "");
            ICalmebexService s = new Calmebex.ServiceLibrary.Services.CalmebexService(app);
            try
            {
                string g = "http://test.example/flags";
                s.Sparqlupdate("DROP SILENT GRAPH <" + g + ">");
                // Four triples go in: on has flag true and n 5, off has flag false and n 7.
                s.Sparqlupdate("INSERT DATA { GRAPH <" + g + "> { <http://test.example/on> <http://test.example/flag> true . <http://test.example/off> <http://test.example/flag> false . <http://test.example/on> <http://test.example/n> 5 . <http://test.example/off> <http://test.example/n> 7 . } }");
                Func<string, string[]> subjects = q => s.Sparql(q).Select(r => ((IUriNode)r["s"]).Uri.AbsoluteUri).ToArray();
                // A readiness check of another store type leaves this store's rewriters in place.
                Assert.True(s.IsReady(Farm.StoreUrl, "generic", "", ""));
                Assert.Equal(new[] { "http://test.example/off" }, subjects("SELECT ?s WHERE { GRAPH <" + g + "> { ?s <http://test.example/flag> false } }"));
                Assert.Equal(new[] { "http://test.example/on" }, subjects("SELECT ?s WHERE { GRAPH <" + g + "> { ?s <http://test.example/flag> ?f FILTER (?f = true) } }"));
                // n 5 fails the > 5 test and n 7 passes the != 6 test, so only off matches.
                Assert.Equal(new[] { "http://test.example/off" }, subjects("SELECT ?s WHERE { GRAPH <" + g + "> { ?s <http://test.example/n> ?n FILTER (?n > 5 && !(?n = 6)) } }"));
                // The boolean is expected back with the standard xsd:boolean datatype, not the
                // Virtuoso one.
                Assert.Equal(XmlSpecsHelper.XmlSchemaDataTypeBoolean, ((ILiteralNode)s.Sparql("SELECT ?f WHERE { GRAPH <" + g + "> { <http://test.example/on> <http://test.example/flag> ?f } }")[0]["f"]).DataType.AbsoluteUri);
                // on has two triples, flag and n, so DESCRIBE gives two rows.
                Assert.Equal(2, s.Sparql("DESCRIBE <http://test.example/on> FROM <" + g + ">").Count);

                // Two commands joined by ";" in one request must both run, giving values 1 and 2.
                s.Sparqlupdate("INSERT DATA { GRAPH <" + g + "> { <http://test.example/two> <http://test.example/n> 1 } } ; INSERT DATA { GRAPH <" + g + "> { <http://test.example/two> <http://test.example/n> 2 } }");
                Assert.Equal(2, s.Sparql("SELECT ?n WHERE { GRAPH <" + g + "> { <http://test.example/two> <http://test.example/n> ?n } }").Count);

                s.Sparqlupdate("DELETE DATA { GRAPH <" + g + "> { <http://test.example/off> <http://test.example/flag> false } }");
                Assert.Empty(subjects("SELECT ?s WHERE { GRAPH <" + g + "> { ?s <http://test.example/flag> false } }"));

                // Several GRAPH blocks in one DATA command each reach their graph.
                string h = g + "-2";
                s.Sparqlupdate("DROP SILENT GRAPH <" + h + ">");
                s.Sparqlupdate("INSERT DATA { GRAPH <" + g + "> { <http://test.example/both> <http://test.example/flag> false } GRAPH <" + h + "> { <http://test.example/both> <http://test.example/flag> false } }");
                Assert.Equal(new[] { "http://test.example/both" }, subjects("SELECT ?s WHERE { GRAPH <" + g + "> { ?s <http://test.example/flag> false } }"));
                Assert.Equal(new[] { "http://test.example/both" }, subjects("SELECT ?s WHERE { GRAPH <" + h + "> { ?s <http://test.example/flag> false } }"));
                s.Sparqlupdate("DELETE DATA { GRAPH <" + g + "> { <http://test.example/both> <http://test.example/flag> false } GRAPH <" + h + "> { <http://test.example/both> <http://test.example/flag> false } }");
                // GRAPH ?g searches every graph, so an empty result shows both deletes reached
                // their graphs.
                Assert.Empty(subjects("SELECT ?s WHERE { GRAPH ?g { ?s <http://test.example/flag> false } }"));
            }
            finally
            {
                app.Delete();
                // The comment above shows rewriters outlive a single call, so the generic ones are
                // put back for later tests.
                Farm.UseGenericRewriters();
            }
        }

        private static int Count(IQueryableStorage m, string g)
        {
            // The count comes back as a literal, and its text is parsed.
            return int.Parse(((ILiteralNode)((SparqlResultSet)m.Query("SELECT (COUNT(*) AS ?n) WHERE { GRAPH <" + g + "> { ?s ?p ?o } }"))[0]["n"]).Value);
        }

        /// <summary>The bulk socket has no reply, so the store may still be reading when the call returns.</summary>
        private static void WaitFor(Func<bool> condition)
        {
            // Tries up to 50 times, 100 ms apart, about five seconds in all, then asserts the
            // condition once more so that a timeout fails the test.
            for (int i = 0; i < 50 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>A store that answers one status (200 unless given) to everything and keeps the request bodies.</summary>
        private sealed class Recorder : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public readonly List<string> Bodies = new List<string>();
            public Recorder(int port, int status = 200)
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext c = listener.GetContext();
                            // Bodies is locked because the listener thread adds to it while the
                            // test thread may read it.
                            lock (Bodies) Bodies.Add(new StreamReader(c.Request.InputStream).ReadToEnd());
                            c.Response.StatusCode = status;
                            c.Response.Close();
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }
            public void Dispose() { listener.Close(); }
        }
    }
}
