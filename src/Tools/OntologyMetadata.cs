/*
 * Loads an RDF or OWL ontology from a file, a stream or a string into a dotNetRDF graph, then
 * summarises it. Each constructor picks one of three loaders, which builds the graph and records a
 * syntax name. It then passes the graph to extract, which fills in the title, comment and version
 * from the owl:Ontology node. extract also tallies rdf:type triples by the kind of type they name.
 * Callers read the results through public getters, and only this class or a subclass can set them.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Query;
using System.Data;
using System.Web;

namespace Calmebex.ServiceLibrary.Tools
{
    internal class Namespaces
    {
        /// <summary>
        /// Standard W3C namespace prefixes for RDF, XML Schema, RDFS and OWL.
        /// </summary>
        public const string
          RDF_NS = "http://www.w3.org/1999/02/22-rdf-syntax-ns#",
          XSD_NS = "http://www.w3.org/2001/XMLSchema#",
          RDFS_NS = "http://www.w3.org/2000/01/rdf-schema#",
          OWL_NS = "http://www.w3.org/2002/07/owl#";
    }

    // This class holds the metadata for an ontology which gets extracted from the RDF graph.
    public class OntologyMetadata
    {
        /// <summary>
        /// Namespace prefixes used to build the vocabulary URIs below; extract also uses them to
        /// tell built-in types from user-defined ones.
        /// </summary>
        private const string OWL = "http://www.w3.org/2002/07/owl#";
        private const string RDF = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
        private const string RDFS = "http://www.w3.org/2000/01/rdf-schema#";

        /// <summary>
        /// Vocabulary terms that extract compares, via their ToString form, with the string form of
        /// each rdf:type object.
        /// </summary>
        private static Uri RDF_TYPE = new Uri(RDF + "type");
        private static Uri RDFS_LABEL = new Uri(RDFS + "label");
        private static Uri RDFS_COMMENT = new Uri(RDFS + "comment");
        private static Uri OWL_VERSIONINFO = new Uri(OWL + "versionInfo");
        private static Uri OWL_ONTOLOGY = new Uri(OWL + "Ontology");
        private static Uri OWL_CLASS = new Uri(OWL + "Class");
        private static Uri RDFS_CLASS = new Uri(RDFS + "Class");
        private static Uri OWL_OBJ_PROP = new Uri(OWL + "ObjectProperty");
        private static Uri OWL_DATA_PROP = new Uri(OWL + "DatatypeProperty");
        private static Uri OWL_ANNOT_PROP = new Uri(OWL + "AnnotationProperty");
        private static Uri RDF_PROP = new Uri(RDF + "Property");
        private static Uri OWL_INDIVIDUAL = new Uri(OWL + "NamedIndividual");

        /// <summary>
        /// Counters start at zero and text fields stay null when the graph lacks the value, except
        /// uri, which every constructor sets to an empty string.
        /// </summary>
        private string _uri = null;
        private string _version = null;
        private string _documentation = null;
        private string _title = null;
        private int _classes = 0;
        private int _properties = 0;
        private int _obj_properties = 0;
        private int _data_properties = 0;
        private int _annot_properties = 0;
        private int _individuals = 0;
        private int _triples = 0;
        private string _syntax = null;

        public string uri
        {
            get { return _uri; }
            protected set { _uri = value; }
        }

        public string version
        {
            get { return _version; }
            protected set { _version = value; }
        }

        public string documentation
        {
            get { return _documentation; }
            protected set { _documentation = value; }
        }

        public string title
        {
            get { return _title; }
            protected set { _title = value; }
        }

        public int classes
        {
            get { return _classes; }
            protected set { _classes = value; }
        }

        public int properties
        {
            get { return _properties; }
            protected set { _properties = value; }
        }

        public int obj_properties
        {
            get { return _obj_properties; }
            protected set { _obj_properties = value; }
        }

        public int data_properties
        {
            get { return _data_properties; }
            protected set { _data_properties = value; }
        }

        public int annot_properties
        {
            get { return _annot_properties; }
            protected set { _annot_properties = value; }
        }

        public int individuals
        {
            get { return _individuals; }
            protected set { _individuals = value; }
        }

        public int triples
        {
            get { return _triples; }
            protected set { _triples = value; }
        }

        public string syntax
        {
            get { return _syntax; }
            protected set { _syntax = value; }
        }

        /// <summary>
        /// Constructor. Use an ontology's filename for extraction of the metadata.
        /// </summary>
        public OntologyMetadata(string ontologyFileName)
        {
            // Setting uri first means it reads "" rather than null when the graph has no
            // owl:Ontology node.
            uri = "";
            var g = LoadGraphFromFile(ontologyFileName);
            extract(g);
        }

        /// <summary>
        /// Constructor. Use an ontology's stream for extraction of the metadata.
        /// </summary>
        public OntologyMetadata(Stream ontologyStream)
        {
            uri = "";
            var g = LoadGraphFromStream(ontologyStream);
            extract(g);
        }

        /// <summary>
        /// Constructor. Use an ontology's string as data for extraction of the metadata.
        /// </summary>
        public OntologyMetadata(StringBuilder data)
        {
            uri = "";
            var g = LoadGraphFromContent(data.ToString());
            extract(g);
        }

        /// <summary>
        /// Loading a graph from a given input file (could be in any supported format, e.g. RDF/XML, Turtle, RDFa)
        /// into a VDS.RDF graph is done automatically and could be used subsequently for querying data from it.
        /// </summary>
        private Graph LoadGraphFromFile(string fileName)
        {
            var g = new Graph();
            // Relative IRIs in the input resolve against this base, whose suffix changes with
            // Environment.TickCount from one load to the next.
            g.BaseUri = UriFactory.Create("http://example.com/ontology_" + Environment.TickCount);
            Logger.log("Loading " + fileName);
            // The syntax name comes from the file name, separately from FileLoader.Load, which
            // chooses its own parser, so the two may not agree.
            syntax = determineSyntax(fileName);
            FileLoader.Load(g, fileName);
            return g;
        }

        private Graph LoadGraphFromStream(Stream stream)
        {
            var g = new Graph();
            g.BaseUri = UriFactory.Create("http://example.com/ontology_" + Environment.TickCount);
            // The whole stream is read into a string so that StringParser can detect the format
            // from the text; closing the reader also closes the caller's stream.
            StreamReader reader = new StreamReader(stream);
            string text = reader.ReadToEnd();
            reader.Close();

            // If no parser recognises the text, the graph stays empty, every count stays zero and
            // syntax becomes "unknown".
            IRdfReader rdfParser = StringParser.GetParser(text);
            if (rdfParser != null)
            {
                syntax = rdfParser.ToString();
                StringReader strReader = new StringReader(text);
                rdfParser.Load(g, strReader);
                strReader.Close();

            }
            else
            {
                syntax = "unknown";
            }
            return g;
        }

        private Graph LoadGraphFromContent(string data)
        {
            var g = new Graph();
            g.BaseUri = UriFactory.Create("http://example.com/ontology_" + Environment.TickCount);
            // Same detection as the stream path, working directly on the supplied text.
            IRdfReader rdfParser = StringParser.GetParser(data);
            if (rdfParser != null)
            {
                syntax = rdfParser.ToString();
                StringReader strReader = new StringReader(data);
                rdfParser.Load(g, strReader);
                strReader.Close();
            }
            else
            {
                syntax = "unknown";
            }
            return g;
        }

        /// <summary>
        /// Determine the "true" extension of the given file and from that derive the
        /// corresponding parser for that file, whether it be RDF, OWL or N-Triples.
        /// </summary>
        private string determineSyntax(string filename)
        {
            IRdfReader rdfParser = null;
            try
            {
                // The leading dot is stripped because definitions list their extensions without
                // it, so "onto.ttl" gives ".ttl" and then "ttl".
                string ext = MimeTypesHelper.GetTrueFileExtension(filename);
                if (ext.StartsWith("."))
                {
                    ext = ext.Substring(1); // First character is a "." - so remove it!
                }
                // Takes the first definition that can parse RDF and lists this extension;
                // otherwise it asks for a parser by the MIME types of all definitions for the
                // extension.
                MimeTypeDefinition d = MimeTypesHelper.Definitions.Where(d1 => d1.CanParseRdf && d1.FileExtensions.Contains(ext)).FirstOrDefault();
                if (d != null)
                {
                    rdfParser = d.GetRdfParser();
                }
                else
                {
                    rdfParser = MimeTypesHelper.GetParser(MimeTypesHelper.GetDefinitionsByFileExtension(ext).SelectMany(x => x.MimeTypes));
                }
            }
            catch (RdfParserSelectionException)
            {
                // No parser for us :S
            }
            // Reached when no definition gave a parser or selection threw
            // RdfParserSelectionException; the whole file is then read and its content sniffed
            // instead.
            if (rdfParser == null)
            {
                // if still unknown to the VDS library, let's read the file and check what it starts with
                StreamReader reader = new StreamReader(filename);
                string text = reader.ReadToEnd();
                reader.Close();

                rdfParser = StringParser.GetParser(text);
            }
            if (rdfParser != null)
            {
                // The reported syntax is the parser's own ToString text, the same form the stream
                // and string loaders store.
                return (rdfParser.ToString());
            }
            else
            {
                return ("unknown");
            }
        }

        /// <summary>
        /// Returns the Value of the first literal, or null when there are none; Count() runs the
        /// lazy query to the end and ElementAt then runs it again from the start.
        /// </summary>
        private string getFirstString(IEnumerable<ILiteralNode> literals)
        {
            if (literals != null && literals.Count() > 0)
            {
                return literals.ElementAt(0).Value;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps only literal objects, so a URI or blank-node value for the predicate is ignored.
        /// </summary>
        private static IEnumerable<ILiteralNode> getLiterals(IGraph g, INode subject, Uri predicate)
        {
            return g.GetTriplesWithSubjectPredicate(subject, g.CreateUriNode(predicate)).Select(t => t.Object).OfType<ILiteralNode>();
        }

        /// <summary>
        /// Blank-node subjects are skipped; the first URI subject in enumeration order is returned,
        /// or null if there is none.
        /// </summary>
        public static IUriNode getFirstUriNodeSubject(IEnumerable<Triple> triples)
        {
            foreach (Triple t in triples)
            {
                if (t.Subject is UriNode)
                {
                    return ((UriNode)(t.Subject));
                }
            }
            return null;
        }

        /// <summary>
        /// Looks for the subject of "x rdf:type owl:Ontology"; with several such declarations,
        /// enumeration order decides which one wins.
        /// </summary>
        public static IUriNode getOntologyURI(IGraph g)
        {
            return getFirstUriNodeSubject(g.GetTriplesWithPredicateObject(g.CreateUriNode(RDF_TYPE), g.CreateUriNode(OWL_ONTOLOGY)));
        }

        private void extract(Graph g)
        {
            // extract ontology node
            IUriNode ontologyNode = getOntologyURI(g);
            // Without an ontology node, version, documentation and title remain null.
            if (ontologyNode != null)
            {
                uri = ontologyNode.Uri.ToString();
                version = getFirstString(getLiterals(g, ontologyNode, OWL_VERSIONINFO));
                documentation = getFirstString(getLiterals(g, ontologyNode, RDFS_COMMENT));
                title = getFirstString(getLiterals(g, ontologyNode, RDFS_LABEL));

            }
            // Each rdf:type triple is counted once, by its object, so a subject typed both
            // owl:Class and rdfs:Class adds 2 to classes.
            foreach (Triple t in g.GetTriplesWithPredicate(g.CreateUriNode(RDF_TYPE)))
            {
                var o = t.Object;
                if (o is UriNode)
                {
                    // This local shadows the uri property; it holds the type being classified, not
                    // the ontology URI.
                    string uri = ((UriNode)o).Uri.ToString();
                    // Ontology declarations are matched here so that they fall into no counter.
                    if (OWL_ONTOLOGY.ToString().Equals(uri))
                    {
                        
                    }
                    else if (OWL_CLASS.ToString().Equals(uri))
                    {
                        classes++;
                    }
                    else if (RDFS_CLASS.ToString().Equals(uri))
                    {
                        classes++;
                    }
                    else if (OWL_OBJ_PROP.ToString().Equals(uri))
                    {
                        obj_properties++;
                    }
                    else if (OWL_DATA_PROP.ToString().Equals(uri))
                    {
                        data_properties++;
                    }
                    else if (OWL_ANNOT_PROP.ToString().Equals(uri))
                    {
                        annot_properties++;
                    }
                    else if (RDF_PROP.ToString().Equals(uri))
                    {
                        // properties counts only plain rdf:Property; object, datatype and
                        // annotation properties have their own counters and are not included in
                        // this one.
                        properties++;
                    }
                    else if (OWL_INDIVIDUAL.ToString().Equals(uri))
                    {
                        individuals++;
                    }
                    else if (!uri.StartsWith(OWL) && !uri.StartsWith(RDF) && !uri.StartsWith(RDFS))
                    {
                        individuals++;
                    }
                }
            }
            // Counts every triple in the graph, not only the rdf:type triples tallied above.
            triples = g.Triples.Count();
        }
    }
}
