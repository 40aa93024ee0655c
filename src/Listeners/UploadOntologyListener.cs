using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.SharePoint;
using System.Web;
using Calmebex.ServiceLibrary;
using Calmebex.ServiceLibrary.Tools;
using SPAlert = Microsoft.SharePoint.SPAlert;
using Microsoft.SharePoint.Administration;
using SPServiceContext = Microsoft.SharePoint.SPServiceContext;
using Calmebex.ServiceLibrary.Client;
using Calmebex.ServiceLibrary.Services.NowShare;
using VDS.RDF.Query;

namespace Calmebex.ServiceLibrary.Listeners {
    /// <summary>
    /// The listener on the ontology list.
    /// </summary>
    public class UploadOntologyListener : SPItemEventReceiver {
        /// <summary>
        /// Captured in the constructor because the posted files are read from the request later. It
        /// is null when the receiver is created outside a web request, and then the helpers find no
        /// uploaded content.
        /// </summary>
        private HttpContext _context;

        /// <summary>
        /// Constructs the listener.
        /// </summary>
        public UploadOntologyListener() {
            this._context = HttpContext.Current;
        }

        /// <summary>
        /// This method is invoked when the user add an entry to the ontology list.
        /// </summary>
        /// <param name="properties"></param>
        public override void ItemAdding(SPItemEventProperties properties) {
            base.ItemAdding(properties);

            // we are only interested in entries that have the OntologyMetadata content type.
            if (properties.List.ContentTypes["OntologyMetadata"] == null) {
                return;
            }
            Tools.OntologyMetadata om;
            StringBuilder fileContent;
            // The result is not used; a failure cancels the add through properties.Status, which
            // checkForValidOntology sets.
            checkForValidOntology(properties, out om, out fileContent);
        }

        /// <summary>
        /// Expects fileName to be as specified
        /// Opens Stream
        /// fileContent becomes StringBuilder-instance
        /// extension becomes the actual file-extension e.g. .ttl (lower)
        /// </summary>
        /// <param name="properties"></param>
        /// <param name="fileContent"></param>
        /// <param name="fileExtension"></param>
        private void getFileToUploadContent(SPItemEventProperties properties, out StringBuilder fileContent, out string fileExtension) {
            fileExtension = "";
            fileContent = new StringBuilder();
            // The item's file name is matched case-insensitively against the posted files. The
            // loop does not stop, so if several names match, the last one wins.
            string fileName = Path.GetFileName(properties.BeforeUrl);

            if (_context == null) return;

            var uploadedFiles = _context.Request.Files;
            for (int i = 0; i < uploadedFiles.Count; i++) {
                var currentFile = uploadedFiles[i];
                if (fileName.Equals(Path.GetFileName(currentFile.FileName),
                        StringComparison.OrdinalIgnoreCase)) {
                    var fileStream = currentFile.InputStream;
                    // Rewound because the request stream may already have been read.
                    fileStream.Position = 0;
                    fileContent = new StringBuilder(new StreamReader(fileStream).ReadToEnd());
                    // Lowercased so ".TBX" matches the ".tbx" test, which is an ordinal
                    // comparison.
                    fileExtension = VDS.RDF.MimeTypesHelper.GetTrueFileExtension(currentFile.FileName).ToLower();
                }
            }
        }

        /// <summary>
        /// Checks for empty list collection.
        /// Extracts Metadata from file.
        /// </summary>
        /// <param name="properties"></param>
        /// <param name="om"></param>
        /// <param name="fileContent"></param>
        private bool checkForValidOntology(SPItemEventProperties properties, out Tools.OntologyMetadata om, out StringBuilder fileContent) {
            // Returns true with om null for .tbx files and true with om set for other content.
            // Returns false when the content type is missing, no content was posted, or parsing
            // fails.
            om = null;
            fileContent = new StringBuilder();

            // we are only interested in entries that have the OntologyMetadata content type.
            if (properties.List.ContentTypes["OntologyMetadata"] == null) {
                return false;
            }

            try {
                string fileExtension;
                getFileToUploadContent(properties, out fileContent, out fileExtension);
                // No matching posted file means this is not treated as an ontology, and it is not
                // an error.
                if (fileContent.Length == 0) return false;

                bool isExtracted = false;
                // the .tbx vocabularies are handled differently and do not produce OntologyMetadata objects
                
                if (fileExtension.Equals(".tbx")) {
                    isExtracted = true;
                    return true;
                }

                if (!isExtracted) {
                    // Try to extract the metadata by using the dotNETRDF data parser on the string.
                    om = new OntologyMetadata(fileContent);
                    return true;
                }
                return false;
            }
            catch (Exception ex) {
                // In a before-event this cancels the change and shows ErrorMessage to the user.
                properties.Status = SPEventReceiverStatus.CancelWithError;
                properties.ErrorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// This receiver is invoked if an entry is added to the ontology list.
        /// The metadata of the file is extracted and written to the list item.
        /// </summary>
        /// <param name="properties"></param>
        public override void ItemAdded(SPItemEventProperties properties) {
            base.ItemAdded(properties);

            if (properties.List.ContentTypes["OntologyMetadata"] == null) {
                return;
            }

            using (SPWeb web = properties.OpenWeb()) {
                try {
                    SPList list = web.Lists[properties.ListTitle];
                    SPListItem item = list.GetItemById(properties.ListItemId);
                    // Reads the stored file from the list rather than the request, so this works
                    // without an HTTP context.
                    Stream file = item.File.OpenBinaryStream();

                    Logger.debug("==================================================");
                    Logger.debug("Item:      " + item);
                    Logger.debug("Fields:    " + item.Fields);
                    Logger.debug("Properties:" + item.Properties);
                    Logger.debug("XML:       " + item.Xml);


                    // create metadata object
                    Tools.OntologyMetadata om;
                    using (file) om = new OntologyMetadata(file);

                    // Allows the write without form digest validation. It is reset after
                    // SystemUpdate; if an exception is thrown first, it stays set until the web is
                    // disposed.
                    web.AllowUnsafeUpdates = true;
                    // update item
                    updateProperties(item, om);

                    // false: no new version is created, and Modified and Editor stay unchanged.
                    item.SystemUpdate(false);
                    web.AllowUnsafeUpdates = false;
                }
                catch (Exception ex) {
                    // The item already exists at this point; the status carries the message.
                    properties.Status = SPEventReceiverStatus.CancelWithError;
                    properties.ErrorMessage = ex.Message;
                }
            }
        }

        /// <summary>
        /// Updates the metadata properties in the site based on the info object.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="metadata"></param>
        private static void updateProperties(SPListItem item, OntologyMetadata metadata) {

            // Null text values are written as empty strings; the count values are passed as they
            // are.
            string uri = (metadata.uri == null) ? "" : metadata.uri;
            setProperty(item, "Ontology_x0020_ID", uri);
            setProperty(item, "Classes", metadata.classes);
            setProperty(item, "AnnotationProperties", metadata.annot_properties);
            setProperty(item, "DataProperties", metadata.data_properties);
            setProperty(item, "Individuals", metadata.individuals);
            setProperty(item, "ObjectProperties", metadata.obj_properties);
            setProperty(item, "Properties", metadata.properties);
            setProperty(item, "Triples", metadata.triples);
            string documentation = (metadata.documentation == null) ? "" : metadata.documentation;
            setProperty(item, "Documentation", documentation);
            string syntax = (metadata.syntax == null) ? "" : metadata.syntax;
            setProperty(item, "Syntax", syntax);
            string title = (metadata.title == null) ? "" : metadata.title;
            setProperty(item, "Title", title);
            string version = (metadata.version == null) ? "" : metadata.version;
            setProperty(item, "Ontology_x0020_Version", version);
            // Every metadata refresh marks the item as not uploaded, so its triplestore copy has
            // to be uploaded again.
            setProperty(item, "Upload_x0020_Status", "not uploaded");
        }

        /// <summary>
        /// Sets a single metadata property in the site.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="property"></param>
        /// <param name="value"></param>
        private static void setProperty(SPListItem item, string property, object value) {
            // A column that cannot be set is logged and skipped so the remaining columns are still
            // written.
            try {
                item[property] = value;
            }
            catch (Exception e) {
                Logger.error("Cannot set property '"+property+"'.", e);
                // ignore
            }
        }


        /// <summary>
        /// This receiver is invoked if an entry is changed in the ontology list.
        /// The ontology list information is updated.
        /// </summary>
        /// <param name="properties"></param>
        public override void ItemUpdated(SPItemEventProperties properties) {
            Tools.OntologyMetadata om;
            StringBuilder fileContent;

            base.ItemUpdated(properties);

            if (properties.List.ContentTypes["OntologyMetadata"] == null) {
                return;
            }

            // Have to make sure it actually is an ontology
            checkForValidOntology(properties, out om, out fileContent);
            // No posted file content, for example a property-only edit, means there is nothing to
            // re-read; nor is there without metadata (a .tbx file, or a file that did not parse).
            if (fileContent.ToString().Equals("") || om == null) return;

            using (SPWeb web = properties.OpenWeb()) {
                SPList list = web.Lists[properties.ListTitle];
                SPListItem item = list.GetItemById(properties.ListItemId);

                web.AllowUnsafeUpdates = true;
                // Firing is switched off so the SystemUpdate below does not raise ItemUpdated
                // again and recurse.
                base.EventFiringEnabled = false;

                updateProperties(item, om);

                // set Upload Status of edited item to 'not uploaded' (one could argue this should not be done here --> might change).
                item["Upload_x0020_Status"] = "not uploaded";

                item.SystemUpdate(false);

                base.EventFiringEnabled = true;
                web.AllowUnsafeUpdates = false;
            }
        }

        /// <summary>
        /// This receiver is invoked if an entry is to be changed in the ontology list.
        /// Triplestore is updated.
        /// </summary>
        /// <param name="properties"></param>
        /// <param name="doUpdateTriplestore"></param>
        public void ItemUpdatingHandler(SPItemEventProperties properties, bool doUpdateTriplestore)
        {
            // Not an override; the caller decides whether the triplestore is touched.
            base.ItemUpdating(properties);

            if (properties.List.ContentTypes["OntologyMetadata"] == null)
            {
                return;
            }

            Tools.OntologyMetadata om;
            StringBuilder fileStringContent;
            if (!checkForValidOntology(properties, out om, out fileStringContent)) {
                return;
            }

            // A .tbx vocabulary yields no metadata and leaves the triplestore alone.
            if (doUpdateTriplestore && om != null) updateTriplestore(properties, om, fileStringContent);
        }

        /// <summary>
        /// Builds the SPARQL update command that drops the given graph.
        /// </summary>
        /// <param name="graphUri"></param>
        /// <returns></returns>
        private static string dropGraphCommand(string graphUri) {
            // SILENT lets the drop succeed when the graph does not exist. SetUri inserts the value
            // as an IRI rather than by string concatenation. new Uri throws on relative or
            // malformed ids.
            SparqlParameterizedString command = new SparqlParameterizedString("DROP SILENT GRAPH @graph");
            command.SetUri("graph", new Uri(graphUri));
            return command.ToString();
        }

        /// <summary>
        /// This method updates the triplestore.
        /// Properties are read from the ontology list (ontology uri, upload status).
        /// Triplestore entries are deleted.
        /// </summary>
        /// <param name="properties"></param>
        /// <param name="metadataNew"></param>
        /// <param name="newFileContent"></param>
        private void updateTriplestore(SPItemEventProperties properties, Tools.OntologyMetadata metadataNew, StringBuilder newFileContent) {
            try {
                using (SPWeb web = properties.OpenWeb()) {
                    SPList list = web.Lists[properties.ListTitle];
                    SPListItem item = list.GetItemById(properties.ListItemId);
                    SPFile file = item.File;
                    // get OA's metadata
                    Stream infile = readFile(properties);
                    if (infile == null) return;
                    // During ItemUpdating the stored file is still the previous version, so om
                    // describes the old ontology.
                    Stream storedFile = file.OpenBinaryStream();
                    Tools.OntologyMetadata om;
                    using (storedFile) om = new OntologyMetadata(storedFile);
                    // resolve the service application of the current context
                    SPServiceContext context = SPServiceContext.Current;
                    CalmebexClient client = new CalmebexClient(context);
                    string guid = client.GetCalmebexSAGUID();
                    // A value that is not GUID-shaped throws FormatException, and the outer catch
                    // cancels the update.
                    Guid appID = new System.Guid(guid);
                    // as yields null when the object is not a CalmebexServiceApplication.
                    CalmebexServiceApplication currentApplication = SPFarm.Local.GetObject(appID) as CalmebexServiceApplication;

                    INowShareService ns = new NowShareService(currentApplication);

                    // Same id: the old graph is dropped whatever its upload status. A null old uri
                    // throws here, and the outer catch cancels.
                    if (om.uri.Equals(metadataNew.uri)) {
                        // if old uri equals new uri delete the ontology from triplestore, an update follows in the caller
                        ns.Sparqlupdate(dropGraphCommand(om.uri));
                    }
                    else {
                        //retrieve the triplestore graphs
                        List<Uri> graphs = client.ListGraphs();
                        // does new uri exist in existing graphs??
                        bool newUriExists = graphs.Contains(new Uri(metadataNew.uri));
                        // has the old version have been uploaded?
                        bool uploaded = item["Upload_x0020_Status"] != null && item["Upload_x0020_Status"].Equals("uploaded");

                        // the old version was uploaded, so it is deleted from the triplestore, an update follows in the caller
                        if (uploaded && !newUriExists) {
                            try {
                                ns.Sparqlupdate(dropGraphCommand(om.uri));
                            }
                            catch (VDS.RDF.Parsing.RdfParseException rpe) {
                                properties.Status = SPEventReceiverStatus.CancelWithError;
                                string errorMessage =  "Error during parsing: " + rpe.Message;
                                properties.ErrorMessage = errorMessage;
                            }
                        }
                        // an ontology with the new ID is already uploaded
                        if (uploaded && newUriExists) {
                            properties.Status = SPEventReceiverStatus.CancelWithError;
                            string errorMessage = "Cannot upload this ontology. An ontology with its ID '"
                                + metadataNew.uri + "' is already uploaded.";
                            properties.ErrorMessage = errorMessage;
                        }
                    }
                }
            }
            catch (Exception ex) {
                properties.Status = SPEventReceiverStatus.CancelWithError;
                string errorMessage = ex.Message;
                properties.ErrorMessage = errorMessage;
            }
        }

        /// <summary>
        /// This receiver is invoked if an entry is to be deleted in the ontology list.
        /// </summary>
        /// <param name="properties"></param>
        public override void ItemDeleting(SPItemEventProperties properties) {
            base.ItemDeleting(properties);
        }

        /// <summary>
        /// This receiver is invoked when an item in the ontology list is checked in.
        /// </summary>
        /// <param name="properties"></param>
        public override void ItemCheckingIn(SPItemEventProperties properties) {
            base.ItemCheckingIn(properties);
        }

        /// <summary>
        /// This receiver is invoked when an item in the ontology list is checked out.
        /// </summary>
        /// <param name="properties"></param>
        public override void ItemCheckingOut(SPItemEventProperties properties)
        {
            base.ItemCheckingOut(properties);
        }
        /// <summary>
        /// This receiver is invoked when a check out in the ontology list is undone.
        /// </summary>
        /// <param name="properties"></param>
        public override void ItemUncheckingOut(SPItemEventProperties properties)
        {
            base.ItemUncheckingOut(properties);
        }

        /// <summary>
        /// Returns the stream of the new ontology file.
        /// </summary>
        /// <param name="properties"></param>
        /// <returns></returns>
        private Stream readFile(SPItemEventProperties properties) {
            // Same matching as getFileToUploadContent, but the first matching file is returned
            // here. The stream belongs to the request and is rewound to the start.
            if (_context == null) return null;
            string fileName = Path.GetFileName(properties.BeforeUrl);
            var uploadedFiles = _context.Request.Files;
            for (int i = 0; i < uploadedFiles.Count; i++) {
                var currentFile = uploadedFiles[i];
                if (fileName.Equals(Path.GetFileName(currentFile.FileName),
                        StringComparison.OrdinalIgnoreCase)) {
                    var fileStream = currentFile.InputStream;
                    fileStream.Position = 0;
                    return fileStream;
                }
            }
            return null;
        }


        /// <summary>
        /// Creates a stream from a string.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private Stream GenerateStreamFromString(string s) {
            // The writer is not disposed because that would close the MemoryStream. The position
            // is reset so readers start at the first byte.
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }
    }
}
