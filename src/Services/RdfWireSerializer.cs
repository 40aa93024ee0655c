/*
 * Lets WCF carry dotNetRDF result sets and nodes as operation parameters and return values.
 * RdfWireSerializerBehavior.applyTo replaces the serializer of each operation on an endpoint with
 * a DataContractSerializer that holds an RdfWireSurrogate. On sending, the surrogate turns a
 * SparqlResultSet into SPARQL results XML, or an INode into one N-Triples term, inside an
 * RdfWireValue. On receiving, it parses that text back into the dotNetRDF object.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.Xml;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Parsing.Handlers;
using VDS.RDF.Query;
using VDS.RDF.Writing;
using VDS.RDF.Writing.Formatting;

namespace Calmebex.ServiceLibrary.Services
{
    /// <summary>
    /// How a SparqlResultSet or an INode crosses the wire: the SPARQL results XML of the set, or
    /// the node as one N-Triples term.
    /// </summary>
    [DataContract(Namespace = "urn:calmebex:rdf")]
    public class RdfWireValue
    {
        /// <summary>
        /// Chooses the decoding path in GetDeserializedObject: true means Text is SPARQL results
        /// XML, and false means Text is a single N-Triples term.
        /// </summary>
        [DataMember]
        public bool IsResultSet;
        [DataMember]
        public string Text;
    }

    /// <summary>
    /// Maps dotNetRDF's result sets and nodes, which are not data contracts, to RdfWireValue and
    /// back. Members typed INode, such as those of Fact, are mapped too.
    /// </summary>
    internal class RdfWireSurrogate : IDataContractSurrogate
    {
        /// <summary>
        /// Static, so one formatter serves every surrogate; it only ever formats single nodes.
        /// </summary>
        private static readonly NTriplesFormatter formatter = new NTriplesFormatter();

        private static bool isRdfType(Type type)
        {
            return typeof(INode).IsAssignableFrom(type) || typeof(SparqlResultSet).IsAssignableFrom(type);
        }

        public Type GetDataContractType(Type type)
        {
            // Every INode implementation and SparqlResultSet subclass is presented to the
            // serializer as RdfWireValue, so the wire contract holds only its two fields.
            return isRdfType(type) ? typeof(RdfWireValue) : type;
        }

        public object GetObjectToSerialize(object obj, Type targetType)
        {
            // A value that is neither a node nor a result set is returned unchanged and serialized
            // normally.
            if (obj is INode)
            {
                return new RdfWireValue { Text = formatter.Format((INode)obj) };
            }
            if (obj is SparqlResultSet)
            {
                // The whole set is written into one in-memory string, so the message grows with
                // the number of rows.
                System.IO.StringWriter writer = new System.IO.StringWriter();
                new SparqlXmlWriter().Save((SparqlResultSet)obj, writer);
                return new RdfWireValue { IsResultSet = true, Text = writer.ToString() };
            }
            return obj;
        }

        public object GetDeserializedObject(object obj, Type targetType)
        {
            RdfWireValue value = obj as RdfWireValue;
            // Anything that arrived as an ordinary data contract is passed back as it is.
            if (value == null) return obj;
            if (value.IsResultSet)
            {
                // ResultSetHandler fills the empty set as the parser reads the XML.
                SparqlResultSet set = new SparqlResultSet();
                new SparqlXmlParser().Load(new ResultSetHandler(set), new StringReader(value.Text));
                return set;
            }
            Graph g = new Graph();
            // A lone term is not a valid N-Triples document, so it is placed as the object of a
            // throwaway triple and read back from the parsed graph; for example, Text "5" (with
            // its quotes) becomes the line <urn:calmebex:s> <urn:calmebex:p> "5" . and the
            // returned node is the literal 5.
            new NTriplesParser().Load(g, new StringReader("<urn:calmebex:s> <urn:calmebex:p> " + value.Text + " ."));
            return g.Triples.First().Object;
        }

        /// <summary>
        /// The surrogate adds nothing to exported metadata or imported code; these members only
        /// complete IDataContractSurrogate.
        /// </summary>
        public object GetCustomDataToExport(MemberInfo memberInfo, Type dataContractType) { return null; }
        public object GetCustomDataToExport(Type clrType, Type dataContractType) { return null; }
        public void GetKnownCustomDataTypes(Collection<Type> customDataTypes) { }
        public Type GetReferencedTypeOnImport(string typeName, string typeNamespace, object customData) { return null; }
        public CodeTypeDeclaration ProcessImportedType(CodeTypeDeclaration typeDeclaration, CodeCompileUnit compileUnit) { return typeDeclaration; }
    }

    /// <summary>
    /// The data contract serializer of every operation, with RdfWireSurrogate. It has to be on
    /// both ends: the service host's endpoints and the client's channel factory.
    /// </summary>
    public class RdfWireSerializerBehavior : DataContractSerializerOperationBehavior
    {
        public RdfWireSerializerBehavior(OperationDescription operation) : base(operation)
        {
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            // RdfWireValue joins the known types so the serializer accepts the surrogate's
            // replacement objects; int.MaxValue lifts the object-graph item limit, and the two
            // false values keep extension data and turn off reference preservation.
            return new DataContractSerializer(type, name, ns, knownTypes.Concat(new[] { typeof(RdfWireValue) }), int.MaxValue, false, false, new RdfWireSurrogate());
        }

        public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
        {
            // Same serializer for the overload that WCF calls with dictionary strings; both
            // overloads must carry the surrogate.
            return new DataContractSerializer(type, name, ns, knownTypes.Concat(new[] { typeof(RdfWireValue) }), int.MaxValue, false, false, new RdfWireSurrogate());
        }

        public static void applyTo(ServiceEndpoint endpoint)
        {
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                // The default behavior is removed first so this one is the only serializer
                // behavior on the operation; the endpoint has to be changed before its host or
                // channel factory opens, because WCF reads operation behaviors when it builds its
                // runtime.
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new RdfWireSerializerBehavior(operation));
            }
        }
    }
}
