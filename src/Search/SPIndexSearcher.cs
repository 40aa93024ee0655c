using Calmebex.ServiceLibrary.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Search.Query;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

/// <summary>
/// Classes that helps search results from the SharePoint Index
/// </summary>
namespace Calmebex.ServiceLibrary.Search
{
    public class SPIndexSearcher 
    {  
        private static string createWhereForMM(CalmebexSearchConfig searchConfig)
        {
            StringBuilder wherePart = new StringBuilder();
            
            foreach (Term mmTerm in searchConfig.ManagedMetadata.Keys)
            {
                Dictionary<string, List<string>> multiParents = getMultiParentsMap( mmTerm.TermSet );

                List<string> treeNodes = new List<string>();
                List<string> subtreeRootNodes = new List<string>();
                
                treeNodes.Add( mmTerm.Id.ToString() );
                subtreeRootNodes.Add( mmTerm.Id.ToString() );

                List<string> visitedIds = new List<string>();
                
                // This expands the chosen term to every multi-parent term placed below it,
                // directly or through other such terms. Each round searches only from the nodes
                // found in the previous round. For example, if the map holds B -> [C, A] and the
                // search term is A, round one finds B, round two searches from B, and the loop
                // ends when a round finds nothing new.
                do
                {
                    // find roots of subtree containing ids of known terms
                    treeNodes = getSubtreeRootNodes( treeNodes, multiParents, subtreeRootNodes );
                    
                    // add found nodes to subtreeRootNodes and visitedIds
                    // - those cannot be return value of getSubtreeRootNodes()
                    subtreeRootNodes.AddRange( treeNodes );
                    visitedIds.AddRange( treeNodes );
                 
                    
                    // iterate so long as nodes containing IDs are found
                } while (treeNodes.Count>0);

                
                // The flag is reset for every term. It controls only how the clauses of one term
                // are joined with OR. Each term's clauses are one parenthesized group, and the
                // groups of several terms are joined with AND.
                wherePart.Append(wherePart.Length == 0 ? "(" : " AND (");
                bool isFirstRound = true;

                foreach (string termGuid in subtreeRootNodes)
                {
                    // Managed property names encode spaces as _x0020_, so the configured property
                    // name is converted before it is appended to "owstaxId". The "#" before the
                    // GUID makes the clause match by term ID rather than by label text.
                    string s = String.Format( "(owstaxId" + searchConfig.ManagedMetadata[mmTerm].Replace( " ", "_x0020_" ) + " = #{0})", termGuid );
                       
                    if( isFirstRound )
                    {
                        wherePart.Append(s);
                        isFirstRound = false;
                    }
                    else
                        wherePart.Append(" OR " + s);
                }
                wherePart.Append(")");
            }

            return wherePart.ToString();
        }

        public static DataTable doSearch( CalmebexSearchConfig searchConfig )
        {
            string whereClause = "";

            whereClause += createWhereForMM(searchConfig);

            // AND is inserted only when the taxonomy part produced a clause. Without this check,
            // the query would begin with a bare AND whenever no terms are configured.
            whereClause += whereClause == "" ? "" : " AND ";

            // Single quotes are doubled so that a word containing one cannot end the FREETEXT
            // string early. The words are joined with spaces into a single FREETEXT argument.
            whereClause += "FREETEXT ('" + string.Join( " ", searchConfig.FreeText.ToArray() ).Replace( "'", "''" ) + "')";

            // Each property restriction must hold too; its value is quoted like the free text.
            foreach (KeyValuePair<string, string> propertyValue in searchConfig.PropertyValues)
            {
                whereClause += " AND \"" + propertyValue.Key + "\" = '" + propertyValue.Value.Replace( "'", "''" ) + "'";
            }

            //Create a result holder
            DataTable oDataTable = new DataTable();

            //Create a query object
            FullTextSqlQuery oFullTextSqlQuery = new FullTextSqlQuery(SPContext.Current.Site);


            //Setup our query
            string props = string.Join(", ", searchConfig.SelectedProperties.ToArray());
            // Results are sorted by relevance, with the highest Rank first.
            oFullTextSqlQuery.QueryText = String.Format( " SELECT {0} FROM Scope() WHERE( {1} )  ORDER BY \"Rank\" DESC", props, whereClause);
                
            oFullTextSqlQuery.ResultTypes = ResultType.RelevantResults;

            //Execute the query
            ResultTableCollection oResultTableCollection = oFullTextSqlQuery.Execute();

            // Indexing the collection is only done when it is not empty. If no tables come back,
            // an empty DataTable without columns is returned.
            if (oResultTableCollection.Count > 0)
            {
                //Get the relevant results table
                ResultTable resultTypeTable = oResultTableCollection[ResultType.RelevantResults];
               
                //Load the table we retrived into our DataTable
                //Very handly function that we have, he loads a resultset into a data table
                oDataTable.Load(resultTypeTable, LoadOption.OverwriteChanges);
            }
            return oDataTable;
        }

        /// <summary>
        /// This runs a fixed query for the word 'calmebex' that returns only titles. It does not
        /// depend on any configuration.
        /// </summary>
        public static DataTable getData2()
        {
            //Create a result holder
            DataTable oDataTable = new DataTable();

            //Create a query object
            FullTextSqlQuery oFullTextSqlQuery = new FullTextSqlQuery(SPContext.Current.Site);

            //Setup our query
            oFullTextSqlQuery.QueryText = @" SELECT Title FROM Scope() WHERE FREETEXT('calmebex')";
            oFullTextSqlQuery.ResultTypes = ResultType.RelevantResults;

            //Execute the query
            ResultTableCollection oResultTableCollection = oFullTextSqlQuery.Execute();

            if (oResultTableCollection.Count > 0)
            {
                //Get the relevant results table
                ResultTable resultTypeTable = oResultTableCollection[ResultType.RelevantResults];

                //Load the table we retrived into our DataTable
                //Very handly function that we have, he loads a resultset into a data table
                oDataTable.Load(resultTypeTable, LoadOption.OverwriteChanges);
            }
            return oDataTable;
        }
        
        /// <summary>
        /// Returns mapping of multi-parent term id to the ids of its parents and their ancestors
        /// </summary>
        /// <param name="termset"></param>
        /// <returns></returns>
        public static Dictionary<string, List<string>> getMultiParentsMap( TermSet termset )
        {
            Dictionary<string, List<string>> multiParentMap = new Dictionary<string, List<string>>();

            // get multi-parent tèrms
            TermCollection multiParentsTerms = termset.GetTermsWithCustomProperty( "parent0" , false );

            // look up
            foreach( Term term in multiParentsTerms )
            {
                // get IDs of all parents
                string[] parentGUIDs = TermTools.getParentGUIDs( term );
                foreach( string parentGUID in parentGUIDs )
                {        
                    // get parent by ID
                    Term parentterm = termset.TermStore.GetTerm( new Guid( parentGUID ) );

                    // A parent ID that no longer resolves in the term store is skipped rather than
                    // failing the whole map.
                    if( parentterm == null )
                        continue;

                    List<string> parentIds = new List<string>();

                    // go up in multi-parent hierarchy
                    do
                    {
                        //                    relation:    parentterm       term
                        //                                      ID       ->  ID
                        parentIds.Add( parentterm.Id.ToString() );
                        parentterm = parentterm.Parent;

                    } while (parentterm != null);
    
                    // A term with several parents gets one merged list, which may hold the same
                    // ancestor ID more than once.
                    if( multiParentMap.ContainsKey( term.Id.ToString() ) )
                        multiParentMap[term.Id.ToString()].AddRange( parentIds );
                    else
                        multiParentMap.Add( term.Id.ToString(), parentIds );
                }
            }
            
            return multiParentMap;
        }

        /// <summary>
        /// Returns roots of subtree containing given termIds
        /// </summary>
        /// <param name="termIds"></param>
        /// <param name="multipleParents"></param>
        /// <param name="visitedIds"></param>
        /// <returns></returns>
        public static List<string> getSubtreeRootNodes( List<string> termIds, Dictionary<string, List<string>> multipleParents, List<string> visitedIds )
        {
            List<string> subtreeRoots = new List<string>();

            foreach( string termId in termIds )
            {
                // find ID in subtrees of each multi-parent term
                foreach (string rootNodeId in multipleParents.Keys)
                {
                    // The value list holds the term's parents and all of their ancestors. A match
                    // therefore means termId lies above rootNodeId in at least one of its
                    // hierarchies.
                    if (multipleParents[rootNodeId].Contains( termId )
                        && !visitedIds.Contains( rootNodeId ))
                    {
                        subtreeRoots.Add( rootNodeId );
                    }
                }
            }

            return subtreeRoots;
        }

        /// <summary>
        /// Configuration for hybrid taxonomy-free-text search in SharePoint index
        /// </summary>
        public class CalmebexSearchConfig
        {
            List<string> mSelectedProperties = new List<string>();
            Dictionary<string, string> mPropertyValue = new Dictionary<string, string>();
            Dictionary<Term, string> mManagedMetadata = new Dictionary<Term, string>();
            List<string> mFreeText = new List<string>();

            public void addPropertyValue( string property, string value )
            {
                // Dictionary.Add throws if the key is already present, so each property can be
                // added only once.
                mPropertyValue.Add( property, value );
            }

            public void addManagedMetadata( Term property, string value )
            {
                // The value is the managed property name used in the owstaxId clause. Adding the
                // same term twice throws.
                mManagedMetadata.Add( property, value );
            }

            public void addFreeText( string value )
            {
                mFreeText.Add( value );
            }

            public Dictionary<string, string> PropertyValues
            {
                get
                {
                    return mPropertyValue;
                }
            }

            public Dictionary<Term, string> ManagedMetadata
            {
                get
                {
                    return mManagedMetadata;
                }
            }

            public List<string> SelectedProperties
            {
                get
                {
                    return mSelectedProperties;
                }
            }
            public List<string> FreeText
            {
                get
                {
                    return mFreeText;
                }
            }
        }
    }
}
