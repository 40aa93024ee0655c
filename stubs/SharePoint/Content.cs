// Stand-in for SharePoint 2013's content object model (Microsoft.SharePoint): web applications,
// site collections, webs, lists and document libraries, items, files, fields, content types,
// views, list event receivers and the cross-list site data query, all held in memory. It lets the
// project's code run outside SharePoint; it holds no project logic.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPException : Exception { public SPException(string message) : base(message) { } }

    public enum SPFieldType { Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7, Boolean = 8, Number = 9, Currency = 10, URL = 11, Computed = 12, MultiChoice = 15, File = 18, User = 20 }
    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101 }

    public sealed class SPFieldTypeDefinition
    {
        internal SPFieldTypeDefinition(string typeName) { TypeName = typeName; }
        public string TypeName { get; private set; }
    }

    public class SPField
    {
        internal SPFieldCollection owner;
        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            owner = fields;
            Id = Guid.NewGuid();
            Title = displayName;
            InternalName = SPFieldCollection.EncodeInternalName(displayName);
            TypeAsString = typeName;
            SPFieldType t;
            Type = Enum.TryParse(typeName, out t) ? t : SPFieldType.Invalid;
        }
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string InternalName { get; set; }
        public string Group { get; set; }
        public SPFieldType Type { get; set; }
        public string TypeAsString { get; private set; }
        public bool Required { get; set; }
        public SPFieldTypeDefinition FieldTypeDefinition { get { return new SPFieldTypeDefinition(TypeAsString); } }
        /// <summary>
        /// Empty here, so field changes take effect in memory at once; SharePoint writes them to
        /// the content database only on Update.
        /// </summary>
        public void Update() { }
        public void Delete() { owner.Remove(this); }
        public virtual string GetFieldValueAsHtml(object value)
        {
            if (value == null) return "";
            if (value is DateTime) return ((DateTime)value).ToString("g", System.Globalization.CultureInfo.InvariantCulture);
            return Utilities.SPEncode.HtmlEncode(value.ToString());
        }
        internal virtual SPField CopyTo(SPFieldCollection fields)
        {
            SPField f = (SPField)MemberwiseClone();
            f.owner = fields;
            return f;
        }
    }

    public class SPFieldChoice : SPField
    {
        public SPFieldChoice(SPFieldCollection fields, string displayName) : base(fields, "Choice", displayName) { Choices = new StringCollection(); }
        public StringCollection Choices { get; private set; }
    }

    public class SPFieldCollection : IEnumerable<SPField>
    {
        private readonly List<SPField> fields = new List<SPField>();

        /// <summary>Encodes a display name the way SharePoint builds internal names ("Upload Status" gives "Upload_x0020_Status").</summary>
        internal static string EncodeInternalName(string displayName)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in displayName)
                sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c.ToString() : "_x" + ((int)c).ToString("x4") + "_");
            return sb.ToString();
        }

        private SPField Find(string name)
        {
            return fields.FirstOrDefault(f => f.InternalName == name) ?? fields.FirstOrDefault(f => f.Title == name);
        }
        public int Count { get { return fields.Count; } }
        public SPField this[int index] { get { return fields[index]; } }
        public SPField this[Guid id] { get { return fields.FirstOrDefault(f => f.Id == id) ?? throw new ArgumentException("Value does not fall within the expected range."); } }
        public SPField this[string displayName] { get { return fields.FirstOrDefault(f => f.Title == displayName) ?? throw new ArgumentException("Value does not fall within the expected range."); } }
        public bool ContainsField(string name) { return Find(name) != null; }
        public bool Contains(Guid id) { return fields.Any(f => f.Id == id); }
        public SPField GetFieldByInternalName(string internalName) { return fields.FirstOrDefault(f => f.InternalName == internalName) ?? throw new ArgumentException(internalName); }
        internal SPField TryFind(string name) { return Find(name); }

        public string Add(string displayName, SPFieldType type, bool required)
        {
            return Add(type == SPFieldType.Choice ? new SPFieldChoice(this, displayName) : new SPField(this, type.ToString(), displayName), required);
        }
        public string Add(string displayName, SPFieldType type, bool required, bool compactName, StringCollection choices)
        {
            SPField f = type == SPFieldType.Choice ? new SPFieldChoice(this, displayName) : new SPField(this, type.ToString(), displayName);
            if (f is SPFieldChoice && choices != null) foreach (string c in choices) ((SPFieldChoice)f).Choices.Add(c);
            return Add(f, required);
        }
        public string Add(SPField field) { return Add(field, field.Required); }
        private string Add(SPField field, bool required)
        {
            field.owner = this;
            field.Required = required;
            fields.Add(field);
            return field.InternalName;
        }
        internal void AddCopy(SPField field) { if (!Contains(field.Id) && !fields.Any(f => f.InternalName == field.InternalName)) fields.Add(field.CopyTo(this)); }
        internal void Remove(SPField f) { fields.Remove(f); }
        public IEnumerator<SPField> GetEnumerator() { return fields.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public struct SPContentTypeId
    {
        private readonly string id;
        public SPContentTypeId(string id) { this.id = id.ToUpperInvariant().Replace("0X", "0x"); }
        public bool IsChildOf(SPContentTypeId other) { return id != null && other.id != null && id.StartsWith(other.id, StringComparison.OrdinalIgnoreCase); }
        public override string ToString() { return id; }
        public override bool Equals(object o) { return o is SPContentTypeId && string.Equals(((SPContentTypeId)o).id, id, StringComparison.OrdinalIgnoreCase); }
        public override int GetHashCode() { return id == null ? 0 : id.ToUpperInvariant().GetHashCode(); }
        public static bool operator ==(SPContentTypeId a, SPContentTypeId b) { return a.Equals(b); }
        public static bool operator !=(SPContentTypeId a, SPContentTypeId b) { return !a.Equals(b); }
    }

    public static class SPBuiltInContentTypeId
    {
        public static readonly SPContentTypeId Item = new SPContentTypeId("0x01");
        public static readonly SPContentTypeId Document = new SPContentTypeId("0x0101");
        public static readonly SPContentTypeId Folder = new SPContentTypeId("0x0120");
    }

    public sealed class SPFieldLink
    {
        public SPFieldLink(SPField field) { Field = field; Id = field.Id; Name = field.InternalName; }
        public Guid Id { get; private set; }
        public string Name { get; private set; }
        internal SPField Field { get; private set; }
    }

    public sealed class SPFieldLinkCollection : IEnumerable<SPFieldLink>
    {
        private readonly SPContentType owner;
        private readonly List<SPFieldLink> links = new List<SPFieldLink>();
        internal SPFieldLinkCollection(SPContentType owner) { this.owner = owner; }
        public void Add(SPFieldLink link) { links.Add(link); owner.Fields.AddCopy(link.Field); }
        public IEnumerator<SPFieldLink> GetEnumerator() { return links.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPContentType
    {
        internal SPContentTypeCollection collection;
        internal SPContentType(SPContentTypeId id, string name) { Id = id; Name = name; Fields = new SPFieldCollection(); FieldLinks = new SPFieldLinkCollection(this); }
        public SPContentType(SPContentType parentContentType, SPContentTypeCollection contentTypes, string name)
            : this(new SPContentTypeId(parentContentType.Id + "00" + Guid.NewGuid().ToString("N")), name)
        {
            collection = contentTypes;
            foreach (SPField f in parentContentType.Fields) Fields.AddCopy(f);
        }
        public SPContentTypeId Id { get; private set; }
        public string Name { get; set; }
        public string Group { get; set; }
        public bool ReadOnly { get; set; }
        public bool Hidden { get; set; }
        public SPFieldCollection Fields { get; private set; }
        public SPFieldLinkCollection FieldLinks { get; private set; }
        public void Update() { if (collection != null && collection.owner != null) collection.owner.ContentTypeUpdated(this); }
        public void Delete() { if (collection != null) collection.Remove(this); }
        internal SPContentType CopyFor(SPContentTypeCollection target)
        {
            SPContentType ct = new SPContentType(this, target, Name) { Group = Group };
            return ct;
        }
    }

    public sealed class SPContentTypeCollection : IEnumerable<SPContentType>
    {
        internal readonly SPList owner;
        private readonly List<SPContentType> types = new List<SPContentType>();
        private readonly Func<IEnumerable<SPContentType>> inherited;
        internal SPContentTypeCollection(SPList owner, Func<IEnumerable<SPContentType>> inherited) { this.owner = owner; this.inherited = inherited; }
        private IEnumerable<SPContentType> All { get { return inherited == null ? types : types.Concat(inherited()); } }
        public int Count { get { return All.Count(); } }
        public SPContentType this[string name] { get { return All.FirstOrDefault(c => c.Name == name); } }
        public SPContentType this[SPContentTypeId id] { get { return All.FirstOrDefault(c => c.Id == id); } }
        /// <summary>Adding to a list stores a list copy whose id derives from the given type.</summary>
        public SPContentType Add(SPContentType contentType)
        {
            SPContentType ct = owner != null ? contentType.CopyFor(this) : contentType;
            ct.collection = this;
            types.Add(ct);
            if (owner != null) foreach (SPField f in ct.Fields) owner.Fields.AddCopy(f);
            return ct;
        }
        internal void Remove(SPContentType ct) { types.Remove(ct); }
        public IEnumerator<SPContentType> GetEnumerator() { return All.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SPViewFieldCollection : IEnumerable<string>
    {
        private readonly List<string> names = new List<string>();
        public void Add(string internalName) { names.Add(internalName); }
        public void DeleteAll() { names.Clear(); }
        public int Count { get { return names.Count; } }
        public IEnumerator<string> GetEnumerator() { return names.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SPView
    {
        internal SPView(string title) { Title = title; ViewFields = new SPViewFieldCollection(); }
        public string Title { get; private set; }
        public SPViewFieldCollection ViewFields { get; private set; }
        /// <summary>
        /// Empty here; SharePoint saves changes to a view's fields only on Update, while this
        /// view's field list is already live.
        /// </summary>
        public void Update() { }
    }

    public sealed class SPViewCollection : IEnumerable<SPView>
    {
        private readonly List<SPView> views = new List<SPView>();
        internal void Add(SPView v) { views.Add(v); }
        public int Count { get { return views.Count; } }
        public SPView this[int i] { get { return views[i]; } }
        public IEnumerator<SPView> GetEnumerator() { return views.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPListItem
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal SPListItem(SPList list, int id) { ParentList = list; ID = id; Properties = new Hashtable(); }
        public SPList ParentList { get; private set; }
        public int ID { get; private set; }
        public SPFile File { get; internal set; }
        public Hashtable Properties { get; private set; }
        public SPFieldCollection Fields { get { return ParentList.Fields; } }
        public string Title { get { return this["Title"] as string; } }
        public string Xml { get { return new XElement("row", values.Select(v => new XAttribute("ows_" + v.Key, v.Value ?? ""))).ToString(); } }
        /// <summary>Resolves a field by internal name, then by display name; an unknown name throws.</summary>
        public object this[string fieldName]
        {
            get
            {
                SPField f = Fields.TryFind(fieldName);
                if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
                object v; return values.TryGetValue(f.InternalName, out v) ? v : null;
            }
            set
            {
                SPField f = Fields.TryFind(fieldName);
                if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
                values[f.InternalName] = value;
            }
        }
        public object this[Guid fieldId]
        {
            get { object v; return values.TryGetValue(Fields[fieldId].InternalName, out v) ? v : null; }
            set { values[Fields[fieldId].InternalName] = value; }
        }
        public void Update() { ParentList.Fire(this, SPEventReceiverType.ItemUpdating, SPEventReceiverType.ItemUpdated); }
        /// <summary>
        /// incrementListItemVersion is ignored and this is a plain Update; SharePoint's
        /// SystemUpdate keeps Modified and Editor unchanged, fields this stub does not have.
        /// </summary>
        public void SystemUpdate(bool incrementListItemVersion) { Update(); }
    }

    public sealed class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly List<SPListItem> items;
        internal SPListItemCollection(List<SPListItem> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public SPListItem this[int index] { get { return items[index]; } }
        public IEnumerator<SPListItem> GetEnumerator() { return items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPFile
    {
        private byte[] content;
        internal SPFile(SPListItem item, string name, byte[] content) { Item = item; Name = name; this.content = content; }
        public SPListItem Item { get; private set; }
        public string Name { get; private set; }
        public string Url { get { return Item.ParentList.RootFolder.Url + "/" + Name; } }
        public Stream OpenBinaryStream() { return new MemoryStream(content, false); }
    }

    public sealed class SPFileCollection : IEnumerable<SPFile>
    {
        private readonly SPFolder folder;
        internal SPFileCollection(SPFolder folder) { this.folder = folder; }
        /// <summary>Adds a document as an item of the library; the list's event receivers fire.</summary>
        public SPFile Add(string urlOfFile, byte[] file) { return folder.List.AddFile(Path.GetFileName(urlOfFile), file); }
        public IEnumerator<SPFile> GetEnumerator() { return folder.List.items.Where(i => i.File != null).Select(i => i.File).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class SPFolder
    {
        internal SPFolder(SPList list) { List = list; Files = new SPFileCollection(this); }
        internal SPList List { get; private set; }
        /// <summary>
        /// The root folder URL is the list's current title here; in SharePoint it is fixed when the
        /// list is created and can differ from the title, which changes SPFile.Url and the FileRef
        /// values built from it.
        /// </summary>
        public string Url { get { return List.Title; } }
        public SPFileCollection Files { get; private set; }
    }

    public class SPList
    {
        internal readonly List<SPListItem> items = new List<SPListItem>();
        private int nextId = 1;
        internal SPList(SPWeb web, string title, string description, SPListTemplateType template)
        {
            ParentWeb = web;
            ID = Guid.NewGuid();
            Title = title;
            Description = description;
            BaseTemplate = template;
            Fields = new SPFieldCollection();
            Fields.Add("Title", SPFieldType.Text, false);
            ContentTypes = new SPContentTypeCollection(this, null);
            Views = new SPViewCollection();
            Views.Add(new SPView("All Items"));
            EventReceivers = new SPEventReceiverDefinitionCollection();
            RootFolder = new SPFolder(this);
        }
        public Guid ID { get; private set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public SPListTemplateType BaseTemplate { get; private set; }
        public SPWeb ParentWeb { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPContentTypeCollection ContentTypes { get; private set; }
        public SPViewCollection Views { get; private set; }
        public SPEventReceiverDefinitionCollection EventReceivers { get; private set; }
        public SPFolder RootFolder { get; private set; }
        public bool ContentTypesEnabled { get; set; }
        /// <summary>
        /// Always false here; SharePoint gives true for external lists backed by Business
        /// Connectivity Services.
        /// </summary>
        public bool HasExternalDataSource { get { return false; } }
        public string DefaultViewUrl { get { return new Uri(ParentWeb.Url).AbsolutePath.TrimEnd('/') + "/" + Title + "/Forms/AllItems.aspx"; } }
        public SPListItemCollection Items { get { return new SPListItemCollection(items.ToList()); } }
        public SPListItem GetItemById(int id) { return items.FirstOrDefault(i => i.ID == id) ?? throw new ArgumentException("Item does not exist."); }
        public SPListItem AddItem()
        {
            SPListItem item = new SPListItem(this, nextId++);
            items.Add(item);
            return item;
        }
        /// <summary>
        /// Empty here; SharePoint persists list property changes only when Update is called.
        /// </summary>
        public void Update() { }
        internal void ContentTypeUpdated(SPContentType ct) { foreach (SPField f in ct.Fields) Fields.AddCopy(f); }

        internal SPFile AddFile(string name, byte[] content)
        {
            SPItemEventProperties before = new SPItemEventProperties(this, 0, name);
            foreach (SPItemEventReceiver r in EventReceivers.Create(SPEventReceiverType.ItemAdding)) r.ItemAdding(before);
            if (before.Status != SPEventReceiverStatus.Continue) throw new SPException(before.ErrorMessage);
            SPListItem item = AddItem();
            item.File = new SPFile(item, name, content);
            item.values["FileLeafRef"] = name;
            item.values["FileRef"] = new Uri(ParentWeb.Url).AbsolutePath.TrimEnd('/') + "/" + item.File.Url;
            SPItemEventProperties after = new SPItemEventProperties(this, item.ID, name);
            foreach (SPItemEventReceiver r in EventReceivers.Create(SPEventReceiverType.ItemAdded)) r.ItemAdded(after);
            return item.File;
        }

        internal void Fire(SPListItem item, SPEventReceiverType before, SPEventReceiverType after)
        {
            if (!SPEventReceiverBase.FiringEnabled) return;
            string name = item.File != null ? item.File.Name : null;
            SPItemEventProperties p = new SPItemEventProperties(this, item.ID, name);
            foreach (SPItemEventReceiver r in EventReceivers.Create(before)) r.Dispatch(before, p);
            if (p.Status != SPEventReceiverStatus.Continue) throw new SPException(p.ErrorMessage);
            foreach (SPItemEventReceiver r in EventReceivers.Create(after)) r.Dispatch(after, new SPItemEventProperties(this, item.ID, name));
        }
    }

    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(SPWeb web, string title, string description) : base(web, title, description, SPListTemplateType.DocumentLibrary)
        {
            foreach (string n in new[] { "FileLeafRef", "FileRef", "LinkFilename" }) Fields.Add(n, SPFieldType.Text, false);
            ContentTypes.Add(web.AvailableContentTypes[SPBuiltInContentTypeId.Document]);
        }
        public string DocumentTemplateUrl { get; set; }
    }

    public sealed class SPListCollection : IEnumerable<SPList>
    {
        private readonly SPWeb web;
        private readonly List<SPList> lists = new List<SPList>();
        internal SPListCollection(SPWeb web) { this.web = web; }
        public SPList this[string title] { get { return TryGetList(title) ?? throw new ArgumentException("List '" + title + "' does not exist."); } }
        public SPList this[Guid id] { get { return lists.FirstOrDefault(l => l.ID == id) ?? throw new ArgumentException("List does not exist."); } }
        public SPList TryGetList(string title) { return lists.FirstOrDefault(l => l.Title == title); }
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            SPList list = templateType == SPListTemplateType.DocumentLibrary ? new SPDocumentLibrary(web, title, description) : new SPList(web, title, description, templateType);
            lists.Add(list);
            return list.ID;
        }
        public IEnumerator<SPList> GetEnumerator() { return lists.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPWeb : IDisposable
    {
        private static readonly SPContentTypeCollection builtIn = BuiltInContentTypes();
        internal readonly List<SPWeb> webs = new List<SPWeb>();

        internal SPWeb(SPSite site, SPWeb parent, string url, string title)
        {
            Site = site;
            ParentWeb = parent;
            Url = url;
            Title = title;
            ID = Guid.NewGuid();
            // Every web starts as English (1033) here; SharePoint uses the language chosen when
            // the web is created.
            Language = 1033;
            Lists = new SPListCollection(this);
            Fields = new SPFieldCollection();
            ContentTypes = new SPContentTypeCollection(null, null);
            AvailableContentTypes = new SPContentTypeCollection(null, () => ContentTypes.Concat(parent != null ? (IEnumerable<SPContentType>)parent.AvailableContentTypes : builtIn));
        }
        private static SPContentTypeCollection BuiltInContentTypes()
        {
            SPContentTypeCollection c = new SPContentTypeCollection(null, null);
            SPContentType item = new SPContentType(SPBuiltInContentTypeId.Item, "Item");
            item.Fields.Add("Title", SPFieldType.Text, false);
            c.Add(item);
            SPContentType doc = new SPContentType(SPBuiltInContentTypeId.Document, "Document");
            foreach (SPField f in item.Fields) doc.Fields.AddCopy(f);
            c.Add(doc);
            c.Add(new SPContentType(SPBuiltInContentTypeId.Folder, "Folder"));
            return c;
        }
        public Guid ID { get; private set; }
        public SPSite Site { get; private set; }
        public SPWeb ParentWeb { get; private set; }
        public string Url { get; private set; }
        public string Title { get; set; }
        public uint Language { get; set; }
        public bool AllowUnsafeUpdates { get; set; }
        public SPListCollection Lists { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPContentTypeCollection ContentTypes { get; private set; }
        public SPContentTypeCollection AvailableContentTypes { get; private set; }
        public IEnumerable<SPWeb> Webs { get { return webs.ToList(); } }
        public SPWeb AddWeb(string name, string title)
        {
            SPWeb w = new SPWeb(Site, this, Url.TrimEnd('/') + "/" + name, title);
            webs.Add(w);
            return w;
        }
        /// <summary>
        /// Empty here; SharePoint persists web property changes only on Update.
        /// </summary>
        public void Update() { }
        /// <summary>
        /// Does nothing; SharePoint's SPWeb holds unmanaged resources that Dispose releases.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// Runs a site data query over the document libraries of every web in the site
        /// collection: the CAML Where (Eq / Or on fields, lookup ids compared for LookupId='TRUE')
        /// selects items, and the row holds the list id, web id, item id and the view
        /// fields (FileRef and FileLeafRef as "id;#value").
        /// </summary>
        public DataTable GetSiteData(SPSiteDataQuery query)
        {
            DataTable table = new DataTable();
            table.Columns.Add("ListId");
            table.Columns.Add("WebId");
            table.Columns.Add("ID");
            List<string> viewFields = XElement.Parse("<v>" + query.ViewFields + "</v>").Elements("FieldRef").Select(e => (string)e.Attribute("Name")).ToList();
            foreach (string v in viewFields) table.Columns.Add(v);
            XElement where = XElement.Parse(query.Query).Elements().FirstOrDefault();
            XElement lists = XElement.Parse(query.Lists);
            string template = (string)lists.Attribute("ServerTemplate");
            IEnumerable<SPWeb> scope = query.Webs != null && (string)XElement.Parse(query.Webs).Attribute("Scope") == "SiteCollection" ? Site.AllWebs : new[] { this };
            foreach (SPWeb w in scope)
                foreach (SPList l in w.Lists)
                {
                    if (template != null && ((int)l.BaseTemplate).ToString() != template) continue;
                    foreach (SPListItem item in l.items)
                    {
                        if (where != null && !Matches(where, item)) continue;
                        DataRow row = table.NewRow();
                        row[0] = l.ID.ToString("B"); row[1] = w.ID.ToString("B"); row[2] = item.ID.ToString();
                        foreach (string v in viewFields)
                        {
                            SPField f = l.Fields.TryFind(v);
                            object val = f == null ? null : item[f.InternalName];
                            if (val is IEnumerable && !(val is string)) val = string.Join(";", ((IEnumerable)val).Cast<object>());
                            row[v] = val == null ? "" : (v == "FileRef" || v == "FileLeafRef" ? item.ID + ";#" + val.ToString().TrimStart('/') : val.ToString());
                        }
                        table.Rows.Add(row);
                    }
                }
            return table;
        }

        private static bool Matches(XElement e, SPListItem item)
        {
            switch (e.Name.LocalName)
            {
                case "Or": return e.Elements().Any(c => Matches(c, item));
                case "And": return e.Elements().All(c => Matches(c, item));
                case "Eq":
                    XElement fr = e.Element("FieldRef");
                    string value = (string)e.Element("Value");
                    string fid = (string)fr.Attribute("ID");
                    SPField f = fid != null ? item.Fields.FirstOrDefault(x => x.Id == new Guid(fid)) : item.Fields.TryFind((string)fr.Attribute("Name"));
                    if (f == null) return false;
                    object v = item[f.InternalName];
                    if (v == null) return false;
                    bool lookupId = string.Equals((string)fr.Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase);
                    IEnumerable<object> vals = v is IEnumerable && !(v is string) ? ((IEnumerable)v).Cast<object>() : new[] { v };
                    return vals.Any(x => lookupId && x is Taxonomy.TaxonomyFieldValue ? ((Taxonomy.TaxonomyFieldValue)x).WssId.ToString() == value : x.ToString() == value);
                // Any CAML element other than Or, And and Eq throws here, while SharePoint's site
                // data query also accepts comparisons such as Neq, Gt or Contains.
                default: throw new NotSupportedException("CAML element " + e.Name.LocalName);
            }
        }
    }

    public sealed class SPSiteDataQuery
    {
        public string Webs { get; set; }
        public string Lists { get; set; }
        public string ViewFields { get; set; }
        public string Query { get; set; }
    }

    public class SPSite : IDisposable
    {
        internal readonly Dictionary<Guid, int> taxonomyHiddenList = new Dictionary<Guid, int>();
        public SPSite(SPWebApplication webApplication, string url, string title)
        {
            WebApplication = webApplication;
            Url = url;
            ID = Guid.NewGuid();
            RootWeb = new SPWeb(this, null, url, title);
            webApplication.Sites.Add(this);
        }
        public Guid ID { get; private set; }
        public string Url { get; private set; }
        public SPWebApplication WebApplication { get; private set; }
        public SPWeb RootWeb { get; private set; }
        public IEnumerable<SPWeb> AllWebs { get { return Descendants(RootWeb); } }
        private static IEnumerable<SPWeb> Descendants(SPWeb w) { return new[] { w }.Concat(w.webs.SelectMany(Descendants)); }
        /// <summary>
        /// Returns the same RootWeb instance on every call, whereas SharePoint's OpenWeb opens a
        /// new SPWeb for the site's URL that the caller must dispose.
        /// </summary>
        public SPWeb OpenWeb() { return RootWeb; }
        /// <summary>
        /// Does nothing; SharePoint's SPSite releases unmanaged resources on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly List<SPSite> sites = new List<SPSite>();
        internal void Add(SPSite s) { sites.Add(s); }
        public int Count { get { return sites.Count; } }
        public IEnumerator<SPSite> GetEnumerator() { return sites.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPContext
    {
        public SPContext(SPWeb web) { Web = web; Site = web.Site; }
        /// <summary>Stand-in: set by the host (the example or a test) for the request being served.</summary>
        public static SPContext Current { get; set; }
        public SPWeb Web { get; private set; }
        public SPSite Site { get; private set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();
        /// <summary>
        /// Runs the delegate under the current identity; SharePoint runs it as the application pool
        /// account.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) { secureCode(); }
    }

    public sealed class SPAlert { }

    public enum SPEventReceiverStatus { Continue, CancelNoError, CancelWithError, CancelWithRedirectUrl }
    public enum SPEventReceiverType { ItemAdding = 1, ItemUpdating = 2, ItemDeleting = 3, ItemCheckingIn = 4, ItemCheckingOut = 5, ItemUncheckingOut = 6, ItemAdded = 10001, ItemUpdated = 10002 }

    public sealed class SPEventReceiverDefinitionCollection
    {
        private readonly List<KeyValuePair<SPEventReceiverType, Type>> receivers = new List<KeyValuePair<SPEventReceiverType, Type>>();
        public void Add(SPEventReceiverType receiverType, string assembly, string className)
        {
            receivers.Add(new KeyValuePair<SPEventReceiverType, Type>(receiverType, System.Reflection.Assembly.Load(assembly).GetType(className, true)));
        }
        public int Count { get { return receivers.Count; } }
        /// <summary>A fresh receiver instance per event, as SharePoint creates them.</summary>
        internal IEnumerable<SPItemEventReceiver> Create(SPEventReceiverType type)
        {
            return receivers.Where(r => r.Key == type).Select(r => (SPItemEventReceiver)Activator.CreateInstance(r.Value)).ToList();
        }
    }

    public class SPItemEventProperties
    {
        /// <summary>Stand-in: the properties SharePoint hands a receiver for an item (0 before it exists) and its file.</summary>
        public SPItemEventProperties(SPList list, int itemId, string fileName)
        {
            List = list;
            ListItemId = itemId;
            BeforeUrl = fileName == null ? null : list.RootFolder.Url + "/" + fileName;
        }
        public SPList List { get; private set; }
        public string ListTitle { get { return List.Title; } }
        public int ListItemId { get; private set; }
        public SPListItem ListItem { get { return ListItemId == 0 ? null : List.GetItemById(ListItemId); } }
        public string BeforeUrl { get; private set; }
        public SPEventReceiverStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public SPWeb Web { get { return List.ParentWeb; } }
        public SPWeb OpenWeb() { return List.ParentWeb; }
    }

    public abstract class SPEventReceiverBase
    {
        [ThreadStatic] private static bool disabled;
        internal static bool FiringEnabled { get { return !disabled; } }
        protected bool EventFiringEnabled { get { return !disabled; } set { disabled = !value; } }
    }

    public class SPItemEventReceiver : SPEventReceiverBase
    {
        public virtual void ItemAdding(SPItemEventProperties properties) { }
        public virtual void ItemAdded(SPItemEventProperties properties) { }
        public virtual void ItemUpdating(SPItemEventProperties properties) { }
        public virtual void ItemUpdated(SPItemEventProperties properties) { }
        public virtual void ItemDeleting(SPItemEventProperties properties) { }
        public virtual void ItemCheckingIn(SPItemEventProperties properties) { }
        public virtual void ItemCheckingOut(SPItemEventProperties properties) { }
        public virtual void ItemUncheckingOut(SPItemEventProperties properties) { }

        internal void Dispatch(SPEventReceiverType type, SPItemEventProperties p)
        {
            // Only the two update events are dispatched; SharePoint also calls ItemDeleting,
            // ItemCheckingIn and the other receiver methods when those actions happen, which
            // nothing in this stub does.
            switch (type)
            {
                case SPEventReceiverType.ItemUpdating: ItemUpdating(p); break;
                case SPEventReceiverType.ItemUpdated: ItemUpdated(p); break;
            }
        }
    }
}
