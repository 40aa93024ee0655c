/*
 * Imports or updates a taxonomy from a TBX terminology file by first turning it into a SKOS file
 * with an embedded XSLT stylesheet. It then hands that file to a SkosImporter built with the same
 * term store and group. Input can be a list item, a stored file or a local path, and stored
 * content is copied to a temporary file first. Each import and update call converts, delegates,
 * deletes the temporary SKOS file and appends the inner importer's error messages to its own. The
 * static isTBXformat checks whether a document's root element is named martif, and DTD references
 * are answered with a minimal in-memory DTD.
 */
using System;
using System.Collections.Generic;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Query;
using VDS.RDF.Query.Expressions.Functions.Sparql.Set;
using VDS.RDF.Query.Expressions.Functions.XPath.Constructor;
using System.IO;
using Calmebex.ServiceLibrary.Tools;
using VDS.RDF.Writing;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;

namespace Calmebex.ServiceLibrary.Data
{
    public class TBXImporter : TermImporter
    {
        /// <summary>
        /// Does the actual term store work on the converted SKOS file, and is created in each
        /// constructor from the same store and group identifiers that go to the base.
        /// </summary>
        private SkosImporter skosImporter;

        public TBXImporter(TermStore termStore, Group group) : base(termStore.Name, group.Name)
        {
           skosImporter = new SkosImporter(termStore, group);
        }

        public TBXImporter(string termStoreName, string groupName) : base(termStoreName, groupName)
        {
            skosImporter = new SkosImporter(termStoreName, groupName);
        }

        public TBXImporter(System.Guid termStore, System.Guid group) : base(termStore, group)
        {
            skosImporter = new SkosImporter(termStore, group);
        }

        /// <summary>
        /// A list item is converted through the file attached to it.
        /// </summary>
        private string createSKOSfile(SPListItem item)
        {
            return createSKOSfile(item.File); 
        }

        /// <summary>
        /// Copies the stored file to a temporary path first, because the transform reads its input
        /// by file name; the document's own name is passed to the stylesheet as the schema name.
        /// The copy is deleted once transformed.
        /// </summary>
        private string createSKOSfile(SPFile file)
        {
            string fileName = Path.GetTempFileName();
            // The copy's stream is disposed also when the copy throws.
            using (Stream output = File.OpenWrite(fileName))
            using (Stream input = file.OpenBinaryStream())
            {
                CopyStream(input, output);
                // The copy is closed before the transform so its bytes are on disk when the
                // transform opens the file by name.
                output.Close();
                try { return transform(fileName, file.Name); }
                finally { File.Delete(fileName); }
            }
        }

        private static void CopyStream(Stream input, Stream output)
        {
            // Copies in 32 KB chunks until Read returns 0 at end of stream, and each Write uses
            // the count actually read, since the last chunk is usually shorter. For example, a
            // 70000-byte file is copied as 32768, 32768 and 4464 bytes.
            byte[] buffer = new byte[32768];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// A local path is transformed directly, and its schema name is taken from the path.
        /// </summary>
        private string createSKOSfile(string fileName)
        {
            return transform(fileName);
        }

        /// <summary>
        /// Each call creates a new temporary file for the SKOS output, which the importing caller
        /// deletes once the import has read it.
        /// </summary>
        private string transform(string inputFileName, string schemaName = null)
        {
            // The stylesheet text comes from the library's resources and is compiled again on
            // every call.
            string xsltString = GeneralResources.tbx2skos;
            string outputFileName = System.IO.Path.GetTempFileName();

            // Without a given schema name (a file from the portal passes its document name), the
            // last path segment of the input is used.
            schemaName = schemaName ?? cropFileName(inputFileName);
            Logger.log("Reading TBX File  :" + inputFileName);
            Logger.log("Creating SKOS File:" + outputFileName);
            Logger.log("Using schema name :" + schemaName);
                       
            StringReader xsltText = new StringReader(xsltString);
            XmlReader xsltReader = XmlReader.Create(xsltText);

            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(xsltReader);

            XmlReader inputReader;
            // The input reader stays open until the end of the method, where it is closed after
            // the transforms.
            XPathDocument xpathdoc = openXmlDocument(inputFileName, out inputReader);

            // The writer uses the stylesheet's own output settings, so the encoding and
            // indentation follow its xsl:output element.
            XmlWriter outputWriter = XmlWriter.Create(outputFileName, xslt.OutputSettings);

            XsltArgumentList arguments = new XsltArgumentList();
            // The stylesheet receives the name as the parameter schemaName in the empty namespace.
            arguments.AddParam("schemaName", "", schemaName);
            
            xslt.Transform(xpathdoc, arguments, outputWriter);
            // Closing the writer completes the output file before its path is returned for the
            // SKOS import.
            outputWriter.Flush();
            outputWriter.Close();
            StringWriter unreadOutput = new StringWriter();
            xslt.Transform(xpathdoc, null, unreadOutput);

            inputReader.Close();
            return outputFileName;
        }

        private static XPathDocument openXmlDocument(string inputFileName, out XmlReader xmlReader)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            // The DOCTYPE is skipped rather than processed, no validation is done, and the
            // resolver is the DTD-answering one declared below.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.ValidationType = ValidationType.None;
            settings.XmlResolver = new IgnoreDTDResolver();

            // The reader is handed back through the out parameter so the caller can close it. The
            // XPathDocument has already loaded the whole input by then.
            xmlReader = XmlReader.Create(inputFileName, settings);
            XPathDocument result = new XPathDocument(xmlReader);
            return result;
        }

        private static XPathDocument openXmlDocument(SPFile inputFile, out XmlReader xmlReader)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.ValidationType = ValidationType.None;
            settings.XmlResolver = new IgnoreDTDResolver();

            // The stream is disposed on return, which works because the XPathDocument holds the
            // full content in memory by then.
            using (var stream = inputFile.OpenBinaryStream())
            {

                xmlReader = XmlReader.Create(stream, settings);
                XPathDocument result = new XPathDocument(xmlReader);
                return result;
            }
        }

        /// <summary>
        /// Resolves any URI ending in .dtd to an in-memory DTD that declares martif with content
        /// ANY, so no DTD file has to be fetched. Other URIs go to the standard URL resolver.
        /// </summary>
        public class IgnoreDTDResolver : XmlUrlResolver
        {
            public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
            {
                if (absoluteUri.ToString().EndsWith(".dtd"))
                {
                   
                    MemoryStream myStream = new MemoryStream();
                    StreamWriter myXmlWriter = new StreamWriter(myStream);
                    myXmlWriter.WriteLine("<!ELEMENT martif ANY>");
                    myXmlWriter.Flush();
                    // The stream is rewound after flushing so the reader starts at the
                    // declaration.
                    myStream.Position = 0;
                    return myStream;

                }
                else
                {
                    return base.GetEntity(absoluteUri, role, ofObjectToReturn);
                }
            }
        }

        /// <summary>
        /// Returns the last segment of a path using either separator, after dropping one trailing
        /// separator. For example, "C:\terms\glossary.tbx\" becomes "C:\terms\glossary.tbx" and
        /// then "glossary.tbx", while a name without separators comes back unchanged.
        /// </summary>
        private string cropFileName(string inputFileName)
        {
            if (inputFileName.EndsWith("/") || inputFileName.EndsWith("\\"))
            {
                inputFileName = inputFileName.Remove((inputFileName.Length - 1));
            }

            string fileName = inputFileName;
            int pos = inputFileName.LastIndexOf("/");
            if (inputFileName.LastIndexOf("\\") > pos)
            {
                pos = inputFileName.LastIndexOf("\\");
            }
            if (pos > -1)
            {
                fileName = inputFileName.Substring(pos+1);
            }
            return fileName;
        }

        public override void importTaxonomy(SPSite site, SPListItem item, bool ignoreConstraints)
        {
            string skosFile = createSKOSfile(item);
           
            // The temporary SKOS file is removed only after the inner import has finished reading
            // it.
            skosImporter.importTaxonomy(site, skosFile, ignoreConstraints);
            File.Delete(skosFile);
            ErrorMessages.AddRange(skosImporter.ErrorMessages);
        }

        public override void importTaxonomy(SPSite site, string fileName, bool ignoreConstraints)
        {
            string skosFile = createSKOSfile(fileName); 

            skosImporter.importTaxonomy(site, skosFile, ignoreConstraints);
            File.Delete(skosFile);
            ErrorMessages.AddRange(skosImporter.ErrorMessages);
        }

        public override void importTaxonomy(SPSite site, SPFile file, bool ignoreConstraints)
        {
            string skosFile = createSKOSfile(file);

            skosImporter.importTaxonomy(site, skosFile, ignoreConstraints);
            File.Delete(skosFile);
            ErrorMessages.AddRange(skosImporter.ErrorMessages);
        }
        /// <summary>
        /// All option flags go to the SKOS importer unchanged, and this class interprets none of
        /// them.
        /// </summary>
        public override void updateTaxonomy(SPSite site, SPListItem item, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels)
        {
            string skosFile = createSKOSfile(item); 

            skosImporter.updateTaxonomy(site, skosFile, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
            File.Delete(skosFile);
            ErrorMessages.AddRange(skosImporter.ErrorMessages);
        }

        public override void updateTaxonomy(SPSite site, string fileName, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels)
        {
            string skosFile = createSKOSfile(fileName);
            
            skosImporter.updateTaxonomy(site, skosFile, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
            File.Delete(skosFile);
            ErrorMessages.AddRange(skosImporter.ErrorMessages);
        }

        public override void updateTaxonomy(SPSite site, SPFile file, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels)
        {
            string skosFile = createSKOSfile(file);

            skosImporter.updateTaxonomy(site, skosFile, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
            File.Delete(skosFile);
            ErrorMessages.AddRange(skosImporter.ErrorMessages);
        }

        /// <summary>
        /// A parsed RDF graph needs no conversion, so it goes straight to the SKOS importer, which
        /// also sets the concept count.
        /// </summary>
        public override IEnumerable<TermNode> readTermHierarchy(Graph g, out int numOfConcepts)
        {
            return skosImporter.readTermHierarchy(g, out numOfConcepts);
        }

        /// <summary>
        /// Parses the whole file, then checks only the local name of the root element, so any
        /// prefix is disregarded. For example, a document whose root is martif returns true.
        /// </summary>
        public static bool isTBXformat(string inputFileName)
        {
            XmlReader xmlReader;
            XPathDocument xpathdoc = openXmlDocument(inputFileName, out xmlReader);

            XPathNavigator nav = xpathdoc.CreateNavigator();
            nav.MoveToRoot();
            nav.MoveToChild(XPathNodeType.Element);

            
            if (nav.LocalName.Equals("martif"))
            {
                xmlReader.Close();
                return true;
            }
            else
            {
                xmlReader.Close();
                return false;
            }
        }

        /// <summary>
        /// Makes the same check for a stored file, read from its binary stream.
        /// </summary>
        public static bool isTBXformat(SPFile inputFile)
        {
            XmlReader xmlReader;
            XPathDocument xpathdoc = openXmlDocument(inputFile, out xmlReader);

            XPathNavigator nav = xpathdoc.CreateNavigator();
            nav.MoveToRoot();
            nav.MoveToChild(XPathNodeType.Element);

            if (nav.LocalName.Equals("martif"))
            {
                xmlReader.Close();
                return true;
            }
            else
            {
                xmlReader.Close();
                return false;
            }
        }
    }
}
