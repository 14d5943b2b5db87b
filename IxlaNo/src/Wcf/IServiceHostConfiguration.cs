/*
 * Applies settings to an existing WCF ServiceHost.
 */
using System.ServiceModel;

namespace IxlaNo.Wcf
{
    public interface IServiceHostConfiguration
    {
        void Configure(ServiceHost host);
    }
}
