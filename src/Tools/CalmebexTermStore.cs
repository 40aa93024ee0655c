/*
 * Finds taxonomy terms whose labels contain every search token by querying the term store's
 * metadata database directly with SQL. It then either turns the matching term GUIDs back into Term
 * objects or builds MatchingTerm records carrying the default label, synonyms, description and the
 * "uri" custom property. Each public overload runs the same label search over a different scope: a
 * whole term store, a group's term sets, one term set, or the subtree under a term. Subtree scopes
 * come from getMultiSubtrees, which follows "parent0" custom-property links through
 * getMultiParentsMap and getSubtreeRootNodes to collect the term plus every term hung beneath it
 * by those links; the SQL then keeps terms whose membership path passes through any of those
 * roots. The GetTermsAndSynonyms and getUsedTerms overloads build only their scope-specific SQL
 * and hand it as a callback to a private worker, which finds the databases, adds the token
 * parameters, runs elevated and gathers the rows.
 */
using Calmebex.ServiceLibrary.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Calmebex.ServiceLibrary.Tools
{
    /// <summary>
    /// Keeps no fields and every member is static, so calls share no state; each query method opens
    /// and disposes its own SqlConnection inside the elevated delegate.
    /// </summary>
    public class CalmebexTermStore
    {
        /// <summary>
        /// Returns the terms which contain the given substring. This method is case insensitive.
        /// </summary>
        /// <param name="termStore">term store</param>
        /// <param name="substring">substring</param>
        /// <param name="lcid">LCID identifying the requested translation</param>
        /// <param name="defaultOnly">If <code>true</code> we only match against the default label of the term</param>
        public static List<Term> GetTerms(TermStore termStore, string substring, uint lcid, bool defaultOnly)
        {
            // A limit of -1 leaves the TOP clause out of the SQL, so every matching label row is
            // returned; each call gets a fresh WhiteSpaceTokenizer.
            return GetTerms(termStore, substring, lcid, defaultOnly, -1, new WhiteSpaceTokenizer());
        }

        /// <summary>
        /// Returns the terms which contain the given substring. This method is case insensitive.
        /// </summary>
        /// <param name="termStore">term store</param>
        /// <param name="substring">substring</param>
        /// <param name="lcid">LCID identifying the requested translation</param>
        /// <param name="defaultOnly">If <code>true</code> we only match against the default label of the term</param>
        /// <param name="limit"># terms limit</param>
        public static List<Term> GetTerms(TermStore termStore, string substring, uint lcid, bool defaultOnly, int limit)
        {
            // Same as the four-argument form, except that any limit of 0 or more is written into
            // the SQL as TOP limit.
            return GetTerms(termStore, substring, lcid, defaultOnly, limit, new WhiteSpaceTokenizer());
        }

        /// <summary>
        /// Returns the terms which contain the given substring. This method is case insensitive.
        /// </summary>
        /// <param name="termStore">term store</param>
        /// <param name="substring">substring</param>
        /// <param name="lcid">LCID identifying the requested translation</param>
        /// <param name="defaultOnly">If <code>true</code> we only match against the default label of the term</param>
        /// <param name="limit"># terms limit</param>
        /// <param name="tokenizer">tokenizer</param>
        public static List<Term> GetTerms(TermStore termStore, string substring, uint lcid, bool defaultOnly, int limit, Tokenizer tokenizer)
        {
            // The elevated delegate below captures this list and fills it, and the method returns
            // it afterwards; it stays empty when the tokenizer gives no tokens.
            List<Term> result = new List<Term>();

            // Only the first database returned for the store name is queried; if none matches,
            // ElementAt(0) throws ArgumentOutOfRangeException before any SQL runs.
            List<SPDatabase> TermStoreDB = DBTools.getMetadataDatabases(termStore.Name);
            SPDatabase db = TermStoreDB.ElementAt(0);

            // The whole connect-and-read sequence runs inside RunWithElevatedPrivileges, so the
            // SQL connection is opened under the elevated process identity instead of the calling
            // user's.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SqlConnection conn = new SqlConnection(db.DatabaseConnectionString))
                {
                    // Every token must appear somewhere in the same label; the tokens are joined
                    // with AND. If the tokenizer yields no tokens, nothing matches and no SQL is
                    // sent.
                    string where = "";
                    // The token sequence is enumerated twice, here to write the WHERE clause and
                    // below to add parameters, so the tokenizer must yield the same tokens in the
                    // same order both times or the @searchtermN names will not line up.
                    IEnumerable<string> tokens = tokenizer.tokenize(substring);
                    int i = 0;
                    foreach (string token in tokens)
                    {
                        // Example: tokens "tax" and "law" give "upper(l.Label) LIKE
                        // upper(@searchterm0) AND upper(l.Label) LIKE upper(@searchterm1)", so the
                        // label "Law of tax" matches whatever the word order.
                        if (i > 0)
                        {
                            where = where + " AND ";
                        }
                        where = where + "upper(l.Label) LIKE upper(@searchterm" + i + ")";
                        i++;
                    }
                    // This return leaves only the delegate; the method still returns the empty
                    // result list.
                    if (i == 0) return;

                    // Placeholder {0} takes the token conditions, {1} the optional default-label
                    // test and {2} the optional TOP. With defaultOnly true and limit 20 the SQL
                    // reads "SELECT TOP 20 t.UniqueId ... ON l.TermId = t.Id AND l.IsDefault =
                    // @isDefault AND l.LCID = @lcid". Each row is one matching label of the
                    // requested LCID, so TOP counts label rows.
                    string sql = String.Format(@"SELECT {2} t.UniqueId FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id {1} AND l.LCID = @lcid
WHERE {0}", where, (defaultOnly) ? "AND l.IsDefault = @isDefault" : "", (limit > -1) ? "TOP " + limit : "");

                    SqlCommand sqlCommand = new SqlCommand(sql, conn);

                    // Counting restarts at 0 so each value gets the same @searchtermN name that
                    // the WHERE clause used for that token.
                    i = 0;
                    foreach (string token in tokens)
                    {
                        SqlParameter paramSubstring = new SqlParameter("@searchterm" + i, SqlDbType.NVarChar);
                        // Each token is wrapped in % so LIKE tests for containment: "tax" becomes
                        // "%tax%". The WHERE clause applies upper() to both sides, so the
                        // comparison ignores case.
                        paramSubstring.Value = "%" + token + "%";

                        sqlCommand.Parameters.Add(paramSubstring);
                        i++;
                    }

                    SqlParameter paramLcid = new SqlParameter("@lcid", SqlDbType.Int);
                    paramLcid.Value = lcid;
                    sqlCommand.Parameters.Add(paramLcid);

                    // The @isDefault parameter is added only when defaultOnly put the clause that
                    // names it into the SQL.
                    SqlParameter paramIsDefault = new SqlParameter("@isDefault", System.Data.SqlDbType.Bit);
                    paramIsDefault.Value = defaultOnly;
                    if (defaultOnly) sqlCommand.Parameters.Add(paramIsDefault);

                    conn.Open();

                    // Rows come back in whatever order the server returns them, because the query
                    // has no ORDER BY.
                    SqlDataReader reader = sqlCommand.ExecuteReader();
                    while (reader.Read())
                    {
                        // Column 0 is ECMTerm.UniqueId, the GUID the Taxonomy API uses as Term.Id,
                        // so it can be passed straight to GetTerm.
                        Guid termId = (Guid)reader.GetValue(0);
                        Term term = termStore.GetTerm(termId);
                        // GUIDs that the term store cannot resolve to a Term are dropped, so the
                        // list may be shorter than the row count.
                        if (term != null)
                        {
                            result.Add(term);
                        }
                    }
                    conn.Close();
                }
            });
            return result;
        }

        /// <summary>
        /// Group overload with no row limit; it delegates with limit -1 and a new
        /// WhiteSpaceTokenizer.
        /// </summary>
        public static List<Term> GetTerms(Microsoft.SharePoint.Taxonomy.Group group, string substring, uint lcid, bool defaultOnly)
        {
            return GetTerms(group, substring, lcid, defaultOnly, -1, new WhiteSpaceTokenizer());
        }
        /// <summary>
        /// Group overload with a row limit and the default tokenizer.
        /// </summary>
        public static List<Term> GetTerms(Microsoft.SharePoint.Taxonomy.Group group, string substring, uint lcid, bool defaultOnly, int limit)
        {
            return GetTerms(group, substring, lcid, defaultOnly, limit, new WhiteSpaceTokenizer());
        }
        /// <summary>
        /// Limits the label search to terms that are members of any term set in the group.
        /// </summary>
        public static List<Term> GetTerms(Microsoft.SharePoint.Taxonomy.Group group, string substring, uint lcid, bool defaultOnly, int limit, Tokenizer tokenizer)
        {
            string groupWhere = "";

            int i = 0;
            // Builds one OR'd test per term set in enumeration order. Two sets give "UniqueId =
            // @termsetId0 OR UniqueId = @termsetId1", and the same order is used when the
            // parameters are added below.
            foreach (TermSet termset in group.TermSets)
            {
                if (i > 0)
                {
                    groupWhere = groupWhere + " OR ";
                }
                groupWhere = groupWhere + "UniqueId = @termsetId" + i;
                i++;
            }

            List<Term> result = new List<Term>();

            // The database is chosen by the name of the group's term store; only the first match
            // is used.
            List<SPDatabase> TermStoreDB = DBTools.getMetadataDatabases(group.TermStore.Name);
            SPDatabase db = TermStoreDB.ElementAt(0);

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SqlConnection conn = new SqlConnection(db.DatabaseConnectionString))
                {
                    string where = "";
                    IEnumerable<string> tokens = tokenizer.tokenize(substring);
                    // This reuses the outer i, which the delegate captures, so it must be reset to
                    // 0 before each of its three counting passes.
                    i = 0;
                    foreach (string token in tokens)
                    {
                        if (i > 0)
                        {
                            where = where + " AND ";
                        }
                        where = where + "upper(l.Label) LIKE upper(@searchterm" + i + ")";
                        i++;
                    }
                    if (i == 0) return;

                    // Placeholder {3} holds the term set test, which is resolved to internal
                    // ECMTermSet ids through the subquery; {0} to {2} work as in the term store
                    // overload.
                    string sql = String.Format(@"SELECT {2} t.UniqueId FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id {1} AND l.LCID = @lcid
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND m.TermSetId IN (SELECT Id FROM dbo.ECMTermSet WHERE {3}) 
WHERE {0}", where, (defaultOnly) ? "AND l.IsDefault = @isDefault" : "", (limit > -1) ? "TOP " + limit : "", groupWhere);

                    SqlCommand sqlCommand = new SqlCommand(sql, conn);

                    i = 0;
                    foreach (string token in tokens)
                    {
                        SqlParameter paramSubstring = new SqlParameter("@searchterm" + i, SqlDbType.NVarChar);
                        paramSubstring.Value = "%" + token + "%";

                        sqlCommand.Parameters.Add(paramSubstring);
                        i++;
                    }

                    SqlParameter paramLcid = new SqlParameter("@lcid", SqlDbType.Int);
                    paramLcid.Value = lcid;
                    sqlCommand.Parameters.Add(paramLcid);

                    SqlParameter paramIsDefault = new SqlParameter("@isDefault", System.Data.SqlDbType.Bit);
                    paramIsDefault.Value = defaultOnly;
                    if (defaultOnly) sqlCommand.Parameters.Add(paramIsDefault);

                    // Term sets are enumerated again in the same order, so @termsetIdN gets the
                    // same set that the N-th OR'd test in groupWhere refers to.
                    i = 0;
                    foreach (TermSet termset in group.TermSets)
                    {
                        SqlParameter paramTermSetId = new SqlParameter("@termsetId" + i, SqlDbType.UniqueIdentifier);
                        paramTermSetId.Value = termset.Id;
                        sqlCommand.Parameters.Add(paramTermSetId);
                        i++;
                    }

                    conn.Open();

                    SqlDataReader reader = sqlCommand.ExecuteReader();
                    while (reader.Read())
                    {
                        Guid termId = (Guid)reader.GetValue(0);
                        // GUIDs are resolved through the group's term store; unresolved ones are
                        // skipped.
                        Term term = group.TermStore.GetTerm(termId);
                        if (term != null)
                        {
                            result.Add(term);
                        }
                    }
                    conn.Close();
                }
            });
            return result;
        }

        /// <summary>
        /// Returns the terms which contain the given substring. This method is case insensitive.
        /// </summary>
        /// <param name="termset">termset</param>
        /// <param name="substring">substring</param>
        /// <param name="lcid">LCID identifying the requested translation</param>
        /// <param name="defaultOnly">If <code>true</code> we only match against the default label of the term</param>

        public static List<Term> GetTerms(TermSet termset, string substring, uint lcid, bool defaultOnly)
        {
            return GetTerms(termset, substring, lcid, defaultOnly, -1, new WhiteSpaceTokenizer());
        }

        /// <summary>
        /// Returns the terms which contain the given substring. This method is case insensitive.
        /// </summary>
        /// <param name="termset">termset</param>
        /// <param name="substring">substring</param>
        /// <param name="lcid">LCID identifying the requested translation</param>
        /// <param name="defaultOnly">If <code>true</code> we only match against the default label of the term</param>
        /// <param name="limit"># terms limit</param>
        public static List<Term> GetTerms(TermSet termset, string substring, uint lcid, bool defaultOnly, int limit)
        {
            return GetTerms(termset, substring, lcid, defaultOnly, limit, new WhiteSpaceTokenizer());
        }

        /// <summary>
        /// Returns the terms which contain the given substring. This method is case insensitive.
        /// </summary>
        /// <param name="termset">termset</param>
        /// <param name="substring">substring</param>
        /// <param name="lcid">LCID identifying the requested translation</param>
        /// <param name="defaultOnly">If <code>true</code> we only match against the default label of the term</param>
        /// <param name="limit"># terms limit</param>
        /// <param name="tokenizer">tokenizer</param>
        public static List<Term> GetTerms(TermSet termset, string substring, uint lcid, bool defaultOnly, int limit, Tokenizer tokenizer)
        {
            // Same search as the term store form, limited to membership in this one term set.
            List<Term> result = new List<Term>();

            // The database is looked up by the name of the term set's term store; if none is
            // found, ElementAt(0) throws.
            List<SPDatabase> TermStoreDB = DBTools.getMetadataDatabases(termset.TermStore.Name);
            SPDatabase db = TermStoreDB.ElementAt(0);

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SqlConnection conn = new SqlConnection(db.DatabaseConnectionString))
                {
                    string where = "";
                    IEnumerable<string> tokens = tokenizer.tokenize(substring);
                    int i = 0;
                    foreach (string token in tokens)
                    {
                        if (i > 0)
                        {
                            where = where + " AND ";
                        }
                        where = where + "upper(l.Label) LIKE upper(@searchterm" + i + ")";
                        i++;
                    }
                    // No tokens means no SQL and an empty list.
                    if (i == 0) return;

                    // The single term set is matched through @termsetId, so this SQL needs no
                    // generated OR list.
                    string sql = String.Format(@"SELECT {2} t.UniqueId FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id {1} AND l.LCID = @lcid
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND m.TermSetId IN (SELECT Id FROM dbo.ECMTermSet WHERE UniqueId = @termsetId) 
WHERE {0}", where, (defaultOnly) ? "AND l.IsDefault = @isDefault" : "", (limit > -1) ? "TOP " + limit : "");

                    SqlCommand sqlCommand = new SqlCommand(sql, conn);

                    i = 0;
                    foreach (string token in tokens)
                    {
                        SqlParameter paramSubstring = new SqlParameter("@searchterm" + i, SqlDbType.NVarChar);
                        paramSubstring.Value = "%" + token + "%";

                        sqlCommand.Parameters.Add(paramSubstring);
                        i++;
                    }

                    SqlParameter paramLcid = new SqlParameter("@lcid", SqlDbType.Int);
                    paramLcid.Value = lcid;
                    sqlCommand.Parameters.Add(paramLcid);

                    SqlParameter paramIsDefault = new SqlParameter("@isDefault", System.Data.SqlDbType.Bit);
                    paramIsDefault.Value = defaultOnly;
                    if (defaultOnly) sqlCommand.Parameters.Add(paramIsDefault);

                    // Supplies the @termsetId that the membership subquery compares against
                    // ECMTermSet.UniqueId.
                    SqlParameter paramTermSetId = new SqlParameter("@termsetId", SqlDbType.UniqueIdentifier);
                    paramTermSetId.Value = termset.Id;
                    sqlCommand.Parameters.Add(paramTermSetId);

                    conn.Open();

                    SqlDataReader reader = sqlCommand.ExecuteReader();
                    while (reader.Read())
                    {
                        Guid termId = (Guid)reader.GetValue(0);
                        // Terms are resolved through the term set rather than the store; rows
                        // whose GUID yields null there are dropped.
                        Term term = termset.GetTerm(termId);
                        if (term != null)
                        {
                            result.Add(term);
                        }
                    }
                    conn.Close();
                }
            });
            return result;
        }
        /// <summary>
        /// Returns the terms which contain the given substring. 
        /// This method is case insensitive.
        /// This method returns only terms which are children of the given term.
        /// </summary>
        /// <param name="term">term whose subtrees shall be searched.</param>
        /// <param name="substring">substring</param>
        /// <param name="lcid">LCID identifying the requested translation</param>
        /// <param name="defaultOnly">If <code>true</code> we only match against the default label of the term</param>
        public static List<Term> GetTerms(Term term, string substring, uint lcid, bool defaultOnly)
        {
            // Subtree overload with no row limit and the default tokenizer.
            return GetTerms(term, substring, lcid, defaultOnly, -1, new WhiteSpaceTokenizer());
        }

        /// <summary>
        /// Returns the terms which contain the given substring. 
        /// This method is case insensitive.
        /// This method returns only terms which are children of the given term.
        /// </summary>
        /// <param name="term">term whose subtrees shall be searched.</param>
        /// <param name="substring">substring.</param>
        /// <param name="lcid">LCID identifying the requested translation</param>
        /// <param name="defaultOnly">If <code>true</code> we only match against the default label of the term</param>
        /// <param name="limit"># terms limit</param>
        public static List<Term> GetTerms(Term term, string substring, uint lcid, bool defaultOnly, int limit)
        {
            // Subtree overload with a row limit and the default tokenizer.
            return GetTerms(term, substring, lcid, defaultOnly, limit, new WhiteSpaceTokenizer());
        }

        /// <summary>
        /// Returns the terms which contain the given substring. 
        /// This method is case insensitive.
        /// This method returns only terms which are children of the given term.
        /// </summary>
        /// <param name="term">term whose subtrees shall be searched.</param>
        /// <param name="substring">substring.</param>
        /// <param name="lcid">LCID identifying the requested translation</param>
        /// <param name="defaultOnly">If <code>true</code> we only match against the default label of the term</param>
        /// <param name="limit"># terms limit</param>
        /// <param name="tokenizer">tokenizer</param>
        public static List<Term> GetTerms(Term term, string substring, uint lcid, bool defaultOnly, int limit, Tokenizer tokenizer)
        {
            // The roots always include the term itself, plus any term hung beneath it through
            // "parent0" links. The callback is a no-op, so only the returned GUIDs matter. Because
            // the list is never empty, termIdWhere always gets at least one test.
            List<Guid> subTreeRoots = CalmebexTermStore.getMultiSubtrees(term,
                delegate(List<string> subtreeIds) { });

            string termIdWhere = "";

            int i = 0;
            // One OR'd UniqueId test per root, for example "UniqueId = @termId0 OR UniqueId =
            // @termId1" for two roots; the parameters are added later in the same list order.
            foreach (System.Guid guid in subTreeRoots)
            {
                if (i > 0)
                {
                    termIdWhere = termIdWhere + " OR ";
                }
                termIdWhere = termIdWhere + "UniqueId = @termId" + i;
                i++;
            }

            List<Term> result = new List<Term>();

            List<SPDatabase> TermStoreDB = DBTools.getMetadataDatabases(term.TermStore.Name);
            SPDatabase db = TermStoreDB.ElementAt(0);

            // The outer i is captured and reused here; the subtree roots were already gathered
            // outside the elevated block.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SqlConnection conn = new SqlConnection(db.DatabaseConnectionString))
                {
                    string where = "";
                    IEnumerable<string> tokens = tokenizer.tokenize(substring);
                    i = 0;
                    foreach (string token in tokens)
                    {
                        if (i > 0)
                        {
                            where = where + " AND ";
                        }
                        where = where + "upper(l.Label) LIKE upper(@searchterm" + i + ")";
                        i++;
                    }
                    if (i == 0) return;

                    // A label row is kept when its membership path contains the internal id of one
                    // of the roots, formatted as up to eight characters. The three LIKE patterns
                    // match that id at the start, in the middle or at the end of a
                    // backslash-separated path. For the path "12\34\56", root 12 matches the first
                    // pattern, 34 the second and 56 the third. The backslash is a literal
                    // character here, because LIKE has no escape clause.
                    string sql = String.Format(@"SELECT {2} t.UniqueId FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id {1} AND l.LCID = @lcid
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND EXISTS (SELECT r.Id FROM dbo.ECMTerm r WHERE ({3}) AND (m.Path LIKE CONVERT(varchar(8), r.Id)+'\%' OR m.Path LIKE '%\'+CONVERT(varchar(8), r.Id)+'\%' OR m.Path LIKE '%\'+CONVERT(varchar(8), r.Id)))
WHERE {0}", where, (defaultOnly) ? "AND l.IsDefault = @isDefault" : "", (limit > -1) ? "TOP " + limit : "", termIdWhere);

                    SqlCommand sqlCommand = new SqlCommand(sql, conn);

                    i = 0;
                    foreach (string token in tokens)
                    {
                        SqlParameter paramSubstring = new SqlParameter("@searchterm" + i, SqlDbType.NVarChar);
                        paramSubstring.Value = "%" + token + "%";

                        sqlCommand.Parameters.Add(paramSubstring);
                        i++;
                    }

                    SqlParameter paramLcid = new SqlParameter("@lcid", SqlDbType.Int);
                    paramLcid.Value = lcid;
                    sqlCommand.Parameters.Add(paramLcid);

                    SqlParameter paramIsDefault = new SqlParameter("@isDefault", System.Data.SqlDbType.Bit);
                    paramIsDefault.Value = defaultOnly;
                    if (defaultOnly) sqlCommand.Parameters.Add(paramIsDefault);

                    // The root GUIDs are bound in the same order that produced @termId0..N in
                    // termIdWhere.
                    i = 0;
                    foreach (System.Guid guid in subTreeRoots)
                    {
                        SqlParameter paramTermId = new SqlParameter("@termId" + i, SqlDbType.UniqueIdentifier);
                        paramTermId.Value = guid;
                        sqlCommand.Parameters.Add(paramTermId);
                        i++;
                    }

                    conn.Open();

                    SqlDataReader reader = sqlCommand.ExecuteReader();
                    while (reader.Read())
                    {
                        Guid termId = (Guid)reader.GetValue(0);
                        // Results are resolved through the term's store, so they can come from any
                        // term set that the path match reaches.
                        Term aterm = term.TermStore.GetTerm(termId);
                        if (aterm != null)
                        {
                            result.Add(aterm);
                        }
                    }
                    conn.Close();
                }
            });

            return result;
        }


        /// <summary>
        /// Returns all terms and their synonyms. The 'limit' applies to terms not labels!
        /// </summary>
        public static List<MatchingTerm> GetTermsAndSynonyms(Term term, string substring, int limit, Tokenizer tokenizer)
        {
            // Leaves out the usage filter, so unused terms are included as well.
            return GetTermsAndSynonyms(term, substring, limit, tokenizer, false);
        }
        /// <summary>
        /// Returns all terms and their synonyms. The 'limit' applies to terms not labels!
        /// </summary>
        /// <param name="showOnlyUsed">If true, terms with a frequency below 1 are not returned.</param>
        public static List<MatchingTerm> GetTermsAndSynonyms(Term term, string substring, int limit, Tokenizer tokenizer, bool showOnlyUsed)
        {
            // The subtree roots are computed once, outside the worker, and are captured by the
            // callback below.
            List<Guid> subTreeRoots = CalmebexTermStore.getMultiSubtrees(term, delegate(List<string> subtreeIds) { });

            string termIdWhere = "";

            int i = 0;
            foreach (System.Guid guid in subTreeRoots)
            {
                if (i > 0)
                {
                    termIdWhere = termIdWhere + " OR ";
                }
                termIdWhere = termIdWhere + "UniqueId = @termId" + i;
                i++;
            }

            // With showOnlyUsed, the inner join to the distinct ECMUsedTerms ids drops terms that
            // have no usage rows, and a term used several times still gives one row a label.
            string usedTermSql = (showOnlyUsed) ? " JOIN (SELECT DISTINCT TermId FROM dbo.ECMUsedTerms) usedTerms ON usedTerms.TermId = l.TermId" : "";

            // Each row pairs one matching label (l) with the term's default label (l2), and adds
            // the description and the "uri" property through LEFT JOINs, which give DBNull when
            // absent. Sorting puts default-label rows first, then rows where the first token
            // appears earliest, as PATINDEX finds it, then shorter labels. For the token "tax",
            // "tax law" (position 1) sorts ahead of "syntax" (position 4).
            string sql = @"SELECT {1} l.Label, l2.Label, t.UniqueId, d.Description, p.PropertyValue, LEN(l.Label) AS l_label, PATINDEX(@searchterm0, l.Label) AS patinx FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id 
JOIN dbo.ECMTermLabel l2 ON l.TermId = l2.TermId AND l2.IsDefault = 1
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND EXISTS (SELECT r.Id FROM dbo.ECMTerm r WHERE ({2}) AND (m.Path LIKE CONVERT(varchar(8), r.Id)+'\%' OR m.Path LIKE '%\'+CONVERT(varchar(8), r.Id)+'\%' OR m.Path LIKE '%\'+CONVERT(varchar(8), r.Id)))
LEFT JOIN dbo.ECMTermDescription d ON l.TermId = d.TermId
LEFT JOIN dbo.ECMTermProperty p ON l.TermId = p.TermId AND p.PropertyName = '{3}'
{4}
WHERE {0} ORDER BY l.isDefault DESC,patinx ASC, l_label ASC";

            // The worker calls this callback once per database with the finished token condition
            // and an open-ready connection; the callback returns the command with only the scope
            // parameters bound, and the worker adds the @searchtermN values.
            List<MatchingTerm> mList = GetTermsAndSynonyms((where, conn) =>
            {
                // The row cap is ten times limit, because limit counts terms while rows are labels
                // and a term can bring several label rows: limit 5 asks for TOP 50. Placeholder
                // {3} is filled with the literal property name "uri".
                sql = String.Format(sql, where, "TOP " + (limit * 10), termIdWhere, "uri", usedTermSql);
                SqlCommand sqlCommand = new SqlCommand(sql, conn);
                int i2 = 0;
                // The parameter names match termIdWhere, which was built from the same
                // subTreeRoots list in the same order.
                foreach (System.Guid guid in subTreeRoots)
                {
                    SqlParameter paramTermId = new SqlParameter("@termId" + i2, SqlDbType.UniqueIdentifier);
                    paramTermId.Value = guid;
                    sqlCommand.Parameters.Add(paramTermId);
                    i2++;
                }

                return sqlCommand;

            }, term.TermStore.Name, substring, limit, tokenizer);

            return mList;
        }

        /// <summary>
        /// Returns all terms of a managed metadata group and their synonyms. The 'limit' applies to terms not labels!
        /// </summary>
        public static List<MatchingTerm> GetTermsAndSynonyms(Microsoft.SharePoint.Taxonomy.Group group, string substring, int limit, Tokenizer tokenizer)
        {
            // Group form without the usage filter.
            return GetTermsAndSynonyms(group, substring, limit, tokenizer, false);
        }
            /// <summary>
        /// Returns all terms and their synonyms. The 'limit' applies to terms not labels!
        /// </summary>
        /// <param name="showOnlyUsed">If true, terms with a frequency below 1 are not returned.</param>
        public static List<MatchingTerm> GetTermsAndSynonyms(Microsoft.SharePoint.Taxonomy.Group group, string substring, int limit, Tokenizer tokenizer, bool showOnlyUsed)
        {
            // Builds one OR'd test per term set in the group; it is formatted into the membership
            // subquery, and the callback binds the matching parameters.
            string groupWhere = "";

            int i = 0;
            foreach (TermSet termset in group.TermSets)
            {
                if (i > 0)
                {
                    groupWhere = groupWhere + " OR ";
                }
                groupWhere = groupWhere + "UniqueId = @termsetId" + i;
                i++;
            }

            // Same used-terms filter as the subtree overload: a distinct join on ECMUsedTerms.
            string usedTermSql = (showOnlyUsed) ? " JOIN (SELECT DISTINCT TermId FROM dbo.ECMUsedTerms) usedTerms ON usedTerms.TermId = l.TermId" : "";

            // Same columns and ordering as the subtree form; only the membership join differs,
            // keeping rows whose term set is one of the group's.
            string sql = @"SELECT {1} l.Label, l2.Label, t.UniqueId, d.Description, p.PropertyValue, LEN(l.Label) AS l_label, PATINDEX(@searchterm0, l.Label) AS patinx FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id 
JOIN dbo.ECMTermLabel l2 ON l.TermId = l2.TermId AND l2.IsDefault = 1
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND m.TermSetId IN (SELECT Id FROM dbo.ECMTermSet WHERE {2} ) 
LEFT JOIN dbo.ECMTermDescription d ON l.TermId = d.TermId
LEFT JOIN dbo.ECMTermProperty p ON l.TermId = p.TermId AND p.PropertyName = '{3}'
{4}
WHERE {0} ORDER BY l.isDefault DESC,patinx ASC, l_label ASC";

            List<MatchingTerm> mList = GetTermsAndSynonyms((where, conn) =>
            {
                // As in the subtree form, TOP is limit times ten; the group's term set test fills
                // {2}.
                sql = String.Format(sql, where, "TOP " + (limit * 10), groupWhere, "uri", usedTermSql);
                SqlCommand sqlCommand = new SqlCommand(sql, conn);
                int i2 = 0;
                // The term sets are walked in the same order as when groupWhere was built, so each
                // @termsetIdN lines up.
                foreach (TermSet termset in group.TermSets)
                {
                    SqlParameter paramTermSetId = new SqlParameter("@termsetId" + i2, SqlDbType.UniqueIdentifier);
                    paramTermSetId.Value = termset.Id;
                    sqlCommand.Parameters.Add(paramTermSetId);
                    i2++;
                }

                return sqlCommand;
            }, group.TermStore.Name, substring, limit, tokenizer);

            return mList;
        }

        /// <summary>
        /// Returns all terms and their synonyms. The 'limit' applies to terms not labels!
        /// </summary>
        public static List<MatchingTerm> GetTermsAndSynonyms(TermSet termSet, string substring, int limit, Tokenizer tokenizer)
        {
            // Term set form without the usage filter.
            return GetTermsAndSynonyms(termSet, substring, limit, tokenizer, false);
        }

        /// <summary>
        /// Returns all terms and their synonyms. The 'limit' applies to terms not labels!
        /// </summary>
        /// <param name="showOnlyUsed">If true, terms with a frequency below 1 are not returned.</param>
        public static List<MatchingTerm> GetTermsAndSynonyms(TermSet termSet, string substring, int limit, Tokenizer tokenizer, bool showOnlyUsed)
        {
            // Adds the same distinct ECMUsedTerms join when showOnlyUsed is set.
            string usedTermSql = (showOnlyUsed) ? " JOIN (SELECT DISTINCT TermId FROM dbo.ECMUsedTerms) usedTerms ON usedTerms.TermId = l.TermId" : "";
            // The placeholders shift down by one here, because the scope is a fixed @termsetId
            // test: {2} is the property name and {3} the used-terms join.
            string sql = @"SELECT {1} l.Label, l2.Label, t.UniqueId, d.Description, p.PropertyValue, LEN(l.Label) AS l_label, PATINDEX(@searchterm0, l.Label) AS patinx FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id 
JOIN dbo.ECMTermLabel l2 ON l.TermId = l2.TermId AND l2.IsDefault = 1
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND m.TermSetId IN (SELECT Id FROM dbo.ECMTermSet WHERE UniqueId = @termsetId) 
LEFT JOIN dbo.ECMTermDescription d ON l.TermId = d.TermId
LEFT JOIN dbo.ECMTermProperty p ON l.TermId = p.TermId AND p.PropertyName = '{2}'
{3}
WHERE {0} ORDER BY l.isDefault DESC,patinx ASC, l_label ASC";

            List<MatchingTerm> mList = GetTermsAndSynonyms((where, conn) =>
            {
                // Fills {0} with the token condition, {1} with TOP limit*10, {2} with "uri" and
                // {3} with the optional usage join.
                sql = String.Format(sql, where, "TOP " + (limit * 10), "uri", usedTermSql);
                SqlCommand sqlCommand = new SqlCommand(sql, conn);
                // The single @termsetId the membership subquery compares against is bound here.
                SqlParameter paramTermSetId = new SqlParameter("@termsetId", SqlDbType.UniqueIdentifier);
                paramTermSetId.Value = termSet.Id;
                sqlCommand.Parameters.Add(paramTermSetId);

                return sqlCommand;
            }, termSet.TermStore.Name, substring, limit, tokenizer);

            return mList;
        }

        /// <summary>
        /// Returns all terms and their synonyms. The 'limit' applies to terms not labels!
        /// </summary>
        public static List<MatchingTerm> GetTermsAndSynonyms(TermStore termStore, string substring, int limit, Tokenizer tokenizer)
        {
            // Term store form without the usage filter.
            return GetTermsAndSynonyms(termStore, substring, limit, tokenizer, false);
        }
        /// <summary>
        /// Returns all terms and their synonyms. The 'limit' applies to terms not labels!
        /// </summary>
        /// <param name="showOnlyUsed">If true, terms with a frequency below 1 are not returned.</param>
        public static List<MatchingTerm> GetTermsAndSynonyms(TermStore termStore, string substring, int limit, Tokenizer tokenizer, bool showOnlyUsed)
        {
            // Same distinct ECMUsedTerms join, added only when showOnlyUsed is true.
            string usedTermSql = (showOnlyUsed) ? " JOIN (SELECT DISTINCT TermId FROM dbo.ECMUsedTerms) usedTerms ON usedTerms.TermId = l.TermId" : "";
            // With no membership join, the only limits are the token match and the optional usage
            // join, so every term in the database whose label matches can come back.
            string sql = @"SELECT {1} l.Label, l2.Label, t.UniqueId, d.Description, p.PropertyValue, LEN(l.Label) AS l_label, PATINDEX(@searchterm0, l.Label) AS patinx FROM dbo.ECMTermLabel l 
JOIN dbo.ECMTerm t ON l.TermId = t.Id 
JOIN dbo.ECMTermLabel l2 ON l.TermId = l2.TermId AND l2.IsDefault = 1
LEFT JOIN dbo.ECMTermDescription d ON l.TermId = d.TermId
LEFT JOIN dbo.ECMTermProperty p ON l.TermId = p.TermId AND p.PropertyName = '{2}'
{3}
WHERE {0} ORDER BY l.isDefault DESC,patinx ASC, l_label ASC";

            List<MatchingTerm> mList = GetTermsAndSynonyms((where, conn) =>
            {
                // No scope parameters are needed, so the callback only formats the SQL and wraps
                // it in a command.
                sql = String.Format(sql, where, "TOP " + (limit * 10), "uri", usedTermSql);
                return new SqlCommand(sql, conn);
            }, termStore.Name, substring, limit, tokenizer);

            return mList;
        }


        /// <summary>
        /// Returns the matching terms along with their synonyms.
        /// </summary>
        private static List<MatchingTerm> GetTermsAndSynonyms(Func<string, SqlConnection, SqlCommand> command_f, String termstoreName, string substring, int limit, Tokenizer tokenizer)
        {
            // Matches are keyed by the term GUID's string form, so one term from several label
            // rows, or from several databases, becomes one MatchingTerm.
            OrderedDictionary<string, MatchingTerm> matchingTermsMap = new OrderedDictionary<string, MatchingTerm>();

            // Every database returned for the name is queried, not just the first.
            List<SPDatabase> TermStoreDB = DBTools.getMetadataDatabases(termstoreName);

            // When no database matches the name, the miss is logged and the lookup is retried with
            // a null name; if that also finds none, an Exception is thrown.
            if (TermStoreDB.Count == 0)
            {
                Logger.log("CalmebexTermStore [GetTermsAndSynonyms] Could not select database by name: " + termstoreName);
                TermStoreDB = DBTools.getMetadataDatabases(null);
                if (TermStoreDB.Count == 0)
                {
                    throw new Exception("CalmebexTermStore [GetTermsAndSynonyms] no termstore DB found");
                }
            }

            // Each database gets its own elevated delegate and connection. The counter i restarts
            // per database, so each one can add up to limit new terms to the shared map.
            foreach (SPDatabase db in TermStoreDB)
            {
                SPSecurity.CodeToRunElevated code = delegate()
                {
                    using (SqlConnection conn = new SqlConnection(db.DatabaseConnectionString))
                    {
                        string where = "";
                        // The tokens are enumerated here and again when the parameters are added,
                        // so both passes must give the same order.
                        IEnumerable<string> tokens = tokenizer.tokenize(substring);
                        int i = 0;
                        foreach (string token in tokens)
                        {
                            if (i > 0)
                            {
                                where = where + " AND ";
                            }
                            where = where + "(upper(l.Label) LIKE upper(@searchterm" + i + "))";

                            i++;
                        }
                        // Without tokens there is no @searchterm0, which the SELECT's PATINDEX
                        // needs, so this database is skipped before any command is built.
                        if (i == 0) return;
                        // The callback returns a command with its scope parameters bound; the
                        // token values are added to that same command next.
                        SqlCommand sqlCommand = command_f(where, conn);
                        i = 0;
                        foreach (string token in tokens)
                        {
                            SqlParameter paramSubstring = new SqlParameter("@searchterm" + (i), SqlDbType.NVarChar);
                            paramSubstring.Value = "%" + token + "%";

                            sqlCommand.Parameters.Add(paramSubstring);
                            i++;
                        }

                        // Only opening, reading and closing are guarded. A failure there is logged
                        // and the loop moves on to the next database, and terms already added from
                        // the rows read before the failure stay in the map.
                        try
                        {
                            conn.Open();
                            SqlDataReader reader = sqlCommand.ExecuteReader();

                            i = 0;
                            // The loop stops once limit distinct terms have been created from this
                            // database; alternate labels added to existing terms do not count.
                            // With limit 2 and rows (A default, id1), (B default, id2), (A
                            // synonym, id1), the loop ends after the second row, so the synonym of
                            // id1 is never read.
                            while (reader.Read() && i < limit)
                            {
                                // Columns 0 to 4 are the matched label, the default label, the
                                // term GUID, the description and the "uri" value; DBNull in the
                                // last two becomes an empty string.
                                String fixLabel = (string)reader.GetValue(0);
                                String defaultLabel = (string)reader.GetValue(1);
                                Guid termId = (Guid)reader.GetValue(2);
                                object d = reader.GetValue(3);
                                object uriO = reader.GetValue(4);
                                String description = (d is DBNull) ? "" : (string)d;
                                String termURI = (uriO is DBNull) ? "" : (string)uriO;

                                // A row whose matched label equals the default label is treated as
                                // the term's own row and is never added as a synonym.
                                if (fixLabel == defaultLabel)
                                {
                                    // The term is created only the first time it is seen; a
                                    // default row for a term already built from a synonym row
                                    // changes nothing.
                                    if (!matchingTermsMap.ContainsKey(termId.ToString()))
                                    {
                                        // An empty description or URI is left unset on the
                                        // MatchingTerm. The store name passed in is recorded even
                                        // when the fallback lookup chose the database.
                                        MatchingTerm mTerm = new MatchingTerm(defaultLabel, termId, termstoreName);
                                        if (description != "") mTerm.setDescription(description);
                                        if (termURI != "") mTerm.setTermURI(termURI);
                                        matchingTermsMap.Add(termId.ToString(), mTerm);
                                        i++;
                                    }
                                }
                                else
                                {
                                    // Any other label is a synonym: it is appended to the term's
                                    // existing entry, or a new entry is created with that synonym
                                    // already attached.
                                    if (matchingTermsMap.ContainsKey(termId.ToString()))
                                    {
                                        MatchingTerm mTerm = matchingTermsMap[termId.ToString()];
                                        mTerm.addAltLabel(fixLabel);
                                    }
                                    else
                                    {
                                        MatchingTerm mTerm = new MatchingTerm(defaultLabel, termId, termstoreName);
                                        if (description != "") mTerm.setDescription(description);
                                        if (termURI != "") mTerm.setTermURI(termURI);
                                        mTerm.addAltLabel(fixLabel);
                                        matchingTermsMap.Add(termId.ToString(), mTerm);

                                        // Creating a term from a synonym row also counts toward
                                        // limit.
                                        i++;
                                    }
                                }
                            }
                            conn.Close();
                        }
                        catch (Exception ex)
                        {
                            Logger.log("CalmebexTermStore [GetTermsAndSynonyms] Could not connect (timeout) to database for termstore: " + termstoreName + " Exception: " + ex.ToString());
                        }
                    }
                };

                SPSecurity.RunWithElevatedPrivileges(code);
            }
            // The terms from every database queried are returned together in one list.
            return matchingTermsMap.Values.ToList<MatchingTerm>();
        }

        /// <summary>
        /// Builds a map from each term GUID to a usage figure for terms inside the subtree under
        /// this term, using the same root-and-path matching as GetTerms.
        /// </summary>
        private static Dictionary<Guid, int> getUsedTerms(Term term, int limit)
        {
            List<Guid> subTreeRoots = CalmebexTermStore.getMultiSubtrees(term,
                delegate(List<string> subtreeIds) { });

            string termIdWhere = "";

            int i = 0;
            foreach (System.Guid guid in subTreeRoots)
            {
                if (i > 0)
                {
                    termIdWhere = termIdWhere + " OR ";
                }
                termIdWhere = termIdWhere + "UniqueId = @termId" + i;
                i++;
            }

            // Rows are grouped per term GUID, and freq is the COUNT over the joined rows for that
            // term. Here the path test looks for the root id followed by a backslash anywhere in
            // the path, or for a backslash and the root id anywhere in the path.
            string sql = @"SELECT {0} t.UniqueId, COUNT(t.Id) AS freq FROM dbo.ECMUsedTerms u
JOIN dbo.ECMTerm t ON t.Id = u.TermId
JOIN dbo.ECMTermLabel l ON l.TermId = t.Id
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND EXISTS (SELECT r.Id FROM dbo.ECMTerm r WHERE ({1}) AND (m.Path LIKE '%'+CONVERT(varchar(8), r.Id)+'\%' OR m.Path LIKE '%\'+CONVERT(varchar(8), r.Id)+'%'))
GROUP BY t.UniqueId";

            Dictionary<Guid, int> results = getUsedTerms((where, conn) =>
            {
                // Fills {0} with TOP limit*10 and {1} with the root tests; the where string the
                // worker passes in is not used.
                sql = String.Format(sql, "TOP " + (limit * 10), termIdWhere);
                SqlCommand sqlCommand = new SqlCommand(sql, conn);

                i = 0;
                // The captured outer i is reset and reused to name the @termIdN parameters, in the
                // same order as termIdWhere.
                foreach (System.Guid guid in subTreeRoots)
                {
                    SqlParameter paramTermId = new SqlParameter("@termId" + i, SqlDbType.UniqueIdentifier);
                    paramTermId.Value = guid;
                    sqlCommand.Parameters.Add(paramTermId);
                    i++;
                }

                return sqlCommand;
            }, term.TermStore.Name, limit);

            return results;
        }

        /// <summary>
        /// Usage figures for terms in any of the group's term sets.
        /// </summary>
        private static Dictionary<Guid, int> getUsedTerms(Microsoft.SharePoint.Taxonomy.Group group, int limit)
        {
            string groupWhere = "";

            int i = 0;
            foreach (TermSet termset in group.TermSets)
            {
                if (i > 0)
                {
                    groupWhere = groupWhere + " OR ";
                }
                groupWhere = groupWhere + "UniqueId = @termsetId" + i;
                i++;
            }

            // Membership is limited through the ECMTermSet subquery filled with groupWhere; rows
            // are grouped per term GUID.
            string sql = @"SELECT {0} t.UniqueId, COUNT(t.Id) AS freq FROM dbo.ECMUsedTerms u
JOIN dbo.ECMTerm t ON t.Id = u.TermId
JOIN dbo.ECMTermLabel l ON l.TermId = t.Id
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND m.TermSetId IN (SELECT Id FROM dbo.ECMTermSet WHERE {1} ) 
GROUP BY t.UniqueId";

            Dictionary<Guid, int> results = getUsedTerms((where, conn) =>
            {
                sql = String.Format(sql, "TOP " + (limit * 10), groupWhere);
                SqlCommand sqlCommand = new SqlCommand(sql, conn);

                i = 0;
                // Binds the @termsetIdN values in the order that groupWhere used.
                foreach (TermSet termset in group.TermSets)
                {
                    SqlParameter paramTermSetId = new SqlParameter("@termsetId" + i, SqlDbType.UniqueIdentifier);
                    paramTermSetId.Value = termset.Id;
                    sqlCommand.Parameters.Add(paramTermSetId);
                    i++;
                }

                return sqlCommand;
            }, group.TermStore.Name, limit);

            return results;
        }

        /// <summary>
        /// Usage figures for terms in one term set, matched by its UniqueId.
        /// </summary>
        private static Dictionary<Guid, int> getUsedTerms(TermSet termSet, int limit)
        {
            string sql = @"SELECT {0} t.UniqueId, COUNT(t.Id) AS freq FROM dbo.ECMUsedTerms u
JOIN dbo.ECMTerm t ON t.Id = u.TermId
JOIN dbo.ECMTermLabel l ON l.TermId = t.Id
JOIN dbo.ECMTermSetMembership m ON l.TermId = m.TermId AND m.TermSetId IN (SELECT Id FROM dbo.ECMTermSet WHERE UniqueId = @termsetId)
GROUP BY t.UniqueId";

            Dictionary<Guid, int> results = getUsedTerms((where, conn) =>
            {
                // Only {0} exists here, and it receives TOP limit*10.
                sql = String.Format(sql, "TOP " + (limit * 10));
                SqlCommand sqlCommand = new SqlCommand(sql, conn);

                SqlParameter paramTermSetId = new SqlParameter("@termsetId", SqlDbType.UniqueIdentifier);
                paramTermSetId.Value = termSet.Id;
                sqlCommand.Parameters.Add(paramTermSetId);
                return sqlCommand;
            }, termSet.TermStore.Name, limit);

            return results;
        }

        /// <summary>
        /// Usage figures for every used term in the store's database, without a scope filter.
        /// </summary>
        private static Dictionary<Guid, int> getUsedTerms(TermStore termStore, int limit)
        {
            string sql = @"SELECT {0} t.UniqueId, COUNT(t.Id) AS freq FROM dbo.ECMUsedTerms u
JOIN dbo.ECMTerm t ON t.Id = u.TermId
JOIN dbo.ECMTermLabel l ON l.TermId = t.Id
GROUP BY t.UniqueId";

            Dictionary<Guid, int> results = getUsedTerms((where, conn) =>
            {
                sql = String.Format(sql, "TOP " + (limit * 10));
                SqlCommand sqlCommand = new SqlCommand(sql, conn);

                return sqlCommand;
            }, termStore.Name, limit);

            return results;
        }

        /// <summary>
        /// Queries only the first database found for the name. If none is found it returns an empty
        /// map instead of throwing.
        /// </summary>
        private static Dictionary<Guid, int> getUsedTerms(Func<string, SqlConnection, SqlCommand> command_f, String termstoreName, int limit)
        {
            List<SPDatabase> TermStoreDB = DBTools.getMetadataDatabases(termstoreName);
            if (TermStoreDB.Count == 0) return new Dictionary<Guid, int>();
            SPDatabase db = TermStoreDB.ElementAt(0);
            Dictionary<Guid, int> results = new Dictionary<Guid, int>();

            SPSecurity.CodeToRunElevated code = delegate()
            {
                using (SqlConnection conn = new SqlConnection(db.DatabaseConnectionString))
                {
                    string where = "";
                    // The callback gets an empty where string and builds the full command from its
                    // own captured SQL.
                    SqlCommand sqlCommand = command_f(where, conn);

                    conn.Open();
                    SqlDataReader reader = sqlCommand.ExecuteReader();
                    int i = 0;
                    while (reader.Read() && i < limit)
                    {
                        // Column 0 is the term GUID and column 1 the COUNT value. GROUP BY on the
                        // GUID gives one row per term, so Add meets each key once.
                        Guid termId = (Guid)reader.GetValue(0);
                        int freq = (int)reader.GetValue(1);
                        results.Add(termId, freq);
                    }
                    conn.Close();
                }
            };
            SPSecurity.RunWithElevatedPrivileges(code);

            return results;
        }

        /// <summary>
        /// Returns how many ECMUsedTerms rows refer to this term. It throws ArgumentException if
        /// the store has no database.
        /// </summary>
        public static int getUsageCount(Term term)
        {
            List<SPDatabase> TermStoreDB = DBTools.getMetadataDatabases(term.TermStore.Name);
            if (TermStoreDB.Count == 0) throw new System.ArgumentException(string.Format("No database for termstore '{0}' found.", term.TermStore.Name));
            SPDatabase db = TermStoreDB.ElementAt(0);

            // GROUP BY makes the query return no row at all for a term with no usage rows, so the
            // result then stays 0.
            string sql = @"SELECT COUNT(t.Id) AS freq FROM dbo.ECMUsedTerms u
JOIN dbo.ECMTerm t ON t.Id = u.TermId
WHERE t.UniqueId = @termId
GROUP BY t.UniqueId";

            int result = 0;
            SPSecurity.CodeToRunElevated code = delegate()
            {
                using (SqlConnection conn = new SqlConnection(db.DatabaseConnectionString))
                {
                    sql = String.Format(sql, term.Id);
                    SqlCommand sqlCommand = new SqlCommand(sql, conn);

                    // The term is matched by its GUID through this parameter, which is compared
                    // with ECMTerm.UniqueId.
                    SqlParameter paramTermId = new SqlParameter("@termId", SqlDbType.UniqueIdentifier);
                    paramTermId.Value = term.Id;

                    sqlCommand.Parameters.Add(paramTermId);

                    conn.Open();
                    SqlDataReader reader = sqlCommand.ExecuteReader();
                    // At most one row can come back, because the filter and the grouping are both
                    // on one GUID.
                    if (reader.Read())
                    {
                        int freq = (int)reader.GetValue(0);
                        result = freq;
                    }
                    conn.Close();
                }
            };
            SPSecurity.RunWithElevatedPrivileges(code);

            return result;
        }

        /// <summary>
        /// Get GUIDs of terms for retrieving their multi-subtrees.
        /// </summary>
        public static List<Guid> getMultiSubtrees(List<Term> terms, Action<List<string>> func, Action<Term, List<Guid>> func2)
        {
            // Gathers the subtree GUIDs of several terms, reports each term's list through func2,
            // and returns the union without repeats.
            List<Guid> guids = new List<Guid>();

            // An empty input returns an empty list before terms.ElementAt(0) is read.
            if (terms.Count == 0) return guids;

            // The parent map is built once, from the first term's term set, and reused for every
            // term in the list.
            Dictionary<String, List<String>> multipleParents = getMultiParentsMap(terms.ElementAt(0).TermSet);

            foreach (Term term in terms)
            {
                // func receives the growing visited id list during each term's walk, and func2
                // receives the term with its own subtree GUIDs.
                List<Guid> gList = getMultiSubtrees(term, func, multipleParents);
                func2(term, gList);
                guids.AddRange(gList);
            }

            // Distinct removes GUIDs shared by overlapping subtrees, keeping the first occurrence
            // of each.
            return guids.Distinct().ToList();
        }

        /// <summary>
        /// Returns the ids of the subtree for a given multi parent term.
        /// </summary>
        public static List<Guid> getMultiSubtrees(Term term, Action<List<string>> func)
        {
            // Builds the parent map from the term's own term set, then walks it from this term.
            Dictionary<String, List<String>> multipleParents = getMultiParentsMap(term.TermSet);

            return getMultiSubtrees(term, func, multipleParents);
        }

        /// <summary>
        /// Collects the term and, round by round, every term whose "parent0"-linked ancestry
        /// reaches any term found so far. Ordinary children are not listed here; the path match in
        /// the SQL picks them up.
        /// </summary>
        private static List<Guid> getMultiSubtrees(Term term, Action<List<string>> func, Dictionary<String, List<String>> parentsMap)
        {
            List<Guid> guids = new List<Guid>();

            List<String> allNodeIdsOfSubtree = new List<String>();
            List<String> visitedNodeIdsOfSubtree = new List<String>();

            // The start term is seeded into the working set, the visited list and the result, so
            // it is always returned and is never reported as its own child.
            allNodeIdsOfSubtree.Add(term.Id.ToString());
            visitedNodeIdsOfSubtree.Add(term.Id.ToString());
            guids.Add(term.Id);

            // Each round replaces the working set with the newly found terms, marks them visited,
            // calls func with the full visited list and records their GUIDs. The loop ends when a
            // round finds nothing new, and because a visited term is never found again it always
            // stops.
            do
            {
                allNodeIdsOfSubtree = CalmebexTermStore.getSubtreeRootNodes(allNodeIdsOfSubtree, parentsMap, visitedNodeIdsOfSubtree);
                visitedNodeIdsOfSubtree.AddRange(allNodeIdsOfSubtree);
                func(visitedNodeIdsOfSubtree);
                // Map keys are GUID strings made from Term.Id, so new Guid(x) parses them back.
                guids.AddRange(allNodeIdsOfSubtree.Select(x => new Guid(x)));

            } while (allNodeIdsOfSubtree.Count > 0);

            // A term found twice in one round appears twice in guids, so Distinct is applied
            // before returning.
            return guids.Distinct().ToList();
        }

        /// <summary>
        /// Maps the id of each term carrying the "parent0" custom property to its declared parents
        /// and all of their ancestors, as id strings.
        /// </summary>
        private static Dictionary<String, List<String>> getMultiParentsMap(TermSet termset)
        {
            Dictionary<String, List<String>> map = new Dictionary<String, List<String>>();
            // The false argument asks the Taxonomy API not to trim terms that are marked
            // unavailable for tagging, so those terms are included as well.
            TermCollection ms = termset.GetTermsWithCustomProperty("parent0", false);
            foreach (Term t in ms)
            {
                // The parent GUID strings come from TermTools.getParentGUIDs; each must parse as a
                // Guid.
                String[] parentGUIDs = TermTools.getParentGUIDs(t);
                List<String> parentList = new List<string>();
                // The list is stored in the map before it is filled, so a term whose parents
                // cannot be resolved is still a key, with an empty list.
                map.Add(t.Id.ToString(), parentList);

                foreach (String s in parentGUIDs)
                {
                    // Parents are looked up in the whole term store, so a linked parent may sit
                    // outside this term set.
                    Term term = termset.TermStore.GetTerm(new Guid(s));
                    if (term == null)
                    {
                        continue;
                    }

                    // The chain up to the top-level term is added, so a term linked under Y is
                    // also treated as lying under every ancestor of Y. Example: parent Y with
                    // parent X and no further parent gives the list [Y, X].
                    while (term != null)
                    {
                        parentList.Add(term.Id.ToString());
                        term = term.Parent;
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// For each id in the current working set, returns every multi-parent term whose ancestor
        /// list contains that id and that has not been visited yet.
        /// </summary>
        private static List<String> getSubtreeRootNodes(List<String> termIds, Dictionary<String, List<String>> multipleParents, List<String> visitedIds)
        {
            List<String> list = new List<string>();

            foreach (String guid in termIds)
            {
                foreach (String key in multipleParents.Keys)
                {
                    // Example: if map[M] = [Y, X] and the working set is {X}, M is returned,
                    // provided it is not already in visitedIds.
                    if (multipleParents[key].Contains(guid))
                    {
                        // The visited check spans earlier rounds only. Two ids of this round that
                        // both hit the same key add it twice, and the caller's Distinct later
                        // removes the copy.
                        if (!visitedIds.Contains(key))
                        {
                            list.Add(key);
                        }
                    }
                }
            }
            return list;
        }
    }
}
