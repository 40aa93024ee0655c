/*
 * Exercises CalmebexClient operations against the service hosted by the shared "farm" fixture,
 * whose store is reached through the client. xUnit builds a new instance for each test, so the
 * constructor drops and refills graph G every time and each test starts from the same four
 * triples. The tests cover result sets, CONSTRUCT results, graph listing and loading, readiness
 * and identity, fact and neighbour lookups, and the failure path of an endpoint that cannot be
 * reached. The Collection attribute puts this class in the same xUnit collection as the others
 * that take the fixture, so their tests do not run in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Calmebex.ServiceLibrary;
using Calmebex.ServiceLibrary.Client;
using Calmebex.ServiceLibrary.Services;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using VDS.RDF;
using VDS.RDF.Query;
using Xunit;

namespace Calmebex.Tests
{
    /// <summary>Every CalmebexClient operation, over the wire to the hosted service and the generic store.</summary>
    [Collection("farm")]
    public class ClientTests
    {
        private const string G = "http://test.example/people";
        private readonly Farm farm;
        /// <summary>
        /// Built with no arguments, unlike deadClient below, which is given an explicit service
        /// context.
        /// </summary>
        private readonly CalmebexClient client = new CalmebexClient();
        private readonly NodeFactory nodes = new NodeFactory();

        /// <summary>
        /// DROP SILENT does not fail when the graph is absent. The insert leaves four triples:
        /// alice's type, name and knows-bob, plus carol knows alice.
        /// </summary>
        public ClientTests(Farm farm)
        {
            this.farm = farm;
            client.Sparqlupdate("DROP SILENT GRAPH <" + G + ">");
            client.Sparqlupdate("INSERT DATA { GRAPH <" + G + "> { <http://test.example/alice> a <http://test.example/Person> ; <http://test.example/name> \"Alice\" ; <http://test.example/knows> <http://test.example/bob> . <http://test.example/carol> <http://test.example/knows> <http://test.example/alice> . } }");
        }

        private IUriNode U(string s) { return nodes.CreateUriNode(new Uri(s)); }

        [Fact]
        public void SparqlSelectComesBackAsAResultSet()
        {
            // No triple uses the "none" predicate, so ?x is never bound; the assertions below
            // expect it to come back as a literal with an empty value, not as a missing cell.
            SparqlResultSet rs = client.Sparql("SELECT ?n ?x WHERE { GRAPH <" + G + "> { <http://test.example/alice> <http://test.example/name> ?n OPTIONAL { <http://test.example/alice> <http://test.example/none> ?x } } }");
            Assert.Equal(1, rs.Count);
            Assert.Equal("Alice", ((ILiteralNode)rs[0]["n"]).Value);
            Assert.Equal("", ((ILiteralNode)rs[0]["x"]).Value);

            // The arguments are a prefix block, a triple in prefixed form, and the target graph.
            // After the insert there are two name triples, Alice and Dave, so the count is 2.
            client.Insert("PREFIX t: <http://test.example/>", "t:dave t:name \"Dave\" .", G);
            Assert.Equal(2, client.Sparql("SELECT ?n WHERE { GRAPH <" + G + "> { ?s <http://test.example/name> ?n } }").Count);
        }

        [Fact]
        public void ExampleLoadsAnRdfXmlFile()
        {
            // A GUID file name keeps runs from colliding in the shared temp folder.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".rdf");
            File.WriteAllText(file, "<?xml version=\"1.0\"?>\n<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\" xmlns:owl=\"http://www.w3.org/2002/07/owl#\" xml:base=\"http://test.example/rdfxml\"><owl:Ontology rdf:about=\"http://test.example/rdfxml\"/></rdf:RDF>");
            // Exit code 0 is expected. The graph is then expected under the ontology's xml:base
            // URI.
            Assert.Equal(0, Calmebex.Example.Program.Main(new[] { "generic", Farm.StoreUrl, file }));
            Assert.Contains(new Uri("http://test.example/rdfxml"), client.ListGraphs());
            // Deletes every CALMEBEX application except the fixture's own. Without this, later
            // tests such as the identity check, which asserts the fixture's application is the one
            // returned, could see an extra one.
            foreach (SPServiceApplication extra in farm.Application.Service.Applications.Where(a => a != farm.Application && a.Name == "CALMEBEX").ToList()) extra.Delete();
        }

        [Fact]
        public void ConstructComesBackAsSubjectPredicateObjectRows()
        {
            SparqlResultSet rs = client.Sparql("CONSTRUCT { ?s <http://test.example/knows> ?o } WHERE { GRAPH <" + G + "> { ?s <http://test.example/knows> ?o } }");
            // CONSTRUCT results reach the client as rows with variables S, P and O. The knows
            // pattern matches alice-bob and carol-alice, giving two rows.
            Assert.Equal(new[] { "S", "P", "O" }, rs.Variables.ToArray());
            Assert.Equal(2, rs.Count);
            Assert.Contains(rs, r => r["S"].Equals(U("http://test.example/carol")) && r["O"].Equals(U("http://test.example/alice")));
        }

        [Fact]
        public void GraphsAreListedAndLoadedFromAFile()
        {
            Assert.Contains(new Uri(G), client.ListGraphs());
            // ontology.ttl is read from the test output folder, and "ttl" names its format.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ontology.ttl");
            client.LoadGraph(file, "ttl");
            Assert.Contains(new Uri("http://ontology.example/pizza"), client.ListGraphs());
            SparqlResultSet rs = client.Sparql("SELECT (COUNT(*) AS ?n) WHERE { GRAPH <http://ontology.example/pizza> { ?s ?p ?o } }");
            Assert.Equal("10", ((ILiteralNode)rs[0]["n"]).Value);
        }

        [Fact]
        public void ReadinessAndIdentityOfTheApplication()
        {
            Assert.True(client.IsCurrentReady());
            Assert.True(client.IsReady(Farm.StoreUrl, "generic", "", ""));
            // Nothing is expected to answer on this loopback port, so the readiness check must be
            // false.
            Assert.False(client.IsReady("http://127.0.0.1:9", "generic", "", ""));
            // Reinitialize runs before the identity checks; they still expect the fixture's
            // application, by Id and by reference.
            client.Reinitialize();
            Assert.Equal(farm.Application.Id.ToString(), client.GetCalmebexSAGUID());
            Assert.Same(farm.Application, client.GetCalmebexServiceApplication());
            string debug = client.GetServiceDebug();
            Assert.Equal("Application: CALMEBEX (" + farm.Application.Id + ")", debug);
        }

        [Fact]
        public void FactsAndNeighboursCrossTheWire()
        {
            List<Fact> facts = client.GetFactsForInstance(U(G), U("http://test.example/alice"), U("http://test.example/name"));
            // Removing the xsd:string suffix makes the assertion hold whether or not the fact's
            // text carries that datatype.
            Assert.Equal("http://test.example/name Alice", facts.Single().ToString().Replace("^^http://www.w3.org/2001/XMLSchema#string", ""));

            List<Fact> all = client.GetAllFactsForInstance(U(G), U("http://test.example/alice"));
            // Alice is the subject of three triples: her type, her name and knows-bob.
            Assert.Equal(3, all.Count);
            Assert.Contains(all, f => f.ToString() == "http://test.example/knows http://test.example/bob");

            // "To me" means subjects that point at alice, which is only carol.
            Assert.Equal(new[] { U("http://test.example/carol") }, client.GetAllInstancesRelatedToMe(U(G), U("http://test.example/alice")).ToArray());
            List<IUriNode> from = client.GetAllInstancesRelatedFromMe(U(G), U("http://test.example/alice"));
            // Alice's URI objects are Person and bob; her name literal is excluded. Ordinal
            // sorting makes the order independent of the store's output.
            Assert.Equal(new[] { "http://test.example/Person", "http://test.example/bob" }, from.Select(n => n.Uri.AbsoluteUri).OrderBy(s => s, StringComparer.Ordinal).ToArray());
        }

        [Fact]
        public void AnUnreachableEndpointIsMarkedFailedAndTheErrorRethrown()
        {
            Calmebex.ServiceLibrary.CalmebexService service = SPFarm.Local.Services.GetValue<Calmebex.ServiceLibrary.CalmebexService>();
            CalmebexServiceApplication dead = new CalmebexServiceApplication("unhosted", service, null);
            dead.Update();
            string hostBase = SPIisWebService.BaseAddress;
            // The application is provisioned while the base address points at an unreachable
            // loopback port, so its endpoint listens nowhere. The real address is put back right
            // after.
            SPIisWebService.BaseAddress = "http://127.0.0.1:9";
            dead.Provision();
            SPIisWebService.BaseAddress = hostBase;
            // The proxy is created through the farm's first CalmebexServiceProxy and pointed at
            // the dead application's URI.
            SPServiceApplicationProxy proxy = ((IServiceProxyAdministration)SPFarm.Local.ServiceProxies.OfType<CalmebexServiceProxy>().First())
                .CreateProxy(typeof(CalmebexServiceApplicationProxy), "dead", dead.Uri, null);
            proxy.Provision();
            SPServiceApplicationProxyGroup group = new SPServiceApplicationProxyGroup();
            group.Add(proxy);
            CalmebexClient deadClient = new CalmebexClient(SPServiceContext.GetContext(group, new SPSiteSubscriptionIdentifier(Guid.Empty)));

            // The connection failure is expected to reach the caller as EndpointNotFoundException.
            Assert.Throws<EndpointNotFoundException>(() => deadClient.ListGraphs());
            // LoadBalancer is not public, so it is read by reflection. Its FailedEndpoints must
            // then hold exactly the dead application's single listen URI.
            SPRoundRobinServiceLoadBalancer balancer = (SPRoundRobinServiceLoadBalancer)typeof(CalmebexServiceApplicationProxy)
                .GetProperty("LoadBalancer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(proxy);
            Assert.Equal(new[] { dead.Endpoints.Single().ListenUri }, balancer.FailedEndpoints.ToArray());
            dead.Delete();
        }
    }
}
