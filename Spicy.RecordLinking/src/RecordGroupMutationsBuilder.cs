using System;
using System.Collections.Generic;
using System.Linq;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// A set of <see cref="MpiMerge"/> instances that coalesce automatically based on ResultingPersonID
    /// </summary>
    public class RecordGroupMutationsBuilder
    {
        /// <summary>
        /// Records deleted across every batch added so far; a record leaves this set once a later
        /// batch lists it as a group member again.
        /// </summary>
        private HashSet<Record> _deletedRecords = new HashSet<Record>();
        /// <summary>
        /// IDs of deleted groups, kept so relations naming them are not added back by later
        /// batches.
        /// </summary>
        private HashSet<Guid> _deletedRecordGroups = new HashSet<Guid>();
        private RecordGroupGraph _recordGroupGraph = new RecordGroupGraph();

        private MpiMergeBuilder _merges = new MpiMergeBuilder();
        private MpiSplitBuilder _splits = new MpiSplitBuilder();

        /// <summary>
        /// Folds one batch into the accumulated state. Call once per batch, in the order the
        /// batches happened, since merges, splits and deletions are chained by arrival order.
        /// </summary>
        public void AddRecordGroupMutations(BriRecordGroupMutations briMutations)
        {
            _merges.AddRange(briMutations.Mutations.MpiMerges);
            _splits.AddRange(briMutations.Mutations.MpiSplits);

            // Group deletions are applied before relations are read, so the relation filter below
            // already sees groups deleted in this same batch.
            briMutations.DeletedRecordGroups.ForEach(d => DeleteRecordGroup(d));

            var mutations = briMutations.Mutations; // just a shorthand

            mutations.DeletedRecords.ForEach(d => _deletedRecords.Add(d));

            foreach (var groupRelation in mutations.RecordGroupRelations)
            {
                // Since RecordGroupGraph will automatically insert or remove 
                // relations for groups as people and records are merged and split, 
                // we must not readd a relation for a record group we know to be deleted.
                if (!_deletedRecordGroups.Contains(groupRelation.RecordGroupOneID) &&
                    !_deletedRecordGroups.Contains(groupRelation.RecordGroupTwoID))
                {
                    _recordGroupGraph.InsertRecordGroupRelation(groupRelation);
                }
            }

            foreach (var rg in mutations.RecordGroups)
            {
                // A record that reappears as a group member is no longer deleted, even if an
                // earlier batch deleted it.
                rg.Members.ForEach(m => _deletedRecords.Remove(m)); // see comment below about why this is here

                _recordGroupGraph.InsertRecordGroup(rg);
            }

            // The following check is to deal with a partial privacy match where the person ID sequence of a group 
            // is correct but the records of one participant have changed.
            // In this situation, _recordGroupGraph.RemoveOldMembersAndGroups will not have apparent knowledge
            // to remove those records from their group and will actually delete the wrong group.
            foreach (var r in mutations.DeletedRecords)        
                if (_recordGroupGraph.ContainsRecordGroupForRecordID(r.ID.Value))
                {
                    // The group ID is read before the record is removed, because afterwards the
                    // record no longer leads to its group.
                    var recordGroupID = _recordGroupGraph.GetRecordGroupByRecordID(r.ID.Value).ID.Value;

                    _recordGroupGraph.RemoveRecord(r.ID.Value);
                    
                    // If removing the record emptied its group out of the graph, the group itself
                    // is reported as deleted.
                    if (!_recordGroupGraph.ContainsRecordGroup(recordGroupID))
                        _deletedRecordGroups.Add(recordGroupID);
                    
                    // The record stays in the deleted set here, so it is reported on
                    // top of the change to its group.
                    _deletedRecords.Add(r);
                }
        }

        /// <summary>
        /// Builds one combined change set from everything added so far. Old members and groups are
        /// removed from the graph each time this is called, and the merge and split lists are
        /// handed out as they stand, not copied.
        /// </summary>
        public BriRecordGroupMutations GetRecordGroupMutations()
        {
            var briMutations = new BriRecordGroupMutations();

            _recordGroupGraph.RemoveOldMembersAndGroups();
            briMutations.Mutations.DeletedRecords.AddRange(_deletedRecords);
            briMutations.Mutations.RecordGroups.AddRange(_recordGroupGraph.RecordGroups);
            briMutations.Mutations.RecordGroupRelations.AddRange(_recordGroupGraph.RecordGroupRelations);
            briMutations.DeletedRecordGroups.AddRange(_deletedRecordGroups);
            briMutations.Mutations.MpiMerges.AddRange(_merges.GetCoalescedMerges());
            briMutations.Mutations.MpiSplits.AddRange(_splits.GetCoalescedSplits());

            return briMutations;
        }

        /// <summary>
        /// The ID is recorded even when the graph has no such group, so later relations to it are
        /// still blocked.
        /// </summary>
        private void DeleteRecordGroup(Guid recordGroupID)
        {
            _deletedRecordGroups.Add(recordGroupID);
            if (_recordGroupGraph.ContainsRecordGroup(recordGroupID))
                _recordGroupGraph.RemoveRecordGroup(recordGroupID);
            _recordGroupGraph.RemoveRecordGroupRelationsToGroup(recordGroupID);
        }

        private class MpiMergeBuilder
        {
            private List<MpiMerge> _merges = new List<MpiMerge>();

            public void AddRange(IEnumerable<MpiMerge> merges)
            {
                foreach (var nextMerge in merges)
                    Add(nextMerge);
            }

            /// <summary>
            /// Chains merges through person IDs. Every earlier merge that produced a person that
            /// this merge consumes is absorbed by this merge and dropped. If an earlier merge
            /// consumes the person this merge produces, that merge absorbs this one. For example,
            /// A+B-&gt;C then C+D-&gt;E becomes A+B+D-&gt;E.
            /// </summary>
            public void Add(MpiMerge merge)
            {
                int precedingIndex;
                while ((precedingIndex = GetPrecedingMergeIndex(merge)) >= 0)
                {
                    Coalesce(_merges[precedingIndex], merge);
                    _merges.RemoveAt(precedingIndex);
                }
                // Folded into an earlier merge that consumes its person, or else added as a new entry.
                var subsequentIndex = GetSubsequentMergeIndex(merge);
                if (subsequentIndex >= 0)
                    Coalesce(merge, _merges[subsequentIndex]);
                else
                    _merges.Add(merge);
            }

            public List<MpiMerge> GetCoalescedMerges()
            {
                return _merges;
            }

            private int GetSubsequentMergeIndex(MpiMerge current)
            {
                for (int i = 0; i < _merges.Count; i++)
                {
                    foreach (var p in _merges[i].MergedPersonIDs)
                    {
                        if (p == current.ResultingPersonID)
                            return i;
                    }
                }
                return -1;
            }

            private int GetPrecedingMergeIndex(MpiMerge current)
            {
                foreach (var p in current.MergedPersonIDs)
                {
                    for (int i = 0; i < _merges.Count; i++)
                    {
                        if (p == _merges[i].ResultingPersonID)
                            return i;
                    }
                }
                return -1;
            }

            private void Coalesce(MpiMerge preceding, MpiMerge subsequent)
            {
                // The intermediate person is dropped because it is no longer an input once the two
                // merges are joined.
                subsequent.MergedPersonIDs.Remove(preceding.ResultingPersonID);
                subsequent.MergedPersonIDs.AddRange(preceding.MergedPersonIDs);
            }
        }

        private class MpiSplitBuilder
        {
            private List<MpiSplit> _splits = new List<MpiSplit>();

            public void AddRange(IEnumerable<MpiSplit> splits)
            {
                foreach (var next in splits)
                    Add(next);
            }

            /// <summary>
            /// Chains splits the opposite way from merges. If an earlier split expired one of this
            /// split's new persons, this split takes its slot and gains its new persons. If an
            /// earlier split produced the person this split expires, that split gains this split's
            /// new persons. For example, A-&gt;B,C then B-&gt;D,E becomes A-&gt;C,D,E.
            /// </summary>
            public void Add(MpiSplit split)
            {
                var subsequentIndex = GetSubsequentSplitIndex(split);
                var precedingIndex = GetPrecedingSplitIndex(split);
                if (subsequentIndex >= 0)
                {
                    Coalesce(split, _splits[subsequentIndex]);
                    _splits[subsequentIndex] = split;
                }
                // The same guard as for merges: a slot already replaced by this split is not
                // folded into itself.
                if (precedingIndex >= 0 && precedingIndex != subsequentIndex)
                {
                    Coalesce(_splits[precedingIndex], split);
                    // Now folded into the preceding split, it leaves the subsequent slot.
                    _splits.Remove(split);
                }
                if (precedingIndex < 0 && subsequentIndex < 0)
                    _splits.Add(split);
            }

            public List<MpiSplit> GetCoalescedSplits()
            {
                return _splits;
            }

            private int GetSubsequentSplitIndex(MpiSplit current)
            {
                foreach (var p in current.NewPersonIDs)
                {
                    for (int i = 0; i < _splits.Count; i++)
                    {
                        if (p == _splits[i].ExpiredPeronID)
                            return i;
                    }
                }
                return -1;
            }

            private int GetPrecedingSplitIndex(MpiSplit current)
            {
                for (int i = 0; i < _splits.Count; i++)
                {
                    foreach (var p in _splits[i].NewPersonIDs)
                    {
                        if (p == current.ExpiredPeronID)
                            return i;
                    }
                }
                return -1;
            }

            private void Coalesce(MpiSplit preceding, MpiSplit subsequent)
            {
                // The split person is removed because it is only an intermediate once the two
                // splits are joined.
                preceding.NewPersonIDs.Remove(subsequent.ExpiredPeronID);
                preceding.NewPersonIDs.AddRange(subsequent.NewPersonIDs);
            }
        }
    }
}
