/*
 * Sets up SharePoint storage for ontology files and reloads those files into the triple store.
 * initializeDatamodel first calls initializeOntologyMetdataCT so that the OntologyMetadata site
 * content type and its CALMEBEX columns exist. It then builds a document library whose document
 * type is OntologyMetadata. syncAllOntologies drops every graph the client lists, then walks the
 * sites that have that content type and reloads each item whose Upload Status is "uploaded",
 * passing its Ontology ID as a Uri. deleteOntologyMetdataCT undoes the content type setup. The
 * "CALMEBEX" group, the type name and the column names are shared by these methods and must stay
 * in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using VDS.RDF;
using Calmebex.ServiceLibrary.Client;
using Calmebex.ServiceLibrary.Tools;
using Calmebex.ServiceLibrary.Services.NowShare;
using Microsoft.SharePoint.Utilities;
using System.Web.UI;

namespace Calmebex.ServiceLibrary.Maintenance
{
    /// <summary>
    /// Has only static methods and holds no state, so each call works solely on the SPSite or
    /// service context it reaches.
    /// </summary>
    public class Initialize
    {
        /// <summary>
        /// Initialize Ontology Library and set meta dates and views
        /// </summary>
        public static string initializeDatamodel(SPSite site, string libraryName)
        {
            SPWeb web = site.RootWeb;

            // This must run first: the add step below reads OntologyMetadata from
            // web.ContentTypes, and the view step needs its Ontology ID and Upload Status columns.
            initializeOntologyMetdataCT(site);

            // Titles are compared with ordinal, case-sensitive string.Equals, so "Ontologies" and
            // "ontologies" count as different names. A match throws before the library is created,
            // but the content type setup above has already run by then.
            if (web.Lists.Cast<SPList>().Any(list => string.Equals(list.Title, libraryName)))
            {
                throw new Exception("Document library '" + libraryName + "' already exists.");
            }

            Guid listid = web.Lists.Add(libraryName, "Ontology library managed by CALMEBEX", Microsoft.SharePoint.SPListTemplateType.DocumentLibrary);

            SPDocumentLibrary docLib = (SPDocumentLibrary)web.Lists[libraryName];
            docLib.ContentTypesEnabled = true;

            docLib.DocumentTemplateUrl = "";
            // This is the fallback name if the loop finds no child of Document; the check after
            // the loop then needs a type literally named "Document".
            String firstDocCT = "Document";


            // find the content type that is a child of Document
            foreach (SPContentType ct in docLib.ContentTypes)
            {
                // Each match overwrites the previous one, so with several Document-derived types
                // the last one enumerated is the one hidden and deleted below.
                if (ct.Id.IsChildOf(SPBuiltInContentTypeId.Document))
                {
                    firstDocCT = ct.Name;
                }
            }
            if (docLib.ContentTypes[firstDocCT] == null) { throw new Exception("No Document content type"); }

            // The site-level type is added to the library, and the library's copy is then marked
            // read-only; Update() must follow for the flag to be saved.
            docLib.ContentTypes.Add(web.ContentTypes["OntologyMetadata"]);
            SPContentType listContentType = docLib.ContentTypes["OntologyMetadata"];
            listContentType.ReadOnly = true;
            listContentType.Update();

            // remove default content type
            docLib.ContentTypes[firstDocCT].Hidden = true;
            // Removing the Document-derived type leaves OntologyMetadata as the library's document
            // type, whose Upload Status and Ontology ID columns syncAllOntologies reads.
            docLib.ContentTypes[firstDocCT].Delete();

            // Apply changes to the list
            docLib.Update();
            web.Update();

            // update views
            SPView view = docLib.Views.Cast<SPView>().FirstOrDefault();
            // The first view in Views has its field list replaced by three internal names, where
            // _x0020_ encodes a space, so the view shows the file link, Ontology ID and Upload
            // Status.
            view.ViewFields.DeleteAll();
            view.ViewFields.Add("LinkFilename");
            view.ViewFields.Add("Ontology_x0020_ID");
            view.ViewFields.Add("Upload_x0020_Status");
            view.Update();


            // GetFullUrl makes the default view URL absolute, so the returned HTML link points at
            // the new library from any page.
            return "Ontology library <a href='" + SPUtility.GetFullUrl(site, docLib.DefaultViewUrl) + "'>'"+libraryName+"'</a> in site '" + web.Title + "' successfully created.";
        }

        /// <summary>
        /// Rebuilds the triple store from SharePoint. Every graph is dropped before any import, so
        /// an ontology whose import fails stays absent until the next run. f_out is called without
        /// a null check and must be supplied; f_progress may be null.
        /// </summary>
        public static void syncAllOntologies(Action<string> f_out, Action<int> f_progress)
        {
            f_out("\n - Synchronizing ontologies - \n"); 

            // get service context ir order to specify for which site actions shall be performed for
            SPServiceContext context = SPServiceContext.Current;
            // The client is built from SPServiceContext.Current, which must be available in the
            // calling process.
            CalmebexClient client = new CalmebexClient(context);

            CalmebexServiceApplication serviceApplication = CalmebexServiceApplication.getCalmebexServiceApplication();
            INowShareService ns = new NowShareService(serviceApplication);

            // drop all graphs
            f_out("Dropping existing ontologies...");

            List<Uri> graphs = client.ListGraphs();
            foreach(Uri graph in graphs) {
                // Each graph is dropped on its own. DROP SILENT keeps a missing graph from being
                // an error, and any other exception is written to f_out so the remaining graphs
                // are still dropped.
                try
                {
                    ns.Sparqlupdate("DROP SILENT GRAPH <" + graph.AbsoluteUri + ">");
                    f_out("\tOntology dropped: " + graph.AbsoluteUri);
                }catch (Exception e)
                {
                    f_out(e.Message);
                }
            }

            f_out("done.");

            // search for Ontology items
            f_out("Searching for uploaded ontologies...");
            List<SPListItem> items = new List<SPListItem>();
            // Only each site's root web and its direct subwebs are scanned; webs nested deeper are
            // not visited.
            foreach (SPSite site in CalmebexTools.getAllSitesWithCT("OntologyMetadata"))
            {
                f_out(site.Url+"...");
                foreach(SPList list in site.RootWeb.Lists) {
                    if (list.ContentTypes["OntologyMetadata"] != null)
                    {
                        f_out("\t" + list.Title+"...");
                        foreach (SPListItem item in list.Items)
                        {
                            // The value must equal the choice "uploaded" created in
                            // initializeOntologyMetdataCT, so items marked "not uploaded" or left
                            // empty are skipped, as are lists without the column.
                            if(item.Fields.ContainsField("Upload Status") && item["Upload Status"] != null && item["Upload Status"].Equals("uploaded"))
                            {
                                f_out("\t\t [found]" + item.Title);
                                items.Add(item); 
                            }
                        }
                    }
                }
                // This repeats the scan above for the subwebs, so a change to the filter must be
                // made in both places.
                foreach (SPWeb web in site.RootWeb.Webs)
                {
                    f_out(web.Url + "...");
                    foreach (SPList list in web.Lists)
                    {
                        if (list.ContentTypes["OntologyMetadata"] != null)
                        {
                            f_out("\t" + list.Title + "...");
                            foreach (SPListItem item in list.Items)
                            {
                                if (item.Fields.ContainsField("Upload Status") && item["Upload Status"] != null && item["Upload Status"].Equals("uploaded"))
                                {
                                    f_out("\t\t [found]" + item.Title);
                                    items.Add(item);
                                }
                            }
                        }
                    }
                }
            }
            f_out("done. Found: "+items.Count);


            // load ontologies
            int all = items.Count;
            // all is fixed before the loop. An empty list skips the loop body, so the progress
            // division never divides by zero.
            int ctr = 0;
            f_out("Importing ontologies...");
            
            foreach (SPListItem item in items)
            {
                try
                {
                    // An empty Ontology ID passes null to LoadOntology. A relative or malformed
                    // value makes the Uri constructor throw, and a missing value throws on Equals.
                    // Both cases end in the catch below, so the next item still loads.
                    Uri ontologyid = !item["Ontology ID"].Equals("") ? new Uri((String)item["Ontology ID"]) : null;

                    ns.LoadOntology(item.File,ontologyid);
                    // The count shown is ctr before this item's increment, so the first ontology
                    // reports "(0 of 4)" when four were found.
                    f_out("\t (" + ctr + " of " + items.Count + ") [uploaded] " + ontologyid);

                }catch (Exception e)
                {
                    f_out(e.Message);
                }


                // report progress
                int progress = ctr++ * 100 / all;
                // progress uses ctr before its increment: with all = 4 the values sent are 0, 25,
                // 50 and 75, so 100 is not reached. It is sent even when the import failed.
                if (f_progress != null) f_progress(progress);
            }
            f_out("done.");
            
        }



        /// <summary>
        /// Create Content Type for ontologies
        /// </summary>
        public static void initializeOntologyMetdataCT(SPSite site)
        {

            // The web from site.OpenWeb() is disposed by the using block. An existing type is
            // reused, but the column creation and linking below run on every call.
            using (SPWeb rootWeb = site.OpenWeb())
            {
                // create content type
                SPContentType ct;
                if (rootWeb.ContentTypes["OntologyMetadata"] == null)
                {
                    SPContentTypeId parent = SPBuiltInContentTypeId.Document;
                    // The type is created under the "CALMEBEX" group, which deleteOntologyMetdataCT
                    // later uses to find the columns to remove.
                    ct = ContentTypeTools.CreateSiteContentType(rootWeb, "OntologyMetadata", parent, "CALMEBEX");

                    rootWeb.AllowUnsafeUpdates = true;
                    ct.Update();
                    rootWeb.AllowUnsafeUpdates = false;
                }
                else { ct = rootWeb.ContentTypes["OntologyMetadata"]; }
                

                SPField fd;

                // Every column is put in the "CALMEBEX" group. deleteOntologyMetdataCT deletes all
                // web fields in that group, so a new column placed elsewhere would survive a
                // delete.
                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "Documentation", SPFieldType.Text, "CALMEBEX");
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);

                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "Classes", SPFieldType.Number, "CALMEBEX");
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);

                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "Individuals", SPFieldType.Number, "CALMEBEX");
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);

                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "ObjectProperties", SPFieldType.Number, "CALMEBEX");
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);

                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "DataProperties", SPFieldType.Number, "CALMEBEX");
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);

                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "AnnotationProperties", SPFieldType.Number, "CALMEBEX");
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);

                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "Properties", SPFieldType.Number, "CALMEBEX");
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);

                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "Triples", SPFieldType.Number, "CALMEBEX");
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);

                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "Axioms", SPFieldType.Number, "CALMEBEX");
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);

                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "Ontology Version", SPFieldType.Text, "CALMEBEX");
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);

                // Ontology ID is a Text column; syncAllOntologies casts its value to string and
                // builds a Uri from it, so it must hold an absolute URI or be empty.
                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "Ontology ID", SPFieldType.Text, "CALMEBEX");
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);

                
                StringCollection langChoices = new StringCollection();
                langChoices.Add("RDF Schema");
                langChoices.Add("OWL 2 DL");
                langChoices.Add("OWL 2 Full");
                langChoices.Add("OWL 2 EL");
                langChoices.Add("OWL 2 QL");
                langChoices.Add("OWL 2 RL");
                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "Ontology Language", SPFieldType.Choice, "CALMEBEX", langChoices);
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);

                StringCollection syntaxChoices = new StringCollection();
                syntaxChoices.Add("RDF/XML");
                syntaxChoices.Add("NTriples");
                syntaxChoices.Add("Turtle");
                syntaxChoices.Add("Notation3");
                syntaxChoices.Add("RDF/JSON");
                syntaxChoices.Add("RDFa 1.0");
                syntaxChoices.Add("TrigG (Turtle with Named Graphs)");
                syntaxChoices.Add("TriX (Named Graphs in XML)");
                syntaxChoices.Add("NQuads (NTriples plus Context)");
                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "Syntax", SPFieldType.Choice, "CALMEBEX", syntaxChoices);
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);

                // Choice values are stored as these literal strings. syncAllOntologies matches
                // "uploaded" exactly, so renaming it stops uploaded items from being found.
                StringCollection uploadStatusChoices = new StringCollection();
                uploadStatusChoices.Add("uploaded");
                uploadStatusChoices.Add("not uploaded");
                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "Upload Status", SPFieldType.Choice, "CALMEBEX", uploadStatusChoices);
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);

                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "Deployed to termstore", SPFieldType.Text, "CALMEBEX");
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);

                fd = ContentTypeTools.CreateSiteColumn(rootWeb, "Deployed to group", SPFieldType.Text, "CALMEBEX");
                ContentTypeTools.AddFieldToContentType(rootWeb, ct.Id, fd);
            }
        }


        /// <summary>
        /// Removes the CALMEBEX site columns and then the OntologyMetadata content type. Errors are
        /// logged, never thrown.
        /// </summary>
        public static void deleteOntologyMetdataCT(SPSite site)
        {
            // Columns are removed first, then the content type. The outer catch turns any failure,
            // such as from OpenWeb or a field Delete, into a log entry, so columns already deleted
            // stay deleted.
            try
            {
                using (SPWeb web = site.OpenWeb())
                {
                    for (int i = web.Fields.Count - 1; i >= 0; i--)
                    {
                        // Walks backwards, so a Delete does not move the fields still to visit.
                        if (web.Fields[i].Group == "CALMEBEX") web.Fields[i].Delete();
                    }


                    try
                    {
                        // The indexer returns null when the type does not exist, so Delete then
                        // throws NullReferenceException. The inner catch logs it, and web.Update
                        // is skipped.
                        web.ContentTypes["OntologyMetadata"].Delete();
                        web.AllowUnsafeUpdates = true;
                        web.Update();
                        web.AllowUnsafeUpdates = false;
                    }
                    catch (NullReferenceException)
                    {
                        Logger.error("Error when deleting 'OntologyMetadata' content type");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.error("Error when deleting 'OntologyMetadata' content type. " + e.Message);
            }
        }
    }
}
