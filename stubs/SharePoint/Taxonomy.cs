// Stand-in for SharePoint Server 2013's managed metadata (Microsoft.SharePoint.Taxonomy): term
// stores, groups, term sets and terms with custom properties, the taxonomy field with its hidden
// lookup ids, and the metadata database entry. Held in memory; it holds no project logic.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Taxonomy
{
    public class TaxonomyItem
    {
        protected TaxonomyItem(string name) { Id = Guid.NewGuid(); Name = name; }
        public Guid Id { get; internal set; }
        public string Name { get; set; }
    }

    public sealed class TaxonomySession
    {
        /// <summary>Stand-in: the farm's term stores (the managed metadata service applications).</summary>
        public static List<TermStore> FarmTermStores { get; } = new List<TermStore>();
        /// <summary>
        /// The site is ignored, so every session sees all of FarmTermStores, whereas SharePoint
        /// gives only the term stores connected to the site's web application.
        /// </summary>
        public TaxonomySession(SPSite site) { TermStores = new TermStoreCollection(FarmTermStores); }
        public TermStoreCollection TermStores { get; private set; }
    }

    public sealed class TermStoreCollection : ReadOnlyCollection<TermStore>
    {
        internal TermStoreCollection(IList<TermStore> stores) : base(stores.ToList()) { }
        public TermStore this[string name] { get { return this.FirstOrDefault(s => s.Name == name); } }
    }

    public sealed class TermCollection : ReadOnlyCollection<Term>
    {
        internal TermCollection(IEnumerable<Term> terms) : base(terms.ToList()) { }
        public Term this[string name] { get { return this.FirstOrDefault(t => t.Name == name); } }
    }

    public sealed class TermStore : TaxonomyItem
    {
        internal readonly List<Group> groups = new List<Group>();
        public TermStore(string name) : base(name) { }
        public IList<Group> Groups { get { return groups.AsReadOnly(); } }
        public Group CreateGroup(string name)
        {
            Group g = new Group(this, name);
            groups.Add(g);
            return g;
        }
        private IEnumerable<Term> AllTerms { get { return groups.SelectMany(g => g.termSets).SelectMany(s => s.GetAllTerms()); } }
        public Term GetTerm(Guid termId) { return AllTerms.FirstOrDefault(t => t.Id == termId); }
        /// <summary>
        /// trimUnavailable is ignored, so terms that are not available for tagging are returned
        /// too, unlike SharePoint, which leaves them out when it is true.
        /// </summary>
        public TermCollection GetTermsWithCustomProperty(string customPropertyName, string customPropertyValue, bool trimUnavailable)
        {
            return new TermCollection(AllTerms.Where(t => t.CustomProperties.ContainsKey(customPropertyName) && t.CustomProperties[customPropertyName] == customPropertyValue));
        }
    }

    public sealed class Group : TaxonomyItem
    {
        internal readonly List<TermSet> termSets = new List<TermSet>();
        internal Group(TermStore store, string name) : base(name) { TermStore = store; }
        public TermStore TermStore { get; private set; }
        public IList<TermSet> TermSets { get { return termSets.AsReadOnly(); } }
        public TermSet CreateTermSet(string name)
        {
            TermSet s = new TermSet(this, name);
            termSets.Add(s);
            return s;
        }
    }

    public abstract class TermSetItem : TaxonomyItem
    {
        internal readonly List<Term> children = new List<Term>();
        protected TermSetItem(string name) : base(name) { }
        internal abstract TermSet OwnerSet { get; }
        public TermCollection Terms { get { return new TermCollection(children); } }
        /// <summary>
        /// The lcid is ignored and the name becomes the term's only label, whereas SharePoint
        /// creates the label in that language.
        /// </summary>
        public Term CreateTerm(string name, int lcid)
        {
            Term t = new Term(OwnerSet, this as Term, name);
            children.Add(t);
            return t;
        }
    }

    public sealed class TermSet : TermSetItem
    {
        internal TermSet(Group group, string name) : base(name) { Group = group; }
        public Group Group { get; private set; }
        public TermStore TermStore { get { return Group.TermStore; } }
        internal override TermSet OwnerSet { get { return this; } }
        public IEnumerable<Term> GetAllTerms() { return children.SelectMany(c => c.SelfAndDescendants()).ToList(); }
        public Term GetTerm(Guid id) { return GetAllTerms().FirstOrDefault(t => t.Id == id); }
        /// <summary>
        /// trimUnavailable is ignored here as well.
        /// </summary>
        public TermCollection GetTermsWithCustomProperty(string customPropertyName, bool trimUnavailable)
        {
            return new TermCollection(GetAllTerms().Where(t => t.CustomProperties.ContainsKey(customPropertyName)));
        }
    }

    public sealed class Term : TermSetItem
    {
        private readonly TermSet termSet;
        private readonly Dictionary<string, string> customProperties = new Dictionary<string, string>();
        internal Term(TermSet termSet, Term parent, string name) : base(name) { this.termSet = termSet; Parent = parent; }
        public TermSet TermSet { get { return termSet; } }
        internal override TermSet OwnerSet { get { return termSet; } }
        public TermStore TermStore { get { return termSet.TermStore; } }
        public Term Parent { get; private set; }
        public bool IsRoot { get { return Parent == null; } }
        public IDictionary<string, string> CustomProperties { get { return new ReadOnlyDictionary<string, string>(customProperties); } }
        /// <summary>
        /// The change takes effect at once, whereas SharePoint keeps term store changes pending
        /// until the term store's CommitAll.
        /// </summary>
        public void SetCustomProperty(string name, string value) { customProperties[name] = value; }
        public void DeleteCustomProperty(string name) { customProperties.Remove(name); }
        internal IEnumerable<Term> SelfAndDescendants() { return new[] { this }.Concat(children.SelectMany(c => c.SelfAndDescendants())); }

        /// <summary>Moves the term under another term, or to the top of a term set.</summary>
        public void Move(TermSetItem newParent)
        {
            (Parent != null ? (TermSetItem)Parent : termSet).children.Remove(this);
            newParent.children.Add(this);
            Parent = newParent as Term;
        }
    }

    /// <summary>A stored taxonomy value: the site's lookup id (WssId), the label and the term id.</summary>
    public sealed class TaxonomyFieldValue
    {
        public int WssId { get; set; }
        public string Label { get; set; }
        public string TermGuid { get; set; }
        public override string ToString() { return Label + "|" + TermGuid; }
    }

    public class TaxonomyField : SPField
    {
        public TaxonomyField(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        /// <summary>Id of the hidden note field that holds the label text.</summary>
        public Guid TextField { get; set; }
        public Guid SspId { get; set; }
        public Guid TermSetId { get; set; }

        /// <summary>Tags the item with the term; the term gets a lookup id in the site's hidden list.</summary>
        public void SetFieldValue(SPListItem item, Term term)
        {
            SPSite site = item.ParentList.ParentWeb.Site;
            int wssId;
            if (!site.taxonomyHiddenList.TryGetValue(term.Id, out wssId))
            {
                wssId = site.taxonomyHiddenList.Count + 1;
                site.taxonomyHiddenList.Add(term.Id, wssId);
            }
            TaxonomyFieldValue value = new TaxonomyFieldValue { WssId = wssId, Label = term.Name, TermGuid = term.Id.ToString() };
            List<TaxonomyFieldValue> values = TypeAsString == "TaxonomyFieldTypeMulti" ? ((item[Id] as List<TaxonomyFieldValue>) ?? new List<TaxonomyFieldValue>()) : new List<TaxonomyFieldValue>();
            values.Add(value);
            item[Id] = values;
            if (item.Fields.Contains(TextField)) item[TextField] = string.Join(";", values.Select(v => v.ToString()));
        }

        /// <summary>The lookup ids that the site gave the term (and, when asked, its descendants).</summary>
        public static int[] GetWssIdsOfTerm(SPSite site, Guid termStoreId, Guid termSetId, Guid termId, bool includeDescendants, int limit)
        {
            TermStore store = TaxonomySession.FarmTermStores.FirstOrDefault(s => s.Id == termStoreId);
            Term term = store == null ? null : store.GetTerm(termId);
            if (term == null) return new int[0];
            IEnumerable<Term> terms = includeDescendants ? term.SelfAndDescendants() : new[] { term };
            return terms.Where(t => site.taxonomyHiddenList.ContainsKey(t.Id)).Select(t => site.taxonomyHiddenList[t.Id]).Take(limit).ToArray();
        }
    }

    /// <summary>The managed metadata service's SQL Server database; its connection string is a setting.</summary>
    public sealed class MetadataWebServiceDatabase : SPDatabase
    {
        public MetadataWebServiceDatabase(string name, string connectionString) : base(name, connectionString) { }
    }
}
