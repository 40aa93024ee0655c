/*
 * Writes a query result as a table hidden with display:none, whose header cells carry a datatype
 * attribute that client-side script can read. When both the xAxis and yAxis options are present,
 * the result set is first rewritten by GooglePrinterRewriter, grouped by the groupBy variables or,
 * without that option, by the x-axis variables. getTypeProposals gives each variable a datatype
 * from the first bound value it finds, and the rows then show literals as encoded text and URIs as
 * links. Subclasses pass the table's CSS class to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using VDS.RDF.Query;
using VDS.RDF;
using Calmebex.ServiceLibrary.Tools;
using Calmebex.ServiceLibrary.Rewriters;
namespace Calmebex.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// Converts the input into an (invisible) HTML table. HTML, CSS and JavaScript for doing something of the table should exist.
    /// </summary>
    public abstract class CalmebexInvisibleTablePrinter : CalmebexQueryPrinter
    {
        /// <summary>
        /// The class of the table.
        /// </summary>
        protected string className;
        protected CalmebexInvisibleTablePrinter(String id, String name, String className)
            : base(id, name)
        {
            this.className = className;
        }

        protected override string getHTMLContent(SparqlResultSet resultSet, int maxNumberOfResults, int width, int height)
        {
            // The empty check runs on the incoming set, before any rewriting.
            if (resultSet.Count == 0)
            {
                return getNoResultsHTML();
            }

            if (CommandOptions.ContainsKey("xAxis") && CommandOptions.ContainsKey("yAxis"))
            {
                // Comma-separated variable lists are trimmed, so "?a, ?b" gives ["?a", "?b"];
                // yAxis stays one untrimmed string.
                string[] xAxis = CommandOptions["xAxis"].Split(',').Select(x => x.Trim()).ToArray();
                string yAxis = CommandOptions["yAxis"];
                // Without a groupBy option, the rows are grouped by the x-axis variables.
                string[] groupBy = xAxis;

                if (CommandOptions.ContainsKey("groupBy"))
                {
                    groupBy = CommandOptions["groupBy"].Split(',').Select(x => x.Trim()).ToArray();
                }
                GooglePrinterRewriter rewriter = new GooglePrinterRewriter(groupBy, xAxis, yAxis);
                resultSet = rewriter.rewrite(resultSet);
            }


            StringBuilder sb = new StringBuilder();

            sb.Append("<table class=\"" + className + "\" style=\"display:none\">");

            /// Put out the head of the table.
            sb.Append("<thead><tr>");

            // Types come from the rewritten set, and every variable receives an entry, so the
            // lookup below always finds a key.
            Dictionary<string, string> checkTypes = getTypeProposals(resultSet, "number");

            foreach (String key in resultSet.Variables)
            {
                sb.Append("<th datatype=\"" + checkTypes[key] + "\">");
                sb.Append(HttpUtility.HtmlEncode(CalmebexTools.decodeAsAlphanumeric(key)));
                sb.Append("</th>");
            }
            sb.Append("</tr></thead>");

            /// Put out content rows.
            sb.Append("<tbody>");
            int i = 0;
            // i limits the rows to maxNumberOfResults and picks the alternating even/odd class.
            foreach (SparqlResult row in resultSet.Results)
            {
                if (i >= maxNumberOfResults)
                {
                    break;
                }
                String cssClass = (i % 2 == 0 ? "even" : "odd");
                i++;
                sb.Append("<tr class=\"" + cssClass + "\">");

                foreach (string key in resultSet.Variables)
                {
                    sb.Append("<td>");
                    // An unbound value, or a node that is neither a literal nor a URI, leaves the
                    // cell empty.
                    if (row.HasBoundValue(key))
                    {
                        INode n = row[key];
                        if (n is ILiteralNode)
                        {
                            ILiteralNode l = (ILiteralNode)n;
                            sb.Append(HttpUtility.HtmlEncode(l.Value));
                        }
                        else if (n is IUriNode)
                        {
                            IUriNode u = (IUriNode)n;
                            // The link keeps the full URI; its text is the local name from
                            // guessLocalName, with underscores turned into spaces and percent
                            // escapes decoded.
                            sb.Append("<a href=\"" + HttpUtility.HtmlAttributeEncode(u.Uri.AbsoluteUri) + "\">" + HttpUtility.HtmlEncode(Uri.UnescapeDataString(CalmebexTools.guessLocalName(u.Uri).Replace("_", " "))) + "</a>");
                        }
                    }
                    sb.Append("</td>");
                }
                sb.Append("</tr>");
            }
            sb.Append("</tbody>");
            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns a map of VariableName => datatype for the data given in a result set. 
        /// 
        /// Default for no evidences is "number"
        /// </summary>
        /// <param name="result">The result set to be checked.</param>
        /// <param name="defaultType">The type as a default.</param>
        /// <returns>A map of VariableName => datatype</returns>
        public static Dictionary<String, String> getTypeProposals(SparqlResultSet result, String defaultType)
        {
            // neededMaps lets the scan stop once every variable has a type.
            int neededMaps = result.Variables.Count();
            int i = 0;
            Dictionary<String, String> processedTypes = new Dictionary<String, String>();
            // The post-increment check lets rows with i from 0 to 20 through, so at most 21 rows
            // are examined; the first bound value of each variable fixes its type.
            foreach (SparqlResult row in result.Results)
            {
                /// Check 20 lines.
                if (i++ > 20)
                {
                    break;
                }

                foreach (string key in result.Variables)
                {
                    if (processedTypes.ContainsKey(key))
                    {
                        continue;
                    }

                    /// Check if not bound.
                    if (!row.HasBoundValue(key))
                    {
                        continue;
                    }
                    // A URI node gives "uri", and a literal without a datatype gives "string".
                    if (row[key] is UriNode)
                    {
                        processedTypes.Add(key, "uri");
                        continue;
                    }
                    if (row[key] is LiteralNode)
                    {
                        LiteralNode literal = (LiteralNode)row[key];
                        if (literal.DataType == null)
                        {
                            processedTypes.Add(key, "string");
                            continue;
                        }

                        /// @see XMLChart.js > detectDataType
                        if (
                            literal.DataType.AbsoluteUri.Equals("http://www.w3.org/2001/XMLSchema#integer") ||
                            literal.DataType.AbsoluteUri.Equals("http://www.w3.org/2001/XMLSchema#double") ||
                            literal.DataType.AbsoluteUri.Equals("http://www.w3.org/2001/XMLSchema#float") ||
                            literal.DataType.AbsoluteUri.Equals("http://www.w3.org/2001/XMLSchema#int") ||
                            literal.DataType.AbsoluteUri.Equals("http://www.w3.org/2001/XMLSchema#decimal")
                        )
                        {
                            // The XML Schema numeric types integer, double, float, int and decimal
                            // map to "number"; xsd:string gives "string", anyURI gives "uri", and
                            // any other datatype falls back to "string".
                            processedTypes.Add(key, "number"); continue;
                        }
                        else if (literal.DataType.AbsoluteUri.Equals("http://www.w3.org/2001/XMLSchema#string"))
                        {
                            processedTypes.Add(key, "string"); continue;
                        }
                        else if (literal.DataType.AbsoluteUri.Equals("http://www.w3.org/2001/XMLSchema#anyURI"))
                        {
                            processedTypes.Add(key, "uri"); continue;
                        }
                        else
                        {
                            processedTypes.Add(key, "string"); continue;
                        }


                    }
                    // A blank node gives "string".
                    if (row[key] is BlankNode)
                    {
                        processedTypes.Add(key, "string");
                        continue;
                    }
                }
                if (processedTypes.Count == neededMaps)
                {
                    break;
                }
            }

            // Variables never bound in the scanned rows get defaultType; getHTMLContent passes
            // "number".
            foreach (string key in result.Variables)
            {
                if (!processedTypes.ContainsKey(key))
                {
                    processedTypes.Add(key, defaultType);
                }
            }
            return processedTypes;
        }
    }
}
