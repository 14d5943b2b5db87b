/*
 * Task payload naming the record to delete; its record_id column is part of the task's natural
 * key.
 */
using IxlaNo.Tasks;
using IxlaNo.Tasks.Server;
using System;
using System.Runtime.Serialization;

namespace Spicy.Tasks
{
    [DataContract(Namespace = "http://ixlano.com")]
    public class DeleteRecordTask : Task
    {
        [SqlColumn("record_id")]
        [IsInNaturalKey]
        [DataMember]
        public Guid RecordID { get; set; }
    }
}
