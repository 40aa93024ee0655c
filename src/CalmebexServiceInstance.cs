/*
 * Per-server instance of the Calmebex IIS web service; it adds only a display type name to the
 * base class.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;

namespace Calmebex.ServiceLibrary
{
    [Guid("0EBCD546-373C-4c1e-83BD-1D3B504F3E98")]
    public class CalmebexServiceInstance : SPIisWebServiceInstance
    {
        // ------------------------------------------------------------------------------------------------
        // Constructors
        // ------------------------------------------------------------------------------------------------
        public CalmebexServiceInstance()
        {
        }

        /// <summary>
        /// Binds the instance to one server and to the farm-level CalmebexService.
        /// </summary>
        public CalmebexServiceInstance(SPServer server, CalmebexService service)
            : base(server, service)
        {
        }

        // ------------------------------------------------------------------------------------------------
        // Public properties
        // ------------------------------------------------------------------------------------------------
        public override string TypeName
        {
            get
            {
                // This display name is separate from the service application's TypeName.
                return "Super-Duper Super-Cool Service";
            }
        }
    }
}
