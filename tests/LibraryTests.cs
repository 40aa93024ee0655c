using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Calmebex.ServiceLibrary;
using Calmebex.ServiceLibrary.Client;
using Calmebex.ServiceLibrary.Listeners;
using Calmebex.ServiceLibrary.Maintenance;
using Calmebex.ServiceLibrary.TimerJobs;
using Calmebex.ServiceLibrary.Tools;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using VDS.RDF;
using Xunit;

namespace Calmebex.Tests
{
    /// <summary>The ontology library on the stand-in SharePoint: content type, library, upload events and sync.</summary>
    [Collection("farm")]
    public class LibraryTests
    {
        /// <summary>
        /// A small Turtle ontology with nine triples: four about the ontology node (type, label,
        /// comment, version), two classes, one object property, one data property, and the
        /// individual Margherita typed as a Pizza. Several tests derive variants of it by string
        /// replacement.
        /// </summary>
        public const string Pizza = "@base <http://ontology.example/pizza> .\n@prefix owl: <http://www.w3.org/2002/07/owl#> .\n@prefix rdfs: <http://www.w3.org/2000/01/rdf-schema#> .\n@prefix : <http://ontology.example/pizza#> .\n<http://ontology.example/pizza> a owl:Ontology ; rdfs:label \"Pizza\" ; rdfs:comment \"About pizza\" ; owl:versionInfo \"1.0\" .\n:Pizza a owl:Class .\n:Topping a owl:Class .\n:hasTopping a owl:ObjectProperty .\n:price a owl:DatatypeProperty .\n:Margherita a :Pizza .\n";
        /// <summary>
        /// Static so the counter survives across the class instances xUnit creates per test; the
        /// constructor pre-increments it, so the first site is portal1, and tests read it back to
        /// build expected URLs.
        /// </summary>
        private static int sites;
        private readonly SPSite site;

        public LibraryTests(Farm farm)
        {
            // The farm is shared, so only the first test that finds no web service creates and
            // saves one; later tests reuse it.
            SPWebService webService = SPFarm.Local.Services.OfType<SPWebService>().FirstOrDefault();
            if (webService == null)
            {
                webService = new SPWebService("SharePoint Web Services", SPFarm.Local);
                webService.Update();
            }
            // A new web application per test gives each site a distinct host name, and
            // SPContext.Current is set to its root web for the code run inside the test.
            site = new SPSite(new SPWebApplication("portal" + ++sites, webService), "http://portal" + sites + ".example/sites/onto", "Ontologies");
            SPContext.Current = new SPContext(site.RootWeb);
        }

        private SPDocumentLibrary Library(string name)
        {
            // Creates the library with the metadata content type, then registers the upload
            // listener for the adding, added and updated events only; other event handlers are
            // called directly in the tests that need them.
            Initialize.initializeDatamodel(site, name);
            SPDocumentLibrary lib = (SPDocumentLibrary)site.RootWeb.Lists[name];
            foreach (SPEventReceiverType type in new[] { SPEventReceiverType.ItemAdding, SPEventReceiverType.ItemAdded, SPEventReceiverType.ItemUpdated })
                lib.EventReceivers.Add(type, typeof(UploadOntologyListener).Assembly.FullName, typeof(UploadOntologyListener).FullName);
            return lib;
        }

        private static SPListItem Add(SPList lib, string name, string content)
        {
            // The Upload.Post scope is disposed only after Files.Add returns, so it spans the
            // ItemAdding and ItemAdded receivers that the add fires.
            using (Upload.Post(name, content))
                return lib.RootFolder.Files.Add(name, Encoding.UTF8.GetBytes(content)).Item;
        }

        [Fact]
        public void ContentTypeIsCreatedOnceAndRemoved()
        {
            SPWeb web = site.RootWeb;
            // The content type derives from Document, belongs to the CALMEBEX group and carries
            // every column listed below; Upload Status is a choice field with exactly two values,
            // and Syntax is a choice field.
            Initialize.initializeOntologyMetdataCT(site);
            SPContentType ct = web.ContentTypes["OntologyMetadata"];
            Assert.True(ct.Id.IsChildOf(SPBuiltInContentTypeId.Document));
            Assert.Equal("CALMEBEX", ct.Group);
            string[] columns = { "Documentation", "Classes", "Individuals", "ObjectProperties", "DataProperties", "AnnotationProperties", "Properties", "Triples", "Axioms", "Ontology Version", "Ontology ID", "Ontology Language", "Syntax", "Upload Status", "Deployed to termstore", "Deployed to group" };
            Assert.All(columns, c => Assert.True(ct.Fields.ContainsField(c), c));
            Assert.Equal(new[] { "uploaded", "not uploaded" }, ((SPFieldChoice)web.Fields["Upload Status"]).Choices.Cast<string>().ToArray());
            Assert.Equal(SPFieldType.Choice, web.Fields["Syntax"].Type);

            // A second initialize must add no field and must return the same content type object,
            // so the call is idempotent.
            int fields = web.Fields.Count;
            Initialize.initializeOntologyMetdataCT(site);
            Assert.Equal(fields, web.Fields.Count);
            Assert.Same(ct, web.ContentTypes["OntologyMetadata"]);
            // A subsite reuses the type that its parent site holds.
            Assert.Same(ct, ContentTypeTools.CreateSiteContentType(web.AddWeb("types", "Types"), "OntologyMetadata", SPBuiltInContentTypeId.Document, "CALMEBEX"));

            // Deleting removes every CALMEBEX field and the content type; the repeated delete
            // checks that a missing type does not throw.
            Initialize.deleteOntologyMetdataCT(site);
            Assert.DoesNotContain(web.Fields, f => f.Group == "CALMEBEX");
            Assert.Null(web.ContentTypes["OntologyMetadata"]);
            Initialize.deleteOntologyMetdataCT(site);
        }

        [Fact]
        public void DatamodelCreatesTheLibraryOnceWithItsView()
        {
            string message = Initialize.initializeDatamodel(site, "Ontology Library");
            // The message embeds the library's AllItems view URL, with the space in the name
            // escaped as %20 and the host taken from the current site counter.
            Assert.Equal("Ontology library <a href='http://portal" + sites + ".example/sites/onto/Ontology%20Library/Forms/AllItems.aspx'>'Ontology Library'</a> in site 'Ontologies' successfully created.", message);
            SPDocumentLibrary lib = (SPDocumentLibrary)site.RootWeb.Lists["Ontology Library"];
            Assert.Equal(new[] { "OntologyMetadata" }, lib.ContentTypes.Select(c => c.Name).ToArray());
            // The default view shows the file name link plus two columns by internal name, where
            // _x0020_ encodes a space.
            Assert.Equal(new[] { "LinkFilename", "Ontology_x0020_ID", "Upload_x0020_Status" }, lib.Views[0].ViewFields.ToArray());
            // A second call for the same library name fails instead of reusing the list.
            Exception e = Assert.Throws<Exception>(() => Initialize.initializeDatamodel(site, "Ontology Library"));
            Assert.Equal("Document library 'Ontology Library' already exists.", e.Message);
        }

        [Fact]
        public void UploadedOntologyGetsItsMetadata()
        {
            SPDocumentLibrary lib = Library("Uploads");
            SPListItem item = Add(lib, "pizza.ttl", Pizza);
            // The counts trace from the Pizza text: Pizza and Topping give two classes, hasTopping
            // and price one property each, Margherita the one individual, and all nine statements
            // the triple count. The language field stays empty and the status starts as not
            // uploaded.
            Assert.Equal("http://ontology.example/pizza", item["Ontology_x0020_ID"]);
            Assert.Equal("Pizza", item["Title"]);
            Assert.Equal("1.0", item["Ontology Version"]);
            Assert.Equal("About pizza", item["Documentation"]);
            Assert.Equal(2, item["Classes"]);
            Assert.Equal(1, item["ObjectProperties"]);
            Assert.Equal(1, item["DataProperties"]);
            Assert.Equal(1, item["Individuals"]);
            Assert.Equal(9, item["Triples"]);
            Assert.Equal("not uploaded", item["Upload Status"]);
            Assert.Contains("Turtle", (string)item["Syntax"]);
            Assert.Null(item["Ontology Language"]);

            // The truncated Turtle statement cannot parse, so ItemAdding cancels with a non-empty
            // message and the library keeps only the first file.
            SPException refused = Assert.Throws<SPException>(() => Add(lib, "broken.ttl", "@prefix : <http://x/> .\n:a :b "));
            Assert.False(string.IsNullOrEmpty(refused.Message));
            Assert.Equal(1, lib.Items.Count);
        }

        [Fact]
        public void UpdatedItemRereadsThePostedFile()
        {
            SPDocumentLibrary lib = Library("Updates");
            SPListItem item = Add(lib, "pizza.ttl", Pizza);
            // Marking the item uploaded and then updating with version 2.0 posted rewrites the
            // version and sets the status back to not uploaded.
            item["Upload Status"] = "uploaded";
            using (Upload.Post("pizza.ttl", Pizza.Replace("\"1.0\"", "\"2.0\"")))
                item.Update();
            Assert.Equal("2.0", item["Ontology Version"]);
            Assert.Equal("not uploaded", item["Upload Status"]);

            // A file that does not parse, or a .tbx vocabulary, leaves the metadata as it was, and
            // later updates are still handled.
            using (Upload.Post("pizza.ttl", "@prefix : <http://x/> .\n:a :b "))
                item.Update();
            SPListItem terms = Add(lib, "terms.tbx", "<martif/>");
            using (Upload.Post("terms.tbx", "<martif/>"))
                terms.Update();
            Assert.Equal("2.0", item["Ontology Version"]);
            using (Upload.Post("pizza.ttl", Pizza.Replace("\"1.0\"", "\"3.0\"")))
                item.Update();
            Assert.Equal("3.0", item["Ontology Version"]);
        }

        [Fact]
        public void UpdatingDropsTheOldGraphOrRefusesATakenId()
        {
            SPDocumentLibrary lib = Library("Store");
            // The item is added but stays not uploaded; the pizza graph is put into the store
            // directly from the ontology.ttl file next to the tests.
            SPListItem item = Add(lib, "pizza.ttl", Pizza);
            CalmebexClient client = new CalmebexClient();
            client.LoadGraph(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ontology.ttl"), "ttl");
            Assert.Contains(new Uri("http://ontology.example/pizza"), client.ListGraphs());

            // Re-posting the same ontology ID lets the update continue and drops the graph already
            // held under that ID, as the next assertion expects.
            SPItemEventProperties same = new SPItemEventProperties(lib, item.ID, "pizza.ttl");
            using (Upload.Post("pizza.ttl", Pizza))
                new UploadOntologyListener().ItemUpdatingHandler(same, true);
            Assert.Equal(SPEventReceiverStatus.Continue, same.Status);
            Assert.DoesNotContain(new Uri("http://ontology.example/pizza"), client.ListGraphs());

            // A separate pasta ontology graph is inserted so that its ID is taken in the store.
            client.Sparqlupdate("INSERT DATA { GRAPH <http://ontology.example/pasta> { <http://ontology.example/pasta> a <http://www.w3.org/2002/07/owl#Ontology> } }");
            item["Upload Status"] = "uploaded";
            SPItemEventProperties taken = new SPItemEventProperties(lib, item.ID, "pizza.ttl");
            // Replacing 'ontology.example/pizza>' changes only the @base and the ontology subject,
            // whose IRIs end in pizza>, and not the pizza# prefix. The file keeps its classes but
            // claims the taken pasta ID, so the handler cancels with an error naming that ID.
            using (Upload.Post("pizza.ttl", Pizza.Replace("ontology.example/pizza>", "ontology.example/pasta>")))
                new UploadOntologyListener().ItemUpdatingHandler(taken, true);
            Assert.Equal(SPEventReceiverStatus.CancelWithError, taken.Status);
            Assert.Equal("Cannot upload this ontology. An ontology with its ID 'http://ontology.example/pasta' is already uploaded.", taken.ErrorMessage);

            // A .tbx vocabulary has no ontology metadata, so the store is left alone and the update goes on.
            SPListItem terms = Add(lib, "terms.tbx", "<martif/>");
            SPItemEventProperties tbx = new SPItemEventProperties(lib, terms.ID, "terms.tbx");
            using (Upload.Post("terms.tbx", "<martif/>"))
                new UploadOntologyListener().ItemUpdatingHandler(tbx, true);
            Assert.Equal(SPEventReceiverStatus.Continue, tbx.Status);

            // The deleting and check-in/check-out handlers are called directly and must leave the
            // status at Continue.
            SPItemEventProperties other = new SPItemEventProperties(lib, item.ID, "pizza.ttl");
            UploadOntologyListener listener = new UploadOntologyListener();
            listener.ItemDeleting(other);
            listener.ItemCheckingIn(other);
            listener.ItemCheckingOut(other);
            listener.ItemUncheckingOut(other);
            Assert.Equal(SPEventReceiverStatus.Continue, other.Status);
        }

        [Fact]
        public void ListenerIgnoresListsWithoutTheContentType()
        {
            // The plain library lacks the OntologyMetadata content type, so even an unparsable
            // file is accepted and no Title is filled in.
            site.RootWeb.Lists.Add("Plain", "", SPListTemplateType.DocumentLibrary);
            SPList plain = site.RootWeb.Lists["Plain"];
            plain.EventReceivers.Add(SPEventReceiverType.ItemAdding, typeof(UploadOntologyListener).Assembly.FullName, typeof(UploadOntologyListener).FullName);
            plain.EventReceivers.Add(SPEventReceiverType.ItemAdded, typeof(UploadOntologyListener).Assembly.FullName, typeof(UploadOntologyListener).FullName);
            SPListItem item = Add(plain, "broken.ttl", "@prefix : <http://x/> .\n:a :b ");
            Assert.Null(item["Title"]);
        }

        [Fact]
        public void OntologyMetadataFromFileStreamAndText()
        {
            // An RDF/XML variant with eight triples: three on the ontology node and five typings.
            // owl:Class and rdfs:Class both count as classes, giving two; rdf:Property, the
            // annotation property and the named individual count one each. With no rdfs:comment,
            // the documentation is null.
            string xml = "<?xml version=\"1.0\"?>\n<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\" xmlns:rdfs=\"http://www.w3.org/2000/01/rdf-schema#\" xmlns:owl=\"http://www.w3.org/2002/07/owl#\">\n<owl:Ontology rdf:about=\"http://ontology.example/wine\"><rdfs:label>Wine</rdfs:label><owl:versionInfo>3</owl:versionInfo></owl:Ontology>\n<owl:Class rdf:about=\"http://ontology.example/wine#Wine\"/><rdfs:Class rdf:about=\"http://ontology.example/wine#Grape\"/><rdf:Property rdf:about=\"http://ontology.example/wine#p\"/><owl:AnnotationProperty rdf:about=\"http://ontology.example/wine#note\"/><owl:NamedIndividual rdf:about=\"http://ontology.example/wine#Merlot\"/>\n</rdf:RDF>";
            OntologyMetadata fromText = new OntologyMetadata(new StringBuilder(xml));
            Assert.Equal("http://ontology.example/wine", fromText.uri);
            Assert.Equal("Wine", fromText.title);
            Assert.Equal("3", fromText.version);
            Assert.Null(fromText.documentation);
            Assert.Equal(2, fromText.classes);
            Assert.Equal(1, fromText.properties);
            Assert.Equal(1, fromText.annot_properties);
            Assert.Equal(1, fromText.individuals);
            Assert.Equal(8, fromText.triples);
            Assert.Contains("RDF/XML", fromText.syntax);

            // The same parser is reached from a stream and from a file path; the temporary file
            // name is a fresh GUID so that runs do not clash.
            OntologyMetadata fromStream = new OntologyMetadata(new MemoryStream(Encoding.UTF8.GetBytes(Pizza)));
            Assert.Equal("http://ontology.example/pizza", fromStream.uri);
            Assert.Contains("Turtle", fromStream.syntax);

            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ttl");
            File.WriteAllText(path, Pizza);
            OntologyMetadata fromFile = new OntologyMetadata(path);
            Assert.Equal("Pizza", fromFile.title);
            Assert.Contains("Turtle", fromFile.syntax);

            // Without an owl:Ontology node the URI is the empty string rather than null, while the
            // single statement is still counted.
            OntologyMetadata none = new OntologyMetadata(new StringBuilder("@prefix : <http://x/> . :a :b :c ."));
            Assert.Equal("", none.uri);
            Assert.Equal(1, none.triples);
        }

        [Fact]
        public void SyncDropsEveryGraphAndReloadsTheUploadedItems()
        {
            SPDocumentLibrary lib = Library("Synced");
            // Three candidates: pizza marked uploaded, wine not marked, and, in a subsite library,
            // an item with no file but marked uploaded. Replacing lowercase 'pizza' also renames
            // the wine ontology's ID, so it would show up as its own graph if it were loaded.
            SPListItem uploaded = Add(lib, "pizza.ttl", Pizza);
            uploaded["Upload Status"] = "uploaded";
            SPListItem waiting = Add(lib, "wine.ttl", Pizza.Replace("pizza", "wine"));
            SPWeb sub = site.RootWeb.AddWeb("sub", "Sub");
            sub.Lists.Add("Sub Library", "", SPListTemplateType.DocumentLibrary);
            SPList subLib = sub.Lists["Sub Library"];
            subLib.ContentTypes.Add(site.RootWeb.ContentTypes["OntologyMetadata"]);
            SPListItem broken = subLib.AddItem();
            broken["Upload Status"] = "uploaded";

            CalmebexClient client = new CalmebexClient();
            // A stale graph is written first so that the check below shows sync drops graphs that
            // no library item backs.
            client.Sparqlupdate("INSERT DATA { GRAPH <http://test.example/stale> { <http://test.example/x> a <http://test.example/Y> } }");
            List<string> log = new List<string>();
            List<int> progress = new List<int>();
            // Sync logs through the first callback and reports progress through the second. Only
            // the pizza graph must remain, the subsite library must appear in the log, and there
            // must be one progress report per found item, starting at 0.
            Initialize.syncAllOntologies(log.Add, progress.Add);

            Assert.Equal(new[] { new Uri("http://ontology.example/pizza") }, client.ListGraphs().ToArray());
            Assert.Contains(log, l => l.Contains("[uploaded] http://ontology.example/pizza"));
            Assert.Contains(log, l => l.Contains("Sub Library"));
            Assert.Equal(log.Count(l => l.Contains("[found]")), progress.Count);
            Assert.Equal(0, progress[0]);

            CalmebexSyncAllTimerJob job = new CalmebexSyncAllTimerJob();
            // The timer job runs the same sync and must report the identical progress sequence.
            job.Execute(Guid.Empty);
            Assert.Equal(progress, job.ReportedProgress);
            Assert.Equal("Drops every graph of the triple store and uploads again each ontology marked \"uploaded\".", job.Description);
            // The timer service reads it outside any web request.
            SPContext.Current = null;
            Assert.Equal("Drops every graph of the triple store and uploads again each ontology marked \"uploaded\".", job.Description);
            Assert.Contains(new Uri("http://ontology.example/pizza"), client.ListGraphs());
        }

        [Fact]
        public void DebugJobReportsItsStepsWhenTheApplicationIsOnline()
        {
            // The DebugJob constructor is not public, so the job is built by reflection from the
            // application, a job name and the service; its name joins the application name and
            // that job name.
            Calmebex.ServiceLibrary.CalmebexService service = SPFarm.Local.Services.GetValue<Calmebex.ServiceLibrary.CalmebexService>();
            CalmebexServiceApplication app = CalmebexServiceApplication.getCalmebexServiceApplication();
            Calmebex.ServiceLibrary.Jobs.DebugJob job = (Calmebex.ServiceLibrary.Jobs.DebugJob)Activator.CreateInstance(typeof(Calmebex.ServiceLibrary.Jobs.DebugJob),
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { app, "Debug", service }, null);
            Assert.Equal(app.Name + "_Debug", job.Name);
            // One run reports progress 10, 30, 60 and 90 in order, and a null job state is
            // rejected with ArgumentNullException.
            job.Execute(new SPJobState());
            Assert.Equal(new[] { 10, 30, 60, 90 }, job.ReportedProgress.ToArray());
            Assert.Throws<ArgumentNullException>(() => job.Execute((SPJobState)null));
        }

        [Fact]
        public void FarmWalksFindWebsSitesOntologiesAndTaxonomyFields()
        {
            SPWeb sub = site.RootWeb.AddWeb("walk", "Walk");
            // The admin application is created only when the farm has none yet, and the admin site
            // gets a per-test host name.
            SPWebApplication adminApp = SPAdministrationWebApplication.Local ?? new SPAdministrationWebApplication(SPFarm.Local.Services.OfType<SPWebService>().First());
            SPSite admin = new SPSite(adminApp, "http://admin" + sites + ".example", "Central Administration");
            // Web walks include the Central Administration root web, but getAllSites(true) and
            // getAnySite(true) leave the admin site out, while getAllSites(false) keeps it.
            Assert.Contains(sub, CalmebexTools.getAllWebs());
            Assert.Contains(admin.RootWeb, CalmebexTools.getAllWebs());
            Assert.Contains(site, CalmebexTools.getAllSites(true));
            Assert.DoesNotContain(admin, CalmebexTools.getAllSites(true));
            Assert.Contains(admin, CalmebexTools.getAllSites(false));
            Assert.NotSame(admin, CalmebexTools.getAnySite(true));
            Assert.NotNull(CalmebexTools.getAnySite(true));

            SPDocumentLibrary lib = Library("Deployed");
            SPListItem item = Add(lib, "pizza.ttl", Pizza);
            Add(lib, "terms.tbx", "<martif/>");
            Assert.Contains(site, CalmebexTools.getAllSitesWithCT("OntologyMetadata"));
            // Only items marked uploaded count as deployed ontologies, so the file appears only
            // after its status changes, even though the library also holds a .tbx file.
            Assert.DoesNotContain(item.File, CalmebexTools.getAllDeployedOntologies());
            item["Upload Status"] = "uploaded";
            Assert.Contains(item.File, CalmebexTools.getAllDeployedOntologies());
            Assert.Equal(new Uri("http://ontology.example/pizza"), CalmebexTools.getOntologyURI(item.File));

            // Topic is a multi-value taxonomy field on the subsite's fields, and Area is a
            // single-value one on the library. The site-level query returns only Topic, while the
            // full query returns both, pairing Area with its list and Topic with a null list.
            Microsoft.SharePoint.Taxonomy.TaxonomyField topic = new Microsoft.SharePoint.Taxonomy.TaxonomyField(sub.Fields, "TaxonomyFieldTypeMulti", "Topic");
            sub.Fields.Add(topic);
            Microsoft.SharePoint.Taxonomy.TaxonomyField area = new Microsoft.SharePoint.Taxonomy.TaxonomyField(lib.Fields, "TaxonomyFieldType", "Area");
            lib.Fields.Add(area);
            Assert.Equal(new SPField[] { topic }, CalmebexTools.getManagedMetadataPropertiesOfSite(site).ToArray());
            CalmebexTools.FieldSpec[] all = CalmebexTools.getAllManagedMetadataProperties(site).ToArray();
            Assert.Equal(new[] { "Area", "Topic" }, all.Select(f => f.Field.Title).ToArray());
            Assert.Same(lib, all[0].List);
            Assert.Null(all[1].List);
        }

        [Fact]
        public void MetadataDatabasesAreFoundByName()
        {
            // A database service instance holds one managed metadata database and one content
            // database. A null filter finds the metadata one, a filter its name starts with
            // returns just it, and 'WSS' returns nothing even though WSS_Content starts with it.
            SPDatabaseService databases = new SPDatabaseService("SQL", SPFarm.Local);
            databases.Update();
            SPDatabaseServiceInstance instance = new SPDatabaseServiceInstance("SQL01");
            databases.Instances.Add(instance);
            Microsoft.SharePoint.Taxonomy.MetadataWebServiceDatabase metadata = new Microsoft.SharePoint.Taxonomy.MetadataWebServiceDatabase("Managed Metadata Service_42", "Server=127.0.0.1;Database=mms");
            instance.Databases.Add(metadata);
            instance.Databases.Add(new SPDatabase("WSS_Content", "Server=127.0.0.1;Database=content"));
            Assert.Contains(metadata, DBTools.getMetadataDatabases(null));
            Assert.Equal(new SPDatabase[] { metadata }, DBTools.getMetadataDatabases("Managed Metadata").ToArray());
            Assert.Empty(DBTools.getMetadataDatabases("WSS"));
        }

        [Fact]
        public void LoggerWritesToTheConsoleAndTheTraceLog()
        {
            // The diagnostics log is shared with other tests, so earlier entries are skipped and
            // only the four new ones are compared.
            int before = SPDiagnosticsService.Local.Entries.Count;
            Logger.debug("a debug line");
            Logger.log("a log line");
            Assert.Equal("an error", Logger.error("an error"));
            Exception e = new InvalidOperationException("boom");
            Assert.Equal("failed " + e, Logger.error("failed", e));
            string[] entries = SPDiagnosticsService.Local.Entries.Skip(before).ToArray();
            // Each entry is the CALMEBEX category, the level and the message: debug maps to
            // Verbose, log to Medium and error to High. The error call returns its text, and with
            // an exception it appends a space and the exception's string form.
            Assert.Equal(new[] { "CALMEBEX Verbose a debug line", "CALMEBEX Medium a log line", "CALMEBEX High an error", "CALMEBEX High failed " + e }, entries);
        }
    }
}
