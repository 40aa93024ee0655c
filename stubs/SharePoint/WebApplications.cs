// Stand-in for SharePoint 2013's web applications, databases, diagnostics and timer jobs
// (Microsoft.SharePoint.Administration): plain in-memory objects that let the project's code run
// outside SharePoint; they hold no project logic.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPWebService : SPService
    {
        private readonly List<SPWebApplication> webApplications = new List<SPWebApplication>();
        public SPWebService() { }
        public SPWebService(string name, SPFarm farm) : base(name, farm) { }
        public IEnumerable<SPWebApplication> WebApplications { get { return webApplications.ToList(); } }
        internal void AddWebApplication(SPWebApplication w) { webApplications.Add(w); }
    }

    public class SPWebApplication : SPPersistedObject
    {
        public SPWebApplication(string name, SPWebService service) : base(name, service)
        {
            Sites = new SPSiteCollection();
            service.AddWebApplication(this);
        }
        public SPSiteCollection Sites { get; private set; }
        public virtual bool IsAdministrationWebApplication { get { return false; } }
    }

    public sealed class SPAdministrationWebApplication : SPWebApplication
    {
        public SPAdministrationWebApplication(SPWebService service) : base("SharePoint Central Administration v4", service) { }
        public override bool IsAdministrationWebApplication { get { return true; } }
        /// <summary>The farm's Central Administration web application, or null when there is none.</summary>
        public static SPAdministrationWebApplication Local
        {
            get { return SPFarm.Local.Services.OfType<SPWebService>().SelectMany(s => s.WebApplications).OfType<SPAdministrationWebApplication>().FirstOrDefault(); }
        }
    }

    public class SPDatabase : SPPersistedObject
    {
        public SPDatabase(string name, string connectionString) : base(name, SPFarm.Local) { DatabaseConnectionString = connectionString; }
        public string DatabaseConnectionString { get; private set; }
    }

    public class SPDatabaseServiceInstance : SPPersistedObject
    {
        public SPDatabaseServiceInstance(string name) : base(name, SPFarm.Local) { }
        public List<SPDatabase> Databases { get; } = new List<SPDatabase>();
    }

    public class SPDatabaseService : SPService
    {
        public SPDatabaseService(string name, SPFarm farm) : base(name, farm) { }
        public new List<SPDatabaseServiceInstance> Instances { get; } = new List<SPDatabaseServiceInstance>();
    }

    public enum TraceSeverity { None = 0, Unexpected = 10, Monitorable = 15, High = 20, Medium = 50, Verbose = 100, VerboseEx = 200 }
    public enum EventSeverity { None = 0, ErrorCritical = 1, Error = 10, Warning = 20, Information = 50, Verbose = 100 }

    public sealed class SPDiagnosticsCategory
    {
        public SPDiagnosticsCategory(string name, TraceSeverity traceSeverity, EventSeverity eventSeverity) { Name = name; TraceSeverity = traceSeverity; EventSeverity = eventSeverity; }
        public string Name { get; private set; }
        public TraceSeverity TraceSeverity { get; private set; }
        public EventSeverity EventSeverity { get; private set; }
    }

    /// <summary>SharePoint's trace log (ULS), kept in memory: one line an entry.</summary>
    public sealed class SPDiagnosticsService
    {
        public static SPDiagnosticsService Local { get; set; } = new SPDiagnosticsService();
        public List<string> Entries { get; } = new List<string>();
        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            // The id is not recorded, and the entry goes only into Entries, not to SharePoint's
            // trace log files.
            lock (Entries) Entries.Add(category.Name + " " + severity + " " + output + (data.Length > 0 ? " " + string.Join(" ", data) : ""));
        }
    }

    public enum SPJobLockType { None, ContentDatabase, Job }

    public sealed class SPJobState { }

    public class SPJobDefinition : SPPersistedObject
    {
        public SPJobDefinition() { }
        /// <summary>
        /// The server argument is ignored, whereas SharePoint ties the job to that server.
        /// </summary>
        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType) : base(name, webApplication) { LockType = lockType; }
        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType) : base(name, service) { Service = service; LockType = lockType; }
        public string Title { get; set; }
        public virtual string Description { get { return ""; } }
        public SPJobLockType LockType { get; private set; }
        public SPService Service { get; private set; }
        /// <summary>Stand-in: every percentage the job reported, in order.</summary>
        public List<int> ReportedProgress { get; } = new List<int>();
        public virtual void Execute(Guid targetInstanceId) { }
        public void UpdateProgress(int percentage) { ReportedProgress.Add(percentage); }
    }

    public abstract class SPFirstAvailableServiceJobDefinition : SPJobDefinition
    {
        protected SPFirstAvailableServiceJobDefinition() { }
        protected SPFirstAvailableServiceJobDefinition(string name, SPService service) : base(name, service, null, SPJobLockType.Job) { }
        public abstract void Execute(SPJobState jobState);
    }
}
