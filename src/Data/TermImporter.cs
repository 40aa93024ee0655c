using VDS.RDF;
using VDS.RDF.Parsing;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Globalization;

namespace Calmebex.ServiceLibrary.Data
{
    using Calmebex.ServiceLibrary.Tools;

    /// <summary>
    /// Abstract base class for parsing SKOS files.
    /// </summary>
    public abstract class TermImporter
    {
        private const int MAX_DEPTH = 7;
        private const string TEMP_TERM = "__TEMP__TERM__";
        private const string INDENT = "          ";

        //! Name of TermStore the terms should be imported to.
        private string termStoreName;
        //! Name of group the terms should be added to. If group doesn't exist, it is created.
        private string groupName;
        //! Collects error messages that might appear while importing and is returned to the calling service. 
        private List<string> errorMessages;
        //! Language for the term store set in SharePoint. Used for default labels with unknown language. 
        private int defaultLanguageLcid;
        //! Gets or sets the default language for the term store set in SharePoint.
        private int defaultLanguage
        {
            get { return defaultLanguageLcid; }
            set { defaultLanguageLcid = value; }
        }
        //! Supported languages in given term store
        private Dictionary<int, CultureInfo> supportedLangs = new Dictionary<int, CultureInfo>();
        //! Cache for efficient language lookup
        private Dictionary<String, int> lcidCache = new Dictionary<string, int>();

        /// <summary>
        /// Constructor with term store name and group name.
        /// </summary>
        ///         <param name="termStore"> Term store to get basic information from.</param>
        ///         <param name="group"> Group to get basic information from.</param>
        public TermImporter(TermStore termStore, Group group)
            : this(termStore.Name, group.Name)
        {
        }

        /// <summary>
        /// Constructor with term store name and group name.
        /// </summary>
        ///         <param name="termStore"> Term store's guid to get basic information from.</param>
        ///         <param name="group"> Group's guid to get basic information from.</param>
        public TermImporter(Guid termStore, Guid group)
            : this(
                new TaxonomySession(SPContext.Current.Site).TermStores[termStore].Name,
                new TaxonomySession(SPContext.Current.Site).TermStores[termStore].Groups[group].Name)
        {
        }

        /// <summary>
        /// Constructor with term store name and group name.
        /// </summary>
        ///         <param name="termStoreName"> term store's name to get basic information from.</param>
        ///         <param name="groupName"> group's name to get basic information from.</param>
        public TermImporter(string termStoreName, string groupName)
        {
            this.termStoreName = termStoreName;
            this.groupName = groupName;
            this.errorMessages = new List<string>();
            initSupportedLanguages(termStoreName);
        }

        /// <summary>
        /// Gets the error messages.
        /// </summary>
        public List<string> ErrorMessages
        {
            get { return errorMessages; }
        }

        //! Initializes the supported languages and default language for the given term store.
        // Note: This should be done firstly, since we do not want to create term sets with unsupported languages.
        private void initSupportedLanguages(string termStoreName)
        {
            // Without a SharePoint context no languages are loaded, so supportedLangs stays empty
            // and every label is later treated as unsupported.
            if (SPContext.Current == null)
            {
                defaultLanguage = 1033; // english
                return;
            }

            // First throws when no term store has that name, so the constructor fails for an
            // unknown store.
            TermStore termStore = new TaxonomySession(SPContext.Current.Site)
                .TermStores
                .First(x => x.Name.Equals(termStoreName));

            foreach (int lcid in termStore.Languages)
            {
                // Add throws on a duplicate key, so calling this public overload after the
                // constructor already loaded languages fails.
                supportedLangs.Add(lcid, new CultureInfo(lcid));
            }
            defaultLanguage = termStore.DefaultLanguage;
        }

        /// <summary>
        /// Initializes the supported languages and default language for the given term store.
        /// </summary>
        /// <param name="termStoreName">The name of the term store.</param>
        /// <param name="site">The site.</param>
        public void initSupportedLanguages(string termStoreName, SPSite site)
        {
            TermStore termStore = new TaxonomySession(site).TermStores.First(x => x.Name.Equals(termStoreName));
            foreach (int lcid in termStore.Languages)
            {
                supportedLangs.Add(lcid, new CultureInfo(lcid));
            }
            defaultLanguage = termStore.DefaultLanguage;
        }

        /// <summary>
        /// Converts the language codes.
        /// </summary>
        /// <param name="langTag">The language tag.</param>
        /// <returns>Converted language code (Lcid).</returns>
        protected int convertLanguageCodes(String langTag)
        {
            // Null or empty tags map to the store's default language, so untagged labels are still
            // imported.
            if (langTag == null || langTag.Equals(String.Empty))
            {
                return defaultLanguage;
            }
            if (lcidCache.ContainsKey(langTag))
            {
                return lcidCache[langTag];
            }

            //cache didn't hit, look-up Lcid beginning at exact match
            CultureInfo ci = new CultureInfo(langTag);
            // Lookup order is exact culture, then its parent culture, then a supported culture
            // whose parent equals either; e.g. "de-AT" can map to a supported "de-DE" through the
            // shared parent "de".
            if (supportedLangs.ContainsKey(ci.LCID))
            {
                lcidCache.Add(langTag, ci.LCID);
                return ci.LCID;
            }

            //second try: look-up main language tag
            CultureInfo general = ci.Parent;
            if (supportedLangs.ContainsKey(general.LCID))
            {
                lcidCache.Add(langTag, general.LCID);
                return general.LCID;
            }

            //last try: look-up captured general tags
            foreach (int supported in supportedLangs.Keys)
            {
                CultureInfo ciSup = supportedLangs[supported].Parent;
                if (ci.Equals(ciSup) || general.Equals(ciSup))
                {
                    lcidCache.Add(langTag, supported);
                    return supported;
                }
            }

            // A culture with no supported match is still cached and returned; callers skip labels
            // whose LCID is not supported.
            lcidCache.Add(langTag, ci.LCID);
            return ci.LCID;
        }

        /// <summary>
        /// Imports a taxonomy into a termstore, adding all included terms into the given group.
        /// </summary>
        ///         <param name="site">
        /// Can be null, if not run as SPWebService.
        /// The web site will be used to get the correct term store. The term import is made to that store.
        /// </param>
        ///         <param name="item">item which contains SKOS like RDF code.</param>
        ///         <param name="ignoreConstraints">If true, the maximal depth of the term hierarchy is not checked.</param>
        public virtual void importTaxonomy(SPSite site, SPListItem item, bool ignoreConstraints)
        {
            importOrUpdateTaxonomy(site, item, ignoreConstraints, false, false, false, false);
        }

        /// <summary>
        /// Imports a taxonomy into a termstore from a file, ignoring existing terms in SharePoint and adding all included terms into the given group.
        /// </summary>
        ///         <param name="site">
        /// Can be null, if not run as SPWebService.
        /// The web site will be used to get the correct term store. The term import is made to that store.
        /// </param>
        ///         <param name="fileName">fileName of the RDF code in a from.</param>
        ///         <param name="ignoreConstraints">If true, the maximal depth of the term hierarchy is not checked.</param>
        public virtual void importTaxonomy(SPSite site, string fileName, bool ignoreConstraints)
        {
            // The file stream is closed by the StreamReader in prepareTaxonomy; it stays open only
            // if this call throws before the reader is created.
            importOrUpdateTaxonomy(site, File.Open(fileName, FileMode.Open), ignoreConstraints, false, false, false, false);
        }

        /// <summary>
        /// Imports a taxonomy into a termstore, adding all included terms into the given group.
        /// </summary>
        ///         <param name="site">
        ///Can be null, if not run as SPWebService.
        ///The web site will be used to get the correct term store. The term import is made to that store.
        /// </param>
        ///         <param name="file">item which contains SKOS like RDF code.</param>
        ///         <param name="ignoreConstraints">If true, the maximal depth of the term hierarchy is not checked.</param>
        public virtual void importTaxonomy(SPSite site, SPFile file, bool ignoreConstraints)
        {
            importOrUpdateTaxonomy(site, file.OpenBinaryStream(), ignoreConstraints, false, false, false, false);
        }

        /// <summary>
        /// Updates a taxonomy in a termstore according to a given item in an SPList.
        /// </summary>
        ///         <param name="site">
        /// Can be null, if not run as SPWebService.
        /// The web site will be used to get the correct term store. The term import is made to that store.
        /// </param>
        ///         <param name="item">item which contains RDF code.</param>
        ///         <param name="ignoreConstraints">If true, the maximal depth of the term hierarchy is not checked.</param>
        ///         <param name="moveTerms">if true, terms in termstore are moved according to the hierarchy in the RDF code.</param>
        ///         <param name="deleteObsoleteTerms">if true, terms no longer defined in the RDF code are deleted.</param>
        ///         <param name="deleteManuallyCreatedTerms">if true, terms which have no uri in their custom properties are deleted.</param>
        public virtual void updateTaxonomy(SPSite site, SPListItem item, bool ignoreConstraints, bool moveTerms,
            bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels)
        {
            importOrUpdateTaxonomy(site, item, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
        }

        /// <summary>
        /// Updates a taxonomy in a termstore according to a given file.
        /// </summary>
        ///         <param name="site">
        /// Can be null, if not run as SPWebService.
        /// The web site will be used to get the correct term store. The term import is made to that store.
        /// </param>
        ///         <param name="fileName">fileName of the RDF code in a from.</param>
        ///         <param name="ignoreConstraints">If true, the maximal depth of the term hierarchy is not checked.</param>
        ///         <param name="moveTerms">if true, terms in termstore are moved according to the hierarchy in the RDF code.</param>
        ///         <param name="deleteObsoleteTerms">if true, terms no longer defined in the RDF code are deleted.</param>
        ///         <param name="deleteManuallyCreatedTerms">if true, terms which have no uri in their custom properties are deleted.</param>
        public virtual void updateTaxonomy(SPSite site, string fileName, bool ignoreConstraints, bool moveTerms,
            bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels)
        {
            importOrUpdateTaxonomy(site, File.Open(fileName, FileMode.Open), ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
        }

        /// <summary>
        /// Updates a taxonomy in a termstore according to a given SPfile in an SPList.
        /// </summary>
        ///         <param name="site">
        ///Can be null, if not run as SPWebService.
        ///The web site will be used to get the correct term store. The term import is made to that store.
        /// </param>
        ///         <param name="file">item which contains RDF code.</param>
        ///         <param name="ignoreConstraints">If true, the maximal depth of the term hierarchy is not checked.</param>
        ///         <param name="moveTerms">if true, terms in termstore are moved according to the hierarchy in the RDF code.</param>
        ///         <param name="deleteObsoleteTerms">if true, terms no longer defined in the RDF code are deleted.</param>
        ///         <param name="deleteManuallyCreatedTerms">if true, terms which have no uri in their custom properties are deleted.</param>
        public virtual void updateTaxonomy(SPSite site, SPFile file, bool ignoreConstraints, bool moveTerms,
            bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels)
        {
            importOrUpdateTaxonomy(site, file.OpenBinaryStream(), ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
        }

        //! import or update taxonomy helper
        private void importOrUpdateTaxonomy(SPSite site, SPListItem item, bool ignoreConstraints,
            bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels)
        {
            Tuple<TermStore, Group> result = importOrUpdateTaxonomy(site, item.File.OpenBinaryStream(),
                ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
        }

        //! import or update taxonomy helper
        private Tuple<TermStore, Group> importOrUpdateTaxonomy(SPSite site, Stream stream, bool ignoreConstraints, bool moveTerms,
            bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels)
        {
            TermStore termStore;
            Group group;
            IEnumerable<TermNode> rootNodes;
            int numOfTerms;
            Tuple<TermStore, Group> taxonomy = prepareTaxonomy(site, stream, ignoreConstraints, out termStore, out group, out rootNodes, out numOfTerms);

            //update part - delete obsolete terms defined on either or both conditions
            deleteObsoleteTermNodes(rootNodes, group, deleteObsoleteTerms, deleteManuallyCreatedTerms);

            //add and update taxonomy part
            Logger.log("Creating terms in termstore");
            //traverse Hierarchy
            int counter = 0;
            foreach (TermNode term in rootNodes)
            {
                // Root nodes without a scheme get a placeholder scheme so they still land in a
                // term set, named after that scheme string.
                if (term.Schemes.Count == 0)
                {
                    term.addScheme("http://Unnamed_Termset");
                }
                foreach (string s in term.Schemes)
                {
                    string schemeString = s;
                    TermSet tset;
                    try
                    {
                        // The indexer throws when the term set does not exist; the catch creates
                        // it, so a missing scheme is never an error.
                        tset = group.TermSets[schemeString];
                    }
                    catch
                    {
                        Logger.log("Creating new term set: " + schemeString);
                        tset = group.CreateTermSet(schemeString); //new UUID is default
                    }
                    term.visit(delegate(TermNode termNode, TermNode parentNode)
                    {
                        try
                        {
                            Term t = termNode.spTerm;
                            // A node already bound to a term was handled under an earlier parent
                            // or scheme; here only an extra parent GUID is recorded instead of
                            // creating a second term.
                            if (t == null)
                            {
                                //find existing term in database
                                Logger.log(++counter + "/" + numOfTerms + ": " + termNode.ConceptURI);
                                t = createTermWithDefaultLabels(site, tset, termNode, parentNode, moveTerms);
                                // The uri property is what later runs use to recognise this term
                                // as imported and to match it again, so it must be set on every
                                // created or reused term.
                                t.SetCustomProperty("uri", getUri(termNode.ConceptURI));
                                addOtherLabels(t, termNode, deleteObsoleteLabels);
                                addDescription(t, termNode);
                                addSharePointData(t, termNode);
                                setTaggingRule(t, termNode);
                                // Committing after each term makes the new term visible to lookups
                                // for its children and limits a failure to this one term.
                                termStore.CommitAll();
                            }
                            else if (parentNode == null)
                            {
                                // A root already bound under an earlier scheme is reused in this
                                // scheme's term set.
                                tset.ReuseTerm(t, false);
                                termStore.CommitAll();
                            }
                            else
                            {
                                TermTools.addParentGUID(t, parentNode.spTerm.Id.ToString());
                                termStore.CommitAll();
                            }
                        }
                        catch (Exception e)
                        {
                            // Make the error non-lethal, so that all error thrown during import can be collected and reported
                            if (parentNode != null)
                            {
                                errorMessages.Add(Logger.error("Exception while adding term <" + termNode.ConceptURI + "> to parent term <" + parentNode.ConceptURI + ">.", e));
                            }
                            else
                            {
                                errorMessages.Add(Logger.error("Exception while adding term <" + termNode.ConceptURI + "> to term set <" + tset.Name + ">.", e));
                            }
                        }
                    });
                }
            }

            // add relations

            Logger.log("Creating relations between terms");

            foreach (TermNode term in rootNodes)
            {
                term.visit(delegate(TermNode termNode, int level)
                {
                    foreach (TermNode related in termNode.RelatedTerms)
                    {
                        Term termOne = termNode.spTerm;
                        Term termTwo = related.spTerm;

                        if (termOne != null && termTwo != null)
                        {
                            TermTools.addRelatedGUID(termOne, termTwo.Id.ToString());
                        }
                    }
                });
            }
            // A failing final commit is recorded rather than thrown, so temporary-term cleanup is
            // still attempted.
            try
            {
                termStore.CommitAll();
            }
            catch (Exception e)
            {
                errorMessages.Add(Logger.error("Final commit failed: ", e));
            }
            try
            {
                deleteTempTerms(rootNodes, termStore);
            }
            catch (Exception e)
            {
                errorMessages.Add(Logger.error("Deleting temporay terms failed: ", e));
            }
            Logger.log("Taxonomy import finished.");
            return taxonomy;
        }

        /// <summary>
        /// Deletes the temporary terms.
        /// </summary>
        ///         <param name="rootNodes">The root nodes.</param>
        ///         <param name="termStore">The term store.</param>
        private void deleteTempTerms(IEnumerable<TermNode> rootNodes, TermStore termStore)
        {
            foreach (TermNode n in rootNodes)
            {
                // A root whose creation failed has no term, and so no term set to clean up.
                if (n.spTerm == null) continue;
                TermSet tset = n.spTerm.TermSet;

                // Only one temporary term per term set is expected, because saveChildren reuses an
                // existing one instead of creating another.
                if (tset.GetTerms(TEMP_TERM, defaultLanguage, false).Count > 0)
                {
                    Term tempTerm = tset.GetTerms(TEMP_TERM, defaultLanguage, false).First();
                    tempTerm.Delete();
                    termStore.CommitAll();
                }
            }
        }

        /// <summary>
        /// Adds the description to the given term. If there are multiple available descriptions they are connected to one.
        /// </summary>
        ///         <param name="t">Term to apply description to.</param>
        ///         <param name="termNode">The term node.</param>
        private void addDescription(Term t, TermNode termNode)
        {
            if (termNode.Descriptions.Count > 0)
            {
                // Descriptions are grouped per supported language and joined with CRLF;
                // descriptions in other languages are dropped.
                foreach (int lang in supportedLangs.Keys)
                {
                    String[] descriptions = termNode.Descriptions.Where(x => x.t == lang).Select(y => y.s).ToArray();

                    if (descriptions.Length > 0)
                    {
                        string description = String.Join("\r\n", descriptions);

                        try
                        {
                            t.SetDescription(normalizeDescription(description), lang);
                        }
                        catch (Exception e)
                        {
                            errorMessages.Add(Logger.error("Wrong description for term " + termNode + ": ", e));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the SharePoint data to a term.
        /// </summary>
        ///         <param name="t">Term to set SharePoint data to.</param>
        ///         <param name="termNode">The term node.</param>
        private void addSharePointData(Term t, TermNode termNode)
        {
            t.IsAvailableForTagging = termNode.isAvailableForTagging;
            if (termNode.owner != null)
            {
                try
                {
                    t.Owner = termNode.owner;
                }
                catch (Exception e)
                {
                    errorMessages.Add(Logger.error("Ignoring Owner information: ", e));
                }
            }
        }

        /// <summary>
        /// Sets the tagging rule for a term.
        /// </summary>
        ///         <param name="t">Term to apply rule to.</param>
        ///         <param name="termNode">The term node.</param>
        private void setTaggingRule(Term t, TermNode termNode)
        {
            // Only the first tagging rule is applied; any further ones are ignored.
            if (termNode.TaggingRules.Count >= 1)
            {
                string rule = termNode.TaggingRules[0];
                TermTools.setTaggingRule(t, rule);
            }
        }

        /// <summary>
        /// Adds the labels for other languages to a term.
        /// </summary>
        ///         <param name="t">Term to apply labels for other languages to.</param>
        ///         <param name="termNode">The term node.</param>
        /// <param name="deleteObsoleteLabels">if true, all labels that are not default for their language are deleted first.</param>
        private void addOtherLabels(Term t, TermNode termNode, bool deleteObsoleteLabels)
        {
            if (deleteObsoleteLabels)
            {
                LabelCollection labels = t.Labels;
                // Only non-default labels are removed, so each language keeps its default label
                // even when the source no longer lists it. A copy is walked, since deleting
                // changes the collection.
                foreach (Label l in labels.ToList())
                {
                    if (!l.IsDefaultForLanguage)
                    {
                        l.Delete();
                    }
                }
            }
            // Alternative labels in unsupported languages are skipped; a duplicate label throws
            // ArgumentException and is ignored.
            foreach (Tuple<string, int> pair in termNode.AltLabels)
            {
                if (!supportedLangs.ContainsKey(pair.t))
                {
                    continue;
                }
                try
                {
                    t.CreateLabel(normalizeLabel(pair.s), pair.t, false);
                }
                catch (ArgumentException)
                {
                    //it means, that there is already such a label.
                }
            }
        }

        //! prepares taxonomy for import or update
        private Tuple<TermStore, Group> prepareTaxonomy(SPSite site, Stream stream, bool ignoreConstraints, out TermStore termStore, out Group group, out IEnumerable<TermNode> rootNodes, out int numOfTerms)
        {
            //Find termStore and group for import

            //Ensure group-name is set - or generate a new one
            if (groupName == null || groupName.Equals(""))
            {
                // Set Group name. Should not be set by user. A GUID is always unique.
                groupName = "New Group-" + Guid.NewGuid().ToString("N").Substring(0, 5);
            }
            TaxonomySession tSession = new TaxonomySession((site == null) ? SPContext.Current.Site : site);
            termStore = tSession.TermStores.First(x => x.Name.Equals(termStoreName));

            // Group names are compared ignoring case, in the check and in the lookup.
            if (termStore.Groups.Any(x => x.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase)))
            {
                group = termStore.Groups.First(x => x.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                group = termStore.CreateGroup(groupName);
            }

            //read data from stream
            using (StreamReader reader = new StreamReader(stream))
            {
                //parse .skos
                rootNodes = readTermHierarchy(reader, out numOfTerms);
            }

            if (!ignoreConstraints)
            {
                //look if term hierarchy in file is deeper than MAX_DEPTH
                int maxDepth = 0;
                foreach (TermNode root in rootNodes)
                {
                    maxDepth = Math.Max(maxDepth, root.getMaxDepth());
                }
                // Depth is checked after parsing but before any term is written, so an over-deep
                // file changes nothing in the term set.
                if (maxDepth > MAX_DEPTH)
                {
                    throw new ArgumentException(
                        "Maximal taxonomy depth in term store (which is " + MAX_DEPTH +
                        ") is exceeded by an actual depth of " + maxDepth + ".");
                }
            }

            Tuple<TermStore, Group> taxonomy = new Tuple<TermStore, Group>(termStore, group);
            return taxonomy;
        }

        //! deletes obsolete terms
        private void deleteObsoleteTermNodes(IEnumerable<TermNode> rootNodes, Group group, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms)
        {
            // Nothing is scanned or deleted unless at least one delete option is set; a plain
            // import leaves existing terms untouched.
            if (deleteObsoleteTerms || deleteManuallyCreatedTerms)
            {
                // parse rootNodes into hashtable with uri as key - necessary to optimize performance during delete all obsolete terms
                Dictionary<String, List<TermSet>> termNodes = new Dictionary<string, List<TermSet>>();
                HashSet<TermSet> termSets = new HashSet<TermSet>();
                foreach (TermNode node in rootNodes)
                {
                    if (node.Schemes.Count == 0)
                    {
                        // The same placeholder scheme is added here as in the import loop, so
                        // unnamed roots map to the same term set in both passes.
                        node.addScheme("http://Unnamed_Termset");
                    }
                    node.visit(delegate(TermNode n, int level)
                    {
                        string uri = getUri(n.ConceptURI);
                        foreach (String s in n.Schemes)
                        {
                            try
                            {
                                TermSet tset = group.TermSets[s];
                                if (!termNodes.ContainsKey(uri))
                                {
                                    termNodes.Add(uri, new List<TermSet>());
                                }
                                termNodes[uri].Add(tset);
                                termSets.Add(tset);
                            }
                            catch
                            {
                                //If a termSet is not there, there is nothing to delete in it.
                            }
                        }
                    });
                }
                Logger.log("Deleting obsolete terms");
                // delete obsolete terms
                foreach (TermSet tset in termSets)
                {
                    // Deleting while iterating is done on the collection returned by GetAllTerms
                    // for this term set, so the term set itself is not re-enumerated during the
                    // deletes.
                    foreach (Term t in tset.GetAllTerms())
                    {
                        // Terms without a "uri" custom property are treated as manually created,
                        // because every imported term gets that property set right after creation.
                        if (deleteManuallyCreatedTerms && !t.CustomProperties.ContainsKey("uri"))
                        {
                            // Delete terms that were manually created
                            saveChildren(t, tset);
                            t.Delete();
                        }
                        else if (deleteObsoleteTerms && t.CustomProperties.ContainsKey("uri"))
                        {
                            // Delete terms that are no longer defined in the incoming RDF
                            string uri = t.CustomProperties["uri"];
                            if (!termNodes.ContainsKey(uri))
                            {
                                saveChildren(t, tset);
                                t.Delete();
                                continue;
                            }
                            if (!termNodes[uri].Contains(tset))
                            {
                                saveChildren(t, tset);
                                t.Delete();
                                continue;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the URI form the given RDF.Net node.
        /// </summary>
        /// <param name="node">The RDf.Net node.</param>
        /// <returns>Node converted to String with proper case-sensitive representation (must be uri or blank node id).</returns>
        protected static string getUri(VDS.RDF.INode node)
        {
            IUriNode uriNode = node as IUriNode;
            if (uriNode != null)
            {
                return uriNode.Uri.AbsoluteUri;
            }
            IBlankNode blankNode = node as IBlankNode;
            if (blankNode != null)
            {
                return blankNode.InternalID;
            }
            return node.ToString();
        }

        /// <summary>
        /// Saves the children of the given term in a temporary term.
        /// </summary>
        ///         <param name="t">The term.</param>
        ///         <param name="tset">The term set.</param>
        private void saveChildren(Term t, TermSet tset)
        {
            Term temp;
            // The temporary term is looked up by its fixed label in the default language, so every
            // saved child in a term set goes under the same holder term.
            if (tset.GetTerms(TEMP_TERM, defaultLanguage, false).Count > 0)
            {
                temp = tset.GetTerms(TEMP_TERM, defaultLanguage, false).First();
            }
            else
            {
                temp = tset.CreateTerm(TEMP_TERM, defaultLanguage);
            }
            // A copy is walked, since each move takes the child out of t.Terms.
            foreach (Term c in t.Terms.ToList())
            {
                c.Move(temp);
            }
            // Commit so the moves are persisted before the original term is deleted.
            tset.TermStore.CommitAll();
        }

        /// <summary>
        /// Creates a term with default labels.
        /// </summary>
        ///         <param name="site">The site.</param>
        ///         <param name="tset">The term set.</param>
        ///         <param name="child">The child.</param>
        ///         <param name="parent">The parent.</param>
        ///         <param name="moveTerms">The move terms.</param>
        /// <returns>Created term.</returns>
        private Term createTermWithDefaultLabels(SPSite site, TermSet tset, TermNode child, TermNode parent, bool moveTerms)
        {
            //default language not set or unknown: we are using according to defaultLanguage
            bool supported = false;
            // If no default label is in a supported language, one is added in the store's default
            // language so the term can be created at all.
            foreach (Tuple<string, int> pair in child.DefaultLabels)
            {
                if (supportedLangs.ContainsKey(pair.t))
                {
                    supported = true;
                    break;
                }
            }

            if (!supported)
            {
                if (child.DefaultLabels.Count == 0)
                {
                    // There are no labels at all
                    // Using concept uri as label for the term-store's default language
                    child.DefaultLabels.Add(new Tuple<string, int>(getUri(child.ConceptURI), defaultLanguage));
                }
                else
                {
                    // There are labels available, but none in supported languages
                    // Using the first one and adding the term-store's default language
                    child.DefaultLabels.Add(new Tuple<string, int>(child.DefaultLabels.First().s, defaultLanguage));
                }
            }

            //search for the term in the term set by its guid
            Term t = null;
            // Lookup order is GUID first, then the stored uri property, then, further down, an
            // exact default-label match under the same parent.
            if (child.GUID != null)
            {
                t = tset.GetTerm(new Guid(child.GUID));
            }
            if (t == null)
            {
                try
                {
                    // First throws when nothing matches; the empty catch turns that into "not
                    // found".
                    t = tset.GetTermsWithCustomProperty("uri", getUri(child.ConceptURI), false).First();
                }
                catch
                {
                }
            }
            if (t!=null)
            {
                child.spTerm = t;
                // If a term is found, remove all parents (moving will be done in the subsequently following code)
                if (moveTerms)
                {
                    // Remove all GUIDs of parent terms
                    string[] guids = TermTools.getParentGUIDs(t);
                    foreach (string guid in guids)
                    {
                        TermTools.removeParentGUID(t, guid);
                    }

                    // Move to correct position either under the correct Parent or to the root of given term-store
                    if (parent == null)
                    {
                        t.Move(tset);
                    }
                    else
                    {
                        // The parent's term must already exist, which holds because the hierarchy
                        // is visited parent before child.
                        t.Move(parent.spTerm);
                    }
                }
            }

            // now iterate through labels and check if they already exist
            foreach (Tuple<string, int> pair in child.DefaultLabels)
            {
                // Labels in unsupported languages are skipped, since the term store cannot hold
                // them.
                if (!supportedLangs.ContainsKey(pair.t))
                    continue;

                // Only the first supported label creates or finds the term; later supported labels
                // fall to the else branch and are set on that term.
                if (t == null)
                {
                    // there is no term in here --> neither guid nor uri
                    // try to find a term with a default term label with the same language
                    // if parent is null, search in root terms, else under given parent
                    if (parent != null)
                    {
                        // if term with label exists, take it, else create a new one under parent
                        TermCollection aTerms = parent.spTerm.GetTerms(normalizeLabel(pair.s), pair.t, true, StringMatchOption.ExactMatch, 1, true);
                        if (aTerms.Count > 0)
                        {
                            t = aTerms.First();
                            // Reusing a term matched only by label may merge two different
                            // concepts with the same name, so it is reported through the error
                            // list.
                            errorMessages.Add(Logger.error(INDENT + "Term with default label '" + pair.s + "' already exists under '" + parent.spTerm.Name + "'. reusing it!"));
                        }
                        else
                        {
                            t = parent.spTerm.CreateTerm(normalizeLabel(pair.s), pair.t);
                        }
                    }
                    else
                    {
                        // if term with label exists, take it, else create a new one bear root
                        TermCollection aTerms = tset.GetTerms(normalizeLabel(pair.s), pair.t, true, StringMatchOption.ExactMatch, 1, true);
                        if (aTerms.Count > 0)
                        {
                            t = aTerms.First();
                            errorMessages.Add(Logger.error(INDENT + "Root term with default label '" + pair.s + "' already exists. Reusing it!"));
                        }
                        else
                        {
                            t = tset.CreateTerm(normalizeLabel(pair.s), pair.t);
                        }
                    }
                    child.spTerm = t;
                }
                else
                {
                    // Either the term was found by GUID or UUID
                    // Or it was newly created
                    // In both cases we should NOT need to find again
                    if (!"".Equals(t.GetDefaultLabel(pair.t)))
                    {
                        // Modify the already existing label by setting the contents from the RDF
                        Label label = t.GetAllLabels(pair.t).Where(l => l.IsDefaultForLanguage).First();
                        label.Value = normalizeLabel(pair.s);
                        label.SetAsDefaultForLanguage();
                    }
                    else
                    {
                        // The label didn't exist before, so just create a new one
                        t.CreateLabel(normalizeLabel(pair.s), pair.t, true);
                    }
                }
            }
            return t;
        }

        //! normalizes the input
        private string normalizeLabel(string input)
        {
            string label = trim(input);
            //APPLY RULES HERE
            //1. Replace semicolon with comma
            label = label.Replace(';', ',');
            //2. Replace double quote with single quote
            label = label.Replace('"', '\'');
            //3. Replace angle brackets and pipe with underscore, tab with space
            label = label.Replace('<', '_');
            label = label.Replace('>', '_');
            label = label.Replace('|', '_');
            label = label.Replace('\t', ' ');
            //4. Maximal length of 255 is required
            if (label.Length > 255)
            {
                // Labels longer than 255 characters are cut to 255 with no marker.
                label = label.Substring(0, 255);
            }
            return label;
        }

        //! normalizes description
        private string normalizeDescription(string description)
        {
            description = trim(description).Replace("\t", "    ");
            //Maximal length of 999 is required
            if (description.Length > 999)
            {
                // Descriptions over 999 characters become 995 characters plus "...", so the result
                // is exactly 998 characters.
                description = description.Substring(0, 995) + "...";
            }
            return description;
        }

        /// <summary>
        /// Trims the given text and removes a new line at the end if existing.
        /// </summary>
        ///         <param name="text">The text.</param>
        /// <returns>Trimmed text.</returns>
        private string trim(string text)
        {
            string s = text.Trim();
            // Trim already strips trailing whitespace, including newlines, so this branch only
            // runs if a newline survives it.
            if (s.EndsWith("\n"))
            {
                s = s.Remove(s.Length - 1);
                s = s.Trim();
            }
            return s;
        }

        /// <summary>
        /// Reads the model from given text reader.
        /// </summary>
        ///         <param name="reader">The reader.</param>
        /// <returns>Graph containing the parsed RDF.</returns>
        private Graph readModel(StreamReader reader)
        {
            Graph result = new Graph();
            // The tick count gives each parse its own base URI so relative references from
            // different imports do not collide.
            result.BaseUri = UriFactory.Create("http://example.com/ontology_" + Environment.TickCount);
            String rdf = reader.ReadToEnd();
            reader.Close();
            // When the content format is not recognised no parser is returned and an empty graph
            // is passed on, giving no terms.
            IRdfReader parser = StringParser.GetParser(rdf);
            if (parser != null)
            {
                StringReader str = new StringReader(rdf);
                parser.Load(result, str);
                str.Close();
            }
            return result;
        }

        /// <summary>
        /// Reads the term hierarchy contained in the given graph.
        /// </summary>
        ///         <param name="g">Graph to read from.</param>
        /// <param name="numOfTerms">takes the number of terms found in the graph.</param>
        /// <returns>
        /// Set of root termNode's.
        /// </returns>
        public abstract IEnumerable<TermNode> readTermHierarchy(Graph g, out int numOfTerms);

        /// <summary>
        /// Reads the term hierarchy contained in the given term.
        /// </summary>
        ///         <param name="reader">Reader to get RDF from.</param>
        /// <param name="numOfTerms">takes the number of terms found in the graph.</param>
        /// <returns>
        /// Set of root termNode's.
        /// </returns>
        public IEnumerable<TermNode> readTermHierarchy(StreamReader reader, out int numOfTerms)
        {
            return readTermHierarchy(readModel(reader), out numOfTerms);
        }

        /// <summary>
        /// Builds the hierarchy tree from nodes encoded in a hashmap id->TermNode and a list of all children of ids.
        /// </summary>
        ///         <param name="roots">Set of root term ids.</param>
        ///         <param name="allNodes">Hash table of all term nodes id->TermNode.</param>
        ///         <param name="children">Children hash table parent-id->List&lt;Term&gt;.</param>
        /// <returns>Root term node.</returns>
        protected static IEnumerable<TermNode> buildTreeFromNodes(IEnumerable<String> roots, Dictionary<String, TermNode> allNodes, Dictionary<String, List<TermNode>> children)
        {
            List<TermNode> rootnodes = new List<TermNode>();
            foreach (string rootid in roots)
            {
                // Every root id must exist in allNodes; an unknown id throws KeyNotFoundException
                // and aborts the whole build.
                TermNode n = allNodes[rootid];
                rootnodes.Add(n);
                // Each root starts with a fresh path, so cycle detection is scoped to one root's
                // descent.
                _buildTreeFromNodes(n, children, new List<TermNode>());
            }
            return rootnodes;
        }

        /// <summary>
        /// Recursive build hierarchy helper.
        /// </summary>
        ///         <param name="n">Current TermNode.</param>
        ///         <param name="children">Full children table.</param>
        ///         <param name="path">Path from root to current node. Used to avoid circles.</param>
        private static void _buildTreeFromNodes(TermNode n, Dictionary<String, List<TermNode>> children, List<TermNode> path)
        {
            path.Add(n);
            if (children.ContainsKey(getUri(n.ConceptURI)))
            {
                // A child reached twice on the same path is still attached here but not descended
                // into, so a cycle in the source cannot recurse forever.
                n.Children.AddRange(children[getUri(n.ConceptURI)]);
                foreach (TermNode c in children[getUri(n.ConceptURI)])
                {
                    if (!path.Contains(c))
                    {
                        _buildTreeFromNodes(c, children, path);
                    }
                }
                // Removing the entry after use means a node shared by several parents is expanded
                // only under the first parent visited; later parents still list it as a child but
                // its subtree is not built again.
                children.Remove(getUri(n.ConceptURI));
            }
            // The node is removed from the path on the way back up, so the path only holds the
            // ancestors of the node being processed and sibling branches do not block each other.
            path.RemoveAll(x => x.Equals(n));
        }
    }
}
