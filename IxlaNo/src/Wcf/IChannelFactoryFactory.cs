/*
 * Creates WCF channel factories for a requested contract interface type.
 */
using System.ServiceModel;

namespace IxlaNo.Wcf
{
    public interface IChannelFactoryFactory
    {
        ChannelFactory<TInterface> CreateChannelFactory<TInterface>();
    }
}
