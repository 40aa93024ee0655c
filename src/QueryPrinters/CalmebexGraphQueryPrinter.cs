/*
 * Graph printer: the inherited invisible-table markup carries the results, followed by a canvas
 * sized to nine tenths of the requested area. The constructor registers two graph-drawing
 * libraries and a local graph script, and the printer reports no additional options.
 */
using System;
using Calmebex.ServiceLibrary.QueryPrinters;
using VDS.RDF.Query;

namespace Calmebex.ServiceLibrary.QueryPrinters
{
    public class CalmebexGraphQueryPrinter : CalmebexInvisibleTablePrinter
    {
        public CalmebexGraphQueryPrinter() : base("graphprinter", "Graph Printer", "calmebexSA_table_graph_qp")
        {
            mScripts.Add("/_layouts/CalmebexServiceApplication/Scripts/arborjs/arbor.js");
            mScripts.Add("/_layouts/CalmebexServiceApplication/Scripts/arborjs/arbor-tween.js");
            mScripts.Add("/_layouts/CalmebexServiceApplication/Scripts/springy/springy.js");
            mScripts.Add("/_layouts/CalmebexServiceApplication/Scripts/springy/springyui.js");
            mScripts.Add("/_layouts/CalmebexServiceApplication/Scripts/CalmebexGraphPrinter.js");
            mHelpUrl = "http://downloads.example/free/documentation/calmebex_query_printers/CalmebexQueryPrinters.html#GraphQueryPrinter";
        }

        public override bool HasAdditionalOptions
        {
            get { return false; }
        }

        protected override string getHTMLContent(SparqlResultSet resultSet, int maxNumberOfResults, int width, int height)
        {
            if (resultSet.Count == 0)
            {
                // An empty result set gets the shared no-results markup, so no table and no canvas
                // are emitted.
                return getNoResultsHTML();
            }

            // A size of -1 leaves the attribute out; otherwise width/10 is integer division, so
            // 505 gives 505 - 50 = 455.
            var strWidth = width != -1 ? "width=\"" + Math.Floor((double) width - width/10) + "\"" : "";
            var strHeight = height != -1 ? "height=\"" + Math.Floor((double) height - height/10) + "\"" : "";

            var content = base.getHTMLContent(resultSet, maxNumberOfResults, width, height);
            content += "<canvas " + strWidth + " " + strHeight + "></canvas>";

            return content;
        }
    }
}
