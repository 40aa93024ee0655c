/*
 * Unit tests for the helper library, none of them needing a SharePoint farm. They cover an
 * insertion-ordered dictionary, sorting and merging of SPARQL result rows, literal and name
 * helpers, tokenizers, and parsing SPARQL results by content type. They also cover RunAsync
 * timeouts, JSON and tree nodes for terms, facet categories, script registration on a page, rights
 * checks, and license serialization. Result sets come from PrinterTests.Results, where a value
 * with a "^^" suffix appears to become a typed literal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.UI;
using Calmebex.ServiceLibrary;
using Calmebex.ServiceLibrary.Data;
using Calmebex.ServiceLibrary.Data.Dynatree;
using Calmebex.ServiceLibrary.Tools;
using Newtonsoft.Json;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Query;
using Xunit;

namespace Calmebex.Tests
{
    public class ToolsTests
    {
        /// <summary>
        /// Appended to a value in a result row to type it as an xsd:integer literal. The tests
        /// still read back the bare number, such as "2".
        /// </summary>
        private const string Int = "^^http://www.w3.org/2001/XMLSchema#integer";

        [Fact]
        public void OrderedDictionaryKeepsInsertionOrder()
        {
            OrderedDictionary<string, int> d = new OrderedDictionary<string, int> { { "b", 2 }, { "a", 1 } };
            // Starting from b,a, inserting at index 1 gives b,c,a. Setting a new key through the
            // indexer then appends z at the end.
            d.Insert(1, "c", 3);
            d["z"] = 26;
            Assert.Equal(new[] { "b", "c", "a", "z" }, d.Keys.ToArray());
            Assert.Equal(new[] { 2, 3, 1, 26 }, d.Values.ToArray());
            Assert.Equal(2, d.IndexOf("a"));
            // An int argument on a string-keyed dictionary selects by position, so index 1 yields
            // c's value, 3.
            Assert.Equal(3, d[1]);
            Assert.Equal("c", d.GetItem(1).Key);
            d.RemoveAt(0);
            Assert.Equal(new[] { "c", "a", "z" }, d.Select(p => p.Key).ToArray());
            // A key that already exists is rejected on Insert. An index past the end throws and
            // adds nothing, as the ContainsKey check confirms.
            Assert.Throws<ArgumentException>(() => d.Insert(0, "a", 9));
            Assert.Throws<ArgumentOutOfRangeException>(() => d.Insert(9, "x", 1));
            Assert.False(d.ContainsKey("x"));
            System.Collections.Specialized.IOrderedDictionary plain = d;
            // The non-generic enumerator walks the same order, so after RemoveAt(0) it starts at
            // c.
            System.Collections.IDictionaryEnumerator e = plain.GetEnumerator();
            Assert.True(e.MoveNext());
            Assert.Equal("c", e.Key);
        }

        [Fact]
        public void ExtendedResultsSortMergeAndMergeByColumn()
        {
            // The rows (b,1), (a,2), (a,3), (a,2) hold a duplicate pair for a.
            SparqlResultSet rs = PrinterTests.Results(new[] { "s", "v" }, new[] { "b", "1" + Int }, new[] { "a", "2" + Int }, new[] { "a", "3" + Int }, new[] { "a", "2" + Int });
            SparqlResultSetExtended sorted = new SparqlResultSetExtended(rs).sortResults(new[] { "s" });
            Assert.Equal(new[] { "a", "a", "a", "b" }, sorted.Select(r => ((ILiteralNode)r.First("s")).Value).ToArray());

            SparqlResultSetExtended merged = new SparqlResultSetExtended(rs).mergeResults(new[] { "s" });
            // Merging on s leaves one row per subject. The first row holds v values 2 and 3, so
            // the duplicate 2 is collapsed.
            Assert.Equal(2, merged.Count());
            Assert.Equal(new[] { "2", "3" }, merged.First["v"].Select(n => ((ILiteralNode)n).Value).OrderBy(x => x).ToArray());
            Assert.Null(merged.First.First("missing"));

            SparqlResultSetExtended byColumn = new SparqlResultSetExtended(rs);
            byColumn.sortResults("s", new[] { "v" });
            // The merged v values come out as 2,3 without re-sorting, so they keep the order from
            // the preceding sort on v.
            SparqlResultSetExtended column = byColumn.mergeResultsForColumn("s");
            Assert.Equal(new[] { "a", "b" }, column.Select(r => ((ILiteralNode)r.First("s")).Value).ToArray());
            Assert.Equal(new[] { "2", "3" }, column.First["v"].Select(n => ((ILiteralNode)n).Value).ToArray());
        }

        [Fact]
        public void LiteralAndTextHelpers()
        {
            string raw = "a\\ b\t\"c\"\n'd'\r\b\f";
            // Backslash, tab, double and single quotes, newline, carriage return, backspace and
            // form feed each become a backslash escape.
            Assert.Equal("a\\\\ b\\t\\\"c\\\"\\n\\'d\\'\\r\\b\\f", CalmebexTools.escapeLiteral(raw));
            Assert.Equal(raw, CalmebexTools.unescapeLiteral(CalmebexTools.escapeLiteral(raw)));
            // Escaping doubles the backslashes, so the "\n" and "\t" in a Windows path survive the
            // round trip instead of turning into control characters.
            Assert.Equal("C:\\new\\tools", CalmebexTools.unescapeLiteral(CalmebexTools.escapeLiteral("C:\\new\\tools")));
            NodeFactory f = new NodeFactory();
            Assert.True(CalmebexTools.isNumericLiteral(f.CreateLiteralNode("2.5", new Uri(XmlSpecsHelper.XmlSchemaDataTypeDouble))));
            Assert.False(CalmebexTools.isIntegerLiteral(f.CreateLiteralNode("2.5", new Uri(XmlSpecsHelper.XmlSchemaDataTypeDouble))));
            // A numeric check accepts typed and untyped numbers, but the integer check needs an
            // integer datatype, so plain "7" fails it.
            Assert.True(CalmebexTools.isIntegerLiteral(f.CreateLiteralNode("7", new Uri(XmlSpecsHelper.XmlSchemaDataTypeInt))));
            Assert.True(CalmebexTools.isNumericLiteral(f.CreateLiteralNode("7")));
            Assert.False(CalmebexTools.isNumericLiteral(f.CreateLiteralNode("seven")));
            Assert.False(CalmebexTools.isIntegerLiteral(f.CreateLiteralNode("7")));

            // A space becomes "_", and other non-alphanumeric characters become "_0x", their hex
            // code and "_": "-" is 2D and the euro sign 20AC.
            Assert.Equal("a_b_0x2D_c_0x20AC_", CalmebexTools.encodeAsAlphanumeric("a b-c\u20ac"));
            // Decoding turns the hex escapes back but leaves a plain "_", so the space returns as
            // an underscore.
            Assert.Equal("a_b-c\u20ac", CalmebexTools.decodeAsAlphanumeric("a_b_0x2D_c_0x20AC_"));
            Assert.Equal("Person", CalmebexTools.guessLocalName(new Uri("http://x.example/a/b#Person")));
            Assert.Equal("b", CalmebexTools.guessLocalName(new Uri("http://x.example/a/b")));
            // The fragment wins first, then the last path segment. A URI ending in "/" is returned
            // whole, and rdf:type maps to "is a".
            Assert.Equal("http://x.example/a/", CalmebexTools.guessLocalName(new Uri("http://x.example/a/")));
            Assert.Equal("is a", CalmebexTools.guessLocalName(new Uri("http://www.w3.org/1999/02/22-rdf-syntax-ns#type")));
            Assert.Equal(new[] { "a", "b=c" }, CalmebexTools.splitOnFirstEquation("a=b=c"));
            // Without "=", the second part is the empty string.
            Assert.Equal(new[] { "abc", "" }, CalmebexTools.splitOnFirstEquation("abc"));
            Assert.Equal("<a>\r\n  <b />\r\n</a>", CalmebexTools.PrintXML("<a><b/></a>").Replace(Environment.NewLine, "\r\n"));
            // Output is indented by two spaces, and input that does not parse as XML gives an
            // empty string.
            Assert.Equal("", CalmebexTools.PrintXML("<a>"));
            Assert.Equal("b", "aXb".Replace("ax", "", StringComparison.OrdinalIgnoreCase));
            Assert.Equal(new[] { "a", "b" }, new WhiteSpaceTokenizer().tokenize(" a \t b ").ToArray());
            // Apostrophes, quotes and "&" split tokens and are dropped.
            Assert.Equal(new[] { "it", "s", "x" }, new SpecialCharsTokenizer().tokenize("it's \"x\"&").ToArray());
            Assert.Equal(-1, new Comparer2<int>((a, b) => a - b).Compare(1, 2));
        }

        [Fact]
        public void QueryAndResultHelpers()
        {
            string limited = CalmebexTools.setLimitToSPARQLQuery("SELECT * WHERE { ?s ?p ?o } LIMIT 100", 5);
            Assert.Contains("LIMIT 5", limited);
            // An existing LIMIT is replaced, not appended.
            Assert.DoesNotContain("100", limited);

            // The content type picks the parser, and a charset parameter does not stop JSON from
            // being recognised.
            object parsed = CalmebexTools.parseSPARQLResult("{ \"head\": { \"vars\": [\"x\"] }, \"results\": { \"bindings\": [ { \"x\": { \"type\": \"literal\", \"value\": \"v\" } } ] } }", "application/sparql-results+json; charset=utf-8");
            Assert.Equal("v", ((ILiteralNode)((SparqlResultSet)parsed)[0]["x"]).Value);
            Assert.Equal(1, ((SparqlResultSet)CalmebexTools.parseSPARQLResult("?x\n\"v\"\n", "text/tab-separated-values")).Count);
            Assert.Equal(1, ((SparqlResultSet)CalmebexTools.parseSPARQLResult("x\r\nv\r\n", "text/csv")).Count);
            Graph g = (Graph)CalmebexTools.parseSPARQLResult("<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"><rdf:Description rdf:about=\"http://x.example/s\"><rdf:type rdf:resource=\"http://x.example/C\"/></rdf:Description></rdf:RDF>", "application/rdf+xml");
            Assert.Equal(1, g.Triples.Count);
            // An unknown content type throws exactly Exception, not a subclass, since
            // Assert.Throws checks the exact type.
            Assert.Throws<Exception>(() => CalmebexTools.parseSPARQLResult("", "text/html"));

            SparqlResultSet rows = CalmebexTools.convertGraphToSparqlResultSet(g);
            // A graph becomes one row per triple with variables S, P and O.
            Assert.Equal(new[] { "S", "P", "O" }, rows.Variables.ToArray());
            Assert.Equal("http://x.example/C", ((IUriNode)rows[0]["O"]).Uri.AbsoluteUri);

            Assert.Equal(42, CalmebexTools.RunAsync(TimeSpan.FromSeconds(5), () => 42));
            // The delegate's own exception type reaches the caller.
            Assert.Throws<InvalidOperationException>(() => CalmebexTools.RunAsync<int>(TimeSpan.FromSeconds(5), () => { throw new InvalidOperationException(); }));
            // A 50 ms limit on a two-second sleep ends in TimeoutException.
            Assert.Throws<TimeoutException>(() => CalmebexTools.RunAsync(TimeSpan.FromMilliseconds(50), () => { System.Threading.Thread.Sleep(2000); return 0; }));
        }

        [Fact]
        public void TermDataAndTreeNodes()
        {
            MatchingTerm m = new MatchingTerm("Pizza", Guid.Empty, "MMS");
            m.addAltLabel("Pie");
            m.setDescription("food");
            m.setTermURI("http://x.example/Pizza");
            // Fields serialize under their underscored names in this order, with an empty Guid
            // written as zeros.
            Assert.Equal("{\"_preferredLabel\":\"Pizza\",\"_altLabels\":[\"Pie\"],\"_description\":\"food\",\"_termGuid\":\"00000000-0000-0000-0000-000000000000\",\"_termStoreName\":\"MMS\",\"_termURI\":\"http://x.example/Pizza\"}", JsonConvert.SerializeObject(m));
            // The constructor takes the term set, group, description, parents and synonyms, but
            // the JSON order differs.
            Assert.Equal("{\"_parents\":[\"p\"],\"_synonyms\":[],\"_description\":\"d\",\"_termset\":\"t\",\"_group\":\"g\"}", JsonConvert.SerializeObject(new TermTooltipData("t", "g", "d", new List<string> { "p" }, new List<string>())));

            TermstoreTreeNode root = new TermstoreTreeNode(Guid.NewGuid()) { title = "store" };
            foreach (string t in new[] { "m", "c", "x", "a" }) root.addChild(new TermTreeNode(Guid.NewGuid()) { title = t });
            // addChild keeps children sorted by title, whatever the insertion order.
            Assert.Equal(new[] { "a", "c", "m", "x" }, root.children.Select(c => c.title).ToArray());
            Assert.True(root.isLazy);
            Guid id = Guid.NewGuid();
            Assert.Equal(new GroupTreeNode(id), new GroupTreeNode(id));
            Assert.NotEqual(new TermSetTreeNode(id), new TermSetTreeNode(Guid.NewGuid()));
            Assert.Equal(new TermTreeNode(id, Guid.Empty), new TermTreeNode(id));
            // Equality goes by node type and id, so the six nodes collapse to three, one per type.
            Assert.Equal(3, new HashSet<TreeNode> { new GroupTreeNode(id), new GroupTreeNode(id), new TermSetTreeNode(id), new TermSetTreeNode(id), new TermstoreTreeNode(id), new TermstoreTreeNode(id) }.Count);
            Assert.Equal("calmebex_termset", new TermSetTreeNode(id).addClass);

            FacetCategories facets = new FacetCategories("<FilterCategories><Category Type=\"Taxonomy\" MappedProperty=\"owstaxIdTopic\"/><Category Type=\"Date\" MappedProperty=\"Write\"/></FilterCategories>");
            // Each Category becomes "Type:MappedProperty", in document order.
            Assert.Equal(new[] { "Taxonomy:owstaxIdTopic", "Date:Write" }, facets.getFacetTypes());
        }

        [Fact]
        public void ScriptBlocksGoOnThePageOncePerKey()
        {
            Page page = new Page();
            ScriptTools.noConflict(page);
            // The second call adds no second block. Without a version argument the key ends in
            // 211, and passing "191" registers a separate block.
            ScriptTools.noConflict(page);
            ScriptTools.noConflict(page, "191");
            ScriptTools.setJQuery(page, "grid");
            // setJQuery and unsetjQuery register under the given key and under that key plus
            // "_unset".
            ScriptTools.unsetjQuery(page, "grid");
            ClientScriptManager cs = page.ClientScript;
            Assert.True(cs.IsClientScriptBlockRegistered(typeof(Page), "noconflictjquery211"));
            Assert.True(cs.IsClientScriptBlockRegistered(typeof(Page), "noconflictjquery191"));
            Assert.True(cs.IsClientScriptBlockRegistered(typeof(Page), "grid_unset"));
            Assert.True(cs.IsClientScriptBlockRegistered(typeof(Page), "grid"));
        }

        [Fact]
        public void RightsAndLicenseFile()
        {
            CalmebexRights rights = CalmebexRights.SpecialPermissions;
            Assert.True(rights.HasPermissions(CalmebexRights.SpecialPermissions));
            Assert.False(CalmebexRights.None.HasPermissions(CalmebexRights.SpecialPermissions));
            // Asserting None always passes. Lacking a requested right throws
            // UnauthorizedAccessException.
            rights.AssertPermissions(CalmebexRights.None);
            Assert.Throws<UnauthorizedAccessException>(() => CalmebexRights.None.AssertPermissions(CalmebexRights.SpecialPermissions));

            General.Security.License license = new General.Security.License { LicenseTerms = "terms", Signature = "sig" };
            // A random name in the temp folder keeps runs apart.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lic");
            license.Save(file);
            General.Security.License loaded = General.Security.License.Load(file);
            Assert.Equal("terms", loaded.LicenseTerms);
            Assert.Equal("sig", loaded.Signature);
            MemoryStream ms = new MemoryStream();
            license.Save(ms);
            // The stream is rewound before Load, since Save leaves it at the end.
            ms.Position = 0;
            Assert.Equal("sig", General.Security.License.Load(ms).Signature);
            Assert.Throws<FileNotFoundException>(() => General.Security.License.Load(file + ".missing"));

            // The string form in another encoding reads as XML in that encoding.
            System.Reflection.MethodInfo toText = typeof(General.Security.License).Assembly.GetType("General.IO.Serializer").GetMethods().Single(m => m.Name == "Save" && m.GetParameters().Last().ParameterType == typeof(Encoding)).MakeGenericMethod(typeof(General.Security.License));
            string utf16 = (string)toText.Invoke(null, new object[] { license, Encoding.Unicode });
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?>", utf16);
            Assert.Contains("<LicenseTerms>terms</LicenseTerms>", utf16);
        }
    }
}
