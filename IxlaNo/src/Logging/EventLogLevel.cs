/*
 * Severity of an event log entry. Unspecified comes first, so it is the default zero value, and
 * the enum is serialized as a data contract.
 */
using System.Runtime.Serialization;

namespace IxlaNo.Logging
{
    [DataContract(Namespace = "http://ixlano.com")]
    public enum EventLogLevel
    {
        [EnumMember]
        Unspecified,
        
        [EnumMember]
        Information,

        [EnumMember]
        Warning,

        [EnumMember]
        Error
    }
}
