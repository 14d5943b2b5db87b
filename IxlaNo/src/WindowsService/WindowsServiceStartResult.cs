/*
 * Outcome of a request to start a Windows service, serialized as a data contract: not installed,
 * already running, still pending, or started.
 */
#region
using System.Runtime.Serialization;
#endregion

namespace IxlaNo.WindowsService
{
    [DataContract(Namespace = "http://ixlano.com")]
    public enum WindowsServiceStartResult
    {
        [EnumMember]
        ServiceNotInstalled,
        
        [EnumMember]
        AlreadyRunning,

        [EnumMember]
        StartPending,

        [EnumMember]
        StartSuccessful
    }
}
