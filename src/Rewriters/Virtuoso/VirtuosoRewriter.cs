/*
 * Rewrites SPARQL queries, update commands, result sets and graphs so that boolean literals use
 * the store's own boolean datatype URI on the way in and xsd:boolean on the way out. Queries and
 * updates pass through rewriteTriplePatterns, which walks a graph pattern and its children in
 * place. It rebuilds literal objects with rewriteLiteral and filters with rewriteFilter, whose
 * expression trees rewriteExpression rebuilds bottom-up. Result sets go the other way: store-typed
 * booleans become lower-case xsd:boolean literals in a new set. Outgoing graphs are copied with
 * every xsd:boolean object re-typed, and _nodeCreator only mints the literal nodes used in
 * patterns and filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using VDS.RDF;
using VDS.RDF.Nodes;
using VDS.RDF.Parsing;
using VDS.RDF.Parsing.Handlers;
using VDS.RDF.Query;
using VDS.RDF.Query.Algebra;
using VDS.RDF.Query.Expressions;
using VDS.RDF.Query.Expressions.Arithmetic;
using VDS.RDF.Query.Expressions.Comparison;
using VDS.RDF.Query.Expressions.Conditional;
using VDS.RDF.Query.Expressions.Primary;
using VDS.RDF.Query.Filters;
using VDS.RDF.Query.Patterns;
using VDS.RDF.Update;
using VDS.RDF.Update.Commands;

namespace Calmebex.ServiceLibrary.Rewriters.Virtuoso
{
    /// <summary>
    /// A SPARQL Rewriter that rewrites parts of SPARQL Expressions into equivalents to make them work with Virtuoso
    /// </summary>
    public class VirtuosoRewriter : SPARQLRewriter
    {
        /// <summary>
        /// Datatype URI the store uses for booleans; it is matched by exact AbsoluteUri string
        /// equality, so the text must agree character for character.
        /// </summary>
        public const string BOOLEAN_URI_FOR_VIRT = "http://vendor.example/types/boolean";
        /// <summary>
        /// Scratch graph used only through CreateLiteralNode; no triple is ever asserted into it.
        /// </summary>
        private IGraph _nodeCreator;  
        
        public VirtuosoRewriter()
        {
            _nodeCreator = new VDS.RDF.Graph();
        }

        #region SPARQLRewriter Members

        /// <summary>
        /// The root pattern is changed in place, so the returned query is the same object that was
        /// passed in.
        /// </summary>
        SparqlQuery SPARQLRewriter.rewrite(SparqlQuery query)
        {
            GraphPattern p = query.RootGraphPattern;
            // DESCRIBE <iri> without WHERE has no pattern to rewrite.
            if (p != null) rewriteTriplePatterns(p);
            return query;
        }

        /// <summary>
        /// Builds a new result set rather than editing the input, converting each store-typed
        /// boolean back to xsd:boolean.
        /// </summary>
        SparqlResultSet SPARQLRewriter.rewrite(SparqlResultSet set)
        {
            // An ASK answer has no bindings to rewrite.
            if (set.ResultsType == SparqlResultsType.Boolean) return set;
            // Create the XML
            String variableText = "";
            // Each variable becomes one variable element, so parsing the stub document below gives
            // newSet the same variables in the same order and no rows.
            foreach (String v in set.Variables)
            {
                variableText += "<variable name=\"" + v + "\"/>";
            }
            SparqlResultSet newSet = new SparqlResultSet();
            ISparqlResultsHandler handler = new ResultSetHandler(newSet);
            SparqlXmlParser parser = new SparqlXmlParser();
            // Parsing this empty results document only seeds newSet's head; the rows are appended
            // directly to newSet.Results in the loop below.
            parser.Load(handler, new StringReader("<?xml version=\"1.0\"?>\r\n<sparql xmlns=\"http://www.w3.org/2005/sparql-results#\">\r\n\r\n  <head>\r\n   " + variableText + "\r\n  </head>\r\n  <results>\r\n</results>\r\n</sparql>"));

            // Used only to create the converted literal nodes.
            IGraph g = new VDS.RDF.Graph();
            int num = 0;
            foreach (SparqlResult r in set.Results)
            {
                Set s = new Set();
                // Rows get consecutive IDs 0, 1, 2 and so on in input order.
                s.ID = num;
                num++;

                // Rewrite the set
                foreach (String v in set.Variables)
                {
                    INode value = r[v];
                    if (value is ILiteralNode)
                    {
                        ILiteralNode literalValue = (ILiteralNode) value;
                        // Example: "True" typed with the store's boolean URI becomes
                        // "true"^^xsd:boolean through ToLower; URIs, blank nodes and all other
                        // literals are added unchanged.
                        if (literalValue.DataType != null && literalValue.DataType.AbsoluteUri.Equals(BOOLEAN_URI_FOR_VIRT))
                        {
                            value = g.CreateLiteralNode(literalValue.Value.ToLower(), new Uri(XmlSpecsHelper.XmlSchemaDataTypeBoolean));
                        }
                    }
                    s.Add(v, value);
                }
                newSet.Results.Add(s.ToSparqlResult());

            }
            
            return newSet;
        }

        /// <summary>
        /// Copies every triple into a new graph, so the input graph is left as it was.
        /// </summary>
        IGraph SPARQLRewriter.rewrite(IGraph g)
        {
            IGraph returnGraph = new VDS.RDF.Graph();
            BaseTripleCollection triples = g.Triples;
            foreach (Triple t in triples)
            {
                Triple newTriple = t;
                if (t.Object is ILiteralNode && ((ILiteralNode)t.Object).DataType != null && ((ILiteralNode)t.Object).DataType.AbsoluteUri.Equals(XmlSpecsHelper.XmlSchemaDataTypeBoolean))
                {
                    // An xsd:boolean literal object is re-typed with the store's boolean datatype;
                    // every other triple is copied as it is.
                    var valuedNode = t.Object.AsValuedNode();
                    // The literal's value is read as a bool, so the new object is always the
                    // lexical form "true" or "false".
                    bool b = valuedNode.AsBoolean();

                    ILiteralNode literalNode = returnGraph.CreateLiteralNode(b ? "true" : "false", new Uri(BOOLEAN_URI_FOR_VIRT));

                    // Subject and predicate are kept; only the object is swapped.
                    newTriple = new Triple(t.Subject, t.Predicate, literalNode);
                }
                returnGraph.Assert(newTriple);
            }
            return returnGraph;
        }

        #endregion

        #region Private utility functions

        /// <summary>
        /// Each plain TriplePattern is rebuilt with its object passed through rewriteLiteral, and
        /// each FilterPattern is replaced by the result of rewriteFilter; other entry kinds stay as
        /// they are, and child patterns are handled recursively afterwards.
        /// </summary>
        private void rewriteTriplePatterns(GraphPattern p)
        {
            List<ITriplePattern> tpl = p.TriplePatterns;
            for (int i = 0; i < tpl.Count; i++)
            {
                if (tpl[i] is TriplePattern)
                {
                    TriplePattern tp = (TriplePattern)(tpl[i]);
                    PatternItem literal = rewriteLiteral(tp.Object);
                    tp = new TriplePattern(tp.Subject, tp.Predicate, literal);

                    // Removing and then inserting at i keeps the list length, so the loop bound
                    // and the positions of later entries do not shift.
                    p.TriplePatterns.RemoveAt(i);
                    p.TriplePatterns.Insert(i, tp);
                }
                else if (tpl[i] is FilterPattern)
                {
                    FilterPattern fp = (FilterPattern) (tpl[i]);
                    fp = rewriteFilter(fp);

                    p.TriplePatterns.RemoveAt(i);
                    p.TriplePatterns.Insert(i, fp);
                }
            }
            foreach (GraphPattern gp in p.ChildGraphPatterns)
            {
                rewriteTriplePatterns(gp);
            }
        }

        /// <summary>
        /// Only a fixed node that is an xsd:boolean literal is replaced; variables, URIs and any
        /// other literal come back as the same object.
        /// </summary>
        private PatternItem rewriteLiteral(PatternItem patternItem)
        {
            if (patternItem is NodeMatchPattern)
            {
                NodeMatchPattern n = (NodeMatchPattern) patternItem;
                // The test is on the concrete LiteralNode class, so a literal node of another
                // class is left unchanged.
                if (n.Node is LiteralNode)
                {
                    LiteralNode literalNode = (LiteralNode) n.Node;
                    if (literalNode.DataType != null && literalNode.DataType.AbsoluteUri.Equals(XmlSpecsHelper.XmlSchemaDataTypeBoolean))
                    {
                        // An xsd:boolean literal in a triple pattern is replaced by its value in
                        // the store's datatype.
                        return new NodeMatchPattern(_nodeCreator.CreateLiteralNode(literalNode.AsValuedNode().AsBoolean() ? "true" : "false", new Uri(BOOLEAN_URI_FOR_VIRT)));
                    }
                }
            }
            return patternItem;
        }

        /// <summary>
        /// The expression is always rewritten, but only a UnaryExpressionFilter is rebuilt around
        /// it; for any other filter kind the original pattern is returned.
        /// </summary>
        private FilterPattern rewriteFilter(FilterPattern filterPattern)
        {
            ISparqlFilter oldFilter = filterPattern.Filter;
            ISparqlExpression expr = rewriteExpression(oldFilter.Expression);
            
            if (oldFilter is UnaryExpressionFilter)
            {
                ISparqlFilter newFilter = new UnaryExpressionFilter(expr);

                return new FilterPattern(newFilter);
            }

            return filterPattern;
        }

        /// <summary>
        /// Variables come back unchanged, boolean constants become store-typed literals and other
        /// constants are kept; any other node has its arguments rewritten first and is then rebuilt
        /// from its functor.
        /// </summary>
        private ISparqlExpression rewriteExpression(ISparqlExpression expression)
        {
            if (expression is VariableTerm)
            {
                return expression;
            }
            if (expression is ConstantTerm)
            {
                ConstantTerm term = (ConstantTerm) expression;
                // A constant does not depend on a solution, so its node is read directly.
                IValuedNode literalValue = term.Node;

                // Example: the constant true becomes the literal "true" with the store's boolean
                // datatype; numbers, strings and other constants return as the same expression.
                if (literalValue is BooleanNode)
                {
                    bool b = ((BooleanNode) literalValue).AsBoolean();

                    ILiteralNode literalNode = _nodeCreator.CreateLiteralNode(b ? "true" : "false", new Uri(BOOLEAN_URI_FOR_VIRT));
                    return new ConstantTerm(literalNode);
                }
                else
                {
                    return expression;
                }
            }
            
            // Recursing into arguments first reaches nested constants, such as the true in (?a =
            // true) && ?b.
            List<ISparqlExpression> argsRewrite = new List<ISparqlExpression>();
            foreach (ISparqlExpression arg in expression.Arguments)
            {
                argsRewrite.Add(rewriteExpression(arg));
            }

            // Operators are matched by functor text and rebuilt from the rewritten arguments,
            // using the first two for binary operators and the first for unary ones.
            if (expression.Functor.Equals("="))
            {
                return new EqualsExpression(argsRewrite[0], argsRewrite[1]);
            }
            else if (expression.Functor.Equals(">"))
            {
                return new GreaterThanExpression(argsRewrite[0], argsRewrite[1]);
            }
            else if (expression.Functor.Equals(">="))
            {
                return new GreaterThanOrEqualToExpression(argsRewrite[0], argsRewrite[1]);
            }
            else if (expression.Functor.Equals("<"))
            {
                return new LessThanExpression(argsRewrite[0], argsRewrite[1]);
            }
            else if (expression.Functor.Equals("<="))
            {
                return new LessThanOrEqualToExpression(argsRewrite[0], argsRewrite[1]);
            }
            else if (expression.Functor.Equals("!="))
            {
                return new NotEqualsExpression(argsRewrite[0], argsRewrite[1]);
            }
            else if (expression.Functor.Equals("&&"))
            {
                return new AndExpression(argsRewrite[0], argsRewrite[1]);
            }
            else if (expression.Functor.Equals("||"))
            {
                return new OrExpression(argsRewrite[0], argsRewrite[1]);
            }
            else if (expression.Functor.Equals("!"))
            {
                return new NotExpression(argsRewrite[0]);
            }
            else if (expression.Functor.Equals("+"))
            {
                return new AdditionExpression(argsRewrite[0], argsRewrite[1]);
            }
            else if (expression.Functor.Equals("-") && expression.Type.Equals(SparqlExpressionType.BinaryOperator))
            {
                return new SubtractionExpression(argsRewrite[0], argsRewrite[1]);
            }
            else if (expression.Functor.Equals("*"))
            {
                return new MultiplicationExpression(argsRewrite[0], argsRewrite[1]);
            }
            else if (expression.Functor.Equals("/"))
            {
                return new DivisionExpression(argsRewrite[0], argsRewrite[1]);
            }
            else if (expression.Functor.Equals("-") && expression.Type.Equals(SparqlExpressionType.UnaryOperator))
            {
                return new MinusExpression(argsRewrite[0]);
            }

            // The factories are consulted only to find a namespace for a functor that is not one
            // of the operators above.
            XPathFunctionFactory xPathFactory = new XPathFunctionFactory();
            ArqFunctionFactory arqFactory = new ArqFunctionFactory();
            SparqlBuiltInFunctionFactory builtinFactory = new SparqlBuiltInFunctionFactory();
            LeviathanFunctionFactory levFactory = new LeviathanFunctionFactory();

            String functor = expression.Functor;
            String newURL = functor;
            // SPARQL keywords get the SPARQL namespace; otherwise each factory is checked in turn
            // and the first whose list holds the functor wins, and with no match the functor
            // itself is used as the URI.
            if (SparqlSpecsHelper.FunctionKeywords.Contains(functor) || SparqlSpecsHelper.AggregateFunctionKeywords.Contains(functor) || SparqlSpecsHelper.AggregateKeywords.Contains(functor))
            {
                newURL = "http://www.w3.org/ns/sparql#" + functor;
            }
            else if (xPathFactory.AvailableExtensionAggregates.Contains(new Uri("http://www.w3.org/2005/xpath-functions#" + functor)))
            {
                newURL = "http://www.w3.org/2005/xpath-functions#" + functor;
            }
            else if (arqFactory.AvailableExtensionAggregates.Contains(new Uri("http://jena.hpl.hp.com/ARQ/function#" + functor)))
            {
                newURL = "http://jena.hpl.hp.com/ARQ/function#" + functor;
            }
            else if (builtinFactory.AvailableExtensionAggregates.Contains(new Uri("http://www.w3.org/ns/sparql#" + functor)))
            {
                newURL = "http://www.w3.org/ns/sparql#" + functor;
            }
            else if (levFactory.AvailableExtensionAggregates.Contains(new Uri("http://www.dotnetrdf.org/leviathan#" + functor)))
            {
                newURL = "http://www.dotnetrdf.org/leviathan#" + functor;
            }
            // If no namespace matched and the functor is not an absolute URI, the Uri constructor
            // throws.
            return SparqlExpressionFactory.CreateExpression(new Uri(newURL), argsRewrite, true);
        }

        /// <summary>
        /// Rewrites the command's patterns in place and returns its text; other command types are
        /// returned as their plain ToString.
        /// </summary>
        string SPARQLRewriter.rewrite(SparqlUpdateCommand command)
        {
            string returnString = command.ToString();
            if (command is InsertCommand)
            {
                InsertCommand insert = (InsertCommand) command;
                rewriteTriplePatterns(insert.InsertPattern);
                rewriteTriplePatterns(insert.WherePattern);
                // Called again after the rewrite so that the text carries the new literals.
                returnString = command.ToString();
            }
            else if (command is InsertDataCommand)
            {
                InsertDataCommand insert = (InsertDataCommand) command;
                rewriteTriplePatterns(insert.DataPattern);
                // INSERT DATA and DELETE DATA are re-emitted in the INSERT INTO or DELETE FROM
                // form rather than through ToString, one for each GRAPH block, using the
                // rewritten triples.
                returnString = joinDataCommands("INSERT", "INTO", insert.DataPattern);

            }
            else if (command is DeleteCommand)
            {
                DeleteCommand delete = (DeleteCommand) command;
                rewriteTriplePatterns(delete.DeletePattern);
                rewriteTriplePatterns(delete.WherePattern);
                returnString = command.ToString();
            }
            else if (command is DeleteDataCommand)
            {
                DeleteDataCommand delete = (DeleteDataCommand) command;
                rewriteTriplePatterns(delete.DataPattern);
                returnString = joinDataCommands("DELETE", "FROM", delete.DataPattern);

            }
            else if (command is ModifyCommand)
            {
                ModifyCommand modify = (ModifyCommand) command;
                rewriteTriplePatterns(modify.InsertPattern);
                rewriteTriplePatterns(modify.DeletePattern);
                rewriteTriplePatterns(modify.WherePattern);
                returnString = command.ToString();
            }
            return returnString;
        }

        /// <summary>
        /// The pattern's own triples go to its GRAPH (verb preposition &lt;g&gt; { ... }), or keep
        /// the standard DATA form for the default graph; each nested GRAPH block follows on its
        /// own line.
        /// </summary>
        private static string joinDataCommands(string verb, string preposition, GraphPattern p)
        {
            // Example: a pattern with no graph holding two triples and one child GRAPH <g> with
            // one triple gives "INSERT DATA { … }" and "INSERT INTO <g> { … }" on two lines; a
            // default-graph pattern with no triples adds no line.
            List<string> commands = new List<string>();
            if (p.GraphSpecifier != null)
                commands.Add(verb + " " + preposition + " <" + p.GraphSpecifier.Value + "> { " + joinTriples(p.TriplePatterns) + " }");
            else if (p.TriplePatterns.Count > 0)
                commands.Add(verb + " DATA { " + joinTriples(p.TriplePatterns) + " }");
            foreach (GraphPattern child in p.ChildGraphPatterns)
                commands.Add(joinDataCommands(verb, preposition, child));
            return string.Join("\n", commands);
        }

        /// <summary>
        /// Each pattern is written by its ToString followed by " . ", so two triples give "t1 . t2
        /// . ".
        /// </summary>
        private static string joinTriples(List<ITriplePattern> triples)
        {
            string returnString = "";
            foreach (TriplePattern tp in triples)
            {
                returnString += tp + " . ";
            }
            return returnString;
        }

        #endregion
    }
}
