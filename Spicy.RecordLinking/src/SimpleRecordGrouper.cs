/*
 * Applies pairwise links to record groups through a RecordGroupMutator and returns the mutations
 * it gathered. Strong links are applied before weak ones. Each link, by its type, either merges
 * the two records' groups, marks them as similar with the link's score, or marks them as
 * different.
 */
using System.Collections.Generic;
using System.Linq;
using IxlaNo.Encryption;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// Groups records into <see cref="RecordGroup"/>s based on existing link.
    /// </summary>
    public class SimpleRecordGrouper :IRecordGrouper
    {
        /// <summary>
        /// Group the record and return the mutations.
        /// </summary>
        /// <param name="newLinks">The links given by the software producing the links.</param>
        /// <param name="mutator">Mutated record groups.</param>
        /// <param name="ignoreMissingGroups">If true, ignore group IDs that aren't in the graph.</param>
        /// <returns>The group mutations that can be uploaded to enact the new links.</returns>
        public BriRecordGroupMutations GroupRecord(IEnumerable<IPairwiseLink> newLinks, RecordGroupMutator mutator, bool ignoreMissingGroups = false)
        {
            // Links whose strength is neither Weak nor Strong match neither filter and are
            // ignored. Both queries are deferred, so newLinks is enumerated once in each pass.
            var similarLinks = newLinks.Where(l => l.Strength == LinkingGuidanceStrength.Weak);
            var exactLinks = newLinks.Where(l => l.Strength == LinkingGuidanceStrength.Strong);

            // Strong links go first, so their merges and different-marks are already in the
            // mutator when weak links are checked.
            this.GroupRecordInternal(exactLinks, mutator, ignoreMissingGroups);
            this.GroupRecordInternal(similarLinks, mutator, ignoreMissingGroups);

            return mutator.GetRecordGroupMutations();
        }

        private void GroupRecordInternal(IEnumerable<IPairwiseLink> links, RecordGroupMutator mutator, bool ignoreMissingGroups)
        {
            foreach (var link in links)
            {
                // With ignoreMissingGroups, a link is skipped if either of its records has no
                // group.
                if (ignoreMissingGroups && (!mutator.HasRecordGroupForRecordID(link.RecordIDOne) || !mutator.HasRecordGroupForRecordID(link.RecordIDTwo)))
                    continue;

                var groupIDOne = mutator.GetRecordGroupID(link.RecordIDOne);
                var groupIDTwo = mutator.GetRecordGroupID(link.RecordIDTwo);

                switch (link.LinkType)
                {
                    case LinkType.NoMatch:
                        if (groupIDOne != groupIDTwo)
                        {
                            mutator.MarkDifferent(groupIDOne, groupIDTwo);
                        }

                        break;
                    // A different-mark blocks a merge. A strong link overrides such a mark only if
                    // it was not made during this mutation, for example by a NoMatch link earlier
                    // in the same call.
                    case LinkType.Definite:
                        if (groupIDOne != groupIDTwo &&
                            (!mutator.AreMarkedDifferent(groupIDOne, groupIDTwo) || 
                             (link.Strength == LinkingGuidanceStrength.Strong && !mutator.WasMarkedDifferentInCurrentMutation(groupIDOne, groupIDTwo))))
                        {
                            mutator.Merge(groupIDOne, groupIDTwo);
                        }

                        break;
                    // This uses the same rule as Definite, but the groups are only marked similar,
                    // with the link's score.
                    case LinkType.Possible:
                        if (groupIDOne != groupIDTwo &&
                            (!mutator.AreMarkedDifferent(groupIDOne, groupIDTwo) ||
                             (link.Strength == LinkingGuidanceStrength.Strong && !mutator.WasMarkedDifferentInCurrentMutation(groupIDOne, groupIDTwo))))
                        {
                            mutator.MarkSimilar(groupIDOne, groupIDTwo, link.LinkScore.Score);
                        }

                        break;
                    default:
                        break;
                }
            }
        }
    }
}
