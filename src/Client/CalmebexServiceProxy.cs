/*
 * Client-side proxy service that lets the farm create connections to Calmebex service
 * applications. The attribute's GUID is the same as the Guid on CalmebexServiceApplication, which
 * ties proxies of this type to that application type at version 1.0.0.0. Only
 * CalmebexServiceApplicationProxy is offered, and any other requested type is rejected.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;

namespace Calmebex.ServiceLibrary.Client
{
    [Guid("4DE3E259-EC52-4841-9D5B-B9A3AA095B51")]
    [SupportedServiceApplication("12A1BE54-04E7-4457-B8FE-6E11647E7EA7", "1.0.0.0", typeof(CalmebexServiceApplicationProxy))]
    public class CalmebexServiceProxy : SPIisWebServiceProxy, IServiceProxyAdministration
    {
        // ------------------------------------------------------------------------------------------------
        // Constructors
        // ------------------------------------------------------------------------------------------------
        public CalmebexServiceProxy()
        {
        }

        public CalmebexServiceProxy(SPFarm farm) : base(farm)
        {
        }

        // ------------------------------------------------------------------------------------------------
        // Public methods
        // ------------------------------------------------------------------------------------------------

#region "IServiceProxyAdministration methods"
        
        Type[] IServiceProxyAdministration.GetProxyTypes()
        {
            return new Type[]
            {
                typeof(CalmebexServiceApplicationProxy)
            };
        }

        SPPersistedTypeDescription IServiceProxyAdministration.GetProxyTypeDescription(Type serviceApplicationProxyType)
        {
            // The description is returned only for the proxy type listed by GetProxyTypes; any
            // other type throws NotSupportedException.
            if (serviceApplicationProxyType != typeof(CalmebexServiceApplicationProxy)) throw new NotSupportedException();

            return new SPPersistedTypeDescription("Calmebex Service Proxy", "Connects to a Calmebex Service Application for managing super cool things.");
        }

        SPServiceApplicationProxy IServiceProxyAdministration.CreateProxy(Type serviceApplicationProxyType, string name, Uri serviceApplicationUri, SPServiceProvisioningContext provisioningContext)
        {
            if (serviceApplicationProxyType != typeof(CalmebexServiceApplicationProxy)) throw new NotSupportedException();

            // The new proxy is bound to this proxy service and points at the given application
            // URI; the type check above runs first, so no other proxy type can be built.
            return new CalmebexServiceApplicationProxy(name, this, serviceApplicationUri);
        }
#endregion
    }
}
