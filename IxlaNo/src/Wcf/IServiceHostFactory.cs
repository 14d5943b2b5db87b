/*
 * Wraps a given service instance in a WCF ServiceHost.
 */
using System.ServiceModel;

namespace IxlaNo.Wcf
{
    public interface IServiceHostFactory
    {
        ServiceHost CreateServiceHost<T>(T serviceInstance);
    }
}
