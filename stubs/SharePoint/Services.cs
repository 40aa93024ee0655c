// Stand-in for SharePoint 2013's service-application plumbing (Microsoft.SharePoint): the service
// context and its scope, the round-robin load balancer, and the WCF set-up that SharePoint puts on
// channel factories and service hosts (claims identity and the original request URI). Plain
// in-memory code that lets the project's client and service run; it holds no project logic.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPServiceAuthenticationMode { Windows, Claims }

    public sealed class SPSiteSubscriptionIdentifier
    {
        public SPSiteSubscriptionIdentifier(Guid id) { Id = id; }
        public Guid Id { get; private set; }
    }

    public sealed class SPServiceContext
    {
        [ThreadStatic] internal static SPServiceContext current;
        private readonly SPServiceApplicationProxyGroup group;

        private SPServiceContext(SPServiceApplicationProxyGroup group, SPSiteSubscriptionIdentifier subscription)
        {
            this.group = group;
            SiteSubscriptionId = subscription;
        }
        public SPSiteSubscriptionIdentifier SiteSubscriptionId { get; private set; }

        /// <summary>The context of the current request or scope; null outside both.</summary>
        public static SPServiceContext Current { get { return current; } }
        public static SPServiceContext GetContext(SPServiceApplicationProxyGroup group, SPSiteSubscriptionIdentifier subscriptionId)
        {
            return group == null ? null : new SPServiceContext(group, subscriptionId);
        }
        public SPServiceApplicationProxy GetDefaultProxy(Type proxyType)
        {
            return group.Proxies.FirstOrDefault(p => proxyType.IsInstanceOfType(p));
        }
    }

    public sealed class SPServiceContextScope : IDisposable
    {
        private readonly SPServiceContext previous;
        public SPServiceContextScope(SPServiceContext context) { previous = SPServiceContext.current; SPServiceContext.current = context; }
        public void Dispose() { SPServiceContext.current = previous; }
    }

    public enum SPServiceLoadBalancerStatus { Succeeded, Failed }

    public abstract class SPServiceLoadBalancerContext
    {
        public abstract Uri EndpointAddress { get; }
        public SPServiceLoadBalancerStatus Status { get; set; }
        public abstract void EndOperation();
    }

    public abstract class SPServiceLoadBalancer
    {
        protected SPServiceLoadBalancer(Uri serviceApplicationAddress) { ServiceApplicationAddress = serviceApplicationAddress; }
        public Uri ServiceApplicationAddress { get; private set; }
        public abstract SPServiceLoadBalancerContext BeginOperation();
        public virtual void Provision() { }
        public virtual void Unprovision() { }
    }

    /// <summary>
    /// Hands out the endpoints of the application in turn. An endpoint whose operation ended with
    /// status Failed is left out until every endpoint has failed.
    /// </summary>
    public sealed class SPRoundRobinServiceLoadBalancer : SPServiceLoadBalancer
    {
        private readonly HashSet<Uri> failed = new HashSet<Uri>();
        private int next;

        public SPRoundRobinServiceLoadBalancer(Uri serviceApplicationAddress) : base(serviceApplicationAddress) { }

        /// <summary>Stand-in: the endpoints whose last operation failed.</summary>
        public IEnumerable<Uri> FailedEndpoints { get { lock (failed) return failed.ToList(); } }

        private List<Uri> Endpoints()
        {
            Uri address = ServiceApplicationAddress;
            if (!address.Scheme.Equals("urn")) return new List<Uri> { address };
            Guid id = new Guid(address.AbsoluteUri.Substring(address.AbsoluteUri.LastIndexOf(':') + 1));
            SPIisWebServiceApplication app = SPFarm.Local.GetObject(id) as SPIisWebServiceApplication;
            if (app == null || app.Status != SPObjectStatus.Online) return new List<Uri>();
            return app.Endpoints.Select(e => e.ListenUri).ToList();
        }

        public override SPServiceLoadBalancerContext BeginOperation()
        {
            lock (failed)
            {
                List<Uri> all = Endpoints();
                if (all.Count == 0) throw new EndpointNotFoundException("No endpoint for " + ServiceApplicationAddress);
                List<Uri> usable = all.Where(u => !failed.Contains(u)).ToList();
                if (usable.Count == 0) { failed.Clear(); usable = all; }
                return new Context(this, usable[next++ % usable.Count]);
            }
        }

        private sealed class Context : SPServiceLoadBalancerContext
        {
            private readonly SPRoundRobinServiceLoadBalancer owner;
            private readonly Uri address;
            public Context(SPRoundRobinServiceLoadBalancer owner, Uri address) { this.owner = owner; this.address = address; }
            public override Uri EndpointAddress { get { return address; } }
            public override void EndOperation()
            {
                lock (owner.failed)
                {
                    if (Status == SPServiceLoadBalancerStatus.Failed) owner.failed.Add(address);
                    else owner.failed.Remove(address);
                }
            }
        }
    }

    /// <summary>
    /// The client half of SharePoint's WCF set-up. The calling user travels in a message header,
    /// standing in for the claims token that SharePoint issues.
    /// </summary>
    public static class SPChannelFactoryOperations
    {
        internal const string IdentityHeader = "SPCallingIdentity";
        internal const string HeaderNamespace = "urn:sharepoint:standin";

        /// <summary>
        /// Does nothing in this stub, whereas SharePoint sets the factory's credentials for the
        /// given authentication mode here, so the mode argument has no effect.
        /// </summary>
        public static void ConfigureCredentials<TChannel>(this ChannelFactory<TChannel> factory, SPServiceAuthenticationMode mode) { }

        public static TChannel CreateChannelAsProcess<TChannel>(this ChannelFactory<TChannel> factory, EndpointAddress address)
        {
            return CreateChannel(factory, address, WindowsIdentityName());
        }

        public static TChannel CreateChannelActingAsLoggedOnUser<TChannel>(this ChannelFactory<TChannel> factory, EndpointAddress address)
        {
            IPrincipal p = Thread.CurrentPrincipal;
            string user = p != null && p.Identity != null && p.Identity.IsAuthenticated ? p.Identity.Name : WindowsIdentityName();
            return CreateChannel(factory, address, user);
        }

        private static string WindowsIdentityName() { return Environment.UserDomainName + "\\" + Environment.UserName; }

        private static TChannel CreateChannel<TChannel>(ChannelFactory<TChannel> factory, EndpointAddress address, string user)
        {
            // Mono gap: aborting one faulted channel also aborts the factory's shared inner
            // channel factory, and later channels fail with ObjectDisposedException. A closed
            // inner factory is dropped here so that the next one is made.
            System.Reflection.PropertyInfo opened = typeof(ChannelFactory).GetProperty("OpenedChannelFactory", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            ICommunicationObject inner = opened == null ? null : opened.GetValue(factory) as ICommunicationObject;
            if (inner != null && inner.State != CommunicationState.Opened && inner.State != CommunicationState.Created) opened.SetValue(factory, null);
            AddressHeader header = AddressHeader.CreateAddressHeader(IdentityHeader, HeaderNamespace, user);
            return factory.CreateChannel(new EndpointAddress(address.Uri, header));
        }
    }

    /// <summary>
    /// The host half of SharePoint's WCF set-up: each call gets the caller's identity as its
    /// security context and the request URI as the message property "OriginalHttpRequestUri".
    /// </summary>
    public static class SPServiceHostOperations
    {
        /// <summary>
        /// Also does IIS's part: the host's base address names the service application, and the
        /// endpoints come from the web.config in the application's install folder.
        /// </summary>
        public static void Configure(ServiceHostBase serviceHost, SPServiceAuthenticationMode authenticationMode)
        {
            serviceHost.Description.Behaviors.Add(new CallerBehavior());
            serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            if (serviceHost.Description.Endpoints.Count > 0) return;
            string[] segments = serviceHost.BaseAddresses[0].Segments;
            SPIisWebServiceApplication app = (SPIisWebServiceApplication)SPFarm.Local.GetObject(new Guid(segments[segments.Length - 2].TrimEnd('/')));
            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(
                new System.Configuration.ExeConfigurationFileMap { ExeConfigFilename = System.IO.Path.Combine(app.InstallPathOf, "web.config") },
                System.Configuration.ConfigurationUserLevel.None);
            System.ServiceModel.Configuration.ServiceModelSectionGroup group = System.ServiceModel.Configuration.ServiceModelSectionGroup.GetSectionGroup(config);
            foreach (System.ServiceModel.Configuration.ServiceElement service in group.Services.Services)
            {
                if (service.Name != serviceHost.Description.ConfigurationName && service.Name != serviceHost.Description.ServiceType.FullName) continue;
                foreach (System.ServiceModel.Configuration.ServiceEndpointElement e in service.Endpoints)
                {
                    System.ServiceModel.Configuration.BindingCollectionElement bindings = group.Bindings[e.Binding];
                    Binding binding = (Binding)Activator.CreateInstance(bindings.BindingType);
                    System.ServiceModel.Configuration.IBindingConfigurationElement configured = bindings.ConfiguredBindings.FirstOrDefault(b => b.Name == e.BindingConfiguration);
                    if (configured != null) configured.ApplyConfiguration(binding);
                    serviceHost.AddServiceEndpoint(e.Contract, binding, e.Address.OriginalString);
                }
            }
        }

        private sealed class CallerBehavior : IServiceBehavior, IDispatchMessageInspector
        {
            public void AddBindingParameters(ServiceDescription d, ServiceHostBase h, System.Collections.ObjectModel.Collection<ServiceEndpoint> e, BindingParameterCollection p) { }
            public void Validate(ServiceDescription d, ServiceHostBase h) { }
            public void ApplyDispatchBehavior(ServiceDescription d, ServiceHostBase host)
            {
                foreach (ChannelDispatcher cd in host.ChannelDispatchers.OfType<ChannelDispatcher>())
                    foreach (EndpointDispatcher ed in cd.Endpoints)
                        ed.DispatchRuntime.MessageInspectors.Add(this);
            }

            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                int i = request.Headers.FindHeader(SPChannelFactoryOperations.IdentityHeader, SPChannelFactoryOperations.HeaderNamespace);
                string user = i < 0 ? "anonymous" : request.Headers.GetHeader<string>(i);
                GenericIdentity identity = new GenericIdentity(user, "Claims");
                request.Properties["OriginalHttpRequestUri"] = request.Headers.To;
                ServiceSecurityContext context = new ServiceSecurityContext(new IdentityPolicy(identity).AsList());
                request.Properties.Security = new System.ServiceModel.Security.SecurityMessageProperty { ServiceSecurityContext = context };
                // Mono gap: ServiceSecurityContext.Current is a static that Mono never sets, and
                // its PrimaryIdentity is always empty; both are set for the call here.
                System.Reflection.FieldInfo primary = typeof(ServiceSecurityContext).GetField("primary_identity", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                System.Reflection.FieldInfo current = typeof(ServiceSecurityContext).GetField("current", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (primary != null) primary.SetValue(context, identity);
                if (current != null) current.SetValue(null, context);
                return null;
            }

            public void BeforeSendReply(ref Message reply, object correlationState) { }
        }

        private sealed class IdentityPolicy : System.IdentityModel.Policy.IAuthorizationPolicy
        {
            private readonly IIdentity identity;
            public IdentityPolicy(IIdentity identity) { this.identity = identity; }
            public string Id { get; } = Guid.NewGuid().ToString();
            public System.IdentityModel.Claims.ClaimSet Issuer { get { return System.IdentityModel.Claims.ClaimSet.System; } }
            public bool Evaluate(System.IdentityModel.Policy.EvaluationContext context, ref object state)
            {
                context.Properties["Identities"] = new List<IIdentity> { identity };
                return true;
            }
            public System.Collections.ObjectModel.ReadOnlyCollection<System.IdentityModel.Policy.IAuthorizationPolicy> AsList()
            {
                return new System.Collections.ObjectModel.ReadOnlyCollection<System.IdentityModel.Policy.IAuthorizationPolicy>(new List<System.IdentityModel.Policy.IAuthorizationPolicy> { this });
            }
        }
    }
}

namespace Microsoft.SharePoint.Administration.Claims
{
    /// <summary>Encodes a caller the way SharePoint writes a Windows claim: "i:0#.w|name".</summary>
    public sealed class SPClaimProviderManager
    {
        public static SPClaimProviderManager Local { get; } = new SPClaimProviderManager();
        /// <summary>
        /// Every identity gets the Windows prefix here, whereas SharePoint chooses the encoding by
        /// the kind of identity, so a forms or other claims user is written differently there.
        /// </summary>
        public string GetUserIdentifierEncodedClaim(System.Security.Principal.IIdentity identity) { return "i:0#.w|" + identity.Name; }
        public string ConvertClaimToIdentifier(string encodedClaim)
        {
            int bar = encodedClaim.IndexOf('|');
            return bar < 0 ? encodedClaim : encodedClaim.Substring(bar + 1);
        }
    }
}
