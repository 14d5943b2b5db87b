/*
 * Runs an IService either as a console program or as a Windows service, depending on
 * Environment.UserInteractive. First it records deployment, project and package keys in the
 * AppDomain, taken from the install folder and the executable name. When both the deployment and
 * project keys are found, it also switches the shared trace source to an ETW listener.
 * SetContextInfo must run before EnableTracing and before the adapter logs anything, since both
 * read these entries.
 */
using System;
using IxlaNo.ArgParser;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using IxlaNo.Logging;
using IxlaNo.Tracing;

namespace IxlaNo.WindowsService
{
    public class WindowsServiceHost
    {
        public static void Host(IService service)
        {
            SetContextInfo();
            EnableTracing();

            var serviceName = service.GetType().Name;

            // Console mode runs the service until Enter is pressed. Argument errors print only the
            // usage text, while other errors are logged and then wait for Enter so the console
            // stays open.
            if (Environment.UserInteractive)
            {
                try
                {
                    service.Start();

                    Console.WriteLine("Press enter to exit " + serviceName);
                    Console.ReadLine();

                    service.Dispose();
                }
                catch (ArgParserException argParserException)
                {
                    Console.WriteLine(argParserException.UsageMessage);
                }
                catch (Exception error)
                {
                    Console.WriteLine("An error occurred: " + error);
                    SystemLog.LogException(error);
                    Console.ReadLine();
                }
            }
            else
            {
                try
                {
                    // ServiceBase.Run blocks until the service stops; any failure is logged and
                    // rethrown.
                    ServiceBase.Run(new WindowsServiceAdapter(service));
                }
                catch (Exception error)
                {
                    SystemLog.LogException(error);
                    throw;
                }
            }
        }

        private static void SetContextInfo()
        {
            try
            {
                // Should be something along the lines of: ...\Deployments\IxlaNo_Staging\Example.Warehouse

                var baseIndex = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

                // The keys are set only when the base directory sits three levels below a folder
                // named Deployments. For Deployments\A\B\C, the deployment key is A and the
                // project key is C.
                if (baseIndex.Parent != null
                    && baseIndex.Parent.Parent != null
                    && baseIndex.Parent.Parent.Parent != null
                    && baseIndex.Parent.Parent.Parent.Name.Equals("Deployments", StringComparison.OrdinalIgnoreCase))
                {
                    AppDomain.CurrentDomain.SetData("DeploymentKey", baseIndex.Parent.Parent.Name);
                    AppDomain.CurrentDomain.SetData("ProjectUniqueKey", baseIndex.Name);
                }

                // Strip off extensions as a preventive measure
                var moduleName = Process.GetCurrentProcess().MainModule.ModuleName;
                // For Example.exe the package key is Example. A name without a dot makes Substring
                // throw, which the empty catch swallows, leaving PackageKey unset.
                var dotIndex = moduleName.LastIndexOf('.');
                AppDomain.CurrentDomain.SetData("PackageKey", moduleName.Substring(0, dotIndex));
            }
            catch
            {
            }
        }

        private static void EnableTracing()
        {
            var deploymentKey = AppDomain.CurrentDomain.GetData("DeploymentKey") as string;
            var projectUniqueKey = GetProjectUniqueKey(null);

            if (string.IsNullOrEmpty(deploymentKey) || string.IsNullOrEmpty(projectUniqueKey))
            {
                return;
            }

            // With deployment key A and project key C, the provider name is A.C.
            var providerName = string.Join(".", deploymentKey, projectUniqueKey);

            var traceSource = Tracer.Source;
            traceSource.Switch.Level = SourceLevels.Information | SourceLevels.ActivityTracing;
            // Existing listeners are removed so that trace output goes only to the ETW listener.
            traceSource.Listeners.Clear();

            var traceListener = new EtwTraceListener(providerName)
            {
                TraceOutputOptions = TraceOptions.Timestamp
            };

            traceSource.Listeners.Add(traceListener);
        }

        public static string GetProjectUniqueKey(string defaultValue)
        {
            // For example: ...\Deployments\IxlaNo_Staging\Example.Warehouse

            // We need this information to make TraceEvent calls.
            var value = AppDomain.CurrentDomain.GetData("ProjectUniqueKey") as string;

            // A null or empty stored value falls back to the default supplied by the caller.
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            return value;
        }
    }
}
