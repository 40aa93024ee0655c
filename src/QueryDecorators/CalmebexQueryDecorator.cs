/*
 * Base for classes that turn chosen cells of a SPARQL result set into lists of DataRow. The
 * constructor takes a map from variable name to a decoration option. The public decorate walks
 * each result and variable and hands each cell of a mapped variable to the subclass's protected
 * decorate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VDS.RDF;
using VDS.RDF.Query;

namespace Calmebex.ServiceLibrary.QueryDecorators
{
    public abstract class CalmebexQueryDecorator
    {
        protected Dictionary<string, string> mVariablesToDecorate;   // variable, decorateOption
        public CalmebexQueryDecorator(Dictionary<string, string> variablesToDecorate)
        {
            mVariablesToDecorate = variablesToDecorate;
        }


        public bool isDecoratedVariable(string var)
        {
            return mVariablesToDecorate.ContainsKey(var);
        }

        public List<DataRow>[,] decorate(SparqlResultSet resultSet, Dictionary<string, string> options)
        {
            int rows = resultSet.Count;
            // One column for each of resultSet.Variables, whatever the first result binds; results
            // are indexed by their position there.
            int cols = (rows > 0) ? resultSet.Variables.Count() : 0;
            // Cells of unmapped variables stay null. With 3 results and variables a and b, where
            // only b is mapped, the grid is 3 by 2 and column 0 is all null; an empty result set
            // gives a 0 by 0 grid.
            List<DataRow>[,] result = new List<DataRow>[rows, cols];


            int rowNr = 0;
            foreach(SparqlResult sr in resultSet) {
                int colNr = 0;
                foreach (string var in resultSet.Variables)
                {
                    if (mVariablesToDecorate.ContainsKey(var))
                    {
                        INode n = sr[var];
                        result[rowNr, colNr] = decorate(var, n, options);
                    }
                    colNr++;
                }
                rowNr++;
            }
            return result;
        }

        protected abstract List<DataRow> decorate(string var, INode n, Dictionary<string, String> options);
    }
}
