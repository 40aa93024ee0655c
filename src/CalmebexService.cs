using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;

namespace Calmebex.ServiceLibrary
{
    /// <summary>
    /// The Guid attribute pins this type's identity to a fixed value instead of one derived from
    /// its name; keep it unchanged across builds.
    /// </summary>
    [Guid("6810AFD9-3137-4bc2-8AF1-00EB8461A862")]
    public sealed class CalmebexService : SPIisWebService, IServiceAdministration
    {
        // ------------------------------------------------------------------------------------------------
        // Constructors
        // ------------------------------------------------------------------------------------------------

        public CalmebexService()
        {
        }
        
        /// <summary>
        /// This constructor binds the service to a farm; the parameterless one is kept for the
        /// persistence layer to rebuild the object.
        /// </summary>
        public CalmebexService(SPFarm farm) : base(farm)
        {
        }

        // ------------------------------------------------------------------------------------------------
        // Public Methods
        // ------------------------------------------------------------------------------------------------
        /// <summary>
        /// Gets an array of application types provided by the service to the farm.
        /// </summary>
        Type[] IServiceAdministration.GetApplicationTypes()
        {
            // Only one application type is offered, and GetApplicationTypeDescription accepts
            // exactly this one.
            return new Type[]
            {
                typeof(CalmebexServiceApplication)
            };
        }

        /// <summary>
        /// Gets the description to be used in the create application page.
        /// </summary>
        SPPersistedTypeDescription IServiceAdministration.GetApplicationTypeDescription(Type serviceApplicationType)
        {
            // The comparison is exact type equality, so subclasses are rejected too.
            if (serviceApplicationType != typeof(CalmebexServiceApplication))
            {
                throw new NotSupportedException();
            }

            // Name and description shown on the create application page.
            return new SPPersistedTypeDescription("CALMEBEX-SemanticWeb Service", "The CALMEBEX-SemanticWeb service application.");
        }

        /// <summary>
        /// Returns the link to create New Calmebex Services.
        /// The link is show in Central Administration - Manage service applications
        /// page
        /// </summary>
        /// <param name="serviceApplicationType">Type of service application</param>
        /// <returns>appropriate SPAdministrationLink for this type of service application</returns>
        public override SPAdministrationLink GetCreateApplicationLink(Type serviceApplicationType)
        {
            // Every application type gets the same creation page; the parameter is not used.
            return new SPAdministrationLink("/_admin/CalmebexServiceApplication/default.aspx");
        }

        public override SPCreateApplicationOptions GetCreateApplicationOptions(Type serviceApplicationType)
        {
            // No extra create options are offered.
            return SPCreateApplicationOptions.None;
        }

        /// <summary>
        /// Creating a service application through this interface is not supported.
        /// </summary>
        SPServiceApplication IServiceAdministration.CreateApplication(string name, Type serviceApplicationType, SPServiceProvisioningContext provisioningContext)
        {
            // Applications are created through the page from GetCreateApplicationLink, not through
            // this interface.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creating a proxy through this interface is not supported.
        /// </summary>
        SPServiceApplicationProxy IServiceAdministration.CreateProxy(
            string name, SPServiceApplication serviceApplication, SPServiceProvisioningContext provisioningContext)
        {
            throw new NotSupportedException();
        }
    }
}
