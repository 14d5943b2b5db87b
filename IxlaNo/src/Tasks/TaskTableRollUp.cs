/*
 * Defines three data-contract search filters and a serializable roll-up container. Each filter
 * hands its constructor's text and match type to the base class, then supplies its own fixed
 * lowercase column name to the inherited two-argument ProcessFilter together with the given
 * SqlBuilder. The filters differ only in that column name. TaskTableRollUp just carries a list of
 * items.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using IxlaNo.Data;

namespace IxlaNo.Tasks
{
    [DataContract(Namespace = "http://ixlano.com")]
    public class PatientRecordAuthorityCodeFilter : IdentifiersColumnSearchTaskFilter
    {
        /// <summary>
        /// Omitting matchType gives MatchType.Exact, and the same default applies to the other two
        /// filters.
        /// </summary>
        public PatientRecordAuthorityCodeFilter(string filterByText, MatchType matchType = MatchType.Exact)
          : base(filterByText, matchType)
        {
        }
        public override void ProcessFilter(SqlBuilder builder)
        {
            ProcessFilter(builder, "patientrecordauthoritycode");
        }
    }

    [DataContract(Namespace = "http://ixlano.com")]
    public class PatientIdentifierFilter : IdentifiersColumnSearchTaskFilter
    {
        public PatientIdentifierFilter(string filterByText, MatchType matchType = MatchType.Exact)
          : base(filterByText, matchType)
        {
        }
        public override void ProcessFilter(SqlBuilder builder)
        {
            ProcessFilter(builder, "patientidentifier");
        }
    }

    [DataContract(Namespace = "http://ixlano.com")]
    public class EncounterIdentifierFilter : IdentifiersColumnSearchTaskFilter
    {
        public EncounterIdentifierFilter(string filterByText, MatchType matchType = MatchType.Exact)
          : base(filterByText, matchType)
        {
        }
        public override void ProcessFilter(SqlBuilder builder)
        {
            ProcessFilter(builder, "encounteridentifier");
        }
    }

    [DataContract(Namespace = "http://ixlano.com")]
    public class TaskTableRollUp
    {
        [DataMember]
        public List<TaskTableRollUpItem> Items { get { return _items; } set { _items = value; } }
        /// <summary>
        /// A list built with new starts empty, but the public setter can replace it, including with
        /// null.
        /// </summary>
        private List<TaskTableRollUpItem> _items = new List<TaskTableRollUpItem>();
    }
}
