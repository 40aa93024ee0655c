/*
 * Resolves an RDF node to SharePoint documents tagged with the matching managed-metadata term. The
 * constructor picks a term store, preferring the one the document-list printer names and otherwise
 * the first. decorate finds terms whose custom property "uri" equals the node's string form.
 * searchForDocumentsWithTerms turns those terms into WSS lookup IDs, with sub-terms if asked, and
 * querySiteData runs one cross-site CAML query per managed property. Every taxonomy call and query
 * reads SPContext.Current, so the class needs a SharePoint request context.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using VDS.RDF;
using System.Data;
using System.Linq;
using Calmebex.ServiceLibrary.QueryPrinters;
using Calmebex.ServiceLibrary.Tools;
using System;
namespace Calmebex.ServiceLibrary.QueryDecorators
{
    public class CalmebexDocumentByTermDecorator : CalmebexQueryDecorator
    {
        private TaxonomySession mTxSession;
        private TermStore mTermStore;
        private Dictionary<string, List<DataRow>> mTerms;
        private bool mIncludeSubterms;
        private List<string> mManagedProperties;
        public CalmebexDocumentByTermDecorator(Dictionary<string, string> variablesToDecorate, CalmebexDocumentListPrinter docListPrinter) :
            base(variablesToDecorate)
        {
            this.mManagedProperties = null;
            this.mTxSession = new TaxonomySession(SPContext.Current.Site);
            this.mTermStore = this.mTxSession.TermStores.FirstOrDefault(x =>
            {
                return x.Name.Equals(docListPrinter.TermStoreName);
            });
            // No store matched the printer's name, so the first store of the session is used; this
            // indexer needs at least one term store to exist.
            if (this.mTermStore == null)
            {
                this.mTermStore = this.mTxSession.TermStores[0];
            }
            this.mTerms = new Dictionary<string, List<DataRow>>();
            this.mIncludeSubterms = docListPrinter.IncludeSubterms;
        }
        protected override List<DataRow> decorate(string var, INode n, Dictionary<string, string> options)
        {
            // A node already held in mTerms is answered from there without a taxonomy lookup.
            if (this.mTerms.ContainsKey(n.ToString()))
            {
                return this.mTerms[n.ToString()];
            }
            TermCollection target = mTermStore.GetTermsWithCustomProperty("uri", n.ToString(), false);
            if (target.Count == 0)
            {
                // No term carries this URI, so the node decorates to an empty list and no site
                // query runs.
                return new List<DataRow>();
            }
            List<DataRow> result = new List<DataRow>();
            // The variable's entry in mVariablesToDecorate gives the managed property ID to
            // search; a variable missing from that map throws KeyNotFoundException.
            searchForDocumentsWithTerms(mVariablesToDecorate[var], target, result, options, this.mIncludeSubterms);
            return result;
        }
        private void searchForDocumentsWithTerms(string metadataPropertyID, TermCollection terms, List<DataRow> result, Dictionary<string, string> options, bool includeSubterms)
        {
            List<int> wssIdsList = new List<int>();

            this.mManagedProperties = new List<string>();
            // Guid.Empty as the property ID selects every managed metadata field of the site
            // collection instead of a single field.
            if (metadataPropertyID == Guid.Empty.ToString())
            {
                foreach (Tools.CalmebexTools.FieldSpec fs in Tools.CalmebexTools.getAllManagedMetadataProperties(SPContext.Current.Site))
                {
                    this.mManagedProperties.Add(fs.Field.Id.ToString());
                }
            }
            else
            {
                this.mManagedProperties.Add(metadataPropertyID);
            }

            foreach (Term term in terms)
            {
                // Gives the WSS IDs that this term's taxonomy values use on the site, capped by
                // the last argument and including descendants when includeSubterms is set.
                int[] ids = TaxonomyField.GetWssIdsOfTerm(SPContext.Current.Site, this.mTermStore.Id, term.TermSet.Id, term.Id, includeSubterms, 1000);
                wssIdsList.AddRange(ids);
                if (includeSubterms)
                {
                    // Sub-terms found in other term sets are resolved too, each with its own
                    // term-set ID, and they can repeat IDs already collected, which Distinct
                    // removes below.
                    CalmebexTermStore.getMultiSubtrees(term, delegate (List<string> subtreeIds)
                    {
                        foreach (string guid in subtreeIds)
                        {
                            ids = TaxonomyField.GetWssIdsOfTerm(SPContext.Current.Site, this.mTermStore.Id, this.mTermStore.GetTerm(new Guid(guid)).TermSet.Id, new Guid(guid), includeSubterms, 1000);
                            wssIdsList.AddRange(ids);
                        }
                    });
                }
            }
            // Each ID appears once in the CAML filter. With none left the method returns before
            // querySiteData, which reads termLookupIDs[0].
            int[] distinctIds = wssIdsList.Distinct().ToArray();
            if (distinctIds.Length == 0)
            {
                return;
            }
            // Runs one query per managed property and appends rows in property order without
            // merging, so a document matching two properties yields two rows.
            foreach (string prop in this.mManagedProperties)
            {
                DataTable dtable = querySiteData(distinctIds, prop, options);
                for (int i = 0; i < dtable.Rows.Count; i++)
                {
                    DataRow row = dtable.Rows[i];
                    result.Add(row);
                }
            }
        }
        private DataTable querySiteData(int[] termLookupIDs, string metadataPropertyID, Dictionary<string, string> options)
        {
            SPWeb web = SPContext.Current.Web;
            SPSiteDataQuery sq = new SPSiteDataQuery();
            // Searches every web of the site collection, but only lists built on the document
            // library template.
            sq.Webs = "<Webs Scope=\"SiteCollection\" />";
            sq.Lists = "<Lists ServerTemplate=\"101\" />";
            string fieldsToReturn = "<FieldRef Name=\"FileRef\" /><FieldRef Name=\"Title\" /><FieldRef Name=\"FileLeafRef\" />";
            if (options != null)
            {
                // When options is given it must hold a "ViewFieldsNames" key. Its '|'-separated
                // value, e.g. "Author|Modified", adds nullable FieldRefs after FileRef, Title and
                // FileLeafRef.
                string[] viewFieldFields = options["ViewFieldsNames"] == "" ? new string[0] : options["ViewFieldsNames"].Split('|');
                foreach (string viewFieldField in viewFieldFields)
                {
                    fieldsToReturn += string.Format("<FieldRef Name=\"{0}\" Nullable=\"TRUE\"/>", viewFieldField);
                }
            }
            sq.ViewFields = fieldsToReturn;
            // LookupId='TRUE' compares the lookup's ID. CAML Or takes two children, so each new Eq
            // is joined to the query built so far and wrapped again: IDs 4, 9, 12 give <Or><Or><Eq
            // 4/><Eq 9/></Or><Eq 12/></Or>.
            string query = string.Format("<Eq><FieldRef ID='{0}' LookupId='TRUE' /><Value Type='Lookup'>{1}</Value></Eq>", metadataPropertyID, termLookupIDs[0]);
            for (int i = 1; i < termLookupIDs.Length; i++)
            {
                query += string.Format("<Eq><FieldRef ID='{0}' LookupId='TRUE' /><Value Type='Lookup'>{1}</Value></Eq>", metadataPropertyID, termLookupIDs[i]);
                query = "<Or>" + query + "</Or>";
            }
            sq.Query = string.Format("<Where>{0}</Where>", query);
            DataTable result = web.GetSiteData(sq);
            return result;
        }
    }
}
