/*
 * Defines the farm-level service application that hosts the Calmebex web service in IIS: it sets
 * the rights offered in Central Administration, where the service files live, and the link to its
 * management page. Provision deletes any existing endpoints, registers one HTTPS endpoint at the
 * "secure" relative address, brings the parent service and the application online, and persists
 * both. Unprovision deletes the endpoints before the base class tears the application down. Two
 * static helpers find applications of this type through the local farm's CalmebexService.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.AccessControl;
using Microsoft.SharePoint.Utilities;

namespace Calmebex.ServiceLibrary
{
    [Guid("12A1BE54-04E7-4457-B8FE-6E11647E7EA7")]
    [IisWebServiceApplicationBackupBehaviorAttribute]
    public class CalmebexServiceApplication : SPIisWebServiceApplication
    {
        // ------------------------------------------------------------------------------------------------
        // Protected properties
        // ------------------------------------------------------------------------------------------------
        protected override SPNamedCentralAdministrationRights[] AdministrationAccessRights
        {
            get
            {
                // Two rights are offered: the standard full control, and a named "Special
                // Permissions" right whose bits come from CalmebexRights.SpecialPermissions.
                return new SPNamedCentralAdministrationRights[]
                {
                    SPNamedCentralAdministrationRights.FullControl,
                    new SPNamedCentralAdministrationRights("Special Permissions", GetCentralAdminRights((ulong)CalmebexRights.SpecialPermissions)),
                };
            }
        }
        private SPCentralAdministrationRights GetCentralAdminRights(ulong rights)
        {
            // The CalmebexRights bits are cast directly onto the SharePoint rights type, so they
            // occupy the same bit positions; the ForceInt64 flag is then ORed into the value.
            SPCentralAdministrationRights spRights = (SPCentralAdministrationRights)rights;
            spRights |= SPCentralAdministrationRights.ForceInt64;
            return spRights;
        }
        protected override string VirtualPath
        {
            get
            {
                return "SuperCool.svc";
            }
        }

        protected override string DefaultEndpointName
        {
            get
            {
                // This name matches the endpoint registered in Provision, so the HTTPS endpoint
                // becomes the default.
                return "https";
            }
        }

        protected override string InstallPath
        {
            get
            {
                // The second argument, 15, selects the versioned setup folder that this path is
                // resolved against.
                return SPUtility.GetVersionedGenericSetupPath(@"WebServices\CalmebexServiceApplication", 15);
            }
        }

        public override SPAdministrationLink ManageLink
        {
            get
            {
                // The "N" format writes the Id as 32 hex digits with no hyphens.
                return new SPAdministrationLink("/_admin/CalmebexServiceApplication/Manage.aspx?ApplicationId=" + Id.ToString("N"));
            }
        }

        // ------------------------------------------------------------------------------------------------
        // Constructors
        // ------------------------------------------------------------------------------------------------
        [EditorBrowsable(EditorBrowsableState.Never)]
        public CalmebexServiceApplication()
        {
        }

        public CalmebexServiceApplication(string name, CalmebexService service, SPIisWebServiceApplicationPool applicationPool)
            : base(name, service, applicationPool)
        {
        }

        // ------------------------------------------------------------------------------------------------
        // Public properties
        // ------------------------------------------------------------------------------------------------
        public override string TypeName
        {
            get
            {
                return "CALMEBEX Service Application";
            }
        }

        // ------------------------------------------------------------------------------------------------
        // Public Methods
        // ------------------------------------------------------------------------------------------------
        public override void Provision()
        {
            base.Provision();

            // An empty Id means the object has not been stored yet; Update persists it and assigns
            // an Id before endpoints are attached to it.
            if (Id == Guid.Empty)
            {
                this.Update();
            }

            // Existing endpoints are removed first, because RegisterEndpoint skips any name that
            // is already present and would otherwise keep a stale "https" endpoint.
            foreach (SPIisWebServiceEndpoint endpoint in Endpoints)
            {
                endpoint.Delete();
            }

            RegisterEndpoint(this, "https", SPIisWebServiceBindingType.Https, "secure");


            // The parent service must be online as well; it is updated only when its status
            // actually changes.
            if (Service.Status != SPObjectStatus.Online)
            {
                Service.Status = SPObjectStatus.Online;
                Service.Update();
            }

            Status = SPObjectStatus.Online;
            this.Update();
        }

        public override void Unprovision(bool deleteData)
        {
            // Endpoints are removed before the base class unprovisions the application.
            foreach (SPIisWebServiceEndpoint endpoint in Endpoints)
            {
                endpoint.Delete();
            }

            base.Unprovision(deleteData);
        }

        private static void RegisterEndpoint(
            SPIisWebServiceApplication serviceApplication,
            string name,
            SPIisWebServiceBindingType binding,
            string relativeAddress)
        {

            // Names are compared exactly; when a match is found, a message is written to the
            // console and nothing is added.
            foreach (SPIisWebServiceEndpoint existingEndpoint in serviceApplication.Endpoints)
            {
                if (existingEndpoint.Name == name)
                {
                    Console.WriteLine("Service endpoint {0} already exists, not recreating it", name);
                    return;
                }
            }

            // With a relative address, the new endpoint is provisioned straight away; with a null
            // or empty address, the endpoint is added under the default address and is not
            // provisioned here.
            if (!String.IsNullOrEmpty(relativeAddress))
            {
                SPIisWebServiceEndpoint endpoint = serviceApplication.AddServiceEndpoint(name, binding, relativeAddress);
                endpoint.Provision();
            }
            else
            {
                serviceApplication.AddServiceEndpoint(name, binding);
            }
        }


        public static CalmebexServiceApplication getCalmebexServiceApplication()
        {
            // Returns the first application under the farm service and ignores any others. It
            // throws InvalidOperationException when the service has no applications, and the cast
            // fails if that first application is of another type.
            CalmebexService gs = SPFarm.Local.Services.GetValue<CalmebexService>();
            foreach (SPServiceApplication sa in gs.Applications)
            {
                return (CalmebexServiceApplication)sa;
            }
            throw new InvalidOperationException("No Calmebex Service-Application installed");
            
        }

        public static CalmebexServiceApplication[] getAllCalmebexServiceApplications()
        {
            CalmebexService gs = SPFarm.Local.Services.GetValue<CalmebexService>();
            // Unlike the single-application lookup, other application types are filtered out
            // rather than cast, so an empty farm yields an empty array.
            return gs.Applications.Where(x => x is CalmebexServiceApplication).Cast<CalmebexServiceApplication>().ToArray();

        }
    }
}
