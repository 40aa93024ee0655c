/*
 * Renders SPARQL results as a sortable HTML document table whose rows come from SharePoint list
 * items supplied by the decorator. getHTMLContent first runs createOptions, which parses the
 * option lines and fills the field maps through requestSiteField, requestListField and addField;
 * later rendering reads those maps. decorateAndMerge then copies each decorated result row once
 * per list item, inserting __FileRef, __Title, __ListId, __webUrl and one "__" entry per
 * configured column, and merges rows on __FileRef. The body is built row by row, and createHeader
 * builds the opening table tag and header row from the first merged row, which is prepended at the
 * end. The maps are instance fields, so entries added in one call remain for later calls on the
 * same instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Calmebex.ServiceLibrary.Tools;
using Calmebex.ServiceLibrary.Rewriters;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Calmebex.ServiceLibrary;
using System.Web;
using VDS.RDF;
using VDS.RDF.Query;

namespace Calmebex.ServiceLibrary.QueryPrinters
{
    public class CalmebexDocumentListPrinter : CalmebexQueryPrinter
    {
        /// <summary>
        /// The termstore for Termstore: field.
        /// </summary>
        public string TermStoreName {
            get {
                // Returns an empty string when no Termstore option is set.
                return mCommandOptions.ContainsKey("Termstore") ? mCommandOptions["Termstore"] : "";
            }
        }

        /// <summary>
        /// True, if subterms should be included.
        /// </summary>
        public bool IncludeSubterms {
            get {
                // Only the value "true", in any letter case, turns this on; a missing option or
                // any other value gives false.
                return mCommandOptions.ContainsKey("IncludeSubterms") && mCommandOptions["IncludeSubterms"].ToLower() == "true";
            }
        }

        /// <summary>
        /// Tries to return the SPField instance for the values in the 'Columns' option.
        /// </summary>
        private Dictionary<String, SPField> mDisplayNamesToSPField = new Dictionary<string, SPField>();

        /// <summary>
        /// Tries to return the SPField instance for the values in the 'ViewFieldsNames' option.
        /// </summary>
        private Dictionary<String, SPField> mViewFieldsNamesToSPField = new Dictionary<string, SPField>();
        /// <summary>
        /// Maps "__" plus the internal name used in result rows to the field whose type drives
        /// value conversion; for a taxonomy field the key comes from its text field, but the value
        /// is the taxonomy field itself, so getObjectValue still sees the taxonomy type.
        /// </summary>
        private Dictionary<String, SPField> mInternalToSPField = new Dictionary<string, SPField>();
        /// <summary>
        /// Maps the same "__" keys to the name the user wrote in the options; createHeader prints
        /// these names and shows each one once.
        /// </summary>
        private Dictionary<String, String> mInternalToDisplayNames = new Dictionary<string, string>();


        /// <summary>
        /// Registers the table-sorter script, the printer script and the stylesheet the rendered
        /// table needs, under the printer id "documentlist".
        /// </summary>
        public CalmebexDocumentListPrinter()
            : base("documentlist", "Document List")
        {

            mScripts.Add("/_layouts/CalmebexServiceApplication/Scripts/jquery.tablesorter.min.js");
            mScripts.Add("/_layouts/CalmebexServiceApplication/Scripts/CalmebexDocumentListPrinter.js");
            mCss.Add("/_layouts/CalmebexServiceApplication/Css/CalmebexDocumentListPrinter.css");
            mHelpUrl = "http://downloads.vendor.example/free/documentation/calmebex_query_printers/CalmebexQueryPrinters.html#DocumentListQueryPrinter";


        }

        /// <summary>
        /// Create HTML for result set
        /// </summary>
        /// <param name="resultSet">Query result to create HTML for</param>
        /// <returns>String of created HTML</returns>
        protected override string getHTMLContent(SparqlResultSet resultSet, int maxNumberOfResults, int width, int height)
        {
            // Stays null without a decorator; decorateAndMerge then finds no decoration for any
            // row and returns an empty set, so the no-results HTML is returned.
            List<DataRow>[,] decoratedData = null;

            // Must run before anything reads the field maps, because it fills them as a side
            // effect; its ViewFieldsNames entry lists the encoded internal names that
            // decorateAndMerge reads from each list row.
            Dictionary<string, string> options = createOptions(Options);

            // An empty option yields an empty array rather than the single empty entry that Split
            // would give.
            string[] columns = options["Columns"] == "" ? new string[0] : options["Columns"].Split('|');
            string[] internalColumns = options["ViewFieldsNames"] == "" ? new string[0] : options["ViewFieldsNames"].Split('|');

            if (Decorator != null)
            {
                // The result is indexed [result row, column], and each cell holds a list of
                // DataRows; getDecorationForRow reads it that way.
                decoratedData = Decorator.decorate(resultSet, options);
            }

            StringBuilder sb = new StringBuilder();

            /// Run through the result in order to create a merged result for the view.
            SparqlResultSetExtended resultExtended = decorateAndMerge(resultSet, decoratedData, internalColumns, maxNumberOfResults);

            /// We should hide some of them or nothing while showing it.
            VariablesToHide.Add("__Title");
            // These helper entries, together with __Title, only feed the document cell built from
            // __FileRef, so they get no column of their own.
            VariablesToHide.Add("__webUrl");
            VariablesToHide.Add("__ListId");

            /// Put out content rows.
            sb.Append("<tbody>");
            // i counts printed rows for the maxNumberOfResults limit and for the empty check; iRow
            // picks the alternating even/odd class. Both advance once per printed row.
            int i = 0;
            int iRow = 0;
            foreach (SparqlResultExtended result in resultExtended)
            {
                // Holds the field titles already printed in this row, so a field reached through
                // more than one key is printed only once per row.
                List<String> fields = new List<String>();
                // The limit applies to merged rows, so documents that came from several result
                // rows count once.
                if (i >= maxNumberOfResults)
                {
                    break;
                }
                String cssClass = (iRow % 2 == 0 ? "even" : "odd");
                sb.Append("<tr class=\"" + cssClass + "\">");

                foreach (string variable in result.Keys)
                {
                    if (VariablesToHide.Contains(variable))
                    {
                        continue;
                    }
                    // The original decorated variables are replaced by the "__" entries that
                    // decorateAndMerge inserted, so they are skipped here.
                    if (Decorator.isDecoratedVariable(variable))
                    {
                        continue;
                    }

                    // __FileRef becomes two cells, an icon and a title menu, matching the two
                    // header cells that createHeader writes for it.
                    if (variable == "__FileRef")
                    {
                        /// This is a URI, so we should be able to open the file,
                        ///   open the file properties and open the library.
                        INode uriNode = result.First(variable);
                        if (uriNode == null)
                        {
                            continue;
                        }
                        INode dataNode = uriNode;
                        INode showNode = uriNode;

                        INode webUrlNode = null;
                        INode listId = null;
                        // __Title, __webUrl and __ListId sit next to __FileRef in the row but are
                        // hidden as columns, so they are read here for the title text and the menu
                        // actions.
                        showNode = result.First("__Title");
                        webUrlNode = result.First("__webUrl");
                        listId = result.First("__ListId");

                        sb.Append(printDocumentTitle(dataNode, showNode, webUrlNode, listId));
                        continue;
                    }
                    // The remaining "__" keys are the configured columns: column renders the HTML,
                    // while realCol decides how the raw string is converted first.
                    if (variable.StartsWith("__"))
                    {
                        SPField column = mViewFieldsNamesToSPField[variable];
                        SPField realCol = mInternalToSPField[variable];
                        if(fields.Contains(realCol.Title)) {
                            continue;
                        }
                        // Each node gets its own cell; the field title is recorded after a
                        // non-empty value, so later keys for the same field in this row are
                        // skipped.
                        foreach (INode node in result[variable])
                        {
                            // An empty literal gives an empty cell and skips conversion, so
                            // getObjectValue never tries to parse an empty string as a date.
                            if (node.NodeType == NodeType.Literal && ((ILiteralNode)node).Value == "")
                            {
                                sb.Append("<td></td>");
                            }
                            else
                            {
                                // Example: a DateTime field receives a parsed DateTime, and a
                                // taxonomy value "A|id1;B|id2" becomes "A;B" before
                                // GetFieldValueAsHtml formats it.
                                Object val = getObjectValue(realCol, node);
                                sb.Append("<td>");
                                sb.Append(column.GetFieldValueAsHtml(val));
                                sb.Append("</td>");
                                fields.Add(realCol.Title);
                            }
                        }
                        continue;
                    }
                    /// Decorator or normal stuff.
                    int vars = 0;
                    // All other variables share one cell, with non-blank printed nodes joined by
                    // "; ", so the values a and b give "a; b".
                    sb.Append("<td>");
                    foreach (INode node in result[variable])
                    {
                        INode dataNode = node;
                        INode showNode = node;
                        INode webUrlNode = node;
                        // VariableMappings names another variable, whose first node printNode
                        // receives as the web URL node; without a mapping, the node itself is
                        // passed.
                        if (VariableMappings.ContainsKey(variable))
                        {
                            webUrlNode = result.First(VariableMappings[variable]);
                        }
                        string printed = printNode(variable, dataNode, webUrlNode, null);
                        // Blank output is dropped, so it adds no separator.
                        if (printed.Trim().Equals(""))
                        {
                            continue;
                        }
                        if (vars > 0) sb.Append("; ");
                        sb.Append(printed);
                        vars++;

                    }
                    sb.Append("</td>");
                }
                iRow++;
                sb.Append("</tr>");
                i++;
            }
            sb.Append("</tbody>");
            // The opening table tag comes from createHeader, which is prepended below.
            sb.Append("</table>");

            /// Check for rows.
            if (i == 0)
            {
                // i stays 0 when the merged set is empty or when maxNumberOfResults is 0 or less.
                return getNoResultsHTML();
            }

            // The header is built from the keys of the first merged row only.
            string header = createHeader(resultExtended.First);
            return header + sb.ToString();
        }

        /// <summary>
        /// Converts a raw literal string into the value that GetFieldValueAsHtml expects for
        /// internalField's type; n must be a literal node, since every branch casts it.
        /// </summary>
        private object getObjectValue(SPField internalField, INode n)
        {
            Object val;
            if (internalField.Type == SPFieldType.DateTime)
            {
                // DateTime.Parse uses the current culture and throws FormatException on text it
                // cannot read.
                val = DateTime.Parse(((ILiteralNode)n).Value);
            }
            else if (internalField.TypeAsString == "TaxonomyFieldTypeMulti" || internalField.TypeAsString == "TaxonomyFieldType")
            {
                /// Taxonomy! We should implode the labels.
                String[] values = ((ILiteralNode)n).Value.Split(';');
                // Each ';'-separated entry keeps only the text before its first '|', so
                // "Alpha|x;Beta|y" becomes "Alpha;Beta".
                val = String.Join(";", values.Select(x => x.Split('|')[0]).ToArray());
            }
            else
            {
                val = ((ILiteralNode)n).Value;
            }
            return val;
        }

        /// <summary>
        /// Copies each decorated result row once per list row, adds the list item's address, title,
        /// list id, web URL and configured column values as "__" entries, then sorts and merges all
        /// copies on __FileRef.
        /// </summary>
        public SparqlResultSetExtended decorateAndMerge(SparqlResultSet set, List<DataRow>[,] decoratedData, String[] internalColumns, int maxNumberOfResults)
        {
            // Wraps the set so that rows can be copied and can have keyed entries inserted at a
            // position.
            SparqlResultSetExtended newSet = new SparqlResultSetExtended(set);

            int row = 0;
            List<SparqlResultExtended> results = new List<SparqlResultExtended>();
            // row indexes the first dimension of decoratedData, so it advances for skipped rows
            // too.
            foreach (SparqlResultExtended result in newSet)
            {
                /// Getting the decoration is important in order to detect the page address.
                List<DataRow> decoration = getDecorationForRow(decoratedData, row);
                // Result rows without decoration are dropped, because only the decoration supplies
                // the document address.
                if (decoration == null)
                {
                    row++;
                    continue;
                }


                // Literal nodes need a graph to create them; this graph is used here only for
                // that.
                Graph mockGraph = new Graph();
                // Produces one output row per DataRow: a result row decorated with three list
                // items yields three copies.
                foreach (DataRow rowForRow in decoration)
                {
                    SparqlResultExtended copy = result.copyRow();
                    foreach (String variable in result.Keys)
                    {
                        List<INode> node = result[variable];
                        if (node.Count == 0)
                        {
                            continue;
                        }
                        INode dataNode = node[0];
                        INode showNode = dataNode;

                        /// NOTE: We cannot copy the temporary decorations to the results. Hence, we make identifiers (e.g. __FileRef) which contain no '?'.
                        if (Decorator.isDecoratedVariable(variable))
                        {
                            // Each entry is inserted at the decorated variable's position and pos
                            // then advances, so the order is __FileRef, __Title, __ListId,
                            // __webUrl and then the columns, all placed ahead of the decorated
                            // variable.
                            int pos = result.IndexOf(variable);

                            string FileRef = rowForRow["FileRef"] as string;
                            string Title = rowForRow["Title"] as string;
                            // Title falls back to FileLeafRef and then to the local name of
                            // FileRef; in that last case FileRef must parse as an absolute URI, or
                            // the Uri constructor throws.
                            if (String.IsNullOrEmpty(Title))
                            {
                                Title = rowForRow["FileLeafRef"] as string;
                                if (String.IsNullOrEmpty(Title))
                                {
                                    Title = CalmebexTools.guessLocalName(new System.Uri(FileRef));
                                }
                            }

                            INode node1 = mockGraph.CreateLiteralNode(FileRef);
                            List<INode> nodes = new List<INode>();
                            nodes.Add(node1);
                            copy.Insert(pos, "__FileRef", nodes);
                            pos++;

                            node1 = mockGraph.CreateLiteralNode(Title);
                            nodes = new List<INode>();
                            nodes.Add(node1);
                            copy.Insert(pos, "__Title", nodes);
                            pos++;

                            // ListId and webUrl are read by column positions 2 and 0 of the
                            // DataRow rather than by name, and the casts require string values
                            // there.
                            node1 = mockGraph.CreateLiteralNode((String)rowForRow[2]);
                            nodes = new List<INode>();
                            nodes.Add(node1);
                            copy.Insert(pos, "__ListId", nodes);
                            pos++;

                            node1 = mockGraph.CreateLiteralNode((String)rowForRow[0]);
                            nodes = new List<INode>();
                            nodes.Add(node1);
                            copy.Insert(pos, "__webUrl", nodes);
                            pos++;


                            // Adds one entry per encoded internal name from ViewFieldsNames, named
                            // "__" plus that name; every such name must be a column of the
                            // DataRow, or the name lookup throws ArgumentException.
                            foreach (String name in internalColumns)
                            {
                                node1 = mockGraph.CreateLiteralNode((String)rowForRow[name]);
                                nodes = new List<INode>();
                                nodes.Add(node1);
                                copy.Insert(pos, "__" + name, nodes);
                                pos++;
                            }
                        }
                    }
                    results.Add(copy);
                }
                row++;
            }

            // With no decorated rows, an empty set with the original variables is returned and the
            // sort and merge are skipped.
            if (results.Count == 0) return new SparqlResultSetExtended(new SparqlResultExtended[0], set.Variables);

            newSet = new SparqlResultSetExtended(results.ToArray(), set.Variables);
            // Sorts on __FileRef using the first row's keys, then merges on the same column.
            newSet.sortResults("__FileRef", results[0].Keys);
            return newSet.mergeResultsForColumn("__FileRef");
        }

        /// <summary>
        /// This function creates an option-Dictionary to give parameters to the printing functions.
        /// Each line that is not empty and does not start with '#' or '!' names a field,
        /// either as 'Field' (site column) or as 'Field;List;Web' (list column, web optional).
        /// 
        /// Source is one string for all options, seperated by an '\n'
        /// </summary>
        /// <param name="options">An option set for the printer.</param>
        /// <returns>A basic Dictionary mapping required options to their values.</returns>
        private Dictionary<string, string> createOptions(string options)
        {
            options = options.Trim();

            // Example: the text "Title\n# note\n!x\nStatus;Docs;Team" yields the lines "Title" and
            // "Status;Docs;Team", because blank lines and lines starting with '#' or '!' are
            // dropped.
            string[] tokens = options == "" ? new string[0] : options.Split('\n').Where(x => x.Trim() != "" && !x.Trim().StartsWith("#") && !x.Trim().StartsWith("!")).Select(x => x.Trim()).ToArray();
            // output is the same array as tokens, so Columns keeps the filtered lines verbatim,
            // including any ";List;Web" parts.
            String[] output = tokens;

            for (int i = 0; i < tokens.Length; i++)
            {
                String t = tokens[i];
                // A line that cannot be resolved is reported through addErrorMessage and skipped,
                // while the remaining lines are still processed.
                try
                {
                    String[] parts = t.Split(';');
                    if (parts.Length > 1)
                    {
                        // A missing third part passes null, which makes requestListField use the
                        // current web.
                        requestListField(parts[0].Trim(), parts[1].Trim(), parts.Length > 2 ? parts[2].Trim() : null);
                    }
                    else
                    {
                        // The whole trimmed line is matched against the titles of site columns.
                        requestSiteField(t);
                    }
                }
                catch (ArgumentException ex)
                {
                    addErrorMessage(ex.Message);
                }
            }

            // Both arrays are built from the instance maps, so they include entries from earlier
            // calls on this instance, each escaped by EncodeToInternalField.
            string[] displayNames = mDisplayNamesToSPField.Select(x => EncodeToInternalField(x.Value.InternalName)).ToArray();
            string[] viewNamesInternal = mViewFieldsNamesToSPField.Select(x => EncodeToInternalField(x.Value.InternalName)).ToArray();
            Dictionary<String, String> tokensOut = new Dictionary<string, string>() {
                { "Columns", String.Join("|", output)},
                { "InternalColumns", String.Join("|", displayNames)},
                { "ViewFieldsNames", String.Join("|", viewNamesInternal)}
            };

            return tokensOut;
        }

        /// <summary>
        /// Resolves a "Field;List;Web" line: the web by title or the current web, the list by name
        /// through TryGetList, and then every field of that list whose title is displayName. A
        /// missing web, list or field throws ArgumentException with a localized message.
        /// </summary>
        private void requestListField(String displayName, String listName, String webName)
        {
            // Matches the web by exact, case-sensitive title; the first match wins. Every other web
            // opened while looking is disposed; the match stays open, since its fields are used
            // when the rows are printed.
            SPWeb web = webName == null ? SPContext.Current.Web : null;
            if (webName != null) foreach (SPWeb w in SPContext.Current.Site.AllWebs) { if (web == null && w.Title.Equals(webName)) web = w; else w.Dispose(); }
            String errMsg;
            if (web == null)
            {
                // The localized message is used as a format string, with the web name as {0}.
                errMsg = SPUtility.GetLocalizedString("$Resources:calmebex_documentlist_webpart_web_error", "Calmebex_ServiceApplication", SPContext.Current.Web.Language);
                throw new ArgumentException(String.Format(errMsg, webName));
            }

            Boolean foundField = false;
            SPList list = web.Lists.TryGetList(listName);
            if (list == null)
            {
                errMsg = SPUtility.GetLocalizedString("$Resources:calmebex_documentlist_webpart_list_error", "Calmebex_ServiceApplication", SPContext.Current.Web.Language);
                throw new ArgumentException(String.Format(errMsg, listName));
            }

            // Every field whose Title exactly equals displayName is added, so two fields with the
            // same title are both registered.
            foreach (SPField f in list.Fields)
            {
                if (f.Title != displayName) continue;
                foundField = true;

                addField(displayName, f, list);

            }

            if (!foundField)
            {
                errMsg = SPUtility.GetLocalizedString("$Resources:calmebex_documentlist_webpart_field_error", "Calmebex_ServiceApplication", SPContext.Current.Web.Language);
                throw new ArgumentException(String.Format(errMsg, displayName));
            }
        }

        /// <summary>
        /// Registers one field in the maps under "__" plus an internal name; for a taxonomy field
        /// that name is its text field's, and the text field renders the HTML while
        /// mInternalToSPField keeps the taxonomy field.
        /// </summary>
        private void addField(String displayName, SPField f, SPList list)
        {
            // Only the first field seen for a display name is kept in this map.
            if (!mDisplayNamesToSPField.ContainsKey(displayName)) mDisplayNamesToSPField.Add(displayName, f);

            if (f is Microsoft.SharePoint.Taxonomy.TaxonomyField)
            {
                SPField f2 = null;
                // The taxonomy field's text field is looked up among the root web's site columns
                // first and then among the list's own fields.
                if (SPContext.Current.Site.RootWeb.Fields.Contains(((Microsoft.SharePoint.Taxonomy.TaxonomyField)f).TextField))
                {
                    f2 = SPContext.Current.Site.RootWeb.Fields[((Microsoft.SharePoint.Taxonomy.TaxonomyField)f).TextField];
                } else
                {
                    //there is also taxonmy field __InternalField as text
                    f2 = list.Fields[((Microsoft.SharePoint.Taxonomy.TaxonomyField)f).TextField];
                }
                // Dictionary.Add throws ArgumentException when the key is already present, for
                // example when the same field is requested twice; createOptions catches it and
                // reports its message.
                mViewFieldsNamesToSPField.Add("__" + f2.InternalName, f2);
                mInternalToSPField.Add("__" + f2.InternalName, f);
                mInternalToDisplayNames.Add("__" + f2.InternalName, displayName);
            }
            else
            {
                mViewFieldsNamesToSPField.Add("__" + f.InternalName, f);
                mInternalToSPField.Add("__" + f.InternalName, f);
                mInternalToDisplayNames.Add("__" + f.InternalName, displayName);
            }

        }

        /// <summary>
        /// Resolves a plain "Field" line against the root web's site columns and registers every
        /// column whose title matches exactly; no match throws a localized ArgumentException.
        /// </summary>
        private void requestSiteField(String displayName)
        {
            String errMsg;
            Boolean foundField = false;

            foreach (SPField f in SPContext.Current.Site.RootWeb.Fields)
            {
                if (f.Title != displayName) continue;
                foundField = true;
                if (!mDisplayNamesToSPField.ContainsKey(displayName)) mDisplayNamesToSPField.Add(displayName, f);

                if (f is Microsoft.SharePoint.Taxonomy.TaxonomyField)
                {
                    // For site columns, the text field is looked up only in the root web.
                    SPField f2 = SPContext.Current.Site.RootWeb.Fields[((Microsoft.SharePoint.Taxonomy.TaxonomyField)f).TextField];
                    mViewFieldsNamesToSPField.Add("__" + f2.InternalName, f2);
                    mInternalToSPField.Add("__" + f2.InternalName, f);
                    mInternalToDisplayNames.Add("__" + f2.InternalName, displayName);
                }
                else
                {
                    mViewFieldsNamesToSPField.Add("__" + f.InternalName, f);
                    mInternalToSPField.Add("__" + f.InternalName, f);
                    mInternalToDisplayNames.Add("__" + f.InternalName, displayName);
                }

            }

            if (!foundField)
            {
                errMsg = SPUtility.GetLocalizedString("$Resources:calmebex_documentlist_webpart_field_error", "Calmebex_ServiceApplication", SPContext.Current.Web.Language);
                throw new ArgumentException(String.Format(errMsg, displayName));
            }
        }

        /// <summary>
        /// Returns the opening table tag and the header row; result is the first merged row, and a
        /// null result gives a header row with no cells.
        /// </summary>
        private string createHeader(SparqlResultExtended result)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<table class=\"calmebexSA_dl_qp\">");
            sb.Append("<thead><tr>");
            if (result != null)
            {
                List<string> added = new List<String>();
                foreach (string variable in result.Keys)
                {
                    // Skips the same hidden and decorated variables as the body, so the header
                    // columns line up with the cells.
                    if (VariablesToHide.Contains(variable) || Decorator.isDecoratedVariable(variable)) continue;
                    if (variable == "__FileRef")
                    {
                        // Writes two header cells for __FileRef, matching the icon cell and the
                        // title cell from printDocumentTitle.
                        sb.Append("<th class=\"calmebex_qp_dl_icon\">");
                        sb.Append("</th>");
                        sb.Append("<th>");
                        sb.Append("Document");
                        sb.Append("</th>");
                        continue;
                    }
                    // A mapped column shows the user's display name, once per header even when
                    // several keys share that name.
                    if (mInternalToDisplayNames.Keys.Contains(variable))
                    {
                        if (added.Contains(mInternalToDisplayNames[variable]))
                        {
                            continue;
                        }
                        else
                        {
                            sb.Append("<th>");
                            sb.Append(HttpUtility.HtmlEncode(mInternalToDisplayNames[variable]));
                            sb.Append("</th>");
                            added.Add(mInternalToDisplayNames[variable]);
                        }
                    } else
                    {
                        // Any other variable is shown by its raw name, HTML-encoded.
                        sb.Append("<th>");
                        sb.Append(HttpUtility.HtmlEncode(variable));
                        sb.Append("</th>");
                    }

                }
            }
            sb.Append("</tr></thead>");

            return sb.ToString();
        }

        /// <summary>
        /// Returns the first non-empty DataRow list among the columns of the given result row, or
        /// null when decoratedData is null or every column is null or empty.
        /// </summary>
        private List<DataRow> getDecorationForRow(List<DataRow>[,] decoratedData, int row)
        {
            if (decoratedData == null) return null;
            int columnCount = decoratedData.GetLength(1);
            for (int data = 0; data < columnCount; data++)
            {
                if (decoratedData[row, data] != null && decoratedData[row, data].Count > 0) return decoratedData[row, data];
            }

            return null;
        }

        /// <summary>
        /// Builds the icon cell and the title cell with its menu; every node must be a literal,
        /// since each one is cast to ILiteralNode.
        /// </summary>
        private string printDocumentTitle(
            VDS.RDF.INode dataUri,
            VDS.RDF.INode showUri,
            VDS.RDF.INode webUrlNode,
            VDS.RDF.INode listId)
        {
            Uri url = new Uri(SPContext.Current.Web.Url);
            String host = url.Host;
            // Port 80 is left out of the built URL; any other port is appended as ":port".
            String port = (url.Port == 80 ? "" : ":" + url.Port);

            String dataUriString = ((ILiteralNode)dataUri).Value;
            String showUriString = ((ILiteralNode)showUri).Value;

            // Both values keep only the text after their first '#', as splitValue returns it.
            dataUriString = splitValue(dataUriString);
            showUriString = splitValue(showUriString);
            String openUri = url.Scheme + "://" + url.Host + port + "/" + dataUriString;

            // MapToIcon picks a 16-pixel icon file for the document URL, and that file name is
            // joined to the images folder path.
            String imgUrl = SPUtility.ConcatUrls("/_layouts/images/", SPUtility.MapToIcon(SPContext.Current.Web, SPUtility.ConcatUrls(url.AbsoluteUri, dataUriString), "", IconSize.Size16));

            // Values are JavaScript-encoded for the string literal and then HTML-attribute-encoded
            // below, because they end up inside onclick attributes.
            String onclickEdit = String.Format("editDocumentWithProgID2('{0}', '', 'SharePoint.OpenDocuments', '0', '{1}', '0')", HttpUtility.JavaScriptStringEncode("/" + HttpUtility.UrlPathEncode(dataUriString)), HttpUtility.JavaScriptStringEncode(url.AbsoluteUri));
            String onclickProp = String.Format("EditItem2(event, '{0}/_layouts/listform.aspx?PageType=4&ListId={1}&ID={2}')", HttpUtility.JavaScriptStringEncode(url.ToString()), HttpUtility.JavaScriptStringEncode(((ILiteralNode)webUrlNode).Value), HttpUtility.JavaScriptStringEncode(((ILiteralNode)listId).Value));
            String onclickGoTo = String.Format("CALMEBEX.helper.navigateToList('{0}','/{1}');", HttpUtility.JavaScriptStringEncode(((ILiteralNode)webUrlNode).Value), HttpUtility.JavaScriptStringEncode(dataUriString));
            string dropdown = "\r\n<ul class=\"calmebex_qp_dl_dropdown_menu\">\r\n<li><a href=\"{0}\">{1}</a>\r\n<ul style=\"visibility: hidden;\">\r\n<li><a class=\"calmebex_qp_dl_menu\" onclick=\"javascript: {2}\">open</a></li>\r\n<li><a class=\"calmebex_qp_dl_menu\" onclick=\"javascript: {3}\">show properties</a></li>\r\n<li><a class=\"calmebex_qp_dl_menu\" onclick=\"javascript: {4}\">go to library</a></li>\r\n</ul>\r\n</li>\r\n</ul>";
            dropdown = String.Format(dropdown, HttpUtility.HtmlAttributeEncode(openUri), HttpUtility.HtmlEncode(showUriString), HttpUtility.HtmlAttributeEncode(onclickEdit), HttpUtility.HtmlAttributeEncode(onclickProp), HttpUtility.HtmlAttributeEncode(onclickGoTo));
            // Returns two cells, matching the two __FileRef header cells.
            return String.Format("<td class=\"calmebex_qp_dl_icon\"><img src=\"{0}\" /></td><td>{1}</td>", imgUrl, dropdown);
        }

        /// <summary>
        /// Returns the text after the first '#', or the whole value when there is none:
        /// "7;#Lib/a.pdf" gives "Lib/a.pdf".
        /// </summary>
        private string splitValue(string val)
        {
            int idx = val.IndexOf("#");
            if (idx == -1)
            {
                return val;
            }
            else
            {
                return val.Substring(idx + 1);
            }
        }

        /// <summary>
        /// Escapes a name character by character: a character that UrlEncode leaves unchanged is
        /// kept, '+' or a space becomes _x0020_, '.' becomes _x002e_, and a percent-escaped
        /// character is rewritten between underscores. Null returns null.
        /// </summary>
        private string EncodeToInternalField(String toEncode)
        {
            if (toEncode != null)
            {
                StringBuilder output = new StringBuilder();
                foreach (char c in toEncode.ToCharArray())
                {
                    String addedString = HttpUtility.UrlEncode(c.ToString());
                    if (addedString.StartsWith("%"))
                    {
                        //char is above regular chars
                        //uxHHHH
                        addedString = addedString.Replace("u", "x");
                        // Example: '/' encodes to "%2f" and is written as "_2f_".
                        addedString = addedString.Substring(1, addedString.Length - 1);
                        addedString = String.Format("_{0}_", addedString);
                        output.Append(addedString);
                    }
                    else if (addedString == "+" || addedString == " ")
                    {
                        //space
                        output.Append("_x0020_");
                    }
                    else if (addedString == ".")
                    {
                        output.Append("_x002e_");
                    }
                    else
                    {
                        output.Append(c);
                    }
                }
                return output.ToString();
            }
            return null;
        }

        /// <summary>
        /// Turns each "_x" into "%u", drops every other underscore, then URL-decodes, so "_x0020_"
        /// becomes "%u0020" and then a space.
        /// </summary>
        private string DecodeInternalField(String toDecode)
        {
            if (toDecode != null)
            {
                String toUrlDecode = toDecode.Replace("_x", "%u").Replace("_", "");
                return HttpUtility.UrlDecode(toUrlDecode);
            }
            else
            {
                return null;
            }
        }
    }
}
