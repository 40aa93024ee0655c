/*
 * Tests that build SPARQL result sets in memory, render them through the query printers and check
 * the HTML that comes back. Each test runs on a new instance, so the constructor fixes the culture
 * and installs an SPContext on a test site before every test. Results builds a set from SPARQL
 * results XML and passes it through CalmebexTools.rewriteUnboundVars, the same step the service
 * applies. Raw skips that step. The nested printer and decorator subclasses append each cell's
 * decoration to its printed value, so tests can see which value was decorated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Calmebex.ServiceLibrary.QueryPrinters;
using Calmebex.ServiceLibrary.Tools;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Query;
using Xunit;

namespace Calmebex.Tests
{
    /// <summary>The query printers on result sets made here, as a page uses them.</summary>
    [Collection("farm")]
    public class PrinterTests
    {
        /// <summary>
        /// Base for every IRI written into the test rows.
        /// </summary>
        private const string X = "http://test.example/";

        public PrinterTests(Farm farm)
        {
            // Pinning en-US makes number formatting predictable, so literals such as "1,234,567"
            // and "3.14" can be compared exactly. Tests that switch culture must set it back.
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            // Reuses the farm's web service if it has one, otherwise creates and registers one so
            // the site below has a web application to sit in.
            SPWebService webService = SPFarm.Local.Services.OfType<SPWebService>().FirstOrDefault() ?? new SPWebService("web", SPFarm.Local);
            webService.Update();
            // The printers run under this current web. It is a fresh site for every test instance.
            SPContext.Current = new SPContext(new SPSite(new SPWebApplication("printers", webService), "http://printers.example", "Printers").RootWeb);
        }

        /// <summary>A result set read from SPARQL results XML, as the service hands it to a page.</summary>
        public static SparqlResultSet Results(string[] vars, params string[][] rows)
        {
            // Rows use the cell syntax described in Raw; only the unbound-variable rewrite
            // differs.
            return CalmebexTools.rewriteUnboundVars(Raw(vars, rows));
        }

        /// <summary>The same, with unbound (null) values left unbound.</summary>
        public static SparqlResultSet Raw(string[] vars, params string[][] rows)
        {
            // The head lists one variable element per name, in the order given. That order is the
            // column order the printers see.
            string xml = "<?xml version=\"1.0\"?><sparql xmlns=\"http://www.w3.org/2005/sparql-results#\"><head>" + string.Concat(vars.Select(v => "<variable name=\"" + v + "\"/>")) + "</head><results>";
            foreach (string[] row in rows)
            {
                xml += "<result>";
                for (int i = 0; i < vars.Length; i++)
                {
                    // Each row must have at least as many cells as there are variables. Extra
                    // cells are ignored.
                    string v = row[i];
                    // A null cell writes no binding, so the variable is unbound in that result
                    // rather than empty.
                    if (v == null) continue;
                    // Cell syntax: "<iri>" becomes a URI with the brackets trimmed,
                    // "value^^datatype" becomes a typed literal split at the first "^^", and
                    // anything else becomes a plain literal. Values go into the XML unescaped, so
                    // cells must not hold markup characters. Example: "83" + Int gives a literal
                    // with text 83 and the XSD integer datatype.
                    string binding = v.StartsWith("<") ? "<uri>" + v.Trim('<', '>') + "</uri>"
                        : v.Contains("^^") ? "<literal datatype=\"" + v.Substring(v.IndexOf("^^") + 2) + "\">" + v.Substring(0, v.IndexOf("^^")) + "</literal>"
                        : "<literal>" + v + "</literal>";
                    xml += "<binding name=\"" + vars[i] + "\">" + binding + "</binding>";
                }
                xml += "</result>";
            }
            SparqlResultSet set = new SparqlResultSet();
            // The results and sparql elements are closed here, after all rows have been appended,
            // and the whole string is parsed into the set through a ResultSetHandler.
            new SparqlXmlParser().Load(new VDS.RDF.Parsing.Handlers.ResultSetHandler(set), new StringReader(xml + "</results></sparql>"));
            return set;
        }

        /// <summary>
        /// Suffixes appended to a cell value to give it an XSD integer or decimal datatype in Raw.
        /// </summary>
        private const string Int = "^^http://www.w3.org/2001/XMLSchema#integer";
        private const string Dec = "^^http://www.w3.org/2001/XMLSchema#decimal";

        /// <summary>
        /// Overrides nothing, so it carries the table printer's ID. That lets the registry test
        /// register a second printer under the same ID.
        /// </summary>
        private class SecondTable : CalmebexTablePrinter { }

        /// <summary>Decorates a node with a row holding its text.</summary>
        private class Echo : Calmebex.ServiceLibrary.QueryDecorators.CalmebexQueryDecorator
        {
            /// <summary>
            /// The base constructor takes a map from variable name to option text; every named
            /// variable gets empty options.
            /// </summary>
            public Echo(params string[] vars) : base(vars.ToDictionary(v => v, v => "")) { }
            /// <summary>
            /// Returns a one-column, one-row table holding the literal's text. The cast means only
            /// variables bound to literals can be decorated this way.
            /// </summary>
            protected override List<System.Data.DataRow> decorate(string var, INode n, Dictionary<string, string> options)
            {
                System.Data.DataTable t = new System.Data.DataTable();
                t.Columns.Add("v");
                return new List<System.Data.DataRow> { t.Rows.Add(((ILiteralNode)n).Value) };
            }
        }

        /// <summary>Printers that show each cell's decoration after its value.</summary>
        private class DecoratedTable : CalmebexTablePrinter
        {
            protected override string printNode(string var, INode dataNode, INode showNode, List<System.Data.DataRow> decoratedData)
            {
                // decoratedData is null for cells of variables the decorator does not cover, so
                // only decorated cells get the bracketed first value, for example "a[a]".
                return base.printNode(var, dataNode, showNode, decoratedData) + (decoratedData == null ? "" : "[" + decoratedData[0][0] + "]");
            }
        }

        private class DecoratedList : CalmebexListPrinter
        {
            protected override string printNode(string var, INode dataNode, INode showNode, List<System.Data.DataRow> decoratedData)
            {
                return base.printNode(var, dataNode, showNode, decoratedData) + (decoratedData == null ? "" : "[" + decoratedData[0][0] + "]");
            }
        }

        [Fact]
        public void RegistryKeepsTheFirstPrinterOfAnIdAndHandsOutFreshInstances()
        {
            // Registration order matters: the table printer and SecondTable share the ID "table",
            // and the first one registered must win.
            CalmebexQueryPrinter.addQueryPrinter(new CalmebexTablePrinter());
            CalmebexQueryPrinter.addQueryPrinter(new SecondTable());
            CalmebexQueryPrinter.addQueryPrinter(new CalmebexListPrinter());
            // The registry returns an instance of the first registered type, and a new object on
            // each call (checked by NotSame). An unknown ID yields null.
            CalmebexQueryPrinter table = CalmebexQueryPrinter.getQueryPrinter("table");
            Assert.IsType<CalmebexTablePrinter>(table);
            Assert.NotSame(table, CalmebexQueryPrinter.getQueryPrinter("table"));
            Assert.Null(CalmebexQueryPrinter.getQueryPrinter("nothing"));
            // foreachQueryPrinter joins the delegate's results for every registered printer, so
            // the IDs appear as "table;" and "list;".
            string ids = CalmebexQueryPrinter.foreachQueryPrinter(p => p.ID + ";");
            Assert.Contains("table;", ids);
            Assert.Contains("list;", ids);
        }

        [Fact]
        public void OptionsLinesBecomeCommandOptions()
        {
            CalmebexTablePrinter p = new CalmebexTablePrinter();
            // Only lines starting with "!" count, after trimming, so the comment and plain lines
            // are dropped. The value ends at the next "=", which is why "!a=b=c" yields "b".
            // "!empty=" keeps its key with an empty value.
            p.Options = "!groupBy=?s\n# a comment\n  !a=b=c  \nplain line\n!empty=";
            Assert.Equal(new Dictionary<string, string> { { "groupBy", "?s" }, { "a", "b" }, { "empty", "" } }, p.CommandOptions);
            // A key given twice is refused with ArgumentException rather than overwritten.
            Assert.Throws<ArgumentException>(() => p.Options = "!a=1\n!a=2");
            // Null options clear every parsed option.
            p.Options = null;
            Assert.Empty(p.CommandOptions);
        }

        [Fact]
        public void HtmlIsWrappedAndAnEmptyResultSaysSo()
        {
            CalmebexTablePrinter p = new CalmebexTablePrinter { Options = "!x=\"1\"\n!y=2" };
            // Width and height go straight into the wrapper's attributes. A set with a variable
            // but no rows prints the "No results." span.
            string html = p.getHTML(Results(new[] { "s" }), 300, 200);
            // The options attribute holds the option lines joined with no separator, with quotes
            // escaped as &quot;.
            Assert.Equal("<div class=\"calmebexSA_query\" width=\"300\" height=\"200\" options=\"!x=&quot;1&quot;!y=2\"><span class=\"calmebex_sparql_webpart_no_results\">No results.</span></div>", html);
        }

        [Fact]
        public void TableFormatsLiteralsLinksMappingsAndHiddenColumns()
        {
            // Hidden variables lose both header and cells. The mapping takes city's link text from
            // label. VariablesToSend makes person's link carry "who;" plus the IRI in a data
            // attribute with an onclick handler.
            CalmebexTablePrinter p = new CalmebexTablePrinter
            {
                VariablesToHide = new List<string> { "hidden" },
                VariableMappings = new Dictionary<string, string> { { "city", "label" } },
                VariablesToSend = new Dictionary<string, string> { { "person", "who" } },
            };
            SparqlResultSet rs = Results(new[] { "person", "city", "label", "n", "d", "plain", "hidden" },
                new[] { "<" + X + "people#Ada_Lovelace>", "<" + X + "New_York%2C_NY>", "The Big Apple", "1234567" + Int, "3.14159" + Dec, "42", "secret" });
            string html = p.getHTML(rs);
            Assert.Contains("<th>person</th><th>city</th><th>label</th><th>n</th><th>d</th><th>plain</th></tr>", html);
            Assert.DoesNotContain("secret", html);
            // The integer gets group separators, the decimal is cut to two places, and even the
            // untyped "42" is printed as a number with two decimals.
            Assert.Contains("<td>1,234,567</td><td>3.14</td><td>42.00</td>", html);
            // A decimal literal's dot is read as a decimal point whatever the server's culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            Assert.Contains("<td>1,234,567</td><td>3.14</td><td>42.00</td>", p.getHTML(rs));
            // Restores the culture so the later asserts and the rest of the test see en-US again.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            // The IRI stays percent-encoded in the href. The text is the mapped label.
            Assert.Contains("<a href=\"" + X + "New_York%2C_NY\" >The Big Apple</a>", html);
            Assert.Contains("<a data=\"who;" + X + "people#Ada_Lovelace\" onclick=", html);
            // An IRI without a mapping shows its local part after "#" with underscores turned into
            // spaces: "people#Ada_Lovelace" prints as "Ada Lovelace".
            Assert.Contains(">Ada Lovelace</a>", html);
        }

        [Fact]
        public void TableGroupByMergesValuesOfTheOtherColumns()
        {
            CalmebexTablePrinter p = new CalmebexTablePrinter { Options = "!groupBy=?s" };
            SparqlResultSet rs = Results(new[] { "s", "tag" }, new[] { "b", "x" }, new[] { "a", "y" }, new[] { "a", "z" }, new[] { "a", "y" });
            string html = p.getHTML(rs);
            // Groups come out sorted by the key ("a" before "b"), and rows alternate even and odd
            // starting with even. The other columns merge distinct values in the order first seen:
            // "y", "z", "y" gives "y, z".
            Assert.Contains("<tbody><tr class=\"even\"><td>a</td><td>y, z</td></tr><tr class=\"odd\"><td>b</td><td>x</td></tr></tbody>", html);

            // Each merged row keeps the decoration of its own values.
            string decorated = new DecoratedTable { Options = "!groupBy=?s", Decorator = new Echo("s") }.getHTML(rs);
            Assert.Contains("<tbody><tr class=\"even\"><td>a[a]</td><td>y, z</td></tr><tr class=\"odd\"><td>b[b]</td><td>x</td></tr></tbody>", decorated);

            // Decoration covers every variable even where the first row leaves the OPTIONAL ?s unbound.
            Graph g = new Graph();
            // r1 has a tag but no ?s, while r2 has both. Ordering by ?tag puts the unbound ?s in
            // the first row.
            g.LoadFromString("<" + X + "r1> <" + X + "tag> \"x\" . <" + X + "r2> <" + X + "tag> \"y\" . <" + X + "r2> <" + X + "s> \"a\" .");
            // Queried directly rather than through Results, so ?s stays unbound in row 0 instead
            // of being rewritten.
            rs = (SparqlResultSet)new VDS.RDF.Query.LeviathanQueryProcessor(new VDS.RDF.Query.Datasets.InMemoryDataset(g)).ProcessQuery(new SparqlQueryParser().ParseFromString("SELECT ?s ?tag WHERE { ?r <" + X + "tag> ?tag OPTIONAL { ?r <" + X + "s> ?s } } ORDER BY ?tag"));
            // The result is indexed [row, column]; column 1 is ?tag. Both rows must be decorated
            // even though row 0's ?s is unbound.
            List<System.Data.DataRow>[,] cells = new Echo("tag").decorate(rs, null);
            Assert.Equal("x", cells[0, 1][0][0]);
            Assert.Equal("y", cells[1, 1][0][0]);
        }

        [Fact]
        public void ListShowsOrHidesVariableNamesAndGroups()
        {
            // The variable "empty" holds an empty literal, and the asserted items end right after
            // "two", so it is not printed.
            SparqlResultSet rs = Results(new[] { "s", "p", "empty" }, new[] { "one", "two", "" });
            // By default the first variable prints as its bare value. Later ones print as name and
            // value, separated by &nbsp;.
            Assert.Contains("<li class=\"even\">one&nbsp;<span class=\"calmebex_qp_list_variable\">p</span>: two</li>", new CalmebexListPrinter().getHTML(rs));
            // The option value "TRUE" is honoured just like "true" below.
            Assert.Contains("<li class=\"even\"><span class=\"calmebex_qp_list_variable\">s</span>: one&nbsp;<span class=\"calmebex_qp_list_variable\">p</span>: two</li>", new CalmebexListPrinter { Options = "!ShowFirstVariable=TRUE" }.getHTML(rs));
            Assert.Contains("<li class=\"even\">one&nbsp;two</li>", new CalmebexListPrinter { Options = "!HideAllVariables=true" }.getHTML(rs));
            string grouped = new CalmebexListPrinter { Options = "!groupBy=?s" }.getHTML(Results(new[] { "s", "p" }, new[] { "one", "two" }, new[] { "one", "three" }));
            // A grouped list joins the merged values of a variable with ", &nbsp;".
            Assert.Contains("<li class=\"even\">one&nbsp;<span class=\"calmebex_qp_list_variable\">p</span>: two, &nbsp;three</li>", grouped);
            // Rows arrive as two, one, one, but groups are sorted, so "one" comes first as even
            // and "two" follows as odd.
            string decorated = new DecoratedList { Options = "!groupBy=?s", Decorator = new Echo("s") }.getHTML(Results(new[] { "s", "p" }, new[] { "two", "x" }, new[] { "one", "y" }, new[] { "one", "z" }));
            Assert.Contains("<li class=\"even\">one[one]&nbsp;", decorated);
            Assert.Contains("<li class=\"odd\">two[two]&nbsp;", decorated);
        }

        [Fact]
        public void ChartPrintersEmitAHiddenTypedTable()
        {
            SparqlResultSet rs = Results(new[] { "country", "name", "population" }, new[] { "<" + X + "Ger_many>", "Germany", "83" + Int });
            // One printer of every chart kind; the next line pins the registry ID of each, in the
            // same order.
            CalmebexQueryPrinter[] printers = { new CalmebexGoogleAreaChartPrinter(), new CalmebexGoogleBarChartPrinter(), new CalmebexGoogleColumnChartPrinter(), new CalmebexGoogleGeoChartPrinter(), new CalmebexGoogleLineChartPrinter(), new CalmebexGooglePieChartPrinter(), new CalmebexGoogleScatterChartPrinter(), new CalmebexGoogleMapsPrinter(), new CalmebexGraphQueryPrinter() };
            Assert.Equal(new[] { "googleareachart", "googlebarchart", "googlecolumnchart", "googlegeochart", "googlelinechart", "googlepiechart", "googlescatterchart", "map", "graphprinter" }, printers.Select(p => p.ID).ToArray());
            foreach (CalmebexQueryPrinter p in printers)
            {
                string html = p.getHTML(rs, 500, 100);
                // Every chart printer emits the same hidden table. Its headers are typed uri,
                // string and number (an integer literal counts as a number), and its IRI cell is a
                // link whose text has underscores turned into spaces.
                Assert.Contains("style=\"display:none\"><thead><tr><th datatype=\"uri\">country</th><th datatype=\"string\">name</th><th datatype=\"number\">population</th></tr></thead><tbody><tr class=\"even\"><td><a href=\"" + X + "Ger_many\">Ger many</a></td><td>Germany</td><td>83</td></tr></tbody></table>", html);
            }
            // The graph printer appends a canvas of 450 by 90 for a 500 by 100 request, nine
            // tenths of each size.
            Assert.EndsWith("</table><canvas width=\"450\" height=\"90\"></canvas></div>", new CalmebexGraphQueryPrinter().getHTML(rs, 500, 100));
        }

        [Fact]
        public void ChartsPivotRowsByTheAxes()
        {
            SparqlResultSet rs = Results(new[] { "year", "quarter", "region", "sales" },
                new[] { "2021", "Q1", "north east", "1" + Int }, new[] { "2020", "Q1", "north east", "2" + Int },
                new[] { "2020", "Q1", "<" + X + "south>", "3" + Int }, new[] { "2021", "Q1", "<" + X + "south>", "4" + Int });
            // The x axis joins ?year and ?quarter, the y axis supplies the cell values, and each
            // distinct ?region becomes its own column.
            CalmebexGoogleColumnChartPrinter p = new CalmebexGoogleColumnChartPrinter { Options = "!xAxis=?year, ?quarter\n!yAxis=?sales\n!groupBy=?region" };
            string html = p.getHTML(rs);
            // The x column is named __xvar__. Group names become column names with spaces as
            // underscores ("north east" gives "north_east"), and an IRI group uses its last
            // segment ("south").
            Assert.Contains("<th datatype=\"string\">__xvar__</th><th datatype=\"number\">north_east</th><th datatype=\"number\">south</th>", html);
            // X labels join the axis values with "/" and rows sort by label, so 2020/Q1 comes
            // before 2021/Q1 although the input listed 2021 first.
            Assert.Contains("<tr class=\"even\"><td>2020/Q1</td><td>2</td><td>3</td></tr><tr class=\"odd\"><td>2021/Q1</td><td>1</td><td>4</td></tr>", html);

            // A row whose axis or group is unbound (an OPTIONAL that did not match) is still pivoted.
            html = new CalmebexGoogleColumnChartPrinter { Options = "!xAxis=?year\n!yAxis=?sales\n!groupBy=?region" }.getHTML(Raw(new[] { "year", "region", "sales" }, new[] { "2020", "north", "2" + Int }, new[] { "2020", null, "5" + Int }, new[] { null, "north", "7" + Int }));
            // The row with no year has an empty x label, sorts first and fills only the north
            // column with 7. The 2020 row with no region puts 5 in the third column, which stands
            // for the unbound group.
            Assert.Contains("<tbody><tr class=\"even\"><td></td><td>7</td><td></td></tr><tr class=\"odd\"><td>2020</td><td>2</td><td>5</td></tr></tbody>", html);
        }
    }
}
