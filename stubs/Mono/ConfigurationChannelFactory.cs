// Replacement for System.ServiceModel.Configuration.ConfigurationChannelFactory<TChannel>, which
// Mono does not have (it compiles against net48 and fails at run time). It is compiled into the
// library, where it wins over the framework's type (warning CS0436). It builds the channel factory
// from the client endpoint of that name in the given configuration: its binding, binding
// configuration and address.
using System.Linq;
using System.ServiceModel.Channels;

namespace System.ServiceModel.Configuration
{
    public class ConfigurationChannelFactory<TChannel> : ChannelFactory<TChannel>
    {
        public ConfigurationChannelFactory(string endpointConfigurationName, System.Configuration.Configuration configuration, EndpointAddress remoteAddress)
            : base(CreateBinding(FindEndpoint(endpointConfigurationName, configuration), configuration))
        {
            ChannelEndpointElement endpoint = FindEndpoint(endpointConfigurationName, configuration);
            if (remoteAddress != null) Endpoint.Address = remoteAddress;
            else if (endpoint.Address != null && endpoint.Address.IsAbsoluteUri) Endpoint.Address = new EndpointAddress(endpoint.Address);
        }

        private static ChannelEndpointElement FindEndpoint(string name, System.Configuration.Configuration configuration)
        {
            ServiceModelSectionGroup group = ServiceModelSectionGroup.GetSectionGroup(configuration);
            ChannelEndpointElement endpoint = group.Client.Endpoints.Cast<ChannelEndpointElement>().FirstOrDefault(e => e.Name == name);
            if (endpoint == null) throw new InvalidOperationException("No client endpoint '" + name + "' in " + configuration.FilePath);
            return endpoint;
        }

        private static Binding CreateBinding(ChannelEndpointElement endpoint, System.Configuration.Configuration configuration)
        {
            BindingCollectionElement bindings = ServiceModelSectionGroup.GetSectionGroup(configuration).Bindings[endpoint.Binding];
            Binding binding = (Binding)Activator.CreateInstance(bindings.BindingType);
            IBindingConfigurationElement configured = bindings.ConfiguredBindings.FirstOrDefault(b => b.Name == endpoint.BindingConfiguration);
            if (configured != null) configured.ApplyConfiguration(binding);
            return binding;
        }
    }
}
