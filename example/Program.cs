using System;
using System.IO;
using Calmebex.ServiceLibrary.Client;
using VDS.RDF.Query;

namespace Calmebex.Example
{
    /// <summary>
    /// Usage: Calmebex.Example.exe [STORE_TYPE] [STORE_URL] [RDF_FILE]
    /// Starts the service application against the triple store, loads the file through the
    /// client and prints the store's graphs and its triple count.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string type = args.Length > 0 ? args[0] : "generic";
            string url = args.Length > 1 ? args[1] : "http://127.0.0.1:8181";
            string file = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ontology.ttl");

            Host.Start(type, url);
            CalmebexClient client = new CalmebexClient();
            Console.WriteLine("Store ready: " + client.IsCurrentReady());
            client.LoadGraph(Path.GetFullPath(file), Path.GetExtension(file).TrimStart('.'));
            foreach (Uri graph in client.ListGraphs())
            {
                Console.WriteLine("Graph: " + graph);
            }
            SparqlResultSet count = client.Sparql("SELECT (COUNT(*) AS ?triples) WHERE { GRAPH ?g { ?s ?p ?o } }");
            Console.WriteLine("Triples: " + ((VDS.RDF.ILiteralNode)count[0]["triples"]).Value);
            return 0;
        }
    }
}
