/*
 * Pivots a result set for chart printers. sortResults is called with the x-axis variables, each
 * distinct key built from the groupBy variables becomes a column, and consecutive rows sharing an
 * x-axis key collapse into one output row. Keys join node values with '/', and column names are
 * the group keys passed through encodeAsAlphanumeric. createSparqlResultSet builds the output set
 * empty with its variables, and the loop fills it row by row. Query, update and graph rewriting
 * pass their input through.
 */
using Calmebex.ServiceLibrary.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Parsing.Handlers;
using VDS.RDF.Query;
using VDS.RDF.Update;

namespace Calmebex.ServiceLibrary.Rewriters
{
    class GooglePrinterRewriter : SPARQLRewriter
    {
        private string[] mGroupBy;
        private string[] mxAxisVariables;
        private string myAxisVariable;

        public GooglePrinterRewriter(string[] groupBy, string[] xAxisVariables, string yAxisVariable)
        {
            // The leading '?' is stripped, so "?year" and "year" both give year.
            mGroupBy = groupBy.Select(x => x.StartsWith("?") ? x.Substring(1) : x).ToArray();
            mxAxisVariables = xAxisVariables.Select(x => x.StartsWith("?") ? x.Substring(1) : x).ToArray();
            myAxisVariable = yAxisVariable.StartsWith("?") ? yAxisVariable.Substring(1) : yAxisVariable;
        }

        public SparqlResultSet rewrite(SparqlResultSet set)
        {
            var sparqlResultSetExtended = new SparqlResultSetExtended(set);

            sparqlResultSetExtended.sortResults(mxAxisVariables);

            var newYAxisVariables = new List<string>();
            // The first pass collects one column name per group key; the Distinct below removes
            // repeats.
            foreach (SparqlResultExtended res in sparqlResultSetExtended)
            {
                var ys = getValuesFromVariables(mGroupBy, res);
                if (!newYAxisVariables.Contains(ys)) newYAxisVariables.Add(CalmebexTools.encodeAsAlphanumeric(ys));
            }


            var graph = new Graph();




            var allVariables = newYAxisVariables.Distinct().ToList();
            // The x-axis key column comes first, named __xvar__.
            allVariables.Insert(0, "__xvar__");

            var newResultSet = createSparqlResultSet(allVariables.ToArray());

            // An empty input gives a set with only the __xvar__ column and no rows.
            if (set.Results.Count == 0) return newResultSet;

            int counter = 0;
            var row = new VDS.RDF.Query.Algebra.Set();
            row.Add("__xvar__", graph.CreateLiteralNode(getValuesFromVariables(mxAxisVariables, sparqlResultSetExtended.First)));
            row.ID = 0;

            string oldxAxisValues = null;

            // Rows with equal x-axis keys merge only when consecutive: (2020,A,5), (2020,B,7),
            // (2021,A,3) give {2020, A=5, B=7} and {2021, A=3}.
            foreach (SparqlResultExtended res in sparqlResultSetExtended)
            {
                var xAxisValues = getValuesFromVariables(mxAxisVariables, res);
                // A changed key closes the current row, adds it, and opens a new one whose ID is
                // the number of rows added so far.
                if (oldxAxisValues != null && xAxisValues != oldxAxisValues)
                {
                    counter++;

                    newResultSet.Results.Add(row.ToSparqlResult());

                    row = new VDS.RDF.Query.Algebra.Set();
                    row.ID = counter;
                    row.Add("__xvar__", graph.CreateLiteralNode(xAxisValues));

                }
                oldxAxisValues = xAxisValues;


                var ys = getValuesFromVariables(mGroupBy, res);

                var newResult = CalmebexTools.encodeAsAlphanumeric(ys);
                // Only the first y value per group within an x row is kept, and a group absent
                // from an x row leaves that column unbound.
                if (!row.ContainsVariable(newResult))
                {
                    row.Add(newResult, res[myAxisVariable].FirstOrDefault());
                }

            }

            // The loop never adds the last open row, so it is added here.
            newResultSet.Results.Add(row.ToSparqlResult());


            return newResultSet;
        }



        /// <summary>
        /// Joins the first node of each variable with '/': URIs contribute their guessed local
        /// name, and literals their value; [2020, uri#A] gives "2020/A". Other node kinds and
        /// unbound variables are skipped, and if none match, the key is "".
        /// </summary>
        private static string getValuesFromVariables(string[] axis, SparqlResultExtended r)
        {
            var xs = "";
            foreach (var ax in axis)
            {
                var vx = r[ax].FirstOrDefault();
                if (vx is IUriNode)
                {
                    xs += "/" + CalmebexTools.guessLocalName(((IUriNode)vx).Uri);
                }
                else if (vx is LiteralNode)
                {
                    xs += "/" + ((ILiteralNode)vx).Value;
                }
            }
            return xs.Length == 0 ? xs : xs.Substring(1); //remove /
        }

        /// <summary>
        /// Builds an empty result set whose variables are the given names, in order, by parsing a
        /// SPARQL XML results document that has only a head.
        /// </summary>
        private static SparqlResultSet createSparqlResultSet(string[] yAxisVariables)
        {

            var xmlResults = "";
            foreach (var result in yAxisVariables)
            {
                xmlResults += "<variable name=\"" + result + "\"/>";
            }

            //as fast as dirty for the moment
            var newResultSet = new SparqlResultSet();
            ISparqlResultsHandler handler = new ResultSetHandler(newResultSet);
            var parser = new SparqlXmlParser();
            parser.Load(handler, new System.IO.StringReader(@"<?xml version=""1.0""?>
<sparql xmlns=""http://www.w3.org/2005/sparql-results#"">

  <head>
   " + xmlResults + @"
  </head>
  <results>
</results>
</sparql>"));

            return newResultSet;
        }


        /// <summary>
        /// Queries, update commands and graphs pass through unchanged; only result sets are
        /// rewritten.
        /// </summary>
        public SparqlQuery rewrite(SparqlQuery query)
        {
            return query;
        }

        public string rewrite(SparqlUpdateCommand command)
        {
            return command.ToString();
        }

        public IGraph rewrite(IGraph g)
        {
            return g;
        }
    }
}
