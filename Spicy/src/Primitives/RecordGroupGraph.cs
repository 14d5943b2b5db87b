/*
 * Keeps an in-memory graph of record groups and the relations between them, for loading
 * neighborhoods, editing membership and querying related groups. RecordGroupGraph wraps two
 * stores: a group collection indexed both by group ID and by member record ID, and a relation
 * collection indexed both by group-ID pair and by each endpoint group. Removing a group also
 * removes its record mappings and every relation touching it. Relation deletion is lazy: a shared
 * wrapper is flagged and dropped from the pair index at once, while the per-group lists are purged
 * only when that group's relations are next listed. Lookups use dictionary indexers and throw
 * KeyNotFoundException on unknown IDs, so callers check the Contains methods first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaNo.Collections;

namespace Spicy.Primitives
{
    public class RecordGroupGraph
    {
        public void InsertRecordGroup(RecordGroup recordGroup)
        {
            _groups.Add(recordGroup);
        }

        public void InsertRecordGroupNeighborhood(RecordGroupNeighborhood neighborhood)
        {
            // Removing the anchor first drops the record mappings and every relation held for an
            // earlier copy of this group, so the neighborhood's relations replace the old ones
            // rather than merging with stale entries.
            RemoveRecordGroup(neighborhood.Anchor.ID.Value);
            InsertRecordGroup(neighborhood.Anchor);
            InsertRecordGroupRelations(neighborhood.Relations);
        }

        public void InsertRecordGroupRelation(RecordGroupRelation relation)
        {
            _relations.Add(relation);
        }

        public void InsertRecordGroups(IEnumerable<RecordGroup> recordGroups)
        {
            foreach (var recordGroup in recordGroups)
            {
                InsertRecordGroup(recordGroup);
            }
        }

        public void InsertRecordGroupNeighborhoods(IEnumerable<RecordGroupNeighborhood> neighborhoods)
        {
            foreach (var neighborhood in neighborhoods)
            {
                InsertRecordGroupNeighborhood(neighborhood);
            }
        }

        public void InsertRecordGroupRelations(IEnumerable<RecordGroupRelation> relations)
        {
            foreach (var relation in relations)
            {
                InsertRecordGroupRelation(relation);
            }
        }

        public void RemoveRecordGroup(Guid recordGroupID)
        {
            _groups.Remove(recordGroupID);
            RemoveRecordGroupRelationsToGroup(recordGroupID);
        }

        public void RemoveRecord(Guid recordID)
        {
            // Throws KeyNotFoundException if no group holds the record. Removing the group before
            // editing Members unmaps every member still pointing at it; the edited group object is
            // then either left out or re-added.
            var group = GetRecordGroupByRecordID(recordID);
            _groups.Remove(group.ID.Value);

            group.Members.RemoveAll(m => m.ID.Value == recordID);
            // An emptied group stays out of the graph, and its relations are cleared so none point
            // at a group that is no longer loaded.
            if (group.Members.Count == 0)
            {
                RemoveRecordGroupRelationsToGroup(group.ID.Value);
            }
            else
            {
                // Re-adding rebuilds the record index from the remaining members only, leaving
                // members already mapped to another group with that group.
                _groups.AddWithoutRemapping(group);
            }
        }

        /// <summary>
        /// Drops members whose record now belongs to another group or to none, then removes groups
        /// left empty. Example: group A lists r1 and r2, but r2 was later added as a member of
        /// group B, so r2 maps to B; A keeps only r1. Had A listed only r2, A would be removed
        /// along with its relations.
        /// </summary>
        public void RemoveOldMembersAndGroups()
        {
            var groupIDsToRemove = new List<Guid>();
            foreach (var group in _groups)
            {
                // A member survives only if the record index maps its ID back to this same group.
                group.Members.RemoveAll(m => !ContainsRecordGroupForRecordID(m.ID.Value) || GetRecordGroupByRecordID(m.ID.Value).ID.Value != group.ID.Value);
                if (group.Members.Count == 0)
                {
                    groupIDsToRemove.Add(group.ID.Value);
                }
            }
            // Removal waits until after the loop because removing entries from the group
            // dictionary while enumerating it would throw InvalidOperationException.
            groupIDsToRemove.ForEach(g => RemoveRecordGroup(g));
            groupIDsToRemove.ForEach(g => RemoveRecordGroupRelationsToGroup(g));
        }

        public void RemoveRecordGroupRelation(Guid recordGroupIDOne, Guid recordGroupIDTwo)
        {
            _relations.RemoveRelation(recordGroupIDOne, recordGroupIDTwo);
        }

        public void RemoveRecordGroupRelationsToGroup(Guid recordGroupID)
        {
            _relations.RemoveRelationsToGroup(recordGroupID);
        }

        public RecordGroup GetRecordGroup(Guid recordGroupID)
        {
            return _groups.GetRecordGroup(recordGroupID);
        }

        public RecordGroupNeighborhood GetRecordGroupNeighborhoodByRecordID(Guid recordID)
        {
            // Throws KeyNotFoundException when the record is unmapped. Relations come from the
            // relation store even if the groups on their far side are not loaded.
            var neighborhood = new RecordGroupNeighborhood() { Anchor = GetRecordGroupByRecordID(recordID) };
            neighborhood.Relations.AddRange(GetRecordGroupRelationsToGroup(neighborhood.Anchor.ID.Value));
            return neighborhood;
        }

        public RecordGroup GetRecordGroupByRecordID(Guid recordID)
        {
            return _groups.GetRecordGroupByRecordID(recordID);
        }

        public RecordGroupRelation GetRecordGroupRelation(Guid recordGroupIDOne, Guid recordGroupIDTwo)
        {
            return _relations.GetRelation(recordGroupIDOne, recordGroupIDTwo);
        }

        public IEnumerable<RecordGroupRelation> GetRecordGroupRelationsToGroup(Guid recordGroupID)
        {
            return _relations.GetRelationsToGroup(recordGroupID);
        }

        /// <summary>
        /// Lazy iterator yielding the far endpoint of each relation touching the group, without
        /// requiring that group to be loaded.
        /// </summary>
        public IEnumerable<Guid> GetAllRelatedRecordGroupIDs(Guid recordGroupID)
        {
            foreach (var relation in GetRecordGroupRelationsToGroup(recordGroupID))
            {
                yield return relation.GetRelatedRecordGroup(recordGroupID);
            }
        }

        /// <summary>
        /// Lazy: the InvalidOperationException surfaces during enumeration, possibly after some
        /// groups were already yielded.
        /// </summary>
        public IEnumerable<RecordGroup> GetAllRelatedRecordGroups(Guid recordGroupID)
        {
            foreach (var relation in GetRecordGroupRelationsToGroup(recordGroupID))
            {
                if (!_groups.Contains(relation.GetRelatedRecordGroup(recordGroupID)))
                    throw new InvalidOperationException("All related groups are not loaded into the graph");
                yield return _groups.GetRecordGroup(relation.GetRelatedRecordGroup(recordGroupID));
            }
        }

        /// <summary>
        /// The loaded check runs for every relation, so an unloaded group behind a Different
        /// relation also makes this throw.
        /// </summary>
        public IEnumerable<RecordGroup> GetSimilarRecordGroups(Guid recordGroupID)
        {
            foreach (var relation in GetRecordGroupRelationsToGroup(recordGroupID))
            {
                if (!_groups.Contains(relation.GetRelatedRecordGroup(recordGroupID)))
                    throw new InvalidOperationException("All related groups are not loaded into the graph");
                if (relation.RelationType == RecordGroupRelationType.Similar)
                    yield return _groups.GetRecordGroup(relation.GetRelatedRecordGroup(recordGroupID));
            }
        }

        public IEnumerable<RecordGroup> GetDifferentRecordGroups(Guid recordGroupID)
        {
            foreach (var relation in GetRecordGroupRelationsToGroup(recordGroupID))
            {
                if (!_groups.Contains(relation.GetRelatedRecordGroup(recordGroupID)))
                    throw new InvalidOperationException("All related groups are not loaded into the graph");
                if (relation.RelationType == RecordGroupRelationType.Different)
                    yield return _groups.GetRecordGroup(relation.GetRelatedRecordGroup(recordGroupID));
            }
        }

        public bool ContainsRecordGroup(Guid recordGroupID)
        {
            return _groups.Contains(recordGroupID);
        }

        public bool ContainsRecordGroupForRecordID(Guid recordID)
        {
            return _groups.ContainsGroupForRecordID(recordID);
        }

        public bool ContainsRecordGroupRelation(Guid recordGroupIDOne, Guid recordGroupIDTwo)
        {
            return _relations.Contains(recordGroupIDOne, recordGroupIDTwo);
        }

        /// <summary>
        /// Checking Contains first avoids the indexer's KeyNotFoundException; a pair with no
        /// relation counts as not similar.
        /// </summary>
        public bool AreSimilar(Guid recordGroupIDOne, Guid recordGroupIDTwo)
        {
            return ContainsRecordGroupRelation(recordGroupIDOne, recordGroupIDTwo)
                && (GetRecordGroupRelation(recordGroupIDOne, recordGroupIDTwo).RelationType == RecordGroupRelationType.Similar);
        }

        /// <summary>
        /// Same pattern as AreSimilar: a missing relation yields false rather than an exception.
        /// </summary>
        public bool AreDifferent(Guid recordGroupIDOne, Guid recordGroupIDTwo)
        {
            return ContainsRecordGroupRelation(recordGroupIDOne, recordGroupIDTwo)
                && (GetRecordGroupRelation(recordGroupIDOne, recordGroupIDTwo).RelationType == RecordGroupRelationType.Different);
        }

        /// <summary>
        /// Yields only live relations, since deleted ones are already gone from the pair index.
        /// </summary>
        public IEnumerable<RecordGroupRelation> RecordGroupRelations { get { return _relations; } }

        public IEnumerable<RecordGroup> RecordGroups { get { return _groups; } }

        private RecordGroupCollection _groups = new RecordGroupCollection();
        private RecordGroupRelationCollection _relations = new RecordGroupRelationCollection();

        /// <summary>
        /// Holds two maps that must agree: group ID to group, and member record ID to the group
        /// that currently claims it.
        /// </summary>
        private class RecordGroupCollection : IEnumerable<RecordGroup>
        {
            /// <summary>
            /// Overwrites any group with the same ID and remaps every member, so the group added
            /// last wins a record. Example: adding G1 with r1 and then G2 with r1 maps r1 to G2
            /// while G1 stays listed.
            /// </summary>
            public void Add(RecordGroup group)
            {
                _groups[group.ID.Value] = group;
                foreach (var record in group.Members)
                {
                    _groupsByRecordID[record.ID.Value] = group;
                }
            }

            /// <summary>
            /// Unlike Add, fills only record IDs that no group claims yet.
            /// </summary>
            public void AddWithoutRemapping(RecordGroup group)
            {
                _groups[group.ID.Value] = group;
                foreach (var record in group.Members)
                {
                    if (!_groupsByRecordID.ContainsKey(record.ID.Value))
                        _groupsByRecordID[record.ID.Value] = group;
                }
            }

            /// <summary>
            /// Unknown IDs are ignored. A member is unmapped only if it still maps to this group,
            /// so records since claimed by another group keep that mapping.
            /// </summary>
            public void Remove(Guid recordGroupID)
            {
                RecordGroup group;
                if (_groups.TryGetValue(recordGroupID, out group))
                {
                    _groups.Remove(recordGroupID);
                    foreach (var record in group.Members)
                    {
                        RecordGroup mapped;
                        if (_groupsByRecordID.TryGetValue(record.ID.Value, out mapped) && mapped.ID.Value == recordGroupID)
                            _groupsByRecordID.Remove(record.ID.Value);
                    }
                }
            }

            public bool Contains(Guid recordGroupID)
            {
                return _groups.ContainsKey(recordGroupID);
            }

            public bool ContainsGroupForRecordID(Guid recordID)
            {
                return _groupsByRecordID.ContainsKey(recordID);
            }

            /// <summary>
            /// The indexer throws KeyNotFoundException for an unknown ID; check Contains first.
            /// </summary>
            public RecordGroup GetRecordGroup(Guid recordGroupID)
            {
                return _groups[recordGroupID];
            }

            /// <summary>
            /// Throws KeyNotFoundException for an unmapped record; check ContainsGroupForRecordID
            /// first.
            /// </summary>
            public RecordGroup GetRecordGroupByRecordID(Guid recordID)
            {
                return _groupsByRecordID[recordID];
            }
            #region IEnumerable<RecordGroup> Members

            public IEnumerator<RecordGroup> GetEnumerator()
            {
                return _groups.Values.GetEnumerator();
            }

            #endregion
            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return _groups.Values.GetEnumerator();
            }

            #endregion
            private Dictionary<Guid, RecordGroup> _groupsByRecordID = new Dictionary<Guid, RecordGroup>();
            private Dictionary<Guid, RecordGroup> _groups = new Dictionary<Guid, RecordGroup>();
        }
    }

    /// <summary>
    /// Stores each relation once under its group-ID pair key and also lists it under each endpoint
    /// group, with both views sharing one wrapper.
    /// </summary>
    public class RecordGroupRelationCollection : IEnumerable<RecordGroupRelation>
    {
        public void Add(RecordGroupRelation relation)
        {
            var key = relation.GetRecordGroupIDPair();
            // A new pair gets one wrapper registered three times: in the pair map and in the lists
            // of both endpoint groups.
            if (!_recordGroupIDPairToRelationMap.ContainsKey(key))
            {
                var wrapper = new RecordGroupRelationWrapper();
                _recordGroupIDPairToRelationMap.Add(key, wrapper);
                _recordGroupIDToRelationsMap.Add(key.Item1, wrapper);
                _recordGroupIDToRelationsMap.Add(key.Item2, wrapper);
            }
            // Re-adding an existing pair replaces the relation inside the shared wrapper, so both
            // endpoint lists see the new value without gaining a duplicate.
            _recordGroupIDPairToRelationMap[key].Relation = relation;
            _recordGroupIDPairToRelationMap[key].IsDeleted = false;
        }

        public void AddRange(IEnumerable<RecordGroupRelation> relations)
        {
            foreach (var relation in relations)
            {
                Add(relation);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException if the pair has no live relation. The flag hides the wrapper
        /// from both endpoint lists until they are purged.
        /// </summary>
        public void RemoveRelation(Guid recordGroupIDOne, Guid recordGroupIDTwo)
        {
            var key = GetRelationKey(recordGroupIDOne, recordGroupIDTwo);
            _recordGroupIDPairToRelationMap[key].IsDeleted = true;
            _recordGroupIDPairToRelationMap.Remove(key);
        }

        /// <summary>
        /// The other endpoint keeps each flagged wrapper in its own list until its relations are
        /// next listed, which purges them.
        /// </summary>
        public void RemoveRelationsToGroup(Guid recordGroupID)
        {
            if (!_recordGroupIDToRelationsMap.ContainsKey(recordGroupID))
                return;
            foreach (var wrapper in _recordGroupIDToRelationsMap[recordGroupID])
            {
                wrapper.IsDeleted = true;
                _recordGroupIDPairToRelationMap.Remove(wrapper.Relation.GetRecordGroupIDPair());
            }
            _recordGroupIDToRelationsMap.Remove(recordGroupID);
        }

        public bool Contains(Guid recordGroupIDOne, Guid recordGroupIDTwo)
        {
            var key = GetRelationKey(recordGroupIDOne, recordGroupIDTwo);
            return _recordGroupIDPairToRelationMap.ContainsKey(key);
        }

        public RecordGroupRelation GetRelation(Guid recordGroupIDOne, Guid recordGroupIDTwo)
        {
            var key = GetRelationKey(recordGroupIDOne, recordGroupIDTwo);
            return _recordGroupIDPairToRelationMap[key].Relation;
        }

        /// <summary>
        /// As an iterator, the existence check and purge run on the first MoveNext, not when the
        /// method is called.
        /// </summary>
        public IEnumerable<RecordGroupRelation> GetRelationsToGroup(Guid recordGroupID)
        {
            if (!_recordGroupIDToRelationsMap.ContainsKey(recordGroupID))
                yield break;
            PurgeDeletedRelations(recordGroupID);
            foreach (var wrapper in _recordGroupIDToRelationsMap[recordGroupID])
            {
                yield return wrapper.Relation;
            }
        }

        #region IEnumerable<RecordGroupRelation> Members

        public IEnumerator<RecordGroupRelation> GetEnumerator()
        {
            return GetAllRelations().GetEnumerator();
        }

        #endregion
        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetAllRelations().GetEnumerator();
        }

        #endregion

        private IEnumerable<RecordGroupRelation> GetAllRelations()
        {
            foreach (var wrapper in _recordGroupIDPairToRelationMap.Values)
            {
                yield return wrapper.Relation;
            }
        }

        /// <summary>
        /// Builds a throwaway relation only to reuse GetRecordGroupIDPair, so lookup keys take
        /// exactly the form Add gives them.
        /// </summary>
        private Tuple<Guid, Guid> GetRelationKey(Guid recordGroupIDOne, Guid recordGroupIDTwo)
        {
            var relation = new RecordGroupRelation(recordGroupIDOne, recordGroupIDTwo, RecordGroupRelationType.None, 0m);
            return relation.GetRecordGroupIDPair();
        }

        private void PurgeDeletedRelations(Guid recordGroupID)
        {
            // Drops the wrappers flagged by RemoveRelation or RemoveRelationsToGroup from this
            // group's list before its relations are yielded.
            _recordGroupIDToRelationsMap.RemoveAll(recordGroupID, wrapper => wrapper.IsDeleted);
        }

        /// <summary>
        /// Group ID to every wrapper touching that group, including flagged ones not yet purged.
        /// </summary>
        private MultiDictionary<Guid, RecordGroupRelationWrapper> _recordGroupIDToRelationsMap = new MultiDictionary<Guid, RecordGroupRelationWrapper>();
        /// <summary>
        /// Holds only live relations; an entry is removed at the moment its wrapper is flagged.
        /// </summary>
        private Dictionary<Tuple<Guid, Guid>, RecordGroupRelationWrapper> _recordGroupIDPairToRelationMap = new Dictionary<Tuple<Guid, Guid>, RecordGroupRelationWrapper>();

        /// <summary>
        /// One instance is shared by the pair map and both endpoint lists, so setting IsDeleted
        /// once hides the relation from all of them.
        /// </summary>
        private class RecordGroupRelationWrapper
        {
            public RecordGroupRelation Relation { get; set; }

            public bool IsDeleted { get; set; }
        }
    }
}
