/*
 * Represents one event log record as a serializable data contract. The constructor gives every
 * member except Source a default, so an entry that is never filled in still serializes with usable
 * values.
 */
using System;
using System.Runtime.Serialization;

namespace IxlaNo.Logging
{
    [DataContract(Namespace = "http://ixlano.com")]
    public class EventLogEntry
    {
        public EventLogEntry(string source)
        {
            Source = source;

            // default values
            Category = string.Empty;
            // -1 stays when no event id is assigned.
            EventID = -1;
            MachineName = Environment.MachineName;
            Message = string.Empty;
            Level = EventLogLevel.Unspecified;
            // Local time of the machine that creates the entry, not UTC.
            TimeStamp = DateTime.Now;
            UserName = Environment.UserName;
        }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string Category { get; set; }

        [DataMember]
        public long EventID { get; set; }

        [DataMember]
        public EventLogLevel Level { get; set; }

        [DataMember]
        public string Source { get; set; }

        [DataMember]
        public DateTime TimeStamp { get; set; }

        [DataMember]
        public string MachineName { get; set; }

        [DataMember]
        public string UserName { get; set; }
    }
}
