/*
 * Map printer: the inherited invisible-table markup carries the result data, and an empty div
 * follows it. The constructor registers the external maps script and then a local maps script.
 */
using Calmebex.ServiceLibrary.QueryPrinters;
using VDS.RDF.Query;

namespace Calmebex.ServiceLibrary.QueryPrinters
{
    public class CalmebexGoogleMapsPrinter : CalmebexInvisibleTablePrinter
    {
        public CalmebexGoogleMapsPrinter() : base("map", "Google Map", "calmebexSA_table_googlemaps_qp")
        {
            mScripts.Add("ext:https://maps.googleapis.com/maps/api/js?v=3.exp&sensor=false");
            mScripts.Add("/_layouts/CalmebexServiceApplication/Scripts/CalmebexGoogleMapsPrinter.js");
            mHelpUrl = "http://downloads.example/free/documentation/calmebex_query_printers/CalmebexQueryPrinters.html#GoogleMapsQueryPrinter";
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
