/*
 * Stores triplestore connection settings and memcached host and port in the property bag of a
 * given SharePoint service application, and reads them back with built-in defaults when a key is
 * absent. Each store method writes its keys and then calls Update once, so the settings in one
 * call are saved together. The triplestore password is written by its own call. Getters cast the
 * stored object back to string or int, so a key holding another type throws InvalidCastException.
 * getCentralAdmin searches the local farm for the Central Administration web application.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Calmebex.ServiceLibrary
{
    /// <summary>
    /// Keeps triple store and cache server settings in the service application's property bag,
    /// keyed "Calmebex.*". Each getter falls back to a default when the key was never stored.
    /// </summary>
    public class SPARQLSettingsStorage
    {
        const string DEFAULT_TRIPLESTORE = "generic";
        const string DEFAULT_TRIPLESTORE_URL = "http://localhost";
        const string DEFAULT_TRIPLESTORE_USER = "";
        const string DEFAULT_TRIPLESTORE_PASS = "";

        public static void storeSettings(SPServiceApplication sa, string url, string triplestoreType, string user)
        {
            sa.Properties["Calmebex.TriplestoreURL"] = url;
            sa.Properties["Calmebex.TriplestoreType"] = triplestoreType;
            sa.Properties["Calmebex.TriplestoreUser"] = user;
            // Update persists the property bag; without it the new values exist only on this
            // in-memory object and are lost.
            sa.Update();
        }

        public static void storePasswordForTS(SPServiceApplication sa, string pass)
        {
            sa.Properties["Calmebex.TriplestorePass"] = pass;
            sa.Update();
        }

        public static void storeMemcachedData(SPServiceApplication sa, string memcached_host, int memcached_port)
        {
            sa.Properties["Calmebex.MemcachedHost"] = memcached_host;
            // The port is stored boxed as an int, which getMemcachedPort unboxes with (int);
            // storing it as a string or long would make that cast throw.
            sa.Properties["Calmebex.MemcachedPort"] = memcached_port;
            sa.Update();
        }

        public static string getMemcachedHost(SPServiceApplication sa)
        {
            object o = sa.Properties["Calmebex.MemcachedHost"];
            if (o == null)
            {
                return "";
            }
            else
                return (string)o;
        }

        public static int getMemcachedPort(SPServiceApplication sa)
        {
            object o = sa.Properties["Calmebex.MemcachedPort"];
            if (o == null)
            {
                // 11211 is the customary memcached port, used when no port has ever been stored.
                return 11211;
            }
            else
                return (int)o;
        }

        public static string getTriplestoreURL(SPServiceApplication sa)
        {
            // A stored null and a missing key read the same, so both yield the default URL.
            object o = sa.Properties["Calmebex.TriplestoreURL"];
            if (o == null)
            {
                return DEFAULT_TRIPLESTORE_URL;
            }
            else
                return (string)o;
        }
        public static string getTriplestoreUser(SPServiceApplication sa)
        {
            object o = sa.Properties["Calmebex.TriplestoreUser"];
            if (o == null)
            {
                return "";
            }
            else
                return (string)o;
        }

        public static string getTriplestorePass(SPServiceApplication sa)
        {
            object o = sa.Properties["Calmebex.TriplestorePass"];
            if (o == null)
            {
                return "";
            }
            else
                return (string)o;
        }

        public static string getTriplestoreType(SPServiceApplication sa)
        {
            object o = sa.Properties["Calmebex.TriplestoreType"];
            if (o == null)
            {
                return DEFAULT_TRIPLESTORE;
            }
            else
                return (string)o;
        }

        /// <summary>
        /// Scans every SPWebService in the local farm and returns the first web application flagged
        /// as the administration application.
        /// </summary>
        public static SPWebApplication getCentralAdmin()
        {
            SPFarm farm = SPFarm.Local;
            foreach (SPService service in farm.Services)
            {
                if (service is SPWebService)
                {
                    SPWebService webservice = (SPWebService)service;
                    foreach (SPWebApplication webApplication in webservice.WebApplications)
                    {
                        if (webApplication.IsAdministrationWebApplication)
                        {
                            return webApplication;
                        }
                    }
                }
            }

            // Reached when no web service in the farm has an administration web application, so
            // callers must handle null.
            return null;
        }

    }
}
