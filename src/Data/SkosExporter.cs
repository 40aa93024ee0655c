/*
 * Builds an RDF graph of SKOS concepts from SharePoint managed-metadata term sets and writes it as
 * RDF/XML, Turtle, Notation3 or N-Triples. A public constructor sets the export scope to one site,
 * term store, group or term set. findRelevantTermSets expands that scope down to term sets, and
 * getModel adds each set as a concept scheme, with its terms as concepts, to one shared graph. The
 * Stream and file overloads both run through the TextWriter overload. Every link helper resolves
 * its target through getUri, so a linked node is the same node as that term's own concept node.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VDS.RDF.Writing;
using VDS.RDF.Parsing;
using VDS.RDF;
using Microsoft.SharePoint.Taxonomy;
using System.IO;
using VDS.RDF.Parsing.Handlers;
using VDS.Common;
using VDS.RDF.Query;
using VDS.RDF.Writing.Formatting;
using VDS.RDF.Query.Datasets;
using VDS.RDF.Config;
using VDS.Web;
using VDS.RDF.Nodes;
using VDS.RDF.Storage;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using VDS.RDF.Shacl;
using VDS.RDF.Writing.Serialization;
using System.Security.AccessControl;
using System.Security.Policy;
using System.Security.Principal;


namespace Calmebex.ServiceLibrary.Data
{
    public class SkosExporter
    {
        /// <summary>
        /// Output syntaxes the export methods accept; the TextWriter overload picks one dotNetRDF
        /// writer for each value.
        /// </summary>
        public enum FORMAT
        {
            RDFXML,
            Turtle,
            Notation3,
            NTriples
        }
        


        /// <summary>
        /// File extension for each format, keyed by the same enum values the export switches on;
        /// for example, Turtle maps to ttl.
        /// </summary>
        public static Dictionary<FORMAT, String> suffixForFormat = new Dictionary<FORMAT, string>()
        {
            {FORMAT.RDFXML,"rdf"},
            {FORMAT.Turtle,"ttl"},
            {FORMAT.Notation3,"n3"},
            {FORMAT.NTriples,"nt"}
        };



        /// <summary>
        /// Static factory shared by all instances; every URI and literal node in the model is
        /// created through it.
        /// </summary>
        private static NodeFactory f = new NodeFactory();

        /// <summary>
        /// The rdf:type predicate, used to type the scheme node as ConceptScheme and each term node
        /// as Concept.
        /// </summary>
        private static INode RDF_TYPE = f.CreateUriNode(new Uri(@"http://www.w3.org/1999/02/22-rdf-syntax-ns#type"));

        /// <summary>
        /// Starting value of _prefix; both generated term-set URIs and generated term URIs begin
        /// with it.
        /// </summary>
        private static string DEFAULT_URI_PREFIX = "http://example.com/";

        
        /// <summary>
        /// addTaggingRule sets this while the model is built, and each export clears it first. It
        /// tells the TextWriter overload whether the current graph holds tagging rules and so needs
        /// the l2 namespace.
        /// </summary>
        private bool _rulesPresent = false;

        /// <summary>
        /// Scope sources: each public constructor sets exactly one of these four and leaves the
        /// rest null, and findRelevantTermSets starts its walk from whichever one is set.
        /// </summary>
        private SPSite _site;
        private TermStore _store;
        private Group _group;
        private TermSet _termSet;

        /// <summary>
        /// Names stored by the store, group or set constructors; where createUriString finds one
        /// non-null, it uses it in place of the name read from the term set being exported.
        /// </summary>
        private String _termStoreName;
        private String _groupName;
        private String _termSetName;


        

        /// <summary>
        /// Base for generated URIs and for the terms namespace. Set it before calling an export
        /// method, because URIs are built during the export.
        /// </summary>
        public string _prefix { get; set; }


        /// <summary>
        /// Exports every term set in every term store the site's taxonomy session exposes.
        /// </summary>
        public SkosExporter(SPSite site)
            : this()
        {
            _site = site;
        }

        /// <summary>
        /// Exports all groups of this store; the stored store name goes into every generated term
        /// URI.
        /// </summary>
        public SkosExporter(TermStore store)
            : this()
        {
            _store = store;
            _termStoreName = store.Name;
        }

        /// <summary>
        /// Exports the term sets of this group only.
        /// </summary>
        public SkosExporter(Group group)
            : this()
        {
            _group = group;
            _groupName = group.Name;
        }

        /// <summary>
        /// Exports this term set only.
        /// </summary>
        public SkosExporter(TermSet termSet)
            : this()
        {
            _termSet = termSet;
            _termSetName = termSet.Name;
        }

        




        /// <summary>
        /// Maps each installed language's LCID to its culture name, for example 1033 to en-US. It
        /// supplies the language tag for labels and notes, and it is the filter that drops any
        /// language not listed.
        /// </summary>
        protected Dictionary<int, string> supportedLangs = new Dictionary<int, string>();

        /// <summary>
        /// Every public constructor runs this first through this(), so _prefix and the language map
        /// exist before any export. Dictionary.Add throws if the installed language list repeats an
        /// LCID.
        /// </summary>
        private SkosExporter()
        {
            _prefix = DEFAULT_URI_PREFIX;

            // Fill dictionary of supported SPLanguages
            SPLanguageCollection languages = SPLanguageSettings.GetGlobalInstalledLanguages(15);
            foreach(SPLanguage lang in languages)
            {
                supportedLangs.Add(lang.LCID,new System.Globalization.CultureInfo(lang.LCID).Name);
            }
        }



        /// <summary>
        /// Serializes into a MemoryStream first, then copies only the written bytes into the
        /// caller's stream. This method flushes the caller's stream but does not close it.
        /// </summary>
        public void exportTaxonomyAsSKOS(Stream stream, FORMAT format, bool exportAvailableForTagging, bool exportGUID, bool exportCreationDate, bool exportCreator, bool exportModificationDate)
        {
            // Create tempory Stream (MemoryStream) and write output into this stream
            MemoryStream ms = new MemoryStream();
            StreamWriter writer = new StreamWriter(ms, System.Text.Encoding.UTF8);

            exportTaxonomyAsSKOS(writer, format, exportAvailableForTagging, exportGUID, exportCreationDate, exportCreator, exportModificationDate);

            BinaryWriter bw = new BinaryWriter(stream);

            // GetBuffer returns the whole backing array, including unused capacity filled with
            // zero bytes, so the end is found by scanning back to the last nonzero byte. Example:
            // a 256-byte array holding 200 bytes of output stops the scan at index 199, and 200
            // bytes are written.
            byte[] bytesWithZeros = ms.GetBuffer();
            int actualBytesCount = bytesWithZeros.Length - 1;
            while (bytesWithZeros[actualBytesCount] == 0x00) actualBytesCount--;

            bw.Write(ms.GetBuffer(), 0, actualBytesCount + 1);
            bw.Flush();
            stream.Flush();

            writer.Close();
        }

        /// <summary>
        /// Output is UTF-8; Encoding.UTF8 also writes a byte order mark at the start of the file.
        /// </summary>
        public void exportTaxonomyAsSKOS(String fileName, FORMAT format,bool exportAvailableForTagging, bool exportGUID, bool exportCreationDate,bool exportCreator, bool exportModificationDate)
        {
            
            // FileMode.Create overwrites an existing file. The writer, and with it the file, is
            // closed when the export ends, also when it fails.
            FileStream fs = new FileStream(fileName, FileMode.Create);
            using (StreamWriter writer = new StreamWriter(fs, System.Text.Encoding.UTF8))
                exportTaxonomyAsSKOS(writer,format,exportAvailableForTagging, exportGUID, exportCreationDate, exportCreator, exportModificationDate);

            

        }


        /// <summary>
        /// Picks a writer for format, builds the whole graph from every relevant term set, then
        /// registers prefixes and saves. The graph must be complete before the prefix step, because
        /// _rulesPresent is known only after every tagging rule has been read.
        /// </summary>
        public void exportTaxonomyAsSKOS(TextWriter writer, FORMAT format, bool exportAvailableForTagging, bool exportGUID, bool exportCreationDate, bool exportCreator, bool exportModificationDate)
        {
            // Create writer
            IRdfWriter rdfWriter = null;
            switch (format)
            {
                case FORMAT.RDFXML:
                    rdfWriter = new PrettyRdfXmlWriter();
                    break;
                case FORMAT.Turtle:
                    rdfWriter = new CompressingTurtleWriter(TurtleSyntax.W3C);
                    break;
                case FORMAT.Notation3:
                    rdfWriter = new Notation3Writer();
                    break;
                case FORMAT.NTriples:
                    rdfWriter = new NTriplesWriter();
                    break;
            }

            // Cleared here so that a flag left from an earlier export on the same instance does
            // not add the l2 prefix.
            _rulesPresent = false;

            // Obtain model
            IGraph model = new Graph();

            // The graph keeps each distinct triple once, so the same link asserted by more than
            // one helper or term set is not duplicated in the output.
            List<TermSet> termSets = findRelevantTermSets();
            foreach (TermSet termSet in termSets)
            {
                getModel(termSet, model, exportAvailableForTagging, exportGUID, exportCreationDate, exportCreator, exportModificationDate);
            }




            // Do not change URLs
            if (format != FORMAT.NTriples)
            {
                ((IPrettyPrintingWriter)rdfWriter).PrettyPrintMode = true;
                ((INamespaceWriter)rdfWriter).DefaultNamespaces.AddNamespace("skos", new Uri("http://www.w3.org/2004/02/skos/core#"));
                ((INamespaceWriter)rdfWriter).DefaultNamespaces.AddNamespace("skos-xl", new Uri("http://www.w3.org/2008/05/skos-xl#"));
                ((INamespaceWriter)rdfWriter).DefaultNamespaces.AddNamespace("dcterms", new Uri("http://purl.org/dc/terms/"));
                ((INamespaceWriter)rdfWriter).DefaultNamespaces.AddNamespace("calmebex", new Uri("http://vocab.example/ontologies/calmebex/"));
                ((INamespaceWriter)rdfWriter).DefaultNamespaces.AddNamespace("terms", new Uri(_prefix));

                // N-Triples has no prefix declarations, so this whole block runs only for the
                // other three writers. The l2 prefix is added only when some term carried a
                // tagging rule.
                if (_rulesPresent)
                {
                    ((INamespaceWriter)rdfWriter).DefaultNamespaces.AddNamespace("l2", new Uri("http://layer2.de/"));
                }
            }


            // Serializing the model
            rdfWriter.Save(model, writer);
                       
            
        }



        /// <summary>
        /// Find all TermSets which are relevant based on the available information.
        /// </summary>
        /// <returns></returns>
        private List<TermSet> findRelevantTermSets()
        {

            // Collections of TermStores, Groups and TermSets which are relevant
            List<TermStore> termStores = new List<TermStore>();
            // Each level is filled from the level above plus any object given directly: a site
            // yields its stores, stores yield groups, and groups yield term sets. With one scope
            // object set, the list holds the term sets under it.
            List<Group> groups = new List<Group>();
            List<TermSet> termSets = new List<TermSet>();


            // Find TermStores in SPSite
            if (_site != null)
            {
                TaxonomySession ts = new TaxonomySession(_site);
                foreach (TermStore store in ts.TermStores)
                {
                    termStores.Add(store);
                }

            }

            // Find TermStores specified
            if (_store != null)
            {
                termStores.Add(_store);
            }

            // Find Groups in Termstores
            foreach (TermStore store in termStores)
            {
                foreach (Group group in store.Groups)
                {
                    groups.Add(group);
                }
            }

            // Find Groups specified
            if (_group != null)
            {
                groups.Add(_group);
            }

            // Find TermSets in Groups
            foreach (Group group in groups)
            {
                foreach (TermSet termSet in group.TermSets)
                {
                    termSets.Add(termSet);
                }
            }

            // Add TermSet specified
            if (_termSet != null)
            {
                termSets.Add(_termSet);
            }

            // The list is empty when the chosen scope contains no term sets, and the export then
            // writes a graph with no triples.
            return termSets;
        }


        /// <summary>
        /// Prefers an absolute URI stored in the term's uri custom property. If the key is missing,
        /// or new Uri rejects the value (for example, a relative path), a URI is generated from the
        /// prefix, names and term id instead.
        /// </summary>
        private Uri getUri(Term t)
        {
            if (t.CustomProperties.ContainsKey("uri"))
            {
                try
                {
                    return new Uri(t.CustomProperties["uri"]);

                }
                catch (UriFormatException)
                {
                    return createUri(t);
                }
            }
            else
            {
                return createUri(t);
            }
        }

        /// <summary>
        /// Base path for generated term URIs: the term set's URI string with a trailing slash.
        /// </summary>
        private string getPrefix(Term t)
        {
            return createUriString(t.TermSet) + "/";
        }



        /// <summary>
        /// Create String URI for TermSet t
        /// </summary>
        /// <param name="t">TermSet which provides TermStore, Group and TermSet for generating URI</param>
        /// <returns>String URI for TermSet t</returns>
        private String createUriString(TermSet t)
        {

            // Check if TermStore is specified
            if (_termStoreName != null)
            {
                // Check if Group is specified
                if (_groupName != null)
                {
                    // Check if TermSet is specified
                    if (_termSetName != null)
                    {
                        // All, TermStore, Group and TermSet are specified
                        return _prefix + _termStoreName + "/" + _groupName + "/" + _termSetName;
                    }
                    else
                    {
                        // TermStore and Group are specified
                        return _prefix + _termStoreName + "/" + _groupName + "/" + t.Name;
                    }
                }
                else
                {
                    // Only TermStore is specified
                    return _prefix + _termStoreName + "/" + t.Group.Name + "/" + t.Name;
                }
            }
            else
            {
                // TermStore is not specified...
                return _prefix + t.TermStore.Name + "/" + t.Group.Name + "/" + t.Name;
            }
        }



        private Uri createUri(Term t)
        {
            return new Uri(getPrefix(t) + t.Id);
        }

        private Uri createUri(TermSet t)
        {
            try
            {
                // If TermSet name is a valid Uri
                return new Uri(t.Name);
            }
            catch
            {
                // Try escaping to create a valid URI
                return new Uri(_prefix + Uri.EscapeDataString(t.Name));
            }

        }

        /// <summary>
        /// Adds one term set to the shared model: first the scheme node with its title and
        /// description, then for each term its type, scheme membership, the optional fields the
        /// flags select, and its labels, notes and links. GetAllTerms returns terms at every depth,
        /// so every term gets its own Concept node here, while addChildren links only to direct
        /// children.
        /// </summary>
        private IGraph getModel(TermSet tSet, IGraph model, bool exportAvailableForTagging, bool exportGUID, bool exportCreationDate, bool exportCreator, bool exportModificationDate)
        {
            Uri termsetUri = createUri(tSet);
            INode termsetNode = f.CreateUriNode(termsetUri);
            model.Assert(termsetNode, RDF_TYPE, SkosVocabulary.ConceptScheme);
            model.Assert(termsetNode, SkosVocabulary.dcTitle, f.CreateLiteralNode(tSet.Name));

            addNotes(tSet, termsetNode, model);  

            foreach (Term t in tSet.GetAllTerms())
            {
                Uri termUri = getUri(t);
                INode termNode = f.CreateUriNode(termUri);

                model.Assert(termNode, RDF_TYPE, SkosVocabulary.Concept);

                model.Assert(termNode, SkosVocabulary.inScheme, termsetNode);
                // Only root terms, those directly under the set, are marked as top concepts.
                if (t.IsRoot)
                {
                    model.Assert(termNode, SkosVocabulary.topConceptOf, termsetNode);
                }

                // Additional Data (optional parameters)
                if (exportGUID)
                {
                    model.Assert(termNode, SkosVocabulary.termID, f.CreateLiteralNode(t.Id.ToString()));
                }

                if (exportCreator)
                {
                    model.Assert(termNode, SkosVocabulary.owner, f.CreateLiteralNode(t.Owner));
                }

                if (exportAvailableForTagging)
                {
                    // ToLiteral turns the bool into a typed boolean literal rather than plain
                    // text.
                    model.Assert(termNode, SkosVocabulary.isAvailableForTagging, t.IsAvailableForTagging.ToLiteral(f));
                }
                
                if (exportCreationDate)
                {
                    // The o format gives a round-trip ISO 8601 string, which is the lexical form
                    // xsd:dateTime expects.
                    model.Assert(termNode, SkosVocabulary.creationDate, f.CreateLiteralNode(t.CreatedDate.ToString("o"), new Uri("http://www.w3.org/2001/XMLSchema#dateTime")));
                }

                if (exportModificationDate)
                {
                    model.Assert(termNode, SkosVocabulary.lastModifiedDate, f.CreateLiteralNode(t.LastModifiedDate.ToString("o"), new Uri("http://www.w3.org/2001/XMLSchema#dateTime")));
                }


                // These helpers only add triples to model, so their order does not change the
                // resulting graph.
                addLabels(t, termNode, model);
                addNotes(t, termNode, model);
                addChildren(t, termNode, model);
                addParents(t, termNode, model);
                addRelated(t, termNode, model);
                addTaggingRule(t, termNode, model);
            }

            return model;


        }

        /// <summary>
        /// The default label for a language becomes prefLabel and all others altLabel. A label in a
        /// language missing from supportedLangs is skipped, as addNotes skips such languages.
        /// </summary>
        private void addLabels(Term term, INode termNode, IGraph model)
        {
            foreach (var l in term.Labels)
            {
                // Language holds an LCID, which serves both as the filter key and to look up the
                // language tag.
                if (!supportedLangs.ContainsKey((int)l.Language)) continue;
                if (l.IsDefaultForLanguage)
                {
                    model.Assert(termNode, SkosVocabulary.prefLabel, f.CreateLiteralNode(l.Value, supportedLangs[(int)l.Language]));
                }
                else
                {
                    model.Assert(termNode, SkosVocabulary.altLabel, f.CreateLiteralNode(l.Value, supportedLangs[(int)l.Language]));
                }
            }
        }

        /// <summary>
        /// Asks the term for a description in every supported language and adds each non-empty one
        /// as a note tagged with that language. A language the call rejects with
        /// ArgumentOutOfRangeException is skipped, and the loop moves on to the next.
        /// </summary>
        private void addNotes(Term term, INode termNode, IGraph model)
        {
            
            foreach (int l in supportedLangs.Keys)
            {
                try
                {
                    String description = term.GetDescription(l);
                    if (description != null && !description.Equals(""))
                    {
                        model.Assert(termNode, SkosVocabulary.note, f.CreateLiteralNode(description, supportedLangs[l]));
                    }

                }
                catch (ArgumentOutOfRangeException)
                {

                }


            }


        }

        /// <summary>
        /// A term set has a single description, so its note carries no language tag.
        /// </summary>
        private void addNotes(TermSet tSet, INode termSetNode, IGraph model)
        {
            String description = tSet.Description;
            if (description != null && !description.Equals(""))
            {
                model.Assert(termSetNode, SkosVocabulary.note, f.CreateLiteralNode(description));

            }

        }

        /// <summary>
        /// Links the term to each direct child. The child is resolved through getUri, so the object
        /// here matches the subject of the child's own Concept triples.
        /// </summary>
        private void addChildren(Term t, INode termNode, IGraph model)
        {
            foreach (Term child in t.Terms)
            {
                Uri childUri = getUri(child);
                INode childNode = f.CreateUriNode(childUri);

                model.Assert(termNode, SkosVocabulary.narrower, childNode);
            }
        }

        /// <summary>
        /// For each additional parent GUID, looks the parent up in the same term set and asserts
        /// parent narrower term, the same direction addChildren uses. Parents not found are
        /// skipped; new Guid throws on a string that is not a GUID, which ends the export.
        /// </summary>
        private void addParents(Term t, INode termNode, IGraph model)
        {
            if (TermTools.hasAdditionalParents(t))
            {
                TermSet ts = t.TermSet;

                String[] parentGUIDs = TermTools.getParentGUIDs(t);

                foreach (String parentGUID in parentGUIDs)
                {
                    Term parentTerm = ts.GetTerm(new Guid(parentGUID));
                    if (parentTerm != null)
                    {
                        Uri parentUri = getUri(parentTerm);
                        INode parentNode = f.CreateUriNode(parentUri);

                        model.Assert(parentNode, SkosVocabulary.narrower, termNode);
                    }
                }
            }
        }

        /// <summary>
        /// Adds related links from this term only; a link back exists only if the other term lists
        /// this one too. Targets not found in this term set are skipped.
        /// </summary>
        private void addRelated(Term t, INode termNode, IGraph model)
        {
            if (TermTools.hasRelatedTerms(t))
            {
                TermSet ts = t.TermSet;

                String[] relatedGUIDs = TermTools.getRelatedGUIDs(t);

                foreach (String relatedGUID in relatedGUIDs)
                {
                    Term relatedTerm = ts.GetTerm(new Guid(relatedGUID));
                    if (relatedTerm != null)
                    {
                        Uri relatedUri = getUri(relatedTerm);
                        INode relatedNode = f.CreateUriNode(relatedUri);

                        model.Assert(termNode, SkosVocabulary.related, relatedNode);
                    }
                }
            }
        }


        /// <summary>
        /// A non-null rule becomes a literal and sets _rulesPresent, which the TextWriter overload
        /// reads once the model is complete.
        /// </summary>
        private void addTaggingRule(Term t, INode termNode, IGraph model)
        {
            String taggingRule = TermTools.getTaggingRule(t);
            if (taggingRule != null)
            {
                _rulesPresent = true;
                model.Assert(termNode, SkosVocabulary.l2Rule, f.CreateLiteralNode(taggingRule));
            }
        }

    }
}
