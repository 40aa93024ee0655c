/*
 * Integration tests that run the service operations against live SPARQL stores: the generic and
 * tsc types at Farm.StoreUrl, and virtuoso at a fixed local address. Service creates a service
 * application, stores the store settings on it and wraps it in a NowShareService. Every
 * application created is recorded and deleted in Dispose, which also calls
 * Farm.UseGenericRewriters. Helpers write temporary input files and count the triples in a named
 * graph. Tests drop their graph before writing so a rerun starts from empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Calmebex.ServiceLibrary;
using Calmebex.ServiceLibrary.Drivers;
using Calmebex.ServiceLibrary.Services;
using Calmebex.ServiceLibrary.Services.NowShare;
using Calmebex.ServiceLibrary.Tools;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using VDS.RDF;
using VDS.RDF.Query;
using VDS.RDF.Storage;
using Xunit;

namespace Calmebex.Tests
{
    /// <summary>The service operations on each store type, called as NowShareService calls them.</summary>
    [Collection("farm")]
    public class StoreTests : IDisposable
    {
        public const string VirtuosoUrl = "http://127.0.0.1:1111";
        /// <summary>
        /// Builds the expected nodes that store results are compared against.
        /// </summary>
        private readonly NodeFactory nodes = new NodeFactory();
        /// <summary>
        /// Applications created by the current test. xUnit disposes each test instance, so each
        /// list is cleaned up after its own test.
        /// </summary>
        private readonly List<CalmebexServiceApplication> apps = new List<CalmebexServiceApplication>();

        public StoreTests(Farm farm) { }

        public void Dispose()
        {
            foreach (CalmebexServiceApplication a in apps) a.Delete();
            // Calls Farm.UseGenericRewriters after every test, so the next test starts from that
            // setting.
            Farm.UseGenericRewriters();
        }

        private INowShareService Service(string type, string url, string user = "", string pass = "")
        {
            // The application is named after the store type and is never provisioned; only its
            // stored settings are used.
            CalmebexServiceApplication app = new CalmebexServiceApplication("store-" + type, SPFarm.Local.Services.GetValue<Calmebex.ServiceLibrary.CalmebexService>(), null);
            SPARQLSettingsStorage.storeSettings(app, url, type, user);
            // The password goes through its own call, separate from the URL, type and user.
            SPARQLSettingsStorage.storePasswordForTS(app, pass);
            apps.Add(app);
            return new NowShareService(app);
        }

        private static string File(string name, string content)
        {
            // A GUID prefix keeps every file name unique while keeping the given name and
            // extension at the end.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-" + name);
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        private static int Count(ICalmebexService s, string graph)
        {
            // Reads the single row's "n" literal and parses it, so two triples in the graph give
            // 2. The graph IRI is pasted into the query as given.
            return int.Parse(((ILiteralNode)s.Sparql("SELECT (COUNT(*) AS ?n) WHERE { GRAPH <" + graph + "> { ?s ?p ?o } }")[0]["n"]).Value);
        }

        /// <summary>
        /// The generic and tsc cases use the shared store, while virtuoso needs a store listening
        /// at VirtuosoUrl.
        /// </summary>
        public static IEnumerable<object[]> StoreTypes()
        {
            yield return new object[] { "generic", Farm.StoreUrl };
            yield return new object[] { "tsc", Farm.StoreUrl };
            yield return new object[] { "virtuoso", VirtuosoUrl };
        }

        [Theory]
        [MemberData(nameof(StoreTypes))]
        public void UpdateQueryAndListOnEachStoreType(string type, string url)
        {
            ICalmebexService s = Service(type, url);
            string g = "http://test.example/" + type + "/update";
            // SILENT keeps the drop from failing when the graph does not exist yet.
            s.Sparqlupdate("DROP SILENT GRAPH <" + g + ">");
            s.Sparqlupdate("INSERT DATA { GRAPH <" + g + "> { <http://test.example/a> a <http://test.example/Thing> ; <http://test.example/label> \"A\" . } }");
            // Insert takes prefix declarations, the triples that use them, and the target graph.
            s.Insert("PREFIX t: <http://test.example/>", "t:b a t:Thing ; t:label \"B\" .", g);

            SparqlResultSet rs = s.Sparql("SELECT ?s ?l ?none WHERE { GRAPH <" + g + "> { ?s <http://test.example/label> ?l OPTIONAL { ?s <http://test.example/none> ?none } } } ORDER BY ?l");
            Assert.Equal(new[] { "A", "B" }, rs.Select(r => ((ILiteralNode)r["l"]).Value).ToArray());
            // The OPTIONAL that matched nothing comes back as an empty literal rather than
            // unbound.
            Assert.Equal("", ((ILiteralNode)rs[0]["none"]).Value);

            // A CONSTRUCT is returned as a result set with one row per triple; the object is read
            // through the variable "O". The two rows are for a and b.
            SparqlResultSet rows = s.Sparql("CONSTRUCT { ?s a ?c } WHERE { GRAPH <" + g + "> { ?s a ?c } }");
            Assert.Equal(2, rows.Count);
            Assert.All(rows, r => Assert.Equal(nodes.CreateUriNode(new Uri("http://test.example/Thing")), r["O"]));

            Assert.True(s.Sparql("ASK WHERE { GRAPH <" + g + "> { <http://test.example/a> ?p ?o } }").Result);
            Assert.Contains(new Uri(g), s.ListGraphs());
            Assert.True(s.IsCurrentReady());
            s.Reinitialize();
            // The GUID string is the last created application's Id in default format, with
            // hyphens.
            Assert.Equal(apps.Last().Id.ToString(), s.GetCalmebexSAGUID());
        }

        [Theory]
        [InlineData("ttl", "@prefix t: <http://test.example/> . t:x a t:Thing ; t:label \"x\" .")]
        [InlineData("ntriple", "<http://test.example/x> <http://www.w3.org/1999/02/22-rdf-syntax-ns#type> <http://test.example/Thing> .\n<http://test.example/x> <http://test.example/label> \"x\" .\n")]
        [InlineData("n3", "@prefix t: <http://test.example/> . t:x a t:Thing ; t:label \"x\" .")]
        [InlineData("rdf/xml", "<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\" xmlns:t=\"http://test.example/\"><t:Thing rdf:about=\"http://test.example/x\"><t:label>x</t:label></t:Thing></rdf:RDF>")]
        [InlineData("auto", "<?xml version=\"1.0\"?>\n<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\" xmlns:t=\"http://test.example/\"><t:Thing rdf:about=\"http://test.example/x\"><t:label>x</t:label></t:Thing></rdf:RDF>")]
        public void LoadGraphInEachLanguageWithoutABaseGetsAGeneratedName(string language, string content)
        {
            ICalmebexService s = Service("generic", Farm.StoreUrl);
            List<Uri> before = s.ListGraphs();
            // The file extension is the language with "/" removed, so "rdf/xml" gives "x.rdfxml".
            // The "auto" case is given content that starts with an XML declaration.
            s.LoadGraph(File("x." + language.Replace("/", ""), content), language);
            // The new graph is found as the one graph that appears after the load; Single fails if
            // none or several were added.
            Uri added = s.ListGraphs().Except(before).Single();
            Assert.StartsWith("http://ontology.example/calmebex/importedOntology_", added.AbsoluteUri);
            // Each input holds the same two triples, a type and a label.
            Assert.Equal(2, Count(s, added.AbsoluteUri));
        }

        [Fact]
        public void LoadGraphWithABaseUsesIt()
        {
            ICalmebexService s = Service("generic", Farm.StoreUrl);
            s.LoadGraph(File("b.ttl", "@base <http://test.example/based> . <#x> a <#Thing> ."), "ttl");
            s.LoadGraph(File("b.ttl", "@base <http://test.example/based> . <#x> a <#Thing> ."), "ttl");
            // The graph takes the @base IRI as its name. Loading the same file twice still leaves
            // one triple, not two.
            Assert.Equal(1, Count(s, "http://test.example/based"));
        }

        [Fact]
        public void NotReadyOnADeadStoreAndUnknownTypesAreRefused()
        {
            // Points the service at an address where no store answers.
            ICalmebexService s = Service("generic", "http://127.0.0.1:9");
            Assert.False(s.IsCurrentReady());
            Assert.False(s.IsReady("http://127.0.0.1:9", "tsc", "", ""));
            Assert.False(s.IsReady("http://127.0.0.1:9", "virtuoso", "", ""));
            // Readiness is checked against the address given, not the service's own settings, so a
            // running Virtuoso store reports ready here.
            Assert.True(s.IsReady(VirtuosoUrl, "virtuoso", "", ""));
            // A store type that is not known is refused with NotImplementedException rather than
            // reported as not ready.
            Assert.Throws<NotImplementedException>(() => s.IsReady(Farm.StoreUrl, "other", "", ""));
        }

        [Fact]
        public void FactsAndNeighboursOnTheService()
        {
            ICalmebexService s = Service("tsc", Farm.StoreUrl);
            string g = "http://test.example/facts";
            s.Sparqlupdate("DROP SILENT GRAPH <" + g + ">");
            // a links to b by p and has the literal "v" by q, while c and a blank node both link
            // to a by p. The empty first argument means no prefixes.
            s.Insert("", "<http://test.example/a> <http://test.example/p> <http://test.example/b> . <http://test.example/a> <http://test.example/q> \"v\" . <http://test.example/c> <http://test.example/p> <http://test.example/a> . _:x <http://test.example/p> <http://test.example/a> .", g);
            IUriNode graph = nodes.CreateUriNode(new Uri(g)), a = nodes.CreateUriNode(new Uri("http://test.example/a"));
            // Only the fact with predicate p is returned, and it prints as the predicate and
            // object IRIs.
            Assert.Equal("http://test.example/p http://test.example/b", s.GetFactsForInstance(graph, a, nodes.CreateUriNode(new Uri("http://test.example/p"))).Single().ToString());
            // Both of a's outgoing facts count: p to b and q to "v".
            Assert.Equal(2, s.GetAllFactsForInstance(graph, a).Count);
            // Of the two subjects pointing at a, only c is returned; Single proves the blank node
            // is left out.
            Assert.Equal("http://test.example/c", s.GetAllInstancesRelatedToMe(graph, a).Single().Uri.AbsoluteUri);
            // Only b is returned, not the literal "v".
            Assert.Equal("http://test.example/b", s.GetAllInstancesRelatedFromMe(graph, a).Single().Uri.AbsoluteUri);
        }

        [Fact]
        public void NowShareLoadsAnOntologyFileAndAStream()
        {
            INowShareService s = Service("generic", Farm.StoreUrl);
            s.Sparqlupdate("DROP SILENT GRAPH <http://test.example/streamed>");
            byte[] ttl = Encoding.UTF8.GetBytes("@prefix t: <http://test.example/> . t:s a t:Thing .");
            using (StreamReader reader = new StreamReader(new MemoryStream(ttl)))
                s.LoadGraphFromStream(reader, new Uri("http://test.example/streamed"));
            // The stream's single triple lands in the graph named by the given URI.
            Assert.Equal(1, Count(s, "http://test.example/streamed"));

            // Builds a site with a document library so LoadOntology can be given a real SPFile.
            SPWebService webService = new SPWebService("files", SPFarm.Local);
            SPSite site = new SPSite(new SPWebApplication("files", webService), "http://files.example", "Files");
            site.RootWeb.Lists.Add("Docs", "", SPListTemplateType.DocumentLibrary);
            // ontology.ttl is read from the test output directory.
            SPFile file = site.RootWeb.Lists["Docs"].RootFolder.Files.Add("pizza.ttl", System.IO.File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ontology.ttl")));
            s.Sparqlupdate("DROP SILENT GRAPH <http://ontology.example/pizza>");
            s.LoadOntology(file, new Uri("http://ontology.example/pizza"));
            // The expected count of 10 is the number of triples in ontology.ttl, loaded into the
            // graph named by the given URI.
            Assert.Equal(10, Count(s, "http://ontology.example/pizza"));
        }
    }
}
