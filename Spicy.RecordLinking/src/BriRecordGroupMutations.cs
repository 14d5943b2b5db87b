using System;
using System.Collections.Generic;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// A wrapper that contains mutations and records for record groups.
    /// </summary>
    public class BriRecordGroupMutations
    {
        /// <summary>
        /// The record group mutations wrapped by <see cref="BriRecordGroupMutations"/>.
        /// </summary>
        public RecordGroupMutations Mutations
        {
            get { return _mutations; }
            // Replacing Mutations also replaces what DeletedRecords, RecordGroups and
            // RecordGroupRelations read and write.
            set { _mutations = value; }
        }

        /// <summary>
        /// These are the record groups that have been deleted/merged with other record groups.
        /// </summary>
        public List<Guid> DeletedRecordGroups
        {
            get { return _deletedRecordGroups; }
            set { _deletedRecordGroups = value; }
        }

        /// <summary>
        /// The collection of records that have been deleted/merged with other records.
        /// </summary>
        public List<Record> DeletedRecords
        {
            // These properties forward to _mutations; setting Mutations to null makes them throw.
            get { return _mutations.DeletedRecords; }
            set { _mutations.DeletedRecords = value; }
        }

        /// <summary>
        /// The collection of RecordGroups to merge with <see cref="BriRecordGroupMutations"/>.
        /// </summary>
        public List<RecordGroup> RecordGroups
        {
            get { return _mutations.RecordGroups; }
            set { _mutations.RecordGroups = value; }
        }

        /// <summary>
        /// The collection of RecordGroupRelation to merge with  <see cref="BriRecordGroupMutations"/>
        /// </summary>
        public List<RecordGroupRelation> RecordGroupRelations
        {
            get { return _mutations.RecordGroupRelations; }
            set { _mutations.RecordGroupRelations = value; }
        }

        /// <summary>
        /// Both lists start empty, so a new instance describes no changes.
        /// </summary>
        private List<Guid> _deletedRecordGroups = new List<Guid>();
        private RecordGroupMutations _mutations = new RecordGroupMutations();
    }
}
