/*
 * Carries one page of results, together with the total row count and the offset and limit that
 * define the page, as a serializable data contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
    [DataContract]
    public class PagedResult<TConcept>
    {
        public PagedResult()
        {
            // Results starts empty, so a new instance can be filled or enumerated without a null
            // check.
            Results = new List<TConcept>();
        }

        [DataMember]
        public List<TConcept> Results { get; set; }

        [DataMember]
        public int TotalRows { get; set; }

        [DataMember]
        public int Offset { get; set; }

        [DataMember]
        public int Limit { get; set; }
    }
}
