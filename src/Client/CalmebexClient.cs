/*
 * Forwards each ICalmebexService operation to a remote service instance picked by the proxy's load
 * balancer. The constructor settles which SharePoint service context to use. Each public method
 * wraps its remote call in a lambda that writes into a captured local, and passes it to
 * ExecuteOnChannel. ExecuteOnChannel finds the default proxy, starts a load-balancer operation and
 * asks GetChannel for a channel to the chosen endpoint. It then runs the lambda, closes the
 * channel and ends the operation. The channel factory is static, so it is built once per
 * application domain and shared by every instance; every call here passes false, so channels act
 * as the logged-on user.
 */
namespace Calmebex.ServiceLibrary.Client
{
    using System;
    using System.Configuration;
    using System.Diagnostics.CodeAnalysis;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Configuration;
    using VDS.RDF.Query;
    using Calmebex.ServiceLibrary.Services;
    using VDS.RDF;
    using System.Collections.Generic;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;

    /// <summary>
    /// Client for the CALMEBEX service: each call resolves the default proxy, takes an endpoint from
    /// its load balancer and runs one operation on a fresh channel.
    /// </summary>
    public class CalmebexClient : ICalmebexService
    {
        /// <summary>
        /// Set once by the constructor and never null afterwards; ExecuteOnChannel uses it both to
        /// find the proxy and as the ambient context while the channel is in use.
        /// </summary>
        private SPServiceContext serviceContext;

        /// <summary>
        /// Guards only the one-time creation of the shared factory below.
        /// </summary>
        private static object s_ChannelFactoryLock = new object();
        /// <summary>
        /// Built from the configuration of whichever proxy first reaches GetChannel; later proxies'
        /// configuration is never read, so a changed endpoint configuration needs a new application
        /// domain.
        /// </summary>
        private static ChannelFactory<ICalmebexService> s_ChannelFactory;

        public CalmebexClient()
            : this(null)
        {
        }

        /// <summary>
        /// Resolution order: the argument, then SPServiceContext.Current, then a context for the
        /// default proxy group.
        /// </summary>
        public CalmebexClient(SPServiceContext serviceContext)
        {
            if (serviceContext == null)
            {
                if (SPServiceContext.Current != null)
                {
                    // Use the current service context
                    this.serviceContext = SPServiceContext.Current;
                }
                else
                {
                    // Get a context containing the global proxy group
                    this.serviceContext = SPServiceContext.GetContext(SPServiceApplicationProxyGroup.Default, new SPSiteSubscriptionIdentifier(Guid.Empty));
                }
            }
            else
            {
                this.serviceContext = serviceContext;
            }

            // Check if no context has been passed in.
            if (this.serviceContext == null)
            {
                // Reachable only when the argument is null and the fallback lookup also yields
                // null.
                throw new ArgumentNullException("serviceContext");
            }
        }

        /// <summary>
        /// When asProcess is true the channel runs under the process identity; otherwise it acts as
        /// the logged-on user.
        /// </summary>
        private void ExecuteOnChannel(CodeToExecuteOnChannel codeBlock, bool asProcess)
        {
            if (null == codeBlock)
            {
                throw new ArgumentNullException("codeBlock");
            }

            CalmebexServiceApplicationProxy proxy =
              (CalmebexServiceApplicationProxy)serviceContext.GetDefaultProxy(typeof(CalmebexServiceApplicationProxy));
            if (null == proxy)
            {
                throw new InvalidOperationException("service proxy not found.");
            }

            SPServiceLoadBalancer loadBalancer = proxy.LoadBalancer;
            if (null == loadBalancer)
            {
                throw new InvalidOperationException("load balancer not found.");
            }

            // Get the next service instance.
            SPServiceLoadBalancerContext loadBalancerContext = loadBalancer.BeginOperation();
            // The outer finally ends the load-balancer operation on every path, including failures
            // in GetChannel, the code block or Close.
            try
            {
                   try
                   {
                          // Makes serviceContext current while the channel is created and used,
                          // including when this client was given an explicit context.
                          using (new SPServiceContextScope(serviceContext))
                          {
                              // Communicate with the service instance.
                              ICalmebexService channel = GetChannel(proxy, loadBalancerContext.EndpointAddress, asProcess);
                              try
                              {
                                    // If the code block throws, Close is skipped and the finally
                                    // below aborts the channel instead.
                                    codeBlock(channel);
                                    ((IChannel)channel).Close();
                              }
                              finally
                              {
                                    // Catches any state other than Closed, for example after the
                                    // code block throws or Close itself fails, so no channel is
                                    // left open.
                                    if (((IChannel)channel).State != CommunicationState.Closed)
                                    {
                                          ((IChannel)channel).Abort();
                                    }
                              }
                          }
                   }
                   catch (EndpointNotFoundException)
                   {
                          // Mark up the instance as failed so that it is no longer load balanced
                          // for new clients.
                          loadBalancerContext.Status = SPServiceLoadBalancerStatus.Failed;

                          // Only an unreachable endpoint marks the instance failed; other faults
                          // leave its status unchanged. The rethrow keeps the original exception
                          // for the caller.
                          throw;
                   }
            }
            finally
            {
                   // Must follow BeginOperation exactly once, whether the call succeeded or not.
                   loadBalancerContext.EndOperation();
            }
        }

        private ICalmebexService GetChannel(CalmebexServiceApplicationProxy proxy, Uri address, bool asProcess)
        {
            #region parameter validation
            if (null == proxy)
            {
                throw new ArgumentNullException("proxy");
            }

            if (null == address)
            {
                throw new ArgumentNullException("address");
            }
            #endregion

            // Create the channel factory if not already loaded for this application domain.
            if (null == s_ChannelFactory)
            {
                // Double-checked locking: the unlocked test skips the lock once the factory
                // exists.
                lock (s_ChannelFactoryLock)
                {
                    // Repeated inside the lock because another thread may have built the factory
                    // while this one waited.
                    if (null == s_ChannelFactory)
                    {
                        // Uses the endpoint named "https" from the proxy's client configuration.
                        s_ChannelFactory =
                          new ConfigurationChannelFactory<ICalmebexService>("https", proxy.Configuration, null);
                        // Credentials are set on the factory before any channel is created, so
                        // every channel uses claims authentication.
                        s_ChannelFactory.ConfigureCredentials(SPServiceAuthenticationMode.Claims);
                        // Applied once to the factory's endpoint, before any channel exists.
                        RdfWireSerializerBehavior.applyTo(s_ChannelFactory.Endpoint);
                    }
                }
            }

            if (asProcess)
            {
                // Each call gets a new channel; the factory, not the channel, is reused.
                return s_ChannelFactory.CreateChannelAsProcess(new EndpointAddress(address));
            }
            else
            {
                return s_ChannelFactory.CreateChannelActingAsLoggedOnUser(new EndpointAddress(address));
            }
        }


        public string GetServiceDebug()
        {
            string result = null;
            // The initial null only gives the captured local a definite value. A failed call
            // throws instead of returning it.
            ExecuteOnChannel((channel) => result = channel.GetServiceDebug(), false);
            return result;
        }

        public void Reinitialize()
        {
            ExecuteOnChannel((channel) => channel.Reinitialize(), false);
        }

        public bool IsReady(string url, string type, string user, string pass)
        {
            bool result = false;
            ExecuteOnChannel((channel) => result = channel.IsReady(url, type, user, pass), false);
            return result;
        }

        public bool IsCurrentReady()
        {
            bool result = false;
            ExecuteOnChannel((channel) => result = channel.IsCurrentReady(), false);
            return result;
        }

        public SparqlResultSet Sparql(string sparqlQueryText)
        {
            SparqlResultSet result = null;
            ExecuteOnChannel((channel) => result = channel.Sparql(sparqlQueryText), false);
            return result;
        }

        public List<Uri> ListGraphs()
        {
            List<Uri> result = new List<Uri>();
            // The empty list is replaced by whatever the service returns, null included, so
            // callers cannot rely on a non-null result.
            ExecuteOnChannel((channel) => result = channel.ListGraphs(), false);
            return result;
        }

        public void Sparqlupdate(string commandText)
        {
            ExecuteOnChannel((channel) => channel.Sparqlupdate(commandText), false);
        }

        public void Insert(string prefixes, string triples, string graph)
        {
            ExecuteOnChannel((channel) => channel.Insert(prefixes, triples, graph), false);
        }

        public void LoadGraph(string path, string language)
        {
            ExecuteOnChannel((channel) => channel.LoadGraph(path, language), false);
        }

        public List<Fact> GetFactsForInstance(IUriNode graph, IUriNode instance, IUriNode predicate)
        {
            List<Fact> result = new List<Fact>();
            ExecuteOnChannel((channel) => result = channel.GetFactsForInstance(graph, instance, predicate), false);
            return result;
        }

        public List<Fact> GetAllFactsForInstance(IUriNode graph, IUriNode instance)
        {
            List<Fact> result = new List<Fact>();
            ExecuteOnChannel((channel) => result = channel.GetAllFactsForInstance(graph, instance), false);
            return result;
        }
   
        public List<IUriNode> GetAllInstancesRelatedToMe(IUriNode graph, IUriNode instance)
        {
            List<IUriNode> result = new List<IUriNode>();
            ExecuteOnChannel((channel) => result = channel.GetAllInstancesRelatedToMe(graph, instance), false);
            return result;
        }

        public List<IUriNode> GetAllInstancesRelatedFromMe(IUriNode graph, IUriNode instance)
        {
            List<IUriNode> result = new List<IUriNode>();
            ExecuteOnChannel((channel) => result = channel.GetAllInstancesRelatedFromMe(graph, instance), false);
            return result;
        }

        /// <summary>
        /// Every public member's lambda is passed to ExecuteOnChannel as this type.
        /// </summary>
        private delegate void CodeToExecuteOnChannel(ICalmebexService channel);

        public String GetCalmebexSAGUID()
        {
            string result = null;
            ExecuteOnChannel((channel) => result = channel.GetCalmebexSAGUID(), false);
            return result;
        }

        /// <summary>
        /// The id comes from the remote service, then is resolved in the local farm configuration;
        /// null if no CalmebexServiceApplication has that id.
        /// </summary>
        public CalmebexServiceApplication GetCalmebexServiceApplication()
        {
            // Runs the same remote call as GetCalmebexSAGUID, then resolves the id locally.
            string result = null;
            ExecuteOnChannel((channel) => result = channel.GetCalmebexSAGUID(), false);
            // new Guid throws ArgumentNullException when the service returns null and
            // FormatException when the text is not in a GUID format, so these fail rather than
            // return null.
            Guid id = new Guid(result);
            // The as cast also yields null when the id belongs to a farm object of another type.
            CalmebexServiceApplication sa = SPFarm.Local.GetObject(id) as CalmebexServiceApplication;
            return sa;
        }
    }
}
