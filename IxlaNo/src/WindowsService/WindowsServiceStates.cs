/*
 * Current state of a Windows service, with NotFound for a service that is not present.
 */
#region
#endregion

namespace IxlaNo.WindowsService
{
    public enum WindowsServiceStates
    {
        Running,
        Stopped,
        Paused,
        StartPending,
        StopPending,
        PausePending,
        ContinuePending,
        NotFound
    }
}
