/*
 * Installs, configures, starts, stops and removes Windows services through WMI, using the injected
 * IWmiExecutor for Win32_Service queries and methods and StdRegProv for the description. Most
 * operations look a service up by name with an escaped WQL query, call a Win32_Service method and
 * map its numeric ReturnValue onto ServiceReturnValues. Any result but success becomes an
 * InvalidOperationException. Changes are confirmed through GetServiceState, which
 * WaitForServiceState polls every 100 ms until the target state is reached, a failure state
 * appears or time runs out. Passwords are copied out of SecureString into unmanaged memory, and a
 * finally block zeroes and frees that memory.
 */
using IxlaNo.Configuration;
using IxlaNo.Logging;
using IxlaNo.Wmi;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;

namespace IxlaNo.WindowsService
{
  public class WindowsServiceController
  {
    private const string WmiNamespace = @"ROOT\CIMV2";

    /// <summary>
    /// Values passed as the ErrorControl argument of Win32_Service.Create.
    /// </summary>
    private enum OnError : int
    {
      UserIsNotNotified = 0,
      UserIsNotified = 1,
      SystemRestartedLastGoodConfiguraion = 2,
      SystemAttemptStartWithGoodConfiguration = 3
    }

    /// <summary>
    /// Mirrors the numeric ReturnValue codes of Win32_Service methods. Enum.Parse on the number's
    /// string also accepts codes not listed here, and such a code is then formatted as a bare
    /// number in error messages.
    /// </summary>
    private enum ServiceReturnValues : int
    {
      Success = 0,
      NotSupported = 1,
      AccessDenied = 2,
      DependentServicesRunning = 3,
      InvalidServiceControl = 4,
      ServiceCannotAcceptControl = 5,
      ServiceNotActive = 6,
      ServiceRequestTimeout = 7,
      UnknownFailure = 8,
      PathNotFound = 9,
      ServiceAlreadyRunning = 10,
      ServiceDatabaseLocked = 11,
      ServiceDependencyDeleted = 12,
      ServiceDependencyFailure = 13,
      ServiceDisabled = 14,
      ServiceLogonFailure = 15,
      ServiceMarkedForDeletion = 16,
      ServiceNoThread = 17,
      StatusCircularDependency = 18,
      StatusDuplicateName = 19,
      StatusInvalidName = 20,
      StatusInvalidParameter = 21,
      StatusInvalidServiceAccount = 22,
      StatusServiceExists = 23,
      ServiceAlreadyPaused = 24,
      ServiceNotFound = 25
    }

    /// <summary>
    /// Bit values for Win32_Service ServiceType; InstallService uses only OwnProcess (0x10).
    /// </summary>
    [Flags]
    private enum ServiceTypes : int
    {
      KernelDriver = 0x00000001,
      FileSystemDriver = 0x00000002,
      Adapter = 0x00000004,
      RecognizerDriver = 0x00000008,
      OwnProcess = 0x00000010,
      ShareProcess = 0x00000020,
      Interactive = 0x00000100
    }

    /// <summary>
    /// Used for the rights editor, the service control manager and event log reads, while WMI calls
    /// go to whatever machine _wmiExecutor is bound to; both should name the same machine.
    /// </summary>
    private readonly string _machineAddress;
    private IWmiExecutor _wmiExecutor;

    public WindowsServiceController(string machineAddress, IWmiExecutor wmiExecutor)
    {
      _machineAddress = machineAddress;
      _wmiExecutor = wmiExecutor;
    }

    /// <summary>
    /// GetServiceState also maps unrecognized state strings to NotFound, so such a service reports
    /// as not existing here.
    /// </summary>
    public bool ServiceExists(string serviceName)
    {
      WindowsServiceStates state = GetServiceState(serviceName);

      if (state == WindowsServiceStates.NotFound)
        return false;

      return true;
    }

    /// <summary>
    /// Returns null when no service has this name.
    /// </summary>
    public string GetServiceInstallPath(string serviceName)
    {
      return _wmiExecutor.GetManagementObjectProperty(string.Format("SELECT * FROM Win32_Service WHERE Name='{0}'", EscapeWqlString(serviceName)), "PathName", WmiNamespace);
    }

    /// <summary>
    /// Without both a non-blank user name and a password, the change call is sent with StartName
    /// null and StartPassword empty.
    /// </summary>
    public void UpdateServiceAccount(string serviceName, string runAsUserName, SecureString runAsPassword)
    {
      var managementObjects = _wmiExecutor.GetManagementObjects(string.Format("SELECT * FROM Win32_Service WHERE Name='{0}'", EscapeWqlString(serviceName)), WmiNamespace);

      if (managementObjects == null)
        return;

      foreach (var managementObject in managementObjects)
      {
        using (var inputArguments = managementObject.GetMethodParameters("change"))
        {
          IntPtr ptr = IntPtr.Zero;

          try
          {
            inputArguments["StartName"] = null;
            inputArguments["StartPassword"] = string.Empty;

            if (!string.IsNullOrWhiteSpace(runAsUserName) && runAsPassword != null)
            {
              // The password becomes a plain string only for the WMI argument; the unmanaged copy
              // is zeroed and freed in the finally block.
              ptr = Marshal.SecureStringToGlobalAllocUnicode(runAsPassword);
              inputArguments["StartName"] = runAsUserName;
              inputArguments["StartPassword"] = Marshal.PtrToStringUni(ptr);
            }

            using (var result = managementObject.InvokeMethod("change", inputArguments, null))
            {
              // ReturnValue arrives as a number, and its string form is parsed into the enum name.
              ServiceReturnValues returnValues = (ServiceReturnValues)Enum.Parse(typeof(ServiceReturnValues), result["ReturnValue"].ToString());

              if (returnValues != ServiceReturnValues.Success)
                throw new InvalidOperationException(string.Format("Failed to change '{0}' service with result '{1}'.", serviceName, returnValues));

              // Sanity check to make sure it was applied
              if (GetServiceState(serviceName) == WindowsServiceStates.NotFound)
                throw new InvalidOperationException("Failed to change service.");
            }
          }
          finally
          {
            Marshal.ZeroFreeGlobalAllocUnicode(ptr);
          }
        }
      }
    }

    /// <summary>
    /// Order matters. When an account is given, its logon-as-service right is granted before
    /// Create. Create runs next, then the description is written to the service's registry key,
    /// which exists only after creation, and then restart-on-failure is set if requested.
    /// </summary>
    public void InstallService(string serviceName, string displayName, string description, string path,
      string runAsUserName, SecureString runAsPassword, string[] serviceDependencies, bool automaticStartup, int restartOnFailureInterval = 0)
    {
      using (var mc = _wmiExecutor.GetManagementClass("Win32_Service", WmiNamespace))
      using (var inputArguments = mc.GetMethodParameters("create"))
      {
        IntPtr ptr = IntPtr.Zero;

        try
        {
          inputArguments["Name"] = serviceName;
          inputArguments["DisplayName"] = displayName;
          inputArguments["PathName"] = path;
          // OwnProcess gives the service a process of its own.
          inputArguments["ServiceType"] = ServiceTypes.OwnProcess;
          inputArguments["ErrorControl"] = OnError.UserIsNotified;
          inputArguments["StartMode"] = automaticStartup ? WindowsServiceStartModes.Automatic : WindowsServiceStartModes.Manual;
          inputArguments["DesktopInteract"] = false;
          inputArguments["StartName"] = null;
          inputArguments["StartPassword"] = string.Empty;
          inputArguments["LoadOrderGroup"] = null;
          inputArguments["LoadOrderGroupDependencies"] = null;
          inputArguments["ServiceDependencies"] = serviceDependencies;

          if (!string.IsNullOrWhiteSpace(runAsUserName) && runAsPassword != null)
          {
            ptr = Marshal.SecureStringToGlobalAllocUnicode(runAsPassword);
            inputArguments["StartName"] = runAsUserName;
            inputArguments["StartPassword"] = Marshal.PtrToStringUni(ptr);

            // Failing to grant the right aborts the install before Create is called, so no service
            // is left behind.
            SecurityRightsEditor privilegeSetter = new SecurityRightsEditor();

            if (!privilegeSetter.SetRight(_machineAddress, runAsUserName, "SeServiceLogonRight"))
              throw new InvalidOperationException(string.Format("Failed to grant 'SeServiceLogonRight' for user '{0}' on service '{1}'.", runAsUserName, serviceName));
          }

          using (var result = mc.InvokeMethod("create", inputArguments, null))
          {
            ServiceReturnValues returnValues = (ServiceReturnValues)Enum.Parse(typeof(ServiceReturnValues), result["ReturnValue"].ToString());

            if (returnValues != ServiceReturnValues.Success)
              throw new InvalidOperationException(string.Format("Failed to install '{0}' service with result '{1}'.", serviceName, returnValues));

            // Sanity check to make sure it was installed
            if (GetServiceState(serviceName) == WindowsServiceStates.NotFound)
              throw new InvalidOperationException("Failed to install service.");
          }
        }
        finally
        {
          Marshal.ZeroFreeGlobalAllocUnicode(ptr);
        }
      }

      // Called after the WMI objects are disposed; a failure here throws, but the service stays
      // installed.
      SetServiceDescription(serviceName, description);

      // Zero or a negative interval skips the restart-on-failure setup.
      if (restartOnFailureInterval > 0)
      {
        using (ServiceControlManager serviceControlManager = new ServiceControlManager(_machineAddress))
          serviceControlManager.SetRestartOnFailure(serviceName, restartOnFailureInterval);
      }
    }

    /// <summary>
    /// Same as the full overload with automatic startup.
    /// </summary>
    public void InstallService(string serviceName, string displayName, string description, string path,
      string runAsUserName, SecureString runAsPassword, string[] serviceDependencies, int restartOnFailureInterval = 0)
    {
      InstallService(serviceName, displayName, description, path,
        runAsUserName, runAsPassword, serviceDependencies, true, restartOnFailureInterval);
    }

    /// <summary>
    /// Returns quietly if the service is missing. A service that is not Stopped is stopped first,
    /// then deleted. The method then waits up to 30 s for it to disappear; if it still exists,
    /// WaitForServiceState throws TimeoutException.
    /// </summary>
    public void UninstallService(string serviceName)
    {
      WindowsServiceStates state = GetServiceState(serviceName);

      if (state == WindowsServiceStates.NotFound)
        return;

      if (state != WindowsServiceStates.Stopped)
        StopService(serviceName);

      ServiceReturnValues returnValues = InvokeServiceMethod(serviceName, "delete");

      if (returnValues != ServiceReturnValues.Success)
        throw new InvalidOperationException(string.Format("Failed to uninstall '{0}' service with result '{1}'.", serviceName, returnValues));

      // Sanity check to make sure it was removed
      WaitForServiceState(serviceName, WindowsServiceStates.NotFound, 30);
    }

    public void SetServiceDescription(string serviceName, string description)
    {
      using (var registryProvider = _wmiExecutor.GetManagementClass("StdRegProv", @"ROOT\DEFAULT"))
      using (var inputArguments = registryProvider.GetMethodParameters("SetStringValue"))
      {
        // 0x80000002 is the handle value of HKEY_LOCAL_MACHINE for StdRegProv.
        inputArguments["hDefKey"] = 0x80000002;
        // The service name is placed into the key path unescaped.
        inputArguments["sSubKeyName"] = string.Format(@"System\CurrentControlSet\Services\{0}", serviceName);
        inputArguments["sValueName"] = "Description";
        inputArguments["sValue"] = description;

        using (var setDescriptionResult = registryProvider.InvokeMethod("SetStringValue", inputArguments, null))
        {
          // StdRegProv returns 0 on success; any other value is thrown.
          int setDescriptionReturnValue = int.Parse(setDescriptionResult["returnValue"].ToString());

          // Sanity check to ensure the description was set.
          if (setDescriptionReturnValue != 0)
            throw new InvalidOperationException(string.Format("Failed to set service description with returnValue: {0}", setDescriptionReturnValue));
        }
      }
    }

    /// <summary>
    /// startTime is taken before the start request so that the event log search below covers only
    /// this attempt. Success and ServiceAlreadyRunning both lead to waiting for Running.
    /// </summary>
    public void StartService(string serviceName, int timeoutInSeconds = 30)
    {
      var startTime = DateTime.Now;
      ServiceReturnValues returnValues = InvokeServiceMethod(serviceName, "StartService");

      switch (returnValues)
      {
        case ServiceReturnValues.Success:
        case ServiceReturnValues.ServiceAlreadyRunning:
          try
          {
            WaitForServiceState(serviceName, WindowsServiceStates.Running, timeoutInSeconds);
          }
          catch (Exception ex)
          {
            // The service didn't start within the timeout, check the IxlaNoLog
            // on the target machine to attempt to find a reason.
            var reader = new WindowsEventLogReader(true);

            // Reads the IxlaNo log on the target machine for the window from the start request
            // until now.
            var filter = new EventLogFilter(_machineAddress, LoggingGlobals.IxlaNoLogName)
            {
              From = startTime,
              To = DateTime.Now
            };

            var entries = reader.GetEntries(0, 100, filter);

            if (entries.Count > 0)
            {
              StringBuilder builder = new StringBuilder();

              foreach (var entry in entries)
              {
                builder.AppendLine("---------------------");
                builder.AppendLine(entry.Message);
              }

              // Joins the log messages with separator lines and passes them as the inner
              // exception; in this branch the original wait exception is not attached.
              throw new InvalidOperationException(string.Format("The service '{0}' failed to start.  The following messages were found in the machines' event log:", serviceName),
                new Exception(builder.ToString()));
            }

            throw new InvalidOperationException(string.Format("The service '{0}' failed to start for an unknown reason.", serviceName), ex);
          }
          break;

        default:
          // For any other return code, the executable path is checked first. A PathName such as
          // "C:\Program Files\Svc\svc.exe" -console splits on quotes, and element 1 is the bare
          // file path; an unquoted path is checked whole. File.Exists looks at the file system of
          // the machine running this code.
          string path = _wmiExecutor.GetManagementObjectProperty(string.Format("SELECT PathName FROM Win32_Service WHERE Name = '{0}'", EscapeWqlString(serviceName)), "PathName", WmiNamespace);

          // A PathName with spaces is quoted, and may carry arguments after the quotes.
          if (!string.IsNullOrEmpty(path) && !File.Exists(path.StartsWith("\"") ? path.Split('"')[1] : path))
            throw new InvalidOperationException(string.Format("Unable to start service because the following file was not found: {0}", path));

          throw new InvalidOperationException(string.Format("Failed to start '{0}' service with result '{1}'.", serviceName, returnValues));
      }
    }

    /// <summary>
    /// Returns quietly for a missing or stopped service. If StopService fails, the service's
    /// process is terminated instead. If that throws, the original return code is reported. Either
    /// way the method waits 30 s for Stopped, and on timeout that wait ends with another ForceStop.
    /// </summary>
    public void StopService(string serviceName)
    {
      WindowsServiceStates state = GetServiceState(serviceName);

      if (state == WindowsServiceStates.NotFound || state == WindowsServiceStates.Stopped)
        return;

      var returnValues = InvokeServiceMethod(serviceName, "StopService");

      if (returnValues != ServiceReturnValues.Success)
      {
        try
        {
          ForceStop(serviceName);
        }
        catch
        {
          throw new InvalidOperationException(string.Format("Failed to stop '{0}' service with result '{1}'.", serviceName, returnValues));
        }
      }

      WaitForServiceState(serviceName, WindowsServiceStates.Stopped, 30);
    }

    /// <summary>
    /// WMI State strings are lowercased and trimmed before matching; no match (null) and unknown
    /// strings both give NotFound.
    /// </summary>
    public WindowsServiceStates GetServiceState(string serviceName)
    {
      string state = _wmiExecutor.GetManagementObjectProperty(string.Format("SELECT * FROM Win32_Service WHERE Name='{0}'", EscapeWqlString(serviceName)), "State", WmiNamespace);

      if (state == null)
        return WindowsServiceStates.NotFound;

      switch (state.ToLower().Trim())
      {
        case "running":
          return WindowsServiceStates.Running;

        case "stopped":
          return WindowsServiceStates.Stopped;

        case "paused":
          return WindowsServiceStates.Paused;

        case "start pending":
          return WindowsServiceStates.StartPending;

        case "stop pending":
          return WindowsServiceStates.StopPending;

        case "continue pending":
          return WindowsServiceStates.ContinuePending;

        case "pause pending":
          return WindowsServiceStates.PausePending;

        default:
          return WindowsServiceStates.NotFound;
      }
    }

    /// <summary>
    /// Both "auto" and "automatic" map to Automatic; a missing service or an unknown mode gives
    /// NotFound.
    /// </summary>
    public WindowsServiceStartModes GetServiceStartMode(string serviceName)
    {
      string startMode = _wmiExecutor.GetManagementObjectProperty(string.Format("SELECT * FROM Win32_Service WHERE Name='{0}'", EscapeWqlString(serviceName)), "StartMode", WmiNamespace);

      if (startMode == null)
        return WindowsServiceStartModes.NotFound;

      switch (startMode.ToLower().Trim())
      {
        case "auto":
        case "automatic":
          return WindowsServiceStartModes.Automatic;

        case "boot":
          return WindowsServiceStartModes.Boot;

        case "disabled":
          return WindowsServiceStartModes.Disabled;

        case "manual":
          return WindowsServiceStartModes.Manual;

        case "system":
          return WindowsServiceStartModes.System;

        default:
          return WindowsServiceStartModes.NotFound;
      }
    }

    /// <summary>
    /// Applies the mode to every matching service object; unlike UpdateServiceAccount, it does not
    /// re-read the service afterwards.
    /// </summary>
    public void SetStartMode(string serviceName, WindowsServiceStartModes mode)
    {
      var managementObjects = _wmiExecutor.GetManagementObjects(string.Format("SELECT * FROM Win32_Service WHERE Name='{0}'", EscapeWqlString(serviceName)), WmiNamespace);

      if (managementObjects == null)
        return;

      foreach (var objectService in managementObjects)
      {
        using (var inputArguments = objectService.GetMethodParameters("change"))
        {
          inputArguments["StartMode"] = mode;

          using (var result = objectService.InvokeMethod("change", inputArguments, null))
          {
            ServiceReturnValues returnValues = (ServiceReturnValues)Enum.Parse(typeof(ServiceReturnValues), result["ReturnValue"].ToString());

            if (returnValues != ServiceReturnValues.Success)
              throw new InvalidOperationException(string.Format("Failed to change '{0}' service with result '{1}'.", serviceName, returnValues));
          }
        }
      }
    }

    #region Private Methods

    /// <summary>
    /// Escapes backslashes first so the backslashes added for quotes are not doubled. Example:
    /// a\b'c becomes a\\b\'c, which is safe inside the single-quoted WQL literal.
    /// </summary>
    private static string EscapeWqlString(string value)
    {
      return value == null ? null : value.Replace(@"\", @"\\").Replace("'", @"\'");
    }

    /// <summary>
    /// Calls the method with no arguments on the first matching service only; ServiceNotFound is
    /// returned when no service matches.
    /// </summary>
    private ServiceReturnValues InvokeServiceMethod(string serviceName, string methodName)
    {
      using (var managementObject = _wmiExecutor.GetManagementObjects(string.Format("SELECT * FROM Win32_Service WHERE Name='{0}'", EscapeWqlString(serviceName)), WmiNamespace).FirstOrDefault())
      {
        if (managementObject == null)
          return ServiceReturnValues.ServiceNotFound;

        using (var result = managementObject.InvokeMethod(methodName, null, null))
          return (ServiceReturnValues)Enum.Parse(typeof(ServiceReturnValues), result["ReturnValue"].ToString());
      }
    }

    /// <summary>
    /// Reads the service's ProcessId, then calls Win32_Process.Terminate on that process. It
    /// returns silently when the service, the id or the process cannot be found.
    /// </summary>
    private void ForceStop(string serviceName)
    {
      int processId;

      using (var managementObject = _wmiExecutor.GetManagementObjects(string.Format("SELECT * FROM Win32_Service WHERE Name='{0}'", EscapeWqlString(serviceName)), WmiNamespace).FirstOrDefault())
      {
        if (managementObject == null)
          return;

        // The id is read inside the first using, so the service object is disposed before the
        // process lookup.
        if (!int.TryParse(managementObject["ProcessId"].ToString(), out processId))
          return;
      }

      using (var managementObject = _wmiExecutor.GetManagementObjects(string.Format("SELECT * FROM Win32_Process WHERE ProcessId={0}", processId), WmiNamespace).FirstOrDefault())
      {
        if (managementObject == null)
          return;

        using (var inputArguments = managementObject.GetMethodParameters("Terminate"))
        {
          inputArguments["Reason"] = 0;

          // The Terminate result object is disposed without reading its ReturnValue.
          using (managementObject.InvokeMethod("Terminate", inputArguments, null))
            return;
        }
      }
    }

    /// <summary>
    /// Polls ten times a second, so a timeout of 30 gives 300 checks, about 30 s plus query time.
    /// When the target is Running, any state other than StartPending fails at once; for example,
    /// Stopped right after StartService throws on the first check. After a timeout, a Stopped
    /// target falls back to ForceStop and returns without re-checking. A Running target that ended
    /// Stopped gets its own message, and every other case throws TimeoutException.
    /// </summary>
    private void WaitForServiceState(string serviceName, WindowsServiceStates state, int timeoutInSeconds = 30)
    {
      // We'll wait for both the current and requested state to
      // have time to hit their target
      WindowsServiceStates stateUpdate = GetServiceState(serviceName);

      for (int i = 0; i < (timeoutInSeconds * 10); i++)
      {
        if (stateUpdate == state)
          return;

        // Not configured correctly, failed to start
        if (state == WindowsServiceStates.Running && stateUpdate != WindowsServiceStates.StartPending)
          throw new InvalidOperationException(string.Format("The service failed to start and is currently in the '{0}' state.  Please check your event log for any failures.", stateUpdate));

        Thread.Sleep(100);
        stateUpdate = GetServiceState(serviceName);
      }

      if (state == WindowsServiceStates.Running && stateUpdate == WindowsServiceStates.Stopped)
        throw new InvalidOperationException("The service failed to start.  Please check your event log for any failures.");

      if (state == WindowsServiceStates.Stopped)
      {
        ForceStop(serviceName);
        return;
      }

      throw new TimeoutException(string.Format("Timeout expired waiting for service to enter '{0}' state.", state));
    }

    #endregion // Private Methods
  }
}
