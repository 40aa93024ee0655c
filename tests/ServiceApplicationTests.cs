/*
 * Tests of the farm-level Calmebex objects: the service and the application type it describes,
 * provisioning of a service application and its endpoint, the service proxy and its application
 * proxy, and settings kept on an application with defaults. The last test checks that central
 * administration resolves to the farm's administration web application. All tests share the Farm
 * fixture through the "farm" collection and expect the farm to already hold a CalmebexService.
 * Applications created here are deleted at the end of their test so later lookups do not see them.
 */
using System;
using System.Linq;
using Calmebex.ServiceLibrary;
using Calmebex.ServiceLibrary.Client;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Calmebex.Tests
{
    [Collection("farm")]
    public class ServiceApplicationTests
    {
        /// <summary>
        /// Kept for its application URI, which the proxy test needs when creating a proxy.
        /// </summary>
        private readonly Farm farm;
        public ServiceApplicationTests(Farm farm) { this.farm = farm; }

        [Fact]
        public void FarmServiceDescribesItsApplicationType()
        {
            IServiceAdministration service = SPFarm.Local.Services.GetValue<CalmebexService>();
            Assert.Equal(new[] { typeof(CalmebexServiceApplication) }, service.GetApplicationTypes());
            Assert.Equal("CALMEBEX-SemanticWeb Service", service.GetApplicationTypeDescription(typeof(CalmebexServiceApplication)).Name);
            // Any type other than the service application type is rejected when asking for a
            // description.
            Assert.Throws<NotSupportedException>(() => service.GetApplicationTypeDescription(typeof(string)));
            // Creating an application through this interface is refused even for the supported
            // type. The create link checked below points to an admin page instead.
            Assert.Throws<NotSupportedException>(() => service.CreateApplication("x", typeof(CalmebexServiceApplication), null));
            CalmebexService concrete = (CalmebexService)service;
            Assert.Equal("/_admin/CalmebexServiceApplication/default.aspx", concrete.GetCreateApplicationLink(typeof(CalmebexServiceApplication)).Url);
            Assert.Equal(SPCreateApplicationOptions.None, concrete.GetCreateApplicationOptions(typeof(CalmebexServiceApplication)));
            // The service has exactly one instance, and it is online.
            SPServiceInstance instance = concrete.Instances.Single();
            Assert.IsType<CalmebexServiceInstance>(instance);
            Assert.Equal(SPObjectStatus.Online, instance.Status);
        }

        [Fact]
        public void ProvisionRegistersTheSecureEndpointAndUnprovisionRemovesIt()
        {
            CalmebexService service = SPFarm.Local.Services.GetValue<CalmebexService>();
            CalmebexServiceApplication app = new CalmebexServiceApplication("second", service, new SPIisWebServiceApplicationPool("pool"));
            app.Provision();
            // A second Provision must not add a second endpoint, because Single on the next line
            // fails if there are two.
            app.Provision();
            SPIisWebServiceEndpoint endpoint = app.Endpoints.Single();
            Assert.Equal("https", endpoint.Name);
            Assert.Equal("secure", endpoint.RelativeAddress);
            Assert.Equal(SPObjectStatus.Online, app.Status);
            Assert.Equal(SPObjectStatus.Online, service.Status);
            // The manage link embeds the application Id in "N" format, 32 hex digits without
            // hyphens.
            Assert.Equal("/_admin/CalmebexServiceApplication/Manage.aspx?ApplicationId=" + app.Id.ToString("N"), app.ManageLink.Url);
            Assert.Contains(app, CalmebexServiceApplication.getAllCalmebexServiceApplications());
            // Only checks that some Calmebex application is found, not that it is this one.
            Assert.NotNull(CalmebexServiceApplication.getCalmebexServiceApplication());

            // Unprovisioning drops the endpoint, and Delete then removes the application from the
            // farm-wide list.
            app.Unprovision(false);
            Assert.Empty(app.Endpoints);
            app.Delete();
            Assert.DoesNotContain(app, CalmebexServiceApplication.getAllCalmebexServiceApplications());
        }

        [Fact]
        public void ServiceProxyCreatesABalancedApplicationProxy()
        {
            // Reuses a proxy already in the farm or creates one.
            IServiceProxyAdministration admin = SPFarm.Local.ServiceProxies.OfType<CalmebexServiceProxy>().FirstOrDefault() ?? new CalmebexServiceProxy(SPFarm.Local);
            Assert.Equal(new[] { typeof(CalmebexServiceApplicationProxy) }, admin.GetProxyTypes());
            Assert.Equal("Calmebex Service Proxy", admin.GetProxyTypeDescription(typeof(CalmebexServiceApplicationProxy)).Name);
            // A type other than the application proxy type is refused.
            Assert.Throws<NotSupportedException>(() => admin.CreateProxy(typeof(string), "p", farm.Application.Uri, null));

            CalmebexServiceApplicationProxy proxy = (CalmebexServiceApplicationProxy)admin.CreateProxy(typeof(CalmebexServiceApplicationProxy), "p", farm.Application.Uri, null);
            Assert.Equal("CALMEBEX Application Proxy", proxy.TypeName);
            proxy.Provision();
            Assert.Equal(SPObjectStatus.Online, proxy.Status);
            proxy.Unprovision(false);
            // Unprovisioning leaves the proxy disabled rather than removing it.
            Assert.Equal(SPObjectStatus.Disabled, proxy.Status);
        }

        [Fact]
        public void SettingsLiveInThePropertyBagWithDefaults()
        {
            CalmebexService service = SPFarm.Local.Services.GetValue<CalmebexService>();
            // No application pool and no Provision call, since only the settings storage is under
            // test.
            CalmebexServiceApplication app = new CalmebexServiceApplication("settings", service, null);
            // These are the defaults returned when nothing has been stored: localhost, type
            // "generic", empty credentials and cache host, and port 11211.
            Assert.Equal("http://localhost", SPARQLSettingsStorage.getTriplestoreURL(app));
            Assert.Equal("generic", SPARQLSettingsStorage.getTriplestoreType(app));
            Assert.Equal("", SPARQLSettingsStorage.getTriplestoreUser(app));
            Assert.Equal("", SPARQLSettingsStorage.getTriplestorePass(app));
            Assert.Equal("", SPARQLSettingsStorage.getMemcachedHost(app));
            Assert.Equal(11211, SPARQLSettingsStorage.getMemcachedPort(app));

            // The password and memcached data are stored by separate calls. The repeated
            // storeSettings on the last line must leave them untouched, which the asserts below
            // confirm.
            SPARQLSettingsStorage.storeSettings(app, "http://store:1111", "virtuoso", "dba");
            SPARQLSettingsStorage.storePasswordForTS(app, "secret");
            SPARQLSettingsStorage.storeMemcachedData(app, "cache", 4242);
            SPARQLSettingsStorage.storeSettings(app, "http://store:1111", "virtuoso", "dba");
            Assert.Equal("http://store:1111", SPARQLSettingsStorage.getTriplestoreURL(app));
            Assert.Equal("virtuoso", SPARQLSettingsStorage.getTriplestoreType(app));
            Assert.Equal("dba", SPARQLSettingsStorage.getTriplestoreUser(app));
            Assert.Equal("secret", SPARQLSettingsStorage.getTriplestorePass(app));
            Assert.Equal("cache", SPARQLSettingsStorage.getMemcachedHost(app));
            Assert.Equal(4242, SPARQLSettingsStorage.getMemcachedPort(app));
            // Removes the application so other tests do not find it in the farm.
            app.Delete();
        }

        [Fact]
        public void CentralAdminIsTheAdministrationWebApplication()
        {
            // Makes sure a web service exists, since an administration web application needs one.
            SPWebService webService = SPFarm.Local.Services.OfType<SPWebService>().FirstOrDefault();
            if (webService == null)
            {
                webService = new SPWebService("web", SPFarm.Local);
                webService.Update();
            }
            // Whichever administration web application exists or is created here must be the very
            // object getCentralAdmin returns.
            SPAdministrationWebApplication admin = SPAdministrationWebApplication.Local ?? new SPAdministrationWebApplication(webService);
            Assert.Same(admin, SPARQLSettingsStorage.getCentralAdmin());
        }
    }
}
