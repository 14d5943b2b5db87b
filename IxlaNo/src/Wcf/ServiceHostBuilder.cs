/*
 * Collects endpoint factories and host configurations through chained With calls, then builds a
 * ServiceHost around an existing service object. Each factory receives the same contract
 * description and adds one endpoint, in the order it was added. The configurations then run on the
 * finished host, which the caller opens. The builder keeps its lists, so one builder can make
 * several hosts, and each of them gets every endpoint and configuration.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace IxlaNo.Wcf
{
    public class ServiceHostBuilder : IServiceHostFactory
    {
        public ServiceHost CreateServiceHost<T>(T serviceInstance)
        {
            // typeof(T) is the compile-time type argument, not the instance's runtime type, and it
            // is used as the contract type.
            return CreateServiceHost(typeof(T), serviceInstance);
        }

        /// <summary>
        /// Hosts the given instance, so its service behavior must be single-instance.
        /// </summary>
        public ServiceHost CreateServiceHost(Type contractType, object serviceInstance)
        {
            var host = new ServiceHost(serviceInstance);
            var contract = ContractDescription.GetContract(contractType, serviceInstance);

            foreach (var endpointFactory in _endpointFactories)
            {
                host.AddServiceEndpoint(endpointFactory.CreateServiceEndpoint(contract));
            }

            // Configurations run after all endpoints exist, so they act on a host that already has
            // its endpoints.
            foreach (var configuration in _configurations)
            {
                configuration.Configure(host);
            }

            return host;
        }

        public ServiceHostBuilder WithEndpoint(IServiceEndpointFactory endpointFactory)
        {
            _endpointFactories.Add(endpointFactory);
            return this;
        }

        public ServiceHostBuilder WithConfiguration(IServiceHostConfiguration configuration)
        {
            _configurations.Add(configuration);
            return this;
        }

        private readonly List<IServiceEndpointFactory> _endpointFactories = new List<IServiceEndpointFactory>();

        private readonly List<IServiceHostConfiguration> _configurations = new List<IServiceHostConfiguration>();
    }
}
