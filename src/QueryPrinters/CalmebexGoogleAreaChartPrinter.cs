using VDS.RDF.Query;

namespace Calmebex.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// Converts the input into an (invisible) HTML table. Google Web-API is used for visualization..
    /// 
    /// Available commands:
    /// 
    /// 'xAxis': (REQUIRED) The responsible variable for the x axis.
    /// 'yAxis': (REQUIRED) The responsible variable for the y axis.
    /// 'groupBy': Variables to group for ('?x1, ?x2')
    /// 
    /// </summary>
    public class CalmebexGoogleAreaChartPrinter : CalmebexInvisibleTablePrinter
    {
        /// <summary>
        /// The class name is how the chart script finds its hidden table.
        /// </summary>
        public CalmebexGoogleAreaChartPrinter()
            : base("googleareachart", "Google Area Chart", "calmebexSA_table_googleareachart_qp")
        {
            // The "ext:" prefix marks an external script address, not a layouts path.
            mScripts.Add("ext:https://www.google.com/jsapi");
            mScripts.Add("/_layouts/CalmebexServiceApplication/Scripts/CalmebexGoogleChartPrinter.js");
            mHelpUrl = "http://downloads.vendor.example/free/documentation/calmebex_query_printers/CalmebexQueryPrinters.html#GoogleAreaChartQueryPrinter";
        }

        protected override string getHTMLContent(SparqlResultSet resultSet, int maxNumberOfResults, int width, int height)
        {
            string table = base.getHTMLContent(resultSet, maxNumberOfResults, width, height);

            //Add wrapper to table
            table += "<div></div>";
            return table;
        }
    }
}
