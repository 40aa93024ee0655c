/*
 * Keeps all data in one in-memory dotNetRDF TripleStore that initialize creates on first use and
 * that Reinitialize replaces with an empty one. Queries and updates are written to the console and
 * run directly against that store. The fact and instance lookups fill parameterized SELECT queries
 * and run them through the Sparql method, which performs the lazy initialization for them. The
 * readiness checks return true without contacting anything.
 */
using System;
using System.Collections.Generic;
using VDS.RDF.Update;
using VDS.RDF.Parsing;
using VDS.RDF;
using VDS.RDF.Query;
using System.Web.Hosting;

namespace Calmebex.ServiceLibrary.Services {
    public class DummyCalmebexService : ICalmebexService {

        /// <summary>
        /// Null until initialize runs.
        /// </summary>
        private TripleStore mTripleStore;
        /// <summary>
        /// Guards initialize; clearing it makes the next initialize build a fresh, empty store.
        /// </summary>
        private bool mInitialized;

        public DummyCalmebexService() {
            this.mInitialized = false;
        }


        /// <summary>
        /// Starts uninitialized like the parameterless constructor; the store is built on first
        /// use.
        /// </summary>
        public DummyCalmebexService(CalmebexServiceApplication sa) {
            this.mInitialized = false;
        }

        /// <summary>
        /// Idempotent: after the first call it returns at once and keeps the existing store.
        /// </summary>
        protected void initialize() {
            if (mInitialized) {
                return;
            }
            mTripleStore = new TripleStore();
            mInitialized = true;
        }

        #region ICalmebexService Members

        public string GetServiceDebug() {
            this.initialize();
            return "This is the DummyCalmebexService.";
        }

        /// <summary>
        /// Drops every loaded graph by forcing a new, empty store.
        /// </summary>
        void ICalmebexService.Reinitialize() {
            mInitialized = false;
            this.initialize();
        }

        SparqlResultSet ICalmebexService.Sparql(string sparqlQueryText) {
            this.initialize();
            Console.WriteLine("DUMMY-query: " + sparqlQueryText);
            // Each call wraps the current store in a new dataset and processor; a CONSTRUCT or
            // DESCRIBE gives a graph rather than a result set and ends in the exception below.
            object resultObject = new LeviathanQueryProcessor(new VDS.RDF.Query.Datasets.InMemoryDataset(mTripleStore)).ProcessQuery(new SparqlQueryParser().ParseFromString(sparqlQueryText));
            if (resultObject is VDS.RDF.Query.SparqlResultSet)
            {
                return (SparqlResultSet)resultObject;
            }
            else
            {
                throw new System.Exception("Did not get a SPARQL Result Set as expected");
            }
        }

        List<Uri> ICalmebexService.ListGraphs() {
            this.initialize();

            List<Uri> result = new List<Uri>();
            foreach (IGraph g in mTripleStore.Graphs) {
                // A graph without a URI name, such as the default graph, adds a null entry, so the
                // list keeps one entry per graph.
                result.Add(g.Name is IUriNode ? ((IUriNode)g.Name).Uri : null);
            }
            return result;
        }

        void ICalmebexService.Sparqlupdate(string commandText) {
            this.initialize();
            Console.WriteLine("DUMMY-update: " + commandText);
            mTripleStore.ExecuteUpdate(commandText);
        }

        void ICalmebexService.Insert(string prefixes, string triples, string graph) {
            this.initialize(); 
            // Example: graph "g" and triples "<a> <b> <c> ." give prefixes followed by INSERT DATA
            // { GRAPH <g> { <a> <b> <c> . } }.
            string query = prefixes + " INSERT DATA { GRAPH <" + graph + "> { " + triples + " } }";
            Console.WriteLine("DUMMY-update: " + query);
            
            mTripleStore.ExecuteUpdate(query);
        }

        void ICalmebexService.LoadGraph(string path, string language)
        {
            this.initialize();
            Console.WriteLine("DUMMY-load: " + path);
            // As before dotNetRDF 3, the loaded graph is named by its base URI (the file's @base,
            // else the file's own URI).
            Graph g = new Graph();
            // The file is loaded into an unnamed graph first because the name comes from the base
            // URI that loading sets.
            g.LoadFromFile(path);
            Graph named = new Graph(new UriNode(g.BaseUri));
            named.Merge(g);
            // Passing true merges the triples into any graph of the same name already in the
            // store.
            mTripleStore.Add(named, true);
        }

        string ICalmebexService.GetCalmebexSAGUID() {
            initialize();
            return "qqq";
        }

        /// <summary>
        /// Does not initialize itself; the Sparql call below does.
        /// </summary>
        List<Fact> ICalmebexService.GetFactsForInstance(IUriNode graph, IUriNode instance, IUriNode predicate) {
            List<Fact> returnList = new List<Fact>();

            SparqlParameterizedString query = new SparqlParameterizedString("SELECT ?o FROM @graph WHERE { @instance @predicate ?o . }");
            query.SetUri("graph", graph.Uri);
            query.SetUri("instance", instance.Uri);
            query.SetUri("predicate", predicate.Uri);
            // Sparql is an explicit interface member, so it is reached through a cast to the
            // interface.
            SparqlResultSet results = ((ICalmebexService)this).Sparql(query.ToString());

            foreach (SparqlResult r in results) {
                INode value = r["o"];
                returnList.Add(new Fact(predicate, value));
            }

            return returnList;
        }

        List<Fact> ICalmebexService.GetAllFactsForInstance(IUriNode graph, IUriNode instance) {
            List<Fact> returnList = new List<Fact>();

            SparqlParameterizedString query = new SparqlParameterizedString("SELECT ?p ?o FROM @graph WHERE { @instance ?p ?o . }");
            query.SetUri("graph", graph.Uri);
            query.SetUri("instance", instance.Uri);
            SparqlResultSet results = ((ICalmebexService)this).Sparql(query.ToString());

            foreach (SparqlResult r in results) {
                // The cast assumes every ?p value is a URI node, as RDF predicates are IRIs.
                UriNode predNode = (UriNode)r["p"];
                
                INode valueNode = r["o"];
                returnList.Add(new Fact(predNode, valueNode));
            }

            return returnList;
        }

        List<IUriNode> ICalmebexService.GetAllInstancesRelatedToMe(IUriNode graph, IUriNode instance) {
            List<IUriNode> returnList = new List<IUriNode>();

            // isURI keeps only URI subjects, so the cast below holds for every row.
            SparqlParameterizedString query = new SparqlParameterizedString("SELECT ?s FROM @graph WHERE { ?s ?p @instance . FILTER (isURI(?s)) }");
            query.SetUri("graph", graph.Uri);
            query.SetUri("instance", instance.Uri);
            SparqlResultSet results = ((ICalmebexService)this).Sparql(query.ToString());

            foreach (SparqlResult r in results) {
                UriNode node = (UriNode)r["s"];
                returnList.Add(node);
            }

            return returnList;
        }


        List<IUriNode> ICalmebexService.GetAllInstancesRelatedFromMe(IUriNode graph, IUriNode instance) {
            List<IUriNode> returnList = new List<IUriNode>();

            SparqlParameterizedString query = new SparqlParameterizedString("SELECT ?o FROM @graph WHERE { @instance ?p ?o . FILTER (isURI(?o)) }");
            query.SetUri("graph", graph.Uri);
            query.SetUri("instance", instance.Uri);
            SparqlResultSet results = ((ICalmebexService)this).Sparql(query.ToString());

            foreach (SparqlResult r in results) {
                UriNode node = (UriNode)r["o"];
                returnList.Add(node);
            }
            return returnList;
        }



        /// <summary>
        /// All arguments are ignored.
        /// </summary>
        bool ICalmebexService.IsReady(string url, string type, string user, string pass) {
            return true;
        }

        bool ICalmebexService.IsCurrentReady() {
            return true;
        }

        #endregion

        /// <summary>
        /// The type argument is not read; this only makes sure the store exists.
        /// </summary>
        public void initializeForTesting(string type)
        {
            this.initialize();
        }
    }
}
