/*
 * Holds one shared list of rewriters and applies them in registration order to queries, result
 * sets, graphs or update text, each rewriter receiving the previous one's output. The instance is
 * created on the first getManager call. With no rewriters registered, every overload returns its
 * input unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Parsing.Handlers;
using VDS.RDF.Query;
using VDS.RDF.Update;

namespace Calmebex.ServiceLibrary.Rewriters
{
    class SPARQLRewriterManager
    {

        private List<SPARQLRewriter> mRegisteredRewriters;

        private static SPARQLRewriterManager INSTANCE;



        /// <summary>
        /// Creates the single instance on the first call and returns that same one afterwards.
        /// </summary>
        public static SPARQLRewriterManager getManager()
        {
            if (INSTANCE == null)
            {
                INSTANCE = new SPARQLRewriterManager();
            }

            return INSTANCE;
        }

        private SPARQLRewriterManager()
        {
            mRegisteredRewriters = new List<SPARQLRewriter>();
        }

        public void addRewriter(SPARQLRewriter rewriter)
        {
            mRegisteredRewriters.Add(rewriter);
        }

        public void clearAllRewriters()
        {
            // Once the list is cleared, later fire calls return their input unchanged until a
            // rewriter is added again.
            mRegisteredRewriters.Clear();
        }


        public SparqlQuery fireRewriters(SparqlQuery q)
        {
            var nQuery = q;
            // Each rewriter's result feeds the next, so the registration order decides the
            // outcome.
            foreach (var r in mRegisteredRewriters)
            {
                nQuery = r.rewrite(nQuery);
            }
            return nQuery;
        }

        public SparqlResultSet fireRewriters(SparqlResultSet q)
        {
            var nQuery = q;
            foreach (var r in mRegisteredRewriters)
            {
                nQuery = r.rewrite(nQuery);
            }
            return nQuery;
        }

        public IGraph fireRewriters(IGraph q)
        {
            var nQuery = q;
            foreach (var r in mRegisteredRewriters)
            {
                nQuery = r.rewrite(nQuery);
            }
            return nQuery;
        }

        /// <summary>
        /// The update text is parsed again before each rewriter. Every command is rewritten, and
        /// the rewritten commands follow one another, a line each (Virtuoso reads such a sequence,
        /// and a ';' would end its SQL statement). Text that fails to parse throws.
        /// </summary>
        public string fireRewriters(string command)
        {
            // With no rewriters, the text is returned without being parsed.
            var nQuery = command;
            foreach (var r in mRegisteredRewriters)
            {
                var comms = new SparqlUpdateParser().ParseFromString(nQuery).Commands;
                nQuery = string.Join("\n", comms.Select(comm => r.rewrite(comm)));
            }
            return nQuery;
        }

    }
}
