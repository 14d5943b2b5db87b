using System;
using System.ServiceModel;

namespace IxlaNo.Wcf
{
    /// <summary>
    /// Opens the host built for the service instance on construction and closes it on Dispose.
    /// </summary>
    public class ServiceHostWrapper : IDisposable
    {
        public ServiceHostWrapper(Type contractType, object serviceInstance, ServiceHostBuilder serviceHostBuilder)
        {
            _serviceHost = serviceHostBuilder.CreateServiceHost(contractType, serviceInstance);
            _serviceHost.Open();
        }

        public void Dispose()
        {
            _serviceHost.CloseOrAbort();
        }

        private readonly ServiceHost _serviceHost;
    }
}
