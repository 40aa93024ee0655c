/*
 * Bar chart printer: the inherited invisible-table markup carries the result data, and an empty
 * div follows it. The constructor registers an external loader script and then the shared chart
 * script.
 */
using Calmebex.ServiceLibrary.QueryPrinters;
using VDS.RDF.Query;

namespace Calmebex.ServiceLibrary.QueryPrinters
{
    public class CalmebexGoogleBarChartPrinter : CalmebexInvisibleTablePrinter
    {
        public CalmebexGoogleBarChartPrinter() : base("googlebarchart", "Google Bar Chart", "calmebexSA_table_googlebarchart_qp")
        {
            mScripts.Add("ext:https://www.google.com/jsapi");
            mScripts.Add("/_layouts/CalmebexServiceApplication/Scripts/CalmebexGoogleChartPrinter.js");
            mHelpUrl = "http://downloads.example/free/documentation/calmebex_query_printers/CalmebexQueryPrinters.html#GoogleBarChartQueryPrinter";
        }

        protected override string getHTMLContent(SparqlResultSet resultSet, int maxNumberOfResults, int width, int height)
        {
            var content = base.getHTMLContent(resultSet, maxNumberOfResults, width, height);
            // The div is added even for an empty result set, because this printer makes no
            // empty-result check, unlike the graph printer.
            content += "<div></div>";
            return content;
        }
    }
}
