/*
 * Lifecycle state of a task. Each member serializes as a fixed digit string, so renaming or
 * reordering members leaves the wire values unchanged.
 */
using System.Runtime.Serialization;

namespace IxlaNo.Tasks
{
    [DataContract(Namespace = "http://ixlano.com")]
    public enum TaskStatus
    {
        [EnumMember(Value = "0")]
        Ready,

        [EnumMember(Value = "1")]
        InProgress,

        [EnumMember(Value = "2")]
        Completed,

        [EnumMember(Value = "3")]
        Failed,

        [EnumMember(Value = "4")]
        InProgressAndReady
    }
}
