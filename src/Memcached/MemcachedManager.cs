/*
 * Caches SPARQL query results as SPARQL XML strings on a memcached server. A query is turned into
 * its key by taking the MD5 of its UTF-8 bytes and Base64-encoding it, which gives a 24-character
 * key. The get, store and invalidate methods repeat this, and it must stay identical in all three
 * or entries are missed. The constructor reads host and port from SPARQLSettingsStorage; an empty
 * host leaves the client null, after which lookups return null and stores and removals do nothing.
 * isAccessible is a separate static probe of a given host and port.
 */
using Enyim.Caching;
using Enyim.Caching.Configuration;
using Enyim.Caching.Memcached;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using VDS.RDF.Parsing;
using VDS.RDF.Parsing.Handlers;
using VDS.RDF.Query;
using VDS.RDF.Writing;


namespace Calmebex.ServiceLibrary.Memcached
{
    public class MemcachedManager
    {
        public const int DEFAULT_MC_PORT = 11211;      // default port for Memcached
        /// <summary>
        /// Null when no host is configured; each instance method checks this first.
        /// </summary>
        private MemcachedClient mMCClient;
        private CalmebexServiceApplication mSA;

        public MemcachedManager(CalmebexServiceApplication sa)
        {
            mSA = sa;
            // initialize memcache
            String memcachedHost = SPARQLSettingsStorage.getMemcachedHost(sa);
            int memcachedPort = SPARQLSettingsStorage.getMemcachedPort(sa);

            // Only the empty string disables caching. A non-empty host is resolved at once, so a
            // DNS failure surfaces from the constructor.
            if (memcachedHost == "")
            {
                mMCClient = null;
            }
            else
                updateConnectionDetails(memcachedHost, memcachedPort);
        }


        // methods
        public SparqlResultSet getSparqlXMLQueryResult(String query)
        {

            if (mMCClient == null) return null;
            // compute hash of query
            MD5 md5Hash = MD5.Create();
            byte[] hashQuery = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(query));
            string base64string = Convert.ToBase64String(hashQuery);

            // check if query was cached before
            string cachedResult = (string)mMCClient.Get(base64string);

            // A miss returns null, the same as a disabled cache, so callers cannot tell the two
            // apart.
            if (cachedResult == null) return null;


            // parse result
            SparqlResultSet rs = new SparqlResultSet();
            ISparqlResultsHandler rh = new ResultSetHandler(rs);
            // The cached text is parsed back through a ResultSetHandler that fills the new result
            // set rs.
            new SparqlXmlParser().Load(rh, new StringReader(cachedResult));

            return rs;
        }




        public void storeSparqlXMLResult(String query, SparqlResultSet result)
        {
            if (mMCClient == null) return;

            if ((query == null) || (result == null)) return;

            // compute hash of query
            MD5 md5Hash = MD5.Create();
            byte[] hashQuery = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(query));
            string base64string = Convert.ToBase64String(hashQuery);

            // store result in memcached
            StringWriter resultString = new StringWriter();
            result.WriteXml(new System.Xml.XmlTextWriter(resultString));

            string head = "<head>";
            // The head element is rebuilt from result.Variables: with variables s and o it becomes
            // <head><variable name="s" /><variable name="o" /></head>.
            foreach (String v in result.Variables)
            {
                head += "<variable name=\"" + v + "\" />";
            }
            head += "</head>";

            // Everything in the written XML before the first "<results>" is dropped and replaced
            // by the new root and head. If "<results>" does not occur, IndexOf returns -1 and
            // Substring throws.
            string toStore = "<?xml version='1.0' encoding='UTF-8'?>\r\n<sparql xmlns=\"http://www.w3.org/2005/sparql-results#\">" + head + resultString.ToString().Substring(resultString.ToString().IndexOf("<results>")) + "</sparql>";

            // StoreMode.Set overwrites any entry already under the key; no expiry is passed.
            mMCClient.Store(StoreMode.Set, base64string, toStore);
        }


        public void invalidate(String query)
        {
            if (mMCClient == null) return;

            if (query == null) return;

            // compute hash of query
            MD5 md5Hash = MD5.Create();
            byte[] hashQuery = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(query));
            string base64string = Convert.ToBase64String(hashQuery);


            // The same key derivation means only the exact query text used when storing removes
            // the entry; a single whitespace difference gives another hash.
            mMCClient.Remove(base64string);
        }


        public static bool isAccessible(String host, int port)
        {
            MemcachedClientConfiguration conf = new MemcachedClientConfiguration();

            IPAddress[] addresses = Dns.GetHostAddresses(host);
            // On an IPv6-capable OS an IPv6 address of the host is preferred; a host with none is
            // reached by its first address.
            AddressFamily usedIPProt = Socket.OSSupportsIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            conf.Servers.Add(new IPEndPoint(addresses.FirstOrDefault(x => x.AddressFamily == usedIPProt) ?? addresses.First(), port));
            conf.Protocol = MemcachedProtocol.Text;
            MemcachedClient client = new MemcachedClient(conf);

            // Only the uptime lookup sits in the try. DNS errors from GetHostAddresses, or a host
            // with no addresses making First throw, propagate instead of returning false.
            var stats = client.Stats();
            try
            {
                var uptime = stats.GetUptime(new IPEndPoint(addresses.FirstOrDefault(x => x.AddressFamily == usedIPProt) ?? addresses.First(), port));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the client with one for the first resolved address of the chosen family, or the
        /// first address when there is none of that family. Resolution failures propagate.
        /// </summary>
        private void updateConnectionDetails(String host, int port)
        {

            MemcachedClientConfiguration conf = new MemcachedClientConfiguration();

            IPAddress[] addresses = Dns.GetHostAddresses(host);
            AddressFamily usedIPProt = Socket.OSSupportsIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            conf.Servers.Add(new IPEndPoint(addresses.FirstOrDefault(x => x.AddressFamily == usedIPProt) ?? addresses.First(), port));
            conf.Protocol = MemcachedProtocol.Text;
            mMCClient = new MemcachedClient(conf);
        }
    }
}
