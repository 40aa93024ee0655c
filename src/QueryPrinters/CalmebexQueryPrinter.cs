/*
 * Base class for renderers that turn a SPARQL result set into an HTML fragment for a SharePoint
 * page. A static registry maps printer IDs to types. getQueryPrinter and foreachQueryPrinter
 * create fresh instances from it, so each caller gets its own options, mappings and error list.
 * getHTML wraps the subclass's getHTMLContent in a calmebexSA_query div carrying size and encoded
 * options. Cells are rendered through printNode and printURINode, which format literals by culture
 * and build links whose target depends on VariablesToSend.
 */
using System.Collections.Generic;
using System.Linq;
using VDS.RDF.Query;
using VDS.RDF;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using Calmebex.ServiceLibrary.QueryDecorators;
using Calmebex.ServiceLibrary.Tools;

namespace Calmebex.ServiceLibrary.QueryPrinters
{
    public abstract class CalmebexQueryPrinter
    {
        protected const string GRASPSA_SCRIPTSDIR = "/_layouts/CalmebexServiceApplication/Scripts";
        protected const string GRASPSA_CSSDIR = "/_layouts/CalmebexServiceApplication/Css";

        protected List<string> mScripts;
        protected List<string> mCss;
        /// <summary>
        /// Static, so one registry is shared by all code in the AppDomain. It holds types, not
        /// instances.
        /// </summary>
        private static Dictionary<string, System.Type> _queryPrinters = new Dictionary<string, System.Type>();
        protected string mID;
        protected string mName;
        protected string mOptions;
        protected string mHelpUrl;
        protected Dictionary<string, string> mVariableMappings;
        protected Dictionary<string, string> mVariablesToSend;

        protected List<string> mVariablesToHide;
        protected CalmebexQueryDecorator mDecorator;
        protected Dictionary<string, string> mCommandOptions;
        protected List<string> mErrorMessages;

        public string ID { get { return this.mID; } }
        public string Name { get { return this.mName; } }
        public string Options {
            get { return mOptions; }
            set {
                this.mOptions = value;

                string[] lines = (value != null && value != "") ?
                    value.Split('\n') : new string[0];
                // Only lines that start with "!" after trimming and contain "=" become commands;
                // trimming also drops the '\r' left by CRLF text. "!maxRows=10" gives key
                // "maxRows" and value "10". Text after a second "=" is dropped, so "!a=b=c" gives
                // "b", and two lines with the same key make ToDictionary throw. A null or empty
                // value leaves an empty dictionary.
                string[] cmds = (from x in lines where x.Trim().StartsWith("!") && x.Contains("=") select x.Trim()).ToArray();
                this.mCommandOptions = cmds.ToDictionary(x => x.Trim().Split('=')[0].Substring(1), x => x.Trim().Split('=')[1]);
            }
        }
        public Dictionary<string, string> CommandOptions { get { return this.mCommandOptions; } }
        public virtual bool HasAdditionalOptions { get { return true; } }
        public string HelpURL { get { return this.mHelpUrl; } }

        public Dictionary<string, string> VariableMappings { get { return this.mVariableMappings; } set { this.mVariableMappings = value; } }
        public Dictionary<string, string> VariablesToSend { get { return this.mVariablesToSend; } set { this.mVariablesToSend = value; } }

        public List<string> VariablesToHide { get { return this.mVariablesToHide; } set { this.mVariablesToHide = value; } }
        public CalmebexQueryDecorator Decorator { get { return this.mDecorator; } set { this.mDecorator = value; } }
        public List<string> ErrorMessages { get { return this.mErrorMessages; } }

        protected CalmebexQueryPrinter(string id, string name)
        {
            this.mScripts = new List<string>();
            this.mCss = new List<string>();
            this.mID = id;
            this.mName = name;
            this.mHelpUrl = "";
            this.mVariableMappings = new Dictionary<string, string>();
            this.mVariablesToSend = new Dictionary<string, string>();
            this.mVariablesToHide = new List<string>();
            this.mDecorator = null;
            this.mCommandOptions = new Dictionary<string, string>();
            this.mErrorMessages = new List<string>();
        }
        /// <summary>
        /// Error messages accumulate across renderings until this is called.
        /// </summary>
        public void resetErrorMessages()
        {
            this.mErrorMessages.Clear();
        }
        protected void addErrorMessage(string m)
        {
            this.mErrorMessages.Add(m);
        }
        /// <summary>
        /// Subclasses render the rows. maxNumberOfResults is int.MaxValue, and width and height are
        /// -1, when the caller gave none.
        /// </summary>
        protected abstract string getHTMLContent(SparqlResultSet resultSet, int maxNumberOfResults, int width, int height);


        public static void addQueryPrinter(CalmebexQueryPrinter qp)
        {
            // Only the type is stored. A later printer with an already registered ID is ignored,
            // so the first registration wins.
            if (!CalmebexQueryPrinter._queryPrinters.ContainsKey(qp.ID)) CalmebexQueryPrinter._queryPrinters.Add(qp.ID, qp.GetType());
        }
        public static string foreachQueryPrinter(System.Func<CalmebexQueryPrinter, string> f)
        {
            string result = "";
            foreach(System.Type t in CalmebexQueryPrinter._queryPrinters.Values)
            {
                // A new instance per registered type, built through its parameterless constructor,
                // is passed to f. The returned strings are concatenated in the dictionary's
                // enumeration order.
                result += f.Invoke((CalmebexQueryPrinter)System.Activator.CreateInstance(t));
            }
            return result;
        }
        public static CalmebexQueryPrinter getQueryPrinter(string id)
        {
            System.Type t = (CalmebexQueryPrinter._queryPrinters.ContainsKey(id) ? CalmebexQueryPrinter._queryPrinters[id] : null);
            // An unknown ID returns null rather than throwing. A known one gives a new instance
            // whose mappings and command options start empty and whose Options is null.
            return (t == null ? null : (CalmebexQueryPrinter)System.Activator.CreateInstance(t));
        }
        public List<string> ScriptURIs { get { return this.mScripts; } }
        public List<string> CSSURIs { get { return this.mCss; } }
        public string getHTML(SparqlResultSet resultSet)
        {
            return this.getHTML(resultSet, int.MaxValue, -1, -1);
        }
        public string getHTML(SparqlResultSet resultSet, int width, int height)
        {
            return this.getHTML(resultSet, int.MaxValue, width, height);
        }
        public string getHTML(SparqlResultSet resultSet, int maxNumberOfResults, int width, int height)
        {
            // Line breaks are removed from Options and the text is HTML-encoded to fit the options
            // attribute. getHTMLContent's output goes inside the div without encoding.
            string result = string.Format("<div class=\"calmebexSA_query\" width=\"{0}\" height=\"{1}\" options=\"{2}\">",
                width, height, SPEncode.HtmlEncode(Options != null ? Options.Replace("\n","") : ""));
            result += getHTMLContent(resultSet, maxNumberOfResults, width, height) + "</div>";
            return result;
        }
        protected string getNoResultsHTML()
        {
            // The message comes from the Calmebex_ServiceApplication resources, in the current
            // web's language.
            string noResults = SPUtility.GetLocalizedString(
                            "$Resources:calmebex_sparql_webpart_no_results",
                            "Calmebex_ServiceApplication",
                            SPContext.Current.Web.Language);
            return string.Format("<span class=\"calmebex_sparql_webpart_no_results\">{0}</span>",noResults);
        }
        protected virtual string printNode(string var, INode dataNode, INode showNode, List<System.Data.DataRow> decoratedData)
        {
            string str = "";
            // Literals print by kind, URIs as links and blank nodes by internal ID. Any other node
            // type gives an empty string.
            if (dataNode is ILiteralNode)
            {
                ILiteralNode lit = (ILiteralNode)dataNode;
                if (CalmebexTools.isNumericLiteral(lit))
                {
                    if (CalmebexTools.isIntegerLiteral(lit))
                    {
                        // Integers use the N0 pattern of the current UI culture, so 1234567 shows
                        // as "1,234,567" in en-US.
                        long l = long.Parse(lit.Value);
                        str += l.ToString("N0",
                            System.Globalization.CultureInfo.CurrentUICulture);
                    }
                    else
                    {
                        // The lexical form is parsed with the invariant culture, while the "N"
                        // format shows two decimals, so 3.14159 displays as "3.14" in en-US.
                        double d = double.Parse(lit.Value, System.Globalization.CultureInfo.InvariantCulture);
                        str += d.ToString("N",
                            System.Globalization.CultureInfo.CurrentUICulture);
                    }
                }
                else
                {
                    // Non-numeric literals are unescaped and then HTML-encoded, so markup in the
                    // data shows as text.
                    str += SPEncode.HtmlEncode(CalmebexTools.unescapeLiteral(lit.Value));
                }
            }
            else if (dataNode is IUriNode)
            {
                str += printURINode(var, dataNode, showNode);
            }
            else if (dataNode is IBlankNode)
            {
                IBlankNode bn = (IBlankNode)dataNode;
                str += SPEncode.HtmlEncode(bn.InternalID);
            }
            return str;

        }
        protected virtual string printURINode(string var, INode dataNode, INode showNode)
        {
            string str = "";
            string extraOnClick = "";
            string linkDestination = "href";
            string ending;
            IUriNode uriNode = (IUriNode)dataNode;
            // For variables the page sends back, the value goes in a data attribute instead of
            // href. The click handler climbs to the enclosing calmebexSA_query div, moves up two more
            // ancestors, writes the value into the inputs there and posts back.
            if (this.VariablesToSend.ContainsKey(var))
            {
                extraOnClick = "onclick=\"javascript: var thisNode = $(this);  var data = thisNode.attr('data'); " +
                    "var n = thisNode[0]; while (!$(n).hasClass('calmebexSA_query')) { n = n.parentNode; } n = n.parentNode.parentNode; " + 
                    "$('input', n).attr('value', data); __doPostBack();\"";
                linkDestination = "data";
                // The data value is the mapped name, a semicolon, then the absolute URI. For
                // mapping "doc" and URI U this is "doc;U", which the click handler copies into the
                // inputs.
                ending = this.VariablesToSend[var] + ";" + uriNode.Uri.AbsoluteUri;
            }
            else
            {
                ending = uriNode.Uri.AbsoluteUri;
            }
            // Encoding after the prefix is added means quotes or ampersands in either part cannot
            // end the attribute early.
            ending = SPEncode.HtmlEncode(ending);
            if (showNode is IUriNode)
            {
                IUriNode showUri = (IUriNode)showNode;
                // A URI label shows the local name from guessLocalName, with underscores turned
                // into spaces and percent-escapes decoded, then HTML-encoded. "New_York%2C_NY"
                // shows as "New York, NY".
                str += "<a " + linkDestination +"=\"" + ending + "\" " + extraOnClick + ">" + SPEncode.HtmlEncode(System.Uri.UnescapeDataString(CalmebexTools.guessLocalName(showUri.Uri).Replace("_", " "))) + "</a>";
            }
            else
            {
                // Any label that is not a URI is cast to a literal, and its unescaped value is
                // shown as the link text.
                ILiteralNode showVal = (ILiteralNode)showNode;
                str += "<a " + linkDestination + "=\"" + ending + "\" " + extraOnClick + ">" + SPEncode.HtmlEncode(CalmebexTools.unescapeLiteral(showVal.Value)) + "</a>";
            }

            return str;
        }
    }
}
