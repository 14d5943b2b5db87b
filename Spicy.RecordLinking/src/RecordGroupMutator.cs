/*
 * Applies breakup, merge and different/similar marking edits to a RecordGroupGraph. Each call
 * changes the graph right away and also records its changes as one BriRecordGroupMutations batch
 * in a builder, which GetRecordGroupMutations returns. A merge builds a new group with a fresh ID,
 * combines the two groups' relations onto it and settles the person ID, recording an MpiMerge when
 * both groups had one. It then rewrites the relations made by MarkDifferent on this instance so
 * they name the merged group. Every public edit checks that its group IDs exist in the graph, and
 * throws ArgumentException before changing anything if one does not.
 */
using System;
using System.Collections.Generic;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// Calls on one instance share the same graph, builder and new-relations collection, so the
    /// batches and marks from every call build up until GetRecordGroupMutations is read.
    /// </summary>
    public class RecordGroupMutator
    {
        /// <summary>
        /// Passes false for isManualReview to the two-argument constructor.
        /// </summary>
        public RecordGroupMutator(RecordGroupGraph recordGroupGraph)
            : this(recordGroupGraph, false)
        {

        }

        private RecordGroupGraph _recordGroupGraph;
        /// <summary>
        /// Receives one batch per graph-changing call, in call order.
        /// </summary>
        private RecordGroupMutationsBuilder _builder = new RecordGroupMutationsBuilder();
        /// <summary>
        /// Holds only relations created by MarkDifferent on this instance; RetargetNewRelations
        /// keeps them pointing at live group IDs after each merge.
        /// </summary>
        private RecordGroupRelationCollection _newRelations = new RecordGroupRelationCollection();
        private bool _isManualReview;

        public RecordGroupMutator(RecordGroupGraph recordGroupGraph, bool isManualReview)
        {
            _recordGroupGraph = recordGroupGraph;
            _isManualReview = isManualReview;
        }

        /// <summary>
        /// Replaces the group with one new single-member group per record, each with a new GUID.
        /// For example, a group of 3 records gives 1 deleted ID and 3 new groups in the batch,
        /// while an empty group is deleted and nothing is created. No relations or PersonID are set
        /// on the new groups here.
        /// </summary>
        public void Breakup(Guid recordGroupID)
        {
            if (!_recordGroupGraph.ContainsRecordGroup(recordGroupID))
            {
                throw new ArgumentException("recordGroupID not found in the RecordGroupGraph");
            }

            BriRecordGroupMutations recordGroupMutations = new BriRecordGroupMutations();

            // Fetched before removal so its Members can still be iterated afterwards.
            RecordGroup recordGroup = _recordGroupGraph.GetRecordGroup(recordGroupID);
            _recordGroupGraph.RemoveRecordGroup(recordGroupID);
            recordGroupMutations.DeletedRecordGroups.Add(recordGroupID);

            foreach (Record record in recordGroup.Members)
            {
                RecordGroup newRecordGroup = new RecordGroup(Guid.NewGuid());
                newRecordGroup.Members.Add(record);
                _recordGroupGraph.InsertRecordGroup(newRecordGroup);
                recordGroupMutations.RecordGroups.Add(newRecordGroup);
            }

            _builder.AddRecordGroupMutations(recordGroupMutations);
        }

        /// <summary>
        /// Returns the new group's ID; the ID is newly generated and is neither input ID.
        /// </summary>
        public Guid Merge(Guid recordGroupOneID, Guid recordGroupTwoID)
        {
            if (!_recordGroupGraph.ContainsRecordGroup(recordGroupOneID))
            {
                throw new ArgumentException("recordGroupOneID not found in the RecordGroupGraph");
            }

            if (!_recordGroupGraph.ContainsRecordGroup(recordGroupTwoID))
            {
                throw new ArgumentException("recordGroupTwoID not found in the RecordGroupGraph");
            }

            BriRecordGroupMutations recordGroupMutations = new BriRecordGroupMutations();

            // Both the merged group and its relations are computed while the two source groups are
            // still in the graph, because the scorer and GetMergedRelation look them up there.
            // GetMergedRecordGroup may also add an MpiMerge to this batch.
            RecordGroup mergedRecordGroup = GetMergedRecordGroup(recordGroupOneID, recordGroupTwoID, recordGroupMutations);
            List<RecordGroupRelation> mergedRelations = GetMergedRelations(recordGroupOneID, recordGroupTwoID, mergedRecordGroup.ID.Value);

            // Removal must follow the relation computation above, since GetMergedRelation calls
            // GetRecordGroup on both source IDs.
            _recordGroupGraph.RemoveRecordGroup(recordGroupOneID);
            _recordGroupGraph.RemoveRecordGroup(recordGroupTwoID);
            recordGroupMutations.DeletedRecordGroups.Add(recordGroupOneID);
            recordGroupMutations.DeletedRecordGroups.Add(recordGroupTwoID);

            recordGroupMutations.Mutations.RecordGroups.Add(mergedRecordGroup);
            recordGroupMutations.Mutations.RecordGroupRelations.AddRange(mergedRelations);

            _recordGroupGraph.InsertRecordGroup(mergedRecordGroup);
            _recordGroupGraph.InsertRecordGroupRelations(mergedRelations);

            _builder.AddRecordGroupMutations(recordGroupMutations);

            // Runs after the graph update, so later WasMarkedDifferentInCurrentMutation calls that
            // use the merged ID still find marks made against either source group.
            RetargetNewRelations(recordGroupOneID, recordGroupTwoID, mergedRecordGroup.ID.Value);

            return mergedRecordGroup.ID.Value;
        }

        /// <summary>
        /// After a merge, mutations may point to group IDs that are no longer in the graph.
        /// </summary>
        private void RetargetNewRelations(Guid mergedGroupOneID, Guid mergedGroupTwoID, Guid resultGroupID)
        {
            // For each source ID, every new relation touching it is replaced by a copy that joins
            // resultGroupID to the other side, keeping its type and score. A relation between the
            // two source groups themselves is dropped. Example: with A and B merged into M, (A,C)
            // becomes (M,C) and (A,B) is removed. Because A's relations are removed first, (A,B)
            // is already gone when B is processed.
            Guid[] mergedGroupIDs = new[] { mergedGroupOneID, mergedGroupTwoID };

            foreach (Guid mergedGroupID in mergedGroupIDs)
            {
                // Retarget relations from mergedGroups to result group, but not if they have both mergedGroups on either side.
                List<RecordGroupRelation> retargetedRelations = new List<RecordGroupRelation>();
                foreach (RecordGroupRelation relation in _newRelations.GetRelationsToGroup(mergedGroupID))
                {
                    if (!relation.ContainsRecordGroup(mergedGroupOneID) || !relation.ContainsRecordGroup(mergedGroupTwoID))
                    {
                        retargetedRelations.Add(new RecordGroupRelation(resultGroupID, relation.GetRelatedRecordGroup(mergedGroupID), relation.RelationType, relation.Score));
                    }
                }
                _newRelations.RemoveRelationsToGroup(mergedGroupID);
                _newRelations.AddRange(retargetedRelations);
            }

        }

        /// <summary>
        /// Always adds the pair to _newRelations, even when the graph already marks it Different.
        /// The graph and builder are only updated when it is not, so repeating a mark adds no
        /// second batch. Score is 0 for Different relations.
        /// </summary>
        public void MarkDifferent(Guid recordGroupOneID, Guid recordGroupTwoID)
        {
            if (!_recordGroupGraph.ContainsRecordGroup(recordGroupOneID))
            {
                throw new ArgumentException("recordGroupOneID not found in the RecordGroupGraph");
            }

            if (!_recordGroupGraph.ContainsRecordGroup(recordGroupTwoID))
            {
                throw new ArgumentException("recordGroupTwoID not found in the RecordGroupGraph");
            }

            RecordGroupRelation newRelation = new RecordGroupRelation(recordGroupOneID, recordGroupTwoID, RecordGroupRelationType.Different, 0);
            _newRelations.Add(newRelation);

            if (!_recordGroupGraph.AreDifferent(recordGroupOneID, recordGroupTwoID))
            {
                _recordGroupGraph.InsertRecordGroupRelation(newRelation);
                BriRecordGroupMutations recordGroupMutations = new BriRecordGroupMutations();
                recordGroupMutations.Mutations.RecordGroupRelations.Add(new RecordGroupRelation(recordGroupOneID, recordGroupTwoID, RecordGroupRelationType.Different, 0));
                _builder.AddRecordGroupMutations(recordGroupMutations);
            }
        }

        /// <summary>
        /// When no relation exists, one is inserted as Similar with score 0. Otherwise the existing
        /// relation is switched to Similar in place, even if it was Different. Either way the
        /// scorer then folds linkScore into the relation's current score, and every call adds a
        /// batch.
        /// </summary>
        public void MarkSimilar(Guid recordGroupOneID, Guid recordGroupTwoID, decimal linkScore)
        {
            if (!_recordGroupGraph.ContainsRecordGroup(recordGroupOneID))
            {
                throw new ArgumentException("recordGroupOneID not found in the RecordGroupGraph");
            }

            if (!_recordGroupGraph.ContainsRecordGroup(recordGroupTwoID))
            {
                throw new ArgumentException("recordGroupTwoID not found in the RecordGroupGraph");
            }

            RecordGroupRelation relation;
            RecordGroupRelationScorer scorer = new RecordGroupRelationScorer();
            if (!_recordGroupGraph.ContainsRecordGroupRelation(recordGroupOneID, recordGroupTwoID))
            {
                relation = new RecordGroupRelation(recordGroupOneID, recordGroupTwoID, RecordGroupRelationType.Similar, 0);
                _recordGroupGraph.InsertRecordGroupRelation(relation);
            }
            else
            {
                relation = _recordGroupGraph.GetRecordGroupRelation(recordGroupOneID, recordGroupTwoID);
                relation.RelationType = RecordGroupRelationType.Similar;
            }

            // The scorer receives the relation's score from before this call (0 for a new
            // relation) together with both groups and linkScore.
            relation.Score = scorer.AddLinkScoreToRelationScore(relation, _recordGroupGraph.GetRecordGroup(recordGroupOneID), _recordGroupGraph.GetRecordGroup(recordGroupTwoID), linkScore);

            BriRecordGroupMutations recordGroupMutations = new BriRecordGroupMutations();
            recordGroupMutations.Mutations.RecordGroupRelations.Add(relation);
            _builder.AddRecordGroupMutations(recordGroupMutations);
        }

        /// <summary>
        /// Reads the graph, so marks made before this mutator existed count too; returns false when
        /// the pair has no relation.
        /// </summary>
        public bool AreMarkedDifferent(Guid recordGroupOneID, Guid recordGroupTwoID)
        {
            return GetRecordGroupRelationType(recordGroupOneID, recordGroupTwoID) == RecordGroupRelationType.Different;
        }

        /// <summary>
        /// Checks only _newRelations, so it covers marks made through this instance, including
        /// marks carried onto merged IDs.
        /// </summary>
        public bool WasMarkedDifferentInCurrentMutation(Guid recordGroupOneID, Guid recordGroupTwoID)
        {
            return _newRelations.Contains(recordGroupOneID, recordGroupTwoID);
        }

        public Guid GetRecordGroupID(Guid recordID)
        {
            // Calls .Value on the group's nullable ID, which throws if that ID has no value;
            // HasRecordGroupForRecordID can be checked first.
            return _recordGroupGraph.GetRecordGroupByRecordID(recordID).ID.Value;
        }

        public bool HasRecordGroupForRecordID(Guid recordID)
        {
            return _recordGroupGraph.ContainsRecordGroupForRecordID(recordID);
        }

        public BriRecordGroupMutations GetRecordGroupMutations()
        {
            return _builder.GetRecordGroupMutations();
        }

        /// <summary>
        /// Returns None when the graph holds no relation for the pair.
        /// </summary>
        private RecordGroupRelationType GetRecordGroupRelationType(Guid recordGroupOneID, Guid recordGroupTwoID)
        {
            if (_recordGroupGraph.ContainsRecordGroupRelation(recordGroupOneID, recordGroupTwoID))
            {
                return _recordGroupGraph.GetRecordGroupRelation(recordGroupOneID, recordGroupTwoID).RelationType;
            }

            return RecordGroupRelationType.None;
        }

        /// <summary>
        /// Members of group one come first, then those of group two. The person ID is taken from
        /// GetPersonID, which can add an MpiMerge to the caller's batch.
        /// </summary>
        private RecordGroup GetMergedRecordGroup(Guid recordGroupOneID, Guid recordGroupTwoID, BriRecordGroupMutations mutations)
        {
            RecordGroup mergedRecordGroup = new RecordGroup(Guid.NewGuid());
            RecordGroup recordGroupOne = _recordGroupGraph.GetRecordGroup(recordGroupOneID);
            RecordGroup recordGroupTwo = _recordGroupGraph.GetRecordGroup(recordGroupTwoID);

            mergedRecordGroup.PersonID = GetPersonID(recordGroupOne, recordGroupTwo, mutations);

            mergedRecordGroup.Members.AddRange(recordGroupOne.Members);
            mergedRecordGroup.Members.AddRange(recordGroupTwo.Members);

            return mergedRecordGroup;
        }

        /// <summary>
        /// If neither group has a person ID, a new one is made, and if only one has it, that one is
        /// kept; no MpiMerge is recorded in either case. If both have one, an MpiMerge listing both
        /// IDs is recorded, and the group with strictly more members gives the result. Example: 5
        /// members against 2 keeps group one's ID; 3 against 3 keeps group two's.
        /// </summary>
        private Guid GetPersonID(RecordGroup recordGroupOne, RecordGroup recordGroupTwo, BriRecordGroupMutations mutations)
        {
            if (!recordGroupOne.PersonID.HasValue)
            {
                return recordGroupTwo.PersonID ?? Guid.NewGuid();
            }

            if (!recordGroupTwo.PersonID.HasValue)
            {
                return recordGroupOne.PersonID.Value;
            }

            MpiMerge merge = new MpiMerge();
            mutations.Mutations.MpiMerges.Add(merge);

            merge.MergedPersonIDs.Add(recordGroupOne.PersonID.Value);
            merge.MergedPersonIDs.Add(recordGroupTwo.PersonID.Value);

            if (recordGroupOne.Members.Count > recordGroupTwo.Members.Count)
            {
                merge.ResultingPersonID = recordGroupOne.PersonID.Value;
                return recordGroupOne.PersonID.Value;
            }

            merge.ResultingPersonID = recordGroupTwo.PersonID.Value;
            return recordGroupTwo.PersonID.Value;
        }

        /// <summary>
        /// Moves a relation held by only one source group onto the merged group. The other side is
        /// taken relative to group one if the relation touches it, otherwise relative to group two.
        /// The type is copied; only a Similar relation gets its score recomputed from both source
        /// groups, and any other type has score 0.
        /// </summary>
        private RecordGroupRelation GetMergedRelation(RecordGroupRelation relation, Guid recordGroupOneID, Guid recordGroupTwoID, Guid mergedRecordGroupID)
        {
            RecordGroupRelationScorer scorer = new RecordGroupRelationScorer();

            Guid mergedRelatedRecordGroupID = relation.ContainsRecordGroup(recordGroupOneID) ? relation.GetRelatedRecordGroup(recordGroupOneID) : relation.GetRelatedRecordGroup(recordGroupTwoID);
            RecordGroupRelation mergedRelation = new RecordGroupRelation(mergedRecordGroupID, mergedRelatedRecordGroupID, relation.RelationType, 0);

            if (mergedRelation.RelationType == RecordGroupRelationType.Similar)
            {
                mergedRelation.Score = scorer.GetMergedRelationScore(relation, _recordGroupGraph.GetRecordGroup(recordGroupOneID), _recordGroupGraph.GetRecordGroup(recordGroupTwoID));
            }
            return mergedRelation;
        }

        /// <summary>
        /// Combines the relations that both source groups have with the same third group; Different
        /// takes precedence over Similar. Example: Similar(A,C) plus Different(B,C) gives
        /// Different(M,C) with score 0. If neither is Different or Similar, the result stays None
        /// with score 0.
        /// </summary>
        private RecordGroupRelation GetMergedRelation(RecordGroupRelation relationOne, RecordGroupRelation relationTwo, Guid recordGroupOneID, Guid recordGroupTwoID, Guid mergedRecordGroupID)
        {
            RecordGroupRelationScorer scorer = new RecordGroupRelationScorer();

            Guid mergedRelatedRecordGroupID = relationOne.ContainsRecordGroup(recordGroupOneID) ? relationOne.GetRelatedRecordGroup(recordGroupOneID) : relationOne.GetRelatedRecordGroup(recordGroupTwoID);
            RecordGroupRelation mergedRelation = new RecordGroupRelation(mergedRecordGroupID, mergedRelatedRecordGroupID, RecordGroupRelationType.None, 0);

            if (relationOne.RelationType == RecordGroupRelationType.Different || relationTwo.RelationType == RecordGroupRelationType.Different)
            {
                mergedRelation.RelationType = RecordGroupRelationType.Different;
            }
            else if (relationOne.RelationType == RecordGroupRelationType.Similar || relationTwo.RelationType == RecordGroupRelationType.Similar)
            {
                mergedRelation.RelationType = RecordGroupRelationType.Similar;
                mergedRelation.Score = scorer.GetMergedRelationScore(relationOne, relationTwo, _recordGroupGraph.GetRecordGroup(recordGroupOneID), _recordGroupGraph.GetRecordGroup(recordGroupTwoID));
            }

            return mergedRelation;
        }

        /// <summary>
        /// Example: with relations A–B, A–C, B–C and B–D, merging A and B gives M–C (combined) and
        /// M–D, while A–B is dropped. Both loops skip the relation between the two source groups,
        /// so it is never carried over.
        /// </summary>
        private List<RecordGroupRelation> GetMergedRelations(Guid recordGroupOneID, Guid recordGroupTwoID, Guid mergedRecordGroupID)
        {
            List<RecordGroupRelation> mergedRelations = new List<RecordGroupRelation>();

            // This handles the case where only one of the groups has a relation.
            // It also handles cases where both are related, as long as the relation is with the same group.
            // In both these cases, we can reuse the existing relation because the score will not change.
            foreach (RecordGroupRelation recordGroupOneRelation in _recordGroupGraph.GetRecordGroupRelationsToGroup(recordGroupOneID))
            {
                Guid recordGroupRelatedGroupID = recordGroupOneRelation.GetRelatedRecordGroup(recordGroupOneID);

                if (recordGroupRelatedGroupID == recordGroupTwoID) continue;

                if (_recordGroupGraph.ContainsRecordGroupRelation(recordGroupTwoID, recordGroupRelatedGroupID))
                {
                    mergedRelations.Add(GetMergedRelation(recordGroupOneRelation, _recordGroupGraph.GetRecordGroupRelation(recordGroupTwoID, recordGroupRelatedGroupID), recordGroupOneID, recordGroupTwoID, mergedRecordGroupID));
                }
                else
                {
                    mergedRelations.Add(GetMergedRelation(recordGroupOneRelation, recordGroupOneID, recordGroupTwoID, mergedRecordGroupID));
                }
            }

            // This handles the case where only one of the groups has a relation.
            // After handling the possible merge from the previous foreach loop, we can guarantee that the remaining relations need to be transferred.
            foreach (RecordGroupRelation recordGroupTwoRelation in _recordGroupGraph.GetRecordGroupRelationsToGroup(recordGroupTwoID))
            {
                Guid recordGroupRelatedGroupID = recordGroupTwoRelation.GetRelatedRecordGroup(recordGroupTwoID);

                // Skips the relation to group one, and any third group already handled by the
                // first loop because group one also relates to it.
                if (recordGroupRelatedGroupID == recordGroupOneID || _recordGroupGraph.ContainsRecordGroupRelation(recordGroupOneID, recordGroupRelatedGroupID))
                    continue;

                mergedRelations.Add(GetMergedRelation(recordGroupTwoRelation, recordGroupOneID, recordGroupTwoID, mergedRecordGroupID));
            }

            return mergedRelations;
        }
    }
}
