/*
 * Tests the term-store helpers and the document-list printer against a term store that the
 * constructor builds fresh for each test. The store holds group Food with term set Dishes: Pizza,
 * which carries a "uri" custom property, its child Margherita, and Pasta. The first tests check
 * how TermTools keeps extra parents, children, related terms and tagging rules in custom
 * properties, and how CalmebexTermStore walks those links and finds the store's database.
 * Documents builds a site whose library tags one file with Pizza and another with Margherita, and
 * Print runs the printer on a one-row result that points at Pizza.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Calmebex.ServiceLibrary.Data;
using Calmebex.ServiceLibrary.QueryDecorators;
using Calmebex.ServiceLibrary.QueryPrinters;
using Calmebex.ServiceLibrary.Tools;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Xunit;

namespace Calmebex.Tests
{
    /// <summary>The term store helpers and the document list that finds documents by term.</summary>
    [Collection("farm")]
    public class TaxonomyTests
    {
        /// <summary>
        /// Shared by every instance, so each test's store gets a new name: MMS1, MMS2 and so on.
        /// Documents reuses the current value for the web application and site URL, which the
        /// expected link in the first document-list test repeats. The xUnit collection runs its
        /// tests one at a time, so the increment does not race.
        /// </summary>
        private static int stores;
        private readonly TermStore store;
        private readonly TermSet dishes;
        private readonly Term pizza, margherita, pasta;

        public TaxonomyTests(Farm farm)
        {
            store = new TermStore("MMS" + ++stores);
            TaxonomySession.FarmTermStores.Add(store);
            dishes = store.CreateGroup("Food").CreateTermSet("Dishes");
            pizza = dishes.CreateTerm("Pizza", 1033);
            // The result row built in Print carries this same URI in its dish column, and the
            // printer is expected to resolve that row to Pizza.
            pizza.SetCustomProperty("uri", "http://test.example/Pizza");
            margherita = pizza.CreateTerm("Margherita", 1033);
            pasta = dishes.CreateTerm("Pasta", 1033);
        }

        [Fact]
        public void ParentsChildrenAndRelatedTermsLiveInCustomProperties()
        {
            Term lasagne = pasta.CreateTerm("Lasagne", 1033);
            // Adding an extra parent updates both sides: Lasagne lists Pizza as a parent, and
            // Pizza lists Lasagne as a child.
            TermTools.addParentGUID(lasagne, pizza.Id.ToString());
            Assert.True(TermTools.hasAdditionalParents(lasagne));
            Assert.Equal(new[] { pizza.Id.ToString() }, TermTools.getParentGUIDs(lasagne));
            Assert.Equal(new[] { lasagne.Id.ToString() }, TermTools.getChildGUIDs(pizza));
            // The Term overload with a parent already recorded adds no second entry.
            TermTools.addParentGUID(lasagne, pizza);
            Assert.Single(TermTools.getParentGUIDs(lasagne));

            Term root = dishes.CreateTerm("Soup", 1033);
            // Soup is a root, so adding it as Pasta's child makes Pasta its real Parent rather
            // than an extra parent.
            TermTools.addChildGUID(pasta, root.Id.ToString());
            Assert.Same(pasta, root.Parent);
            Assert.False(TermTools.hasAdditionalParents(root));

            // Removing the real parent while an extra one exists promotes Pizza to Parent and
            // leaves no extra parents on either side.
            TermTools.removeParentGUID(lasagne, pasta.Id.ToString());
            Assert.Same(pizza, lasagne.Parent);
            Assert.Empty(TermTools.getParentGUIDs(lasagne));
            Assert.False(TermTools.hasAdditionalChilds(pizza));
            // Removing the last parent leaves Lasagne as a root term.
            TermTools.removeChildGUID(pizza, lasagne.Id.ToString());
            Assert.True(lasagne.IsRoot);

            // Related links are symmetric. Adding the link on Pizza shows it on Pasta, and
            // removing it from Pasta clears it on both terms.
            TermTools.addRelatedGUID(pizza, pasta.Id.ToString());
            Assert.True(TermTools.containsRelatedGUID(pasta, pizza.Id.ToString()));
            Assert.True(TermTools.hasRelatedTerms(pizza));
            TermTools.removeRelatedGUID(pasta, pizza.Id.ToString());
            Assert.Empty(TermTools.getRelatedGUIDs(pizza));
            Assert.False(TermTools.hasRelatedTerms(pasta));

            TermTools.setTaggingRule(pizza, "always");
            Assert.True(TermTools.hasTaggingRule(pizza));
            Assert.Equal("always", TermTools.getTaggingRule(pizza));
            TermTools.removeTaggingRule(pizza);
            Assert.Null(TermTools.getTaggingRule(pizza));
        }

        [Fact]
        public void ManyParentValuesSpillIntoFurtherSlotsAndStayPacked()
        {
            Term many = pasta.CreateTerm("Many", 1033);
            // Eight extra parents are more than the first slot takes, so the test expects an
            // overflow property named "parent1".
            List<Term> parents = Enumerable.Range(0, 8).Select(i => dishes.CreateTerm("P" + i, 1033)).ToList();
            foreach (Term p in parents) TermTools.addParentGUID(many, p);
            Assert.True(many.CustomProperties.ContainsKey("parent1"));
            // The ids are compared sorted, so the check does not depend on how the values are
            // spread over the slots.
            Assert.Equal(parents.Select(p => p.Id.ToString()).OrderBy(s => s), TermTools.getParentGUIDs(many).OrderBy(s => s));
            TermTools.removeParentGUID(many, parents[0]);
            Assert.Equal(parents.Skip(1).Select(p => p.Id.ToString()).OrderBy(s => s), TermTools.getParentGUIDs(many).OrderBy(s => s));
            Assert.False(TermTools.containsParentGUID(many, parents[0].Id.ToString()));
        }

        [Fact]
        public void MultiSubtreesFollowAdditionalParents()
        {
            Term calzone = margherita.CreateTerm("Calzone", 1033);
            // Calzone's real parent is Margherita, and the added extra parent links it under
            // Pasta.
            TermTools.addParentGUID(calzone, pasta);
            List<List<string>> passes = new List<List<string>>();
            List<Guid> ids = CalmebexTermStore.getMultiSubtrees(pasta, l => passes.Add(l.ToList()));
            // The walk from Pasta returns Pasta, then Calzone, and calls the callback twice.
            Assert.Equal(new[] { pasta.Id, calzone.Id }, ids.ToArray());
            Assert.Equal(2, passes.Count);

            // Pizza yields only its own id, although Margherita is its native child. The walk
            // follows the recorded child links, not the native hierarchy.
            Assert.Equal(new[] { pizza.Id }, CalmebexTermStore.getMultiSubtrees(pizza, l => { }).ToArray());

            List<Term> seen = new List<Term>();
            // The list overload concatenates each start term's ids in input order and calls the
            // per-term callback once for each input term.
            List<Guid> both = CalmebexTermStore.getMultiSubtrees(new List<Term> { pasta, pizza }, l => { }, (t, g) => seen.Add(t));
            Assert.Equal(new[] { pasta.Id, calzone.Id, pizza.Id }, both.ToArray());
            Assert.Equal(new[] { pasta, pizza }, seen.ToArray());
        }

        [Fact]
        public void SqlSearchesGoToTheStoresMetadataDatabase()
        {
            // Before any database service exists for this store, the lookup fails with a message
            // naming the store.
            ArgumentException e = Assert.Throws<ArgumentException>(() => CalmebexTermStore.getUsageCount(pizza));
            Assert.Equal("No database for termstore '" + store.Name + "' found.", e.Message);

            SPDatabaseService sql = new SPDatabaseService("SQL " + store.Name, SPFarm.Local);
            sql.Update();
            SPDatabaseServiceInstance instance = new SPDatabaseServiceInstance("SQL");
            sql.Instances.Add(instance);
            // The database is found by the store's name, but its connection string cannot reach a
            // server. A SqlException below therefore shows that the lookup found the database and
            // tried to query it.
            instance.Databases.Add(new MetadataWebServiceDatabase(store.Name, "Server=127.0.0.1,9;Database=mms;User Id=sa;Password=none;Connect Timeout=5"));
            Assert.Throws<System.Data.SqlClient.SqlException>(() => CalmebexTermStore.GetTerms(store, "pi", 1033, true));
            Assert.Throws<System.Data.SqlClient.SqlException>(() => CalmebexTermStore.getUsageCount(pizza));
            // For the same unreachable database, the test expects an empty result rather than an
            // exception.
            Assert.Empty(CalmebexTermStore.GetTermsAndSynonyms(dishes, "pi", 5, new WhiteSpaceTokenizer()));
        }

        /// <summary>
        /// Reuses the farm's web service or creates one, then builds a site in a new web
        /// application named with the current store counter. It makes that site's root web the
        /// current SPContext and returns a library with three files. menu.docx gets the title
        /// "Pizza menu", the Cook value "Mario" and the Pizza tag, margherita.pdf gets the
        /// Margherita tag, and other.txt stays untagged.
        /// </summary>
        private SPDocumentLibrary Documents(out TaxonomyField topic)
        {
            SPWebService webService = SPFarm.Local.Services.OfType<SPWebService>().FirstOrDefault() ?? new SPWebService("web", SPFarm.Local);
            webService.Update();
            SPSite site = new SPSite(new SPWebApplication("docs" + stores, webService), "http://docs" + stores + ".example/sites/food", "Food");
            SPContext.Current = new SPContext(site.RootWeb);
            site.RootWeb.Lists.Add("Docs", "", SPListTemplateType.DocumentLibrary);
            SPDocumentLibrary docs = (SPDocumentLibrary)site.RootWeb.Lists["Docs"];
            SPField note = new SPField(docs.Fields, "Note", "Topic_0");
            docs.Fields.Add(note);
            // A multi-value taxonomy field bound to this test's store through SspId, with the note
            // field above as its TextField.
            topic = new TaxonomyField(docs.Fields, "TaxonomyFieldTypeMulti", "Topic") { TextField = note.Id, SspId = store.Id };
            docs.Fields.Add(topic);
            foreach (string name in new[] { "menu.docx", "margherita.pdf", "other.txt" })
                docs.RootFolder.Files.Add(name, Encoding.UTF8.GetBytes(name));
            docs.Items[0]["Title"] = "Pizza menu";
            // The Cook column is added after the files exist and is set only on the first item.
            docs.Fields.Add("Cook", SPFieldType.Text, false);
            docs.Items[0]["Cook"] = "Mario";
            topic.SetFieldValue(docs.Items[0], pizza);
            topic.SetFieldValue(docs.Items[1], margherita);
            return docs;
        }

        private string Print(TaxonomyField topic, bool subterms)
        {
            List<string> hide = new List<string>();
            Dictionary<string, string> decorate = new Dictionary<string, string>(), send = new Dictionary<string, string>(), map = new Dictionary<string, string>();
            // The mappings map dish to LINK_TO_DOC with the Topic field's id, hide label, send x
            // as v, and link y to x. The parsed hide, send and map collections are checked next,
            // and decorate goes to the decorator.
            CalmebexTools.parseMappingsAsJSON("{ \"dish\": { \"command\": \"LINK_TO_DOC\", \"value\": \"" + topic.Id + "\" }, \"label\": { \"command\": \"HIDE\", \"value\": \"\" }, \"x\": { \"command\": \"SEND\", \"value\": \"v\" }, \"y\": { \"command\": \"LINK_TO\", \"value\": \"x\" } }", hide, decorate, send, map);
            Assert.Equal(new[] { "label" }, hide);
            Assert.Equal("v", send["x"]);
            Assert.Equal("x", map["y"]);

            // Lines starting with "!" set the term store and the subterm switch, and each
            // "Column;List" line adds a column read from that list. The bool is written as "True"
            // or "False".
            CalmebexDocumentListPrinter printer = new CalmebexDocumentListPrinter { Options = "!Termstore=" + store.Name + "\n!IncludeSubterms=" + subterms + "\nTopic;Docs\nCook;Docs", VariablesToHide = hide };
            printer.Decorator = new CalmebexDocumentByTermDecorator(decorate, printer);
            return printer.getHTML(PrinterTests.Results(new[] { "dish", "label" }, new[] { "<http://test.example/Pizza>", "Pizza" }));
        }

        [Fact]
        public void DocumentListFindsTheDocumentsTaggedWithTheResultsTerm()
        {
            TaxonomyField topic;
            SPDocumentLibrary docs = Documents(out topic);
            string html = Print(topic, false);
            // The header holds an icon column and Document, then the configured columns in option
            // order.
            Assert.Contains("<thead><tr><th class=\"calmebex_qp_dl_icon\"></th><th>Document</th><th>Topic</th><th>Cook</th></tr></thead>", html);
            Assert.Contains("<td>Pizza</td><td>Mario</td>", html);
            Assert.Contains("<li><a href=\"http://docs" + stores + ".example/sites/food/Docs/menu.docx\">Pizza menu</a>", html);
            Assert.Contains("<img src=\"/_layouts/images/icdocx.gif\" />", html);
            Assert.Contains("<td>Pizza</td>", html);
            // Without subterms, only documents tagged with Pizza itself appear.
            Assert.DoesNotContain("margherita.pdf", html);
            Assert.DoesNotContain("other.txt", html);
            // The list id sits HTML-encoded inside a link, so the html is decoded first, and the
            // id is written in braces ("B" format).
            Assert.Contains("ListId=" + docs.ID.ToString("B"), System.Web.HttpUtility.HtmlDecode(html));
        }

        [Fact]
        public void DocumentListNamesWhatItDidNotFind()
        {
            TaxonomyField topic;
            Documents(out topic);
            // Each line fails a different way: an unknown field, an unknown list, an unknown web
            // given as a third part, and a field with no list.
            CalmebexDocumentListPrinter printer = new CalmebexDocumentListPrinter { Options = "Chef;Docs\nTopic;Nope\nTopic;Docs;Elsewhere\nNoSuchColumn" };
            printer.getHTML(PrinterTests.Results(new[] { "dish" }, new[] { "<http://test.example/Pizza>" }));
            // The messages come back in the order of the option lines.
            Assert.Equal(new[] { "The field 'Chef' was not found.", "The list 'Nope' was not found.", "The web 'Elsewhere' was not found.", "The field 'NoSuchColumn' was not found." }, printer.ErrorMessages.ToArray());
        }

        [Fact]
        public void DocumentListWithSubtermsAlsoFindsDocumentsOfChildTerms()
        {
            TaxonomyField topic;
            Documents(out topic);
            string html = Print(topic, true);
            Assert.Contains(">Pizza menu</a>", html);
            // With subterms on, the document tagged with Pizza's child Margherita is also listed,
            // shown by its file name because it has no title.
            Assert.Contains(">margherita.pdf</a>", html);
            Assert.Contains("<td>Margherita</td>", html);
            Assert.DoesNotContain("other.txt", html);
        }
    }
}
