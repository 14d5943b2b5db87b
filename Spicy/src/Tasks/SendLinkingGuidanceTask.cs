/*
 * Task payload carrying linking guidance as an XML string, stored in a varchar column of maximum
 * length and marked for data-contract serialization.
 */
using IxlaNo.Tasks;
using IxlaNo.Tasks.Server;
using System.Runtime.Serialization;

namespace Spicy.Tasks
{
    [DataContract(Namespace = "http://ixlano.com")]
    public class SendLinkingGuidanceTask : Task
    {
        private string _guidanceXml;

        [SqlColumn("guidancexml")]
        [SqlVarChar]
        [SqlLength(SqlLengthAttribute.Max)]
        [DataMember]
        public string GuidanceXml
        {
            get { return _guidanceXml; }
            set { _guidanceXml = value; }
        }
    }
}
