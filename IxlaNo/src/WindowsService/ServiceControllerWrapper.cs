/*
 * Reports the status of a Windows service on a given machine and treats a service that is not
 * installed as stopped instead of failing. Each GetStatus call creates and disposes its own
 * ServiceController.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;

namespace IxlaNo.WindowsService
{
    public sealed class ServiceControllerWrapper
    {
        private string _serviceName;
        private string _machineName;

        public ServiceControllerWrapper(string serviceName, string machineName)
        {
            _serviceName = serviceName;
            _machineName = machineName;
        }

        public ServiceControllerStatus GetStatus()
        {
            using (var controller = new ServiceController(_serviceName, _machineName))
            {
                if (!IsServiceInstalled(controller))
                {
                    return ServiceControllerStatus.Stopped;
                }

                // Refresh makes Status reflect the current state rather than a cached value.
                controller.Refresh();
                return controller.Status;
            }
        }

        private static bool IsServiceInstalled(ServiceController sc)
        {
            try
            {
                // The name is read only so that a missing service surfaces as an exception, and
                // the value itself is discarded.
                var serviceName = sc.ServiceName;
            }
            catch (InvalidOperationException error)
            {
                var win32Exception = error.InnerException as Win32Exception;
                // confusing BCL API forces us to sniff on exception specifics, see https://msdn.microsoft.com/en-us/library/windows/desktop/ms681383(v=vs.85).aspx
                if (win32Exception == null)
                {
                    throw;
                }
                // Only the service-not-found code means the service is not installed. Any other
                // failure, including one without an inner Win32Exception, is rethrown unchanged.
                if (win32Exception.NativeErrorCode != NativeErrorCodes.ServiceNotFound)
                {
                    throw;
                }
                return false;
            }
            return true;
        }

        private static class NativeErrorCodes
        {
            public const int ServiceNotFound = 1060;
        }
    }
}
