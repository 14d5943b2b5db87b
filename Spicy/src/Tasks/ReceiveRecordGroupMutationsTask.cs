/*
 * Task payload holding record-group mutations as XML, stored in a varchar column of maximum
 * length, together with a CurrentAsOf long. Neither property is marked as part of the natural key.
 */
using IxlaNo.Tasks;
using IxlaNo.Tasks.Server;
using System.Runtime.Serialization;

namespace Spicy.Tasks
{
    [DataContract(Namespace = "http://ixlano.com")]
    public class ReceiveRecordGroupMutationsTask : Task
    {
        private string _recordGroupMutationsXml;

        [SqlColumn("recordgroupmutationsxml")]
        [SqlVarChar]
        [SqlLength(SqlLengthAttribute.Max)]
        [DataMember]
        public string RecordGroupMutationsXml
        {
            get { return _recordGroupMutationsXml; }
            set { _recordGroupMutationsXml = value; }
        }

        [SqlColumn("currentasof")]
        [DataMember]
        public long CurrentAsOf { get; set; }
    }
}
