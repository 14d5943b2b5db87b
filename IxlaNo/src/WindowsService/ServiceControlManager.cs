/*
 * Reads and sets the failure actions of an installed Windows service through the service control
 * manager. The constructor opens a connect-only SCM handle, which both public methods use to open
 * the named service. Each method closes its own service handle and frees its unmanaged buffers in
 * a finally block. The SCM handle lives until Dispose or finalization. Failures of the native
 * calls surface as a Win32Exception carrying the last Win32 error.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace IxlaNo.WindowsService
{
    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms685141
    /// </summary>
    internal sealed class ServiceControlManager : IDisposable
    {
        private IntPtr _scManager;
        private bool _disposed;

        public ServiceControlManager(string machineAddress)
        {
            // A null machineAddress targets the local machine. A failure to connect throws here,
            // so every constructed instance holds an open handle until it is disposed.
            _scManager = NativeMethods.OpenSCManager(machineAddress, null, ServiceControlAccessRights.SC_MANAGER_CONNECT);
            if (_scManager == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to open Service Control Manager.");
            }
        }

        /// <summary>
        /// The finalizer closes the unmanaged SCM handle when Dispose was never called.
        /// </summary>
        ~ServiceControlManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool HasRestartOnFailure(string serviceName)
        {
            var hService = IntPtr.Zero;
            var pBuffer = IntPtr.Zero;
            var hasRestartOnFailure = false;
            try
            {
                hService = this.OpenService(serviceName, ServiceAccessRights.SERVICE_QUERY_CONFIG);

                int bytesNeeded;
                // https://msdn.microsoft.com/en-us/library/windows/desktop/ms684932
                var nBytesToAlloc = 8192;
                // A fixed 8192-byte buffer must hold the failure actions struct together with the
                // action array and strings it points into. If the configuration needs more space,
                // the query returns zero and a Win32Exception is thrown.
                pBuffer = Marshal.AllocHGlobal(nBytesToAlloc);
                if (NativeMethods.QueryServiceConfig2(hService, ServiceConfig2InfoLevel.SERVICE_CONFIG_FAILURE_ACTIONS, pBuffer, nBytesToAlloc, out bytesNeeded) == 0)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), string.Format("Unable to query service configuration for service '{0}'.", serviceName));
                }
                var serviceFailureActions = (ServiceFailureActions)Marshal.PtrToStructure(pBuffer, typeof(ServiceFailureActions));
                
                // Only the first action decides the result: true when it is a restart, and false
                // for any other type or when no actions are configured.
                if(serviceFailureActions.cActions != 0)
                {
                    var scAction = (SCAction) Marshal.PtrToStructure(serviceFailureActions.lpsaActions,
                        typeof (SCAction));
                    // lpsaActions points inside pBuffer, so it must be read before the finally
                    // block frees the buffer.
                    hasRestartOnFailure = (scAction.Type == SCActionTypes.SC_ACTION_RESTART);
                }
                return hasRestartOnFailure;
            }
            finally
            {
                if (pBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pBuffer);
                }

                if (hService != IntPtr.Zero)
                {
                    NativeMethods.CloseServiceHandle(hService);
                }
            }

        }

        public void SetRestartOnFailure(string serviceName, int delayInMilliseconds = 60000)
        {
            var hService = IntPtr.Zero;
            var pFailureActions = IntPtr.Zero;
            var pActionsArray = IntPtr.Zero;
            try
            {
                // SERVICE_START is requested along with change-config access because Windows
                // requires it when restart actions are set.
                hService = this.OpenService(serviceName, ServiceAccessRights.SERVICE_CHANGE_CONFIG | ServiceAccessRights.SERVICE_START);

                // https://msdn.microsoft.com/en-us/library/windows/desktop/hh707983
                pActionsArray = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SCAction)) * 3);
                // Writes three identical restart entries back to back. SCAction is two 4-byte
                // fields, so the entries sit at offsets 0, 8 and 16 in a 24-byte block.
                for (var i = 0; i < 3; i++)
                {
                    var scAction = new SCAction()
                    {
                        Type = SCActionTypes.SC_ACTION_RESTART,
                        Delay = (UInt32)delayInMilliseconds
                    };
                    var offset = i*Marshal.SizeOf(typeof (SCAction));
                    Marshal.StructureToPtr(scAction, pActionsArray + offset, false);
                }

                // https://msdn.microsoft.com/en-us/library/windows/desktop/ms685126
                var serviceFailureActions = new ServiceFailureActions()
                {
                    dwResetPeriod = 0,
                    cActions = 3,
                    lpsaActions = pActionsArray,
                    lpRebootMsg = null,
                    lpCommand = null
                };

                // The failure actions struct is copied into its own unmanaged block because
                // ChangeServiceConfig2 takes a pointer. With both strings null, only the reset
                // period and the three restart actions are supplied.
                pFailureActions = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ServiceFailureActions)));
                Marshal.StructureToPtr(serviceFailureActions, pFailureActions, false);

                // This call must run before finally frees pActionsArray, because the struct copied
                // into pFailureActions points at that array.
                if (NativeMethods.ChangeServiceConfig2(hService, ServiceConfig2InfoLevel.SERVICE_CONFIG_FAILURE_ACTIONS, pFailureActions) == 0)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), string.Format("Unable to change service configuration for service '{0}'.", serviceName));
                }
            }
            finally
            {
                if (pFailureActions != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pFailureActions);
                }

                if (pActionsArray != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pActionsArray);
                }
                if (hService != IntPtr.Zero)
                {
                    NativeMethods.CloseServiceHandle(hService);
                }
            }
        }

        /// <summary>
        /// Closes the SCM handle once, whether called from Dispose or from the finalizer. It
        /// touches no managed objects, so the disposing flag is not consulted.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (_scManager != IntPtr.Zero)
                {
                    NativeMethods.CloseServiceHandle(_scManager);
                    _scManager = IntPtr.Zero;                    
                }
            }
            _disposed = true;
        }

        /// <summary>
        /// Callers get either a non-zero handle or a Win32Exception naming the service, and each
        /// caller closes the handle it receives.
        /// </summary>
        private IntPtr OpenService(string serviceName, ServiceAccessRights desiredAccess)
        {
            var hService = NativeMethods.OpenService(_scManager, serviceName, desiredAccess);
            if (hService == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), string.Format("Unable to open service '{0}'.", serviceName));
            }
            return hService;
        }

        /// <summary>
        /// Layout matches the native SC_ACTION: an action type followed by a delay in milliseconds.
        /// </summary>
        struct SCAction
        {
            [MarshalAs(UnmanagedType.U4)] public SCActionTypes Type;
            [MarshalAs(UnmanagedType.U4)] public UInt32 Delay;
        }
        enum SCActionTypes : UInt32
        {
            SC_ACTION_NONE = 0x00000000,
            SC_ACTION_RESTART = 0x00000001,
            SC_ACTION_REBOOT = 0x00000002,
            SC_ACTION_RUN_COMMAND = 0x00000003
        }

        [Flags]
        enum ServiceControlAccessRights
        {
            SC_MANAGER_CONNECT = 1,
            SC_MANAGER_CREATE_SERVICE = 2,
            SC_MANAGER_ENUMERATE_SERVICE = 4,
            SC_MANAGER_LOCK = 8,
            SC_MANAGER_QUERY_LOCK_STATUS = 16,
            SC_MANAGER_MODIFY_BOOT_CONFIG = 32,
            SC_MANAGER_ALL_ACCESS = 983103,
        }

        [Flags]
        enum ServiceAccessRights
        {
            SERVICE_QUERY_CONFIG = 1,
            SERVICE_CHANGE_CONFIG = 2,
            SERVICE_QUERY_STATUS = 4,
            SERVICE_ENUMERATE_DEPENDENTS = 8,
            SERVICE_START = 16,
            SERVICE_STOP = 32,
            SERVICE_PAUSE_CONTINUE = 64,
            SERVICE_INTERROGATE = 128,
            SERVICE_USER_DEFINED_CONTROL = 256,
            SERVICE_ALL_ACCESS = 983551,
        }

        enum ServiceConfig2InfoLevel
        {
            SERVICE_CONFIG_DESCRIPTION = 1,
            SERVICE_CONFIG_FAILURE_ACTIONS = 2
        }
        
        /// <summary>
        /// Field order mirrors the native SERVICE_FAILURE_ACTIONS layout and must not change,
        /// because the struct is marshaled in both directions with StructureToPtr and
        /// PtrToStructure.
        /// </summary>
        struct ServiceFailureActions
        {
            [MarshalAs(UnmanagedType.U4)] public UInt32 dwResetPeriod;
            [MarshalAs(UnmanagedType.LPStr)] public string lpRebootMsg;
            [MarshalAs(UnmanagedType.LPStr)] public string lpCommand;
            [MarshalAs(UnmanagedType.U4)] public UInt32 cActions;
            public IntPtr lpsaActions;
        }

        /// <summary>
        /// SetLastError on every import lets Marshal.GetLastWin32Error report the code used in the
        /// exceptions above.
        /// </summary>
        private sealed class NativeMethods
        {
            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern IntPtr OpenSCManager(string machineAddress, string databaseName, ServiceControlAccessRights desiredAccess);

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern int CloseServiceHandle(IntPtr hSCObject);

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern IntPtr OpenService(IntPtr hSCManager, string serviceName, ServiceAccessRights desiredAccess);

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern int QueryServiceConfig2(IntPtr hService, ServiceConfig2InfoLevel dwInfoLevel, IntPtr lpBuffer, int cbBufSize, out int pcbBytesNeeded);

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern int ChangeServiceConfig2(IntPtr hService, ServiceConfig2InfoLevel dwInfoLevel, IntPtr lpInfo);
        }
    }
}
