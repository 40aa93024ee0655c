/*
 * Renders a SPARQL result set as an HTML table: a header of the visible variables, then one row
 * per result, alternating even and odd classes and stopping after maxNumberOfResults rows. A
 * groupBy option merges rows through SparqlResultSetExtended, and merged cells list their values
 * separated by commas. The constructor registers a sorting script, a table script and a
 * stylesheet, and the printer reports additional options.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Calmebex.ServiceLibrary.Tools;
using VDS.RDF;
using VDS.RDF.Query;

namespace Calmebex.ServiceLibrary.QueryPrinters
{
    public class CalmebexTablePrinter : CalmebexQueryPrinter
    {
        public CalmebexTablePrinter()
            : base("table", "Table")
        {
            mScripts.Add("/_layouts/CalmebexServiceApplication/Scripts/jquery.tablesorter.min.js");
            mScripts.Add("/_layouts/CalmebexServiceApplication/Scripts/CalmebexTablePrinter.js");
            mCss.Add("/_layouts/CalmebexServiceApplication/Css/CalmebexTablePrinter.css");
            mHelpUrl = "http://downloads.example/free/documentation/calmebex_query_printers/CalmebexQueryPrinters.html#TableQueryPrinter";
        }

        public override bool HasAdditionalOptions
        {
            get { return true; }
        }

        /// <summary>
        /// Null means no grouping; parseOptions fills it with the groupBy variable names without
        /// '?'.
        /// </summary>
        private string[] mGroupByVariables = null;

        protected override string getHTMLContent(SparqlResultSet resultSet, int maxNumberOfResults, int width, int height)
        {
            if (resultSet.Count == 0)
            {
                return getNoResultsHTML();
            }


            // This needs to run before the decoration check, which skips decorating the raw set
            // when grouping applies.
            parseOptions();


            List<DataRow>[,] decoratedData = null;

            if (Decorator != null && mGroupByVariables == null)
            {
                // Decoration is indexed by the row counter of the set that is actually printed, so
                // merged rows are decorated after merging, below.
                decoratedData = Decorator.decorate(resultSet, null);
            }


            var sb = new StringBuilder();
            sb.Append("<table class=\"calmebexSA_table_qp\">");

            //header
            sb.Append("<thead><tr>");
            // Hidden variables get no header cell, and body rows skip them too, so the columns
            // stay aligned.
            foreach (var v in resultSet.Variables)
            {
                if (VariablesToHide.Contains(v))
                {
                    continue;
                }

                sb.Append("<th>");
                sb.Append(v);
                sb.Append("</th>");
            }

            sb.Append("</tr></thead>");

            sb.Append("<tbody>");
            if (mGroupByVariables != null)
            {
                var sparqlResultSetExtended = new SparqlResultSetExtended(resultSet);
                var newSet = sparqlResultSetExtended.mergeResults(mGroupByVariables);
                // Each merged row is decorated by the first value of each variable.
                if (Decorator != null) decoratedData = Decorator.decorate(newSet.firstValues(), null);
                printContent(newSet, maxNumberOfResults, decoratedData, sb);
            }
            else
            {
                printContent(resultSet, maxNumberOfResults, decoratedData, sb);
            }
            sb.Append("</tbody>");
            sb.Append("</table>");

            return sb.ToString();
        }

        private void parseOptions()
        {
            if (mCommandOptions.ContainsKey("groupBy"))
            {
                // The token rule matches the list printer: "?x ?y.z" gives [x, y.z].
                var variables = new Regex(@"\?[\w.]+").Matches(mCommandOptions["groupBy"]);
                mGroupByVariables = variables.OfType<Match>().Select(x => x.Value.Substring(1)).ToArray();
            }
        }

        private void printContent(SparqlResultSetExtended resultSet, int maxNumberOfResults, List<DataRow>[,] decoratedData, StringBuilder sb)
        {
            
            var counter = 0;
            foreach (var r in resultSet)
            {
                // Rows past maxNumberOfResults are dropped, so 0 or less gives a header with an
                // empty body.
                if (counter >= maxNumberOfResults) break;

                var cssClass = counter % 2 == 0 ? "even" : "odd";
                sb.Append("<tr class=\"" + cssClass + "\">");

                // i also advances for hidden variables, so decoratedData[counter, i] uses the
                // variable's position in the full variable list, not its visible column.
                var i = 0;
                foreach (var v in resultSet.Variables)
                {
                    if (VariablesToHide.Contains(v))
                    {
                        i++;
                        continue;
                    }

                    sb.Append("<td>");
                    // A variable with no values yields an empty cell; otherwise its values are
                    // joined by ", ".
                    var nodes = r[v];
                    var nodePresent = r[v];
                    if (VariableMappings.ContainsKey(v))
                    {
                        nodePresent = r[VariableMappings[v]];
                    }

                    // Each value is paired with the value at the same position of the mapped
                    // variable, or with itself when the mapped variable has fewer values: [a,b]
                    // mapped to [x] prints printNode(a,x) then printNode(b,b).
                    for (var k = 0; k < nodes.Count; k++)
                    {
                        if (k > 0) sb.Append(", ");
                        sb.Append(printNode(v, nodes[k], nodePresent.Count>k?nodePresent[k]:nodes[k], decoratedData != null ? decoratedData[counter, i] : null));
                    }

                    sb.Append("</td>");

                    i++;
                }
                sb.Append("</tr>");
                counter++;
            }
        }

        /// <summary>
        /// This matches the merged overload, except that each cell holds exactly one node, and
        /// empty literals are not skipped as the list printer skips them.
        /// </summary>
        private void printContent(SparqlResultSet resultSet, int maxNumberOfResults, List<DataRow>[,] decoratedData, StringBuilder sb)
        {
            var counter = 0;
            foreach (var r in resultSet.Results)
            {
                if (counter >= maxNumberOfResults) break;

                var cssClass = counter % 2 == 0 ? "even" : "odd";
                sb.Append("<tr class=\"" + cssClass + "\">");

                var i = 0;
                foreach (var v in resultSet.Variables)
                {
                    if (VariablesToHide.Contains(v))
                    {
                        i++;
                        continue;
                    }

                    sb.Append("<td>");
                    var node = r[v];
                    var nodePresent = r[v];
                    if (VariableMappings.ContainsKey(v))
                    {
                        nodePresent = r[VariableMappings[v]];
                    }
                    sb.Append(printNode(v,node, nodePresent, decoratedData != null ? decoratedData[counter, i] : null));
                    sb.Append("</td>");

                    i++;
                }
                sb.Append("</tr>");
                counter++;
            }
        }
    }
}
