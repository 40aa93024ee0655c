/*
 * WCF service that executes SPARQL queries, updates and RDF loads against a configured triple
 * store through dotNetRDF storage interfaces. On its first use, initialize reads the store's URL,
 * type, user and password for the service application and builds a manager through getManager,
 * which also resets the shared SPARQL rewriter chain for that store type. Queries are parsed,
 * rewritten, run with a 30-second limit and then post-processed; graph results are flattened into
 * S/P/O rows so that every call returns a result set. Fact holds a predicate/value pair, and
 * CalmebexHostFactory builds the WCF host with claims authentication and the RDF serializer on
 * each endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using VDS.RDF.Storage;
using VDS.RDF.Parsing;
using VDS.RDF;
using VDS.RDF.Writing;
using System.IO;
using VDS.RDF.Query;
using System.ServiceModel.Web;
using Calmebex.ServiceLibrary.Tools;
using Calmebex.ServiceLibrary.Drivers;
using System.ServiceModel.Activation;
using VDS.RDF.Storage.Management;
using VDS.RDF.Update;
using Calmebex.ServiceLibrary.Rewriters.Virtuoso;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Utilities;

namespace Calmebex.ServiceLibrary.Services
{
     public class CalmebexService : ICalmebexService
    {
        /// <summary>
        /// These connection settings are always filled together, by initialize or by
        /// initializeForTesting; IsCurrentReady uses them to open a second connection.
        /// </summary>
        private Uri mTriplestoreUrl;
        private String mType;
        private String mUser;
        private String mPass;

        /// <summary>
        /// All three fields refer to the same manager object, viewed through different interfaces.
        /// </summary>
        private IStorageProvider mStorageProvider;
        private IQueryableStorage mQueryableStorage;
        private IUpdateableStorage mUpdateableStorage;
        private SPIisWebServiceApplication mCalmebexServiceApplication;
        /// <summary>
        /// Set only as the last step of initialize, so a failure partway leaves it false and the
        /// next call tries again.
        /// </summary>
        bool initialized = false;

        public CalmebexService()
        {
            this.initialized = false;
            this.mCalmebexServiceApplication = null;
        }

        public CalmebexService(CalmebexServiceApplication sa)
        {
            this.initialized = false;
            this.mCalmebexServiceApplication = sa;
        }

        protected void initialize()
        {

            if (initialized)
            	return;

            // With no application given to the constructor, the application serving the current
            // request is used and cached, so later calls and GetCalmebexSAGUID refer to the same
            // one.
            if (this.mCalmebexServiceApplication == null) this.mCalmebexServiceApplication = SPIisWebServiceApplication.Current;
            String triplestoreURL = SPARQLSettingsStorage.getTriplestoreURL(this.mCalmebexServiceApplication);
            String triplestoreType = SPARQLSettingsStorage.getTriplestoreType(this.mCalmebexServiceApplication);
            String triplestoreUser = SPARQLSettingsStorage.getTriplestoreUser(this.mCalmebexServiceApplication);
            String triplestorePass = SPARQLSettingsStorage.getTriplestorePass(this.mCalmebexServiceApplication);
            
            IUpdateableStorage manager = getManager(triplestoreType, triplestoreURL, triplestoreUser, triplestorePass);
            mStorageProvider = manager;
            mQueryableStorage = manager;
            mUpdateableStorage = manager;
            // A malformed or relative URL throws here, before initialized is set, so every later
            // call re-reads the settings and fails the same way.
            mTriplestoreUrl = new Uri(triplestoreURL);
            mType = triplestoreType;
            mUser = triplestoreUser;
            mPass = triplestorePass;
            initialized = true;

        }

        /// <summary>
        /// Sets the process-wide rewriter chain for the store type, unless only a readiness check
        /// asks (setRewriters false).
        /// </summary>
        private IUpdateableStorage getManager(String triplestoreType, String url, String user, String pass, bool setRewriters = true)
        {
            // Type names are matched case-insensitively; a null, empty or "generic" type selects
            // the generic manager, and for example "Virtuoso" lowers to "virtuoso" and takes the
            // third branch. Any other value throws NotImplementedException.
            if (triplestoreType == null || triplestoreType.Equals("") || triplestoreType.ToLower().Equals("generic"))
            {
                if (setRewriters) Calmebex.ServiceLibrary.Rewriters.SPARQLRewriterManager.getManager().clearAllRewriters();
                return new GenericManager(url);

            }
            if (triplestoreType.ToLower().Equals("tsc"))
            {
                if (setRewriters) Calmebex.ServiceLibrary.Rewriters.SPARQLRewriterManager.getManager().clearAllRewriters();
                return new TSCManager(url, user, pass);

            }
            if (triplestoreType.ToLower().Equals("virtuoso"))
            {
                // The chain is cleared before the Virtuoso rewriter is added, so repeated
                // initialization never stacks duplicate rewriters.
                if (setRewriters) Calmebex.ServiceLibrary.Rewriters.SPARQLRewriterManager.getManager().clearAllRewriters();
                if (setRewriters) Calmebex.ServiceLibrary.Rewriters.SPARQLRewriterManager.getManager().addRewriter(new VirtuosoRewriter());
                return new CalmebexVirtuosoManager(url, user, pass);

            }
            throw new NotImplementedException();
        }

        /// <summary>
        /// The returned text uses only format arguments 1 and 3, giving "Application: &lt;display
        /// name&gt; (&lt;Id&gt;)". The claim lookup still needs a current WCF security context.
        /// </summary>
        public string GetServiceDebug()
        {
            initialize();

            string username = SPClaimProviderManager.Local.GetUserIdentifierEncodedClaim(ServiceSecurityContext.Current.PrimaryIdentity);
            string userDetails = SPClaimProviderManager.Local.ConvertClaimToIdentifier(username);
            return String.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Application: {1} ({3})",
                userDetails,
                this.mCalmebexServiceApplication.DisplayName, this.mCalmebexServiceApplication.GetType().Name, this.mCalmebexServiceApplication.Id, OperationContext.Current.IncomingMessageProperties["OriginalHttpRequestUri"]);

        }

        void ICalmebexService.Reinitialize()
        {
            // Clearing the flag forces initialize to read the stored settings again, so changes to
            // the store configuration take effect.
            this.initialized = false;
            initialize();
        }

        SparqlResultSet ICalmebexService.Sparql(string sparqlQueryText)
        {
            initialize();
            
            //Parse query, and apply all rewriter
            SparqlQuery q = new VDS.RDF.Parsing.SparqlQueryParser().ParseFromString(sparqlQueryText);
            // After rewriting, the query object is turned back into text with ToString, and that
            // text is what the store executes.
            q = Calmebex.ServiceLibrary.Rewriters.SPARQLRewriterManager.getManager().fireRewriters(q);
            
            //A little magic to make this call run async with timeout
            object res = CalmebexTools.RunAsync<object>(new TimeSpan(0, 0, 30), () => mQueryableStorage.Query(q.ToString()));


            //Check the result
            //Result is SPARQL result set if the query was a SELECT query, otherwise it's a 
            //graph result from a DESCRIBE or CONSTRUCT query
            if(res is SparqlResultSet)
            {
                // Only variable-binding results go through the rewriters a second time; boolean
                // results skip that step, but both kinds pass through rewriteUnboundVars.
                SparqlResultSet sprq_res = (SparqlResultSet)res;
                if (sprq_res.ResultsType == SparqlResultsType.VariableBindings)
                    sprq_res = Calmebex.ServiceLibrary.Rewriters.SPARQLRewriterManager.getManager().fireRewriters(sprq_res);
                return CalmebexTools.rewriteUnboundVars(sprq_res);
            } else if(res is Graph)
            {
                Graph g = (Graph)res;
                // Loading an XML results document that has a head and no rows gives the empty set
                // its three variables S, P and O; each triple is then added as one row, so a graph
                // with 2 triples becomes a result set with 2 rows.
                SparqlResultSet sprq_res = new SparqlResultSet();
                ISparqlResultsHandler handler = new VDS.RDF.Parsing.Handlers.ResultSetHandler(sprq_res);
                new SparqlXmlParser().Load(handler, new StringReader(
    @"<?xml version=""1.0""?>
<sparql xmlns=""http://www.w3.org/2005/sparql-results#"">

  <head>
    <variable name=""S""/>
    <variable name=""P""/>
    <variable name=""O""/>
  </head>
  <results>
</results>
</sparql>"));
                foreach(Triple t in g.Triples)
                    {
                        VDS.RDF.Query.Algebra.Set resultset = new VDS.RDF.Query.Algebra.Set();
                        resultset.Add("S", t.Subject);
                        resultset.Add("P", t.Predicate);
                        resultset.Add("O", t.Object);
                        sprq_res.Results.Add(resultset.ToSparqlResult());
                    }
                return sprq_res;
            } else
            {
                // Any other result, including null, is rejected.
                throw new Exception("Did not get a SPARQL Result Set as expected");
            }

        }

        List<Uri> ICalmebexService.ListGraphs()
        {
            initialize();
            List<Uri> graphs = new List<Uri>();
            // The graph URIs are copied into a new list.
            foreach (Uri u in mStorageProvider.ListGraphs())
            {
                graphs.Add(u);
            }
            return graphs;
        }

        void ICalmebexService.Sparqlupdate(string commandText)
        {
            initialize();
            // The update text passes through the same rewriter chain that queries use before it is
            // sent.
            commandText = Calmebex.ServiceLibrary.Rewriters.SPARQLRewriterManager.getManager().fireRewriters(commandText);
            mUpdateableStorage.Update(commandText); 
        }

        void ICalmebexService.Insert(string prefixes, string triples, string graph)
        {
            initialize();
            mUpdateableStorage.Update(prefixes + " INSERT DATA { GRAPH <" + graph + "> { " + triples + " } } ");


        }

        void ICalmebexService.LoadGraph(String path, String language)
        {
            initialize();
            Graph g = new Graph();
            IRdfReader r;
            // The accepted names are "ttl", "ntriple", "n3" and "rdf/xml", compared
            // case-insensitively. Any other name makes the method guess the parser from the first
            // 10 KB of the file.
            if (language.ToLower().Equals("ttl"))
            {
                r = new TurtleParser();
            } else if (language.ToLower().Equals("ntriple"))
            {
                r = new NTriplesParser();

            } else if (language.ToLower().Equals("n3"))
            {
                r = new Notation3Parser();

            }
            else if (language.ToLower().Equals("rdf/xml"))
            {
                r = new RdfXmlParser();

            }
            else
            {
                using (StreamReader filereader = new StreamReader(path))
                {
                    char[] buffer = new char[10 * 1024];
                    filereader.ReadBlock(buffer, 0, 10 * 1024);
                    String sample = new String(buffer);
                    r = VDS.RDF.Parsing.StringParser.GetParser(sample);
                    if (r == null)
                        throw new Exception("A suitable parser for '" + path + "' could not be detected.");

                }

            }

            


            r.Load(g, path);
            
            String baseURI;
            // When the document declares no base URI, a unique generated one is used, so each such
            // import lands in its own graph.
            if (g.BaseUri != null && !g.BaseUri.Equals(""))
            {
                baseURI = g.BaseUri.AbsoluteUri;

            } else
            {
                baseURI = "http://ontology.example/calmebex/importedOntology_" + new System.Xml.UniqueId().ToString();
                
            }
            // The graph's BaseUri names the target graph that SaveGraph writes into.
            g.BaseUri = new Uri(baseURI);
            //Prepare graph
            mUpdateableStorage.Update("DROP SILENT GRAPH <" + baseURI + ">");
            mUpdateableStorage.Update("CREATE SILENT GRAPH <" + baseURI + ">");
            mUpdateableStorage.SaveGraph(g);
        }

        /// <summary>
        /// Does not call initialize, so the result is null until initialize has run; callers call
        /// initialize first.
        /// </summary>
        protected  IUpdateableStorage getUpdatableStorage()
        {
            return mUpdateableStorage;
        }

        string ICalmebexService.GetCalmebexSAGUID()
        {
            initialize();
            return mCalmebexServiceApplication.Id.ToString();
        }

        List<Fact> ICalmebexService.GetFactsForInstance(IUriNode graph, IUriNode instance, IUriNode predicate)
        {
            List<Fact> facts = new List<Fact>();
            // Does not call initialize itself, because Sparql does; the query therefore also goes
            // through the rewriters and the timeout. Each row becomes a Fact paired with the
            // predicate that was passed in.
            String query = "SELECT ?o FROM <" + graph.Uri + "> WHERE { <" + instance.Uri + "> <" + predicate.Uri + "> ?o . }";
            SparqlResultSet rs = ((ICalmebexService)this).Sparql(query);
            foreach(SparqlResult sr in rs) {
                INode value = sr["o"];
          
                facts.Add(new Fact(predicate, value));
            }
            return facts;

        }


        List<Fact> ICalmebexService.GetAllFactsForInstance(IUriNode graph, IUriNode instance)
        {
            List<Fact> facts = new List<Fact>();
            String query = "SELECT ?p ?o FROM <" + graph.Uri + "> WHERE { <" + instance.Uri + "> ?p ?o . }";
            SparqlResultSet rs = ((ICalmebexService)this).Sparql(query);
            foreach (SparqlResult sr in rs)
            {
                // Predicates in RDF are always URIs, so this cast holds for results returned by
                // the store.
                UriNode property = (UriNode)sr["p"];
                INode value = sr["o"];
          
                facts.Add(new Fact(property, value));
            }
            return facts;

        }

        List<IUriNode> ICalmebexService.GetAllInstancesRelatedToMe(IUriNode graph, IUriNode instance)
        {
            List<IUriNode> facts = new List<IUriNode>();
            // The isURI filter keeps blank-node subjects out, so every row can be cast to UriNode.
            String query = "SELECT ?s FROM <" + graph.Uri + "> WHERE { ?s ?p <" + instance.Uri + "> . FILTER (isURI(?s)) }";
            SparqlResultSet rs = ((ICalmebexService)this).Sparql(query);
            foreach (SparqlResult sr in rs)
            {
                UriNode subject = (UriNode)sr["s"];
                facts.Add(subject);
            }
            return facts;

        }

        List<IUriNode> ICalmebexService.GetAllInstancesRelatedFromMe(IUriNode graph, IUriNode instance)
        {
            List<IUriNode> facts = new List<IUriNode>();
            // The filter removes literal and blank-node objects, which leaves only values that can
            // be cast to UriNode.
            String query = "SELECT ?o FROM <" + graph.Uri + "> WHERE { <" + instance.Uri + "> ?p ?o . FILTER (isURI(?o)) }";
            SparqlResultSet rs = ((ICalmebexService)this).Sparql(query);
            foreach (SparqlResult sr in rs)
            {
                UriNode subject = (UriNode)sr["o"];
                facts.Add(subject);
            }
            return facts;

        }




        Boolean ICalmebexService.IsCurrentReady()
        {
            initialize();
            // Instead of reusing the existing connection, a new manager is built from the stored
            // settings for the check.
            return ((ICalmebexService)this).IsReady(mTriplestoreUrl.OriginalString, mType, mUser, mPass);

        }

        Boolean ICalmebexService.IsReady(String url, String triplestoreType, String user, String pass)
        {
            // Passing false leaves the shared rewriter chain unchanged during a readiness check;
            // the temporary manager is disposed once IsReady has been read.
            using (IUpdateableStorage manager = getManager(triplestoreType, url, user, pass, false))
                return manager.IsReady;

        }

        public void initializeForTesting(String triplestoreType)
        {
            // The defaults are a localhost URL and empty credentials.
            this.initializeForTesting(triplestoreType, "http://localhost", "", "");
        }

        public void initializeForTesting(String triplestoreType, String url, String user, String pass)
        {
            // Skips the SharePoint settings lookup but still resets the rewriter chain, and marks
            // the service as initialized so later calls do not read the stored settings.
            IUpdateableStorage manager = getManager(triplestoreType, url, user, pass);
            mStorageProvider = manager;
            mQueryableStorage = manager;
            mUpdateableStorage = manager;
            mTriplestoreUrl = new Uri(url);
            mType = triplestoreType;
            mUser = user;
            mPass = pass;
            initialized = true;
        }
    }


    /// <summary>
    /// Both properties are private, so ToString, which gives "predicate value", is the only public
    /// view of a Fact.
    /// </summary>
    [Serializable]
    public class Fact
    {
        public Fact(IUriNode uri, INode value)
        {
            this.Predicate = uri;
            this.Value = value;
        }

        private IUriNode mPredicate;

        private IUriNode Predicate
        {
            get { return this.mPredicate; }
            set { this.mPredicate = value; }
        }
        private INode mValue;

        private INode Value
        {
            get { return this.mValue; }
            set { this.mValue = value; }
        }

        public override string ToString()
        {
            return Predicate.ToString() + " " + Value.ToString();
        }
    }


    sealed class CalmebexHostFactory: ServiceHostFactory
    {
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            // The constructor string is resolved to a service type, and an unknown name throws
            // because throwOnError is true. The host is then set up for claims authentication, and
            // the RDF serializer behavior is added to each of its endpoints.
            ServiceHostBase shb = base.CreateServiceHost(Type.GetType(constructorString, true), baseAddresses);
            SPServiceHostOperations.Configure(shb, SPServiceAuthenticationMode.Claims);
            foreach (System.ServiceModel.Description.ServiceEndpoint endpoint in shb.Description.Endpoints) RdfWireSerializerBehavior.applyTo(endpoint);
            return shb;
        }
    }
}
