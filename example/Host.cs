using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Text.RegularExpressions;
using Calmebex.ServiceLibrary;
using Calmebex.ServiceLibrary.Client;
using Microsoft.SharePoint.Administration;

namespace Calmebex.Example
{
    /// <summary>
    /// Does the host's part that SharePoint does when it loads this library: registers the farm
    /// service and its instance on this server, creates and provisions the service application,
    /// hosts its WCF service the way IIS does (from the .svc file in the install folder) and
    /// connects a proxy in the default proxy group.
    /// </summary>
    public static class Host
    {
        public static CalmebexServiceApplication Start(string triplestoreType, string triplestoreUrl)
        {
            CalmebexService service = SPFarm.Local.Services.GetValue<CalmebexService>();
            if (service == null)
            {
                service = new CalmebexService(SPFarm.Local);
                service.Update();
                new CalmebexServiceInstance(SPServer.Local, service).Provision();
            }

            CalmebexServiceApplication application = new CalmebexServiceApplication("CALMEBEX", service, new SPIisWebServiceApplicationPool("CalmebexAppPool"));
            application.Update();
            SPARQLSettingsStorage.storeSettings(application, triplestoreUrl, triplestoreType, "");
            application.Provision();

            ServeWcf(application);

            CalmebexServiceProxy serviceProxy = new CalmebexServiceProxy(SPFarm.Local);
            serviceProxy.Update();
            SPServiceApplicationProxy proxy = ((IServiceProxyAdministration)serviceProxy).CreateProxy(
                typeof(CalmebexServiceApplicationProxy), "CALMEBEX Proxy", application.Uri, null);
            proxy.Update();
            SPServiceApplicationProxyGroup.Default.Add(proxy);
            SPServiceApplicationProxyGroup.Default.Update();
            proxy.Provision();
            return application;
        }

        /// <summary>IIS's part: the .svc file names the service and its host factory.</summary>
        private static ServiceHostBase ServeWcf(SPIisWebServiceApplication application)
        {
            string svc = Directory.GetFiles(application.InstallPathOf, "*.svc")[0];
            string directive = File.ReadAllText(svc);
            string serviceName = Regex.Match(directive, "Service=\"([^\"]+)\"").Groups[1].Value;
            string factoryName = Regex.Match(directive, "Factory=\"([^\"]+)\"").Groups[1].Value;
            ServiceHostFactoryBase factory = (ServiceHostFactoryBase)Activator.CreateInstance(Type.GetType(factoryName, true), true);
            Uri baseAddress = new Uri(SPIisWebService.BaseAddress + "/" + application.Id.ToString("N") + "/" + Path.GetFileName(svc));
            ServiceHostBase host = factory.CreateServiceHost(serviceName, new[] { baseAddress });
            host.Open();
            return host;
        }
    }
}
