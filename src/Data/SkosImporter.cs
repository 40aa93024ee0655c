#region Using Directives

using System;
using System.Collections.Generic;

using System.Linq;


using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

using VDS.RDF;

using Calmebex.ServiceLibrary.Tools;

#endregion

namespace Calmebex.ServiceLibrary.Data
{
    /// <summary>
    /// Importer class for SKOS files.
    /// </summary>
    public class SkosImporter : TermImporter
    {
        /// <summary>
        /// Maps a property to itself plus every property reachable from it through
        /// rdfs:subPropertyOf. It is filled on the first lookup of a property and replayed on later
        /// lookups, so the graph is walked only once per property for this importer instance.
        /// </summary>
        private Dictionary<IUriNode, HashSet<IUriNode>> subPropertyCache = new Dictionary<IUriNode, HashSet<IUriNode>>();

        /// <summary>
        /// Creates a new SkosImporter that imports terms into the given group.
        /// </summary>
        /// <param name="termStore">The term store that contains the target group.</param>
        /// <param name="group">The target group.</param>
        public SkosImporter(TermStore termStore, Microsoft.SharePoint.Taxonomy.Group group)
            : base(termStore.Name, group.Name)
        {
        }

        /// <summary>
        /// Creates a new SkosImporter that imports terms into the given group.
        /// </summary>
        /// <param name="termStoreName">The name of the term store that contains the target group.</param>
        /// <param name="groupName">The name of the target group.</param>
        public SkosImporter(String termStoreName, String groupName)
            : base(termStoreName, groupName)
        {
        }

        /// <summary>
        /// Creates a new SkosImporter that imports terms into the given group.
        /// </summary>
        /// <param name="termStore">The GUID of the term store that contains the target group.</param>
        /// <param name="group">The GUID of the target group.</param>
        public SkosImporter(Guid termStore, Guid group)
            : base(termStore, group)
        {
        }

        /// <summary>
        /// Reads the SKOS term hierarchy from the given graph.
        /// </summary>
        /// <param name="g">The graph to read the terms from.</param>
        /// <returns>The root nodes of the term structure in the graph. Each returned TermNode contains the full sub-hierarchy.</returns>
        public override IEnumerable<TermNode> readTermHierarchy(Graph g, out int numOfConcepts)
        {
            Logger.log("Reading SKOS file...");
            HashSet<String> rootNodeUris = new HashSet<String>();
            Dictionary<String, List<TermNode>> childrenByParent = new Dictionary<String, List<TermNode>>();
            Dictionary<String, List<TermNode>> parentsByChild = new Dictionary<String, List<TermNode>>();
            Dictionary<String, TermNode> allTermNodes = new Dictionary<String, TermNode>();

            /* SKOS provides several ways to build a term hierarchy:
             * 1) X broader(skos:broader, broaderGeneric, BT1, BT2...) Y: X is broader than Y.
             *    If provided, this relation is preferred for a hierarchy, since it is 
             *    transitive.
             *    See http://www.w3.org/TR/skos-reference/#semantic-relations
             * 2) X narrower(skos:narrower, narrowerGeneric, NT1, NT2...) Y: X is narrrower than Y.
             *    See http://www.w3.org/TR/skos-reference/#semantic-relations
             * 3) X member(skos:member) Y: X is member of group Y. There are no restrictions where
             *    X and Y are concepts or concept groups.
             *    See http://www.w3.org/TR/skos-reference/#collections
             * 4) X inScheme(skos:inScheme) Y: X is part of term set Y. Once the term set possesses a 
             *    unambiguous root node, the hierarchy can be built by means of this relation.
             *    For example, Y could denote a technical dictionary that defines top-level terms
             *    "technical terms" that serve as parents of more concrete technical terms. A technical 
             *    dictionary itself is not concept, but still stored as resource in the graph and has
             *    a name and a language identifier (consequently, one dictionary should not introduce
             *    terms from other languages than the identifier says).
             *    See http://www.w3.org/TR/skos-reference/#schemes
             * 5) X hasTopConcept(skos:hasTopConcept) Y: X is a term set, Y a top concept. Introduces
             *    top concepts that are different to their parent. Every top concept should also be
             *    stated in a topConceptOf relation.
             * 6) Y topConceptOf(skos:topConceptOf) X: X is a term set, Y is a top concept. See also 5,
             *    this property is the inverted version (i.e., equivalent) to hasTopConcept.
            */

            // Fetch all direct(!) narrower, member, and broader relations, including their sub-properties.
            // Concepts that appear in skos:inScheme, skos:topConceptOf, or skos:hasTopConcept relations
            // are added as pseudo-root nodes without children.
            Dictionary<INode, List<INode>> superSubPairs = getNarrowerTermPairs(g);

            // Nodes are keyed by URI string, so the same concept reached through different
            // relations shares one TermNode.
            TermNode node;
            TermNode relatedParent;
            foreach (INode concept in superSubPairs.Keys)
            {
                if (!allTermNodes.ContainsKey(getUri(concept)))
                {
                    node = new TermNode { ConceptURI = concept };
                    allTermNodes.Add(getUri(concept), node);
                }
                else
                {
                    node = allTermNodes[getUri(concept)];
                }

                // A null entry means a pseudo-root from a scheme or top-concept relation. It
                // becomes a root candidate with no children.
                if (superSubPairs[concept] == null)
                {
                    // no child
                    rootNodeUris.Add(getUri(concept));
                }
                else
                {
                    foreach (INode child in superSubPairs[concept])
                    {
                        if (!allTermNodes.ContainsKey(getUri(child)))
                        {
                            relatedParent = new TermNode { ConceptURI = child };
                            allTermNodes.Add(getUri(child), relatedParent);
                        }
                        else
                        {
                            relatedParent = allTermNodes[getUri(child)];
                        }

                        // A concept is registered as a root candidate the first time it is seen
                        // with a child. The removal loop below drops it again if it has a parent
                        // anywhere.
                        if (!childrenByParent.ContainsKey(getUri(concept)))
                        {
                            childrenByParent.Add(getUri(concept), new List<TermNode>());
                            rootNodeUris.Add(getUri(concept));
                        }
                        // The membership checks keep a parent-child pair unique when several
                        // relations, such as narrower and broader, state the same link.
                        if (!childrenByParent[getUri(concept)].Contains(relatedParent))
                        {
                            childrenByParent[getUri(concept)].Add(relatedParent);
                        }

                        if (!parentsByChild.ContainsKey(getUri(child)))
                        {
                            parentsByChild.Add(getUri(child), new List<TermNode>());
                        }
                        if (!parentsByChild[getUri(child)].Contains(node))
                        {
                            parentsByChild[getUri(child)].Add(node);
                        }
                    }
                }
            }

            // remove all roots for which a parent link exists
            foreach (String concept in parentsByChild.Keys)
            {
                // After this loop, the roots are the candidates that never appear as a child. A
                // concept that is both a child and a scheme member is therefore nested under its
                // parent and does not appear as a top-level term.
                rootNodeUris.Remove(concept);
            }

            // no root nodes left? use the top concepts
            if (rootNodeUris.Count == 0 && allTermNodes.Count > 0)
            {
                // Get top concepts, i.e., special kind of root nodes
                rootNodeUris = getTopConcepts(g, allTermNodes);
            }

            /* Now, all concepts have been read. The number of concepts returned by this method 
             * will differ from the number of imported concepts, since existing concepts receive
             * new terms from different languages without being newly added/imported.
             */
            numOfConcepts = allTermNodes.Values.Count;

            /* The SKOS vocabulary is wide, and a concept may be described using 
             * any combination of its constructs. So, we need to ask the full range of possible
             * properties for their appearance. However, there are certain required and recommended
             * combinations that should be used.
             * 
             * T1) Concept labels
             *   1 skos:prefLabel (recommended): The preferred label.
             *   2 http://www.w3.org/2000/01/rdf-schema#label: Alternative for preferred label.
             *     For example, if the SKOS document uses thesaurXus' namespace, we need to take the
             *     rdfs:label property to establish interoperability for preferred labels.
             *   3 skos:altLabel: Synonym.
             *     Note that the same string could be used for a lexical and a synonymous term. However, they
             *     should better be separated using one qualified relation. 
             *    
             * T2) Scope note
             *   1 skos:scopeNote.
             *   
             * T3) Term set
             *   1 skos:inScheme (recommended): Mapping of terms to term sets. However, terms that do not
             *     appear as subjects in this triple pattern also belong to a term set(see section 7.1.1
             *     of the specification).
             *   2 skos:topConceptOf: Mapping of term sets to their root topics.
             *   3 skos:hasTopConcept: Same as 2, but inverted.
            */

            /*
             * Two types of labels are recognized: SKOS labels and SKOSXL (eXtended Labels)
             * See http://www.w3.org/TR/2008/WD-skos-reference-20080829/skos.html#S8.1 for details
             */

            int roots = 0;
            // Every node is enriched, including children that never appeared as a key of
            // superSubPairs. getRelated needs the complete node map, which is why it runs only
            // after the hierarchy pass.
            foreach (TermNode n in allTermNodes.Values)
            {
                Logger.log("Reading data for SKOS concept " + (++roots) + "/" + numOfConcepts + " " + n.ConceptURI + "...");
                getLabels(g, n);
                getSchema(g, n);
                getRelated(g, n, allTermNodes);
                getDescriptions(g, n);
                getSharePointData(g, n);
                getTaggingRule(g, n);
            }

            // finally, build term node hierarchy and return it
            IEnumerable<TermNode> rootNodes = buildTreeFromNodes(rootNodeUris, allTermNodes, childrenByParent);
            return rootNodes;
        }

        /// <summary>
        /// Adds a child under a parent and creates the parent's list on first use. A triple stated
        /// twice, or reached through two sub-properties, adds the child only once.
        /// </summary>
        private void addSuperSub(Dictionary<INode, List<INode>> superSubs, INode super, INode sub)
        {
            List<INode> subs;
            if (superSubs.ContainsKey(super))
            {
                subs = superSubs[super];
            }
            else
            {
                subs = new List<INode>();
                superSubs[super] = subs;
            }
            if (!subs.Contains(sub))
            {
                subs.Add(sub);
            }
        }

        /// <summary>
        /// Returns a map from each parent to its direct children. A null value marks a concept that
        /// is known only from a scheme or top-concept relation and has no children of its own.
        /// </summary>
        private Dictionary<INode, List<INode>> getNarrowerTermPairs(Graph g)
        {
            Dictionary<INode, List<INode>> superSubs = new Dictionary<INode, List<INode>>();

            /* If we have an RDFS reasoner, we get the subproperties of member, narrower, 
             * broader, and all scheme-related properties for free.
             * Otherwise, we have to check all sub properties ourselves.
             */

            // A B: A narrower B
            forAllSubProperties(
                g, SkosVocabulary.narrower,
                (IUriNode property) => forAllSubjectObjects(g, property, (INode super, INode sub) => addSuperSub(superSubs, super, sub))
            );

            /* In a proper OWL reasoning environment, all instances of topConceptOf(i.e., A topConceptOf B) will be 
             * infered from hasTopConcept(i.e., B hasTopConcept A) and vice versa. This is
             * because, according to SKOS, hasTopConcept is the inverse of topConceptOf(that should 
             * be declared in SKOS.OWL as an OWL:inverseOf, though not (yet) declared as such). However, we just use 
             * the booth of these properties to make it owrk without OWL reasoner.
             */

            // A B: A member B
            // B A: B broader A
            forAllSubProperties(
                g, SkosVocabulary.member,
                 (IUriNode property) => forAllSubjectObjects(g, property, (INode super, INode sub) => addSuperSub(superSubs, super, sub))
            );
            // The lambda names its parameters (sub, super) so that "X broader Y" is stored as Y
            // being the parent of X, the same direction as narrower and member.
            forAllSubProperties(
                g, SkosVocabulary.broader,
                 (IUriNode property) => forAllSubjectObjects(g, property, (INode sub, INode super) => addSuperSub(superSubs, super, sub))
            );

            // A B: B topConceptOf A, or A hasTopConcept B
            HashSet<INode> addtlRoots = new HashSet<INode>();
            // Just add concepts in scheme, this is enough in most cases...
            forAllSubProperties(
                g, SkosVocabulary.inScheme,
                (IUriNode schemeProperty) => forAllSubjectObjects(g, schemeProperty, (INode concept, INode schema) => addtlRoots.Add(concept))
                );
            // ... but top concepts can be explicit, too:
            forAllSubProperties(
                g, SkosVocabulary.topConceptOf,
                (IUriNode topConceptProperty) => forAllSubjectObjects(g, topConceptProperty, (INode concept, INode schema) => addtlRoots.Add(concept))
                );
            forAllSubProperties(
                g, SkosVocabulary.hasTopConcept,
                (IUriNode topConceptProperty) => forAllSubjectObjects(g, topConceptProperty, (INode schema, INode concept) => addtlRoots.Add(concept))
                );

            // Now, add all additional pseudo-root nodes
            foreach (INode root in addtlRoots)
            {
                // A concept that already has children keeps its list. The null marker is only used
                // for concepts that have no entry yet.
                if (!superSubs.ContainsKey(root))
                {
                    superSubs.Add(root, null);
                }
            }

            return superSubs;
        }

        /// <summary>
        /// This fallback is reached only when every root candidate also has a parent, for example
        /// when A is narrower than B and B is narrower than A. Only explicitly declared top
        /// concepts are returned. The second parameter is not read.
        /// </summary>
        private HashSet<String> getTopConcepts(Graph g, Dictionary<String, TermNode> allTermNodesrootNodes)
        {
            // We do not use a reasoner here, so there won't be any relations between top concepts and parent set
            HashSet<String> rootNodes = new HashSet<String>();
            // Get explicitly declared top concepts
            forAllSubProperties(
                g, SkosVocabulary.topConceptOf,
                (IUriNode property) => forAllSubjectObjects(g, property, (INode concept, INode schema) => rootNodes.Add(getUri(concept)))
            );
            forAllSubProperties(
                g, SkosVocabulary.hasTopConcept,
                (IUriNode property) => forAllSubjectObjects(g, property, (INode schema, INode concept) => rootNodes.Add(getUri(concept)))
            );
            return rootNodes;
        }

        private void getLabels(Graph g, TermNode n)
        {
            getSKOSLabels(g, n);
            getSKOS_XL_Labels(g, n);
        }

        private void getSKOSLabels(Graph g, TermNode n)
        {
            Boolean hasPrefLabel = false;

            forAllSubProperties(
                g, SkosVocabulary.prefLabel,
                (IUriNode labelProperty) => forAllLiteralObjects(
                    g, n.ConceptURI, labelProperty, 
                    (label, lcid) => 
                    { 
                        n.addPrefLabel(label, lcid); 
                        hasPrefLabel = true; 
                    }
                    )
            );

            // Allow native RDFS label if no SKOS prefLabel is given result.
            if (!hasPrefLabel)
            {
                // rdfs:label is used only when no prefLabel was found under skos:prefLabel or any
                // of its sub-properties. If both are present, only the prefLabel values are kept.
                forAllLiteralObjects(
                    g, n.ConceptURI, SkosVocabulary.rdfsLabel,
                    (label, lcid) => n.addPrefLabel(label, lcid)
                    );
            }

            forAllSubProperties(
                g, SkosVocabulary.altLabel,
                (IUriNode labelProperty) => forAllLiteralObjects(
                    g, n.ConceptURI, labelProperty,
                    (label, lcid) => n.addAltLabel(label, lcid)
                    )
            );

            /* From "http://www.w3.org/TR/skos-reference/#notation": "Notation is a string of characters such as "T58.5" or "303.4833"...
             * unique within the scope of the corresponding scheme" and further"...
             * not restricted to be a natural language and is not assigned any language tag...  notation could be used 
             * as alternative lexicals/alternative preflabels for terms..."
             * 
             * We do so, since the measure of uniqueness within the scope of a scheme has no particular meaning in SharePoint 
             */
            forAllSubProperties(
                g, SkosVocabulary.notation,
                (IUriNode labelProperty) => forAllLiteralObjects(
                    g, n.ConceptURI, labelProperty,
                    (label, lcid) => n.addAltLabel(label, lcid)
                    )
            );
        }

        /// <summary>
        /// SKOS-XL labels are resources. The label text is the literalForm of the label resource,
        /// and that resource may be a URI or a blank node.
        /// </summary>
        private void getSKOS_XL_Labels(Graph g, TermNode n)
        {
            forAllSubProperties(
                g, SkosVocabulary.XL_prefLabel,
                (IUriNode labelProperty) => forAllObjects(
                    g, n.ConceptURI, labelProperty,
                    labelResource => forAllLiteralObjects(
                            g, labelResource, SkosVocabulary.XL_literalForm,
                            (label, lcid) => n.addPrefLabel(label, lcid)
                        )
                    )
            );

            forAllSubProperties(
                g, SkosVocabulary.XL_altLabel,
                (IUriNode labelProperty) => forAllObjects(
                    g, n.ConceptURI, labelProperty,
                    labelResource => forAllLiteralObjects(
                            g, labelResource, SkosVocabulary.XL_literalForm,
                            (label, lcid) => n.addAltLabel(label, lcid)
                        )
                    )
            );
        }

        private void getSchema(Graph g, TermNode n)
        {
            forAllSubProperties(
                g, SkosVocabulary.inScheme,
                (IUriNode schemeProperty) => forAllObjects(
                        g, n.ConceptURI, schemeProperty, 
                        schema => n.addScheme(getSchemaId(g, schema))
                    )
            );

            // Schemes are collected from all three relations. A concept in several schemes
            // receives several schemes.
            forAllSubProperties(
                g, SkosVocabulary.topConceptOf,
                (IUriNode topConceptProperty) => forAllObjects(
                        g, n.ConceptURI, topConceptProperty, 
                        schema => n.addScheme(getSchemaId(g, schema))
                    )
            );

            forAllSubProperties(
                g, SkosVocabulary.hasTopConcept,
                (IUriNode topConceptProperty) => forAllSubjects(
                    g, topConceptProperty, n.ConceptURI,
                    schema => n.addScheme(getSchemaId(g, schema))
                    )
            );

            // If no other scheme has been found, we use the designated base URI as term set ID
            if (n.Schemes.Count == 0)
            {
                // The base URI is used as the term set only when no scheme relation names one.
                if (g.BaseUri != null)
                {
                    n.addScheme(getSchemaId(g, g.CreateUriNode(g.BaseUri)));
                }
                else
                {
                    // Each call generates a new GUID, so every scheme-less concept in a graph
                    // without a base URI gets its own name, of the form "TermSet-" followed by
                    // five hex characters, e.g. "TermSet-3f9a2".
                    n.addScheme("TermSet-" + Guid.NewGuid().ToString("N").Substring(0, 5));
                }
            }
        }

        // Try to get a readable name for the given schema ID.
        private Dictionary<INode, String> schemaLabelCache = new Dictionary<INode, String>();
        /// <summary>
        /// Resolves a schema node to a display name in the order: literal value, dcTitle, dcTitle2,
        /// rdfs:label, node string. Only the first triple of each property is checked. The result
        /// is cached per node, so repeated lookups return the first resolved name.
        /// </summary>
        private String getSchemaId(Graph g, INode schema)
        {
            if (schemaLabelCache.ContainsKey(schema))
            {
                return schemaLabelCache[schema];
            }

            // Take the ID as is for literal nodes
            if (schema is ILiteralNode)
            {
                schemaLabelCache.Add(schema, ((ILiteralNode)schema).Value.Trim());
                return ((ILiteralNode)schema).Value.Trim();
            }

            // Try common title properties in descending order of preference...
            IEnumerable<Triple> titleTriples = g.GetTriplesWithSubjectPredicate(schema, SkosVocabulary.dcTitle);
            // A title whose first object is not a literal falls through to the next property.
            if (titleTriples.Count() > 0 && titleTriples.First().Object is ILiteralNode)
            {
                schemaLabelCache.Add(schema, ((ILiteralNode)titleTriples.First().Object).Value.Trim());
                return ((ILiteralNode)titleTriples.First().Object).Value.Trim();
            }

            IEnumerable<Triple> title2Triples = g.GetTriplesWithSubjectPredicate(schema, SkosVocabulary.dcTitle2);
            if (title2Triples.Count() > 0 && title2Triples.First().Object is ILiteralNode)
            {
                schemaLabelCache.Add(schema, ((ILiteralNode)title2Triples.First().Object).Value.Trim());
                return ((ILiteralNode)title2Triples.First().Object).Value.Trim();
            }

            IEnumerable<Triple> rdfsLabelTriples = g.GetTriplesWithSubjectPredicate(schema, SkosVocabulary.rdfsLabel);
            if (rdfsLabelTriples.Count() > 0 && rdfsLabelTriples.First().Object is ILiteralNode)
            {
                schemaLabelCache.Add(schema, ((ILiteralNode)rdfsLabelTriples.First().Object).Value.Trim());
                return ((ILiteralNode)rdfsLabelTriples.First().Object).Value.Trim();
            }

            // fallback: use schema URI as is
            schemaLabelCache.Add(schema, schema.ToString().Trim());
            return schema.ToString().Trim();
        }

        private void getRelated(Graph g, TermNode n, Dictionary<String, TermNode> allTermNodes)
        {
            forAllSubProperties(
                g, SkosVocabulary.related,
                (IUriNode relatedProperty) => forAllObjects(g, n.ConceptURI, relatedProperty,
                    delegate(INode relatedConcept)
                    {
                        // Literal and blank-node related objects are ignored. Related concepts are
                        // linked only when their URI was already collected by the hierarchy pass.
                        if (relatedConcept is IUriNode)
                        {
                            // For now, we only allow related terms inside the same term set
                            if (allTermNodes.ContainsKey(((IUriNode)relatedConcept).Uri.ToString()))
                            {
                                TermNode relatedNode = allTermNodes[((IUriNode)relatedConcept).Uri.ToString()];

                                // Add related node
                                n.addRelatedTerm(relatedNode);
                            }
                        }
                    }
                )
            );
        }

        private void getDescriptions(Graph g, TermNode n)
        {
            // Every documentation property and all of its sub-properties are read, so a concept
            // can receive several descriptions per language.
            foreach (IUriNode descProperty in SkosVocabulary.documentationProperties)
            {
                forAllSubProperties(
                    g, descProperty,
                    (IUriNode subProperty) => forAllLiteralObjects(
                        g, n.ConceptURI, subProperty,
                        (desc, lcid) => n.addDescription(desc, lcid)
                    )
                );
            }
        }

        private void getSharePointData(Graph g, TermNode n)
        {
            // Each of these values is overwritten per matching triple, so when a value is stated
            // twice, the last triple enumerated wins.
            forAllLiteralObjects(g, n.ConceptURI, SkosVocabulary.termID, (value, lcid) => n.GUID = value);
            forAllLiteralObjects(g, n.ConceptURI, SkosVocabulary.isAvailableForTagging, (value, lcid) => { try { n.isAvailableForTagging = Boolean.Parse(value); } catch (Exception e) { Logger.error("Wrong tagging availability for term " + n + ".", e); } });
            forAllLiteralObjects(g, n.ConceptURI, SkosVocabulary.owner, (value, lcid) => n.owner = value);
            // An unparsable date, like an unparsable tagging flag above, is logged and leaves the
            // previous value in place, so the remaining properties are still read.
            forAllLiteralObjects(g, n.ConceptURI, SkosVocabulary.creationDate, (value, lcid) => { try { n.creationDate = DateTime.Parse(value); } catch (Exception e) { Logger.error("Wrong creation date for term " + n + ".", e); } });
            forAllLiteralObjects(g, n.ConceptURI, SkosVocabulary.lastModifiedDate, (value, lcid) => { try { n.lastModifiedDate = DateTime.Parse(value); } catch (Exception e) { Logger.error("Wrong modification date for term " + n + ".", e); } });
        }

        private void getTaggingRule(Graph g, TermNode n)
        {
            forAllLiteralObjects(g, n.ConceptURI, SkosVocabulary.l2Rule, (value, lcid) => n.addRule(value));
        }

        // Executes the given function for all objects of the type ILiteralNode that are 
        // located in a triple with the given subject and the given property. In our
        // context, objects are generally label or notation values.
        public delegate void LabelFunc(String label, int lcid);
        /// <summary>
        /// Only literal objects are passed on. URI or blank objects of the same property are
        /// skipped. The language tag is converted to an LCID before the callback is invoked.
        /// </summary>
        private void forAllLiteralObjects(Graph g, INode subject, IUriNode property, LabelFunc function)
        {
            foreach (Triple t in g.GetTriplesWithSubjectPredicate(subject, property))
            {
                ILiteralNode lit = t.Object as ILiteralNode;
                if (lit != null)
                {
                    int lcid = convertLanguageCodes(lit.Language);
                    String label = lit.Value;
                    function.Invoke(label, lcid);
                }
            }
        }

        // Executes the given function for all IUriNode and IBlankNode objects that are located in a triple
        // with the given subject and the given property.
        public delegate void NodeFunc(INode obj);
        /// <summary>
        /// Literal objects are skipped, since schemes, related concepts and XL label resources must
        /// be nodes.
        /// </summary>
        private void forAllObjects(Graph g, INode subject, IUriNode property, NodeFunc function)
        {
            foreach (Triple t in g.GetTriplesWithSubjectPredicate(subject, property))
            {
                IUriNode res = t.Object as IUriNode;
                if (res != null)
                {
                    function.Invoke(res);
                }
                else
                {
                    IBlankNode bNode = t.Object as IBlankNode;
                    if (bNode != null)
                    {
                        function.Invoke(bNode);
                    }
                }
            }
        }

        // Executes the given function for all IUriNode subject nodes.
        public delegate void ResourceFunc(IUriNode obj);
        /// <summary>
        /// Only URI subjects are passed on. Triples whose subject is a blank node are ignored.
        /// </summary>
        private void forAllSubjects(Graph g, IUriNode property, INode obj, ResourceFunc function)
        {
            foreach (Triple t in g.GetTriplesWithPredicateObject(property, obj))
            {
                IUriNode res = t.Subject as IUriNode;
                if (res != null)
                {
                    function.Invoke(res);
                }
            }
        }

        // Executes the given function for all INode objects and for all subjects related by
        // a triple with the specified property.
        public delegate void SubjectObjectFunc(INode subj, INode obj);
        /// <summary>
        /// A triple is passed on only when both ends are URI or blank nodes. Triples with a literal
        /// at either end never enter the hierarchy.
        /// </summary>
        private void forAllSubjectObjects(Graph g, IUriNode property, SubjectObjectFunc function)
        {
            foreach (Triple t in g.GetTriplesWithPredicate(property))
            {
                INode subj = t.Subject as IUriNode;
                if (subj == null)
                {
                    subj = t.Subject as IBlankNode;
                }
                INode obj = t.Object as IUriNode;
                if (obj == null)
                {
                    obj = t.Object as IBlankNode;
                }
                if (subj != null && obj != null)
                {
                    function.Invoke(subj, obj);
                }
            }
        }

        // Executes the function for properties that are subPropertyOf the given property.
        private void forAllSubProperties(Graph g, IUriNode property, ResourceFunc function)
        {
            // On a cache hit, the callback is replayed over the stored closure, which includes the
            // property itself, and no further graph query is made.
            if (subPropertyCache.ContainsKey(property))
            {
                foreach (IUriNode subPropertyResource in subPropertyCache[property])
                {
                    function.Invoke(subPropertyResource);
                }
                return;
            }
            else
            {
                // The entry is created before the walk so that the property itself is always part
                // of its own closure, even when nothing declares a sub-property of it.
                subPropertyCache[property] = new HashSet<IUriNode>();
                subPropertyCache[property].Add(property);
            }

            List<IUriNode> subProperties = new List<IUriNode>();
            subProperties.Add(property);
            Stack<IUriNode> newProperties = new Stack<IUriNode>();
            newProperties.Push(property);
            
            IUriNode subPropertyOf = g.CreateUriNode(new Uri("http://www.w3.org/2000/01/rdf-schema#subPropertyOf"));
            // This is a depth-first walk over rdfs:subPropertyOf. With p2 subPropertyOf p1 and p3
            // subPropertyOf p2, a call for p1 invokes p1, then p2, then p3, so indirect
            // sub-properties are covered as well.
            while (newProperties.Count > 0)
            {
                IUriNode currentProperty = newProperties.Pop();
                function.Invoke(currentProperty);
                // Only URI subjects reach this callback, so a blank-node property never enters the
                // closure.
                forAllSubjects(g, subPropertyOf, currentProperty,
                    (IUriNode subPropertyResource) =>
                    {
                        // The visited list stops cycles. If two properties are declared
                        // sub-properties of each other, each is pushed and invoked once, and the
                        // loop still ends.
                        if (subPropertyResource != null && !subProperties.Contains(subPropertyResource))
                        {
                            newProperties.Push(subPropertyResource);
                            subProperties.Add(subPropertyResource);
                            subPropertyCache[property].Add(subPropertyResource);
                        }
                    }
                    );
            }
        }
    }
}
