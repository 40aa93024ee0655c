/*
 * Renders a SPARQL result set as an HTML list with one li per result row, alternating even and odd
 * classes and stopping after maxNumberOfResults rows. A groupBy option merges rows by those
 * variables through SparqlResultSetExtended, so a variable may hold several values, joined by
 * commas. Otherwise the plain set is printed. Decoration, when a Decorator exists, is computed
 * from whichever set is printed and looked up by row counter and variable index.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mime;
using System.Text;
using System.Text.RegularExpressions;
using Calmebex.ServiceLibrary.Tools;
using VDS.RDF;
using VDS.RDF.Query;

namespace Calmebex.ServiceLibrary.QueryPrinters
{
    public class CalmebexListPrinter : CalmebexQueryPrinter
    {
        public bool ShowFirstVariable
        {
            // True only when the ShowFirstVariable option equals "true", ignoring case; otherwise
            // the first shown variable is printed without its label.
            get { return mCommandOptions.ContainsKey("ShowFirstVariable") && mCommandOptions["ShowFirstVariable"].ToLower() == "true"; }
        }

        public bool HideAllVariables
        {
            // When true, no variable gets a label, the first included.
            get { return mCommandOptions.ContainsKey("HideAllVariables") && mCommandOptions["HideAllVariables"].ToLower() == "true"; }
        }

        /// <summary>
        /// Null means no grouping; otherwise it holds the names, without '?', of the variables that
        /// rows are merged by.
        /// </summary>
        private string[] mGroupByVariables = null;

        public CalmebexListPrinter() : base("list", "List")
        {
            mCss.Add("/_layouts/CalmebexServiceApplication/Css/CalmebexListPrinter.css");
            mHelpUrl = "http://downloads.example/free/documentation/calmebex_query_printers/CalmebexQueryPrinters.html#ListQueryPrinter";
        }

        private void parseOptions()
        {
            if (mCommandOptions.ContainsKey("groupBy"))
            {
                // Each ?name token may contain letters, digits, underscores and dots, and the '?'
                // is dropped: "?city ?a.b, x" gives [city, a.b], and words without '?' are
                // ignored.
                var variables = new Regex(@"\?[\w.]+").Matches(mCommandOptions["groupBy"]);
                mGroupByVariables = variables.OfType<Match>().Select(x => x.Value.Substring(1)).ToArray();
            }
        }

        protected override string getHTMLContent(SparqlResultSet resultSet, int maxNumberOfResults, int width, int height)
        {
            if (resultSet.Count == 0)
            {
                return getNoResultsHTML();
            }

            // This must run before the decoration check below, which reads mGroupByVariables.
            parseOptions();


            var sb = new StringBuilder();
            sb.Append("<ul class=\"calmebexSA_list_qp\">");

            List<DataRow>[,] decoratedData = null;

            if (Decorator != null && mGroupByVariables == null)
            {
                // Decoration is indexed by [row, column] of whichever set gets printed, so merged
                // rows are decorated after merging, below.
                decoratedData = Decorator.decorate(resultSet, null);
            }

            if (mGroupByVariables != null)
            {
                var sparqlResultSetExtended = new SparqlResultSetExtended(resultSet);
                var newSet = sparqlResultSetExtended.mergeResults(mGroupByVariables);
                // Each merged row is decorated by the first value of each variable.
                if (Decorator != null) decoratedData = Decorator.decorate(newSet.firstValues(), null);
                printContent(newSet, maxNumberOfResults, sb, decoratedData);
            }
            else
            {
                printContent(resultSet, maxNumberOfResults, sb, decoratedData);
            }


            sb.Append("</ul>");
            return sb.ToString();
        }

        private void printContent(SparqlResultSetExtended resultSet, int maxNumberOfResults, StringBuilder sb, List<DataRow>[,] decoratedData)
        {
            // counter counts printed rows and indexes the first dimension of decoratedData; a
            // maxNumberOfResults of 0 or less prints an empty list.
            var counter = 0;
            foreach (var r in resultSet)
            {
                if (counter >= maxNumberOfResults) break;

                var cssClass = counter % 2 == 0 ? "even" : "odd";
                sb.Append("<li class=\"" + cssClass + "\">");
                var first = true;
                // i counts every variable, hidden or skipped ones too, so it stays aligned with
                // the decoration column; the same count makes '&nbsp;' precede a value whenever
                // any variable comes before it, even a hidden one.
                var i = 0;
                foreach (var v in resultSet.Variables)
                {
                    if (VariablesToHide.Contains(v))
                    {
                        i++;
                        continue;
                    }

                    var displayVar = HideAllVariables ? "" : "<span class=\"calmebex_qp_list_variable\">" + v + "</span>: ";


                    // The label is dropped for the first variable that is not hidden, even when
                    // that variable's value is then skipped as empty.
                    if (first && !ShowFirstVariable)
                    {
                        displayVar = "";
                        first = false;
                    }
                    var nodes = r[v];

                    // Only the first value is tested, so a merged variable whose first value is an
                    // empty literal is skipped entirely.
                    if (nodes.Count > 0 && nodes[0] is LiteralNode && ((LiteralNode) nodes[0]).Value == "")
                    {
                        i++;
                        continue;
                    }

                    for (var k = 0; k < nodes.Count; k++)
                    {
                        var realNode = nodes[k];
                        // A mapped variable passes the k-th value of its target variable to
                        // printNode, falling back to its own k-th value when the target has fewer
                        // values: values [a,b] with a target holding [x] give the pairs (a,x) and
                        // (b,b).
                        if (VariableMappings.ContainsKey(v))
                        {
                            var nodePresent = r[VariableMappings[v]];
                            realNode = nodePresent.Count > k ? nodePresent[k] : nodes[k];
                        }
                        if (k > 0) sb.Append(", ");

                        var injectedContent = printNode(v, nodes[k], realNode, decoratedData != null ? decoratedData[counter, i] : null);

                        // The label comes only before the first value; later values follow ", ".
                        sb.Append((i > 0 ? "&nbsp;" : "") + (k == 0 ? displayVar : "") + injectedContent);
                    }


                    i++;
                }
                sb.Append("</li>");
                counter++;
            }
        }
        /// <summary>
        /// This uses the same layout as the merged overload, but each variable holds one node, so
        /// nothing is comma-joined and the mapped variable's node is used directly.
        /// </summary>
        private void printContent(SparqlResultSet resultSet, int maxNumberOfResults, StringBuilder sb, List<DataRow>[,] decoratedData)
        {
            var counter = 0;
            foreach (var r in resultSet.Results)
            {
                if (counter >= maxNumberOfResults) break;

                var cssClass = counter % 2 == 0 ? "even" : "odd";
                sb.Append("<li class=\"" + cssClass + "\">");
                var first = true;
                var i = 0;
                foreach (var v in resultSet.Variables)
                {
                    if (VariablesToHide.Contains(v))
                    {
                        i++;
                        continue;
                    }

                    var displayVar = HideAllVariables ? "" : "<span class=\"calmebex_qp_list_variable\">" + v + "</span>: ";


                    if (first && !ShowFirstVariable)
                    {
                        displayVar = "";
                        first = false;
                    }

                    var node = r[v];

                    if (node is LiteralNode && ((LiteralNode) node).Value == "")
                    {
                        i++;
                        continue;
                    }


                    var realNode = r[v];
                    if (VariableMappings.ContainsKey(v))
                    {
                        realNode = r[VariableMappings[v]];
                    }

                    var injectedContent = printNode(v, node, realNode, decoratedData != null ? decoratedData[counter, i] : null);

                    sb.Append((i > 0 ? "&nbsp;" : "") + displayVar + injectedContent);


                    i++;
                }
                sb.Append("</li>");
                counter++;
            }
        }
    }
}
