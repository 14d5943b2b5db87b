/*
 * Builds WCF ChannelFactory<T> instances for a service contract. An injected endpoint factory
 * turns the contract description into a ServiceEndpoint, and the registered configurations are
 * then applied to the new factory in ascending priority order. WithConfiguration calls build up
 * the builder's list and return the builder for chaining, so every configuration must be added
 * before CreateChannelFactory is called. The copy constructor lets a caller branch a builder
 * without touching the source's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;

namespace IxlaNo.Wcf
{
    public class ChannelFactoryBuilder : IChannelFactoryFactory
    {
        public ChannelFactoryBuilder(IServiceEndpointFactory endpointFactory)
        {
            _endpointFactory = endpointFactory;
        }

        public ChannelFactoryBuilder(ChannelFactoryBuilder toClone)
        {
            this._endpointFactory = toClone._endpointFactory;
            // The list itself is copied, so later additions on either builder stay out of the
            // other; the configuration objects in it are shared by both.
            this._configurations = new List<Tuple<byte, IChannelFactoryConfiguration>>(toClone._configurations);
        }

        public ChannelFactory<TInterface> CreateChannelFactory<TInterface>()
        {
            var contract = ContractDescription.GetContract(typeof(TInterface));
            var endpoint = _endpointFactory.CreateServiceEndpoint(contract);
            var factory = new ChannelFactory<TInterface>(endpoint);

            // OrderBy is a stable sort, so configurations with equal priority run in the order
            // they were added; e.g. entries (128,A), (10,B), (128,C) run B, then A, then C.
            foreach (var t in _configurations.OrderBy(t => t.Item1))
            {
                t.Item2.Configure(factory);
            }

            return factory;
        }

        public ChannelFactoryBuilder WithConfiguration(IChannelFactoryConfiguration configuration)
        {
            return WithConfiguration(configuration, DefaultPriority);
        }

        public ChannelFactoryBuilder WithConfiguration(IChannelFactoryConfiguration configuration, byte priority)
        {
            // A null configuration is ignored rather than stored, so CreateChannelFactory never
            // meets a null entry.
            if (configuration != null) _configurations.Add(new Tuple<byte, IChannelFactoryConfiguration>(priority, configuration));
            return this;
        }

        /// <summary>
        /// The middle of the byte range, which leaves room for configurations to be ordered before
        /// (0-127) or after (129-255) the default ones.
        /// </summary>
        private const byte DefaultPriority = 128;

        private readonly IServiceEndpointFactory _endpointFactory;

        private readonly List<Tuple<byte, IChannelFactoryConfiguration>> _configurations = new List<Tuple<byte, IChannelFactoryConfiguration>>();
    }
}
