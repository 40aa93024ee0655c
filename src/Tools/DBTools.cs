/*
 * Collects managed metadata service databases from the local farm by visiting every database of
 * every SPDatabaseService instance. A database qualifies when its runtime type's full name matches
 * the taxonomy metadata database type, compared as text. A null filter keeps every match.
 * Otherwise a name containing the filter, or an Id equal to it, is kept. An empty list comes back
 * when nothing matches.
 */
using System;
using Microsoft.SharePoint.Administration;
using System.Linq;
using System.Collections.Generic;


namespace Calmebex.ServiceLibrary.Tools
{
    public class DBTools
    {

        /// <summary>
        /// Get list of managed metadata databases
        /// </summary>
        /// <param name="nameOrID">Name, part of a name, or id of the database</param>
        public static List<SPDatabase> getMetadataDatabases(string nameOrID)
        {
            SPFarm farm = SPFarm.Local;
            List<SPDatabase> results = new List<SPDatabase>();
            foreach (SPDatabaseService service in farm.Services.OfType<SPDatabaseService>())
            {
                foreach (SPDatabaseServiceInstance instance in service.Instances)
                {
                    foreach (SPDatabase db in instance.Databases)
                    {
                        if (db.GetType().FullName.Equals("Microsoft.SharePoint.Taxonomy.MetadataWebServiceDatabase"))
                        {
                            if(nameOrID == null)
                            {
                                results.Add(db);
                            }
                            else if (db.Name.StartsWith(nameOrID) || db.Name.Contains(nameOrID) || db.Id.ToString().Equals(nameOrID, StringComparison.OrdinalIgnoreCase))
                            {
                                results.Add(db);
                            }
                        }
                    }
                }
            }
            return results;
        }
    }
}
