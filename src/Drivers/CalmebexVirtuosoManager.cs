/*
 * Opens a Virtuoso store through the VirtuosoManager base, always on database DB. The default user
 * name and password constants replace either argument when it is an empty string.
 */
using System;

using VDS.RDF;
using VDS.RDF.Query;
using VDS.RDF.Storage;
using VDS.RDF.Configuration;
using VDS.RDF.Update;
using VDS.RDF.Query.Expressions.Functions.Sparql.Constructor;
using VDS.RDF.Parsing.Handlers;
using VDS.RDF.Update.Commands;
using VDS.RDF.Parsing;
using VDS.RDF.Writing;
using VDS.RDF.Nodes;

using Newtonsoft.Json;  //handling JSON input for site hierarchy

namespace Calmebex.ServiceLibrary.Drivers {
    public class CalmebexVirtuosoManager : VirtuosoManager
    {
        private const String defaultUser = "dba";
        private const String defaultPasswd = "dba";
        private const String defaultDB = "DB";
        private const int defaultPort = 1111;


        public CalmebexVirtuosoManager(string host, int port, string user, string pass)
            : base(host, port, defaultDB, user.Equals(string.Empty) ? defaultUser : user, pass.Equals(string.Empty) ? defaultPasswd : pass)
        {
        }

        /// <summary>
        /// Host and port are read from the URL. A URL with no explicit port, or with its scheme's
        /// default port, connects on 1111, while an explicit port such as 8890 is kept.
        /// </summary>
        public CalmebexVirtuosoManager(string url, string user, string pass)
            : base(new Uri(url).Host, new Uri(url).IsDefaultPort ? defaultPort : new Uri(url).Port, defaultDB, user.Equals(string.Empty) ? defaultUser : user, pass.Equals(string.Empty) ? defaultPasswd : pass)
        {
        }
    }
}
