/*
 * Applies settings to a WCF ChannelFactory for any contract interface.
 */
using System.ServiceModel;

namespace IxlaNo.Wcf
{
    public interface IChannelFactoryConfiguration
    {
        void Configure<TInterface>(ChannelFactory<TInterface> factory);
    }
}
