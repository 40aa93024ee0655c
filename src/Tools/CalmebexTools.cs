using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Parsing.Handlers;
using VDS.RDF.Query;
using VDS.RDF.Query.Algebra;
using VDS.RDF.Storage;
using VDS.RDF.Writing;


using Microsoft.SharePoint.Taxonomy;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Xml;

using System.Threading;

namespace Calmebex.ServiceLibrary.Tools
{
    public class CalmebexTools
    {
        public class FieldSpec
        {
            private SPField _field;
            private SPList _list;

            public FieldSpec(SPField field, SPList list)
            {
                this._field = field;
                this._list = list;
            }

            public SPField Field { get { return this._field; } }
            public SPList List { get { return this._list; } }
        }

        
        //find a URI for an ontology in a file
        public static Uri getOntologyURI(SPFile file)
        {
            // The file is read twice. The first reader sniffs at most 10240 chars to pick a parser
            // and consumes its stream, so a fresh stream is opened for the full load. Returns null
            // for an unrecognised format. Without an ontology node it falls back to the graph's
            // BaseUri.
            IRdfReader rdfParser;

            using (StreamReader sr = new StreamReader(file.OpenBinaryStream()))
            {
                char[] content = new char[10240];
                // For files shorter than the buffer, ReadBlock leaves the unused chars as '\0',
                // and they stay in the text passed to GetParser.
                sr.ReadBlock(content, 0, 10240);
                String text = new String(content);

                rdfParser = StringParser.GetParser(text);
                if (rdfParser == null) return null;
            }

            using (StreamReader sr = new StreamReader(file.OpenBinaryStream()))
            {
                VDS.RDF.Graph g = new VDS.RDF.Graph();
                rdfParser.Load(g, sr);

                IUriNode ontologyURI = OntologyMetadata.getOntologyURI(g);
                if (ontologyURI != null)
                    return ontologyURI.Uri;
                
                return g.BaseUri;
            }
        }

        /// <summary>
        /// The part after the last '#' wins over the part after the last '/'. A URI ending in
        /// "#Person" gives "Person". A URI ending in '/' or '#' has an empty suffix, so the whole
        /// URI is returned. rdf:type is shown as "is a".
        /// </summary>
        public static string guessLocalName(Uri uri)
        {
            string uristr = uri.AbsoluteUri;

            if (uristr.Equals("http://www.w3.org/1999/02/22-rdf-syntax-ns#type"))
            {
                return "is a";
            }

            if (uristr.Contains("#"))
            {
                string suff = uristr.Substring(uristr.LastIndexOf('#') + 1);
                return ((suff.Equals("")) ? uristr : suff);
            }
            else if (uristr.Contains("/"))
            {
                string suff = uristr.Substring(uristr.LastIndexOf('/') + 1);
                return ((suff.Equals("")) ? uristr : suff);
            }
            else
                return uristr;

        }

        
        public static string escapeLiteral(string literalvalue)
        {
            // The backslash must be escaped first, otherwise the backslashes added by the later
            // replacements would be doubled again.
            literalvalue = literalvalue.Replace("\\", "\\\\");
            literalvalue = literalvalue.Replace("\t", "\\t");
            literalvalue = literalvalue.Replace("\n", "\\n");
            literalvalue = literalvalue.Replace("\r", "\\r");
            literalvalue = literalvalue.Replace("\b", "\\b");
            literalvalue = literalvalue.Replace("\f", "\\f");
            literalvalue = literalvalue.Replace("\"", "\\\"");
            literalvalue = literalvalue.Replace("'", "\\'");
            return literalvalue;
        }

        
        public static string unescapeLiteral(string literalvalue)
        {
            return System.Text.RegularExpressions.Regex.Replace(literalvalue, "\\\\([\\\\tnrbf\"'])", m =>
            {
                string c = m.Groups[1].Value;
                return c == "t" ? "\t" : c == "n" ? "\n" : c == "r" ? "\r" : c == "b" ? "\b" : c == "f" ? "\f" : c;
            });
        }
         

        /// <summary>
        /// Only the first '=' splits, and the result always has two elements. "a=b=c" gives ["a",
        /// "b=c"]; "abc" gives ["abc", ""].
        /// </summary>
        public static string[] splitOnFirstEquation(string s)
        {
            int equalSignIndex = s.IndexOf("=");
            if (equalSignIndex != -1)
            {
                return new string[2] { s.Substring(0, equalSignIndex), s.Substring(equalSignIndex + 1) };
            }
            else
            {
                //inconsistency in serviceURL!
                return new string[2] { s, "" };
            }
        }

        //this function recursively looks for all fields of type taxonomy on all level of a site
        public static List<SPField> getManagedMetadataPropertiesOfSite(SPSite site)
        {
            // Covers every web of the site and both single- and multi-value taxonomy types. A
            // field seen on several webs is added once per web. A web that holds none is disposed;
            // the others stay open for the fields handed on.
            List<SPField> taxonomyFields = new List<SPField>();
            foreach (SPWeb web in site.AllWebs)
            {
                int found = taxonomyFields.Count;
                foreach (SPField f in web.Fields)
                {
                    if (f.FieldTypeDefinition != null && (f.FieldTypeDefinition.TypeName == "TaxonomyFieldType" || f.FieldTypeDefinition.TypeName == "TaxonomyFieldTypeMulti"))
                    {
                        taxonomyFields.Add(f);
                    }
                }
                if (taxonomyFields.Count == found) web.Dispose();
            }
            return taxonomyFields;
        }

        /// <summary>
        /// Site-wide taxonomy fields come first with List null. Taxonomy fields from the lists of
        /// the current context web follow, so SPContext.Current must be set. Lists with an external
        /// data source are skipped. The result is sorted by Title and evaluated lazily when
        /// enumerated.
        /// </summary>
        public static IOrderedEnumerable<FieldSpec> getAllManagedMetadataProperties(SPSite site)
        {
            List<FieldSpec> fieldsSpec = new List<FieldSpec>();

            List<SPField> taxonomyFields = getManagedMetadataPropertiesOfSite(site);

            foreach(SPField taxonomyField in taxonomyFields)
            {
                fieldsSpec.Add(new FieldSpec(taxonomyField, null));
            }

            // ids is a lazy projection of fieldsSpec, so it also sees list fields added earlier in
            // the loop below. A field Id that appears on several lists is therefore kept only for
            // the first list.
            IEnumerable<string> ids = fieldsSpec.Select(x => x.Field.Id.ToString());

            foreach (SPList list in SPContext.Current.Web.Lists)
            {
                if(list.HasExternalDataSource)
                    continue;

                foreach (SPField field in list.Fields)
                {
                    // We are only looking for taxonomy profiles
                    if (!(field is TaxonomyField))
                        continue;

                    // Continue if it has been encountered.
                    if (ids.Any(x => x == field.Id.ToString()))
                        continue;

                    fieldsSpec.Add(new FieldSpec(field, list));
                }
            }

            var query = from x in fieldsSpec
                        orderby x.Field.Title
                        select x;

            return query;
        }

        //level 1 lists are webs on a site collection.
        //level 2 lists are subwebs on a site collection etc.
        public static List<SPWeb> getAllWebs()
        {
            // Walks every web application, including the administrative one, then every site
            // collection, then every web.
            List<SPWeb> webs = new List<SPWeb>();

            SPFarm farm = SPFarm.Local;
            SPServiceCollection services = farm.Services;
            foreach (SPService service in services)
            {
                if (!(service is SPWebService))
                    continue;
                SPWebService webservice = (SPWebService)service;
                // Iterate through each Web Application present.
                foreach (SPWebApplication webApp in webservice.WebApplications)
                {
                    // Get sites within web application
                    SPSiteCollection siteColl = webApp.Sites;
                    // Iterate through each Site present within Site collection.
                    foreach (SPSite site in siteColl)
                    {
                        //get all webs within a site
                        foreach (SPWeb web in site.AllWebs)
                        {
                            webs.Add(web);
                        }
                    }
                }
            }
            return webs;
        }

        /// <summary>
        /// With excludeAdministrative, the Central Administration web application is skipped.
        /// </summary>
        public static List<SPSite> getAllSites(bool excludeAdministrative)
        {
            List<SPSite> sites = new List<SPSite>();

            SPFarm farm = SPFarm.Local;
            SPServiceCollection services = farm.Services;
            foreach (SPService service in services)
            {
                if (!(service is SPWebService))
                    continue;
                SPWebService webservice = (SPWebService)service;
                // Iterate through each Web Application present.
                foreach (SPWebApplication webApp in webservice.WebApplications)
                {
                    //don't include administrative
                    if (excludeAdministrative && webApp.IsAdministrationWebApplication)
                        continue;

                    // Get sites within web application
                    SPSiteCollection siteColl = webApp.Sites;
                    // Iterate through each Site present within Site collection.
                    foreach (SPSite site in siteColl)
                    {
                        sites.Add(site);
                    }
                }
            }
            return sites;
        }

        /// <summary>
        /// Same walk as getAllSites, but returns the first site found, or null if there is none.
        /// </summary>
        public static SPSite getAnySite(bool excludeAdministrative)
        {
            SPFarm farm = SPFarm.Local;
            SPServiceCollection services = farm.Services;
            foreach (SPService service in services)
            {
                if (!(service is SPWebService))
                    continue;
                SPWebService webservice = (SPWebService)service;
                // Iterate through each Web Application present.
                foreach (SPWebApplication webApp in webservice.WebApplications)
                {
                    //don't include administrative
                    if (excludeAdministrative && webApp.IsAdministrationWebApplication)
                        continue;

                    // Get sites within web application
                    SPSiteCollection siteColl = webApp.Sites;
                    // Iterate through each Site present within Site collection.
                    foreach (SPSite site in siteColl)
                    {
                        return site;
                    }
                }
            }
            return null;
        }

        public static List<SPSite> getAllSitesWithCT(String contenttype)
        {

            // Only non-administrative sites are checked, and only the root web's content types, by
            // name. A site left out is not handed on, so it is disposed.
            return getAllSites(true).FindAll(delegate(SPSite site)
            {
                if (site.RootWeb.ContentTypes[contenttype] != null) return true;
                site.Dispose();
                return false;
            });
        }

        public static List<SPFile> getAllDeployedOntologies()
        {
            List<SPFile> ontologies = new List<SPFile>();

            List<SPWeb> webs = getAllWebs();

            foreach (SPWeb web in webs)
            {
                // A web that supplies no file is disposed; the others stay open for the files.
                int found = ontologies.Count;
                //check within webs whether containt type OntologyMetadata is used
                foreach (SPList list in web.Lists)
                {
                    // Only lists that carry the content type named OntologyMetadata, and only
                    // items whose Upload Status is "uploaded"; an item without one is skipped.
                    if (list.ContentTypes["OntologyMetadata"] != null)
                    {
                        //find ontologies that were uploaded
                        foreach (SPListItem item in list.Items)
                        {
                            if (item["Upload Status"] != null && item["Upload Status"].Equals("uploaded"))
                            {
                                ontologies.Add(item.File);
                            }
                        }

                    }
                }
                if (ontologies.Count == found) web.Dispose();
            }

            return ontologies;
        }

        public static SparqlResultSet convertGraphToSparqlResultSet(VDS.RDF.Graph g)
        {
            // Loading an empty results document declares the variables S, P and O on the set. Rows
            // are then added directly, one per triple.
            SparqlResultSet sset = new SparqlResultSet();

            ISparqlResultsHandler resultHandler = new ResultSetHandler(sset);
            SparqlXmlParser parser = new SparqlXmlParser();
            parser.Load(resultHandler, new StringReader(
            "<?xml version=\"1.0\"?>\r\n" +
            "<sparql xmlns=\"http://www.w3.org/2005/sparql-results#\">\r\n" +
            "\r\n" +
            "  <head>\r\n" +
            "    <variable name=\"S\"/>\r\n" +
            "    <variable name=\"P\"/>\r\n" +
            "    <variable name=\"O\"/>\r\n" +
            "  </head>\r\n" +
            "  <results>\r\n" +
            "</results>\r\n" +
            "</sparql>"));

            
            foreach(Triple t in g.Triples) {
                Set set = new Set();
                set.Add("S", t.Subject);
                set.Add("P", t.Predicate);
                set.Add("O", t.Object);
                sset.Results.Add(set.ToSparqlResult());
            }

            return sset;
        }

        /// <summary>
        /// Returns the XML re-indented, or "" if it is not well-formed.
        /// </summary>
        public static String PrintXML(String XML)
        {
            String Result = "";

            MemoryStream mStream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(mStream, Encoding.Unicode);
            XmlDocument document = new XmlDocument();

            try
            {
                // Load the XmlDocument with the XML.
                document.LoadXml(XML);

                writer.Formatting = System.Xml.Formatting.Indented;

                // Write the XML into a formatting XmlTextWriter
                document.WriteContentTo(writer);
                writer.Flush();
                mStream.Flush();

                // Have to rewind the MemoryStream in order to read
                // its contents.
                mStream.Position = 0;

                // Read MemoryStream contents into a StreamReader.
                StreamReader sReader = new StreamReader(mStream);

                // Extract the text from the StreamReader.
                Result = sReader.ReadToEnd();
            }
            catch (XmlException)
            {
            }

            writer.Close();
            mStream.Close();

            return Result;
        }

        public static String setLimitToSPARQLQuery(String query, int limit)
        {
            // Any existing LIMIT is replaced. The query is reserialised from the parsed form, and
            // a parse error propagates to the caller.
            SparqlQueryParser parser = new SparqlQueryParser();
            SparqlQuery sq = parser.ParseFromString(query);
            sq.Limit = limit;

            return sq.ToString();
        }

        public static bool isNumericLiteral(ILiteralNode l)
        {
            // An untyped literal counts as numeric if its value parses as a double under the
            // current culture. Plain literals carry xsd:string since RDF 1.1.
            if ((l.DataType == null) || l.DataType.AbsoluteUri.Equals(XmlSpecsHelper.XmlSchemaDataTypeString))
            {
                try
                {
                    double d = double.Parse(l.Value);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                // Case labels can be built from NamespaceMapper.XMLSCHEMA because the
                // concatenation of constants is itself a constant.
                switch (l.DataType.AbsoluteUri)
                {
                    /* // Numeric Datatypes */
                    case NamespaceMapper.XMLSCHEMA + "byte":
                    case NamespaceMapper.XMLSCHEMA + "int":
                    case NamespaceMapper.XMLSCHEMA + "integer":
                    case NamespaceMapper.XMLSCHEMA + "long":
                    case NamespaceMapper.XMLSCHEMA + "double":
                    case NamespaceMapper.XMLSCHEMA + "float":
                    case NamespaceMapper.XMLSCHEMA + "decimal":
                    case NamespaceMapper.XMLSCHEMA + "negativeInteger":
                    case NamespaceMapper.XMLSCHEMA + "nonNegativeInteger":
                    case NamespaceMapper.XMLSCHEMA + "nonPositiveInteger":
                    case NamespaceMapper.XMLSCHEMA + "positiveInteger":
                    case NamespaceMapper.XMLSCHEMA + "short":
                    case NamespaceMapper.XMLSCHEMA + "unsignedLong":
                    case NamespaceMapper.XMLSCHEMA + "unsignedInt":
                    case NamespaceMapper.XMLSCHEMA + "unsignedShort":
                    case NamespaceMapper.XMLSCHEMA + "unsignedByte":
                        return true;

                }
                return false;
            }
        }
   
        public static bool isIntegerLiteral(ILiteralNode l)
        {
            // Unlike isNumericLiteral, untyped literals are never integers. The list below drops
            // double, float and decimal.
            if (l.DataType == null)
            {
                return false;
            }
            else
            {
                switch (l.DataType.AbsoluteUri)
                {
                    /* // Numeric Datatypes */
                    case NamespaceMapper.XMLSCHEMA + "byte":
                    case NamespaceMapper.XMLSCHEMA + "int":
                    case NamespaceMapper.XMLSCHEMA + "integer":
                    case NamespaceMapper.XMLSCHEMA + "long":
                    case NamespaceMapper.XMLSCHEMA + "negativeInteger":
                    case NamespaceMapper.XMLSCHEMA + "nonNegativeInteger":
                    case NamespaceMapper.XMLSCHEMA + "nonPositiveInteger":
                    case NamespaceMapper.XMLSCHEMA + "positiveInteger":
                    case NamespaceMapper.XMLSCHEMA + "short":
                    case NamespaceMapper.XMLSCHEMA + "unsignedLong":
                    case NamespaceMapper.XMLSCHEMA + "unsignedInt":
                    case NamespaceMapper.XMLSCHEMA + "unsignedShort":
                    case NamespaceMapper.XMLSCHEMA + "unsignedByte":
                        return true;

                }
                return false;
            }
        }

        /// <summary>
        /// Runs a given operation on a thread pool thread and waits for it;
        /// if it does not finish in time, the thread is aborted.
        /// </summary>
        /// <typeparam name="T">The type of operation's return value</typeparam>
        /// <param name="timeout">The time the operation may take before it gets aborted</param>
        /// <param name="operation">The function to run</param>
        /// <returns>The operation's return value</returns>
        public static T RunAsync<T>(TimeSpan timeout, Func<T> operation)
        {
            // Runs operation on its own thread and blocks the caller for at most timeout. On
            // timeout it aborts the worker thread if that thread has been captured, then throws
            // TimeoutException. Otherwise it rethrows any exception the operation raised, or
            // returns the operation's result.
            using (ManualResetEvent mre = new ManualResetEvent(false))
            {

                T result = default(T);
                Exception error = null;
                Thread t = null;

                // Launch the operation on a background thread of its own, so an abort after the
                // timeout can only reach this operation.
                new Thread(() =>
                {
                    try
                    {
                        // The worker thread is recorded only once it starts. If the timeout
                        // elapses before that, t is still null, so nothing is aborted but
                        // TimeoutException is still thrown.
                        t = Thread.CurrentThread;
                        result = operation();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        // Notify the caller that we've returned
                        try
                        {
                            mre.Set();
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    }
                }) { IsBackground = true }.Start();

                // Wait until the operation returns OR it times out
                if (!mre.WaitOne(timeout, true))
                {
                    // If it timed out, abort the thread hosting the operation
                    if(t != null)
                        t.Abort();

                    throw new TimeoutException();
                }

                // If there was an exception, re-throw it
                if (error != null)
                    throw error;

                // Return the calculated result, if any
                return result;
            }
        }

        /// <summary>
        /// Copies set with the same variables, but every unbound value is replaced by an empty
        /// literal. This way each row binds every variable, and rows get IDs 0 to n-1.
        /// </summary>
        public static SparqlResultSet rewriteUnboundVars(SparqlResultSet set)
        {
            // An ASK result has no variables to fill; copying it would lose its boolean.
            if (set.ResultsType == SparqlResultsType.Boolean) return set;

            String sparqlvars = "";

            foreach (String sparqlvar in set.Variables)
            {
                sparqlvars = sparqlvars + "<variable name=\"" + sparqlvar + "\"/>";
            }

            SparqlResultSet sset = new SparqlResultSet();

            ISparqlResultsHandler resultHandler = new ResultSetHandler(sset);
            SparqlXmlParser parser = new SparqlXmlParser();
            parser.Load(resultHandler, new StringReader(
            "<?xml version=\"1.0\"?>\r\n" +
            "<sparql xmlns=\"http://www.w3.org/2005/sparql-results#\">\r\n" +
            "\r\n" +
            "  <head>\r\n" +
            "   " + sparqlvars + "\r\n" +
            "  </head>\r\n" +
            "  <results>\r\n" +
            "</results>\r\n" +
            "</sparql>"));

            VDS.RDF.Graph g = new VDS.RDF.Graph();

            int rowid=0;

            foreach (SparqlResult result in set.Results)
            {
                #region bind vars

                Set row = new Set();

                row.ID = rowid;
                rowid++;

                foreach (String sparqlvar in set.Variables)
                {
                    INode val = result[sparqlvar];
                    //to fix issue with optional and union, that creates vars without bindings
                    if (val == null)
                    {
                        val = g.CreateLiteralNode("");
                    }
                    row.Add(sparqlvar, val);
                }

                #endregion

                sset.Results.Add(row.ToSparqlResult());
            }


            return sset;
        
        }

        public static object parseSPARQLResult(String result, String contentType)
        {
            StringReader sr = new StringReader(result);

            return parseSPARQLResult(sr, contentType);
        }

        /// <summary>
        /// Returns a SparqlResultSet for the result formats and a Graph for RDF/XML. A null content
        /// type is read as XML. Prefix matching lets parameters such as "; charset=utf-8" through.
        /// Any other type throws.
        /// </summary>
        public static object parseSPARQLResult(TextReader reader, String contentType)
        {

            //always parse
            SparqlResultSet sset = new SparqlResultSet();

            ISparqlResultsHandler resultHandler = new ResultSetHandler(sset);
            if (contentType == null || contentType.StartsWith("application/sparql-results+xml") || contentType.StartsWith("application/xml"))
            {
                SparqlXmlParser parser = new SparqlXmlParser();
                parser.Load(resultHandler, reader);
                return sset;
            }

            if (contentType.StartsWith("application/sparql-results+json") || contentType.StartsWith("application/json"))
            {
                SparqlJsonParser parser = new SparqlJsonParser();
                parser.Load(resultHandler,reader);
                return sset;
            }

            if (contentType.StartsWith("text/tab-separated-values"))
            {
                SparqlTsvParser parser = new SparqlTsvParser();
                parser.Load(resultHandler, reader);
                return sset;
            }


            if (contentType.StartsWith("text/csv"))
            {
                SparqlCsvParser parser = new SparqlCsvParser();
                parser.Load(resultHandler, reader);
                return sset;
            }


            if (contentType.StartsWith("application/rdf+xml"))
            {
                VDS.RDF.Graph g = new VDS.RDF.Graph();
                RdfXmlParser parser = new RdfXmlParser();
                parser.Load(g, reader);
                return g;
            }

            throw new Exception("Unsupported result format from endpoint: '" + contentType + "'");




        }

        /// <summary>
        /// json must be an object whose property values each hold both "command" and "value", HIDE
        /// included. Unknown commands are ignored. A duplicate name under a dictionary command
        /// throws from Dictionary.Add.
        /// </summary>
        public static void parseMappingsAsJSON(String json, List<String> variablesToHide, Dictionary<String,String> variablesToDecorateWithDocuments, Dictionary<String,String> variablesToSend, Dictionary<String,String> variableMappings)
        {
            dynamic mappings = JsonConvert.DeserializeObject(json);

            foreach (JProperty prop in mappings)
            {
                dynamic t = prop.First;
                String command = t["command"].ToString();
                String val = t["value"].ToString();

                if (command == "HIDE")
                {
                    variablesToHide.Add(prop.Name);
                }
                else if (command == "LINK_TO_DOC")
                {
                    variablesToDecorateWithDocuments.Add(prop.Name, val);
                }
                else if (command == "SEND")
                {
                    variablesToSend.Add(prop.Name, val);
                }
                else if (command == "LINK_TO")
                {
                    variableMappings.Add(prop.Name, val);
                }
            }
        }

        //converts a UTF-8 encoded string to an ASCII encoded string
        //this is a workaround, since it seems that the browser's do not understand UTF-8
        public static string encodeAsAlphanumeric(String s)
        {
            // Spaces become '_' before the loop so they are kept rather than hex-escaped. For
            // example, "a b-c" encodes as "a_b_0x2D_c".
            s = s.Replace(' ', '_');
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')
                {
                    sb.Append(c);
                }
                else
                {
                    int ascii = (int)c;
                    sb.Append("_0x" + ascii.ToString("X2") + "_");
                }
            }
            return sb.ToString();
        }

        public static string decodeAsAlphanumeric(String s)
        {
            // Accepts 2 to 4 hex digits because encodeAsAlphanumeric's "X2" writes 4 digits for
            // chars above 0xFF. For example, 0xE9 gives "_0xE9_" and 0x20AC gives "_0x20AC_".
            // Underscores that came from spaces stay underscores.
            Regex regex = new Regex(@"_0x[\dA-Fa-f]{2,4}_");
            MatchCollection matches = regex.Matches(s);
            foreach (Match match in matches)
            {
                // Drops the leading "_0x" and the trailing "_". For "_0x2D_" that leaves "2D",
                // which is 45.
                int ascii = Int32.Parse(match.Value.Substring(3, match.Value.Length - 4), System.Globalization.NumberStyles.HexNumber);
                char c = (char)ascii;
                s = s.Replace(match.Value, c.ToString());
            }
            return s;
        }
    }
}
