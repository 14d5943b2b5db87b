/*
 * Outcome of a request to stop a Windows service, serialized as a data contract and shaped like
 * the start results.
 */
#region
using System.Runtime.Serialization;
#endregion

namespace IxlaNo.WindowsService
{
    [DataContract(Namespace = "http://ixlano.com")]
    public enum WindowsServiceStopResult
    {
        [EnumMember]
        ServiceNotInstalled,

        [EnumMember]
        AlreadyStopped,

        [EnumMember]
        StopPending,

        [EnumMember]
        StopSuccessful
    }
}
