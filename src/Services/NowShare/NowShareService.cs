/*
 * Adds loading of RDF documents from SharePoint files or from readers to the triple-store service.
 * The format is guessed from the first 10 KB of text, the whole document is parsed into a graph,
 * and the graph is saved through the storage of the base class.
 */
using System;
using System.IO;

using Microsoft.SharePoint;

using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Storage;
using VDS.RDF.Query;
using VDS.RDF.Update;
using VDS.RDF.Writing;
using Calmebex.ServiceLibrary.Tools;



namespace Calmebex.ServiceLibrary.Services.NowShare
{
    public class NowShareService : CalmebexService, INowShareService, ICalmebexService
    {
        public NowShareService(CalmebexServiceApplication calmebexService) : base(calmebexService)
        {

        }

        void INowShareService.LoadOntology(SPFile spFile, Uri ontologyUri)
        {
            this.initialize();

            // Wraps the file's binary stream in a reader that the shared stream-loading path then
            // parses.
            using (StreamReader reader = new StreamReader(spFile.OpenBinaryStream()))
            {
                try
                {
                    ((INowShareService)this).LoadGraphFromStream(reader, ontologyUri);
                }
                finally { reader.Close(); }
            }


        }

        void INowShareService.LoadGraphFromStream(StreamReader reader, Uri ontologyUri)
        {
            this.initialize();

            IRdfReader parser;
            char[] buffer = new char[10 * 1024];
            reader.ReadBlock(buffer, 0, 10 * 1024);
            String sample = new String(buffer);
            parser = VDS.RDF.Parsing.StringParser.GetParser(sample);
            // Sniffing consumed up to 10 KB, so the stream is rewound and the reader's buffer
            // discarded to let the parser start from the beginning; the underlying stream
            // therefore has to be seekable.
            reader.BaseStream.Seek(0, SeekOrigin.Begin);
            reader.DiscardBufferedData();

            Graph g = new Graph();

            parser.Load(g, reader);
            
            // A base URI declared in the document wins; ontologyUri is used only when the document
            // has none, and it names the graph that SaveGraph writes to.
            if (g.BaseUri == null)
            {
                g.BaseUri = ontologyUri;
            }
            IUpdateableStorage store = this.getUpdatableStorage();

            //Save graph
            store.SaveGraph(g);
        }

    }
}
