using System;
using System.ServiceModel;

namespace IxlaNo.Wcf
{
    public static class Bindings
    {
        public static void ApplyDefaults(WSHttpBindingBase binding)
        {
            binding.MaxReceivedMessageSize = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            binding.SendTimeout = TimeSpan.FromMinutes(10);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(10);
            binding.ReaderQuotas.MaxStringContentLength = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            binding.ReaderQuotas.MaxArrayLength = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
        }

        public static void ApplyDefaults(NetTcpBinding binding)
        {
            binding.MaxReceivedMessageSize = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            binding.MaxBufferSize = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            binding.SendTimeout = TimeSpan.FromMinutes(10);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(10);
            binding.ReaderQuotas.MaxStringContentLength = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            binding.ReaderQuotas.MaxArrayLength = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
        }

        public static void ApplyDefaults(NetNamedPipeBinding binding)
        {
            binding.MaxReceivedMessageSize = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            binding.MaxBufferSize = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            binding.SendTimeout = TimeSpan.FromMinutes(10);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(10);
            binding.ReaderQuotas.MaxStringContentLength = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
            binding.ReaderQuotas.MaxArrayLength = 1000 * 1000 * 1000 + 160 * 1024 * 1024;
        }
    }
}
