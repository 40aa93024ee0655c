/*
 * A storage connector in which every member it declares throws NotSupportedException, including
 * the capability properties and both Dispose variants. It implements the same dotNetRDF interfaces
 * as TSCManager, so it can be passed wherever an IUpdateableStorage is expected. It cannot perform
 * any operation, and even asking whether it is ready or read-only throws. A using block around it
 * also ends in an exception, from the explicit IDisposable.Dispose.
 */
using System;
using System.Collections.Generic;
using VDS.RDF.Storage;
using VDS.RDF;

namespace Calmebex.ServiceLibrary.Drivers {
    /// <summary>
    /// Declared without an access modifier, so it is internal to its assembly, unlike the public
    /// TSCManager.
    /// </summary>
    class TopBraidManager : BaseAsyncSafeConnector, IUpdateableStorage, VDS.RDF.Configuration.IConfigurationSerializable {
        #region unimplemented members of VDS.RDF.Configuration.IConfigurationSerializable

        void VDS.RDF.Configuration.IConfigurationSerializable.SerializeConfiguration(VDS.RDF.Configuration.ConfigurationSerializationContext context) {
            throw new NotSupportedException();
        }

        #endregion

        #region unimplemented members of VDS.RDF.Storage.BaseAsyncSafeConnector

        public override void DeleteGraph(string graphUri) {
            throw new NotSupportedException();
        }

        public override void DeleteGraph(Uri graphUri) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Capability flags throw instead of returning false. Code that checks DeleteSupported,
        /// UpdateSupported or ListGraphsSupported before calling gets an exception rather than a
        /// negative answer.
        /// </summary>
        public override bool DeleteSupported {
            get { throw new NotSupportedException(); }
        }

        public override void Dispose() {
            throw new NotSupportedException();
        }

        public override IOBehaviour IOBehaviour {
            get { throw new NotSupportedException(); }
        }

        public override bool IsReadOnly {
            get { throw new NotSupportedException(); }
        }

        public override IEnumerable<string> ListGraphNames() {
            throw new NotSupportedException();
        }

        public override void UpdateGraph(IRefNode graphName, IEnumerable<Triple> additions, IEnumerable<Triple> removals) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Unlike TSCManager, which answers IsReady by trying a request, this getter throws, so a
        /// readiness probe cannot be used to test for it.
        /// </summary>
        public override bool IsReady {
            get { throw new NotSupportedException(); }
        }

        public override IEnumerable<Uri> ListGraphs() {
            throw new NotSupportedException();
        }

        public override bool ListGraphsSupported {
            get { throw new NotSupportedException(); }
        }

        public override void LoadGraph(IRdfHandler handler, string graphUri) {
            throw new NotSupportedException();
        }

        public override void LoadGraph(IRdfHandler handler, Uri graphUri) {
            throw new NotSupportedException();
        }

        public override void LoadGraph(IGraph g, string graphUri) {
            throw new NotSupportedException();
        }

        public override void LoadGraph(IGraph g, Uri graphUri) {
            throw new NotSupportedException();
        }

        public override void SaveGraph(IGraph g) {
            throw new NotSupportedException();
        }

        public override void UpdateGraph(string graphUri, IEnumerable<Triple> additions, IEnumerable<Triple> removals) {
            throw new NotSupportedException();
        }

        public override void UpdateGraph(Uri graphUri, IEnumerable<Triple> additions, IEnumerable<Triple> removals) {
            throw new NotSupportedException();
        }

        public override bool UpdateSupported {
            get { throw new NotSupportedException(); }
        }

        #endregion

        #region IQueryableStorage Members

        /// <summary>
        /// Both query overloads reject the query without looking at it.
        /// </summary>
        void IQueryableStorage.Query(IRdfHandler rdfHandler, VDS.RDF.ISparqlResultsHandler resultsHandler, string sparqlQuery) {
            throw new NotSupportedException();
        }

        object IQueryableStorage.Query(string sparqlQuery) {
            throw new NotSupportedException();
        }

        #endregion

        #region IStorageProvider Members

        /// <summary>
        /// The explicit interface members throw directly rather than forwarding to the public
        /// overrides. The outcome is the same NotSupportedException either way.
        /// </summary>
        void IStorageProvider.DeleteGraph(string graphUri) {
            throw new NotSupportedException();
        }

        void IStorageProvider.DeleteGraph(Uri graphUri) {
            throw new NotSupportedException();
        }

        IEnumerable<Uri> IStorageProvider.ListGraphs() {
            throw new NotSupportedException();
        }

        void IStorageProvider.LoadGraph(IRdfHandler handler, string graphUri) {
            throw new NotSupportedException();
        }

        void IStorageProvider.LoadGraph(IRdfHandler handler, Uri graphUri) {
            throw new NotSupportedException();
        }

        void IStorageProvider.LoadGraph(IGraph g, string graphUri) {
            throw new NotSupportedException();
        }

        void IStorageProvider.LoadGraph(IGraph g, Uri graphUri) {
            throw new NotSupportedException();
        }

        void IStorageProvider.SaveGraph(IGraph g) {
            throw new NotSupportedException();
        }

        void IStorageProvider.UpdateGraph(string graphUri, IEnumerable<Triple> additions, IEnumerable<Triple> removals) {
            throw new NotSupportedException();
        }

        void IStorageProvider.UpdateGraph(Uri graphUri, IEnumerable<Triple> additions, IEnumerable<Triple> removals) {
            throw new NotSupportedException();
        }

        #endregion

        #region IStorageCapabilities Members

        /// <summary>
        /// These capability members throw too, so asking through IStorageCapabilities gives no
        /// answer either.
        /// </summary>
        bool IStorageCapabilities.DeleteSupported {
            get { throw new NotSupportedException(); }
        }

        IOBehaviour IStorageCapabilities.IOBehaviour {
            get { throw new NotSupportedException(); }
        }

        bool IStorageCapabilities.IsReadOnly {
            get { throw new NotSupportedException(); }
        }

        bool IStorageCapabilities.IsReady {
            get { throw new NotSupportedException(); }
        }

        bool IStorageCapabilities.ListGraphsSupported {
            get { throw new NotSupportedException(); }
        }

        bool IStorageCapabilities.UpdateSupported {
            get { throw new NotSupportedException(); }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Because IDisposable is implemented explicitly here, disposing through the interface, as
        /// a using block does, ends in this throw.
        /// </summary>
        void IDisposable.Dispose() {
            throw new NotSupportedException();
        }

        #endregion

        #region IUpdateableStorage Members

        /// <summary>
        /// SPARQL Update text is rejected without being examined.
        /// </summary>
        void IUpdateableStorage.Update(string sparqlUpdate) {
            throw new NotSupportedException();
        }

        #endregion
    }
}
