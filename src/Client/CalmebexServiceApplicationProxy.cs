namespace Calmebex.ServiceLibrary.Client
{
  using System;
  using System.Configuration;
  using System.Runtime.InteropServices;
  using Microsoft.SharePoint.Administration;
  using Microsoft.SharePoint.Administration.Claims;
  using Microsoft.SharePoint.Utilities;

  [IisWebServiceApplicationProxyBackupBehavior]
  [Guid("D49DF84A-77E3-47f9-85D3-965FA3D9E305")]
  public class CalmebexServiceApplicationProxy : SPIisWebServiceApplicationProxy
  {
    /// <remarks>
    /// Must be declared with <see cref="PersistedAttribute"/> so that any changes will
    /// be preserved in the configuration database.
    /// </remarks>
    [Persisted]
    private Microsoft.SharePoint.SPServiceLoadBalancer loadBalancer;

    /// <summary>
    /// Parameterless constructor for deserialization from the configuration database; it does not
    /// create the balancer.
    /// </summary>
    public CalmebexServiceApplicationProxy()
    {
    }

    /// <summary>
    /// Each proxy gets a round-robin balancer over the service application's address.
    /// </summary>
    public CalmebexServiceApplicationProxy(string name, CalmebexServiceProxy serviceProxy, Uri serviceApplicationAddress)
      : base(name, serviceProxy, serviceApplicationAddress)
    {
      loadBalancer = new Microsoft.SharePoint.SPRoundRobinServiceLoadBalancer(serviceApplicationAddress);
    }

    public override string TypeName
    {
      get
      {
        return "CALMEBEX Application Proxy";
      }
    }

    /// <summary>
    /// The balancer is provisioned before the base proxy and unprovisioned before it on removal.
    /// </summary>
    public override void Provision()
    {
      loadBalancer.Provision();
      base.Provision();
    }

    public override void Unprovision(bool deleteData)
    {
      loadBalancer.Unprovision();
      base.Unprovision(deleteData);
    }

    internal Microsoft.SharePoint.SPServiceLoadBalancer LoadBalancer
    {
      get
      {
        return this.loadBalancer;
      }
    }

    /// <summary>
    /// Opened from the versioned setup path on each access; CalmebexClient reads it only when it first
    /// builds its shared factory.
    /// </summary>
    internal Configuration Configuration
    {
      get
      {
        return this.OpenClientConfiguration(SPUtility.GetVersionedGenericSetupPath(@"WebClients\CalmebexServiceApplication", 15));
      }
    }
  }
}
