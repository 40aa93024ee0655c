// Stand-in for the SharePoint 2013 farm object model (Microsoft.SharePoint.Administration): a plain
// in-memory farm that holds persisted objects, services, service applications, instances and
// proxies. It lets the project's code run outside SharePoint; it holds no project logic.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// An in-memory imitation of the SharePoint farm object model. Each object that calls Update is
    /// kept in one process-wide dictionary on SPFarm.Local, keyed by an id it is given on first
    /// Update, and nothing is written to a configuration database. Services also go into the farm's
    /// Services collection when stored. Endpoints live only in their application's own list.
    /// </summary>
    public enum SPObjectStatus { Online, Disabled, Offline, Unprovisioning, Provisioning, Upgrading }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistedAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class IisWebServiceApplicationBackupBehaviorAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class IisWebServiceApplicationProxyBackupBehaviorAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SupportedServiceApplicationAttribute : Attribute
    {
        /// <summary>
        /// The version argument is dropped and no ServiceApplicationVersion property exists,
        /// whereas the SharePoint attribute exposes the version.
        /// </summary>
        public SupportedServiceApplicationAttribute(string serviceApplicationClassId, string serviceApplicationVersion, Type serviceApplicationProxyType)
        {
            ServiceApplicationClassId = new Guid(serviceApplicationClassId);
            ServiceApplicationProxyType = serviceApplicationProxyType;
        }
        public Guid ServiceApplicationClassId { get; private set; }
        public Type ServiceApplicationProxyType { get; private set; }
    }

    public class SPPersistedObject
    {
        private Guid id;
        public SPPersistedObject() { }
        protected SPPersistedObject(string name, SPPersistedObject parent)
        {
            Name = name;
            Parent = parent;
        }
        public Guid Id { get { return id; } set { id = value; } }
        public string Name { get; set; }
        public virtual string DisplayName { get { return Name; } }
        public virtual string TypeName { get { return GetType().Name; } }
        public SPPersistedObject Parent { get; private set; }
        public SPObjectStatus Status { get; set; }
        public Hashtable Properties { get; } = new Hashtable();
        public SPFarm Farm { get { return SPFarm.Local; } }

        /// <summary>Stores the object in the farm; a new object gets its id here.</summary>
        public virtual void Update()
        {
            if (id == Guid.Empty) id = Guid.NewGuid();
            SPFarm.Local.Store(this);
        }
        public virtual void Delete() { SPFarm.Local.Remove(this); }
        public virtual void Provision() { Status = SPObjectStatus.Online; Update(); }
        public virtual void Unprovision() { Status = SPObjectStatus.Disabled; Update(); }
    }

    public sealed class SPFarm : SPPersistedObject
    {
        private static readonly SPFarm local = new SPFarm();
        private readonly Dictionary<Guid, SPPersistedObject> objects = new Dictionary<Guid, SPPersistedObject>();

        private SPFarm() { Id = Guid.NewGuid(); Services = new SPServiceCollection(); }
        /// <summary>
        /// Here Local is always a fixed in-process instance and never null, unlike SharePoint,
        /// where it is null on a machine that has not joined a farm.
        /// </summary>
        public static SPFarm Local { get { return local; } }
        public SPServiceCollection Services { get; private set; }
        public IEnumerable<SPServiceProxy> ServiceProxies { get { return ObjectsOf<SPServiceProxy>(); } }


        internal void Store(SPPersistedObject o)
        {
            lock (objects) { objects[o.Id] = o; }
            if (o is SPService && !Services.Contains((SPService)o)) Services.Add((SPService)o);
        }
        internal void Remove(SPPersistedObject o) { lock (objects) { objects.Remove(o.Id); } }
        public SPPersistedObject GetObject(Guid id)
        {
            lock (objects) { SPPersistedObject o; return objects.TryGetValue(id, out o) ? o : null; }
        }
        internal IEnumerable<T> ObjectsOf<T>() { lock (objects) { return objects.Values.OfType<T>().ToList(); } }
    }

    public class SPServiceCollection : IEnumerable<SPService>
    {
        private readonly List<SPService> services = new List<SPService>();
        public T GetValue<T>() where T : SPService { return services.OfType<T>().FirstOrDefault(); }
        public void Add(SPService s) { services.Add(s); }
        public bool Contains(SPService s) { return services.Contains(s); }
        public IEnumerator<SPService> GetEnumerator() { return services.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPService : SPPersistedObject
    {
        public SPService() { }
        public SPService(string name, SPFarm farm) : base(name, farm) { }
        public SPServiceApplicationCollection Applications { get { return new SPServiceApplicationCollection(SPFarm.Local.ObjectsOf<SPServiceApplication>().Where(a => a.Service == this)); } }
        public IEnumerable<SPServiceInstance> Instances { get { return SPFarm.Local.ObjectsOf<SPServiceInstance>().Where(i => i.Service == this); } }
        public virtual SPAdministrationLink GetCreateApplicationLink(Type serviceApplicationType) { return null; }
        public virtual SPCreateApplicationOptions GetCreateApplicationOptions(Type serviceApplicationType) { return SPCreateApplicationOptions.None; }
    }

    public class SPServiceApplicationCollection : IEnumerable<SPServiceApplication>
    {
        private readonly List<SPServiceApplication> apps;
        internal SPServiceApplicationCollection(IEnumerable<SPServiceApplication> apps) { this.apps = apps.ToList(); }
        public SPServiceApplication this[Guid id] { get { return apps.FirstOrDefault(a => a.Id == id); } }
        public SPServiceApplication this[string name] { get { return apps.FirstOrDefault(a => a.Name == name); } }
        public IEnumerator<SPServiceApplication> GetEnumerator() { return apps.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPServer : SPPersistedObject
    {
        public SPServer() { }
        public SPServer(string name) : base(name, SPFarm.Local) { }
        public static SPServer Local { get; } = new SPServer(Environment.MachineName);
    }

    public class SPServiceInstance : SPPersistedObject
    {
        public SPServiceInstance() { }
        protected SPServiceInstance(string name, SPServer server, SPService service) : base(name, server) { Service = service; Server = server; }
        public SPService Service { get; private set; }
        public SPServer Server { get; private set; }
    }

    public class SPIisWebServiceInstance : SPServiceInstance
    {
        public SPIisWebServiceInstance() { }
        protected SPIisWebServiceInstance(SPServer server, SPIisWebService service) : base(null, server, service) { }
    }

    public class SPIisWebService : SPService
    {
        /// <summary>
        /// Stand-in setting: the base address that service endpoints listen on (SharePoint's
        /// "SharePoint Web Services" site). Loopback by default.
        /// </summary>
        public static string BaseAddress = "http://127.0.0.1:32843";
        public SPIisWebService() { }
        protected SPIisWebService(SPFarm farm) : base(null, farm) { }
    }

    public class SPIisWebServiceApplicationPool : SPPersistedObject
    {
        public SPIisWebServiceApplicationPool() { }
        public SPIisWebServiceApplicationPool(string name) : base(name, SPFarm.Local) { }
    }

    public class SPServiceProvisioningContext { }
    public enum SPCreateApplicationOptions { None = 0, RequiresNoApplicationPool = 1 }

    public sealed class SPPersistedTypeDescription
    {
        public SPPersistedTypeDescription(string name, string description) { Name = name; Description = description; }
        public string Name { get; private set; }
        public string Description { get; private set; }
    }

    public sealed class SPAdministrationLink
    {
        public SPAdministrationLink(string url) { Url = url; }
        public string Url { get; private set; }
    }

    public interface IServiceAdministration
    {
        Type[] GetApplicationTypes();
        SPPersistedTypeDescription GetApplicationTypeDescription(Type serviceApplicationType);
        SPServiceApplication CreateApplication(string name, Type serviceApplicationType, SPServiceProvisioningContext provisioningContext);
        SPServiceApplicationProxy CreateProxy(string name, SPServiceApplication serviceApplication, SPServiceProvisioningContext provisioningContext);
    }

    public interface IServiceProxyAdministration
    {
        Type[] GetProxyTypes();
        SPPersistedTypeDescription GetProxyTypeDescription(Type serviceApplicationProxyType);
        SPServiceApplicationProxy CreateProxy(Type serviceApplicationProxyType, string name, Uri serviceApplicationUri, SPServiceProvisioningContext provisioningContext);
    }

    public class SPServiceApplication : SPPersistedObject
    {
        public SPServiceApplication() { }
        protected SPServiceApplication(string name, SPService service) : base(name, service) { Service = service; }
        public SPService Service { get; private set; }
        public virtual SPAdministrationLink ManageLink { get { return null; } }
        protected virtual AccessControl.SPNamedCentralAdministrationRights[] AdministrationAccessRights { get { return new AccessControl.SPNamedCentralAdministrationRights[0]; } }
        public virtual void Unprovision(bool deleteData) { Status = SPObjectStatus.Disabled; Update(); }
        /// <summary>The address a proxy is created with; the load balancer resolves it to endpoints.</summary>
        public virtual Uri Uri { get { return new Uri("urn:sharepoint:service:" + Id.ToString("N")); } }
    }

    public enum SPIisWebServiceBindingType { Http, Https }

    public class SPIisWebServiceEndpoint : SPPersistedObject
    {
        internal SPIisWebServiceEndpoint(SPIisWebServiceApplication application, string name, SPIisWebServiceBindingType binding, string relativeAddress)
            : base(name, application)
        {
            Application = application;
            BindingType = binding;
            RelativeAddress = relativeAddress;
            baseAddress = SPIisWebService.BaseAddress;
        }
        private readonly string baseAddress;
        public SPIisWebServiceApplication Application { get; private set; }
        public SPIisWebServiceBindingType BindingType { get; private set; }
        public string RelativeAddress { get; private set; }
        /// <summary>Where the host serves this endpoint: base address, application id, virtual path, relative address.</summary>
        public Uri ListenUri
        {
            get
            {
                string uri = baseAddress + "/" + Application.Id.ToString("N") + "/" + Application.VirtualPathOf;
                return new Uri(string.IsNullOrEmpty(RelativeAddress) ? uri : uri + "/" + RelativeAddress);
            }
        }
        public override void Delete() { Application.endpoints.Remove(this); base.Delete(); }
    }

    public class SPIisWebServiceApplication : SPServiceApplication
    {
        internal readonly List<SPIisWebServiceEndpoint> endpoints = new List<SPIisWebServiceEndpoint>();
        public SPIisWebServiceApplication() { }
        protected SPIisWebServiceApplication(string name, SPIisWebService service, SPIisWebServiceApplicationPool applicationPool)
            : base(name, service) { ApplicationPool = applicationPool; }
        public SPIisWebServiceApplicationPool ApplicationPool { get; private set; }
        protected virtual string VirtualPath { get { return null; } }
        protected virtual string DefaultEndpointName { get { return null; } }
        protected virtual string InstallPath { get { return null; } }
        internal string VirtualPathOf { get { return VirtualPath; } }
        public string InstallPathOf { get { return InstallPath; } }
        public SPIisWebServiceEndpoint DefaultEndpoint { get { return endpoints.FirstOrDefault(e => e.Name == DefaultEndpointName) ?? endpoints.FirstOrDefault(); } }
        public IEnumerable<SPIisWebServiceEndpoint> Endpoints { get { return endpoints.ToList(); } }

        public SPIisWebServiceEndpoint AddServiceEndpoint(string name, SPIisWebServiceBindingType binding)
        {
            return AddServiceEndpoint(name, binding, null);
        }
        public SPIisWebServiceEndpoint AddServiceEndpoint(string name, SPIisWebServiceBindingType binding, string relativeAddress)
        {
            SPIisWebServiceEndpoint e = new SPIisWebServiceEndpoint(this, name, binding, relativeAddress);
            endpoints.Add(e);
            return e;
        }

        /// <summary>
        /// The application whose endpoint received the current WCF call, or null outside a call.
        /// </summary>
        public static SPIisWebServiceApplication Current
        {
            get
            {
                OperationContext oc = OperationContext.Current;
                if (oc == null) return null;
                Uri to = oc.EndpointDispatcher.EndpointAddress.Uri;
                return SPFarm.Local.ObjectsOf<SPIisWebServiceApplication>()
                    .FirstOrDefault(a => a.endpoints.Any(e => Uri.Compare(e.ListenUri, to, UriComponents.Path, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0));
            }
        }
    }

    public class SPServiceProxy : SPPersistedObject
    {
        public SPServiceProxy() { }
        protected SPServiceProxy(string name, SPFarm farm) : base(name, farm) { }
    }

    public class SPIisWebServiceProxy : SPServiceProxy
    {
        public SPIisWebServiceProxy() { }
        protected SPIisWebServiceProxy(SPFarm farm) : base(null, farm) { }
    }

    public class SPServiceApplicationProxy : SPPersistedObject
    {
        public SPServiceApplicationProxy() { }
        protected SPServiceApplicationProxy(string name, SPServiceProxy serviceProxy) : base(name, serviceProxy) { ServiceProxy = serviceProxy; }
        public SPServiceProxy ServiceProxy { get; private set; }
        public virtual void Unprovision(bool deleteData) { Status = SPObjectStatus.Disabled; Update(); }
    }

    public class SPIisWebServiceApplicationProxy : SPServiceApplicationProxy
    {
        public SPIisWebServiceApplicationProxy() { }
        /// <summary>
        /// The serviceEndpointUri argument is ignored and not kept, whereas SharePoint stores it on
        /// the proxy as its service endpoint address.
        /// </summary>
        protected SPIisWebServiceApplicationProxy(string name, SPIisWebServiceProxy serviceProxy, Uri serviceEndpointUri)
            : base(name, serviceProxy) { }

        /// <summary>Opens "client.config" in the given folder as a WCF client configuration.</summary>
        protected Configuration OpenClientConfiguration(string path)
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(path, "client.config") };
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }
    }

    public sealed class SPServiceApplicationProxyGroup
    {
        private readonly List<SPServiceApplicationProxy> proxies = new List<SPServiceApplicationProxy>();
        public static SPServiceApplicationProxyGroup Default { get; } = new SPServiceApplicationProxyGroup();
        public IEnumerable<SPServiceApplicationProxy> Proxies { get { return proxies.ToList(); } }
        public void Add(SPServiceApplicationProxy proxy) { if (!proxies.Contains(proxy)) proxies.Add(proxy); }
        /// <summary>
        /// This Update has an empty body, so nothing is persisted, unlike SharePoint, which saves
        /// the group's changes to the farm.
        /// </summary>
        public void Update() { }
    }
}

namespace Microsoft.SharePoint.Administration.AccessControl
{
    [Flags]
    public enum SPCentralAdministrationRights : ulong { None = 0, Read = 1, Write = 2, FullControl = 0x3FFFFFFF, ForceInt64 = 0x8000000000000000 }

    public sealed class SPNamedCentralAdministrationRights
    {
        public static readonly SPNamedCentralAdministrationRights FullControl = new SPNamedCentralAdministrationRights("Full Control", SPCentralAdministrationRights.FullControl);
        public SPNamedCentralAdministrationRights(string name, SPCentralAdministrationRights rights) { Name = name; Rights = rights; }
        public string Name { get; private set; }
        public SPCentralAdministrationRights Rights { get; private set; }
    }
}
