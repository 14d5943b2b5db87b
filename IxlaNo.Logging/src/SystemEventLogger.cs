/*
 * Writes messages to the Windows event log, using the running application's name as the event
 * source. SystemEventLogger reads its folder layout and entry assembly once at construction. On
 * each send it works out an application name and deployment key, and values stored in the
 * AppDomain data take priority over the folder-derived ones. SystemLog holds one shared logger and
 * routes every severity helper through its Write(severity, message) overload.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace IxlaNo.Logging
{
    public class SystemEventLogger
    {
        private readonly string _deploymentKeyFromBaseDirectory;
        private readonly string _projectUniqueKeyFromBaseDirectory;
        private readonly string _entryAssemblyName;

        public SystemEventLogger()
        {
            // Folder keys are set only when the great-grandparent folder is "Deployments": for a
            // base directory of Deployments\Alpha\Build\Web the project key is "Web" and the
            // deployment key is "Alpha"; otherwise both stay null.
            var baseDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

            if (string.Equals(baseDirectory.Parent?.Parent?.Parent?.Name, "Deployments", StringComparison.OrdinalIgnoreCase))
            {
                _projectUniqueKeyFromBaseDirectory = baseDirectory.Name;
                _deploymentKeyFromBaseDirectory = baseDirectory.Parent.Parent.Name;
            }

            // Can be null, and IsWebClient treats that case as a web client.
            _entryAssemblyName = Assembly.GetEntryAssembly()?.GetName().Name;
        }

        public string GetDeploymentKey()
        {
            // The AppDomain data value wins; then the folder-derived key; then the fixed
            // "IxlaNo" fallback.
            return AppDomain.CurrentDomain.GetData("DeploymentKey") as string ??
                _deploymentKeyFromBaseDirectory ??
                "IxlaNo";
        }

        public string GetApplicationName()
        {
            var deploymentKey = AppDomain.CurrentDomain.GetData("DeploymentKey") as string;
            var projectUniqueKey = AppDomain.CurrentDomain.GetData("ProjectUniqueKey") as string;

            // Both AppDomain values must be non-empty to be used; otherwise a web client gets the
            // fixed name, a deployment folder gets "deploymentKey.projectKey", and anything else
            // gets the entry assembly name.
            if (!string.IsNullOrEmpty(deploymentKey) && !string.IsNullOrEmpty(projectUniqueKey))
            {
                return $"{deploymentKey}.{projectUniqueKey}";
            }
            else if (IsWebClient)
            {
                return "IxlaNo";
            }
            else if (IsDeployment)
            {
                return $"{_deploymentKeyFromBaseDirectory}.{_projectUniqueKeyFromBaseDirectory}";
            }

            return _entryAssemblyName;
        }

        private bool IsWebClient
        {
            get { return _entryAssemblyName == null; }
        }

        private bool IsDeployment
        {
            get { return _deploymentKeyFromBaseDirectory != null && _projectUniqueKeyFromBaseDirectory != null; }
        }

        public void SendMessage(EventLogEntryType type, string message)
        {
            var applicationName = GetApplicationName();
            var deploymentKey = GetDeploymentKey();
            //I think the max length of a message for Event Log is 32,766, not sure why, perhaps i18n related, so we trim.
            message = message.Length > 31839 ? $"{message.Substring(0, 31836)}..." : message;
            // The deployment key is sent as ASCII raw event data, with the event ID and category
            // both 0.
            EventLog.WriteEntry(applicationName, message, type, 0, 0, Encoding.ASCII.GetBytes(deploymentKey));
        }
    }

    public static class SystemLog
    {
        /// <summary>
        /// Created once when SystemLog is first used and shared by every call.
        /// </summary>
        private static readonly SystemEventLogger Log = new SystemEventLogger();

        public static void Write(string message)
        {
            Write(EventLogEntryType.Information, message);
        }

        public static void Warn(string message)
        {
            Write(EventLogEntryType.Warning, message);
        }

        public static void Error(string message)
        {
            Write(EventLogEntryType.Error, message);
        }

        public static void LogException(Exception e)
        {
            // ToString includes the exception type, message, inner exceptions and stack trace.
            Error(e.ToString());
        }

        public static void Write(EventLogEntryType severity, string message)
        {
            Log.SendMessage(severity, message);
        }
    }
}
