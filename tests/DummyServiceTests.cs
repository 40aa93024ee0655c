/*
 * Drives the in-memory dummy implementation of the service interface through its whole surface in
 * one test. It covers SPARQL update and Turtle insert into one named graph, the instance queries
 * over that graph, the fixed readiness and identity answers, loading a Turtle file from the output
 * folder, and a final reinitialize that empties every graph.
 */
using System;
using System.IO;
using System.Linq;
using Calmebex.ServiceLibrary.Services;
using VDS.RDF;
using VDS.RDF.Query;
using Xunit;

namespace Calmebex.Tests
{
    public class DummyServiceTests
    {
        [Fact]
        public void EveryOperationRunsOnItsOwnStore()
        {
            ICalmebexService s = new DummyCalmebexService();
            NodeFactory n = new NodeFactory();
            IUriNode g = n.CreateUriNode(new Uri("http://test.example/dummy")), a = n.CreateUriNode(new Uri("http://test.example/a"));
            s.Sparqlupdate("INSERT DATA { GRAPH <http://test.example/dummy> { <http://test.example/a> <http://test.example/p> <http://test.example/b> . <http://test.example/c> <http://test.example/p> <http://test.example/a> . } }");
            s.Insert("PREFIX t: <http://test.example/>", "t:a t:q \"v\" .", "http://test.example/dummy");

            // The two triples from the update plus the one inserted under the t: prefix give three
            // rows.
            Assert.Equal(3, s.Sparql("SELECT * WHERE { GRAPH <http://test.example/dummy> { ?s ?p ?o } }").Count);
            Assert.Contains(new Uri("http://test.example/dummy"), s.ListGraphs());
            Assert.Equal("http://test.example/p http://test.example/b", s.GetFactsForInstance(g, a, n.CreateUriNode(new Uri("http://test.example/p"))).Single().ToString());
            // The node a has two outgoing facts, p to b and q to the literal; the related-from
            // check below expects only b, so the literal object is not returned as an instance.
            Assert.Equal(2, s.GetAllFactsForInstance(g, a).Count);
            Assert.Equal("http://test.example/c", s.GetAllInstancesRelatedToMe(g, a).Single().Uri.AbsoluteUri);
            Assert.Equal("http://test.example/b", s.GetAllInstancesRelatedFromMe(g, a).Single().Uri.AbsoluteUri);
            Assert.True(s.IsReady("", "", "", "") && s.IsCurrentReady());
            Assert.Equal("qqq", s.GetCalmebexSAGUID());
            Assert.Equal("This is the DummyCalmebexService.", s.GetServiceDebug());

            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ontology.ttl");
            s.LoadGraph(file, "ttl");
            Assert.Contains(new Uri("http://ontology.example/pizza"), s.ListGraphs());
            Assert.Equal(2, s.GetAllFactsForInstance(n.CreateUriNode(new Uri("http://ontology.example/pizza")), n.CreateUriNode(new Uri("http://ontology.example/pizza#Margherita"))).Count);

            s.Reinitialize();
            Assert.Empty(s.ListGraphs());
        }
    }
}
